/*
 * Checks that Config writes its settings to an ini file next to the assembly and reads them back,
 * that Load takes default values for blank, bare or unparsable entries, and that IniReader parses
 * raw lines. Both file tests use that one ini path and delete it in finally, so a later Load never
 * sees a file left over from another test.
 */
using System.IO;
using Xunit;

namespace TicketPrinterUtil.Tests
{
    public class ConfigTests
    {
        private static readonly string IniFile = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "TicketPrinterUtil.ini");

        [Fact]
        public void SavedSettingsLoadBack()
        {
            // Each setting differs from the value the second test expects after bad input, so a
            // field that failed to round-trip would change the serialized text compared below.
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
                AddToStartup = true,
            };

            try
            {
                saved.Save();
                var loaded = Config.Load();

                Assert.Equal(saved.Serialize(), loaded.Serialize());
                Assert.True(loaded.AddToStartup);
            }
            finally
            {
                File.Delete(IniFile);
            }
        }

        [Fact]
        public void EmptyMissingOrBadValuesTakeTheDefaults()
        {
            // "openDrawer" has no equals sign, two keys have empty values and "dos" is not a
            // number; each must still come out at the value asserted below.
            File.WriteAllLines(IniFile, new[] { "debug =", "openDrawer", "setupCodepage = ", "codepage = dos" });

            try
            {
                var loaded = Config.Load();

                Assert.False(loaded.Debug);
                Assert.True(loaded.OpenDrawer);
                Assert.True(loaded.SetupCodepage);
                Assert.Equal(0, loaded.Codepage);
            }
            finally
            {
                File.Delete(IniFile);
            }
        }

        [Fact]
        public void IniReaderSkipsCommentsAndBlankLinesIgnoresKeyCaseAndKeepsTheLastValue()
        {
            // The two printerName keys differ only in case, so the later "Ticket" wins; the "#"
            // line and the blank or whitespace-only lines add no key, so both lookups below fall
            // back to "x".
            var reader = new IniReader(new[] { "# printerName = Comentario", "", "  ", "printerName = Viejo", "\t", "PrinterNAME = Ticket" });

            Assert.Equal("Ticket", reader.GetValue("printerName"));
            Assert.Equal("x", reader.GetValue("# printerName", "x"));
            Assert.Equal("x", reader.GetValue("", "x"));
        }
    }
}
