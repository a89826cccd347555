/*
 * Enumerates PostgreSQL server versions; 8.x releases use two-digit values, and Version8Later is
 * 999.
 */
using System.Data.Entity;
using System.Data.Common;
using System.Data.Entity.Core.Metadata.Edm;
using JallaRel.Common.Entity;

namespace JallaRel.PostgreSql.Entity
{
	internal enum PostgreSqlVersion
	{
		Version6 = 6,
		Version7 = 7,
		Version80 = 80,
		Version81 = 81,
		Version82 = 82,
		Version83 = 83,
		Version8Later = 999
	}
}
