using System.Data;
using System.Linq;
using Bralerio.Shared.DataAccess;
using Bralerio.Shared.Report;
using Example;
using NUnit.Framework;

// Registers the stand-in as the host does, before any fixture, src/_TestCases.cs among them, makes its DataLib.
[SetUpFixture]
public class Host
{
    [OneTimeSetUp]
    public void RegisterProvider()
    {
        // A SetUpFixture outside any namespace applies to the whole assembly, so NUnit registers
        // the provider once, before every fixture in it.
        Program.RegisterProvider();
    }
}

namespace Tests
{
    // Each report through DataLib and the SQL Server stand-in, joined as the example joins them.
    public class ReportTests
    {
        /// <summary>
        /// The span 2020 to 2030 is wide enough that the rules tests below can vary only the other
        /// filters. Dates use the day/month-name/year form that all the filters here use.
        /// </summary>
        private const string Start = "StartDate=01/Jan/2020", End = "EndDate=31/Dec/2030";

        /// <summary>
        /// Replaced before each test, so state held in one test's DataLib never reaches another
        /// test.
        /// </summary>
        private DataLib dataLib;

        [SetUp]
        public void Connect()
        {
            dataLib = Program.Connect();
        }

        /// <summary>
        /// Builds a fresh report object and fresh parameters on each call. Only the dataLib is
        /// shared between calls within one test.
        /// </summary>
        private DataSet Run(string report, params string[] filters)
        {
            return Program.Report(report, dataLib).ProcessReportData(Program.FilterPanel(filters));
        }

        private static int[] Keys(DataTable table)
        {
            // Unboxing with (int) needs the PoliKey column to hold Int32 values. A DBNull or any
            // other type throws InvalidCastException rather than being converted.
            return table.Rows.Cast<DataRow>().Select(row => (int)row["PoliKey"]).ToArray();
        }

        private static string[] TableNames(DataSet dataSet)
        {
            return dataSet.Tables.Cast<DataTable>().Select(table => table.TableName).ToArray();
        }

        #region One test a report

        [Test]
        public void AnnuityStatement()
        {
            DataSet dataSet = Run("AnnuityStatement", "StartDate=01/Jan/2024", "EndDate=31/Dec/2024", "TempInsurerTable=1,3");

            Assert.That(dataSet.DataSetName, Is.EqualTo("REAnnuityStatementDataSet"));
            // The rows come first and the count table second, so Tables[0] is always the report
            // data.
            Assert.That(TableNames(dataSet), Is.EqualTo(new[] { "REAnnuityStatementData", "TotalRowCount" }));
            Assert.That(Keys(dataSet.Tables[0]), Is.EqualTo(new[] { 4, 6, 9 }));
        }

        [Test]
        public void CommissionPayableStatement()
        {
            DataSet dataSet = Run("CommissionPayableStmtMaster", "FromDate=01/Jan/2024", "ToDate=30/Jun/2024", "TempSalesChannel=1,2");

            Assert.That(dataSet.DataSetName, Is.EqualTo("CommPayaStmtSet"));
            Assert.That(TableNames(dataSet), Is.EqualTo(new[] { "CommPayaStmt", "Table1" }));
            Assert.That(Keys(dataSet.Tables[0]), Is.EqualTo(new[] { 1, 2, 6, 10 }));
            // The direct rates in force from the first commission, 13/02/2024, to the last, 05/06/2024.
            Assert.That(dataSet.Tables[1].Rows.Cast<DataRow>().Select(row => row["ProductID"] + ":" + row["Rate"]),
                Is.EqualTo(new[] { "1:10.00", "1:12.00", "2:8.00" }));
        }

        [Test]
        public void LapsePolicyStatement()
        {
            DataSet dataSet = Run("LapsePolicyStatement", "TempCustomerGroupTable=2,3");

            Assert.That(dataSet.DataSetName, Is.EqualTo("RELapsePolicyDataSet"));
            Assert.That(TableNames(dataSet), Is.EqualTo(new[] { "RELapsePolicyData", "PremiumSchedule" }));
            Assert.That(Keys(dataSet.Tables[0]), Is.EqualTo(new[] { 3, 10 }));
            // The second table is checked by key as well, so it must also carry PoliKey.
            Assert.That(Keys(dataSet.Tables[1]), Is.EqualTo(new[] { 1, 2, 3, 6, 7, 9, 10 }));
        }

        [Test]
        public void PolicyRegister()
        {
            DataSet dataSet = Run("PolicyRegister", "StartDate=01/Jan/2023", "EndDate=31/Dec/2024", "TempSaleChnlTable=1,3");

            Assert.That(dataSet.DataSetName, Is.EqualTo("REPolicyRegisterData"));
            Assert.That(TableNames(dataSet), Is.EqualTo(new[] { "REPolicyRegisterData", "TotalRowCount" }));
            Assert.That(Keys(dataSet.Tables[0]), Is.EqualTo(new[] { 1, 4, 6, 7, 9 }));
        }

        [Test]
        public void PendingPolicies()
        {
            // This uses the same report as PolicyRegister. ReportType=2 picks the pending
            // policies, and the table is looked up by name rather than by position.
            DataSet dataSet = Run("PolicyRegister", "ReportType=2", "TempAgencyTable=2,3");

            Assert.That(Keys(dataSet.Tables["REPolicyRegisterData"]), Is.EqualTo(new[] { 5, 8 }));
        }

        [Test]
        public void PremiumDepositRegister()
        {
            DataSet dataSet = Run("PremiumDepositRegister", "TempBranchTable=1,2", "TempAgencyTable=1,2", "OrderByClause=Premium DESC");

            Assert.That(dataSet.DataSetName, Is.EqualTo("REPremiumDepositRegisterDataSet"));
            Assert.That(TableNames(dataSet), Is.EqualTo(new[] { "REPremiumDepositRegisterData", "TotalRowCount" }));
            // The keys are not in ascending order here, so this expectation checks that the
            // OrderByClause value reaches the query's ordering.
            Assert.That(Keys(dataSet.Tables[0]), Is.EqualTo(new[] { 1, 3, 8, 2, 6, 10 }));
        }

        [Test]
        public void PremiumDue()
        {
            DataSet dataSet = Run("PremiumDue", "StartDate=01/Jan/2024", "EndDate=31/Dec/2024", "TempAgencyTable=1,2");

            Assert.That(dataSet.DataSetName, Is.EqualTo("REPremDueDataSet"));
            Assert.That(TableNames(dataSet), Is.EqualTo(new[] { "REPremDueData", "TotalRowCount" }));
            Assert.That(Keys(dataSet.Tables[0]), Is.EqualTo(new[] { 1, 2, 3, 6, 9, 10 }));
        }

        [Test]
        public void PremiumOutstanding()
        {
            DataSet dataSet = Run("PremiumOutstanding", "StartDate=01/Jan/2024", "EndDate=31/Dec/2024", "TempInsurerTable=1,3");

            Assert.That(dataSet.DataSetName, Is.EqualTo("REPremOutstandingDataSet"));
            Assert.That(TableNames(dataSet), Is.EqualTo(new[] { "REPremOutstandingData", "TotalRowCount", "PremiumSchedule" }));
            Assert.That(Keys(dataSet.Tables[0]), Is.EqualTo(new[] { 1, 3, 6, 9, 10 }));
            // Key 1 appears twice, so PremiumSchedule can hold more than one row per policy. This
            // is why it is a separate table from the report rows.
            Assert.That(Keys(dataSet.Tables[2]), Is.EqualTo(new[] { 1, 1, 3, 6, 9, 10 }));
        }

        #endregion

        #region The rules that the reports rest on

        /// <summary>
        /// The two reports give the same flags different parameter names, so each case passes its
        /// own pair.
        /// </summary>
        [TestCase("PremiumDue", "IncludeRecord", "IncludeLapsed")]
        [TestCase("PremiumOutstanding", "RecordOnlyPolicy", "LapsedPolicy")]
        public void StatusesDefaultToInForceAndTheFlagsAddRecordOnlyAndLapsed(string report, string recordFlag, string lapsedFlag)
        {
            // 9,7,6,5,4,3 leaves out the pending (1) and record-only (8) policies.
            Assert.That(Keys(Run(report, Start, End).Tables[0]), Is.EqualTo(new[] { 1, 2, 3, 6, 7, 9, 10 }));
            // An explicit status list replaces the default. Status 5 yields policy 1 and status 7
            // yields policy 6.
            Assert.That(Keys(Run(report, Start, End, "TempPolicyStatus=5,7").Tables[0]), Is.EqualTo(new[] { 1, 6 }));
            // With status 5 alone, the record flag adds policy 4 next to 1, and the lapsed flag
            // adds 3 and 10. Each flag therefore widens an explicit list rather than replacing it.
            Assert.That(Keys(Run(report, Start, End, "TempPolicyStatus=5", recordFlag + "=True").Tables[0]), Is.EqualTo(new[] { 1, 4 }));
            Assert.That(Keys(Run(report, Start, End, "TempPolicyStatus=5", lapsedFlag + "=True").Tables[0]), Is.EqualTo(new[] { 1, 3, 10 }));
        }

        [TestCase("AnnuityStatement", "IsIntimation", "Your annuity statement for the period follows.")]
        [TestCase("LapsePolicyStatement", "Intimation", "The policies below have lapsed for want of premium.")]
        [TestCase("PremiumDue", "Intimation", "Our records show the premiums below as due.")]
        [TestCase("PremiumOutstanding", "Intimation", "Our records show the premiums below as due.")]
        public void IntimationTakesTheParagraphsFromTheReportsRow(string report, string flag, string introduction)
        {
            // These objects are read back after the run, because ProcessReportData writes the
            // paragraphs into the ProcessParameters it is given.
            ProcessParameters intimation = Program.FilterPanel(Start, End, flag + "=True");
            // No intimation flag is set here, so the paragraphs supplied must come back unchanged.
            ProcessParameters none = Program.FilterPanel(Start, End, "ParagraphBefore=As given", "ParagraphAfter=As given");

            Program.Report(report, dataLib).ProcessReportData(intimation);
            Program.Report(report, dataLib).ProcessReportData(none);

            Assert.That(intimation.Item("ParagraphBefore").Value, Is.EqualTo(introduction));
            // Only the opening paragraph's wording is pinned. The closing one just has to be
            // filled in.
            Assert.That(intimation.Item("ParagraphAfter").Value, Is.Not.Empty);
            Assert.That(none.Item("ParagraphBefore").Value, Is.EqualTo("As given"));
            Assert.That(none.Item("ParagraphAfter").Value, Is.EqualTo("As given"));
        }

        [Test]
        public void AFilterClearedForTheNextReportNoLongerFilters()
        {
            // Agency 3 alone leaves policy 7.
            Assert.That(Keys(Run("PremiumDue", Start, End, "TempAgencyTable=3").Tables[0]), Is.EqualTo(new[] { 7 }));
            // Both runs share this test's dataLib, so getting all seven rows shows the agency list
            // from the first run is not carried into the second.
            Assert.That(Keys(Run("PremiumDue", Start, End).Tables[0]), Is.EqualTo(new[] { 1, 2, 3, 6, 7, 9, 10 }));

            // The commission procedure reads #TempSalesChannel by name, where the session has it.
            Assert.That(Keys(Run("CommissionPayableStmtMaster", "FromDate=01/Jan/2023", "ToDate=31/Dec/2024", "TempSalesChannel=3").Tables[0]), Is.EqualTo(new[] { 7 }));
            // The same check for the commission report: without a channel, the 2023–2024 range
            // gives six rows instead of one.
            Assert.That(Run("CommissionPayableStmtMaster", "FromDate=01/Jan/2023", "ToDate=31/Dec/2024").Tables[0].Rows.Count, Is.EqualTo(6));
        }

        [Test]
        public void DirectRatesComeOnlyWithCommissions()
        {
            // No commissions fall in 2030, so there is nothing to bound the rate period.
            DataSet dataSet = Run("CommissionPayableStmtMaster", "FromDate=01/Jan/2030", "ToDate=31/Dec/2030");

            // The rates table is left out entirely rather than returned empty, so code reading
            // Tables[1] has to check the table count first.
            Assert.That(TableNames(dataSet), Is.EqualTo(new[] { "CommPayaStmt" }));
            Assert.That(dataSet.Tables[0].Rows.Count, Is.EqualTo(0));
        }

        [TestCase("PolicyRegister")]
        [TestCase("PremiumDepositRegister")]
        public void PagingGivesOnePageAndCountsAllRows(string report)
        {
            // Page 2 of size 3 covers positions (2−1)×3+1 = 4 through 6. With the ten policies in
            // key order, that gives keys 4, 5 and 6.
            DataSet dataSet = Run(report, "PageSize=3", "PageNumber=2");

            Assert.That(Keys(dataSet.Tables[0]), Is.EqualTo(new[] { 4, 5, 6 }));
            // The count covers all ten matching rows, not the three on the page. It is found by
            // table name here.
            Assert.That(dataSet.Tables["TotalRowCount"].Rows[0]["TotalRowCount"], Is.EqualTo(10));
        }

        [TestCase("AnnuityStatement")]
        [TestCase("PolicyRegister")]
        [TestCase("PremiumDepositRegister")]
        [TestCase("PremiumDue")]
        [TestCase("PremiumOutstanding")]
        public void AMissingParameterOrABadDateNamesTheReport(string report)
        {
            // One report object serves both calls below. Neither call should succeed, so state
            // left behind by the first cannot mask the second.
            IProcessReportData reportData = Program.Report(report, dataLib);
            // The message must carry the report's own name in this form, so a failure can be
            // traced to the report that raised it.
            string where = "MI." + report + ".ProcessReportData()";

            // An empty parameter set lacks the inputs these reports require.
            Assert.That(() => reportData.ProcessReportData(new ProcessParameters()),
                Throws.TypeOf<Bralerio.AppServices.Exception.Exception>().With.Message.Contains(where));
            // Month 31 cannot be parsed, so date conversion fails inside the report rather than in
            // the caller.
            Assert.That(() => reportData.ProcessReportData(Program.FilterPanel("StartDate=31/31/2024", "EndDate=31/Dec/2024")),
                Throws.TypeOf<Bralerio.AppServices.Exception.Exception>().With.Message.Contains(where));
        }

        #endregion
    }
}
