/*
 * Static entry point for printing. Settings copied from the config decide which printer queue is
 * used, whether a code page is selected and whether the drawer opens. Each call builds a fresh
 * GenericTextOnlyTicketPrinter for that queue.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Printing;

namespace TicketPrinterUtil
{
    internal enum PrinterType
    {
        GenericTextOnly,
        Document
    }

    internal static class TicketPrinter
    {
        public static bool SetupCodepage { get; set; } = true;
        public static int Codepage { get; set; } = 0;
        public static bool OpenDrawerOnPrint { get; set; } = true;
        public static string PrinterName { get; set; }

        /// <summary>
        /// PrinterName changes only when the dialog is confirmed; a cancel leaves it as it was and
        /// returns false.
        /// </summary>
        public static bool ShowSelectPrinterDialog()
        {
            using (var dialog = new PrintDialog())
            {
                var result = dialog.ShowDialog();

                if (result != DialogResult.OK)
                {
                    Logger.Write("Printer selection cancelled");
                    return false;
                }

                PrinterName = dialog.PrinterSettings.PrinterName;
                Logger.Write("Printer selection: " + PrinterName);

                return true;
            }
        }

        /// <summary>
        /// Each step is a separate raw job, in this order: logo, optional code page, text with a
        /// line ending, cut, optional drawer opening; a failing step throws and skips the rest.
        /// </summary>
        public static void Print(string text)
        {
            Logger.Write(String.Format("Printing ticket {0} chars long", text?.Length));
            var printer = new GenericTextOnlyTicketPrinter(PrinterName);

            // Imprimir logo
            printer.PrintLogo();

            // Configurar codepage
            if (SetupCodepage)
            {
                printer.SetupCodepage(Codepage);
            }

            // Escribir texto
            printer.PrintLine(text);

            // Cortar + Abrir registradora
            printer.PartialCut();

            if (OpenDrawerOnPrint)
            {
                printer.OpenDrawer();
            }
        }

        public static void OpenDrawer()
        {
            var printer = new GenericTextOnlyTicketPrinter(PrinterName);
            printer.OpenDrawer();
        }
    }
}
