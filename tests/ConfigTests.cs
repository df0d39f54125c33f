using System.IO;
using Xunit;

namespace TicketPrinterUtil.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedSettingsLoadBack()
        {
            var saved = new Config
            {
                PrinterName = "Ticket",
                Debug = true,
                LogFile = "otro.log",
                DisableLog = false,
                ListenerMode = ListenerMode.Legacy,
                SetupCodepage = false,
                Codepage = 16,
                OpenDrawer = false,
            };
            var file = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "TicketPrinterUtil.ini");

            try
            {
                saved.Save();
                var loaded = Config.Load();

                Assert.Equal(saved.Serialize(), loaded.Serialize());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void IniReaderSkipsCommentsAndEmptyLinesAndIgnoresKeyCase()
        {
            var reader = new IniReader(new[] { "# printerName = Comentario", "", "PrinterNAME = Ticket" });

            Assert.Equal("Ticket", reader.GetValue("printerName"));
            Assert.Equal("x", reader.GetValue("# printerName", "x"));
            Assert.Equal("x", reader.GetValue("", "x"));
        }
    }
}
