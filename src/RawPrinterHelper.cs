using System;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using System.Text;

namespace TicketPrinterUtil
{
    /// <summary>
    /// Wraps winspool calls that hand a byte buffer to a print queue as a RAW document, so escape
    /// commands reach the printer unchanged.
    /// </summary>
    internal sealed class RawPrinterHelper
    {
        #region Structures and API declarions:
        /// <summary>
        /// Sequential layout keeps the field order the native structure expects: document name,
        /// output file, data type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        } // C# equivalent of the _DOC_INFO_1 structure.



        #region Dll Imports

        // SetLastError = true allows you to use Marshal.GetLastWin32Error().
        // CharSet.Ansi specifies to marshal strings as ANSI.

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, long pd);

        // SetLastError = true allows you to use Marshal.GetLastWin32Error().
        // ExactSpelling = true is logical here because there is only one version of this API call.

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        // SetLastError = true allows you to use Marshal.GetLastWin32Error().
        // CharSet.Ansi specifies to marshal strings as ANSI.
        // ExactSpelling = true is logical here because there is only one version of
        // StartDocPrinter.

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi,
         ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level,
            [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        // SetLastError = true allows you to use Marshal.GetLastWin32Error().
        // ExactSpelling = true is logical here because there is only one version of this API call.

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        // SetLastError = true allows you to use Marshal.GetLastWin32Error().
        // ExactSpelling = true is logical here because there is only one version of this API call.

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        // SetLastError = true allows you to use Marshal.GetLastWin32Error().
        // ExactSpelling = true is logical here because there is only one version of this API call.

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        // SetLastError = true allows you to use Marshal.GetLastWin32Error().
        // ExactSpelling = true is logical here because there is only one version of this API call.

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);
        #endregion
        #endregion

        // SendManagedBytesToPrinter()
        // When the function is given a printer name and a managed array
        // of bytes, the function sends those bytes to the print queue.
        // Returns true, or throws an ApplicationException on error.
        public static bool SendManagedBytesToPrinter(string szPrinterName, byte[] bytes)
        {
            // Every failure surfaces as ApplicationException, so callers never see a false return.
            try
            {
                int dwCount = bytes.Length;
                // WritePrinter takes a pointer, so the bytes are copied to unmanaged memory and
                // freed right after the send.
                IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(dwCount);
                Marshal.Copy(bytes, 0, pUnmanagedBytes, dwCount);
                bool bSuccess = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, dwCount);
                Marshal.FreeCoTaskMem(pUnmanagedBytes);
                // This throw is inside the try, so the caller gets an ApplicationException
                // wrapping another one.
                if (!bSuccess)
                    throw new ApplicationException("Printing Error");
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Printing Error", ex);
            }
        }

        // SendBytesToPrinter()
        // When the function is given a printer name and a pointer to
        // an array of bytes, the function sends those bytes to the print queue.
        // Returns true on success, false on failure.
        public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            Int32 dwError = 0, dwWritten = 0;
            IntPtr hPrinter = new IntPtr(0);
            DOCINFOA di = new DOCINFOA();
            bool bSuccess = false; // Assume failure unless you specifically succeed.

            di.pDocName = "Velrenor";
            // The RAW data type makes the spooler pass the bytes through without driver rendering.
            // The document name is what shows in the queue.
            di.pDataType = "RAW";

            // Open the printer.
            if (OpenPrinter(szPrinterName, out hPrinter, 0))
            {
                // Start a document.
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    // Start a page.
                    if (StartPagePrinter(hPrinter))
                    {
                        // Write your bytes.
                        bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
                        // Each End/Close call runs whenever its matching Start or Open succeeded,
                        // even if the write failed, so handles are released. Their results are not
                        // checked.
                        EndPagePrinter(hPrinter);
                    }

                    EndDocPrinter(hPrinter);
                }

                ClosePrinter(hPrinter);
            }

            // If you did not succeed, GetLastError may give more information
            // about why not.
            if (bSuccess == false)
            {
                // This is the error from the most recent winspool call, which may be one of the
                // cleanup calls.
                dwError = Marshal.GetLastWin32Error();
                Logger.Write(String.Format("SendBytesToPrinter operation failed, last err: {0}", dwError));
            }

            return bSuccess;
        }


        /// <summary>
        /// Reads the whole file into memory. Convert.ToInt32 throws OverflowException for files
        /// over int.MaxValue bytes.
        /// </summary>
        public static bool SendFileToPrinter(string szPrinterName, string szFileName)
        {
            // Open the file.
            System.IO.FileStream fs = new System.IO.FileStream(szFileName, System.IO.FileMode.Open);
            // Create a BinaryReader on the file.
            System.IO.BinaryReader br = new System.IO.BinaryReader(fs);

            Byte[] bytes = new Byte[fs.Length];
            bool bSuccess = false;
            // Unmanaged pointer.
            IntPtr pUnmanagedBytes = new IntPtr(0);
            int nLength = Convert.ToInt32(fs.Length);
            // Read contents of the file into the array.
            bytes = br.ReadBytes(nLength);
            // Allocate some unmanaged memory for those bytes.
            pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            // Copy the managed byte array into the unmanaged array.
            Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
            // Send the unmanaged bytes to the printer.
            bSuccess = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);
            // Free the unmanaged memory that you allocated earlier.
            Marshal.FreeCoTaskMem(pUnmanagedBytes);
            return bSuccess;
        }

        /// <summary>
        /// Text is encoded as code page 437 before sending. The method returns true or throws
        /// ApplicationException; a null string also ends up wrapped.
        /// </summary>
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            try
            {
                var bytes = SerializeString(szString);
                SendManagedBytesToPrinter(szPrinterName, bytes);

                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Printing Error", ex);
            }
        }

        /// <summary>
        /// One shared instance. Characters with no mapping in this code page become "?" under the
        /// default replacement fallback.
        /// </summary>
        private static Encoding cp437 = Encoding.GetEncoding("IBM437");

        public static byte[] SerializeString(string str)
        {
            // The lock serializes encoding calls on the shared instance.
            lock (cp437)
            {
                // The standard unicode encoding is one byte for ASCII Chars
                // and two bytes for everything else, including accents.
                // UTF-8 encoding, which is being suggested all over the
                // interwebs, is the same as Unicode encoding for
                // ASCII Characters but actually expands the size using a
                // series of bytes for EVERY OTHER. Yikes.
                // CP 437 is suggested as one of the best at handling
                // the widest variety of accents.
                // You can try UTF8 to see how yuou get extra characters.

                // Do not use other encoding options, these will just encode
                // the extra characters into something unrecognizable, along
                // with UTF8.
                return cp437.GetBytes(str);
            }
        }// SerializeString
    }
}
