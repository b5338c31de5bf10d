// Stand-in for SQL Server and the report database (SQL Server can't run here): runs the statements
// and stored procedures that the report library sends, computing each answer from the data file's
// tables, the session's temp tables and the arguments.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class Server
    {
        private const RegexOptions Syntax = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const int Pending = 1, Lapsed = 4;

        // The ID column that a session temp table, handed to a procedure by name, filters on.
        private static readonly Dictionary<string, string> FilterColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["#TempAgencyTable"] = "AgencyID", ["#TempSaleChnlBranchTable"] = "BranchID",
            ["#TempSalesChannelTable"] = "SalesChannelID", ["#TempSalesChannel"] = "SalesChannelID",
            ["#TempGrouTable"] = "GrouID", ["#TempCustomerTable"] = "CustomerID",
            ["#TempInsurerTable"] = "InsurerID", ["#TempInsurer"] = "InsurerID",
            ["#TempProductTable"] = "ProductID", ["#TempProduct"] = "ProductID",
            ["#TempPolicyNumber"] = "PoliKey", ["#TempPolicyStatusTable"] = "StatusID",
        };

        private static readonly string[] CommissionFilters = { "#TempSalesChannel", "#TempInsurer", "#TempProduct" };

        // The stored procedures: their parameters in order, and what they return.
        private static readonly Dictionary<string, (string[] Parameters, Func<Call, DataTable[]> Body)> Procedures =
            new Dictionary<string, (string[], Func<Call, DataTable[]>)>(StringComparer.OrdinalIgnoreCase)
        {
            ["spREAnnuityStatement"] = (Names("Agency,Branch,SalesChannel,Group,PolicyHolder,Insurer,PolicyNumber,StartDate,EndDate,CallFromDashBoard,PageNumber,PageSize"),
                call => call.Page(call.Policies("IssueDate"))),
            ["spREPolicyRegister"] = (Names("Agency,SaleChannelBranch,SaleChannel,Group,PolicyHolder,Insurer,Product,StartDate,EndDate,ReportType,PageNumber,PageSize,PolicyNumber,WhereClause,PolicyStatus"),
                call => call.Page(Where(call.Policies("IssueDate"), row => call.Int("ReportType") != 2 || (int)row["StatusID"] == Pending), call.Text("WhereClause"))),
            ["spREPremiumDepositRegister"] = (Names("Agency,Branch,SalesChannel,Group,PolicyHolder,Insurer,StartDate,EndDate,PolicyNumber,PageNumber,PageSize,OrderClause"),
                call => call.Page(call.Policies("IssueDate"), "", call.Text("OrderClause"))),
            ["spREPremiumDue"] = (Names("Agency,Branch,SalesChannel,Group,PolicyHolder,Insurer,PolicyNumber,StartDate,EndDate,Statuses,TransMaster,PageNumber,PageSize"),
                call => call.Page(call.InStatuses(call.Policies("FupDate")))),
            ["spREPremiumOutstanding"] = (Names("Agency,Branch,SalesChannel,Group,PolicyHolder,Insurer,PolicyNumber,StartDate,EndDate,Statuses,TransMaster,PageNumber,PageSize,InsureID,Type"),
                call => call.Page(call.InStatuses(call.Policies("FupDate")))),
            ["spREPremiumOutstandingPremSche"] = (Names("Agency,Branch,SalesChannel,Group,PolicyHolder,Insurer,StartDate,EndDate"),
                call =>
                {
                    HashSet<object> policies = new HashSet<object>(call.Policies(null).Rows.Cast<DataRow>().Select(row => row["PoliKey"]));
                    return new[] { call.Between(Where(call.Table("UXPoliPremSche"), row => policies.Contains(row["PoliKey"])), "DueDate", "StartDate", "EndDate") };
                }),
            ["spRELapsedPolicy"] = (Names("Group,PolicyHolder"),
                call => new[] { Where(call.Policies(null), row => (int)row["StatusID"] == Lapsed) }),
            ["spRECommissionPayableStatement"] = (Names("fromDate,toDate"),
                call => new[] { call.Between(call.Filtered(call.Table("Commission"), CommissionFilters.Where(call.Connection.TempTables.ContainsKey)), "CommDate", "fromDate", "toDate") }),
            ["spGetCommissionDirectRates"] = (Names("FromDate,ToDate"),
                call =>
                {
                    // A rate is in force from its EffectiveFrom until the product's next rate starts.
                    DateTime? from = call.Date("FromDate"), to = call.Date("ToDate");
                    DataTable rates = call.Table("CommDirectRates");
                    return new[] { Where(rates, rate => (to == null || (DateTime)rate["EffectiveFrom"] <= to)
                        && !rates.Rows.Cast<DataRow>().Any(next => Equals(next["ProductID"], rate["ProductID"])
                            && (DateTime)next["EffectiveFrom"] > (DateTime)rate["EffectiveFrom"] && (from == null || (DateTime)next["EffectiveFrom"] <= from))) };
                }),
        };

        internal static List<DataTable> Execute(StandInConnection connection, CommandType commandType, string commandText, DbParameterCollection parameters, out int rowsAffected)
        {
            string text = commandText.Trim();
            Match match;
            rowsAffected = -1;

            if (commandType == CommandType.StoredProcedure)
            {
                // Arguments bind by name.
                string name = ObjectName(connection, text);
                var procedure = Procedure(name);
                Dictionary<string, object> arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (DbParameter parameter in parameters)
                {
                    string argument = parameter.ParameterName.TrimStart('@');
                    if (!procedure.Parameters.Contains(argument, StringComparer.OrdinalIgnoreCase))
                    {
                        throw new StandInException("Procedure or function " + name + " has no parameter named " + parameter.ParameterName + ".");
                    }
                    arguments[argument] = parameter.Value;
                }
                return procedure.Body(new Call(connection, arguments)).ToList();
            }
            // Only this exact IF form is understood in this stub; SQL Server runs any IF
            // statement.
            if ((match = Regex.Match(text, @"^IF\s+OBJECT_ID\('tempdb\.\.(#\w+)'\)\s+IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+(#\w+)$", Syntax)).Success)
            {
                if (connection.TempTables.ContainsKey(match.Groups[1].Value))
                {
                    connection.TempTables.Remove(match.Groups[2].Value);
                }
                return new List<DataTable>();
            }
            // A CREATE TABLE matches here only with one column, and that column always holds text
            // whatever type is declared, unlike SQL Server, which allows many columns and keeps
            // the declared type.
            if ((match = Regex.Match(text, @"^CREATE\s+TABLE\s+(#\w+)\s*\(\s*(\w+)\s+\w+(?:\(\d+\))?\s*\)$", Syntax)).Success)
            {
                if (connection.TempTables.ContainsKey(match.Groups[1].Value))
                {
                    throw new StandInException("There is already an object named '" + match.Groups[1].Value + "' in the database.");
                }
                DataTable table = new DataTable(match.Groups[1].Value);
                table.Columns.Add(match.Groups[2].Value, typeof(string));
                connection.TempTables.Add(table.TableName, table);
                return new List<DataTable>();
            }
            // This stub takes one column and one value per INSERT; SQL Server also takes several
            // columns, several rows and INSERT ... SELECT.
            if ((match = Regex.Match(text, @"^INSERT\s+INTO\s+(#\w+)\s*\(\s*(\w+)\s*\)\s*VALUES\s*\((.+)\)$", Syntax)).Success)
            {
                DataTable table = TempTable(connection, match.Groups[1].Value);
                table.Rows.Add()[Column(table, match.Groups[2].Value)] = Convert.ToString(Value(match.Groups[3].Value.Trim(), parameters), CultureInfo.InvariantCulture);
                rowsAffected = 1;
                return new List<DataTable>();
            }
            // Only a plain column list, at most one INNER JOIN and equality conditions joined by
            // AND are understood here; SQL Server also takes *, expressions, other joins, OR,
            // ORDER BY and other comparisons.
            if ((match = Regex.Match(text, @"^SELECT\s+(?<columns>.+?)\s+FROM\s+(?<table>[\w.]+)(?:\s+(?!INNER\b|WHERE\b)(?<alias>\w+))?"
                + @"(?:\s+INNER\s+JOIN\s+(?<joined>[\w.]+)\s+(?<joinedAlias>\w+)\s+ON\s+(?<on>.+?))?(?:\s+WHERE\s+(?<where>.+))?$", Syntax)).Success)
            {
                return new List<DataTable> { Select(connection, match) };
            }
            // A procedure is found here only by its full three-part name with dbo as owner; SQL
            // Server also resolves one- and two-part names and other schemas.
            if ((match = Regex.Match(text, @"^(?:EXEC(?:UTE)?\s+)?(\w+\.\w+\.\w+)(?:\s+(.*))?$", Syntax)).Success)
            {
                // Arguments bind in the procedure's order.
                string name = ObjectName(connection, match.Groups[1].Value);
                var procedure = Procedure(name);
                // Each token is taken as a whole value, so arguments written as @name = value,
                // which SQL Server binds by name, fail here as an undeclared variable.
                List<string> tokens = Regex.Matches(match.Groups[2].Value, @"'(?:[^']|'')*'|[^,\s][^,]*").Select(token => token.Value.Trim()).ToList();
                if (tokens.Count > procedure.Parameters.Length)
                {
                    throw new StandInException("Procedure or function " + name + " has too many arguments specified.");
                }
                Dictionary<string, object> arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < tokens.Count; index++)
                {
                    arguments[procedure.Parameters[index]] = Value(tokens[index], parameters);
                }
                return procedure.Body(new Call(connection, arguments)).ToList();
            }
            // Every statement that no pattern above matches gets this error here, even valid
            // T-SQL.
            throw new StandInException("Incorrect syntax near '" + text.Split(' ')[0] + "'.");
        }

        private static (string[] Parameters, Func<Call, DataTable[]> Body) Procedure(string name)
        {
            if (!Procedures.TryGetValue(name, out var procedure))
            {
                throw new StandInException("Could not find stored procedure '" + name + "'.");
            }
            return procedure;
        }

        // SELECT columns FROM table [alias] [INNER JOIN table alias ON a = b AND ...] [WHERE a = b AND ...]
        private static DataTable Select(StandInConnection connection, Match match)
        {
            Dictionary<string, DataTable> sources = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
            string alias = match.Groups["alias"].Success ? match.Groups["alias"].Value : match.Groups["table"].Value.Split('.').Last();
            sources[alias] = Table(connection, match.Groups["table"].Value);

            IEnumerable<Dictionary<string, DataRow>> rows = sources[alias].Rows.Cast<DataRow>()
                .Select(row => new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase) { [alias] = row });
            if (match.Groups["joined"].Success)
            {
                string joinedAlias = match.Groups["joinedAlias"].Value;
                sources[joinedAlias] = Table(connection, match.Groups["joined"].Value);
                rows = rows.SelectMany(left => sources[joinedAlias].Rows.Cast<DataRow>()
                    .Select(right => new Dictionary<string, DataRow>(left, StringComparer.OrdinalIgnoreCase) { [joinedAlias] = right }))
                    .Where(row => Holds(sources, row, match.Groups["on"].Value));
            }
            if (match.Groups["where"].Success)
            {
                rows = rows.Where(row => Holds(sources, row, match.Groups["where"].Value));
            }

            DataTable result = new DataTable();
            List<(string Alias, string Column)> columns = match.Groups["columns"].Value.Split(',').Select(column => Resolve(sources, column.Trim())).ToList();
            foreach ((string Alias, string Column) column in columns)
            {
                // Two selected columns with the same name make Columns.Add throw here, while SQL
                // Server returns both.
                result.Columns.Add(column.Column, sources[column.Alias].Columns[column.Column].DataType);
            }
            foreach (Dictionary<string, DataRow> row in rows)
            {
                result.Rows.Add(columns.Select(column => row[column.Alias][column.Column]).ToArray());
            }
            return result;
        }

        // Conditions of the form a = b joined by AND; each side a column, a number or a quoted string.
        private static bool Holds(Dictionary<string, DataTable> sources, Dictionary<string, DataRow> row, string conditions)
        {
            foreach (string condition in Regex.Split(conditions.Trim(), @"\s+AND\s+", Syntax))
            {
                string[] sides = condition.Split('=');
                if (sides.Length != 2)
                {
                    throw new StandInException("Incorrect syntax near '" + condition + "'.");
                }
                // Both sides are compared as invariant text ignoring case, so an int column equal
                // to 1 does not match '01' here, while SQL Server converts the text to a number
                // first.
                if (!string.Equals(Operand(sources, row, sides[0].Trim()), Operand(sources, row, sides[1].Trim()), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        private static string Operand(Dictionary<string, DataTable> sources, Dictionary<string, DataRow> row, string operand)
        {
            if (operand.StartsWith("'") || char.IsDigit(operand[0]))
            {
                return Convert.ToString(Literal(operand), CultureInfo.InvariantCulture);
            }
            (string alias, string column) = Resolve(sources, operand);
            return Convert.ToString(row[alias][column], CultureInfo.InvariantCulture);
        }

        private static (string Alias, string Column) Resolve(Dictionary<string, DataTable> sources, string reference)
        {
            string[] parts = reference.Split('.');
            foreach (KeyValuePair<string, DataTable> source in sources)
            {
                if ((parts.Length == 1 || string.Equals(parts[0], source.Key, StringComparison.OrdinalIgnoreCase)) && source.Value.Columns.Contains(parts.Last()))
                {
                    return (source.Key, source.Value.Columns[parts.Last()].ColumnName);
                }
            }
            throw new StandInException("Invalid column name '" + reference + "'.");
        }

        // An argument: @name from the command's parameters, a quoted string, or a bare literal.
        private static object Value(string token, DbParameterCollection parameters)
        {
            if (token.StartsWith("@"))
            {
                if (!parameters.Contains(token))
                {
                    throw new StandInException("Must declare the scalar variable \"" + token + "\".");
                }
                return parameters[token].Value;
            }
            return Literal(token);
        }

        private static object Literal(string token)
        {
            // Unquoted literals stay strings here, while SQL Server gives a number literal a
            // numeric type.
            return token.StartsWith("'") ? token.Substring(1, token.Length - 2).Replace("''", "'") : token;
        }

        // Database.Owner.Object, in the database that the connection names.
        private static string ObjectName(StandInConnection connection, string qualifiedName)
        {
            string[] parts = qualifiedName.Split('.');
            if (parts.Length != 3)
            {
                throw new StandInException("Could not find object '" + qualifiedName + "'.");
            }
            if (!string.Equals(parts[0], connection.Database, StringComparison.OrdinalIgnoreCase))
            {
                throw new StandInException("Database '" + parts[0] + "' does not exist.");
            }
            if (!string.Equals(parts[1], "dbo", StringComparison.OrdinalIgnoreCase))
            {
                throw new StandInException("Invalid object name '" + qualifiedName + "'.");
            }
            return parts[2];
        }

        private static DataTable Table(StandInConnection connection, string qualifiedName)
        {
            DataTable table = connection.Data.Tables[ObjectName(connection, qualifiedName)];
            if (table == null)
            {
                throw new StandInException("Invalid object name '" + qualifiedName + "'.");
            }
            return table;
        }

        private static DataTable TempTable(StandInConnection connection, string name)
        {
            if (!connection.TempTables.TryGetValue(name, out DataTable table))
            {
                throw new StandInException("Invalid object name '" + name + "'.");
            }
            return table;
        }

        private static string Column(DataTable table, string name)
        {
            if (!table.Columns.Contains(name))
            {
                throw new StandInException("Invalid column name '" + name + "'.");
            }
            return name;
        }

        private static string[] Names(string names) => names.Split(',');

        private static DataTable Where(DataTable table, Func<DataRow, bool> keep)
        {
            DataTable result = table.Clone();
            foreach (DataRow row in table.Rows.Cast<DataRow>().Where(keep))
            {
                result.ImportRow(row);
            }
            return result;
        }

        // One call of a procedure: its connection and its arguments by name.
        private sealed class Call
        {
            internal readonly StandInConnection Connection;
            private readonly Dictionary<string, object> arguments;

            internal Call(StandInConnection connection, Dictionary<string, object> arguments)
            {
                this.Connection = connection;
                this.arguments = arguments;
            }

            internal string Text(string name) => arguments.TryGetValue(name, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
            internal int Int(string name) => Convert.ToInt32(Text(name), CultureInfo.InvariantCulture);

            // Dates arrive as text, read day first as a server set to DATEFORMAT dmy does; empty bounds nothing.
            internal DateTime? Date(string name)
            {
                string text = Text(name);
                if (text == "")
                {
                    return null;
                }
                if (!DateTime.TryParseExact(text, new[] { "d/MMM/yyyy", "d/M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                {
                    throw new StandInException("Conversion failed when converting date and/or time from character string.");
                }
                return date;
            }

            internal DataTable Table(string name) => Server.Table(Connection, Connection.Database + ".dbo." + name);

            // The policies whose IDs are in the temp tables handed in, issued or due between the dates.
            internal DataTable Policies(string dateColumn)
            {
                DataTable policies = Filtered(Table("vwPolicyDetails"), arguments.Values.OfType<string>().Where(value => value.StartsWith("#")));
                return dateColumn == null ? policies : Between(policies, dateColumn, "StartDate", "EndDate");
            }

            internal DataTable Filtered(DataTable table, IEnumerable<string> tempTables)
            {
                foreach (string tempTable in tempTables)
                {
                    if (!FilterColumns.TryGetValue(tempTable, out string column))
                    {
                        throw new StandInException("The stand-in has no filter for " + tempTable + ".");
                    }
                    HashSet<string> ids = new HashSet<string>(TempTable(Connection, tempTable).Rows.Cast<DataRow>().Select(row => Convert.ToString(row[0])));
                    table = Where(table, row => ids.Contains(Convert.ToString(row[column], CultureInfo.InvariantCulture)));
                }
                return table;
            }

            internal DataTable Between(DataTable table, string dateColumn, string fromName, string toName)
            {
                DateTime? from = Date(fromName), to = Date(toName);
                return Where(table, row => (from == null || (DateTime)row[dateColumn] >= from) && (to == null || (DateTime)row[dateColumn] <= to));
            }

            // The status list, such as 9,7,6,5,4,3,8.
            internal DataTable InStatuses(DataTable table)
            {
                HashSet<string> statuses = new HashSet<string>(Text("Statuses").Split(',').Select(status => status.Trim()));
                return Where(table, row => statuses.Contains(Convert.ToString(row["StatusID"], CultureInfo.InvariantCulture)));
            }

            // A where clause and an order, when not empty; then one page (from 1; size 0 for all) and TotalRowCount.
            internal DataTable[] Page(DataTable table, string whereClause = "", string orderClause = "")
            {
                DataTable rows = new DataView(table, whereClause, orderClause, DataViewRowState.CurrentRows).ToTable();
                int pageSize = Int("PageSize"), pageNumber = Int("PageNumber");
                DataTable page = rows.Clone();
                foreach (DataRow row in rows.Rows.Cast<DataRow>().Skip(pageSize > 0 ? (pageNumber - 1) * pageSize : 0).Take(pageSize > 0 ? pageSize : int.MaxValue))
                {
                    page.ImportRow(row);
                }
                DataTable total = new DataTable("TotalRowCount");
                total.Columns.Add("TotalRowCount", typeof(int));
                total.Rows.Add(rows.Rows.Count);
                return new[] { page, total };
            }
        }
    }
}
