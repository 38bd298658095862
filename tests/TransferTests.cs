/*
 * Runs the integration service against the source and middleware databases that Program names. The
 * first test seeds employees and lookups, runs two passes and checks the IMS_FACULTY rows and
 * error log. The second breaks the source query and checks that the fault is logged and carried by
 * the returned task.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Xunit;

namespace AcademicIntegrationService.Tests
{
    public class TransferTests
    {
        class Service : IntegrationThread
        {
            // One pass as the service host runs it: OnStart, wait for the pass's rows, OnStop.
            public void Pass(Func<bool> done)
            {
                OnStart(null);
                // Polls at most 150 × 200 ms, about 30 seconds; OnStop runs even when done never
                // turns true, so a stalled pass fails at the assertions instead of hanging.
                for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(200);
                OnStop();
            }
        }

        /// <summary>
        /// Values are positional in Employees column order; E1 reads '06' back as PHONE_NB and E2's
        /// PHONE_NB turns null once Telephone is cleared, which ties that literal to Telephone.
        /// </summary>
        const string InsertEmployee = "INSERT INTO Employees VALUES (@Code, @Name, @Sex, 1, 1, @Marital, '06', @Mobile, @Mail, 1, 1, 'Street', @Resigned, 'ID', 1, @Modified)";

        [Fact]
        public void PassInsertsNewRowsUpdatesChangedOnesAndLogsFailedRows()
        {
            // Deleting the log first means the File.Exists wait and the final check see only this
            // run's entries.
            var errorLog = Path.Combine(Program.LogFilePath, "error.log");
            if (File.Exists(errorLog)) File.Delete(errorLog);
            using (var erp = new SqlConnection(Program.SourceConn))
            using (var middleWare = new SqlConnection(Program.MiddleWareConn))
            {
                // Select numbers the names 1 to 7 in list order, and the lookup rows on the next
                // line point at those codes, giving E1 its Type, PROGRAM, COLLEGE, DEPARTMENT,
                // COUNTRY, CITY, NATIONALITY and FULLPART names.
                erp.Execute("INSERT INTO MappingResources VALUES (@Code, @Name)", new[] { "Lecturer", "BSc", "Engineering", "Computing", "Jordan", "Amman", "Full Time" }.Select((name, i) => new { Code = i + 1, Name = name }));
                erp.Execute("INSERT INTO Positions VALUES (1, 1); INSERT INTO Sections VALUES (1, 2, 3, 4); INSERT INTO Nationality VALUES (1, 5); INSERT INTO Cities VALUES (1, 6); INSERT INTO [Contract] VALUES (1, 7)");
                // E1 checks splitting and mapping (Sex 2 is F, Marital 3 is MARR, empty Mail
                // becomes a space); the null-code row must fail and be logged; E2 resigned in the
                // past; E3, modified two days back, must not appear.
                erp.Execute(InsertEmployee, new[]
                {
                    new { Code = "E1", Name = "Sara Khalid Nasser Omar", Sex = 2, Marital = 3, Mobile = "079", Mail = "", Resigned = "2112-12-12", Modified = DateTime.Now },
                    new { Code = (string)null, Name = "No Code", Sex = 1, Marital = 1, Mobile = "079", Mail = "n@x.org", Resigned = "2112-12-12", Modified = DateTime.Now },
                    new { Code = "E2", Name = "Ali  Hasan Saleh Ahmad", Sex = 1, Marital = 1, Mobile = "079", Mail = "a@x.org", Resigned = "2024-01-05", Modified = DateTime.Now },
                    new { Code = "E3", Name = "Old Row", Sex = 1, Marital = 1, Mobile = "079", Mail = "o@x.org", Resigned = "2112-12-12", Modified = DateTime.Now.AddDays(-2) },
                });
                Func<Dictionary<string, IDictionary<string, object>>> faculty = () =>
                    middleWare.Query("SELECT * FROM [dbo].[IMS_FACULTY]").Cast<IDictionary<string, object>>().ToDictionary(row => (string)row["PP_ID"]);

                new Service().Pass(() => faculty().Count == 2 && File.Exists(errorLog));
                // Changing E2 makes the second pass update its row, marked by REC_UPDATED Y, while
                // E1 keeps N.
                erp.Execute("UPDATE Employees SET Telephone = NULL WHERE EmployeeCode = 'E2'");
                new Service().Pass(() => (string)faculty()["E2"]["REC_UPDATED"] == "Y");

                var rows = faculty();
                Assert.Equal(new[] { "E1", "E2" }, rows.Keys.OrderBy(k => k));
                var columns = new[] { "FIRST_NAME", "MIDDLE_NAME", "LAST_NAME", "GENDER", "MARITAL_STATUS", "RETIRED", "RETIRED_DATE", "Type", "PROGRAM", "COLLEGE", "DEPARTMENT", "COUNTRY", "CITY", "NATIONALITY", "FULLPART", "EMAIL_ADDRESS", "PHONE_NB", "REC_UPDATED" };
                Assert.Equal(new object[] { "Sara", "Khalid", "Omar", "F", "MARR", "N", null, "Lecturer", "BSc", "Engineering", "Computing", "Jordan", "Amman", "Jordan", "Full Time", " ", "06", "N" }, columns.Select(c => rows["E1"][c]));
                Assert.Equal(new object[] { "Ali", "Hasan", "Ahmad", "M", "SNGL", "Y", new DateTime(2024, 1, 5), null, "Y" }, new[] { 0, 1, 2, 3, 4, 5, 6, 16, 17 }.Select(i => rows["E2"][columns[i]]));
                Assert.Contains("NOT NULL constraint failed: IMS_FACULTY.PP_ID", File.ReadAllText(errorLog));
            }
        }

        [Fact]
        public void SourceQueryFailureIsLoggedAndFaultsOnlyTheLoopsTask()
        {
            Task loop;
            using (var erp = new SqlConnection(Program.SourceConn))
            {
                erp.Execute("ALTER TABLE Employees RENAME TO Staff"); // SQLite's syntax: the stand-in runs it
                try
                {
                    // The private loop method is reached by reflection and returns the Task under
                    // test; the finally block restores the table name even if the call throws.
                    loop = (Task)typeof(IntegrationThread).GetMethod("ProcessTransferToPowerCampusFacultyData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new IntegrationThread(), null);
                }
                finally
                {
                    erp.Execute("ALTER TABLE Staff RENAME TO Employees");
                }
            }
            // Task.Exception is an AggregateException, so its InnerException is the SqlException
            // from the failed source query.
            Assert.Contains("no such table: Employees", Assert.IsType<SqlException>(loop.Exception.InnerException).Message);
            Assert.Contains("no such table: Employees", File.ReadAllText(Path.Combine(Program.LogFilePath, "error.log")));
        }
    }
}
