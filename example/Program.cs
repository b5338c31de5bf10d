/*
 * Runs one report from the command line: the first argument names the report class and the rest
 * are Name=Value filters. FilterPanel lays the filters over neutral defaults. Connect must
 * register the provider before DataLib reads Web.config from the executable's folder. Report
 * builds the class around that DataLib, and Print writes each returned table and the two paragraph
 * values. Main returns 2 with no arguments, 1 with the message on any exception, and 0 otherwise.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Bralerio.AppServices.DataAccess.SQLServerDAL.VMGold.MI;
using Bralerio.Shared.DataAccess;
using Bralerio.Shared.Report;
using SqlServerStandIn;

namespace Example
{
    // Does the host's part, as the web front end does it: registers the provider, makes a DataLib from
    // Web.config, fills ProcessParameters from the filter panel and calls a report.
    public static class Program
    {
        // Every name that the seven reports read, with the filter panel's neutral values.
        private static readonly string[] NeutralFilters =
        {
            "PageNumber=1", "PageSize=0", "StartDate=", "EndDate=", "FromDate=", "ToDate=",
            "CallFromDashBoard=False", "ShowLicData=False", "IsIntimation=False", "Intimation=False",
            "ParagraphBefore=", "ParagraphAfter=", "WhereClause=", "OrderByClause=", "ReportType=1",
            "IncludeRecord=False", "IncludeLapsed=False", "RecordOnlyPolicy=False", "LapsedPolicy=False", "InsureID=0", "Type=0",
            "TempAgencyTable=", "TempBranchTable=", "TempSaleChnlTable=", "TempCustomerGroupTable=", "TempPolicyHolderTable=",
            "TempInsurerTable=", "TempProductTable=", "TempPolicyNumber=", "TempPolicyStatusTable=", "TempPolicyStatus=",
            "TempSalesChannel=", "TempInsurer=", "TempProduct=",
        };

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example ReportClass [Name=Value ...]");
                return 2;
            }
            try
            {
                ProcessParameters processParameters = FilterPanel(args.Skip(1).ToArray());
                DataSet dataSet = Report(args[0], Connect()).ProcessReportData(processParameters);
                Print(dataSet, processParameters);
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        public static DataLib Connect()
        {
            // Registration must come first: the DataLib constructor asks DbProviderFactories for
            // the providerName in Web.config and would throw if no factory were registered under
            // it.
            RegisterProvider();
            return new DataLib("VMGSys", AppContext.BaseDirectory);
        }

        // The provider name that the stand-in's Web.config gives.
        public static void RegisterProvider()
        {
            DbProviderFactories.RegisterFactory("SqlServerStandIn", SqlServerStandInFactory.Instance);
        }

        // The neutral values, then the Name=Value pairs over them. Temp... names take comma-separated IDs.
        public static ProcessParameters FilterPanel(params string[] filters)
        {
            ProcessParameters processParameters = new ProcessParameters();
            // Neutral values come first so that a later pair of the same name overwrites them:
            // PageSize=20 turns the neutral 0 into 20 instead of adding a second PageSize.
            foreach (string filter in NeutralFilters.Concat(filters))
            {
                // The name ends at the first '=' and the value is the rest, so WhereClause=A=B
                // gives A=B; a filter with no '=' makes Substring throw, which Main reports.
                string name = filter.Substring(0, filter.IndexOf('='));
                string text = filter.Substring(name.Length + 1);
                // Temp names become one-column ID views (GrouID for the customer group table,
                // LookUpID for the others), ReportType becomes a byte that must parse within 0 to
                // 255, and all other values stay text, so flags arrive as "False".
                object value = name.StartsWith("Temp") ? IdView(name == "TempCustomerGroupTable" ? "GrouID" : "LookUpID", text)
                    : name == "ReportType" ? byte.Parse(text) : text;

                ProcessParameter processParameter = processParameters.Item(name);
                if (processParameter == null)
                {
                    processParameters.Add(new ProcessParameter(name, value));
                }
                else
                {
                    processParameter.Value = value;
                }
            }
            return processParameters;
        }

        public static IProcessReportData Report(string className, DataLib dataLib)
        {
            // Only classes in CommonLib's own assembly and namespace are found; the class must
            // implement IProcessReportData and have a public constructor taking a DataLib, or
            // Activator throws.
            Type type = typeof(CommonLib).Assembly.GetType(typeof(CommonLib).Namespace + "." + className);
            if (type == null || !typeof(IProcessReportData).IsAssignableFrom(type))
            {
                throw new ArgumentException("No report class named " + className);
            }
            return (IProcessReportData)Activator.CreateInstance(type, dataLib);
        }

        private static DataView IdView(string column, string ids)
        {
            DataTable table = new DataTable();
            table.Columns.Add(column);
            // Empty items are dropped and each ID is trimmed, so " 3,,5" gives rows 3 and 5, and
            // an empty value gives a view with no rows.
            foreach (string id in ids.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                table.Rows.Add(id.Trim());
            }
            return table.DefaultView;
        }

        private static void Print(DataSet dataSet, ProcessParameters processParameters)
        {
            Console.WriteLine("DataSet " + dataSet.DataSetName);
            foreach (DataTable table in dataSet.Tables)
            {
                Console.WriteLine();
                Console.WriteLine("Table " + table.TableName + " (" + table.Rows.Count + " rows)");
                Console.WriteLine(string.Join(" | ", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName)));
                foreach (DataRow row in table.Rows)
                {
                    // Dates print as day, three-letter English month and year; other values go
                    // through invariant conversion, so a DBNull prints as an empty field.
                    Console.WriteLine(string.Join(" | ", row.ItemArray.Select(value => value is DateTime date
                        ? date.ToString("dd/MMM/yyyy", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture))));
                }
            }
            Console.WriteLine();
            // Item cannot return null here since NeutralFilters always adds both names; the value
            // printed is whatever the report left in them.
            Console.WriteLine("ParagraphBefore: " + processParameters.Item("ParagraphBefore").Value);
            Console.WriteLine("ParagraphAfter: " + processParameters.Item("ParagraphAfter").Value);
        }
    }
}
