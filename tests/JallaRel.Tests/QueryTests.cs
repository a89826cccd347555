/*
 * Runs LINQ and Entity SQL queries through the provider against the server named by
 * JALLAREL_CONNECTION. The constructor runs before every test: it empties both tables and seeds
 * two categories and six products, so each test starts from the same rows. Parallel test runs are
 * turned off for the whole assembly because all classes share that one database. Most checks go
 * through Same, which runs a query once in memory over the loaded rows and once through the
 * provider, and requires equal, non-empty results. Execute is the raw SQL helper the other test
 * classes also use.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Linq;
using JallaRel.PostgreSql;
using Shop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JallaRel.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// Read once, when the type is initialized. If the variable is missing, the throw surfaces
        /// as a TypeInitializationException on first use of any static member.
        /// </summary>
        internal static readonly string Connection = Environment.GetEnvironmentVariable("JALLAREL_CONNECTION") ?? throw new InvalidOperationException("JALLAREL_CONNECTION is not set");

        public QueryTests()
        {
            Program.EnsureSchema(Connection);
            // Clears rows left by every test class that inserts into these tables, so results
            // depend only on the seed below. Products go first, leaving no product pointing at a
            // removed category.
            Execute("delete from product; delete from category");
            using (ObjectContext context = Program.OpenContext(Connection))
            {
                Category first = new Category { Name = "query" }, second = new Category { Name = "query two" };
                context.AddObject("Categories", first);
                context.AddObject("Categories", second);
                // Saved before the products so first.Id and second.Id hold server values when the
                // products copy them.
                context.SaveChanges();
                // The names mix case, surrounding spaces, the LIKE wildcards _ and %, and a quote,
                // which the string and LIKE tests rely on.
                string[] names = { "Apple pie", " pear ", "apple", "Plum_50%", "it's", "Cherry" };
                // Product i gets price 1.25 * i, so indexes 0 to 5 give 0, 1.25, 2.5, 3.75, 5 and
                // 6.25. Even indexes go to the first category and odd ones to the second. The
                // month is 1 + i and the year varies with i % 3.
                for (int i = 0; i < names.Length; i++)
                    context.AddObject("Products", new Product { Name = names[i], Price = 1.25m * i, Created = new DateTime(2019 + i % 3, 1 + i, 2, 3, 4, 5), CategoryId = i % 2 == 0 ? first.Id : second.Id });
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Opens a new connection per call and returns the first column of the first row, or null
        /// when there is none. Each value is bound as Int32 under the names p0, p1 and so on, which
        /// the SQL text refers to as :p0, :p1.
        /// </summary>
        internal static object Execute(string sql, params object[] values)
        {
            using (PgSqlConnection connection = new PgSqlConnection(Connection))
            {
                connection.Open();
                PgSqlCommand command = (PgSqlCommand)connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.Add(new PgSqlParameter("p" + i, values[i]) { DbType = System.Data.DbType.Int32 });
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The query through the provider gives what the same query gives over the rows in memory.
        /// </summary>
        static void Same<T>(Func<IQueryable<Product>, IQueryable<Category>, IQueryable<T>> query)
        {
            using (ObjectContext context = Program.OpenContext(Connection))
            {
                ObjectSet<Product> products = context.CreateObjectSet<Product>("Products");
                ObjectSet<Category> categories = context.CreateObjectSet<Category>("Categories");
                // ToList loads both tables, and AsQueryable turns them back into queries, so the
                // same expression runs as LINQ to Objects to give the expected list.
                List<T> expected = query(products.ToList().AsQueryable(), categories.ToList().AsQueryable()).ToList();
                // An empty expectation would let a broken translation pass, so it fails the test
                // instead.
                Assert.NotEmpty(expected);
                // Lists are compared element by element, so every query passed to Same must fix
                // its order where the order could vary.
                Assert.Equal(expected, query(products, categories).ToList());
            }
        }

        [Fact]
        public void FilterOrderAndPageComeBackTyped()
        {
            using (ObjectContext context = Program.OpenContext(Connection))
            {
                // Only Apple pie (price 0) and apple (2.5) contain pp, and by price apple comes
                // second, so Skip(1).Take(1) leaves apple.
                List<Product> page = context.CreateObjectSet<Product>("Products").Where(p => p.Name.Contains("pp")).OrderBy(p => p.Price).ThenBy(p => p.Id).Skip(1).Take(1).ToList();
                Assert.Equal("apple", Assert.Single(page).Name);
                Assert.Equal(2.5m, page[0].Price);
                // The LIKE pattern %pp% matches the same two rows, so the count is 2.
                ObjectQuery<int> count = context.CreateQuery<int>("SELECT VALUE COUNT(1) FROM ShopContext.Products AS p WHERE p.Name LIKE @pattern", new ObjectParameter("pattern", "%pp%"));
                Assert.Equal(2, count.First());
            }
        }

        [Fact]
        public void PagingKeepsOrder()
        {
            // The last query pages, reorders and pages again: Take(4) must still apply before the
            // descending order, leaving three of the four lowest ids.
            Same((p, c) => p.OrderByDescending(x => x.Price).Skip(2));
            Same((p, c) => p.OrderBy(x => x.Id).Take(3));
            Same((p, c) => p.OrderBy(x => x.Created).Skip(1).Take(2).Select(x => x.Id));
            Same((p, c) => p.OrderBy(x => x.Id).Take(4).OrderByDescending(x => x.Id).Skip(1));
        }

        [Fact]
        public void StringFunctionsMapToPostgreSql()
        {
            // C# Substring and IndexOf count from zero while PostgreSQL string positions count
            // from one, so equality with the in-memory result checks that the provider shifts
            // them. IndexOf also gives -1 where no p is found.
            Same((p, c) => p.OrderBy(x => x.Id).Select(x => new { Upper = x.Name.ToUpper(), Lower = x.Name.ToLower(), x.Name.Length, Trimmed = x.Name.Trim(), Part = x.Name.Substring(1, 2), Index = x.Name.IndexOf("p"), Tail = x.Name + "!", Text = x.Id.ToString() }));
            // EndsWith("%") must match only Plum_50% and Contains("'") only it's, which needs the
            // percent escaped inside the LIKE pattern and the quote escaped in the literal.
            Same((p, c) => p.Where(x => x.Name.StartsWith("app") || x.Name.EndsWith("%") || x.Name.Contains("'")).OrderBy(x => x.Id));
            // As a variable, % reaches the server as a parameter value; only Plum_50% contains it,
            // while an unescaped wildcard would match every row.
            string percent = "%";
            Same((p, c) => p.Where(x => x.Name.Contains(percent)).Select(x => x.Id));
        }

        [Fact]
        public void DatePartsBitwiseAndArithmetic()
        {
            // The year filter keeps i = 1 and i = 4, where i % 3 is 1. The other columns check
            // date parts, the bitwise operators &, | and ^, and a unary minus inside arithmetic.
            Same((p, c) => p.Where(x => x.Created.Year == 2020).OrderBy(x => x.Id).Select(x => new { x.Created.Month, x.Created.Day, x.Created.Hour, Odd = x.Id & 1, Mixed = (x.Id | 2) ^ 1, Price = -x.Price * 2 + 1 }));
        }

        [Fact]
        public void AggregatesGroupsJoinsDistinctAndAny()
        {
            // Grouping by CategoryId gives one row per seeded category. In LINQ to Objects,
            // Average over the int Id is a double, so the server result has to compare equal as a
            // double.
            Same((p, c) => p.GroupBy(x => x.CategoryId).Select(g => new { g.Key, Count = g.Count(), Sum = g.Sum(x => x.Price), Max = g.Max(x => x.Created), Average = g.Average(x => x.Id) }).OrderBy(x => x.Key));
            Same((p, c) => p.Join(c, x => x.CategoryId, y => y.Id, (x, y) => new { x.Id, y.Name }).OrderBy(x => x.Id));
            Same((p, c) => p.Join(p, x => x.CategoryId, y => y.CategoryId, (x, y) => new { x.Id, Other = y.Id }).OrderBy(x => x.Id).ThenBy(x => x.Other));
            Same((p, c) => p.Select(x => x.CategoryId).Distinct().OrderBy(x => x));
            // Only i = 5 has a price over 5 (6.25), and it has an odd index, so only the second
            // category is returned.
            Same((p, c) => c.Where(y => p.Any(x => x.CategoryId == y.Id && x.Price > 5)).Select(y => y.Id));
            // Every category has products and every price is at least 0, so the left part is empty
            // and the result is the negated ids of both categories.
            Same((p, c) => c.Where(y => !p.Any(x => x.CategoryId == y.Id)).Select(y => y.Id).Concat(c.Where(y => p.All(x => x.Price >= 0)).Select(y => -y.Id)));
            Same((p, c) => c.OrderBy(y => y.Id).Select(y => new { y.Id, First = p.Where(x => x.CategoryId == y.Id).OrderBy(x => x.Price).Select(x => x.Name).FirstOrDefault() }));
            // The top two prices per category are summed: the first (i = 0, 2, 4) gives 5 + 2.5 =
            // 7.5, and the second (i = 1, 3, 5) gives 6.25 + 3.75 = 10.
            Same((p, c) => c.OrderBy(y => y.Id).Select(y => new { y.Id, Top = p.Where(x => x.CategoryId == y.Id).OrderByDescending(x => x.Price).Take(2).Sum(x => x.Price) }));
            // A left join through DefaultIfEmpty. Prices over 3 belong to i = 3, 4 and 5, so each
            // category still finds a product. P is nullable so an unmatched category would come
            // back as null.
            Same((p, c) => from y in c join x in p.Where(x => x.Price > 3) on y.Id equals x.CategoryId into g from x in g.DefaultIfEmpty() orderby y.Id, x.Id select new { y.Id, P = (int?)x.Id });
        }

        [Fact]
        public void ConstantsAreWrittenAsTypedLiterals()
        {
            using (ObjectContext context = Program.OpenContext(Connection))
            {
                // FROM {1} is a one-row collection, so each typed literal comes back exactly once,
                // in select order.
                DbDataRecord row = context.CreateQuery<DbDataRecord>("SELECT TIME'01:02:03.004' AS t, DATETIME'2020-01-02 03:04:05.678' AS d, true AS b, 'it''s' AS s, 1.5M AS m, 2.5 AS f, -3 AS n, 3000000000L AS l, "
                    + "BINARY'0102' AS x, GUID'0f8fad5b-d9cb-469f-a165-70867728950e' AS g FROM {1} AS one").First();
                // The expected values pin both value and CLR type: -3 must stay Int32, 3000000000L
                // Int64, 2.5 double and 1.5M decimal.
                Assert.Equal(new object[] { new TimeSpan(0, 1, 2, 3, 4), new DateTime(2020, 1, 2, 3, 4, 5, 678), true, "it's", 1.5m, 2.5, -3, 3000000000L, new byte[] { 1, 2 }, new Guid("0f8fad5b-d9cb-469f-a165-70867728950e") },
                    Enumerable.Range(0, row.FieldCount).Select(row.GetValue).ToArray());
            }
        }

        [Fact]
        public void ServerErrorComesBackAsEntityError()
        {
            // Integer division by the constant 0 does not compile, so the zero is a local; the
            // provider passes it as a parameter and the division happens on the server.
            int zero = 0;
            // Entity Framework wraps the server error in EntityCommandExecutionException, and the
            // server's own message is on the inner exception.
            using (ObjectContext context = Program.OpenContext(Connection))
                Assert.Contains("division by zero", Assert.Throws<EntityCommandExecutionException>(() => context.CreateObjectSet<Product>("Products").Where(p => p.Id / zero == 1).ToList()).InnerException.Message);
        }
    }
}
