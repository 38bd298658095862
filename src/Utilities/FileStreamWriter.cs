using System;
using System.IO;
using AcademicIntegrationService;

namespace DALTATO.Utilities
{
    public static class FileStreamWriter
    {
        /// <summary>
        /// Appends one time-stamped line to "type".log in the folder of Program.LogFilePath, creating
        /// the folder when it is missing.
        /// </summary>
        public static void WriteLineToStreamWriter(string message, string type)
        {
            Directory.CreateDirectory(Program.LogFilePath);
            using (var writer = new StreamWriter(Path.Combine(Program.LogFilePath, type + ".log"), true))
            {
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
            }
        }
    }
}
