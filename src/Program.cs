/*
 * Runs the program as a tray application: it loads the config into the static settings of the
 * printer, server and logger and may ask for a printer. It then puts an icon with a context menu
 * in the notification area, starts the print server on its own thread and runs a message loop with
 * no window. The menu lets the user change the printer, toggle a startup shortcut, see the version
 * or quit.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.IO;

namespace TicketPrinterUtil
{
    internal class Program
    {
        private static Icon icon;
        private static NotifyIcon notifyIcon;
        private static Config config;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Must come first: it fills the static settings that the server and printer read, and
            // it can show the printer dialog before the icon appears.
            LoadConfig();
            PrintVersionMessage();

            icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("TicketPrinterUtil.favicon.ico"));

            CreateNotifyIcon();

            // A "debug" argument can only turn debugging on, overriding a false value from the
            // config.
            foreach (string arg in args)
            {
                if (arg == "debug")
                {
                    TicketPrintServer.Debug = true;
                    Console.WriteLine("Modo Debug");
                }
            }

            TicketPrintServer.StartListening(config);

            // With no main form, this loop runs until Environment.Exit is called from the menu or
            // the server.
            Application.Run();
        }

        /// <summary>
        /// Returns an empty string when the file version is missing or cannot be read, so callers
        /// can still show a message.
        /// </summary>
        private static string GetVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion ?? "";
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("Error reading version: {0}", ex));
                return "";
            }
        }

        private static void PrintVersionMessage()
        {
            var version = GetVersion();
            Logger.Write("TicketPrinterUtil - Version: " + version);
        }

        private static void CreateNotifyIcon()
        {
            notifyIcon = new NotifyIcon()
            {
                Visible = true,
                Icon = icon,
                Text = "Sylemex - Impresión de tickets"
            };

            UpdateContextMenu();
        }

        /// <summary>
        /// The old menu is disposed and a new one built so that the startup item matches whether
        /// the shortcut file now exists.
        /// </summary>
        private static void UpdateContextMenu()
        {
            if (notifyIcon.ContextMenuStrip != null)
            {
                notifyIcon.ContextMenuStrip.Dispose();
                notifyIcon.ContextMenuStrip = null;
            }

            notifyIcon.ContextMenuStrip = BuildMenu();
        }

        private static ContextMenuStrip BuildMenu()
        {
            var m = new ContextMenuStrip();

            m.Items.Add(
                new ToolStripMenuItem("Seleccionar impresora", null, (sender, a) =>
                {
                    SelectPrinterIntoConfig();

                    // After a cancelled dialog, these assignments just restore the unchanged
                    // config values.
                    if (config != null)
                    {
                        TicketPrinter.PrinterName = config.PrinterName;
                        TicketPrintServer.Port = config.Port;
                    }
                }));

            // The item offered depends on whether the shortcut is present at the moment the menu
            // is built.
            if (System.IO.File.Exists(GetStartupFile()))
            {
                m.Items.Add(new ToolStripMenuItem("No arrancar automáticamente", null, (sender, a) =>
                {
                    RemoveLinkToStartupPrograms();
                    UpdateContextMenu();
                }));
            }
            else
            {
                m.Items.Add(new ToolStripMenuItem("Arrancar automáticamente", null, (sender, a) =>
                {
                    AddLinkToStartupPrograms();
                    UpdateContextMenu();
                }));
            }

            m.Items.Add(new ToolStripMenuItem("Salir", null, (sender, a) =>
            {
                // Ends the whole process, including the listener thread, which is a foreground
                // thread and would otherwise keep the process alive.
                Environment.Exit(0);
            }));

            m.Items.Add(new ToolStripSeparator());

            m.Items.Add(new ToolStripMenuItem("Acerca de Sylemex - Impresión de tickets", null, (sender, a) =>
            {
                var version = GetVersion();
                MessageBox.Show(String.Format("Utilidad de impresión de tickets de Sylemex v{0}.\r\n\r\n(c) {1}", version, DateTime.Now.Year), "sylemex.example", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }));

            return m;
        }

        private static void LoadConfig()
        {
            config = Config.Load();

            TicketPrintServer.Debug = config.Debug;

            TicketPrinter.PrinterName = config.PrinterName;
            TicketPrinter.SetupCodepage = config.SetupCodepage;
            TicketPrinter.OpenDrawerOnPrint = config.OpenDrawer;
            TicketPrinter.Codepage = config.Codepage;

            TicketPrintServer.Port = config.Port;

            // Logger settings are applied before the loaded config is logged, so that entry goes
            // to the configured target.
            Logger.DisableLog = config.DisableLog;
            Logger.SetLogFilePath(config.LogFile);

            Logger.Write("Loaded configuration: " + config.Serialize());

            // With no printer in the config, the dialog is shown; if it is cancelled, a warning
            // appears but the program continues with no printer name.
            if (String.IsNullOrEmpty(config.PrinterName))
            {
                SelectPrinterIntoConfig();
            }

            if (String.IsNullOrEmpty(config.PrinterName))
            {
                MessageBox.Show("No se ha seleccionado ninguna impresora", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static string GetStartupFile()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The shortcut is a .url file named after the assembly in the user's Startup folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), assembly.GetName().Name + ".url");
        }

        private static void RemoveLinkToStartupPrograms()
        {
            var shortcutPath = GetStartupFile();

            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }
        }

        private static void AddLinkToStartupPrograms()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            using (StreamWriter writer = new StreamWriter(GetStartupFile()))
            {
                string app = assembly.Location;
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=file:///" + app);
                writer.WriteLine("IconIndex=0");
                writer.Flush();
            }
        }

        private static void SelectPrinterIntoConfig()
        {
            // Only a confirmed dialog saves the config, and only then is the startup shortcut
            // added when AddToStartup is set.
            if (TicketPrinter.ShowSelectPrinterDialog())
            {
                config.PrinterName = TicketPrinter.PrinterName;
                config.Save();

                if (config.AddToStartup)
                {
                    AddLinkToStartupPrograms();
                }
            }
        }
    }
}
