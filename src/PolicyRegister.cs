/*
 * Builds the policy register or the pending policies report, chosen by a ReportType value, with
 * paging. ProcessReportData reads dates, a where clause, the report type, paging values and nine
 * DataView filters from the ProcessParameters. Each non-empty filter is passed to
 * CommonLib.CreateTempTable on the DataLib connection, and the returned string goes to
 * spREPolicyRegister with the other values. Empty filters drop their table and send an empty
 * string. The first two result tables are renamed, and SQL and system failures come back wrapped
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
    public class PolicyRegister : IProcessReportData
    {
        /// <summary>
        /// Recreated at the start of each call and cleared in the finally block.
        /// </summary>
        CommonLib commonLibSQLDAL = null;
        DataLib dataLibrary = null;
        #region Constructor
        /// <summary>
        /// Leaves dataLibrary null, and ProcessReportData needs it, so real calls must come through
        /// the DataLib constructor.
        /// </summary>
        public PolicyRegister()
        {

        }
        public PolicyRegister(DataLib dataLib)
        {
            this.dataLibrary = dataLib;
        }
        #endregion

        #region IReport Members
        private enum ReportType : byte { PolicyRegister = 1, PendingPolicies = 2 }
        /// <summary>
        /// Every catch rethrows, so the final return is reached only after polRegDataSet has been
        /// assigned.
        /// </summary>
        public DataSet ProcessReportData(ProcessParameters processParameters)
        {
            DataSet polRegDataSet;

            DataView tempCustomerGroupTable = null;
            DataView tempPolicyHolderTable = null;
            DataView tempInsurerTable = null;
            DataView tempProductTable = null;
            DataView tempBranchTable = null;
            DataView tempSaleChnlTable = null;
            DataView polNo = null;

            DataView tempAgencyTable = null;
            DataView tempPolStatus = null;

            string startDate = "";
            string endDate = "";
            string tempGroup = "";
            string tempHolder = "";
            string tempSaleChannel = "";
            string TempInsurerTable = "";
            string TempProductTable = "";

            string tempAgency = "";
            string tempSaleChannelBranch = "";
            string policyNumberTempTable = "";
            string tempByPolicyStatus = "";

            string strSpPolicyRegisterPara = "";
            string whereClause = string.Empty;
            IDbDataParameter[] sqlParameters = null;

            ReportType rptType;
            IDbConnection dbConnection = null;

            int pageSize = 0;
            int pageNumber = 0;
            try
            {
                commonLibSQLDAL = new CommonLib(this.dataLibrary);
                dbConnection = this.dataLibrary.GetConnection();

                startDate = processParameters.Item("StartDate").Value.ToString();
                endDate = processParameters.Item("EndDate").Value.ToString();
                // The where clause text is passed on unchanged as the @WhereClause parameter.
                whereClause = processParameters.Item("WhereClause").Value.ToString();

                // Unboxing accepts only a boxed ReportType or byte; a boxed int throws
                // InvalidCastException. The cast does not check the range, so a byte such as 3
                // passes through as 3.
                rptType = (ReportType)processParameters.Item("ReportType").Value;

                // Each filter must be a DataView or null; any other type throws
                // InvalidCastException before any temp table work starts.
                tempCustomerGroupTable = (DataView)processParameters.Item("TempCustomerGroupTable").Value;
                tempPolicyHolderTable = (DataView)processParameters.Item("TempPolicyHolderTable").Value;
                tempInsurerTable = (DataView)processParameters.Item("TempInsurerTable").Value;
                tempProductTable = (DataView)processParameters.Item("TempProductTable").Value;
                tempBranchTable = (DataView)processParameters.Item("TempBranchTable").Value;
                tempSaleChnlTable = (DataView)processParameters.Item("TempSaleChnlTable").Value;
                tempPolStatus = (DataView)processParameters.Item("TempPolicyStatusTable").Value;

                //Getting Inputs
                tempAgencyTable = (DataView)processParameters.Item("TempAgencyTable").Value;
                // Convert.ToInt16 limits both paging values to -32768 through 32767; larger values
                // throw OverflowException, which is wrapped below.
                pageNumber = Convert.ToInt16(processParameters.Item("PageNumber").Value);
                pageSize = Convert.ToInt16(processParameters.Item("PageSize").Value);
                // Only this key is checked for a null Item. When Item returns null here, polNo
                // stays null and the TempPolicyNumber table is dropped below.
                if (processParameters.Item("TempPolicyNumber") != null)
                    polNo = (DataView)processParameters.Item("TempPolicyNumber").Value;
                // Every filter follows this pattern: a non-empty view goes to CreateTempTable with
                // a table name and key column, and the returned string becomes the procedure
                // argument. A null or empty view drops that name, and the argument stays an empty
                // string.
                if (tempAgencyTable != null && tempAgencyTable.Count != 0)
                {
                    tempAgency = commonLibSQLDAL.CreateTempTable(dbConnection, "TempAgencyTable", tempAgencyTable, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempAgencyTable");
                }
                // The branch view is stored as TempSaleChnlBranchTable and reaches the procedure
                // as @SaleChannelBranch.
                if (tempBranchTable != null && tempBranchTable.Count != 0)
                {
                    tempSaleChannelBranch = commonLibSQLDAL.CreateTempTable(dbConnection, "TempSaleChnlBranchTable", tempBranchTable, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempSaleChnlBranchTable");
                }
                if (tempSaleChnlTable != null && tempSaleChnlTable.Count != 0)
                {
                    tempSaleChannel = commonLibSQLDAL.CreateTempTable(dbConnection, "TempSalesChannelTable", tempSaleChnlTable, "LookUpID");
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
                if (tempProductTable != null && tempProductTable.Count != 0)
                {
                    TempProductTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempProductTable", tempProductTable, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempProductTable");
                }
                // Customer groups are keyed on GrouID, unlike the LookUpID keys of the other
                // filters.
                if (tempCustomerGroupTable != null && tempCustomerGroupTable.Count != 0)
                {
                    tempGroup = commonLibSQLDAL.CreateTempTable(dbConnection, "TempGrouTable", tempCustomerGroupTable, "GrouID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempGrouTable");
                }
                if (polNo != null && polNo.Count != 0)
                {
                    policyNumberTempTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempPolicyNumber", polNo, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempPolicyNumber");
                }
                // The policy holder view uses the key column spelled LookUpId.
                if (tempPolicyHolderTable != null && tempPolicyHolderTable.Count != 0)
                {
                    tempHolder = commonLibSQLDAL.CreateTempTable(dbConnection, "TempCustomerTable", tempPolicyHolderTable, "LookUpId");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempCustomerTable");
                }

                // The policy status filter reaches the procedure as @PolicyStatus, the last
                // argument.
                if (tempPolStatus != null && tempPolStatus.Count != 0)
                {
                    tempByPolicyStatus = commonLibSQLDAL.CreateTempTable(dbConnection, "TempPolicyStatusTable", tempPolStatus, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempPolicyStatusTable");
                }

                // Both dates are reformatted only when both are present, as a two-digit day, the
                // culture's abbreviated month name and a four-digit year. If either is empty, both
                // are sent as given. An unparsable date throws FormatException, which is wrapped.
                if (startDate != "" && endDate != "")
                {
                    startDate = Convert.ToDateTime(startDate).ToString("dd/MMM/yyyy");
                    endDate = Convert.ToDateTime(endDate).ToString("dd/MMM/yyyy");
                }

                // As a byte, the value makes SqlParameter infer a tinyint parameter, so
                // @ReportType receives 1 or 2 for the defined members.
                byte iRepType = (byte)rptType;

                // The names in this EXECUTE text map to the procedure's parameters by position, so
                // this order must follow its signature. The array below is bound by name, so its
                // order does not matter.
                strSpPolicyRegisterPara = "EXECUTE " + DBSettings.AppDBName(this.dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner
                    + ".spREPolicyRegister @Agency,@SaleChannelBranch,@SaleChannel,@Group,@PolicyHolder,@Insurer,@Product,@StartDate,@EndDate,"
                    + "@ReportType,@PageNumber,@PageSize,@PolicyNumber,@WhereClause,@PolicyStatus";

                sqlParameters = new IDbDataParameter[]
                {
                    new SqlParameter("@Agency", tempAgency),
                    new SqlParameter("@SaleChannelBranch", tempSaleChannelBranch),
                    new SqlParameter("@SaleChannel", tempSaleChannel),
                    new SqlParameter("@Group", tempGroup),
                    new SqlParameter("@PolicyHolder", tempHolder),
                    new SqlParameter("@Insurer", TempInsurerTable),
                    new SqlParameter("@Product", TempProductTable),
                    new SqlParameter("@StartDate", startDate),
                    new SqlParameter("@EndDate", endDate),
                    new SqlParameter("@ReportType", iRepType),
                    new SqlParameter("@PageNumber", pageNumber),
                    new SqlParameter("@PageSize", pageSize),
                    new SqlParameter("@PolicyNumber", policyNumberTempTable),
                    new SqlParameter("@WhereClause", whereClause),
                    new SqlParameter("@PolicyStatus", tempByPolicyStatus)
                };

                // Runs on the same dbConnection that was handed to every CreateTempTable and
                // DropTempTable call above.
                polRegDataSet = this.dataLibrary.ExecuteDataset(dbConnection, CommandType.Text, strSpPolicyRegisterPara, sqlParameters);

                polRegDataSet.DataSetName = "REPolicyRegisterData";
                // With no result set the tables stay unnamed; otherwise the first is
                // REPolicyRegisterData and the second TotalRowCount.
                if (polRegDataSet.Tables.Count > 0)
                {
                    polRegDataSet.Tables[0].TableName = "REPolicyRegisterData";
                    polRegDataSet.Tables[1].TableName = "TotalRowCount";
                }

            }
            catch (SqlException sqlExp)
            {
                // SqlException derives from SystemException, so this handler must stay ahead of
                // the next one. The original exception is kept as the inner exception.
                throw new Bralerio.AppServices.Exception.Exception("SQL EXCEPTION occured in Bralerio.AppServices.DataAccess.SQLDAL.VMGold.MI.PolicyRegister.ProcessReportData() " + sqlExp.Message, sqlExp);
            }
            catch (SystemException sysExp)
            {
                // Exceptions outside SystemException are not caught and leave the method
                // unwrapped.
                throw new Bralerio.AppServices.Exception.Exception("SYSTEM EXCEPTION occured in Bralerio.AppServices.DataAccess.SQLDAL.VMGold.MI.PolicyRegister.ProcessReportData() " + sysExp.Message, sysExp);
            }
            finally
            {
                // Clearing the field means a later call on the same instance builds a new
                // CommonLib.
                commonLibSQLDAL = null;
                strSpPolicyRegisterPara = null;
                tempCustomerGroupTable = null;
                tempPolicyHolderTable = null;
                tempInsurerTable = null;
                tempProductTable = null;
                tempBranchTable = null;
                tempSaleChnlTable = null;
                tempAgencyTable = null;
            }

            return polRegDataSet;
        }

        #endregion
    }
}
