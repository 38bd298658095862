/*
 * Entry point that runs IntegrationThread as the only Windows service of the process and exposes
 * its settings. Every property reads the application configuration again on each access, and
 * ConnectionStringData builds the two connection strings from those values each time they are
 * read.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using DALTATO.Utilities;
using SharedKernel;

namespace AcademicIntegrationService
{
    public static class Program
    {
        /// <summary>
        /// A missing key gives null from AppSettings rather than an exception.
        /// </summary>
        public static string DatabaseNameERP => ConfigurationManager.AppSettings["DatabaseNameERP"];
        public static string ServerNameERP => ConfigurationManager.AppSettings["ServerNameERP"];

        public static string DatabaseNameMiddleWare => ConfigurationManager.AppSettings["DatabaseNameMiddleWare"];
        public static string ServerNameMiddleWare => ConfigurationManager.AppSettings["ServerNameMiddleWare"];

        public static string UserIdMiddleWare => ConfigurationManager.AppSettings["UserIdMiddleWare"];
        public static string PasswordMiddleWare => ConfigurationManager.AppSettings["PasswordMiddleWare"];
        
        /// <summary>
        /// Kept as text. GetDate in IntegrationThread parses it and falls back to one day ago when
        /// it is missing or does not parse.
        /// </summary>
        public static string StartTransferDate => ConfigurationManager.AppSettings["StartTransferDate"];

        //the Source Database Connection String.
        public static string SourceConn => ConnectionStringData.GetConnectionString(null, ServerNameERP, DatabaseNameERP);

        //the Destination Database Connection String.
        public static string MiddleWareConn => ConnectionStringData.GetConnectionString(null, ServerNameMiddleWare, DatabaseNameMiddleWare, UserIdMiddleWare, PasswordMiddleWare);

        //Log file Path.
        public static string LogFilePath => (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["LogFilePath"]))
            ? ConfigurationManager.AppSettings["LogFilePath"]
            : @"C:\_LogFiles";

        /// <summary>
        /// ServiceBase.Run blocks until the service stops and expects the process to have been
        /// started by the service control manager.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new IntegrationThread() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    
    }
}
