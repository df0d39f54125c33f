/*
 * Starts one V2 and one Legacy server on free loopback ports and sends them tickets over HTTP or a
 * raw TCP request. Each test gives TicketPrinter a new printer name through NewPrinter, so its
 * output lands in a file of its own under SpoolDir. The bytes in that file are compared with a
 * sequence built from the Logo, codepage, encoded text, line end, Cut and Drawer parts. Printer
 * settings, Port and Debug are static, so they are set before each request.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TicketPrinterUtil.Tests
{
    // Runs the servers as Program starts them, printing through the winspool stand-in of stubs/
    // into files of a temporary folder, one file a printer.
    public class TicketPrintServerTests
    {
        /// <summary>
        /// Static initializers run in textual order, so SpoolDir exists before the two Start calls
        /// point WINSPOOL_DIR at it.
        /// </summary>
        private static readonly string SpoolDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "spool-" + Guid.NewGuid())).FullName;
        private static readonly int V2Port = Start(ListenerMode.V2);
        private static readonly int LegacyPort = Start(ListenerMode.Legacy);

        private static readonly byte[] Logo = { 27, 0x1C, (byte)'.', 1, 0 };
        private static readonly byte[] Cut = { 27, (byte)'i' };
        private static readonly byte[] Drawer = { 27, (byte)'p', 0x30, 0x28, 0xA8 };
        private const string Text = "Café ñ\nTotal 3,50";
        private static readonly byte[] FullTicket = Logo.Concat(new byte[] { 27, (byte)'t', 2 })
            .Concat(Encoding.GetEncoding(437).GetBytes(Text)).Concat(new byte[] { 10, 13 }).Concat(Cut).Concat(Drawer).ToArray();

        private static int Start(ListenerMode mode)
        {
            Environment.SetEnvironmentVariable("WINSPOOL_DIR", SpoolDir);
            // Port 0 lets the system pick a free port, which is read and released for the server
            // to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Port is static, so it must be set right before each StartListening call.
            TicketPrintServer.Port = port;
            TicketPrintServer.StartListening(new Config { ListenerMode = mode });
            // Up to 100 connection attempts 100 ms apart, about 10 s in all, wait for the listener
            // to accept; the port is returned even if none succeeds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            return port;
        }

        private static string NewPrinter(bool setupCodepage = true, bool openDrawer = true)
        {
            // Debug is reset here because the debug test turns it on; a fresh GUID name keeps an
            // earlier test's file from matching.
            TicketPrintServer.Debug = false;
            TicketPrinter.PrinterName = "Ticket-" + Guid.NewGuid();
            // 2 is the value that appears as the last byte of the codepage part of FullTicket.
            TicketPrinter.Codepage = 2;
            TicketPrinter.SetupCodepage = setupCodepage;
            TicketPrinter.OpenDrawerOnPrint = openDrawer;
            return Path.Combine(SpoolDir, TicketPrinter.PrinterName);
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static void GetV2(string query, string host = "127.0.0.1")
        {
            using (var client = new WebClient())
            {
                client.DownloadString(String.Format("http://{0}:{1}/{2}", host, V2Port, query));
            }
        }

        private static string GetLegacy(string data, int length = 0, string host = "127.0.0.1")
        {
            using (var client = new TcpClient(host, LegacyPort) { ReceiveTimeout = 5000 })
            using (var stream = client.GetStream())
            {
                var request = String.Format("GET /?data={0}&disableChe=1 HTTP/1.1\r\nHost: localhost\r\n", data);
                // The padding header makes the request plus padding plus the closing CRLF exactly
                // length bytes: for a 100-byte request and length 1024, "X: " is padded to 920
                // characters, then two CRLFs add 4.
                var padding = length > 0 ? "X: ".PadRight(length - request.Length - 4, 'x') + "\r\n" : "";
                var bytes = Encoding.ASCII.GetBytes(request + padding + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns when the server closes the connection; an empty string means
                // it closed without answering.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static byte[] Printed(string file, int length)
        {
            // Polls up to 100 times at 100 ms until the file exists and is at least length bytes,
            // then returns what is there or an empty array, so a shortfall fails the assert
            // instead of hanging.
            for (int i = 0; i < 100 && (!File.Exists(file) || new FileInfo(file).Length < length); i++)
            {
                Thread.Sleep(100);
            }

            return File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
        }

        [Fact]
        public void V2PrintsTicket()
        {
            var file = NewPrinter();

            // Escaped because base64 text may hold "+", "/" and "=".
            GetV2("?data=" + Uri.EscapeDataString(Base64(Text)));

            Assert.Equal(FullTicket, Printed(file, FullTicket.Length));
        }

        [Fact]
        public void OtherHostsCannotPrint()
        {
            var file = NewPrinter();
            // Picks the first non-loopback IPv4 address of the machine, so the request reaches the
            // servers from an address other than loopback; the test needs such an interface.
            var address = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(card => card.GetIPProperties().UnicastAddresses).Select(unicast => unicast.Address)
                .First(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip)).ToString();

            var refused = Assert.Throws<WebException>(() => GetV2("?data=" + Base64("Hola"), address));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
            Assert.Throws<SocketException>(() => GetLegacy(Base64("Hola"), 0, address));
            // Gives any job accepted by mistake time to reach the spool file before its absence is
            // checked.
            Thread.Sleep(500);

            Assert.False(File.Exists(file));
        }

        [Fact]
        public void V2OpensDrawer()
        {
            var file = NewPrinter();

            GetV2("?data=" + Uri.EscapeDataString(Base64("OpenDrawer\n")));

            // The text "OpenDrawer\n" yields only the Drawer bytes, with no Logo, text or Cut.
            Assert.Equal(Drawer, Printed(file, Drawer.Length));
        }

        [Fact]
        public void V2SkipsCodepageAndDrawerWhenDisabled()
        {
            var file = NewPrinter(false, false);
            // With both flags off, the codepage and Drawer parts drop out of the expected bytes.
            var expected = Logo.Concat(Encoding.GetEncoding(437).GetBytes("Hola")).Concat(new byte[] { 10, 13 }).Concat(Cut).ToArray();

            GetV2("?data=" + Base64("Hola"));

            Assert.Equal(expected, Printed(file, expected.Length));
        }

        [Fact]
        public void V2WithoutDataPrintsNothing()
        {
            var file = NewPrinter();

            GetV2("?other=1");
            Thread.Sleep(500);

            Assert.False(File.Exists(file));
        }

        [Fact]
        public void LegacyPrintsTicketAndAnswers()
        {
            var file = NewPrinter();

            var answer = GetLegacy(Base64(Text));

            Assert.StartsWith("HTTP/1.1 200 OK", answer);
            // The file is read without polling, so the Legacy reply is expected only after the
            // ticket is written.
            Assert.Equal(FullTicket, File.ReadAllBytes(file));
        }

        [Fact]
        public void LegacyReadsRequestsOfWholeBuffersAndDoesNotAnswerOkWhenPrintingFails()
        {
            var file = NewPrinter();

            // A length of 1024 makes the request end exactly at 1024 bytes.
            Assert.StartsWith("HTTP/1.1 200 OK", GetLegacy(Base64(Text), 1024));
            Assert.Equal(FullTicket, File.ReadAllBytes(file));

            // The slash puts the spool file in a "falta" folder that does not exist, which is
            // expected to make printing fail.
            TicketPrinter.PrinterName = "falta/Ticket";
            Assert.Equal("", GetLegacy(Base64(Text)));
        }

        [Fact]
        public void LegacyDebugWritesTicketsDebugInsteadOfPrinting()
        {
            var file = NewPrinter();
            // Relative path, so the debug file is in the current working directory.
            File.Delete("ticketsDebug.txt");
            TicketPrintServer.Debug = true;

            try
            {
                GetLegacy(Base64(Text));
            }
            finally
            {
                TicketPrintServer.Debug = false;
            }

            // Only the end of the file is checked: a space, the decoded ticket text and CRLF.
            Assert.EndsWith(" " + Text + "\r\n", File.ReadAllText("ticketsDebug.txt"));
            Assert.False(File.Exists(file));
        }
    }
}
