/*
 * Sample console program that uses the PostgreSQL provider through Entity Framework's
 * ObjectContext. Each run first creates the tables and the two functions if missing, then opens a
 * context from the Model files next to the executable and carries out one command from args[0]: a
 * paged LINQ query plus an Entity SQL count, an insert-update-delete sequence, two function
 * imports, or a table listing through the provider's schema model. The store connection string
 * comes from the JALLAREL_CONNECTION environment variable.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.IO;
using System.Linq;
using JallaRel.PostgreSql;

namespace Shop
{
    /// <summary>
    /// Category and Product are matched to conceptual entity types by LoadFromAssembly in
    /// OpenContext.
    /// </summary>
    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public DateTime Created { get; set; }
        public int CategoryId { get; set; }

        public override string ToString()
        {
            // Invariant culture fixes the decimal separator: Id 3, Name "Pen", Price 15m and
            // CategoryId 2 print as "3 Pen 15 2".
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", Id, Name, Price, CategoryId);
        }
    }

    /// <summary>
    /// Uses the provider as an application does: App.config registration, a model, ObjectContext.
    /// Usage: Shop.exe query TEXT SKIP TAKE | save CATEGORY NAME1 NAME2 | function CATEGORYID | tables
    /// with the store connection string in JALLAREL_CONNECTION.
    /// </summary>
    public static class Program
    {
        public static ObjectContext OpenContext(string storeConnection)
        {
            // This prefix yields "...\Model\Shop.csdl|...\Model\Shop.ssdl|...\Model\Shop.msl" as
            // the metadata string.
            string model = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model", "Shop.");
            EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder();
            // This invariant name must match the provider's registration in App.config; ListTables
            // looks up the same name.
            builder.Provider = "JallaRel.PostgreSql";
            builder.ProviderConnectionString = storeConnection;
            builder.Metadata = model + "csdl|" + model + "ssdl|" + model + "msl";
            ObjectContext context = new ObjectContext(builder.ConnectionString);
            // Setting a default container lets CreateObjectSet and AddObject take bare set names
            // such as "Products".
            context.DefaultContainerName = "ShopContext";
            // Maps the CLR classes onto the model's types; CreateObjectSet<Product> needs this
            // done first.
            context.MetadataWorkspace.LoadFromAssembly(typeof(Program).Assembly);
            return context;
        }

        public static void EnsureSchema(string storeConnection)
        {
            using (PgSqlConnection connection = new PgSqlConnection(storeConnection))
            {
                connection.Open();
                PgSqlCommand command = (PgSqlCommand)connection.CreateCommand();
                // "if not exists" and "create or replace" make reruns harmless. The serial ids are
                // generated by the server, and products_cursor returns an opened refcursor rather
                // than a row set.
                command.CommandText = @"create table if not exists category (id serial primary key, name varchar(50) not null);
create table if not exists product (id serial primary key, name varchar(100) not null, price numeric(10,2) not null,
  created timestamp not null, category_id int not null references category(id));
create or replace function products_in(cat int) returns setof product language sql as
  'select * from product where category_id = cat order by id';
create or replace function products_cursor(cat int) returns refcursor language plpgsql as
  $$ declare c refcursor; begin open c for select * from product where category_id = cat order by id; return c; end $$;";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// An entity connection over the provider's schema model, as a model generator makes it.
        /// </summary>
        public static EntityConnection ConnectSchemaModel(DbConnection store)
        {
            // Services, manifest token and manifest all come from the store connection's
            // registered provider.
            DbProviderServices services = DbProviderServices.GetProviderServices(store);
            DbProviderManifest manifest = services.GetProviderManifest(services.GetProviderManifestToken(store));
            EdmItemCollection csdl = new EdmItemCollection(new[] { manifest.GetInformation(DbProviderManifest.ConceptualSchemaDefinition) });
            StoreItemCollection ssdl = new StoreItemCollection(new[] { manifest.GetInformation(DbProviderManifest.StoreSchemaDefinition) });
            StorageMappingItemCollection msl = new StorageMappingItemCollection(csdl, ssdl, new[] { manifest.GetInformation(DbProviderManifest.StoreSchemaMapping) });
            // The workspace is built from the provider's own schema-information model, so Entity
            // SQL can query SchemaInformation.
            return new EntityConnection(new MetadataWorkspace(() => csdl, () => ssdl, () => msl), store);
        }

        static void ListTables(string storeConnection)
        {
            DbConnection store = DbProviderFactories.GetFactory("JallaRel.PostgreSql").CreateConnection();
            store.ConnectionString = storeConnection;
            using (EntityConnection connection = ConnectSchemaModel(store))
            {
                connection.Open();
                EntityCommand command = connection.CreateCommand();
                // Rows are sorted by table name, then schema, so equal names from two schemas stay
                // grouped together.
                command.CommandText = "SELECT t.CatalogName, t.SchemaName, t.Name FROM SchemaInformation.Tables AS t ORDER BY t.Name, t.SchemaName";
                // With SequentialAccess, columns must be read in ascending order, which
                // GetString(0), (1) and (2) do.
                using (DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                    while (reader.Read())
                        Console.WriteLine("{0}.{1}.{2}", reader.GetString(0), reader.GetString(1), reader.GetString(2));
            }
        }

        public static int Main(string[] args)
        {
            string storeConnection = Environment.GetEnvironmentVariable("JALLAREL_CONNECTION");
            EnsureSchema(storeConnection);
            using (ObjectContext context = OpenContext(storeConnection))
            {
                ObjectSet<Product> products = context.CreateObjectSet<Product>("Products");
                // With no arguments, args[0] throws IndexOutOfRangeException; only an unknown
                // command reaches the usage message.
                switch (args[0])
                {
                    case "query":
                        string text = args[1];
                        int skip = int.Parse(args[2]), take = int.Parse(args[3]);
                        // Sorting by Price and then Id gives a total order, so Skip and Take page
                        // deterministically: skip 2, take 3 returns the 3rd to 5th cheapest
                        // matches.
                        foreach (Product product in products.Where(p => p.Name.Contains(text)).OrderBy(p => p.Price).ThenBy(p => p.Id).Skip(skip).Take(take))
                            Console.WriteLine(product);
                        // The count ignores paging: with text "pen" the pattern is "%pen%", and
                        // every match is counted.
                        ObjectQuery<int> count = context.CreateQuery<int>("SELECT VALUE COUNT(1) FROM ShopContext.Products AS p WHERE p.Name LIKE @pattern", new ObjectParameter("pattern", "%" + text + "%"));
                        Console.WriteLine("count " + count.First());
                        break;
                    case "save":
                        Category category = new Category { Name = args[1] };
                        context.AddObject("Categories", category);
                        // Saving the category first lets the server's serial fill category.Id;
                        // without that, both products would get CategoryId 0.
                        context.SaveChanges();
                        Product first = new Product { Name = args[2], Price = 10m, Created = DateTime.Now, CategoryId = category.Id };
                        Product second = new Product { Name = args[3], Price = 20m, Created = DateTime.Now, CategoryId = category.Id };
                        products.AddObject(first);
                        products.AddObject(second);
                        // Both inserts run in one SaveChanges, after which first.Id and second.Id
                        // hold the generated keys.
                        context.SaveChanges();
                        Console.WriteLine("added " + first + ", " + second);
                        first.Price = 15m;
                        products.DeleteObject(second);
                        // This third save sends one update and one delete; second.Id stays
                        // readable afterwards because the object keeps its key.
                        context.SaveChanges();
                        Console.WriteLine("updated " + first + ", deleted " + second.Id);
                        break;
                    case "function":
                        int categoryId = int.Parse(args[1]);
                        // "ProductsIn" is a function import resolved through the model, and its
                        // rows materialize as Product objects.
                        foreach (Product product in context.ExecuteFunction<Product>("ProductsIn", new ObjectParameter("cat", categoryId)))
                            Console.WriteLine("rows " + product);
                        foreach (Product product in context.ExecuteFunction<Product>("ProductsCursor", new ObjectParameter("cat", categoryId), new ObjectParameter("result", typeof(byte[]))))
                            Console.WriteLine("cursor " + product);
                        break;
                    case "tables":
                        ListTables(storeConnection);
                        break;
                    default:
                        Console.Error.WriteLine("usage: Shop.exe query TEXT SKIP TAKE | save CATEGORY NAME1 NAME2 | function CATEGORYID | tables");
                        // Exit code 2 marks an unknown command; every handled command returns 0.
                        return 2;
                }
            }
            return 0;
        }
    }
}
