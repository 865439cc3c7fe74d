// SQL Server stand-in: SQL Server can't be had on these machines, so this ADO.NET provider takes
// the T-SQL that LINQ to SQL sends and hands it on to SQLite through Mono.Data.Sqlite, mending only
// what SQLite does not take as it is sent: TOP (n), and SCOPE_IDENTITY() after an INSERT.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    // Registered in App.config under <system.data><DbProviderFactories>
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }
    }

    public class StandInConnection : DbConnection
    {
        internal readonly SqliteConnection Inner = new SqliteConnection();

        // SQLite keeps it whole, so LINQ to SQL reads MultipleActiveResultSets from it; SQLite ignores that keyword
        public override string ConnectionString
        {
            get { return Inner.ConnectionString; }
            set { Inner.ConnectionString = value; }
        }

        public override string Database
        {
            get { return Inner.Database; }
        }

        public override string DataSource
        {
            get { return Inner.DataSource; }
        }

        public override string ServerVersion
        {
            get { return Inner.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return Inner.State; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            Inner.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            Inner.Open();
        }

        public override void Close()
        {
            Inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new StandInTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand { Connection = this };
        }
    }

    // Its Connection is the stand-in connection, which SubmitChanges checks
    public class StandInTransaction : DbTransaction
    {
        private readonly StandInConnection connection;
        internal readonly SqliteTransaction Inner;

        public StandInTransaction(StandInConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return Inner.IsolationLevel; }
        }

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }
    }

    public class StandInCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"\bTOP \(([^()]+)\) ");
        private static readonly Regex ScopeIdentity = new Regex(@"\s*SELECT CONVERT\(\w+,\s*SCOPE_IDENTITY\(\)\)");

        private readonly SqliteCommand inner = new SqliteCommand();
        private string commandText;
        private StandInConnection connection;
        private StandInTransaction transaction;

        // LINQ to SQL's T-SQL, handed on to SQLite as ToSqlite makes it
        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value; inner.CommandText = ToSqlite(value); }
        }

        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return inner.CommandType; }
            set { inner.CommandType = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (StandInConnection)value;
                inner.Connection = connection == null ? null : connection.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set
            {
                transaction = (StandInTransaction)value;
                inner.Transaction = transaction == null ? null : transaction.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return inner.Parameters; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return inner.UpdatedRowSource; }
            set { inner.UpdatedRowSource = value; }
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        /// <summary>
        /// Does nothing here, unlike SqlCommand.Prepare, which prepares the command on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return inner.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return inner.ExecuteScalar();
        }

        // SQLite has no TOP (n): the same SELECT ends with LIMIT n instead, before the parenthesis
        // that closes its subquery, if it is one. The identity of an INSERT is last_insert_rowid(),
        // selected in a statement of its own.
        internal static string ToSqlite(string sql)
        {
            sql = ScopeIdentity.Replace(sql, ";\nSELECT last_insert_rowid()");
            Match top;
            while ((top = Top.Match(sql)).Success)
            {
                int end = top.Index + top.Length;
                for (int depth = 0; end < sql.Length && (depth > 0 || sql[end] != ')'); end++)
                {
                    if (sql[end] == '(')
                        depth++;
                    else if (sql[end] == ')')
                        depth--;
                }
                // SqlCommand sends TOP (10) as written; here SELECT TOP (10) a FROM t goes out as
                // SELECT a FROM t LIMIT 10.
                sql = sql.Substring(0, top.Index) + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                    + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }
    }
}
