/*
 * Accepts print requests on a local HTTP port and hands them to TicketPrinter. StartListening
 * starts a thread running Run, which picks a listener by the config's ListenerMode. The legacy
 * listener is a raw TCP loop that parses the request line by hand and prints before answering; the
 * V2 listener is an HttpListener loop that answers at once and queues the work. In both, the data
 * value is Base64 of UTF-8 text: the text OpenDrawer, ignoring line breaks, opens the cash drawer,
 * and anything else is printed as a ticket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace TicketPrinterUtil
{
    internal static class TicketPrintServer
    {
        /// <summary>
        /// Read only by the legacy loop, where it writes requests to a file instead of printing
        /// them.
        /// </summary>
        public static bool Debug { get; set; }
        public static int Port { get; set; }
        public static Config Config { get; set; }

        /// <summary>
        /// Tail of a chain of continuations. Each request is appended with ContinueWith, so jobs
        /// run one at a time, in arrival order, on the thread pool. ContinueWith without options
        /// runs after any outcome, so a job that throws does not stop later ones.
        /// </summary>
        private static Task printQueue = Task.CompletedTask;

        public static void StartListening(Config config)
        {
            Config = config;
            new Thread(Run).Start();
        }

        // Legacy mode using a raw TCP listener. Causes problems when
        // preflight requests are made for POST requests because of content-type.
        private static void RunLegacy()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();

            while (true)
            {
                try
                {
                    // Clients are served one at a time; the next connection is accepted only after
                    // this one is answered and closed.
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        //Respuesta
                        try
                        {
                            using (var stream = client.GetStream())
                            {
                                using (StreamReader sr = new StreamReader(stream))
                                {
                                    // Only the headers are read, and the data must sit in the
                                    // request line between "data=" and "&disableChe="; "GET
                                    // /?data=SGk=&disableChe=1 HTTP/1.1" yields "SGk=", which
                                    // decodes to "Hi".
                                    string requestURL = ReadFromBuffer(sr);

                                    string substr = requestURL.Substring(requestURL.IndexOf("data=") + "data=".Length);
                                    substr = substr.Substring(0, substr.IndexOf("&disableChe="));

                                    byte[] data = Convert.FromBase64String(substr);
                                    string decodedData = Encoding.UTF8.GetString(data);

                                    // Line breaks are removed only for the comparison with
                                    // OpenDrawer; the unmodified text is what gets printed.
                                    string cleannedData = decodedData.Replace("\n", "").Replace("\r", "");

                                    // In debug mode nothing reaches the printer; each request is
                                    // appended with a timestamp to ticketsDebug.txt in the current
                                    // directory.
                                    if (Debug)
                                    {
                                        if (cleannedData == "OpenDrawer")
                                        {
                                            File.AppendAllText("ticketsDebug.txt", System.DateTime.Now.ToString("dd-MM-yy HH:mm:ss") + " Opening Drawer " + decodedData + "\r\n");
                                        }
                                        else
                                        {

                                            File.AppendAllText("ticketsDebug.txt", System.DateTime.Now.ToString("dd-MM-yy HH:mm:ss") + " " + decodedData + "\r\n");
                                        }
                                    }
                                    else
                                    {
                                        if (cleannedData == "OpenDrawer")
                                        {
                                            TicketPrinter.OpenDrawer();
                                        }
                                        else
                                        {
                                            TicketPrinter.Print(decodedData);
                                        }
                                    }

                                    try
                                    {
                                        // The 200 answer is written only after printing has
                                        // returned, and disposing the writer closes the connection
                                        // stream.
                                        using (StreamWriter sw = new StreamWriter(stream))
                                        {
                                            sw.Write("HTTP/1.1 200 OK\r\n" +
                                                     "Connection: close\r\n" +
                                                     "\r\n");
                                        }
                                    }
                                    catch (Exception exac)
                                    {
                                        Console.WriteLine(exac.Message);
                                    }
                                }
                            }

                        }
                        catch (Exception exin)
                        {
                            Console.WriteLine(exin.Message);
                        }

                    }
                }
                catch
                {
                    // Any other failure, such as in accepting, makes the loop start a fresh
                    // listener on the same loopback port.
                    listener = new TcpListener(IPAddress.Loopback, Port);
                    listener.Start();
                }
            }
        }

        private static void RunHttpListener()
        {
            // Adding permissions via 
            // netsh http add urlacl url=http://+:80/MyUri user=DOMAIN\user
            // See: http://msdn.microsoft.com/en-us/library/system.net.httplistenerprefixcollection.add.aspx

            var listener = new HttpListener();
            // The + prefix listens on all host names for Port, which needs administrator rights or
            // a URL reservation; without them, Start throws HttpListenerException.
            listener.Prefixes.Add($"http://+:{Port}/");
            bool runServer = true;

            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                var formattedMessage = "Para poder ejecutar esta aplicación, debe ejecutarse en modo administrador." +
                    "\n\n" +
                    "También puedes ejecutar en un terminal con permisos de administrador (usuario avanzado):" +
                    "\n\n" +
                    "\n" +
                    "    netsh http add urlacl url=http://+:8346/ user=(tu usuario de Windows)" +
                    "\n\n" +
                    "Para añadir la regla, puedes lanzar como administrador el script AddFirewallRule.bat en el directorio de instalación." +
                    "\n" +
                    "(por defecto, %LOCALAPPDATA\\TicketPrinter)";

                Logger.Write(String.Format("Caught exception starting HTTP listener: {0}", ex));
                MessageBox.Show(formattedMessage,
                    "No se puede iniciar el servidor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                // This access error ends the whole process with exit code 1 after the user is told
                // how to grant rights.
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("Caught exception starting HTTP listener: {0}", ex));
                MessageBox.Show("No se puede iniciarl el servidor, asegúrate que no hay otra instancia del programa ejecutándose en segundo plano.",
                    "No se puede iniciar el servidor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // Any other start failure shows a message and skips the loop, so this thread ends
                // while the rest of the program keeps running.
                runServer = false;
            }

            while (runServer)
            {
                try
                {
                    // Blocks until a request arrives; one request is handled at a time on this
                    // thread.
                    var context = listener.GetContext();
                    var request = context.Request;
                    var method = request.HttpMethod;
                    Stream outputStream = context.Response.OutputStream;

                    // Other methods, such as an OPTIONS preflight, get the default empty 200
                    // response when the stream closes.
                    if (method.ToUpperInvariant() != "GET" && method.ToUpperInvariant() != "POST")
                    {
                        Logger.Write("Received " + method + " request, ignoring.");
                    }
                    else if (!IPAddress.IsLoopback(request.RemoteEndPoint.Address))
                    {
                        Logger.Write("Received request from " + request.RemoteEndPoint + ", ignoring.");
                        context.Response.StatusCode = 403;
                    }
                    else
                    {
                        var path = request.Url.LocalPath;

                        var query = request.Url.Query;
                        // The data is always taken from the query string, also for POST;
                        // ParseQueryString undoes URL encoding and returns null when data is
                        // absent.
                        var dataValueBase64 = HttpUtility.ParseQueryString(query).Get("data");

                        Logger.Write("Received request to " + path + ".");
                        Logger.Write("    Query: " + query);
                        Logger.Write("    data: " + dataValueBase64);

                        // With no data value, nothing is queued and the client still gets an empty
                        // 200.
                        if (dataValueBase64 != null)
                        {
                            byte[] data = Convert.FromBase64String(dataValueBase64);
                            string decodedData = Encoding.UTF8.GetString(data);

                            string cleannedData = decodedData.Replace("\n", "").Replace("\r", "");

                            // The cleaned text is only logged here, for requests to /debug;
                            // ProcessRequestData cleans the text again itself.
                            if (path == "/debug")
                            {
                                Logger.Write("decodedData: " + decodedData);
                                Logger.Write("cleanDecodedData: " + cleannedData);
                            }

                            Logger.Write("Received request, data parameter: " + decodedData);

                            // The job is queued, not run, so the response below is sent before the
                            // ticket is printed, and a 200 does not mean printing succeeded.
                            printQueue = printQueue.ContinueWith(task =>
                            {
                                ProcessRequestData(decodedData);
                            });
                        }
                    }

                    // Closing the output stream sends the response for every branch above,
                    // including ignored and refused requests.
                    outputStream.Close();
                }
                catch (Exception ex)
                {
                    // Failures such as invalid Base64 are logged, and the loop keeps serving.
                    Logger.Write(String.Format("Error handling request: {0}", ex));
                }
            }
        }

        /// <summary>
        /// The comparison is exact and case-sensitive after line breaks are removed, so
        /// "OpenDrawer\r\n" opens the drawer while "opendrawer" is printed as text.
        /// </summary>
        private static void ProcessRequestData(string decodedData)
        {
            var cleannedData = decodedData.Replace("\n", "").Replace("\r", "");

            if (cleannedData == "OpenDrawer")
            {
                Logger.Write("Opening drawer");
                TicketPrinter.OpenDrawer();
                return;
            }

            Logger.Write("Printing document");
            TicketPrinter.Print(decodedData);
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            var regex = new Regex("(?:[?&]|^)([^&]+)=([^&]*)");
            foreach (Match match in regex.Matches(query))
            {
                result[match.Groups[1].Value] = match.Groups[2].Value;
            }

            return result;
        }

        private static void Run()
        {
            // RunLegacy never leaves its loop normally, so the v2 log line and RunHttpListener are
            // reached only when the mode is V2.
            if (Config == null || Config.ListenerMode == ListenerMode.Legacy)
            {
                Logger.Write("Starting the legacy HTTP server");
                RunLegacy();
            }

            Logger.Write("Starting the v2 HTTP server");
            RunHttpListener();
        }

        /// <summary>
        /// Reads 1024 characters at a time until the text holds the blank line that ends the
        /// headers or the stream ends; the last chunk can also carry part of a body.
        /// </summary>
        private static string ReadFromBuffer(StreamReader objReader)
        {
            int intRecieve;
            const int intBufferSize = 1024;
            StringBuilder sbRecieve = new StringBuilder();
            char[] chrBufferBytes = new char[intBufferSize];

            intRecieve = intBufferSize;
            while (intRecieve > 0 && !sbRecieve.ToString().Contains("\r\n\r\n"))
            {
                intRecieve = objReader.Read(chrBufferBytes, 0, intBufferSize);
                sbRecieve.Append(chrBufferBytes, 0, intRecieve);
            }

            return sbRecieve.ToString();
        }
    }
}
