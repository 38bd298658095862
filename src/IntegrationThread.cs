/*
 * Runs as a Windows service that copies employee records from the source database into the
 * IMS_FACULTY table of the middleware database once an hour. OnStart starts
 * ProcessTransferToPowerCampusFacultyData on a task. Each pass queries employees modified on or
 * after the date from GetDate, then inserts or updates one target row per employee. The pass holds
 * _lockObject, and the hour's wait runs outside it. A failure on one row is logged and skipped,
 * while any other failure is logged and ends the loop.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Linq;
using System.Threading.Tasks;
using AcademicIntegrationService.Utilities;
using Dapper;
using DALTATOArchitectureBase.ExtensionMethods;
using DALTATO.Utilities;

namespace AcademicIntegrationService
{
    public partial class IntegrationThread : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and used once there to start the transfer loop.
        /// </summary>
        private TaskFactory _taskFactory;
        /// <summary>
        /// StartNew on an async delegate returns a task of a task, and this field stores the outer
        /// one. That outer task completes when the first pass ends and the method reaches its first
        /// await. From then on the loop runs in the inner task, which this field does not hold.
        /// </summary>
        private Task _processTransferData;
        /// <summary>
        /// Held for a whole pass, so two passes of this instance cannot overlap.
        /// </summary>
        private readonly object _lockObject = new object();
        public IntegrationThread()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The first pass starts at once on a thread-pool thread, so OnStart returns to the service
        /// controller without waiting for it.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _taskFactory = new TaskFactory();
            _processTransferData = _taskFactory.StartNew(ProcessTransferToPowerCampusFacultyData);
        }

        /// <summary>
        /// Passes the stored task to DisposeTask, which swallows any exception from disposing it,
        /// so OnStop itself does not throw because of it.
        /// </summary>
        protected override void OnStop()
        {
            DisposeTask(ref _processTransferData);
        }

        /// <summary>
        /// Disposes the task when it is not null and ignores every exception, including the
        /// InvalidOperationException that Task.Dispose raises for a task that has not completed.
        /// </summary>
        private void DisposeTask(ref Task task)
        {
            try
            {
                if (task != null) task.Dispose();
            }
            catch (Exception ) { }
        }
        
       /// <summary>
       /// Gives the start of the modified-since window: the StartTransferDate setting when it
       /// parses, otherwise the current moment minus one day. It is read again on each access, so
       /// with no valid setting the window moves forward with each hourly pass. The caller keeps
       /// only the date part, so a pass at any hour today reads rows modified since the start of
       /// yesterday.
       /// </summary>
       public DateTime GetDate
        {
            get
            {
                DateTime dt;
                // TryParse uses the current culture, so the setting must match the machine's date
                // format. A missing setting is null and also takes the fallback.
                if (!DateTime.TryParse(Program.StartTransferDate, out dt)) { dt = DateTime.Now.AddDays(-1); }
                return dt;
            }
        }
        
        /// <summary>
        /// Runs one pass every hour without end: load the changed employees from the source, then
        /// upsert each one into the middleware table. The method is async only for the wait between
        /// passes; every database call in it is synchronous.
        /// </summary>
        private async Task ProcessTransferToPowerCampusFacultyData()
        {
            while (true)
            {
                // The await stays outside this block because C# does not allow await inside a lock
                // body, so the lock is released before the hour's wait begins.
                lock (_lockObject)
                {
                    try
                    {
                        using (IDbConnection conn = new SqlConnection(Program.SourceConn))
                        {
                            // Dapper fills Faculty by column name, ignoring case, so Program, City
                            // and Nationality land in PROGRAM, CITY and NATIONALITY, and Name
                            // feeds the computed name parts. In the SQL, Sex 1 gives M and any
                            // other value F. MaritalCode 1 gives SNGL, 2 to 4 give MARR, and
                            // anything else, NULL included, gives DIVR. A fixed ResignationDate
                            // value marks a current employee, with RETIRED N and no RETIRED_DATE.
                            // GetDate.Date drops the time, so the filter starts at midnight.
                            var Faculties = conn.Query<Faculty>(@"SELECT 
Emps.EmployeeCode AS [PP_ID],
Emps.Name,
CASE WHEN Emps.Sex =1 THEN 'M' ELSE 'F' END AS [GENDER],
MapPos.Name AS [Type],
MapProgram.Name AS [Program],
MapCollege.Name AS [College],
MapDepartment.Name AS [Department],
0 AS [EXPECTED_CRD_HRS],
0 AS [EXPECTED_CONTACT_HRS],
CASE WHEN MaritalCode IN (1) THEN 'SNGL' WHEN MaritalCode IN (2,3,4) THEN 'MARR' ELSE 'DIVR' END AS [MARITAL_STATUS],
Telephone AS [PHONE_NB],
Mobile AS [MOBILE_NB],
EMail AS [EMAIL_ADDRESS],
MapNat.Name AS [COUNTRY],
MapCity.Name AS [City],
'' AS [ADDRESS_LINE1],
'' AS [ADDRESS_LINE2],
'' AS [ADDRESS_LINE3],
EngFullAddress AS [ADDRESS_LINE4],
CASE WHEN ResignationDate='2112-12-12' THEN 'N' ELSE 'Y' END AS [RETIRED],
CASE WHEN ResignationDate='2112-12-12' THEN NULL ELSE ResignationDate END AS [RETIRED_DATE],
MapNat.Name AS [Nationality],
'N' AS [REC_POSTED],
NULL AS [REC_POSTED_DATE],
'Y' AS [REC_INSERTED],
GETDATE() AS [REC_INSERTED_DATE],
'N' AS [REC_UPDATED],
NULL AS [REC_UPDATED_DATE],
NULL AS [REC_WARNINGS],
IdNumber AS [NATIONAL_ID],
MapCont.Name AS FULLPART
FROM Employees Emps 
LEFT OUTER JOIN Positions Pos ON Emps.PositionCode=Pos.PositionCode
LEFT OUTER JOIN MappingResources MapPos ON Pos.MappingCode=MapPos.MappingResourceCode
LEFT OUTER JOIN Sections SecProgram ON Emps.SectionCode=SecProgram.SectionCode
LEFT OUTER JOIN MappingResources MapProgram ON SecProgram.ProgramMappingCode=MapProgram.MappingResourceCode
LEFT OUTER JOIN Sections SecCollege ON Emps.SectionCode=SecCollege.SectionCode
LEFT OUTER JOIN MappingResources MapCollege ON SecCollege.CollegeMappingCode=MapCollege.MappingResourceCode
LEFT OUTER JOIN Sections SecDepartment ON Emps.SectionCode=SecDepartment.SectionCode
LEFT OUTER JOIN MappingResources MapDepartment ON SecDepartment.DepartmentMappingCode=MapDepartment.MappingResourceCode
LEFT OUTER JOIN Nationality Nat ON Emps.NationalityCode=Nat.NationalityCode
LEFT OUTER JOIN MappingResources MapNat ON Nat.MappingCode=MapNat.MappingResourceCode
LEFT OUTER JOIN Cities City ON Emps.CityCode=City.CityCode
LEFT OUTER JOIN MappingResources MapCity ON City.MappingCode=MapCity.MappingResourceCode
LEFT OUTER JOIN [Contract] Cont ON Emps.ContractCode=Cont.ContractCode
LEFT OUTER JOIN MappingResources MapCont ON Cont.MappingCode=MapCont.MappingResourceCode
WHERE Emps.MDT>=@mdt", new { mdt = GetDate.Date })
                                .ToList();

                            // The middleware connection is created only when the query returned
                            // rows; an empty result goes straight to the wait.
                            if (Faculties?.Any() == true)
                            {
                                // One connection serves every row of the pass. Dapper opens it for
                                // each Execute while it is closed and closes it again afterward.
                                using (IDbConnection Middleconn = new SqlConnection(Program.MiddleWareConn))
                                {
                                    foreach (var item in Faculties)
                                    {
                                        // Each row has its own try, so a failed insert or update
                                        // is logged and the loop moves on to the next employee.
                                        // REC_POSTED, REC_INSERTED and REC_INSERTED_DATE are
                                        // written only by the insert branch, and an update keeps
                                        // their stored values. A null or empty email is sent as
                                        // one space. Because the change check compares against
                                        // that same space, such a row is not updated again on
                                        // later passes.
                                        try
                                        {
                                            // New PP_ID values are inserted. Existing ones are
                                            // updated only when a compared column differs, NULL
                                            // against a value included, and the
                                            // update sets REC_UPDATED to 'Y' with the current
                                            // time. An unchanged row leaves the table untouched
                                            // and affects zero rows.
                                            var affectedRows = Middleconn.Execute(@"IF NOT EXISTS(SELECT * FROM [dbo].[IMS_FACULTY] WHERE [PP_ID] = @PP_ID)
                                            INSERT INTO [dbo].[IMS_FACULTY]([PP_ID], [FIRST_NAME], [MIDDLE_NAME], [LAST_NAME], [Type], [PROGRAM], [COLLEGE], [DEPARTMENT], [EXPECTED_CRD_HRS], [EXPECTED_CONTACT_HRS], [GENDER], [MARITAL_STATUS], [PHONE_NB], [MOBILE_NB], [EMAIL_ADDRESS], [COUNTRY], [CITY], [ADDRESS_LINE1], [ADDRESS_LINE2], [ADDRESS_LINE3], [ADDRESS_LINE4], [RETIRED], [RETIRED_DATE], [NATIONALITY], [REC_POSTED], [REC_POSTED_DATE], [REC_INSERTED], [REC_INSERTED_DATE], [REC_UPDATED], [REC_UPDATED_DATE], [REC_WARNINGS], [NATIONAL_ID], [FULLPART])
                                            VALUES
                                            (@PP_ID, @FIRST_NAME, @MIDDLE_NAME, @LAST_NAME, @Type, @PROGRAM, @COLLEGE, @DEPARTMENT, @EXPECTED_CRD_HRS, @EXPECTED_CONTACT_HRS, @GENDER, @MARITAL_STATUS, @PHONE_NB, @MOBILE_NB, @EMAIL_ADDRESS, @COUNTRY, @CITY, @ADDRESS_LINE1, @ADDRESS_LINE2, @ADDRESS_LINE3, @ADDRESS_LINE4, @RETIRED, @RETIRED_DATE, @NATIONALITY, @REC_POSTED, @REC_POSTED_DATE, @REC_INSERTED, @REC_INSERTED_DATE, @REC_UPDATED, @REC_UPDATED_DATE, @REC_WARNINGS, @NATIONAL_ID, @FULLPART)
                                            ELSE IF EXISTS(SELECT * FROM [dbo].[IMS_FACULTY] WHERE [PP_ID] = @PP_ID AND EXISTS(SELECT [FIRST_NAME], [MIDDLE_NAME], [LAST_NAME], [Type], [PROGRAM], [COLLEGE], [DEPARTMENT], [EXPECTED_CRD_HRS], [EXPECTED_CONTACT_HRS], [GENDER], [MARITAL_STATUS], [PHONE_NB], [MOBILE_NB], [EMAIL_ADDRESS], [COUNTRY], [CITY], [ADDRESS_LINE1], [ADDRESS_LINE2], [ADDRESS_LINE3], [ADDRESS_LINE4], [RETIRED], [RETIRED_DATE], [NATIONALITY], [NATIONAL_ID], [FULLPART] EXCEPT SELECT @FIRST_NAME, @MIDDLE_NAME, @LAST_NAME, @Type, @PROGRAM, @COLLEGE, @DEPARTMENT, @EXPECTED_CRD_HRS, @EXPECTED_CONTACT_HRS, @GENDER, @MARITAL_STATUS, @PHONE_NB, @MOBILE_NB, @EMAIL_ADDRESS, @COUNTRY, @CITY, @ADDRESS_LINE1, @ADDRESS_LINE2, @ADDRESS_LINE3, @ADDRESS_LINE4, @RETIRED, @RETIRED_DATE, @NATIONALITY, @NATIONAL_ID, @FULLPART))
                                            UPDATE [dbo].[IMS_FACULTY] SET [FIRST_NAME] = @FIRST_NAME, [MIDDLE_NAME] = @MIDDLE_NAME, [LAST_NAME] = @LAST_NAME, [Type] = @Type, [PROGRAM] = @PROGRAM, [COLLEGE] = @COLLEGE, [DEPARTMENT] = @DEPARTMENT, [EXPECTED_CRD_HRS] = @EXPECTED_CRD_HRS, [EXPECTED_CONTACT_HRS] = @EXPECTED_CONTACT_HRS, [GENDER] = @GENDER, [MARITAL_STATUS] = @MARITAL_STATUS, [PHONE_NB] = @PHONE_NB, [MOBILE_NB] = @MOBILE_NB, [EMAIL_ADDRESS] = @EMAIL_ADDRESS, [COUNTRY] = @COUNTRY, [CITY] = @CITY, [ADDRESS_LINE1] = @ADDRESS_LINE1, [ADDRESS_LINE2] = @ADDRESS_LINE2, [ADDRESS_LINE3] = @ADDRESS_LINE3, [ADDRESS_LINE4] = @ADDRESS_LINE4, [RETIRED] = @RETIRED, [RETIRED_DATE] = @RETIRED_DATE, [NATIONALITY] = @NATIONALITY,  [REC_UPDATED] = 'Y', [REC_UPDATED_DATE] = GETDATE(), [NATIONAL_ID] = @NATIONAL_ID, [FULLPART] = @FULLPART WHERE [PP_ID] = @PP_ID",
                                                new
                                                {
                                                    PP_ID = item.PP_ID,
                                                    FIRST_NAME = item.FIRST_NAME,
                                                    MIDDLE_NAME = item.MIDDLE_NAME,
                                                    LAST_NAME = item.LAST_NAME,
                                                    Type = item.Type,
                                                    PROGRAM = item.PROGRAM,
                                                    COLLEGE = item.COLLEGE,
                                                    DEPARTMENT = item.DEPARTMENT,
                                                    EXPECTED_CRD_HRS = item.EXPECTED_CRD_HRS,
                                                    EXPECTED_CONTACT_HRS = item.EXPECTED_CONTACT_HRS,
                                                    GENDER = item.GENDER,
                                                    MARITAL_STATUS = item.MARITAL_STATUS,
                                                    PHONE_NB = item.PHONE_NB,
                                                    MOBILE_NB = item.MOBILE_NB,
                                                    EMAIL_ADDRESS = string.IsNullOrEmpty(item.EMAIL_ADDRESS) ? " " : item.EMAIL_ADDRESS,
                                                    COUNTRY = item.COUNTRY,
                                                    CITY = item.CITY,
                                                    ADDRESS_LINE1 = item.ADDRESS_LINE1,
                                                    ADDRESS_LINE2 = item.ADDRESS_LINE2,
                                                    ADDRESS_LINE3 = item.ADDRESS_LINE3,
                                                    ADDRESS_LINE4 = item.ADDRESS_LINE4,
                                                    RETIRED = item.RETIRED,
                                                    RETIRED_DATE = item.RETIRED_DATE,
                                                    NATIONALITY = item.NATIONALITY,
                                                    REC_POSTED = item.REC_POSTED,
                                                    REC_POSTED_DATE = item.REC_POSTED_DATE,
                                                    REC_INSERTED = item.REC_INSERTED,
                                                    REC_INSERTED_DATE = item.REC_INSERTED_DATE,
                                                    REC_UPDATED = item.REC_UPDATED,
                                                    REC_UPDATED_DATE = item.REC_UPDATED_DATE,
                                                    REC_WARNINGS = item.REC_WARNINGS,
                                                    NATIONAL_ID = item.NATIONAL_ID,
                                                    FULLPART = item.FULLPART
                                                });
                                        }
                                        catch (Exception e)
                                        {
                                            var eMsg = e.GetAllMessages();
                                            // Logged under the "error" name, the same one the
                                            // outer catch uses.
                                            FileStreamWriter.WriteLineToStreamWriter(eMsg, "error");
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure outside the per-row loop, such as a source query error, is
                        // logged and rethrown. That ends the loop, and no further hourly passes
                        // run; the rethrow faults only the loop's task, and the process stays up.
                        var eMsg = ex.GetAllMessages();
                        FileStreamWriter.WriteLineToStreamWriter(eMsg, "error");
                        throw;
                    }
                }
                // The hour is counted from the end of a pass, so passes start one hour plus the
                // length of the previous pass apart.
                await Task.Delay(new TimeSpan(1, 0, 0));
            }
        }

        /// <summary>
        /// Releases the designer's container when disposing, then lets ServiceBase release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
