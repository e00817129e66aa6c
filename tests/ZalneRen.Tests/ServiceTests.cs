/*
 * These end-to-end tests run the service either in-process as Service1 or under mono-service. They
 * drive it by inserting rows into EXCEL_FILE_LOG, then check the row, the export folder, the day's
 * log file and the mail log. Each test instance records the log's length first, so NewLog returns
 * only text written during that test. Scalar opens a fresh connection per call, and WaitFor polls
 * until a condition holds. Tests that change shared account rows put them back in finally.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Npgsql;
using Xunit;

// The tests share one table, one log and one mail account.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalneRen.Tests
{
    // Runs against the PostgreSQL and SMTP server that .ci/setup starts.
    public class ServiceTests
    {
        static readonly string ExportFolder = ConfigurationManager.AppSettings["ExcelFilePath"];
        static readonly string TracingFolder = ConfigurationManager.AppSettings["TracingFolder"];
        /// <summary>
        /// The name is "Log" plus the day, month and four-digit year with no separators, fixed when
        /// the type is first used.
        /// </summary>
        static readonly string LogFile = Path.Combine(TracingFolder, "Log" + DateTime.Now.ToString("ddMMyyyy") + ".txt");
        /// <summary>
        /// xUnit constructs a new instance for every test, so this is the log's length just before
        /// each test. It is 0 if the file does not exist yet.
        /// </summary>
        readonly long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        string NewLog()
        {
            // FileShare.ReadWrite lets the test read the log while the service still holds it open
            // for writing.
            using (FileStream stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = logStart;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        static object Scalar(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                // The parameters have no names, so Npgsql binds them by position to $1, $2 and so
                // on, in the order they are added.
                foreach (object value in values)
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// A null fileName is sent as DBNull so that the column gets SQL NULL. RETURNING UID hands
        /// back the new row's key.
        /// </summary>
        static int Insert(string query, string fileName) =>
            (int)Scalar("INSERT INTO EXCEL_FILE_LOG (USERID, ExceL_Query, FileName) VALUES (1, $1, $2) RETURNING UID", query, fileName ?? (object)DBNull.Value);

        static object Row(int uid, string column) => Scalar("SELECT " + column + " FROM EXCEL_FILE_LOG WHERE UID = $1", uid);

        static void WaitFor(Func<bool> done)
        {
            // The loop makes at most 150 tries 200 ms apart, about 30 seconds. The final assert
            // evaluates done once more, so a timeout fails the test.
            for (int i = 0; i < 150 && !done(); i++)
                Thread.Sleep(200);
            Assert.True(done());
        }

        [Fact]
        public void Installer_NamesTheServiceFromConfig_RunsAsLocalSystemAutomatically()
        {
            var installer = new WelraTia.ProjectInstaller();
            var service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(ConfigurationManager.AppSettings["ServiceName"], service.ServiceName);
            Assert.Equal(ConfigurationManager.AppSettings["ServiceDisplayName"], service.DisplayName);
            Assert.Equal(ConfigurationManager.AppSettings["ServiceDesc"], service.Description);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Fact]
        public void Export_InsertedRow_WritesCsvAndMarksRowDone()
        {
            var service = new Service1();
            try
            {
                string name = "export_" + Guid.NewGuid().ToString("N");
                // The second letter value contains a comma and quotes. ORDER BY n fixes the row
                // order so the expected lines can be compared one by one.
                int uid = Insert("SELECT 'a' AS letter, 1 AS n UNION ALL SELECT 'b, \"c\"', 2 ORDER BY n", name);
                WaitFor(() => (int)Row(uid, "File_Status") == 1);
                Assert.Equal("Total 2 record/s found", Row(uid, "Message"));
                // The field with a comma is quoted and its inner quotes are doubled: b, "c"
                // becomes "b, ""c""".
                Assert.Equal(new[] { "letter,n", "a,1", "\"b, \"\"c\"\"\",2" }, File.ReadAllLines(Path.Combine(ExportFolder, name + ".csv")));
                Assert.Contains("Insert", NewLog());
            }
            finally { service.Stop(); }
        }

        [Fact]
        public void Export_NoRecordOrFileNameOutsideFolder_WritesNoFile()
        {
            var service = new Service1();
            try
            {
                string name = "empty_" + Guid.NewGuid().ToString("N");
                // WHERE false yields zero rows, so the expected outcome is the "No record found"
                // message and no file.
                int uid = Insert("SELECT 1 AS n WHERE false", name);
                WaitFor(() => (int)Row(uid, "File_Status") == 1);
                Assert.Equal("No record found", Row(uid, "Message"));
                Assert.False(File.Exists(Path.Combine(ExportFolder, name + ".csv")));

                name = "outside_" + Guid.NewGuid().ToString("N");
                // A file name that climbs out of the export folder must be refused. The checks are
                // a logged error, no file in the parent directory and File_Status left at 0.
                uid = Insert("SELECT 1 AS n", "..\\" + name);
                WaitFor(() => NewLog().Contains("Error : Export file name is outside the export folder: ..\\" + name));
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(ExportFolder), name + ".csv")));
                Assert.Equal(0, Row(uid, "File_Status"));
            }
            finally { service.Stop(); }
        }

        [Fact]
        public void Stop_LogsAndMailsTheCloseAlert()
        {
            // Constructing and then stopping the service is enough to trigger the close alert. The
            // expected sender is the account whose Process_Id equals ClosePId.
            new Service1().Stop();
            string from = (string)Scalar("SELECT Email_Id FROM Email_Accounts WHERE Process_Id = $1", int.Parse(ConfigurationManager.AppSettings["ClosePId"]));
            string log = NewLog();
            Assert.Contains("Application Stop!!", log);
            Assert.Contains("FROM : " + from + " TO : " + ConfigurationManager.AppSettings["CloseEmail"] + " STATUS : Mail sent", log);
        }

        [Fact]
        public void Stop_WithoutAccountOrSmtpServer_LogsWhyNoMailWasSent()
        {
            int closePId = int.Parse(ConfigurationManager.AppSettings["ClosePId"]);
            int port = (int)Scalar("SELECT SMTP_Port FROM Email_Accounts WHERE Process_Id = $1", closePId);
            // The finally clause matches abs(Process_Id), so it restores the original id and the
            // port saved above whether the row was left negated or not.
            try
            {
                // Negating the id hides the account from a lookup by ClosePId, for example 3
                // becomes -3.
                Scalar("UPDATE Email_Accounts SET Process_Id = -Process_Id WHERE Process_Id = $1", closePId);
                new Service1().Stop();
                Assert.Contains("STATUS : Either ClosePId OR CloseEmail not mention in app config !!", NewLog());

                // Negating again restores the id (-(-3) = 3), while port 1 makes the send fail.
                Scalar("UPDATE Email_Accounts SET Process_Id = -Process_Id, SMTP_Port = 1 WHERE Process_Id = $1", -closePId);
                new Service1().Stop();
                Assert.Contains("STATUS : Mail not sent", NewLog());
            }
            finally { Scalar("UPDATE Email_Accounts SET Process_Id = $1, SMTP_Port = $2 WHERE abs(Process_Id) = $1", closePId, port); }
        }

        [Fact]
        public void Watch_LostConnection_LogsDependencyError()
        {
            var service = new Service1();
            try
            {
                // This ends the dependency's listening connection, whose backend query starts with
                // LISTEN tabledependency. Wrapping it in count() keeps the result to one scalar.
                Scalar("SELECT count(pg_terminate_backend(pid)) FROM pg_stat_activity WHERE query LIKE 'LISTEN tabledependency%'");
                WaitFor(() => NewLog().Contains("Error in depenency:"));
            }
            finally { service.Stop(); }
        }

        [Fact]
        public void MonoService_StartsAndRecordsAnUnhandledException()
        {
            string crashFile = Path.Combine(TracingFolder, DateTime.Now.ToString("ddMMyyyy") + "UnhandledException.txt");
            long crashStart = File.Exists(crashFile) ? new FileInfo(crashFile).Length : 0;
            // --no-daemon keeps mono-service in the foreground. A new lock file path for each run
            // keeps runs from colliding.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock") + " ZalneRen.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            };
            using (Process host = Process.Start(start))
            {
                WaitFor(() => NewLog().Contains("Application Start!!"));
                // The row has a null FileName. The test expects this to end the host within 30
                // seconds with a NullReferenceException in the crash file and a logged mail.
                Insert("SELECT 1 AS n", null);
                Assert.True(host.WaitForExit(30000));
            }
            // Substring from crashStart checks only what this run appended.
            Assert.Contains("NullReferenceException", File.ReadAllText(crashFile).Substring((int)crashStart));
            Assert.Contains("STATUS : Mail sent", NewLog());
        }
    }
}
