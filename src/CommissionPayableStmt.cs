/*
 * Produces the commission payable statement. CommissionPayableStmtMaster is the IProcessReportData
 * entry point; it forwards each call to a new internal CommissionPayableStmt built on the same
 * DataLib and rethrows any failure unchanged. The worker sets up or drops the sales channel,
 * insurer and product temp tables, then runs spRECommissionPayableStatement with the from and to
 * dates. When rows come back, it runs spGetCommissionDirectRates over the span from the earliest
 * to the latest CommDate and adds that result as a further table.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Bralerio.Shared.DataAccess;
using Bralerio.Shared.Report;
using Bralerio.Shared.VMGold;

namespace Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI
{
    public class CommissionPayableStmtMaster : IProcessReportData
    {
        DataLib dataLibrary = null;

        public CommissionPayableStmtMaster(DataLib dataLib)
        {
            this.dataLibrary = dataLib;
        }

        #region IProcessReportData Members

        public DataSet ProcessReportData(ProcessParameters processParameters)
        {
            CommissionPayableStmt commissionPayableStmt = null;

            try
            {
                commissionPayableStmt = new CommissionPayableStmt(this.dataLibrary);
                // A new worker per call means no state carries over between reports.
                return commissionPayableStmt.ProcessReportData(processParameters);
            }
            catch
            {
                // The bare throw keeps the original exception and stack trace.
                throw;
            }
            finally
            {
                commissionPayableStmt = null;
            }
        }

        #endregion
    }

    class CommissionPayableStmt
    {
        DataLib dataLibrary = null;

        internal CommissionPayableStmt(DataLib dataLib)
        {
            this.dataLibrary = dataLib;
        }

        internal DataSet ProcessReportData(ProcessParameters processParameters)
        {
            DataSet commPayableDataSet = null;
            DataTable commPayableTable = null;
            DataTable commDirectRatesTable = null;
            DataView tempSalesChannel = null;
            DataView tempInsurer = null;
            DataView tempProduct = null;
            IDbDataParameter[] sqlParameters = null;
            IDbConnection dbConnection = null;

            string sqlString = "";
            
            string fromDate = "";
            string toDate = "";

            string minCommDate = "";
            string maxCommDate = "";

            string tempSalesChannelTblName = "";
            string tempInsurerTblName = "";

            CommonLib commonLibQIC = null;
            try
            {
                commonLibQIC = new CommonLib(this.dataLibrary);
                dbConnection = this.dataLibrary.GetConnection();

                fromDate = processParameters.Item("FromDate").Value.ToString();
                toDate = processParameters.Item("ToDate").Value.ToString();

                // Each view must be a DataView or null; any other type throws
                // InvalidCastException.
                tempSalesChannel = (DataView)processParameters.Item("TempSalesChannel").Value;
                tempInsurer = (DataView)processParameters.Item("TempInsurer").Value;
                tempProduct = (DataView)processParameters.Item("TempProduct").Value;

                // Getting Temp Table Names from DataView
                
                if (tempSalesChannel != null && tempSalesChannel.Count != 0)
                {
                    // A non-empty view goes to CreateTempTable on this connection, while a null or
                    // empty one drops the table of the same name.
                    tempSalesChannelTblName = commonLibQIC.CreateTempTable(dbConnection, "TempSalesChannel", tempSalesChannel, "LookUpID");
                }
                else
                {
                    commonLibQIC.DropTempTable(dbConnection, "TempSalesChannel");
                }

                if (tempInsurer != null && tempInsurer.Count != 0)
                {
                    tempInsurerTblName = commonLibQIC.CreateTempTable(dbConnection, "TempInsurer", tempInsurer, "LookUpID");
                }
                else
                {
                    commonLibQIC.DropTempTable(dbConnection, "TempInsurer");
                }

                if (tempProduct != null && tempProduct.Count != 0)
                {
                    commonLibQIC.CreateTempTable(dbConnection, "TempProduct", tempProduct, "LookUpID");
                }
                else
                {
                    commonLibQIC.DropTempTable(dbConnection, "TempProduct");
                }
                               
                // Only the two dates reach the procedure, as varchar text exactly as supplied,
                // with no reformatting.
                sqlParameters = new IDbDataParameter[2];
                sqlParameters[0] = new SqlParameter("@fromDate", SqlDbType.VarChar);
                sqlParameters[1] = new SqlParameter("@toDate", SqlDbType.VarChar);

                sqlParameters[0].Value = fromDate;
                sqlParameters[1].Value = toDate;
 
                sqlString = DBSettings.AppDBName(dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner + ".spRECommissionPayableStatement";

                // With CommandType.StoredProcedure the parameter names must match the procedure's
                // own names; their order does not matter.
                commPayableDataSet = dataLibrary.ExecuteDataset(dbConnection, CommandType.StoredProcedure, sqlString, sqlParameters);
                commPayableDataSet.DataSetName = "CommPayaStmtSet";

                // The first result set is renamed CommPayaStmt.
                commPayableTable = commPayableDataSet.Tables[0];
                commPayableTable.TableName = "CommPayaStmt";

                // Compute over an empty table yields DBNull, which Convert.ToDateTime rejects, so
                // the rate lookup runs only when rows exist. Otherwise the data set holds just the
                // one table.
                if (commPayableTable != null && commPayableTable.Rows.Count > 0)
                {
                    // MIN and MAX over CommDate give the two ends of the span, each written as
                    // two-digit day, two-digit month and four-digit year.
                    minCommDate = Convert.ToDateTime(commPayableTable.Compute("MIN(CommDate)", "")).ToString("dd/MM/yyyy");
                    maxCommDate = Convert.ToDateTime(commPayableTable.Compute("MAX(CommDate)", "")).ToString("dd/MM/yyyy");

                    // The earliest date goes first and the latest second, each as a quoted
                    // argument in the command text.
                    sqlString = DBSettings.AppDBName(dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner + ".spGetCommissionDirectRates '" + minCommDate + "','" + maxCommDate + "'";

                    commDirectRatesTable = this.dataLibrary.GetDataTable(sqlString);

                    // Added after CommPayaStmt, so the rates become the data set's second table.
                    commPayableDataSet.Tables.Add(commDirectRatesTable);
                }
            }
            catch (SqlException)
            {
                // Both handlers rethrow unchanged; the finally block only clears the CommonLib
                // reference.
                throw;
            }
            catch
            {
                throw;
            }
            finally
            {
                commonLibQIC = null;
            }

            return commPayableDataSet;
        }
    }

}
