/*
 * Builds session temp tables of IDs for report procedures: CreateTempTable drops any table of that
 * name, creates a one-column varchar(100) table and inserts every view row with its own
 * parameterized INSERT. All of this runs on the connection passed in, and the returned #name is
 * only usable on that same connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Bralerio.Shared.DataAccess;

namespace Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI
{
    public class CommonLib
    {
        DataLib dataLibrary = null;

        public CommonLib(DataLib dataLib)
        {
            this.dataLibrary = dataLib;
        }

        // Fills the session temp table #tableName on conn with the view's values of columnName,
        // and returns its name for the stored procedures.
        public string CreateTempTable(IDbConnection conn, string tableName, DataView dataView, string columnName)
        {
            IDbCommand command = null;

            // Dropping first lets a second call with the same name succeed instead of failing on
            // CREATE TABLE.
            DropTempTable(conn, tableName);
            ExecuteNonQuery(conn, "CREATE TABLE #" + tableName + " (" + columnName + " varchar(100))");

            foreach (DataRowView dataRow in dataView)
            {
                command = conn.CreateCommand();
                command.CommandText = "INSERT INTO #" + tableName + " (" + columnName + ") VALUES (@Value)";
                // Values are stored as text; Convert.ToString turns a DBNull into an empty string.
                command.Parameters.Add(new SqlParameter("@Value", Convert.ToString(dataRow[columnName])));
                command.ExecuteNonQuery();
            }

            return "#" + tableName;
        }

        public void DropTempTable(IDbConnection conn, string tableName)
        {
            ExecuteNonQuery(conn, "IF OBJECT_ID('tempdb..#" + tableName + "') IS NOT NULL DROP TABLE #" + tableName);
        }

        private void ExecuteNonQuery(IDbConnection conn, string commandText)
        {
            IDbCommand command = conn.CreateCommand();
            command.CommandText = commandText;
            command.ExecuteNonQuery();
        }
    }
}
