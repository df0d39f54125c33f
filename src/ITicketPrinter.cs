/*
 * Printing operations that a ticket printer exposes: text, lines, cuts and opening the drawer.
 */
namespace TicketPrinterUtil
{
    internal interface ITicketPrinter
    {
        void Print(string text);
        void PrintLine(string line);
        void PartialCut();
        void PartialCut(int feedLines);
        void PartialCutAndOpenRegister();
        void OpenDrawer();
    }
}
