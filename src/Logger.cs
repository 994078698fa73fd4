using System;
using System.IO;

namespace CustomerFWU2Point5
{
    /// <summary>
    /// Appends timestamped lines to a log file beside the executable. Level 1 is information and
    /// level 2 is an error.
    /// </summary>
    public class Logger
    {
        private static readonly Logger instance = new Logger();
        private readonly string logFilePath = Path.Combine(
            AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "log.txt");

        private Logger()
        {
        }

        public static Logger getInstance()
        {
            return instance;
        }

        public void writeLog(string message, int level)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}",
                DateTime.Now, level == 2 ? "ERROR" : "INFO", message);
            File.AppendAllText(logFilePath, line + Environment.NewLine);
        }
    }
}
