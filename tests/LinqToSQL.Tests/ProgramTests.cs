/*
 * Builds a SQLite database once by piping Northwind.sql into sqlite3 inside a fresh temporary
 * folder, runs the program once under mono, and keeps its standard output split into lines. Every
 * test shares that single run through xUnit's class fixture. Tests check the printed lines and
 * also query the database the run left behind, so what they see is the state after all of the
 * program's jobs, such as the price update. The folder and database are removed when the fixture
 * is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TestLINQToSQLApp.Tests
{
    // Makes a fresh database from Northwind.sql in a temporary folder and starts LinqToSQL.exe there
    // under mono with standard input closed, once for all the tests
    public class ProgramRun : IDisposable
    {
        /// <summary>
        /// A field initializer, so the folder name exists before the constructor creates it and
        /// `Run` uses it as the working directory.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string[] Output;

        public ProgramRun()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Folder);
            // sqlite3 reads the script from standard input and creates northwind.db in `Folder`;
            // this has to finish before the program starts.
            Run("sqlite3", "northwind.db", File.ReadAllText(Path.Combine(bin, "Northwind.sql")));
            // The path is quoted so spaces survive, and trimming '\r' makes Windows line endings
            // compare equal to the expected strings.
            Output = Run("mono", "\"" + Path.Combine(bin, "LinqToSQL.exe") + "\"", "").Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public string Run(string fileName, string arguments, string input)
        {
            // Redirection needs `UseShellExecute` false.
            ProcessStartInfo start = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing input tells the child no more is coming, so a program that reads
                // standard input does not wait forever.
                process.StandardInput.Close();
                // All output is read before `WaitForExit`, so a child that fills the pipe cannot
                // block while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails with the child's output in the message.
                Assert.True(process.ExitCode == 0, fileName + " failed:\n" + output);
                return output;
            }
        }

        public string Query(string sql)
        {
            // `Trim` drops sqlite3's trailing newline so a single value compares directly with a
            // string.
            return Run("sqlite3", "northwind.db", sql).Trim();
        }

        // The "There are n products in category c" lines, eight a block, in the order the jobs print them:
        // TestAssociation, TestEagerLazyLoading's three, TestJoin
        public string[] CategoryCounts(int skip)
        {
            string[] lines = Output.Where(l => l.StartsWith("There are ") && l.Contains(" products in category ")).ToArray();
            // 40 is five blocks of eight categories; any other count fails here before blocks
            // could be misaligned.
            Assert.Equal(40, lines.Length);
            return lines.Skip(skip).Take(8).ToArray();
        }
    }

    public class ProgramTests : IClassFixture<ProgramRun>
    {
        /// <summary>
        /// Listed in `CategoryID` order 1 to 8; `AllCounts` adds up to 77 products.
        /// </summary>
        static readonly string[] Categories = { "Beverages", "Condiments", "Confections", "Dairy Products", "Grains/Cereals", "Meat/Poultry", "Produce", "Seafood" };
        static readonly int[] AllCounts = { 12, 12, 13, 10, 7, 6, 5, 12 };
        static readonly int[] FilteredCounts = { 12, 12, 0, 0, 0, 0, 0, 0 };

        readonly ProgramRun run;

        public ProgramTests(ProgramRun run)
        {
            this.run = run;
        }

        static string[] CountLines(int[] counts)
        {
            // For example, index 2 with count 13 gives "There are 13 products in category
            // Confections".
            return counts.Select((n, i) => string.Format("There are {0} products in category {1}", n, Categories[i])).ToArray();
        }

        [Fact]
        public void TestTables()
        {
            Assert.Contains("There are 12 Beverages", run.Output);
            Assert.Contains("The price of Sasquatch Ale is 14. Update to 20.0", run.Output);
            // With 77 products, the next generated ID is 78.
            Assert.Contains("new product inserted with product ID 78", run.Output);
            Assert.Equal("20", run.Query("SELECT UnitPrice FROM Products WHERE ProductName = 'Sasquatch Ale';"));
            // Zero rows means the inserted product is gone from the database after the run.
            Assert.Equal("0", run.Query("SELECT COUNT(*) FROM Products WHERE ProductName = 'new test product';"));
        }

        [Fact]
        public void TestDeferredExecution()
        {
            // The average is taken after TestTables set the 11th beverage's price from 14 to 20
            Assert.Contains("The average price is 28.9442857142857", run.Output);
            string[] cheapest =
            {
                "categery 1: product name: Guaraná Fantástica price: 4.5",
                "categery 2: product name: Aniseed Syrup price: 10",
                "categery 3: product name: Teatime Chocolate Biscuits price: 9.2",
                "categery 4: product name: Geitost price: 2.5",
                "categery 5: product name: Filo Mix price: 7",
                "categery 6: product name: Tourtière price: 7.45",
                "categery 7: product name: Longlife Tofu price: 10",
                "categery 8: product name: Konbu price: 6",
            };
            // Order matters: the lines must appear for categories 1 through 8 in sequence.
            Assert.Equal(cheapest, run.Output.Where(l => l.StartsWith("categery ")));
        }

        [Fact]
        public void TestAssociation()
        {
            Assert.Equal(CountLines(AllCounts), run.CategoryCounts(0));
        }

        [Fact]
        public void TestEagerLazyLoading()
        {
            // LoadWith, then AssociateWith alone, then both
            Assert.Equal(CountLines(AllCounts), run.CategoryCounts(8));
            Assert.Equal(CountLines(FilteredCounts), run.CategoryCounts(16));
            Assert.Equal(CountLines(FilteredCounts), run.CategoryCounts(24));
        }

        [Fact]
        public void TestJoin()
        {
            Assert.Equal(CountLines(AllCounts), run.CategoryCounts(32));
        }

        [Fact]
        public void TestView()
        {
            // SQLite's `||` rebuilds the program's line format, so both sides can be compared as
            // text.
            string current = run.Query("SELECT 'Product ID: ' || ProductID || ' Product Name: ' || ProductName FROM Products WHERE Discontinued = 0;");
            // 69 of the 77 products are not discontinued.
            Assert.Equal(69, current.Split('\n').Length);
            Assert.Equal(current.Split('\n'), run.Output.Where(l => l.StartsWith("Product ID: ")));
        }
    }
}
