using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Linq;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Reflection;
using System.Transactions;

namespace TestLINQToSQLApp
{
    class Program
    {
        /// <summary>
        /// One context is shared by every test, so its identity cache and pending changes carry
        /// over. A change left unsaved by one test is sent by the next SubmitChanges anywhere.
        /// </summary>
        static NorthwindDataContext db = new NorthwindDataContext();

        /// <summary>
        /// The tests run in sequence against the shared context, so their order decides which
        /// pending changes each SubmitChanges sends.
        /// </summary>
        static void Main(string[] args)
        {
            // Log query and informational messages to the console
            db.Log = Console.Out;

            // Test different basic queries
            TestTables();

            // Demostrates deferred execution
            TestDeferredExecution();

            // Demostrates association
            TestAssociation();

            // Demostrates eager and lazy loading
            TestEagerLazyLoading();

            // TestJoins
            TestJoin();

            // TestViews
            TestView();

            // Keeps the console open until Enter is pressed.
            Console.ReadLine();
        }

        static void TestTables()
        {
            Table<Product> products = db.Products;

            // CREATE the query with query operator syntax
            IEnumerable<Product> beverages = products.Where(p => p.Category.CategoryName == "Beverages").OrderBy(p => p.ProductName);

            // beverages is typed IEnumerable, so Count and ElementAtOrDefault below run as
            // in-memory operators. Each one re-runs the full filtered, sorted SELECT and counts or
            // skips rows on the client, not in SQL.
            Console.WriteLine("After query syntax beverages is defined, before it is referenced.");

            // Counts the beverages with LINQ extension method
            Console.WriteLine("There are {0} Beverages", beverages.Count());

            // Get the 11th beverage
            Product product = beverages.ElementAtOrDefault(10);

            // ElementAtOrDefault is zero-based, so 10 is the 11th beverage. It returns null when
            // there are 10 or fewer.
            if (product != null)
            {
                Console.WriteLine("The price of {0} is {1}. Update to 20.0", product.ProductName, product.UnitPrice);
                // The change is only tracked here. It is sent with the insert by the SubmitChanges
                // below.
                product.UnitPrice = 20.0M;
            }

            // Insert a new product.
            Product p1 = new Product { ProductName = "new test product" };
            db.Products.InsertOnSubmit(p1);
            db.SubmitChanges();

            // Quickly test it
            Product newProduct = (from p in db.Products where p.ProductName == "new test product" select p).SingleOrDefault();
            if (newProduct != null)
            {
                Console.WriteLine("new product inserted with product ID {0}", newProduct.ProductID);
            }

            // Delete the new product.
            Product p2 = (from p in db.Products where p.ProductName == "new test product" select p).FirstOrDefault();
            if (p2 != null)
                db.Products.DeleteOnSubmit(p2);

            //Submit this change to the database
            db.SubmitChanges();
        }

        static void TestDeferredExecution()
        {
            // Average of all non-null unit prices
            decimal? averagePrice = db.Products.Select(p => p.UnitPrice).Average();

            Console.WriteLine("After query syntax averagePrice is defined, before it is referenced.");

            Console.WriteLine("The average price is {0}", averagePrice);

            // Find out the cheapest products in each category
            var groupResults = db.Products.GroupBy(p => p.CategoryID);
            // Grouping and the minimum lookup are translated into one SQL statement that runs at
            // the foreach. When several products share the lowest price, FirstOrDefault keeps only
            // one.
            var cheapestProducts = from g in groupResults select new 
            { 
                CategoryID = g.Key,
                CheapestProduct = g.Where(p2 => p2.UnitPrice == g.Min(p3 => p3.UnitPrice)).FirstOrDefault()
            };

            // Do the inspection of result sets
            Console.WriteLine("Cheapest products by category:");
            foreach (var p in cheapestProducts)
                Console.WriteLine("categery {0}: product name: {1} price: {2}", p.CategoryID, p.CheapestProduct.ProductName, p.CheapestProduct.UnitPrice);
        }

        static void TestAssociation()
        {
            var categories = from c in db.Categories select c;
            // Each first access to d.Products sends a separate query for that category.
            foreach (Category d in categories)
                Console.WriteLine("There are {0} products in category {1}", d.Products.Count(), d.CategoryName);
        }

        // Demostrates eager loading and lazy loading with a separate data context for each one
        static void TestEagerLazyLoading()
        {
            // Load Options specify the relationship to be loaded
            DataLoadOptions options = new DataLoadOptions();
            // Products are fetched in the same query as the categories, so the loop below sends no
            // per-category query.
            options.LoadWith<Category>(c => c.Products);

            // LoadOptions can only be set before a context runs its first query, so each variant
            // gets a fresh context.
            NorthwindDataContext db1 = new NorthwindDataContext();
            db1.Log = Console.Out;
            db1.LoadOptions = options;
            {
                var categories = from c in db1.Categories select c;
                foreach (Category d in categories)
                    Console.WriteLine("There are {0} products in category {1}", d.Products.Count(), d.CategoryName);
            }
            db1.Dispose();


            // AssociateWith adds filtering
            // Load Options specify the relationship to be loaded
            DataLoadOptions options1 = new DataLoadOptions();
            // Every load of Category.Products through this context is filtered. Categories other
            // than 1 and 2 therefore report 0 products.
            options1.AssociateWith<Category>(c => c.Products.Where(p => p.CategoryID == 1 || p.CategoryID == 2));

            // Demostrates lazy loading and association with filter
            NorthwindDataContext db2 = new NorthwindDataContext() { LoadOptions = options1, Log=Console.Out};
            {
                // Without LoadWith, the filtered Products still load lazily, one query per
                // category on first access.
                var categories = from c in db2.Categories select c;
                foreach (Category d in categories)
                    Console.WriteLine("There are {0} products in category {1}", d.Products.Count(), d.CategoryName);
            }
            db2.Dispose();

            // AssociateWith adds filtering and LoadWith adds joins
            // Load Options specify the relationship to be loaded
            DataLoadOptions options2 = new DataLoadOptions();
            options2.LoadWith<Category>(c => c.Products);
            // Combined, one joined query fetches categories with only the products of categories 1
            // and 2.
            options2.AssociateWith<Category>(c => c.Products.Where(p => p.CategoryID == 1 || p.CategoryID == 2));

            // Demostrates eager loading and association with filter
            NorthwindDataContext db3 = new NorthwindDataContext() { Log = Console.Out, LoadOptions = options2 };
            {
                var categories = from c in db3.Categories select c;
                foreach (Category d in categories)
                    Console.WriteLine("There are {0} products in category {1}", d.Products.Count(), d.CategoryName);
            }
            db3.Dispose();
        }

        static void TestJoin()
        {
            Table<Category> categories = db.Categories;
            Table<Product> allProducts = db.Products;

            // GroupJoin keeps categories that have no products, with productCount 0. The whole
            // join becomes one query at the foreach.
            var ps = categories.GroupJoin(allProducts, c => c.CategoryID, p => p.CategoryID, (c, products) =>
                new { CategoryName = c.CategoryName, productCount = products.Count() });

            foreach (var p in ps)
                Console.WriteLine("There are {0} products in category {1}", p.productCount, p.CategoryName);
        }

        static void TestView()
        {
            var products = from p in db.Current_Product_Lists select p;

            foreach (Current_Product_List p in products)
                Console.WriteLine("Product ID: {0} Product Name: {1}", p.ProductID, p.ProductName);
        }

        static void TestSimpleStoredProcedure()
        {
            var topProducts = from p in db.Ten_Most_Expensive_Products() select p;
            foreach (var p in topProducts)
                Console.WriteLine("Product Name: {0}, Price; {1}", p.TenMostExpensiveProducts, p.UnitPrice);

            Product product = db.GetProduct(1).FirstOrDefault();
            Console.WriteLine("Product name:{0}", product.ProductName);
        }

        // Demostrates complex stored procedures
        static void TestComplexStoredProcedure(int categoryID, bool wholeOrPartial)
        {
            decimal? average = 0;
            IMultipleResults r = db.GetWholeOrPartialCategoryDetails(categoryID, wholeOrPartial, ref average);
            // ReturnValue is the procedure's RETURN code, and only 0 is treated as success.
            int returnCode = (int)r.ReturnValue;
            if (returnCode == 0)
            {
                // Return whole category
                if (wholeOrPartial)
                {
                    // GetResult reads the procedure's result sets in the order they are returned,
                    // so the category set must be read before the products set.
                    var wholeCategory = r.GetResult<Category>().FirstOrDefault();
                    Console.WriteLine("Category name: {0}", wholeCategory.CategoryName);
                    Console.WriteLine("Category description: {0}", wholeCategory.Description);
                }
                else
                {
                    var partialCategory = r.GetResult<PartialCategory>().FirstOrDefault();
                    Console.WriteLine("Category name: {0}", partialCategory.CategoryName);
                }

                Console.WriteLine("Average product price: {0}", average);

                var products = r.GetResult<Product>();
                Console.WriteLine("Total products in category: {0}", products.Count());
            }
            else
            {
                Console.WriteLine("No category is retrieved, return code : {0}", returnCode);
            }
        }

        // Demostrates declaring and using compiled query
        static void TestCompiledQuery()
        {
            // The query is translated once. Later calls with another category reuse the
            // translation, and the context is passed in on each call.
            Func<NorthwindDataContext, string, IQueryable<Product>> ProductsInCategory
                = CompiledQuery.Compile<NorthwindDataContext, string, IQueryable<Product>>
                ((db2, category) => (from p in db2.Products where p.Category.CategoryName == category select p)
                );

            // The compiled query still returns a deferred query, and Count runs it.
            IQueryable<Product> products = ProductsInCategory(db, "Beverages");

            Console.WriteLine("Total products in category Beverages: {0}", products.Count());

            products = ProductsInCategory(db, "Seafood");

            Console.WriteLine("Total products in category Seafood: {0}", products.Count());
        }

        // Demostrates direct SQL. Write your own SQL which is not supported by LINQ to SQL
        static void TestDirectSQL()
        {
            // Query
            IEnumerable<Product> products = db.ExecuteQuery<Product>
                ("SELECT ProductID, ProductName FROM Products WHERE Discontinued = 0 ORDER BY ProductName;"
                );

            // ExecuteQuery maps columns to Product properties by name, and properties not selected
            // keep their defaults. The returned sequence can be enumerated only once, and Count
            // consumes it.
            Console.WriteLine("Total discontinued products :{0}", products.Count());

            // Execute a SQL For INSERT, UPDATE, or DELETE.
            int result = db.ExecuteCommand(" update products set UnitPrice=UnitPrice+1 where productID=35");

            // ExecuteCommand returns the affected row count, 0 when product 35 is missing. The
            // update bypasses change tracking, so a product 35 already cached in db keeps its old
            // price.
            if (result < 1)
                Console.WriteLine("No product is updated");
            else
                Console.WriteLine("Product price is updated");
        }

        // Demostrates dynamic query
        // This is to handle queries that you can't otherwise anticipate
        static void TestDynamicQuery()
        {
            ParameterExpression entity = Expression.Parameter(typeof(Product), "p");
            Expression left = Expression.Property(entity, typeof(Product).GetProperty("UnitPrice"));
            // The constant is typed decimal? to match the nullable UnitPrice, because
            // GreaterThanOrEqual throws when operand types differ.
            Expression right = Expression.Constant(100.0M, typeof(Decimal?));
            Expression filter = Expression.GreaterThanOrEqual(left, right);
            Expression pred = Expression.Lambda(filter, entity);

            // This builds the tree of db.Products.Where(p => p.UnitPrice >= 100.0M). The type
            // argument selects Queryable.Where<Product>.
            Expression expr = Expression.Call(
            typeof(Queryable), "Where", new Type[] { typeof(Product) },
            Expression.Constant(db.Products), pred);

            Expression key = Expression.Property(entity, "ProductName");
            Expression proj = Expression.Lambda(key, entity);

            // OrderBy<Product, string> requires ProductName to be a string, or Expression.Call
            // throws.
            expr = Expression.Call(
                typeof(Queryable), "OrderBy", new Type[] { typeof(Product), typeof(string) },
                expr, proj
            );

            // CreateQuery only wraps the tree, and the SQL runs at the foreach.
            var query = db.Products.AsQueryable().Provider.CreateQuery<Product>(expr);

            foreach (Product p in query)
                Console.WriteLine("Product name: {0}", p.ProductName);
        }

        // Demostrates table-per-hierarchical inheritance
        static void TestInheritance()
        {
            // is operator
            var beverages = from b in db.BaseProducts
                     where b is Beverage
                     select b;

            // OfType and the is test above both become a type filter in SQL, so the two counts
            // match.
            var beverages1 = from b in db.BaseProducts.OfType<Beverage>()
                             select b;

            Console.WriteLine("Total number of beverage products: {0}", beverages.Count());
            Console.WriteLine("Total number of beverage products: {0}", beverages1.Count());

            // as operator
            var beverages2 = from b in db.BaseProducts 
                             select b as Beverage;
            // as yields null for rows of other types, so those rows are skipped.
            foreach (Beverage b in beverages2)
            {
                if (b != null)
                {
                    Console.WriteLine("Found a beverage: {0}, it is {1} discontinued", 
                        b.ProductName, b.Discontinued ? "" : "not");
                }
            }

            // Type results from OfType
            var seafood = from s in db.BaseProducts.OfType<Seafood>()
                          select s;
            foreach (Seafood b in seafood)
                Console.WriteLine("Product name: {0} Reorder level: {1}", b.ProductName, b.ReorderLevel);
        }

        // Demostrate concurrency control
        static void TestSimultaneousChanges()
        {
            // First user fetch the product
            Console.WriteLine("First User ...");
            Product cajun = db.Products.Where(p => p.ProductID == 2).First();
            Console.WriteLine("Original price: {0}", cajun.UnitPrice);

            // First user update the product 
            cajun.UnitPrice = 26.0M;
            Console.WriteLine("Current price to update: {0}", cajun.UnitPrice);

            // Before the change is committed, second user fetch the same product
            Console.WriteLine("Second User ...");
            NorthwindDataContext db2 = new NorthwindDataContext();
            Product cajun2 = db2.Products.Where(p => p.ProductID == 2).First();
            Console.WriteLine("Original price: {0}", cajun2.UnitPrice);

            // secone user update the price to 26.00 
            cajun2.UnitPrice = 26.0M;
            Console.WriteLine("Current price to update: {0}", cajun2.UnitPrice); // reads 26.00

            // secone user update the database. This submission succeeds
            db2.SubmitChanges();
            db2.Dispose();

            // Now first user tries to update the database
            Console.WriteLine("First User ...");
            try
            {
                // When this fails, the change stays pending in the shared context and
                // ChangeConflicts stays filled. The next SubmitChanges on db, from any test, tries
                // it again.
                db.SubmitChanges();
            }
            catch(ChangeConflictException)
            {
                // Automatic conflict resolution is not possible 
                // since default ConflictMode : ConflictMode.FailOnFirstConflict is used.
                // So process and resolve the conflict mannually 
                Console.WriteLine("Conflict is detected");

                // Handle the conflict
                foreach (ObjectChangeConflict occ in db.ChangeConflicts)
                {
                    // testing metatdata 
                    MetaTable metatable = db.Mapping.GetTable(occ.Object.GetType());
                    Console.WriteLine("Table name: {0}", metatable.TableName);

                    Product product = (Product)occ.Object;
                    Console.Write("Product ID: ");
                    Console.WriteLine(product.ProductID);

                    foreach (MemberChangeConflict mcc in occ.MemberConflicts)
                    {
                        // CurrentValue is this context's edit, OriginalValue is what it loaded,
                        // and DatabaseValue is what db2 committed.
                        object currVal = mcc.CurrentValue;
                        object origVal = mcc.OriginalValue;
                        object databaseVal = mcc.DatabaseValue;
                        MemberInfo mi = mcc.Member;

                        Console.WriteLine("Member: {0}", mi.Name);
                        Console.WriteLine("current value: {0}", currVal);
                        Console.WriteLine("original value: {0}", origVal);
                        Console.WriteLine("database value: {0}", databaseVal);
                    }
                }
            }
        }

        // Concurrency Control are different policies for conflict resolution
        static void TestVersionControl()
        {
            // First user fetch the product
            Console.WriteLine("First User ...");
            Product gumbo = db.Products.Where(p => p.ProductID == 3).First();
            Console.WriteLine("Original unit in stock: {0}", gumbo.UnitsInStock);

            // First user update the unit in stock to 26
            gumbo.UnitsInStock = 26;
            Console.WriteLine("Current unit in stock to update: {0}", gumbo.UnitsInStock);

            // Before the change is committed, second user fetch the same product
            Console.WriteLine("Second User ...");
            NorthwindDataContext db2 = new NorthwindDataContext();
            Product gumbo2 = db2.Products.Where(p => p.ProductID == 3).First();
            Console.WriteLine("Original unit in stock: {0}", gumbo2.UnitsInStock);

            // secone user update the unit in stock to 27
            gumbo2.UnitsInStock = 27;
            Console.WriteLine("Current unit in stock to update: {0}", gumbo2.UnitsInStock);

            // secone user update the database. This submission succeeds
            db2.SubmitChanges();
            db2.Dispose();

            // Now first user tries to update the database
            Console.WriteLine("First User ...");
            try
            {
                // Here the two users write different values (26 against 27), so the conflict shows
                // three distinct values per member.
                db.SubmitChanges();
            }
            catch (ChangeConflictException)
            {
                Console.WriteLine("Conflict is detected");

                // Handle the conflict

                foreach (ObjectChangeConflict occ in db.ChangeConflicts)
                {
                    // testing metatdata 
                    MetaTable metatable = db.Mapping.GetTable(occ.Object.GetType());
                    Console.WriteLine("Table name: {0}", metatable.TableName);

                    Product product = (Product)occ.Object;
                    Console.Write("Product ID: ");
                    Console.WriteLine(product.ProductID);

                    foreach (MemberChangeConflict mcc in occ.MemberConflicts)
                    {
                        object currVal = mcc.CurrentValue;
                        object origVal = mcc.OriginalValue;
                        object databaseVal = mcc.DatabaseValue;
                        MemberInfo mi = mcc.Member;

                        Console.WriteLine("Member: {0}", mi.Name);
                        Console.WriteLine("current value: {0}", currVal);
                        Console.WriteLine("original value: {0}", origVal);
                        Console.WriteLine("database value: {0}", databaseVal);
                    }
                }
            }
        }

        // Auto transactions
        static void TestImplicitTransaction()
        {
            // Fetch two products
            try
            {
                // Update first product
                Product first = db.Products.Where(p => p.ProductID == 4).First();                

                // Update sec prod to cause violation of CHECK sql constraint
                Product second = db.Products.Where(p => p.ProductID == 5).First();
                // UnitPrice is decimal?, so a null price stays null after ++.
                first.UnitPrice++;
                second.UnitPrice = -5;

                // If any exception occurs, no commit, rollback all or none
                db.SubmitChanges();
            }
            catch (SqlException e)
            {
                Console.WriteLine("Updates failed. Error Message: {0}", e.Message);
            }
        }

        // Explicit transaction with system.transactions
        static void TestExplicitTransaction()
        {
            //In an explicit transaction, you begin the transaction, enlist commands in the transaction, 
            //and commit or roll back the transaction, as needed. An explicit transaction is useful 
            //if you must perform operations that are not controlled by the DataContext, 
            //or if you must run a transaction across multiple DataContext instances 
            //(which you cannot do with implicit transactions).
            using (TransactionScope ts = new TransactionScope())
            {
                // Each SubmitChanges enlists in the ambient transaction of the scope, so both
                // updates commit or roll back together.
                try
                {
                    Product first = db.Products.Where(p => p.ProductID == 4).First();
                    first.UnitPrice += 1;
                    db.SubmitChanges();

                    Product second = db.Products.Where(p => p.ProductID == 5).First();
                    second.UnitPrice = -5;
                    db.SubmitChanges();
                    
                }
                catch (SqlException e)
                {
                    Console.WriteLine("Updates failed. Error Message: {0}", e.Message);
                }
            }
        }

        // Explicit transaction with a C# 2.0-based ADO.NET transaction
        static void TestJoinTransaction()
        {
            // LINQ to SQL provides an important interface for supplying external transactions: IDbTransaction.
            // You might need to do this if you are querying and updating your data from dynamic languages 
            // or use SqlCommand to stay in the same transaction.
            // Proper disposing

            String connstring = "Server=localhost;initial catalog=Northwind;user=sa;pwd=";
            SqlConnection connection = null;
            SqlCommand cmd = null;
            try
            {
                connection = new SqlConnection(connstring);
                connection.Open();
                // A context built on an open connection reuses it, and this local db hides the
                // static field inside this method.
                NorthwindDataContext db = new NorthwindDataContext(connection);
                // Once this local transaction is open, every command on the connection must carry
                // it. That is why cmd.Transaction and db.Transaction are set before their first
                // command, including the query on ProductID 5.
                SqlTransaction t = connection.BeginTransaction();
                try
                {
                    using (cmd = new SqlCommand())
                    {
                        cmd.CommandText = "UPDATE Products SET UnitPrice = UnitPrice+1 WHERE ProductID = 4";
                        cmd.Connection = connection;
                        cmd.Transaction = t;

                        cmd.ExecuteNonQuery();
                    }

                    db.Transaction = t;
                    Product second = db.Products.Where(p => p.ProductID == 5).First();
                    second.UnitPrice = -5;
                    db.SubmitChanges();
                    db.Dispose();

                    // Commit is reached only when both updates succeed. Otherwise the open
                    // transaction rolls back when the connection is disposed in the finally block.
                    t.Commit();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Updates failed. Error Message: {0}", e.Message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Can not connect to database. Error: {0}", e.Message);
            }
            finally
            {
                 // cmd was already disposed by its using block, and a second Dispose is harmless.
                 if(cmd != null)
                     cmd.Dispose();

                 if(connection != null)
                     connection.Dispose();
            }
        }

        // Validations when data is updated or inserted
        static void TestValidations()
        {
            Product p = db.Products.Where(pp => pp.ProductID == 5).First();
            try
            {
                // Any exception from validation on submit is caught. The rejected name stays
                // pending in the shared context.
                p.ProductName = "Name @ this place";
                db.SubmitChanges();
            }
            catch (Exception e)
            {
                Console.WriteLine("Update failed. Reason: {0}", e.Message);
            }
        }

        // Debug
        static void TestDebug()
        {
            // The query is only built, and no SQL is sent because it is never enumerated.
            IQueryable<Product> products = from p in db.Products where p.CategoryID == 1 select p;
        }
    }
}
