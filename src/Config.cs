/*
 * Holds the program's settings and moves them to and from a file of "key = value" lines. Load
 * prefers the file beside the running assembly and tries the local application data folder only
 * when that file is missing, then parses the lines through IniReader; with no file, the property
 * initializers stand. Serialize writes the keys back in a fixed order that ParseConfigLines reads
 * again, and Save stores that text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace TicketPrinterUtil
{
    internal sealed class Config
    {
        private const string CONFIG_FILE_NAME = "TicketPrinterUtil.ini";
        private const string DEFAULT_LOG_FILE = "TicketPrinterUtil.log";
        /// <summary>
        /// No file key maps to Port: ParseConfigLines and Serialize both skip it, so it keeps this
        /// value.
        /// </summary>
        private const int DEFAULT_PORT = 8346;

        public string PrinterName { get; set; } = "";
        public bool Debug { get; set; }
        public ListenerMode ListenerMode { get; set; } = ListenerMode.V2;
        public string LogFile { get; set; }
        public bool DisableLog { get; set; }
        public bool AddToStartup { get; set; }
        public bool SetupCodepage { get; set; } = true;
        public int Codepage { get; set; }
        public bool OpenDrawer { get; set; } = true;
        public int Port { get; set; } = DEFAULT_PORT;

        /// <summary>
        /// true gives the root of the user's local application data folder and false the folder
        /// holding the assembly; the file name is the same in both.
        /// </summary>
        private static string GetFile(bool localAppData)
        {
            string directory;
            if (localAppData)
                directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            else
                directory = Path.GetDirectoryName(typeof(Config).Assembly.Location);

            return Path.Combine(directory, CONFIG_FILE_NAME);
        }

        public static Config Load()
        {
            var config = new Config();

            string file = GetFile(false);
            // A file beside the assembly wins even if one also exists in application data.
            if (!File.Exists(file))
                file = GetFile(true);

            if (File.Exists(file))
            {
                Console.WriteLine("Loading settings from: " + file);
                var lines = File.ReadAllLines(file);
                config.ParseConfigLines(lines);
            }

            return config;
        }

        /// <summary>
        /// These defaults can differ from the property initializers: once a file exists, a missing
        /// disableLog means true and a missing printerName leaves PrinterName null.
        /// </summary>
        private void ParseConfigLines(String[] fileLines)
        {
            var reader = new IniReader(fileLines);
            var logFile = reader.GetValue("logFile", DEFAULT_LOG_FILE);
            var disableLog = ParseBool(reader.GetValue("disableLog"), true);
            var addToStartup = ParseBool(reader.GetValue("addToStartup"), false);
            var debug = ParseBool(reader.GetValue("debug"), false);
            var printerName = reader.GetValue("printerName");
            // An absent key gives "V2", but a key written with an empty value comes back as an
            // empty string and selects Legacy.
            var listenerMode = ParseListenerMode(reader.GetValue("listenerMode", "V2"));
            var setupCodepage = ParseBool(reader.GetValue("setupCodepage"), true);
            var openDrawer = ParseBool(reader.GetValue("openDrawer"), true);
            // A missing or non-numeric codepage becomes 0.
            var codepage = Int32.TryParse(reader.GetValue("codepage"), out int parsedCodepage) ? parsedCodepage : 0;

            LogFile = logFile;
            DisableLog = disableLog;
            Debug = debug;
            ListenerMode = listenerMode;
            PrinterName = printerName;
            AddToStartup = addToStartup;
            SetupCodepage = setupCodepage;
            OpenDrawer = openDrawer;
            Codepage = codepage;
        }

        /// <summary>
        /// Only the word false gives false, in any case and with surrounding spaces; "no" or "0"
        /// give true, and null or empty gives the default.
        /// </summary>
        private static bool ParseBool(string value, bool defaultValue)
        {
            if (String.IsNullOrEmpty(value))
                return defaultValue;

            return value.Trim().ToLowerInvariant() != "false";
        }

        private static ListenerMode ParseListenerMode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return ListenerMode.Legacy;

            if (value.Trim().ToLowerInvariant() == "v2")
                return ListenerMode.V2;

            return ListenerMode.Legacy;
        }

        /// <summary>
        /// Any failure writing beside the assembly is logged and the write is repeated in
        /// application data; an exception there reaches the caller.
        /// </summary>
        public void Save()
        {
            string cdFile = GetFile(false);
            string adFile = GetFile(true);
            var configData = Serialize();

            Logger.Write("Writing configuration: " + configData);

            try
            {
                File.WriteAllText(cdFile, configData);
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("Error writing config to curdir, switching to local appdata: {0}", ex));
                File.WriteAllText(adFile, configData);
            }
        }

        /// <summary>
        /// Booleans are written as lower-case true or false, which ParseBool reads back, and the
        /// mode as Legacy or V2, which ParseListenerMode matches case-insensitively; a default
        /// instance yields lines such as "debug = false" and "listenerMode = V2".
        /// </summary>
        public string Serialize()
        {
            var keys = new string[] {
                "printerName",
                "debug",
                "logFile",
                "disableLog",
                "listenerMode",
                "setupCodepage",
                "codepage",
                "openDrawer",
                "addToStartup",
            };

            var dict = new Dictionary<string, string>()
            {
                ["printerName"] = this.PrinterName ?? "",
                ["listenerMode"] = ListenerMode.ToString(),
                ["disableLog"] = (String.Format("{0}", DisableLog)).ToLowerInvariant(),
                ["debug"] = (String.Format("{0}", Debug)).ToLowerInvariant(),
                ["logFile"] = this.LogFile ?? "",
                ["setupCodepage"] = (String.Format("{0}", SetupCodepage)).ToLowerInvariant(),
                ["codepage"] = (String.Format("{0}", Codepage)).ToLowerInvariant(),
                ["openDrawer"] = (String.Format("{0}", OpenDrawer)).ToLowerInvariant(),
                ["addToStartup"] = (String.Format("{0}", AddToStartup)).ToLowerInvariant(),
            };

            var sb = new StringBuilder();
            foreach (var key in keys)
            {
                sb.AppendLine(key + " = " + dict[key]);
            }

            return sb.ToString();
        }
    }
}
