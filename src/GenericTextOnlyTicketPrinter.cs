/*
 * Sends raw escape sequences and text to one named printer queue, and each call goes out as its
 * own raw print job through RawPrinterHelper.
 */
using System;
using System.Drawing.Printing;

namespace TicketPrinterUtil
{
    internal sealed class GenericTextOnlyTicketPrinter : ITicketPrinter
    {
        string printerName;
        private const char Escape = (char)27;
        private const char LineFeed = (char)10;
        private const char CarriageReturn = (char)13;
        private const char VerticalTab = (char)11;

        public GenericTextOnlyTicketPrinter() 
        {
            // Uses the system's default printer when no name is given.
            printerName = new PrinterSettings().PrinterName;
        }
    
        public GenericTextOnlyTicketPrinter(string printerName)
        {
            this.printerName = printerName;
        }

        /// <summary>
        /// The text and the line ending go out as two separate jobs.
        /// </summary>
        public void PrintLine(string line)
        {
            RawPrinterHelper.SendStringToPrinter(printerName, line);
            SendCommands(LineFeed, CarriageReturn);
        }

        public void Print(string text)
        {
            RawPrinterHelper.SendStringToPrinter(printerName, text);
        }

        public void PartialCut()
        {
            SendCommands(Escape, 'i');
        }

        public void OpenDrawer()
        {
            SendCommands(Escape, 'p', (char)0x30, (char)0x28, (char)0xA8);
        }

        public void PrintLogo()
        {
            SendCommands(Escape, (char)0x1C, '.', (char)0x01, (char)0x00);
        }

        public void PartialCutAndOpenRegister()
        {
            SendCommands(Escape, 'i', Escape, 'p', (char)0x30, (char)0x28, (char)0xA8);
        }

        public void SetupCodepage(int cp)
        {
            // The code page is cast to a single byte, so only its low eight bits are sent; 2 gives
            // the bytes 27, 116, 2.
            SendCommands(Escape, 't', (char)cp);
        }

        public void PartialCut(int feedLines)
        {
            for (int i = 0; i < feedLines; i++)
            {
                SendCommands(LineFeed);
            }

            SendCommands(Escape, 'i');
        }

        /// <summary>
        /// Each char is narrowed to one byte, keeping its low eight bits, and the whole array is
        /// sent as one job; a failure surfaces as an ApplicationException from RawPrinterHelper.
        /// </summary>
        public void SendCommands(params char[] commands)
        {
            var bytes = new Byte[commands.Length];
            for (int i = 0; i < commands.Length; i++)
            {
                bytes[i] = (byte)commands[i];
            }

            RawPrinterHelper.SendManagedBytesToPrinter(printerName, bytes);
        }
    }
}
