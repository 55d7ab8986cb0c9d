/*
 * Appends an error text to a per-day log file in the ExceptionDetailsFile folder under the web
 * root, creating the folder and the file on first use.
 */
using Microsoft.AspNetCore.Hosting;
using System;
using System.IO;

namespace WebApi.Common
{
        public static class LoggerManager
        {
            public static void LogError(IWebHostEnvironment env, string errorMessage)
            {

            string sourcePath = env.WebRootPath;
            // The name carries the day, month and two-digit year from the server clock, so a new
            // file starts each day.
            string fileName = Path.Combine(sourcePath, "ExceptionDetailsFile/ErrorLog_" + DateTime.Today.ToString("dd-MM-yy") + ".txt");
            string directoryPath = sourcePath + @"/ExceptionDetailsFile/";

            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);
            if (!File.Exists(fileName))
                File.Create(fileName).Dispose();

                // Each call adds one block: a timestamped header, a rule line, the message and an
                // end marker.
                using (StreamWriter w = File.AppendText(fileName))
                {
                    w.WriteLine("-----------Exception Details on  " + DateTime.Now.ToString() + "-----------------");
                    w.WriteLine("-------------------------------------------------------------------------------------");
                    w.WriteLine();
                    w.WriteLine(errorMessage);
                    w.WriteLine("--------------------------------*End*------------------------------------------");
                    w.WriteLine();
                    w.Flush();
                    w.Close();
                }

            }
        }

   
}
