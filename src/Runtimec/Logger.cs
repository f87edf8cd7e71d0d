using System;
using System.IO;
using System.Web;

namespace Runtimec.Log
{
    /// <summary>
    /// Appends a time-stamped line to the named log file in the application's App_Data folder.
    /// </summary>
    public static class Logger
    {
        static readonly object gate = new object();

        public static void LogLine(string message, string logName)
        {
            string dir = Path.Combine(HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            string name = Path.HasExtension(logName) ? logName : logName + ".log";
            lock (gate)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, name), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
            }
        }
    }
}
