/*
 * Maps the Northwind tables, a view and three stored procedures for LINQ to SQL through
 * attributes, and holds the entity and result classes they are read into. The parameterless
 * constructor builds its connection from configuration, each table property hands back a queryable
 * `Table<T>` from `GetTable`, and each procedure method passes its own `MethodInfo` to
 * `ExecuteMethodCall` so the attributes on it decide the call and the result shape. `Product` and
 * `Category` are joined on `CategoryID`: a `Product` holds one `Category` through an `EntityRef`,
 * and a `Category` holds its products through an `EntitySet`. `BaseProduct` maps the same Products
 * table again as an inheritance hierarchy.
 */
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Reflection;

namespace TestLINQToSQLApp
{
    public class NorthwindDataContext : DataContext
    {
        // The connection named "Northwind" in App.config, made by the factory of its providerName
        public NorthwindDataContext()
            : base(CreateConnection())
        {
        }

        public NorthwindDataContext(IDbConnection connection)
            : base(connection)
        {
        }

        /// <summary>
        /// A missing "Northwind" entry leaves settings null, so this throws before any connection
        /// is made; the connection comes back unopened and the `DataContext` opens it when it runs
        /// a query.
        /// </summary>
        static DbConnection CreateConnection()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["Northwind"];
            // `GetFactory` looks the provider invariant name up among the registered
            // `DbProviderFactories`, so the database type is chosen by configuration alone.
            DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            return connection;
        }

        public Table<Product> Products
        {
            // Queries written against this table are deferred and translated to SQL only when
            // enumerated.
            get { return GetTable<Product>(); }
        }

        public Table<Category> Categories
        {
            get { return GetTable<Category>(); }
        }

        public Table<Current_Product_List> Current_Product_Lists
        {
            get { return GetTable<Current_Product_List>(); }
        }

        public Table<BaseProduct> BaseProducts
        {
            get { return GetTable<BaseProduct>(); }
        }

        [Function(Name = "Ten Most Expensive Products")]
        public ISingleResult<Ten_Most_Expensive_ProductsResult> Ten_Most_Expensive_Products()
        {
            // `GetCurrentMethod` hands LINQ to SQL this very method, whose `Function` attribute
            // names the procedure and whose return type says how to read its rows.
            IExecuteResult result = ExecuteMethodCall(this, (MethodInfo)MethodInfo.GetCurrentMethod());
            return (ISingleResult<Ten_Most_Expensive_ProductsResult>)result.ReturnValue;
        }

        [Function(Name = "GetProduct")]
        public ISingleResult<Product> GetProduct([Parameter(Name = "ProductID")] int productID)
        {
            // The argument goes to the procedure's `ProductID` parameter, and each returned row is
            // materialized as a `Product`.
            IExecuteResult result = ExecuteMethodCall(this, (MethodInfo)MethodInfo.GetCurrentMethod(), productID);
            return (ISingleResult<Product>)result.ReturnValue;
        }

        /// <summary>
        /// The three `ResultType` attributes list every row shape the procedure may return; the
        /// caller reads them in order with `GetResult&lt;T&gt;`.
        /// </summary>
        [Function(Name = "GetWholeOrPartialCategoryDetails")]
        [ResultType(typeof(Category))]
        [ResultType(typeof(PartialCategory))]
        [ResultType(typeof(Product))]
        public IMultipleResults GetWholeOrPartialCategoryDetails([Parameter(Name = "CategoryID")] int categoryID,
            [Parameter(Name = "WholeOrPartial")] bool wholeOrPartial,
            [Parameter(Name = "AveragePrice", DbType = "Money")] ref decimal? averagePrice)
        {
            // `averagePrice` goes in by value inside the argument array, so its output value has
            // to be read back from the result afterwards.
            IExecuteResult result = ExecuteMethodCall(this, (MethodInfo)MethodInfo.GetCurrentMethod(), categoryID, wholeOrPartial, averagePrice);
            // Index 2 is the third declared parameter, `AveragePrice`; assigning it to the ref
            // parameter is what hands the procedure's output to the caller.
            averagePrice = (decimal?)result.GetParameterValue(2);
            return (IMultipleResults)result.ReturnValue;
        }
    }

    [Table(Name = "Products")]
    public class Product
    {
        /// <summary>
        /// The `Association` below stores through this field by name, so renaming it breaks the
        /// mapping.
        /// </summary>
        private EntityRef<Category> _Category;

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int ProductID { get; set; }

        [Column]
        public string ProductName { get; set; }

        [Column]
        public int? CategoryID { get; set; }

        [Column]
        public decimal? UnitPrice { get; set; }

        [Column]
        public short? UnitsInStock { get; set; }

        [Column]
        public bool Discontinued { get; set; }

        /// <summary>
        /// `ThisKey` says this product's own `CategoryID` holds the key of its `Category`, and
        /// `IsForeignKey` marks `Product` as the child side.
        /// </summary>
        [Association(Storage = "_Category", ThisKey = "CategoryID", IsForeignKey = true)]
        public Category Category
        {
            get { return _Category.Entity; }
            set { _Category.Entity = value; }
        }
    }

    [Table(Name = "Categories")]
    public class Category
    {
        /// <summary>
        /// Initialized here so `Products` is never null; the setter copies another set into this
        /// one with `Assign` instead of swapping the instance.
        /// </summary>
        private EntitySet<Product> _Products = new EntitySet<Product>();

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int CategoryID { get; set; }

        [Column]
        public string CategoryName { get; set; }

        [Column]
        public string Description { get; set; }

        /// <summary>
        /// `OtherKey` means products whose `CategoryID` equals this category's key belong to it.
        /// </summary>
        [Association(Storage = "_Products", OtherKey = "CategoryID")]
        public EntitySet<Product> Products
        {
            get { return _Products; }
            set { _Products.Assign(value); }
        }
    }

    /// <summary>
    /// One of the row shapes of `GetWholeOrPartialCategoryDetails`, carrying only the name.
    /// </summary>
    public class PartialCategory
    {
        [Column]
        public string CategoryName { get; set; }
    }

    [Table(Name = "Current Product List")]
    public class Current_Product_List
    {
        [Column]
        public int ProductID { get; set; }

        [Column]
        public string ProductName { get; set; }
    }

    /// <summary>
    /// Each property is filled from the result column of the same name.
    /// </summary>
    public class Ten_Most_Expensive_ProductsResult
    {
        [Column]
        public string TenMostExpensiveProducts { get; set; }

        [Column]
        public decimal? UnitPrice { get; set; }
    }

    // Table-per-hierarchy inheritance over the Products table, told apart by CategoryID
    [Table(Name = "Products")]
    [InheritanceMapping(Code = 0, Type = typeof(BaseProduct), IsDefault = true)]
    [InheritanceMapping(Code = 1, Type = typeof(Beverage))]
    [InheritanceMapping(Code = 8, Type = typeof(Seafood))]
    public class BaseProduct
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int ProductID { get; set; }

        [Column]
        public string ProductName { get; set; }

        /// <summary>
        /// Rows with `CategoryID` 1 become `Beverage`, 8 become `Seafood`, and any other value
        /// falls back to `BaseProduct` because of `IsDefault`.
        /// </summary>
        [Column(IsDiscriminator = true)]
        public int CategoryID { get; set; }

        [Column]
        public bool Discontinued { get; set; }
    }

    public class Beverage : BaseProduct
    {
    }

    public class Seafood : BaseProduct
    {
        /// <summary>
        /// Only `Seafood` maps this column, so the other types never read it.
        /// </summary>
        [Column]
        public short? ReorderLevel { get; set; }
    }
}
