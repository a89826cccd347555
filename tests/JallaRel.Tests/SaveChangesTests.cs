/*
 * Covers saving changes and the handling of server versions. One test inserts, updates and deletes
 * through an ObjectContext, checks the rows with raw SQL, then updates a row that has already been
 * deleted. The others use OtherServer, a real connection that reports a chosen version string.
 * With it they show that returning clauses and the whole provider manifest are refused on servers
 * that are too old. The last test maps version text and numbers to the storage version enum.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using JallaRel.Common.Entity;
using JallaRel.PostgreSql;
using JallaRel.PostgreSql.Entity;
using Shop;
using Xunit;

namespace JallaRel.Tests
{
    public class SaveChangesTests
    {
        /// <summary>
        /// A connection to the real server that reports another server version.
        /// </summary>
        class OtherServer : PgSqlConnection
        {
            readonly string _version;

            public OtherServer(string version) : base(QueryTests.Connection)
            {
                _version = version;
            }

            /// <summary>
            /// Only the reported version changes; the connection string is the real one, so
            /// everything else still reaches the real server.
            /// </summary>
            public override string ServerVersion
            {
                // Built as PostgreSQL, then the version, then a platform suffix, the same layout
                // that ParseServerVersion reads in the tests below.
                get { return "PostgreSQL " + _version + " on x86_64-pc-linux-gnu"; }
            }
        }

        [Fact]
        public void InsertUpdateDeleteWithServerKeys()
        {
            // Ensures the schema because this class has no constructor that prepares the tables.
            Program.EnsureSchema(QueryTests.Connection);
            using (ObjectContext context = Program.OpenContext(QueryTests.Connection))
            {
                Category category = new Category { Name = "save" };
                context.AddObject("Categories", category);
                context.SaveChanges();
                Product first = new Product { Name = "first", Price = 1m, Created = DateTime.Today, CategoryId = category.Id };
                Product second = new Product { Name = "second", Price = 2m, Created = DateTime.Today, CategoryId = category.Id };
                context.AddObject("Products", first);
                context.AddObject("Products", second);
                // Both inserts get server-assigned keys written back into first.Id and second.Id,
                // which the raw queries below use.
                context.SaveChanges();
                Assert.Equal("first", QueryTests.Execute("select name from product where id = :p0", first.Id));
                Assert.Equal("second", QueryTests.Execute("select name from product where id = :p0", second.Id));

                first.Price = 7m;
                context.DeleteObject(second);
                // One SaveChanges sends the price update and the delete together.
                context.SaveChanges();
                Assert.Equal(7m, QueryTests.Execute("select price from product where id = :p0", first.Id));
                // Execute returns null when the select finds no row, which proves the delete
                // reached the server.
                Assert.Null(QueryTests.Execute("select name from product where id = :p0", second.Id));

                // Deleting the row outside the context makes the pending update affect zero rows,
                // which Entity Framework reports as OptimisticConcurrencyException.
                QueryTests.Execute("delete from product where id = :p0", first.Id);
                first.Price = 8m;
                Assert.Throws<OptimisticConcurrencyException>(() => context.SaveChanges());
            }
        }

        [Fact]
        public void ReturningNeedsServer82()
        {
            using (ObjectContext context = Program.OpenContext(QueryTests.Connection))
            {
                MetadataWorkspace workspace = context.MetadataWorkspace;
                // Uses the store-side category set, so the insert tree is built directly in
                // storage terms without going through SaveChanges.
                EntitySet table = workspace.GetEntityContainer("ShopStore", DataSpace.SSpace).GetEntitySetByName("category", false);
                DbExpressionBinding target = table.Scan().BindAs("target");
                // An insert that sets name and returns id is the shape that asks the server to
                // send generated values back.
                DbInsertCommandTree tree = new DbInsertCommandTree(workspace, DataSpace.SSpace, target,
                    new List<DbModificationClause> { DbExpressionBuilder.SetClause(target.Variable.Property("name"), DbExpression.FromString("old")) }.AsReadOnly(),
                    DbExpressionBuilder.NewRow(new[] { new KeyValuePair<string, DbExpression>("id", target.Variable.Property("id")) }));
                DbCommand command = new PgSqlTreeTranslator().CreateCommand(tree, null, new PgSqlProviderManifest("PostgreSql"));
                // The translated SQL carries the returning clause followed by the tag inside a
                // comment.
                Assert.Contains("returning id/*" + PostgreSqlSchemaHelper.ReturningGuidTag + "*/", command.CommandText);
                // The tag by itself counts as one marker.
                Assert.Equal(1, MetaDataRegistry.CountMarkerOccurrences(PostgreSqlSchemaHelper.ReturningGuidTag));
                // Pointing the command at a connection that reports 8.1.4 makes ExecuteReader
                // throw NotSupportedException with the message checked below.
                command.Connection = new OtherServer("8.1.4");
                Assert.Equal("Refreshing rows is supported in PostgreSQL Server version 8.2 or higher", Assert.Throws<NotSupportedException>(() => command.ExecuteReader()).Message);
            }
        }

        [Fact]
        public void ServersBefore80AreRefused()
        {
            // A server reporting 7.4.30 is refused when the manifest is built, while 8.2 is
            // accepted and marked as 8.2 or later.
            Assert.Equal("Entity framework is supported for PostgreSQL Server version 8.0 or higher",
                Assert.Throws<NotSupportedException>(() => new PostgreSqlProviderManifest(new OtherServer("7.4.30"))).Message);
            Assert.True(new PostgreSqlProviderManifest(new OtherServer("8.2")).IsVersion82OrLater);
        }

        [Fact]
        public void VersionTextMapsToStorageVersion()
        {
            // Each part is zero-padded to two digits and a missing third part becomes 00: 15.18
            // gives 15.18.00 and 8.3.5 gives 08.03.05. The text after the number is ignored.
            Assert.Equal("15.18.00", PostgreSqlSchemaHelper.ParseServerVersion("PostgreSQL 15.18 (Debian 15.18-0+deb12u1) on x86_64"));
            Assert.Equal("08.03.05", PostgreSqlSchemaHelper.ParseServerVersion("PostgreSQL 8.3.5 on i686"));
            // 7.4 maps to Version7, 8.1 to Version81, and 8.4 or any later major version such as
            // 15 to Version8Later. A version below 7, such as 5.0, throws ArgumentException.
            Assert.Equal(PostgreSqlVersion.Version7, PostgreSqlProviderManifest.ToStorageVersion(new Version(7, 4)));
            Assert.Equal(PostgreSqlVersion.Version81, PostgreSqlProviderManifest.ToStorageVersion(new Version(8, 1)));
            Assert.Equal(PostgreSqlVersion.Version8Later, PostgreSqlProviderManifest.ToStorageVersion(new Version(8, 4)));
            Assert.Equal(PostgreSqlVersion.Version8Later, PostgreSqlProviderManifest.ToStorageVersion(new Version(15, 18)));
            Assert.Throws<ArgumentException>(() => PostgreSqlProviderManifest.ToStorageVersion(new Version(5, 0)));
            // Version7 is not a known version while Version80 is, which fits servers before 8.0
            // being refused when the manifest is built.
            Assert.False(PostgreSqlProviderManifest.IsKnownVersion(PostgreSqlVersion.Version7));
            Assert.True(PostgreSqlProviderManifest.IsKnownVersion(PostgreSqlVersion.Version80));
        }
    }
}
