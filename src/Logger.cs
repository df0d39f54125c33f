/*
 * Writes timestamped lines to a log file, or to the console when the file is disabled or unset,
 * through static state that Program sets from the loaded config.
 */
using System;
using System.IO;
using System.Reflection;

namespace TicketPrinterUtil
{
    public class Logger
    {
        public static string LogPath { get; private set; }
        public static bool DisableLog { get; set; } = false;

        private static readonly string NL = Environment.NewLine;
        private const string DEFAULT_LOG_FILE = "TicketPrinterUtil.log";

        /// <summary>
        /// Until SetLogFilePath is called, the log goes to a file beside the assembly.
        /// </summary>
        static Logger()
        {
            InitLogPath();
        }

        private static void InitLogPath()
        {
            SetLogFilePath(Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), DEFAULT_LOG_FILE));
        }

        /// <summary>
        /// A null or empty path clears LogPath, which sends every later Write to the console.
        /// </summary>
        public static void SetLogFilePath(string logFilePath)
        {
            if (!String.IsNullOrEmpty(logFilePath))
            {
                Console.WriteLine("[" + Ts() + "] Setting log file location: " + logFilePath);
                Logger.LogPath = logFilePath;
            }
            else
            {
                Console.WriteLine("[" + Ts() + "] Disabling log file, will log to stdout");
                Logger.LogPath = null;
            }
        }

        /// <summary>
        /// A failing append, such as on a locked file, is not rethrown; the line and the exception
        /// are printed to the console instead.
        /// </summary>
        public static void Write(string line)
        {
            string text = "[" + Ts() + "] " + line + NL;

            try
            {
                // File output needs both a path and DisableLog set to false; the console branch
                // prints the line without the timestamp.
                if (!String.IsNullOrEmpty(LogPath) && !Logger.DisableLog)
                {
                    File.AppendAllText(LogPath, text);
                }
                else
                {
                    Console.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                // Try to log to console if file is locked

                Console.WriteLine("[" + Ts() + "] " + line);
                Console.WriteLine("[" + Ts() + "] Failed to write log to file)");
                Console.WriteLine(String.Format("[{0}] {1}", Ts(), ex));
                Console.WriteLine();
            }
        }

        static string Ts()
        {
            return System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
