/*
 * Checks function imports two ways. One test runs the ProductsIn and ProductsCursor store
 * functions against the live database and compares their rows with an ordinary LINQ query over the
 * same table. The other builds commands offline through PgSqlCommandBuilder via Build, then
 * inspects command text, command type and parameters. Build wraps every store function in an
 * EdmFunction named GetOrders, so schema, store name, command text and parameters can be varied
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using JallaRel.PostgreSql;
using JallaRel.PostgreSql.Entity;
using Shop;
using Xunit;

namespace JallaRel.Tests
{
    public class FunctionImportTests
    {
        [Fact]
        public void RowsAndRefCursorFunctionsReturnTheirRows()
        {
            // The schema is ensured here because this class has no constructor that prepares the
            // tables.
            Program.EnsureSchema(QueryTests.Connection);
            using (ObjectContext context = Program.OpenContext(QueryTests.Connection))
            {
                // Opening the connection explicitly keeps one connection open for both SaveChanges
                // calls and all the function calls in this block.
                context.Connection.Open();
                Category[] categories = { new Category { Name = "function one" }, new Category { Name = "function two" } };
                foreach (Category category in categories)
                    context.AddObject("Categories", category);
                // Categories are saved first so their Ids hold server-assigned values before the
                // products below copy them into CategoryId.
                context.SaveChanges();
                // Product b goes to the second category, while a and c go to the first, so the two
                // categories yield one and two rows.
                foreach (string name in new[] { "a", "b", "c" })
                    context.AddObject("Products", new Product { Name = name, Price = 1m, Created = DateTime.Today, CategoryId = categories[name == "b" ? 1 : 0].Id });
                context.SaveChanges();
                // The id -1 covers the case where no product matches and expected is empty, so
                // both functions must also return nothing.
                foreach (int id in new[] { categories[0].Id, categories[1].Id, -1 })
                {
                    // Expected names are ordered by Id, and Assert.Equal compares arrays element
                    // by element, so both functions must return their rows in Id order.
                    string[] expected = context.CreateObjectSet<Product>("Products").Where(p => p.CategoryId == id).OrderBy(p => p.Id).Select(p => p.Name).ToArray();
                    Assert.Equal(expected, context.ExecuteFunction<Product>("ProductsIn", new ObjectParameter("cat", id)).Select(p => p.Name).ToArray());
                    // The result parameter is given only a type and no value; the rows are still
                    // read from the function's result.
                    Assert.Equal(expected, context.ExecuteFunction<Product>("ProductsCursor", new ObjectParameter("cat", id), new ObjectParameter("result", typeof(byte[]))).Select(p => p.Name).ToArray());
                }
            }
        }

        /// <summary>
        /// Returns a command for a non-composable function in the Shop.Store namespace. Schema,
        /// storeName and commandText may each be null. The context is used only for its metadata
        /// workspace, and the tree carries no parameter values.
        /// </summary>
        static PgSqlCommand Build(PgSqlCommandBuilder builder, string schema, string storeName, string commandText, params FunctionParameter[] parameters)
        {
            EdmFunction function = EdmFunction.Create("GetOrders", "Shop.Store", DataSpace.SSpace,
                new EdmFunctionPayload { Schema = schema, StoreFunctionName = storeName, CommandText = commandText, Parameters = parameters, IsComposable = false }, null);
            using (ObjectContext context = Program.OpenContext(QueryTests.Connection))
            {
                PgSqlCommand command = new PgSqlCommand();
                builder.GenerateFunctionCommand(new DbFunctionCommandTree(context.MetadataWorkspace, DataSpace.SSpace, function, null, new KeyValuePair<string, TypeUsage>[0]), command, null);
                return command;
            }
        }

        [Fact]
        public void FunctionCommandCallsTheStoreFunction()
        {
            // With a schema, the schema is quoted and the lowercase store name is written as it
            // is, joined by a dot.
            Assert.Equal("\"Sales\".get_orders", Build(new PgSqlCommandBuilder(), "Sales", "get_orders", null).CommandText);
            // A store name starting with a digit comes back quoted even without a schema.
            Assert.Equal("\"1st_orders\"", Build(new PgSqlCommandBuilder(), null, "1st_orders", null).CommandText);
            // With neither store name nor command text, the EdmFunction's own name GetOrders is
            // used quoted, and the command is a stored procedure call.
            PgSqlCommand byName = Build(new PgSqlCommandBuilder(), null, null, null);
            Assert.Equal("\"GetOrders\"", byName.CommandText);
            Assert.Equal(CommandType.StoredProcedure, byName.CommandType);
            // Command text takes precedence over the schema, and the command becomes plain text
            // instead of a procedure call.
            PgSqlCommand text = Build(new PgSqlCommandBuilder(), "sales", null, "select 1");
            Assert.Equal("select 1", text.CommandText);
            Assert.Equal(CommandType.Text, text.CommandType);

            PgSqlProviderManifest manifest = new PgSqlProviderManifest("PostgreSql");
            // Finds a store type by its exact manifest name; Single throws if the name is missing
            // or appears twice.
            Func<string, PrimitiveType> type = name => manifest.GetStoreTypes().Single(t => t.Name == name);
            PgSqlCommandBuilder builder = new PgSqlCommandBuilder();
            // An In parameter typed as the manifest's returning refcursor becomes a ReturnValue
            // parameter of PgSqlType.RefCursor. The builder also records its name and sets
            // hasRefCursorResult.
            PgSqlCommand cursor = Build(builder, null, null, null, FunctionParameter.Create("cat", type("int"), ParameterMode.In), FunctionParameter.Create("result", type("returning refcursor"), ParameterMode.In));
            Assert.Equal(DbType.Int32, cursor.Parameters["cat"].DbType);
            PgSqlParameter result = (PgSqlParameter)cursor.Parameters["result"];
            Assert.Equal(PgSqlType.RefCursor, result.PgSqlType);
            Assert.Equal(ParameterDirection.ReturnValue, result.Direction);
            Assert.Equal(new[] { "result" }, builder.returningParameterNames);
            Assert.True(builder.hasRefCursorResult);
            // Reusing the same builder for a function without such a parameter must clear
            // hasRefCursorResult, so the flag does not leak from one command to the next.
            Build(builder, null, null, null, FunctionParameter.Create("cat", type("int"), ParameterMode.In));
            Assert.False(builder.hasRefCursorResult);
        }
    }
}
