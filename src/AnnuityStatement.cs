/*
 * Builds the annuity statement report data set. ProcessReportData reads paging values, a date
 * range, a dashboard flag and seven DataView filters from the ProcessParameters. Each non-empty
 * filter is passed to CommonLib.CreateTempTable on the connection from DataLib, and the returned
 * strings go with the dates and paging values to spREAnnuityStatement. When the IsIntimation flag
 * is set, introduction and conclusion text is first written back into the same ProcessParameters.
 * The result tables are renamed for the report, and SQL and system failures are rethrown wrapped
 * in the application exception type.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Bralerio.Shared.DataAccess;
using Bralerio.Shared.Report;
using Bralerio.Shared.VMGold;
using Bralerio.AppServices.Exception;
using Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI;

namespace Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI
{
    public class AnnuityStatement : IProcessReportData
    {
        /// <summary>
        /// Created afresh at the start of each ProcessReportData call and cleared in its finally
        /// block, so it holds nothing between calls.
        /// </summary>
        CommonLib commonLibSQLDAL = null;
        /// <summary>
        /// Supplies the connection, the database name and query execution; only the DataLib
        /// constructor sets it.
        /// </summary>
        DataLib dataLibrary = null;
        #region Constructor
        /// <summary>
        /// Leaves dataLibrary null, and ProcessReportData needs it, so real calls must come through
        /// the DataLib constructor.
        /// </summary>
        public AnnuityStatement()
        {

        }
        public AnnuityStatement(DataLib dataLib)
        {
            this.dataLibrary = dataLib;
        }
        #endregion

        #region IReport Members

        /// <summary>
        /// Every catch rethrows, so the final return is reached only after policyDataSet has been
        /// assigned by ExecuteDataset.
        /// </summary>
        public DataSet ProcessReportData(ProcessParameters processParameters)
        {
           
            DataSet policyDataSet;

            DataView tempCustomerGroupTable = null;
            DataView tempPolicyHolderTable = null;
            DataView tempBranchTable = null;
            DataView tempSaleChnlTable = null;
            DataView tempPolicyNumber = null;
            DataView tempInsurerTable = null;
            DataView tempAgencyTable = null;

            string startDate = "";
            string endDate = "";
            string tempAgency = "";

            string policyNumberTempTable = string.Empty;
            string TempGrouTable = "";
            string TempPolicyHolderTable = "";
            string TempBranchTable = "";
            string TempSalesChannelTable = "";
            string TempInsurerTable = "";
            string strSpAnnuityStatementPara = "";
            IDbDataParameter[] sqlParameters = null;

            bool callFromDashBoard = false;
            IDbConnection dbConnection = null;

            int pageNumber = 0;
            int pageSize = 0;
            try
            {
                commonLibSQLDAL = new CommonLib(this.dataLibrary);
                dbConnection = this.dataLibrary.GetConnection();
                //Getting Inputs
                pageNumber = Convert.ToInt16(processParameters.Item("PageNumber").Value);
                // Convert.ToInt16 accepts only -32768 to 32767 for both paging values; anything
                // larger throws OverflowException, which the SystemException handler wraps.
                pageSize = Convert.ToInt16(processParameters.Item("PageSize").Value);

                startDate = processParameters.Item("StartDate").Value.ToString();
                endDate = processParameters.Item("EndDate").Value.ToString();

                // The flag is converted from the value's text, so it must read True or False in
                // any letter case; other text throws FormatException.
                callFromDashBoard = Convert.ToBoolean(processParameters.Item("CallFromDashBoard").Value.ToString());

                // Each filter must be a DataView or null; any other type throws
                // InvalidCastException here, before any temp table is created or dropped.
                tempCustomerGroupTable = (DataView)processParameters.Item("TempCustomerGroupTable").Value;
                tempPolicyHolderTable = (DataView)processParameters.Item("TempPolicyHolderTable").Value;
                tempBranchTable = (DataView)processParameters.Item("TempBranchTable").Value;
                tempSaleChnlTable = (DataView)processParameters.Item("TempSaleChnlTable").Value;
                tempInsurerTable = (DataView)processParameters.Item("TempInsurerTable").Value;
                tempAgencyTable = (DataView)processParameters.Item("TempAgencyTable").Value;
                tempPolicyNumber = (DataView)processParameters.Item("TempPolicyNumber").Value;
                
                // Convert.ToBoolean on the raw object treats a null value as false, so a missing
                // flag skips the intimation lookup.
                if (Convert.ToBoolean(processParameters.Item("IsIntimation").Value) == true)
                {
                    DataTable dtCoverageComments = null;
                    // Reads only the UXIntiMast row with IntiID 16 and Type 'F'.
                    dtCoverageComments = this.dataLibrary.GetDataTable("Select Introduction,Conclusion From " + DBSettings.AppDBName(this.dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner + ".UXIntiMast Where IntiID = 16 and Type = 'F'", CommandType.Text);
                    // With no matching row the paragraph parameters keep whatever the caller set;
                    // with several rows only the first is used.
                    if (dtCoverageComments.Rows.Count > 0)
                    {
                        // Writing into processParameters is how the text reaches the caller, which
                        // holds the same ProcessParameters object.
                        processParameters.Item("ParagraphBefore").Value = dtCoverageComments.Rows[0]["Introduction"].ToString();
                        processParameters.Item("ParagraphAfter").Value = dtCoverageComments.Rows[0]["Conclusion"].ToString();
                    }
                }

                // Every filter follows this pattern: a non-empty view goes to CreateTempTable with
                // a table name and key column, and the returned string becomes the procedure
                // argument. A null or empty view drops that name instead, and the argument stays
                // an empty string.
                if (tempAgencyTable != null && tempAgencyTable.Count != 0)
                {
                    tempAgency = commonLibSQLDAL.CreateTempTable(dbConnection, "TempAgencyTable", tempAgencyTable, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempAgencyTable");
                }

                
                if (tempBranchTable != null && tempBranchTable.Count != 0)
                {
                    // The branch view is stored under TempSaleChnlBranchTable and reaches the
                    // procedure as @Branch.
                    TempBranchTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempSaleChnlBranchTable", tempBranchTable, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempSaleChnlBranchTable");
                }                

                if (tempSaleChnlTable != null && tempSaleChnlTable.Count != 0)
                {
                    TempSalesChannelTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempSalesChannelTable", tempSaleChnlTable, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempSalesChannelTable");
                }

                if (tempInsurerTable != null && tempInsurerTable.Count != 0)
                {
                    TempInsurerTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempInsurerTable", tempInsurerTable, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempInsurerTable");
                }

                if (tempCustomerGroupTable != null && tempCustomerGroupTable.Count != 0)
                {
                    // Customer groups are keyed on GrouID, while the other filters use a LookUpID
                    // column.
                    TempGrouTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempGrouTable", tempCustomerGroupTable, "GrouID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempGrouTable");
                }

                if (tempPolicyHolderTable != null && tempPolicyHolderTable.Count != 0)
                {
                    // The policy holder view uses the key column spelled LookUpId and the table
                    // name TempCustomerTable.
                    TempPolicyHolderTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempCustomerTable", tempPolicyHolderTable, "LookUpId");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempCustomerTable");
                }

                if (tempPolicyNumber != null && tempPolicyNumber.Count != 0)
                {
                    policyNumberTempTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempPolicyNumber", tempPolicyNumber, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempPolicyNumber");
                }


                // Both dates are reformatted only when both are present, as a two-digit day, the
                // culture's abbreviated month name and a four-digit year. If either is empty, both
                // are sent exactly as given. An unparsable date throws FormatException, which is
                // wrapped below.
                if (startDate != "" && endDate != "")
                {
                    startDate = Convert.ToDateTime(startDate).ToString("dd/MMM/yyyy");
                    endDate = Convert.ToDateTime(endDate).ToString("dd/MMM/yyyy");
                }

                // The names in this EXECUTE text are matched to the procedure's parameters by
                // position, so their order must follow the procedure's signature. The array below
                // is bound by name, so its own order does not matter.
                strSpAnnuityStatementPara = "EXECUTE " + DBSettings.AppDBName(this.dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner + ".spREAnnuityStatement "
                    + "@Agency,@Branch,@SalesChannel,@Group,@PolicyHolder,@Insurer,@PolicyNumber,@StartDate,@EndDate,@CallFromDashBoard,@PageNumber,@PageSize";

                // SqlParameter infers each type from its value: strings go as nvarchar, the
                // dashboard flag as bit and the paging values as int.
                sqlParameters = new IDbDataParameter[]
                {
                    new SqlParameter("@Agency", tempAgency),
                    new SqlParameter("@Branch", TempBranchTable),
                    new SqlParameter("@SalesChannel", TempSalesChannelTable),
                    new SqlParameter("@Group", TempGrouTable),
                    new SqlParameter("@PolicyHolder", TempPolicyHolderTable),
                    new SqlParameter("@Insurer", TempInsurerTable),
                    new SqlParameter("@PolicyNumber", policyNumberTempTable),
                    new SqlParameter("@StartDate", startDate),
                    new SqlParameter("@EndDate", endDate),
                    new SqlParameter("@CallFromDashBoard", callFromDashBoard),
                    new SqlParameter("@PageNumber", pageNumber),
                    new SqlParameter("@PageSize", pageSize)
                };

                // Runs on the same dbConnection that was handed to CreateTempTable and
                // DropTempTable.
                policyDataSet = this.dataLibrary.ExecuteDataset(dbConnection, CommandType.Text, strSpAnnuityStatementPara, sqlParameters);

                policyDataSet.DataSetName = "REAnnuityStatementDataSet";
                // With no result set the tables stay unnamed and the empty data set is still
                // returned.
                if (policyDataSet.Tables.Count > 0)
                {
                    policyDataSet.Tables[0].TableName = "REAnnuityStatementData";
                    policyDataSet.Tables[1].TableName = "TotalRowCount";
                }

            }
            catch (SqlException sqlExp)
            {
                // SqlException derives from SystemException, so this handler must stay ahead of
                // the next one. The message gets an SQL prefix, and the original is kept as the
                // inner exception.
                throw new Bralerio.AppServices.Exception.Exception("SQL EXCEPTION occured in Bralerio.AppServices.DataAccess.SQLDAL.VMGold.MI.AnnuityStatement.ProcessReportData() " + sqlExp.Message, sqlExp);
            }
            catch (SystemException sysExp)
            {
                // Exceptions outside SystemException are not caught here and leave the method
                // unwrapped.
                throw new Bralerio.AppServices.Exception.Exception("SYSTEM EXCEPTION occured in Bralerio.AppServices.DataAccess.SQLDAL.VMGold.MI.AnnuityStatement.ProcessReportData() " + sysExp.Message, sysExp);
            }
            finally
            {
                // Clearing the field means a later call on the same instance builds a new
                // CommonLib.
                commonLibSQLDAL = null;
                tempCustomerGroupTable = null;
                tempPolicyHolderTable = null;
                tempAgencyTable = null;

                tempBranchTable = null;
                tempSaleChnlTable = null;
                tempPolicyHolderTable = null;
            }

            return policyDataSet;
        }

        #endregion
    }
}
