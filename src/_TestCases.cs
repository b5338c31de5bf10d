/*
 * NUnit fixture that builds a DataLib from a configured path and a fixed source key, then runs a
 * report's ProcessReportData with date and null filter parameters.
 */
using System;
using NUnit.Framework;

using Bralerio.Shared.DataAccess;
using Bralerio.Shared.Report;
using Bralerio.Shared.VMGold;

namespace Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI
{
	internal class _TestCases
	{
		private DataLib dataLib = null;
		private string configFilePath = "";
		private string dbSourceKey = "";

		public _TestCases()
		{
			// The path comes from the NUnit run parameter ConfigFilePath when it is supplied;
			// otherwise the built-in default path is used.
			this.configFilePath = TestContext.Parameters.Get("ConfigFilePath", @"D:\BralerioDotNetWork\NewDev\VMGold\VMGMI\GUI\Web\MIEnterprise\");
			this.dbSourceKey = "VMGSys";
			
			dataLib = new DataLib(dbSourceKey, this.configFilePath);
		}

				
		[Test]
		public void ProcessDirectCommission()
		{
			CommissionPayableStmtMaster master = new CommissionPayableStmtMaster(this.dataLib);

			ProcessParameters processParameters = new ProcessParameters();

			processParameters.Add(new ProcessParameter("FromDate","01/Jan/2000"));
			
			processParameters.Add(new ProcessParameter("ToDate","27/Nov/2009"));

			// No sales channel, insurer or product chosen: the report reads each of these filters.
			processParameters.Add(new ProcessParameter("TempSalesChannel",null));
			processParameters.Add(new ProcessParameter("TempInsurer",null));
			processParameters.Add(new ProcessParameter("TempProduct",null));

			// The returned DataSet is discarded, so the test checks only that the call completes
			// without an exception.
			master.ProcessReportData(processParameters);
			
		}
	}
}
