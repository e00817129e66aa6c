/*
 * Watches the EXCEL_FILE_LOG table through SqlTableDependency and, for each inserted row, runs
 * that row's query on a pool thread, writes the result as a CSV into the configured export folder,
 * marks the row done with a status message and prunes old export and log files. The dependency is
 * built and started in the constructor and stopped in OnStop, which then sends a close alert
 * email. Every log line goes through UpdateLog, which appends to one file per day under a shared
 * lock.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Configuration;
using System.Threading.Tasks;
using System.Threading;
using TableDependency.SqlClient;

namespace ZalneRen
{
    public partial class Service1 : ServiceBase
    {
        public delegate void traceMessageEmaildelegate(string strMessage);
        private Thread _thread;
        /// <summary>
        /// Delivers change events for EXCEL_FILE_LOG rows as ExcelLog_Change objects until it is
        /// stopped on service stop.
        /// </summary>
        SqlTableDependency<ExcelLog_Change> _dependency;
        string sTracingFolder = "";
        /// <summary>
        /// Static, so concurrent export tasks serialise their appends to the same daily log file.
        /// </summary>
        static readonly object LogLock = new object();
        /// <summary>
        /// Row shape of EXCEL_FILE_LOG; the dependency fills these properties from the table's
        /// columns.
        /// </summary>
        public class ExcelLog_Change
        {
            public int uid { get; set; }
            public int USERID { get; set; }
            public string ExceL_Query { get; set; }
            public Boolean File_Status { get; set; }
            public string FileName { get; set; }
            public string Message { get; set; }
            public DateTime Log_Date { get; set; }
        }
        FunctionClass FunctionClassObj = new FunctionClass();
        public Service1()
        {
            InitializeComponent();
            // The ServiceName setting replaces the "Service1" name set in InitializeComponent and
            // also names the event log.
            ServiceName = ConfigurationManager.AppSettings["ServiceName"];
            EventLog.Log = ConfigurationManager.AppSettings["ServiceName"];
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["TracingFolder"]))
                sTracingFolder = ConfigurationManager.AppSettings["TracingFolder"];

            if (!Directory.Exists(sTracingFolder))
                Directory.CreateDirectory(sTracingFolder);

            // Monitoring starts here, before OnStart runs, so inserts can trigger exports as soon
            // as the service object exists.
            _dependency = new SqlTableDependency<ExcelLog_Change>(ConfigurationManager.ConnectionStrings["ConnectionString"].ToString(), "EXCEL_FILE_LOG");
            _dependency.OnChanged += _dependency_OnChanged;
            _dependency.OnError += _dependency_OnError;
            _dependency.Start(120, 180);
        }
        /// <summary>
        /// Dependency errors are only logged; nothing here restarts monitoring.
        /// </summary>
        private void _dependency_OnError(object sender, TableDependency.SqlClient.Base.EventArgs.ErrorEventArgs e)
        {
            UpdateLog("Error in depenency:" + e.Error.Message);
        }
        /// <summary>
        /// Every change is logged, but only inserts start an export; the File_Status update this
        /// service makes itself arrives as an Update and is just logged.
        /// </summary>
        private void _dependency_OnChanged(object sender, TableDependency.SqlClient.Base.EventArgs.RecordChangedEventArgs<ExcelLog_Change> e)
        {
            UpdateLog(DateTime.Now + " : " + e.ChangeType);
            if (e.ChangeType.ToString() == "Insert")
            {
                // CallTask is async void, so the handler returns at once and exports for several
                // inserts can overlap.
                CallTask(e.Entity.ExceL_Query, e.Entity.uid.ToString(), e.Entity.FileName.ToString());
                UpdateLog(DateTime.Now + " :  new row inserted by " + e.Entity.USERID);
            }
        }
        public async void CallTask(string query, string id, string filename)
        {
            await ExportCsv(query, id,filename);
        }
        /// <summary>
        /// A single catch wraps the whole job, so a failure before the status update is logged and
        /// leaves the row unmarked.
        /// </summary>
        private Task ExportCsv(string query, string id,string filename)
        {
            return Task.Run(() =>
            {
                string status = "";
                try
                {
                    DataTable dt = FunctionClassObj.GetData(query);
                    // With no rows no file is written, yet the row is still marked done with "No
                    // record found".
                    if (dt.Rows.Count > 0)
                    {
                        UpdateLog(DateTime.Now + " : Total" + dt.Rows.Count + " record/s found");
                        var headers = dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray();
                        // For example, ExcelFilePath "D:\Exports" and filename "report" give
                        // "D:\Exports\report.csv".
                        string fileName = ConfigurationManager.AppSettings["ExcelFilePath"] + "\\" + filename + ".csv";
                        // A name such as "..\report" resolves outside the folder, so this throws
                        // and the catch below logs it.
                        if (!IsInsideFolder(ConfigurationManager.AppSettings["ExcelFilePath"], fileName))
                            throw new InvalidOperationException("Export file name is outside the export folder: " + filename);
                        // An earlier export with the same name is replaced.
                        if (File.Exists(fileName)) { File.Delete(fileName); }
                        using (StreamWriter sw = new StreamWriter(fileName))
                        {
                            sw.WriteLine(string.Join(",", headers.Select(CsvField)));
                            foreach (DataRow dr in dt.Rows)
                            {
                                sw.WriteLine(string.Join(",", dr.ItemArray.Select(CsvField))); }
                            sw.Flush();
                               sw.Dispose();
                        }

                        // This text is stored in the row's Message column.
                        status = "Total " + dt.Rows.Count + " record/s found";
                    }
                    else
                    {
                        status = "No record found";
                        UpdateLog(DateTime.Now + " : " + status);
                    }

                    // Runs only after the file is written, so File_Status=1 means the export
                    // finished or found no rows.
                    FunctionClassObj.ExecuteCommand("Update EXCEL_FILE_LOG SET File_Status=1 ,Message='" + status + "' WHERE UID=" + id);
                    var path = ConfigurationManager.AppSettings["ExcelFilePath"];
                    // Cleanup runs after each handled insert: export files created over one day
                    // ago and tracing files, unhandled-exception files included, over five days
                    // old are deleted.
                    Directory.GetFiles(path)
                    .Select(f => new FileInfo(f))
                    .Where(f => (DateTime.UtcNow - f.CreationTimeUtc) > TimeSpan.FromDays(1))
                    .ToList().ForEach(f => f.Delete());

                    Directory.GetFiles(sTracingFolder)
                    .Select(f => new FileInfo(f))
                    .Where(f => (DateTime.UtcNow - f.CreationTimeUtc) > TimeSpan.FromDays(5))
                    .ToList().ForEach(f => f.Delete());

                }
                catch (Exception ex)
                {
                    UpdateLog(DateTime.Now + " : Error : " + ex.Message + Environment.NewLine);
                }
            });
        }

        // A value with a comma or a quote is quoted, its quotes doubled; line breaks are dropped, one line a row.
        private static string CsvField(object value)
        {
            // Convert.ToString turns DBNull into an empty string. For "a\r\nb", the "\n\r" replace
            // finds nothing, removing "\n" gives "a\rb", then removing "\r" gives "ab".
            string field = Convert.ToString(value).Replace("\n\r", "").Replace("\n", "").Replace("\r", "");
            // For example, say "hi", ok becomes "say ""hi"", ok" with the outer quotes added.
            return field.IndexOfAny(new[] { ',', '"' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        private static bool IsInsideFolder(string folder, string filePath)
        {
            // The trailing separator keeps "D:\Exports2\x.csv" from matching a base of
            // "D:\Exports"; the comparison ignores case, as Windows paths do.
            string basePath = Path.GetFullPath(folder + "\\");
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the first Email_accounts row for the ClosePId process as sender and SMTP settings
        /// and mails CloseEmail; called from OnStop and from the unhandled-exception handler.
        /// </summary>
        public void SENDAppCloseEMAIL()
        {
            string sMessageStatus = "";
            DataTable dtEmailDetails = FunctionClassObj.GetData("SELECT Email_Id,Email_Accounts.USER_NAME,Password,SMTP_Server,SMTP_Port,ISNULL(SMTP_isSSL,0) SMTP_isSSL FROM Email_accounts WHERE Process_Id=" + FunctionClassObj.StringToInt(ConfigurationManager.AppSettings["ClosePId"].ToString()));
            sMessageStatus = "";
            // With no account row or an empty CloseEmail, no mail is sent and the explanation is
            // logged as the status.
            if (dtEmailDetails.Rows.Count > 0 && ConfigurationManager.AppSettings["CloseEmail"].ToString() != "")
                sMessageStatus = FunctionClassObj.SendMail(ConfigurationManager.AppSettings["CloseEmail"].ToString(), dtEmailDetails.Rows[0]["Email_Id"].ToString(), "Alert !! Excel file service(" + ConfigurationManager.AppSettings["ServiceName"] + ") Closed at " + DateTime.Now.ToString("dd/MM/yyyy hh:mm"), "Alert !! Auto Excel file service(" + ConfigurationManager.AppSettings["ServiceName"] + ") close please check it. <br><br> Thanks", dtEmailDetails.Rows[0]["SMTP_server"].ToString(), dtEmailDetails.Rows[0]["User_Name"].ToString(), dtEmailDetails.Rows[0]["Password"].ToString(), dtEmailDetails.Rows[0]["SMTP_Port"].ToString(), Convert.ToBoolean(dtEmailDetails.Rows[0]["SMTP_isSSL"].ToString()));
            else
                sMessageStatus = "Either ClosePId OR CloseEmail not mention in app config !!";
            // The sender is logged as blank when no account row was found.
            UpdateLog(DateTime.Now + " : FROM : " + (dtEmailDetails.Rows.Count > 0 ? dtEmailDetails.Rows[0]["Email_Id"].ToString() : "") + " TO : " + ConfigurationManager.AppSettings["CloseEmail"].ToString() + " STATUS : " + sMessageStatus + Environment.NewLine);
        }
        /// <summary>
        /// Any command other than "START" is treated as a stop; OnStop passes "CLOSE".
        /// </summary>
        private void AppStartStop(string sCommand)
        {
            if (sCommand == "START")
            {
                UpdateLog(DateTime.Now + " : Application Start!!" + Environment.NewLine);
            }
            else
            {
                UpdateLog(DateTime.Now + " : Application Stop!!" + Environment.NewLine);
                _dependency.Stop();
            }
        }
        /// <summary>
        /// Failures are swallowed so logging never breaks the caller; the file is named Log plus
        /// the local day, month and four-digit year.
        /// </summary>
        private void UpdateLog(string strMessage)
        {
            try
            {
                lock (LogLock)
                    File.AppendAllText(sTracingFolder + "\\Log" + DateTime.Now.ToString("ddMMyyyy") + ".txt", strMessage + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Only logs, since monitoring already began in the constructor.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            AppStartStop("START");
        }

        protected override void OnStop()
        {
            // Stops the dependency before the close email is sent.
            AppStartStop("CLOSE");
            SENDAppCloseEMAIL();
        }
    }
}
