// Stand-in for SQL Server and the report database (SQL Server can't run here): the ADO.NET provider
// that the host registers with DbProviderFactories. Its commands run on Server, beside this file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;

namespace SqlServerStandIn
{
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection() => new StandInConnection();
        public override DbCommand CreateCommand() => new StandInCommand();
        public override DbDataAdapter CreateDataAdapter() => new StandInDataAdapter();
    }

    public sealed class StandInDataAdapter : DbDataAdapter
    {
    }

    // One connection is one session: its temp tables belong to it and end when it closes.
    public sealed class StandInConnection : DbConnection
    {
        private ConnectionState state = ConnectionState.Closed;
        private DbConnectionStringBuilder settings = new DbConnectionStringBuilder();

        internal DataSet Data;
        internal readonly Dictionary<string, DataTable> TempTables = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);

        public override string ConnectionString
        {
            get => settings.ConnectionString;
            set => settings.ConnectionString = value;
        }

        public override string Database => Convert.ToString(settings["Initial Catalog"]);
        public override string DataSource => Convert.ToString(settings["Data Source"]);
        /// <summary>
        /// A fixed text in this stub; SqlConnection reports the version string of the connected
        /// server.
        /// </summary>
        public override string ServerVersion => "stand-in";
        public override ConnectionState State => state;

        // Data Source names the data file of the database's tables, beside the stand-in.
        public override void Open()
        {
            Data = new DataSet();
            // This stub loads the named XML file from the application folder; SqlConnection would
            // connect to the server that Data Source names.
            Data.ReadXml(Path.Combine(AppContext.BaseDirectory, DataSource));
            state = ConnectionState.Open;
        }

        public override void Close()
        {
            TempTables.Clear();
            state = ConnectionState.Closed;
        }

        protected override DbCommand CreateDbCommand() => new StandInCommand { Connection = this };
        /// <summary>
        /// SqlConnection can switch databases and begin transactions; this stub throws
        /// NotSupportedException for both.
        /// </summary>
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
    }

    public sealed class StandInCommand : DbCommand
    {
        private readonly StandInParameterCollection parameters = new StandInParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbTransaction DbTransaction { get; set; }

        private List<DataTable> Run(out int rowsAffected)
        {
            StandInConnection connection = (StandInConnection)DbConnection;
            if (connection == null || connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("ExecuteReader requires an open connection.");
            }
            return Server.Execute(connection, CommandType, CommandText, parameters, out rowsAffected);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new DataTableReader(Run(out _).ToArray());
        public override int ExecuteNonQuery()
        {
            Run(out int rowsAffected);
            return rowsAffected;
        }
        public override object ExecuteScalar()
        {
            List<DataTable> tables = Run(out _);
            return tables.Count > 0 && tables[0].Rows.Count > 0 ? tables[0].Rows[0][0] : null;
        }

        /// <summary>
        /// An empty body here; SqlCommand.Cancel tries to stop the running command on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        /// <summary>
        /// SqlCommand returns a new SqlParameter here; this stub throws, so parameters must be
        /// built by the caller and added.
        /// </summary>
        protected override DbParameter CreateDbParameter() => throw new NotSupportedException();
    }

    // Takes the DbParameter objects (SqlParameter among them) that the reports build.
    public sealed class StandInParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count => items.Count;
        public override object SyncRoot => items;
        public override int Add(object value)
        {
            items.Add((DbParameter)value);
            return items.Count - 1;
        }
        public override void AddRange(Array values)
        {
            foreach (object value in values) Add(value);
        }
        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = value;
    }

    // The error that a server sends back, as a DbException.
    public sealed class StandInException : DbException
    {
        public StandInException(string message) : base(message)
        {
        }
    }
}
