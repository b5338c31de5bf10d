/*
 * Produces the premium deposit register report. ProcessReportData reads dates, an order clause,
 * paging values and seven optional filter views from the parameter collection. It turns each
 * non-empty view into a temp table through CommonLib, then runs spREPremiumDepositRegister as one
 * text command. Every temp-table call and the procedure call use the connection taken from the
 * DataLib at the start. The returned DataSet carries fixed dataset and table names, and any
 * SqlException or other SystemException is rethrown wrapped with the method's full name.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;

using Bralerio.Shared.VMGold;
using Bralerio.Shared.DataAccess;
using Bralerio.Shared.Report;
using Bralerio.Shared.VMGold.Common;

namespace Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI
{
	public class PremiumDepositRegister : IProcessReportData
	{
		#region "PRIVATE DATA"

		/// <summary>
		/// Created afresh at the start of each ProcessReportData call and set back to null in its
		/// finally block, so it carries nothing from one call to the next.
		/// </summary>
		CommonLib			commonLibSQLDAL;
		private DataLib		dataLibrary=null;
		
		#endregion

		#region "PUBLIC INTERFACE"

		#region "CONSTRUCTOR"

		public PremiumDepositRegister()
		{
		}
		/// <summary>
		/// ProcessReportData depends on this DataLib; with the parameterless constructor
		/// dataLibrary stays null and the call fails before any query runs.
		/// </summary>
		public PremiumDepositRegister(DataLib dataLib)
		{
			dataLibrary=dataLib;
		}

		#endregion

		public DataSet ProcessReportData(ProcessParameters processParameters)
		{
			#region "LOCAL VARIABLES"

			DataSet				dsRetval;
			DataView			dvAgency=null;
			DataView			dvBranch=null;		
			DataView			dvCustomerGroup=null;		
			DataView			dvPolicyHolder=null;		
			DataView			dvInsurerTable=null;
			DataView			dvSalesChannel=null;
			DataView            dvPolicyNumber = null;

			string				StartDate="";
			string				EndDate="";
			string				strAgency="";
			string				strBranch="";
			string				strCustomerGroup="";
			string				strInsurancecomp="";
			string				strPolicyHldr="";
			string				strSalesChannel="";
			string				strCommand="";
			string				strpolicyno = "";

		    string              strOrderClause = string.Empty;

			int			        Pg_no=0;
			int			        Pg_Sze=0;

			IDbConnection	    conn=null;

			#endregion
					
			try
			{
				commonLibSQLDAL=new CommonLib(this.dataLibrary);
				
				conn   = dataLibrary.GetConnection();

				// Value.ToString() requires a non-null Value, so StartDate, EndDate and
				// OrderByClause must be present even when empty; a null Value ends up as the
				// wrapped SYSTEM EXCEPTION.
				StartDate       =(processParameters.Item("StartDate").Value).ToString();
				EndDate			=(processParameters.Item("EndDate").Value).ToString();
                strOrderClause  =(processParameters.Item("OrderByClause").Value).ToString();

				dvCustomerGroup =(DataView)processParameters.Item("TempCustomerGroupTable").Value;
				dvPolicyHolder  =(DataView)processParameters.Item("TempPolicyHolderTable").Value;
				dvInsurerTable  =(DataView)processParameters.Item("TempInsurerTable").Value;
				dvBranch        =(DataView)processParameters.Item("TempBranchTable").Value;			
				dvSalesChannel  =(DataView)processParameters.Item("TempSaleChnlTable").Value;
				dvAgency        =(DataView)processParameters.Item("TempAgencyTable").Value;
                // Convert.ToInt16 limits page number and size to 32767; a larger value throws
                // OverflowException, which the SystemException handler wraps.
                Pg_no           =Convert.ToInt16(processParameters.Item("PageNumber").Value);
                Pg_Sze          =Convert.ToInt16(processParameters.Item("PageSize").Value);

                // Only this entry is checked for a null Item before its Value is read; when
                // absent, dvPolicyNumber stays null and the drop branch below runs for
                // TempPolicyNumber.
                if (processParameters.Item("TempPolicyNumber") != null)
                    dvPolicyNumber = (DataView)processParameters.Item("TempPolicyNumber").Value;

				// Every filter follows one pattern: a non-null view with rows is written through
				// CreateTempTable under a fixed name and key column, and the returned string
				// becomes a procedure argument; a null or empty view instead calls DropTempTable
				// for that name and leaves the argument as an empty string.
				if (dvAgency!=null && dvAgency.Count > 0)
				{
					strAgency=commonLibSQLDAL.CreateTempTable(conn, "TempAgencyTable",dvAgency,"LookUpID");			
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn, "TempAgencyTable");
				}

				if (dvBranch!=null && dvBranch.Count > 0)
				{
					strBranch=commonLibSQLDAL.CreateTempTable(conn,"TempSaleChnlBranchTable",dvBranch,"LookUpID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempSaleChnlBranchTable");
				}

				if (dvSalesChannel!=null && dvSalesChannel.Count > 0)
				{
					strSalesChannel=commonLibSQLDAL.CreateTempTable(conn,"TempSalesChannelTable",dvSalesChannel,"LookUpID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempSalesChannelTable");
				}

                if (dvInsurerTable != null && dvInsurerTable.Count > 0)
				{
					strInsurancecomp=commonLibSQLDAL.CreateTempTable(conn, "TempInsurerTable",dvInsurerTable,"LookUpID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn, "TempInsurerTable");
				}

				if (dvCustomerGroup!=null && dvCustomerGroup.Count > 0)
				{
					// The customer group view is keyed on GrouID, unlike the other views, which
					// use LookUpID.
					strCustomerGroup=commonLibSQLDAL.CreateTempTable(conn,"TempGrouTable",dvCustomerGroup,"GrouID");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempGrouTable");
				}

                if (dvPolicyNumber != null && dvPolicyNumber.Count > 0)
                {
                    strpolicyno = commonLibSQLDAL.CreateTempTable(conn, "TempPolicyNumber",  dvPolicyNumber, "LookUpID");
                }
                else
                {
                    commonLibSQLDAL.DropTempTable(conn, "TempPolicyNumber");
                }

                if (dvPolicyHolder != null && dvPolicyHolder.Count > 0)
				{
					strPolicyHldr=commonLibSQLDAL.CreateTempTable(conn,"TempCustomerTable",dvPolicyHolder,"LookUpId");
				}
				else
				{
					commonLibSQLDAL.DropTempTable(conn,"TempCustomerTable");
				}

				// The dates are reformatted only when both are non-empty, e.g. a StartDate of
				// 2009-11-27 becomes "27/Nov/2009"; if either is empty, both pass through
				// unchanged.
				if (StartDate != "" && EndDate != "")
				{
					StartDate=System.Convert.ToDateTime(StartDate).ToString("dd/MMM/yyyy");
					EndDate=System.Convert.ToDateTime(EndDate).ToString("dd/MMM/yyyy");
				}

				// Doubling single quotes keeps each value inside its quoted literal in the command
				// text, e.g. Name's becomes Name''s.
				StartDate=StartDate.Replace("'","''");
				EndDate=EndDate.Replace("'","''");
				strOrderClause=strOrderClause.Replace("'","''");

				// Argument order is agency, branch, sales channel, customer group, policy holder,
				// insurer, start, end, policy number, then page number and size unquoted, then the
				// order clause.
				strCommand= "EXECUTE "  + DBSettings.AppDBName(dataLibrary.DBInUse) + "." + DBSettings.DBObjectOwner +
                            ".spREPremiumDepositRegister '"+strAgency+"','"+strBranch+"','"+strSalesChannel+"','"+strCustomerGroup+"','"+strPolicyHldr+"','"+
							strInsurancecomp+"','"+StartDate+"','"+EndDate+"','"+strpolicyno+"',"+Pg_no+","+Pg_Sze+",'"+strOrderClause+"'";

                dsRetval=dataLibrary.ExecuteDataset(conn, CommandType.Text, strCommand);

				dsRetval.DataSetName="REPremiumDepositRegisterDataSet";

				// Callers read the rows as REPremiumDepositRegisterData and the count as
				// TotalRowCount, so the procedure is expected to return both result sets in that
				// order.
				if (dsRetval.Tables.Count > 0)
				{
					dsRetval.Tables[0].TableName="REPremiumDepositRegisterData";
					dsRetval.Tables[1].TableName="TotalRowCount";
				}			
			}
			catch(SqlException sqlExp) 
			{		
				// SqlException is caught first; the SystemException handler then wraps format,
				// cast, overflow and null-reference errors raised while reading parameters.
				throw new Bralerio.AppServices.Exception.Exception("SQL EXCEPTION occured in Bralerio.AppServices.DataAccess.SQLDAL.VMGold.MI.PremiumDepositRegister.ProcessReportData() " + sqlExp.Message, sqlExp);
			}
			catch(SystemException sysExp)
			{
				throw new Bralerio.AppServices.Exception.Exception("SYSTEM EXCEPTION occured in Bralerio.AppServices.DataAccess.SQLDAL.VMGold.MI.PremiumDepositRegister.ProcessReportData() " + sysExp.Message, sysExp);
			}
		
			finally
			{
				commonLibSQLDAL=null;
				dvBranch=null;
				dvSalesChannel=null;		
				dvCustomerGroup=null;
				dvPolicyHolder=null;
                dvInsurerTable = null;
			}

			return dsRetval;
		}
		#endregion
	}
}
