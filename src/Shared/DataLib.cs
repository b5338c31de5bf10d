/*
 * Wraps one ADO.NET provider chosen through Web.config: the constructor reads the named connection
 * string and its provider name, fetches the registered factory and takes the database name from
 * Initial Catalog. GetConnection opens and keeps one connection, which the GetDataTable overloads
 * without a connection argument use; the other query methods take the caller's connection. Every
 * query builds a command on the given connection and fills it through a data adapter made by the
 * same factory.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Xml;

namespace Bralerio.Shared.DataAccess
{
    public class DataLib
    {
        #region "PRIVATE DATA"

        private DbProviderFactory factory = null;
        private string connectionString = "";
        private string dbInUse = "";
        private IDbConnection connection = null;

        #endregion

        #region "CONSTRUCTOR"

        // Reads the <connectionStrings> entry named dbSourceKey from the Web.config in configFilePath;
        // the host registers the factory that its providerName names with DbProviderFactories.
        public DataLib(string dbSourceKey, string configFilePath)
        {
            string webConfigPath = Path.Combine(configFilePath, "Web.config");
            XmlDocument webConfig = new XmlDocument();
            // A missing Web.config throws from Load; a missing entry throws ArgumentException
            // below.
            webConfig.Load(webConfigPath);

            XmlElement entry = (XmlElement)webConfig.SelectSingleNode("/configuration/connectionStrings/add[@name='" + dbSourceKey + "']");
            if (entry == null)
            {
                throw new System.ArgumentException("No connection string named " + dbSourceKey + " in " + webConfigPath);
            }

            this.connectionString = entry.GetAttribute("connectionString");
            // GetFactory throws ArgumentException when no factory is registered under this
            // provider name.
            this.factory = DbProviderFactories.GetFactory(entry.GetAttribute("providerName"));

            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = this.connectionString;
            // Only Initial Catalog is read, so a string naming its database with Database= leaves
            // DBInUse empty.
            if (builder.ContainsKey("Initial Catalog"))
            {
                this.dbInUse = builder["Initial Catalog"].ToString();
            }
        }

        #endregion

        #region "PUBLIC INTERFACE"

        public string DBInUse
        {
            get { return this.dbInUse; }
        }

        // One connection for each DataLib, opened on first use.
        public IDbConnection GetConnection()
        {
            // The connection is created and opened only once and never closed here, so every
            // caller shares one session and its temp tables.
            if (this.connection == null)
            {
                this.connection = this.factory.CreateConnection();
                this.connection.ConnectionString = this.connectionString;
                this.connection.Open();
            }
            return this.connection;
        }

        public DataSet ExecuteDataset(IDbConnection conn, CommandType commandType, string commandText)
        {
            return ExecuteDataset(conn, commandType, commandText, null);
        }

        public DataSet ExecuteDataset(IDbConnection conn, CommandType commandType, string commandText, IDbDataParameter[] commandParameters)
        {
            DataSet dataSet = new DataSet();
            // Fill opens a closed connection and closes it again afterwards, so temp tables from
            // CreateTempTable survive only if conn is already open.
            CreateDataAdapter(conn, commandType, commandText, commandParameters).Fill(dataSet);
            return dataSet;
        }

        public DataTable GetDataTable(string commandText)
        {
            return GetDataTable(commandText, CommandType.Text);
        }

        public DataTable GetDataTable(string commandText, CommandType commandType)
        {
            DataTable dataTable = new DataTable();
            CreateDataAdapter(GetConnection(), commandType, commandText, null).Fill(dataTable);
            return dataTable;
        }

        public DataTable GetDataTable(IDbConnection conn, string commandText, string tableName)
        {
            // The table takes tableName, unlike the other overloads, whose tables stay unnamed.
            DataTable dataTable = new DataTable(tableName);
            CreateDataAdapter(conn, CommandType.Text, commandText, null).Fill(dataTable);
            return dataTable;
        }

        #endregion

        #region "PRIVATE METHODS"

        private DbDataAdapter CreateDataAdapter(IDbConnection conn, CommandType commandType, string commandText, IDbDataParameter[] commandParameters)
        {
            IDbCommand command = conn.CreateCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;
            if (commandParameters != null)
            {
                foreach (IDbDataParameter commandParameter in commandParameters)
                {
                    command.Parameters.Add(commandParameter);
                }
            }

            DbDataAdapter dataAdapter = this.factory.CreateDataAdapter();
            // The cast needs the provider's command to derive from DbCommand, or an
            // InvalidCastException is thrown.
            dataAdapter.SelectCommand = (DbCommand)command;
            return dataAdapter;
        }

        #endregion
    }
}
