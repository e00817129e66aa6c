/*
 * Runs one Service1 under the service control manager; any unhandled exception in the process is
 * appended, with the current time, to a per-day file in the configured tracing folder before the
 * close alert is sent.
 */
using System;
using System.ServiceProcess;
using System.Configuration;
using System.IO;


namespace ZalneRen
{
    static class Program
    {
        /// <summary>
        /// Kept static so the unhandled-exception handler can reach the running instance to send
        /// its close alert.
        /// </summary>
        static Service1 service;

        static void Main()
        {
            // Add the event handler for handling non-UI thread exceptions to the event. 
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                service = new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            File.AppendAllText(ConfigurationManager.AppSettings["TracingFolder"] + "\\" + DateTime.Now.ToString("ddMMyyyy") + "UnhandledException.txt", e.ExceptionObject.ToString() + DateTime.Now + Environment.NewLine);

            service.SENDAppCloseEMAIL();
        }
    }
}
