/*
 * Runs the Entity SQL a model generator sends over Entity Framework's SchemaInformation model
 * through the provider. The first test builds a throwaway schema, si_test, with two tables, a view
 * and four functions. It then reads tables, columns, foreign keys and function parameters back
 * through the EntityConnection from Shop.Program.ConnectSchemaModel and compares them with fixed
 * lists. The theory builds its connection from a PgSqlConnection with no connection string and
 * only translates each query. For each one it checks how many MetaDataRegistry markers the SQL
 * holds, the ORDER BY produced and which schema names appear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using JallaRel.Common.Entity;
using JallaRel.PostgreSql;
using Xunit;

namespace JallaRel.Tests
{
    public class SchemaInformationTests
    {
        // A model generator's Entity SQL over Entity Framework's SchemaInformation model.
        const string Tables = "SELECT t.CatalogName, t.SchemaName, t.Name FROM SchemaInformation.Tables AS t ORDER BY t.Name, t.SchemaName";
        /// <summary>
        /// Keeps only scalar functions, adds procedures with UNION ALL, and sorts by name, then
        /// schema.
        /// </summary>
        const string Routines = "SELECT sp.CatalogName, sp.SchemaName, sp.Name FROM ((SELECT f.CatalogName AS CatalogName, f.SchemaName AS SchemaName, f.Name AS Name FROM OfType(SchemaInformation.Functions, Store.ScalarFunction) AS f)"
            + " UNION ALL (SELECT p.CatalogName AS CatalogName, p.SchemaName AS SchemaName, p.Name AS Name FROM SchemaInformation.Procedures AS p)) AS sp ORDER BY sp.Name, sp.SchemaName";
        /// <summary>
        /// The left outer join marks key columns. Columns that belong to no primary key constraint
        /// get a null IsPrimaryKey, which the CASE turns into false. This query has no ORDER BY.
        /// </summary>
        const string TableDetails = "SELECT t.CatalogName, t.SchemaName, t.Name, t.ColumnName, t.Ordinal, t.IsNullable, t.TypeName, t.MaxLength, t.Precision, t.DateTimePrecision, t.Scale, t.IsIdentity, t.IsStoreGenerated,"
            + " CASE WHEN pk.IsPrimaryKey IS NULL THEN false ELSE pk.IsPrimaryKey END AS IsPrimaryKey FROM (SELECT t.CatalogName, t.SchemaName, t.Name, c.Id AS ColumnId, c.Name AS ColumnName, c.Ordinal, c.IsNullable,"
            + " c.ColumnType.TypeName AS TypeName, c.ColumnType.MaxLength AS MaxLength, c.ColumnType.Precision AS Precision, c.ColumnType.DateTimePrecision AS DateTimePrecision, c.ColumnType.Scale AS Scale, c.IsIdentity, c.IsStoreGenerated"
            + " FROM SchemaInformation.Tables AS t CROSS APPLY t.Columns AS c) AS t LEFT OUTER JOIN (SELECT true AS IsPrimaryKey, pkc.Id FROM OfType(SchemaInformation.TableConstraints, Store.PrimaryKeyConstraint) AS pk"
            + " CROSS APPLY pk.Columns AS pkc) AS pk ON t.ColumnId = pk.Id WHERE t.SchemaName LIKE @s";
        /// <summary>
        /// Procedures have no return type, so their branch fills ReturnTypeName with a typed null
        /// and sets every flag to false. OUTER APPLY keeps a routine without parameters as one row
        /// with null parameter fields.
        /// </summary>
        const string FunctionDetails = "SELECT sp.SchemaName, sp.Name, sp.ReturnTypeName, sp.IsAggregate, sp.IsComposable, sp.IsBuiltIn, sp.IsNiladic, sp.ParameterName, sp.ParameterType, sp.Mode FROM ("
            + "(SELECT r.SchemaName, r.Name, r.ReturnType.TypeName AS ReturnTypeName, r.IsAggregate, true AS IsComposable, r.IsBuiltIn, r.IsNiladic, p.Name AS ParameterName, p.ParameterType.TypeName AS ParameterType, p.Mode, p.Ordinal"
            + " FROM OfType(SchemaInformation.Functions, Store.ScalarFunction) AS r OUTER APPLY r.Parameters AS p) UNION ALL (SELECT r.SchemaName, r.Name, CAST(NULL AS String) AS ReturnTypeName, false AS IsAggregate,"
            + " false AS IsComposable, false AS IsBuiltIn, false AS IsNiladic, p.Name AS ParameterName, p.ParameterType.TypeName AS ParameterType, p.Mode, p.Ordinal FROM SchemaInformation.Procedures AS r OUTER APPLY r.Parameters AS p)) AS sp"
            + " WHERE sp.SchemaName LIKE @s ORDER BY sp.SchemaName, sp.Name, sp.Ordinal";
        /// <summary>
        /// Comparing Ref(fk.Constraint) with Ref(c) pairs each foreign key column with its own
        /// constraint, so each row is one from-column and to-column pair. IsCascadeDelete is true
        /// when the delete rule is CASCADE.
        /// </summary>
        const string Relationships = "SELECT r.FromTable.Name AS FromTable, r.FromColumnName, r.ToTable.Name AS ToTable, r.ToColumnName, r.IsCascadeDelete FROM (SELECT fks.ToColumn.Parent AS ToTable, fks.ToColumn.Name AS ToColumnName,"
            + " c.Parent AS FromTable, fks.FromColumn.Name AS FromColumnName, c.DeleteRule = 'CASCADE' AS IsCascadeDelete FROM OfType(SchemaInformation.TableConstraints, Store.ForeignKeyConstraint) AS c,"
            + " (SELECT Ref(fk.Constraint) AS cRef, fk.ToColumn, fk.FromColumn FROM c.ForeignKeys AS fk) AS fks WHERE fks.cRef = Ref(c)) AS r WHERE r.FromTable.SchemaName LIKE @s";

        /// <summary>
        /// Binds s to si_test and reads every row into a string through the row callback. Under
        /// SequentialAccess, columns have to be read in increasing order, and each callback here
        /// reads them in select order.
        /// </summary>
        static List<string> Run(EntityConnection connection, string esql, Func<DbDataReader, string> row)
        {
            var result = new List<string>();
            var command = connection.CreateCommand();
            command.CommandText = esql;
            command.Parameters.AddWithValue("s", "si_test");
            using (var reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                while (reader.Read())
                    result.Add(row(reader));
            return result;
        }

        [Fact]
        public void ModelGeneratorListsTablesColumnsAndFunctions()
        {
            using (var store = new PgSqlConnection(QueryTests.Connection))
            {
                store.Open();
                var setup = store.CreateCommand();
                // Dropping the schema with CASCADE before creating it lets the setup run again on
                // a database where an earlier run left si_test behind.
                setup.CommandText = "DROP SCHEMA IF EXISTS si_test CASCADE; CREATE SCHEMA si_test;"
                    + " CREATE TABLE si_test.orders (id serial PRIMARY KEY, customer varchar(40) NOT NULL, amount numeric(10,2));"
                    + " CREATE TABLE si_test.lines (order_id int NOT NULL, line_no smallint NOT NULL, note text, PRIMARY KEY (order_id, line_no), FOREIGN KEY (order_id) REFERENCES si_test.orders ON DELETE CASCADE);"
                    + " CREATE VIEW si_test.names AS SELECT customer FROM si_test.orders;"
                    + " CREATE FUNCTION si_test.add_one(x int) RETURNS int AS 'SELECT x + 1' LANGUAGE sql;"
                    + " CREATE FUNCTION si_test.open_orders(n int) RETURNS refcursor AS 'DECLARE c refcursor; BEGIN OPEN c FOR SELECT * FROM si_test.orders LIMIT n; RETURN c; END' LANGUAGE plpgsql;"
                    + " CREATE FUNCTION si_test.pair(a int, b int, OUT x int, OUT y int) AS 'SELECT a, b' LANGUAGE sql;"
                    + " CREATE FUNCTION si_test.all_orders() RETURNS SETOF si_test.orders AS 'SELECT * FROM si_test.orders' LANGUAGE sql;";
                setup.ExecuteNonQuery();
                // The store connection is closed before being handed to ConnectSchemaModel, and
                // the entity connection then opens it itself.
                store.Close();

                using (var connection = Shop.Program.ConnectSchemaModel(store))
                {
                    connection.Open();
                    // Tables of other schemas are filtered out here. The view names is absent, so
                    // only the two tables are listed, sorted by name.
                    var tables = Run(connection, Tables, r => r.GetString(1) + "." + r.GetString(2)).FindAll(t => t.StartsWith("si_test."));
                    Assert.Equal(new[] { "si_test.lines", "si_test.orders" }, tables);

                    var columns = Run(connection, TableDetails, r => $"{r["Name"]}.{r["ColumnName"]} null={r["IsNullable"]} {r["TypeName"]} pk={r["IsPrimaryKey"]}");
                    // Sorted in memory because TableDetails has no ORDER BY, so the server's row
                    // order is not fixed.
                    columns.Sort(StringComparer.Ordinal);
                    // serial reads back as int, and varchar and numeric lose their lengths in
                    // TypeName. Both columns of the composite key report pk=True.
                    Assert.Equal(new[] {
                        "lines.line_no null=False smallint pk=True", "lines.note null=True text pk=False", "lines.order_id null=False int pk=True",
                        "orders.amount null=True numeric pk=False", "orders.customer null=False varchar pk=False", "orders.id null=False int pk=True" }, columns);

                    // A single pair is listed: lines.order_id references orders.id, and ON DELETE
                    // CASCADE makes IsCascadeDelete True.
                    Assert.Equal(new[] { "lines.order_id orders.id True" }, Run(connection, Relationships, r => $"{r[0]}.{r[1]} {r[2]}.{r[3]} {r[4]}"));

                    // Only add_one keeps a return type. The functions returning SETOF, refcursor
                    // or OUT values show an empty return type, which leaves two spaces in the
                    // string. Instead they get an extra parameter named result whose type starts
                    // with returning, sorted before the real parameters. The OUT parameters x and
                    // y of pair are not listed.
                    var parameters = Run(connection, FunctionDetails, r => $"{r["Name"]} {r["ReturnTypeName"]} {r["ParameterName"]} {r["ParameterType"]} {r["Mode"]}");
                    Assert.Equal(new[] {
                        "add_one int x int IN", "all_orders  result returning record IN",
                        "open_orders  result returning refcursor IN", "open_orders  n int IN",
                        "pair  result returning record IN", "pair  a int IN", "pair  b int IN" }, parameters);
                }
            }
        }

        /// <summary>
        /// markers is the number of registry markers the translated SQL must hold: 1 for the tables
        /// query, 2 for the routines union, 8 for table details and 6 for function details. An
        /// empty orderBy leaves that check with nothing to match, since every string contains the
        /// empty string.
        /// </summary>
        [Theory]
        [InlineData(Tables, 1, "ORDER BY \"Project1\".\"Name\" ASC, \"Project1\".\"SchemaName\" ASC")]
        [InlineData(Routines, 2, "ORDER BY \"Project3\".\"C3\" ASC, \"Project3\".\"C2\" ASC")]
        [InlineData(TableDetails, 8, "")]
        [InlineData(FunctionDetails, 6, "")]
        public void GeneratorQueriesCarryTheMarkersTheCommandResultCounts(string esql, int markers, string orderBy)
        {
            // ToTraceString only translates the command and does not execute it.
            using (var connection = Shop.Program.ConnectSchemaModel(new PgSqlConnection()))
            {
                var command = connection.CreateCommand();
                command.CommandText = esql;
                command.Parameters.AddWithValue("s", "x");
                string sql = command.ToTraceString();
                Assert.Equal(markers, MetaDataRegistry.CountMarkerOccurrences(sql));
                Assert.Contains(orderBy, sql);
                // With one marker, the tables schema name must appear. Otherwise the count selects
                // the list whose names must all appear: 2 selects routines, 8 table columns, and
                // any other count, here 6, routine parameters.
                Assert.True(markers == 1 ? sql.Contains(MetaDataRegistry.TablesSchemaName)
                    : MetaDataRegistry.ContainsAllItems(sql, markers == 2 ? MetaDataRegistry.RoutineSchemaNames
                        : markers == 8 ? MetaDataRegistry.TableSchemaNames : MetaDataRegistry.RoutineParameterSchemaNames));
            }
        }
    }
}
