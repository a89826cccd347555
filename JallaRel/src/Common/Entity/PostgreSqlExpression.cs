/*
 * Holds two small SQL fragments: AliasPair keeps a left and a right alias and renders no text, and
 * LimitOffsetClause renders a PostgreSQL row limit and offset.
 */
using System.Data.Common;
using System.Data.Entity.Core.Metadata.Edm;

using System.Data.Entity.Core.Common.CommandTrees;
using JallaRel.Common;

namespace JallaRel.Common.Entity
{
	#region AliasPair

	internal class AliasPair : ISqlFragment
	{
		public AliasSymbol right;
		public AliasSymbol left;

		public AliasPair(AliasSymbol left, AliasSymbol right)
		{
			this.left = left;
			this.right = right;
		}

		public void Render(IndentedSqlWriter writer, CommandTreeTranslator context)
		{
		}
	}

	#endregion
}

namespace JallaRel.PostgreSql.Entity
{
	using JallaRel.Common.Entity;

	#region LimitOffsetClause

	internal class LimitOffsetClause : ISqlFragment
	{
		private ISqlFragment _skip;
		private ISqlFragment _limit;

		public LimitOffsetClause(ISqlFragment offset, ISqlFragment limit)
		{
			_skip = offset;
			_limit = limit;
		}

		public void Render(IndentedSqlWriter writer, CommandTreeTranslator context)
		{
			// LIMIT always comes before OFFSET, and either part is left out when null, giving for
			// example " LIMIT 10 OFFSET 20 ". The trailing space is written even when both parts
			// are null.
			if (_limit != null)
			{
				writer.Write(" LIMIT ");
				_limit.Render(writer, context);
			}
			if (_skip != null)
			{
				writer.Write(" OFFSET ");
				_skip.Render(writer, context);
			}
			writer.Write(" ");

		}

		public ISqlFragment Limit()
		{
			return _limit;
		}

		public ISqlFragment Offset()
		{
			return _skip;
		}
	}

	#endregion

}
