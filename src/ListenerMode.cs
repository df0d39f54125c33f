/*
 * Selects which HTTP listener TicketPrintServer runs.
 */
namespace TicketPrinterUtil
{
    public enum ListenerMode
    {
        Legacy,
        V2,
    }
}
