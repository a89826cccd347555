/*
 * Builds an in-memory SSDL schema whose one table has a non-nullable column for each listed
 * PostgreSQL store type. It loads the schema through StoreItemCollection and checks that the
 * provider manifest maps each column to the expected EDM type and facets. It then maps those EDM
 * types back to store types.
 */
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Xml;
using JallaRel.PostgreSql.Entity;
using Xunit;

namespace JallaRel.Tests
{
    public class TypeMappingTests
    {
        [Fact]
        public void StoreTypesLoadAndMapBothWays()
        {
            string[] types = { "boolean", "smallint", "int", "bigint", "real", "double precision", "numeric", "varchar", "char", "text", "bytea", "interval", "date", "timestamptz", "uuid", "inet" };
            // Columns are named c0, c1 and so on in the order of the types array, so each later
            // index refers to the same type; only varchar and numeric get size facets.
            string ssdl = "<Schema Namespace='T' Provider='JallaRel.PostgreSql' ProviderManifestToken='PostgreSql' xmlns='http://schemas.microsoft.com/ado/2009/11/edm/ssdl'>"
                + "<EntityContainer Name='C'><EntitySet Name='t' EntityType='T.t' /></EntityContainer><EntityType Name='t'><Key><PropertyRef Name='c0' /></Key>"
                + string.Concat(types.Select((t, i) => "<Property Name='c" + i + "' Type='" + t + "' Nullable='false'" + (t == "varchar" ? " MaxLength='50'" : t == "numeric" ? " Precision='10' Scale='2'" : "") + " />"))
                + "</EntityType></Schema>";
            EntityType table = new StoreItemCollection(new[] { XmlReader.Create(new StringReader(ssdl)) }).GetItem<EntityType>("T.t");
            PgSqlProviderManifest manifest = new PgSqlProviderManifest("PostgreSql");
            TypeUsage[] edm = table.Properties.Select(p => manifest.GetEdmType(p.TypeUsage)).ToArray();
            Assert.Equal(new[] { "Boolean", "Int16", "Int32", "Int64", "Single", "Double", "Decimal", "String", "String", "String", "Binary", "Time", "DateTime", "DateTime", "Guid", "String" }, edm.Select(u => u.EdmType.Name));
            // Index 6 is numeric and index 7 is varchar: Precision and Scale come back as bytes,
            // MaxLength as an int, and varchar is mapped as non-Unicode.
            Assert.Equal(new object[] { (byte)10, (byte)2, 50, false }, new[] { edm[6].Facets["Precision"].Value, edm[6].Facets["Scale"].Value, edm[7].Facets["MaxLength"].Value, edm[7].Facets["Unicode"].Value });
            // The reverse mapping is not the inverse: double precision returns as float, numeric
            // as decimal, char, text and inet as varchar, interval as time, and date and
            // timestamptz as timestamp.
            Assert.Equal(new[] { "boolean", "smallint", "int", "bigint", "real", "float", "decimal", "varchar", "varchar", "varchar", "bytea", "time", "timestamp", "timestamp", "uuid", "varchar" }, edm.Select(u => manifest.GetStoreType(u).EdmType.Name));
            // Index 9 is text, which was declared without MaxLength, so the varchar it maps back
            // to gets 8000.
            Assert.Equal(8000, manifest.GetStoreType(edm[9]).Facets["MaxLength"].Value);
        }
    }
}
