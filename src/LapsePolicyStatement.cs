/*
 * Builds the lapsed policy report as a two-table data set. ProcessReportData optionally loads
 * introduction and conclusion text into the ProcessParameters. It then sets up or drops the
 * customer group and policy holder temp tables and runs spRELapsedPolicy with the two returned
 * strings as quoted arguments. A separate premium schedule query then runs on the same connection,
 * and its result is added as the second table.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Bralerio.Shared.DataAccess;
using Bralerio.Shared.Report;
using Bralerio.Shared.VMGold;
using Bralerio.AppServices.Exception;
using Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI;
using System.Text;

namespace Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI
{
    public class LapsePolicyStatement : IProcessReportData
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
        public LapsePolicyStatement()
        {

        }
        public LapsePolicyStatement(DataLib dataLib)
        {
            this.dataLibrary = dataLib;
        }
        #endregion

        #region IReport Members

        public DataSet ProcessReportData(ProcessParameters processParameters)
        {
            DataSet reDataSet;
            DataTable reDataTable = null;

            DataView tempCustomerGroupTable = null;
            DataView tempPolicyHolderTable = null;
            string tempGroupTable = "";
            string tempCustomerTable = "";

            string strSpName = "";
            bool showLicData = false;
            StringBuilder premiumSchedule = new StringBuilder();
            string paraB = "";
            string paraE = "";

            IDbConnection dbConnection = null;
            try
            {
                this.commonLibSQLDAL = new CommonLib(this.dataLibrary);
                dbConnection = this.dataLibrary.GetConnection();

                showLicData = Convert.ToBoolean(processParameters.Item("ShowLicData").Value);

                tempCustomerGroupTable = (DataView)processParameters.Item("TempCustomerGroupTable").Value;
                tempPolicyHolderTable = (DataView)processParameters.Item("TempPolicyHolderTable").Value;                

                // This report reads the key Intimation, not IsIntimation. The value is converted
                // through its text, so it must read True or False.
                if (Convert.ToBoolean(processParameters.Item("Intimation").Value.ToString()) == true)
                {
                    DataTable dtCoverageComments = null;
                    // Reads the UXIntiMast row with IntiID 19 and Type 'F'. Only the first row is
                    // used, and with none the paragraph parameters keep the caller's values.
                    dtCoverageComments = this.dataLibrary.GetDataTable("Select Introduction,Conclusion From " + DBSettings.AppDBName(this.dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner + ".UXIntiMast Where Type = 'F' and IntiID = 19", CommandType.Text);
                    if (dtCoverageComments.Rows.Count > 0)
                    {
                        // Convert.ToString turns a DBNull column into an empty string.
                        paraB = Convert.ToString(dtCoverageComments.Rows[0]["Introduction"]);
                        paraE = Convert.ToString(dtCoverageComments.Rows[0]["Conclusion"]);

                        processParameters.Item("ParagraphBefore").Value = paraB;
                        processParameters.Item("ParagraphAfter").Value = paraE;

                    }
                }

               
                // Non-empty views become temp tables keyed on GrouID for groups and LookUpId for
                // holders. A null or empty view drops its table, and its argument is sent as an
                // empty quoted string.
                if (tempCustomerGroupTable != null && tempCustomerGroupTable.Count != 0)
                {
                    tempGroupTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempGrouTable", tempCustomerGroupTable, "GrouID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempGrouTable");
                }

                if (tempPolicyHolderTable != null && tempPolicyHolderTable.Count != 0)
                {
                    tempCustomerTable = commonLibSQLDAL.CreateTempTable(dbConnection, "TempCustomerTable", tempPolicyHolderTable, "LookUpId");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(dbConnection, "TempCustomerTable");
                }

                // The group string comes first and the customer string second, each inside single
                // quotes.
                strSpName = "EXECUTE " + DBSettings.AppDBName(this.dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner
                    + ".spRELapsedPolicy '" + tempGroupTable + "','" + tempCustomerTable + "'" ;

                // Passes RELapsePolicyData as the name for the result table.
                reDataTable = this.dataLibrary.GetDataTable(dbConnection, strSpName, "RELapsePolicyData");

                reDataSet = new DataSet("RELapsePolicyDataSet");
                reDataSet.Tables.Add(reDataTable);

                // Returns each schedule entry whose DueDate equals the policy's FupDate for the
                // same PoliKey. This query applies no group or holder filter.
                premiumSchedule.Append(" SELECT PS.PoliKey,PS.DueDate,PS.InstPrem ");
                premiumSchedule.Append(" FROM  " + DBSettings.AppDBName(this.dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner + ".UXPoliPremSche PS");
                premiumSchedule.Append(" INNER JOIN " + DBSettings.AppDBName(this.dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner + ".vwPolicyDetails P ON PS.DueDate=P.FupDate AND PS.PoliKey = P.PoliKey");


                reDataTable = this.dataLibrary.GetDataTable(dbConnection, premiumSchedule.ToString(), "PremiumSchedule");
                // Added after the lapsed policy table, so it is the data set's second table.
                reDataSet.Tables.Add(reDataTable);
            }
            catch (SystemException sysExp)
            {
                // Only SystemException is caught here; other exceptions leave the method
                // unchanged.
                throw sysExp;
            }
            finally
            {
                commonLibSQLDAL = null;
                tempCustomerGroupTable = null;
                tempPolicyHolderTable = null;
                premiumSchedule = null;
                strSpName = null;
            }

            return reDataSet;
        }

        #endregion
    }
}
