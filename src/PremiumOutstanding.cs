/*
 * Builds the premium outstanding report from two stored procedures on one connection.
 * ProcessReportData reads paging, dates, an insurer ID, a type, include flags, an intimation flag
 * and filter views from the parameter collection. It writes intimation paragraphs back into that
 * collection when asked. Filter views with rows become temp tables, and policy statuses become a
 * record ID list for spREPremiumOutstanding. A second procedure, spREPremiumOutstandingPremSche,
 * gets only the party filters and dates, and its table is appended to the same DataSet before the
 * first two tables are renamed.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;

using Bralerio.Shared.VMGold;
using Bralerio.Shared.DataAccess;
using Bralerio.Shared.Report;

namespace Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI
{
	public class PremiumOutstanding : IProcessReportData
	{
		#region "PRIVATE DATA"

		/// <summary>
		/// Created per call and nulled in the finally block.
		/// </summary>
		CommonLib			commonLibSQLDAL;
		private DataLib		dataLibrary=null;
		
		#endregion

		#region "PUBLIC INTERFACE"

		#region "CONSTRUCTOR"

		public PremiumOutstanding()
		{
		}
		/// <summary>
		/// Sets the DataLib that supplies the connection and runs both procedures and the remark
		/// query; without it, the call fails.
		/// </summary>
		public PremiumOutstanding(DataLib dataLib)
		{
			dataLibrary=dataLib;
		}

		#endregion

		public DataSet ProcessReportData(ProcessParameters processParameters)
		{
			#region "LOCAL VARIABLES"

			DataSet				dsRetval;
			DataTable			dataTable=null;
			DataView			dvAgency=null;
			DataView			dvBranch=null;
			DataView			dvSalesChannel=null;
			DataView			dvCustomerGroup=null;
			DataView			dvPolicyHolder=null;
			DataView			dvInsurerTable=null;
            DataView            dvPolicyStatus = null;
            DataView            dvPolicyNumber = null;
			
			bool				incOnlyRecords=false;
			bool				incLapsedPolicy=false;
			bool				incTransMaster=false;

			string				StartDate="";
			string				EndDate="";
            string              strPolicyno = string.Empty;
			string				strAgency="";
			string				strBranch="";
			string				strSalesChannel="";
			string				strCustomerGroup="";
			string				strInsurancecomp="";
			string				strPolicyHldr="";
			String				stRecordIDs="";
			String				strCommand="";
			IDbConnection		conn=null;
			Int32				Page_no=0;
			Int32				Page_Size=0;
            Int16               intOemployee=0;
            Int16               intIType=0;
			DataTable			remarkTable;
			String				remarkBefore;
			String				remarkAfter;

			#endregion
					
			try
			{
				commonLibSQLDAL=new CommonLib(this.dataLibrary);
				
				conn   = dataLibrary.GetConnection();

				// Although the locals are Int32, Convert.ToInt16 still caps page number and size
				// at 32767, and anything larger throws an OverflowException that gets wrapped.
				Page_no=Convert.ToInt16(processParameters.Item("PageNumber").Value);
				Page_Size=Convert.ToInt16(processParameters.Item("PageSize").Value);
                StartDate = Convert.ToDateTime(processParameters.Item("StartDate").Value).ToString("dd/MMM/yyyy");
                EndDate = Convert.ToDateTime(processParameters.Item("EndDate").Value).ToString("dd/MMM/yyyy");
                // InsureID and Type also go through Int16, and they become the last two unquoted
                // procedure arguments in that order.
                intOemployee = Convert.ToInt16(processParameters.Item("InsureID").Value);
                intIType = Convert.ToInt16(processParameters.Item("Type").Value);
                // These flags are converted straight from Value, with no ToString first; a null
                // Value gives false.
                incOnlyRecords = Convert.ToBoolean((processParameters.Item("RecordOnlyPolicy").Value));
                incLapsedPolicy = Convert.ToBoolean((processParameters.Item("LapsedPolicy").Value));
		        dvAgency=(DataView)processParameters.Item("TempAgencyTable").Value;	
				dvCustomerGroup=(DataView)processParameters.Item("TempCustomerGroupTable").Value;
				dvPolicyHolder=(DataView)processParameters.Item("TempPolicyHolderTable").Value;
				dvInsurerTable=(DataView)processParameters.Item("TempInsurerTable").Value;
				dvBranch=(DataView)processParameters.Item("TempBranchTable").Value;			
				dvSalesChannel=(DataView)processParameters.Item("TempSaleChnlTable").Value;
				dvPolicyNumber=(DataView)processParameters.Item("TempPolicyNumber").Value;
				// Only the status entry may be missing; every other Item above is read without a
				// check.
				if (processParameters.Item("TempPolicyStatus")!=null)
				{
					dvPolicyStatus=(DataView)processParameters.Item("TempPolicyStatus").Value;
				}

				// The remark query returns Introduction and Conclusion from its first row into
				// ParagraphBefore and ParagraphAfter of the caller's collection; with no rows,
				// nothing changes.
				if (Convert.ToBoolean((processParameters.Item("Intimation").Value).ToString()) == true)
				{
					remarkTable=dataLibrary.GetDataTable("Select Introduction,Conclusion From " + DBSettings.AppDBName(dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner + 
                                                            ".UXIntiMast Where Type = 'F' and IntiID = 2", CommandType.Text);
				
					if (remarkTable.Rows.Count > 0)
					{
						remarkBefore = Convert.ToString(remarkTable.Rows[0]["Introduction"]);
						remarkAfter = Convert.ToString(remarkTable.Rows[0]["Conclusion"]);
					
						processParameters.Item("ParagraphBefore").Value	= remarkBefore;
						processParameters.Item("ParagraphAfter").Value	= remarkAfter;
					}
				}

                // A view with rows is written as a temp table, and its returned string becomes a
                // procedure argument; a null or empty view calls DropTempTable and leaves the
                // argument empty.
                if (dvAgency != null && dvAgency.Count > 0)
                {
                    strAgency = commonLibSQLDAL.CreateTempTable(conn,"TempAgencyTable",dvAgency,"LookUpID");			
				}
				else
				{
                    commonLibSQLDAL.DropTempTable(conn, "TempAgencyTable");
				}

				if (dvBranch != null && dvBranch.Count > 0)
				{
					strBranch=commonLibSQLDAL.CreateTempTable(conn,"TempSaleChnlBranchTable",dvBranch,"LookUpID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempSaleChnlBranchTable");
				}

				if (dvSalesChannel != null && dvSalesChannel.Count > 0)
				{
					strSalesChannel=commonLibSQLDAL.CreateTempTable(conn,"TempSalesChannelTable",dvSalesChannel,"LookUpID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempSalesChannelTable");
				}
				
				if (dvInsurerTable!=null && dvInsurerTable.Count > 0)
				{
					strInsurancecomp=commonLibSQLDAL.CreateTempTable(conn,"TempInsurerTable",dvInsurerTable,"LookUpID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempInsurerTable");
				}

				if (dvCustomerGroup!=null && dvCustomerGroup.Count > 0)
				{
					// The customer group view is keyed on GrouID, unlike the others.
					strCustomerGroup=commonLibSQLDAL.CreateTempTable(conn,"TempGrouTable",dvCustomerGroup,"GrouID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempGrouTable");
				}
				
				if (dvPolicyHolder!=null && dvPolicyHolder.Count > 0)
				{
					strPolicyHldr=commonLibSQLDAL.CreateTempTable(conn,"TempCustomerTable",dvPolicyHolder,"LookUpId");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempCustomerTable");
				}
				
				if (dvPolicyNumber != null && dvPolicyNumber.Count > 0)
				{
					strPolicyno = commonLibSQLDAL.CreateTempTable(conn, "TempPolicyNumber",  dvPolicyNumber, "LookUpID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn, "TempPolicyNumber");
				}	
 
				// With statuses selected, their IDs form the list and incTransMaster is true; with
				// none, or no view at all, a fixed list is used and the flag is false.
				if (dvPolicyStatus != null)
				{
					for (int intLoop=0;intLoop < dvPolicyStatus.Count ;intLoop++)
					{
						stRecordIDs=stRecordIDs+ dvPolicyStatus[intLoop]["LookUpID"].ToString() + ",";
					}

					if (stRecordIDs.Length > 0)
					{
						// The last character is removed to drop the trailing comma, e.g. "3,5,"
						// becomes "3,5".
						stRecordIDs=stRecordIDs.Trim().Substring(0,stRecordIDs.Length -1);
						incTransMaster=true;
					}
					else
					{
				        incTransMaster=false;
						stRecordIDs="9,7,6,5,4,3";
					}
				}
				else
				{
					incTransMaster=false;
					stRecordIDs="9,7,6,5,4,3";
				}

				// These flags extend whichever list was chosen, e.g. "3,5" with both on becomes
				// "3,5,8,4".
				if (incOnlyRecords==true)
				{
					stRecordIDs = stRecordIDs + ",8";
				}

				if (incLapsedPolicy==true)
				{
					stRecordIDs = stRecordIDs + ",4";
				}

                // The policy number sits between the insurer and the dates; incTransMaster prints
                // as True or False, followed by page number, page size, InsureID and Type.
                strCommand = "EXECUTE " + DBSettings.AppDBName(dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner +
                                ".spREPremiumOutstanding '" + strAgency + "','" + strBranch + "','" + strSalesChannel + "','" + strCustomerGroup + "','" +
								strPolicyHldr + "','" + strInsurancecomp + "','" + strPolicyno + "','" + StartDate + "','" + EndDate + "','" + stRecordIDs.Replace("'", "''") + "'," +
								incTransMaster + "," + Page_no + "," + Page_Size + "," + intOemployee + "," + intIType;
                
                dsRetval = dataLibrary.ExecuteDataset(conn, CommandType.Text, strCommand);
                dsRetval.DataSetName = "REPremOutstandingDataSet";

                // This second call gets only the six party filter arguments and the dates, with no
                // policy numbers, record IDs or paging.
                strCommand = "EXECUTE " + DBSettings.AppDBName(dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner +
                                ".spREPremiumOutstandingPremSche '" + strAgency + "','" + strBranch + "','" + strSalesChannel + "','" + strCustomerGroup + "','" +
				strPolicyHldr + "','" + strInsurancecomp + "','" + StartDate + "','" + EndDate + "'";

                // Adding this table after the first call puts it behind the first procedure's
                // tables, so it comes after the renamed Tables[0] and Tables[1].
                dataTable = dataLibrary.GetDataTable(conn, strCommand, "PremiumSchedule");
                dsRetval.Tables.Add(dataTable);

                // The renaming runs after the schedule table is added, and it only changes
                // positions 0 and 1, which the first procedure returned.
                if (dsRetval.Tables.Count > 0)
                {
                    dsRetval.Tables[0].TableName = "REPremOutstandingData";
                    dsRetval.Tables[1].TableName = "TotalRowCount";
                }			
			}
		    catch(SqlException sqlExp) 
			{		
				// SqlException from either procedure is caught here; other SystemExceptions go to
				// the next handler.
				throw new Bralerio.AppServices.Exception.Exception("SQL EXCEPTION occured in Bralerio.AppServices.DataAccess.SQLDAL.VMGold.MI.PremiumOutstanding.ProcessReportData() " + sqlExp.Message, sqlExp);
			}
			catch(SystemException sysExp)
			{
				throw new Bralerio.AppServices.Exception.Exception("SYSTEM EXCEPTION occured in Bralerio.AppServices.DataAccess.SQLDAL.VMGold.MI.PremiumOutstanding.ProcessReportData() " + sysExp.Message, sysExp);
			}
		
			finally
			{
				commonLibSQLDAL=null;
				dvBranch=null;
				dvAgency=null;		
				dvSalesChannel=null;
				dvCustomerGroup=null;
				dvPolicyHolder=null;
                dvInsurerTable = null;
                strCommand=null;
			}

			return dsRetval;
		}
		#endregion
        
	}
}
