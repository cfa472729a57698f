// Uploads a signed firmware package to a smart-card reader:
//   Example <package file or http(s) URL> <reader name>
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Zenmerex.SecureDownloader;

namespace Zenmerex.Example
{
    public static class Program
    {
        /// <summary>
        /// PC/SC values: system scope, shared access, and T=0 or T=1 as the bit mask 1 | 2.
        /// </summary>
        private const int SCARD_SCOPE_SYSTEM = 2;
        private const int SCARD_SHARE_SHARED = 2;
        private const int SCARD_PROTOCOL_T0_OR_T1 = 3;

        [DllImport("libpcsclite.so.1")]
        private static extern int SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("libpcsclite.so.1")]
        private static extern int SCardConnect(IntPtr hContext, string szReader, IntPtr dwShareMode,
            IntPtr dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

        /// <summary>
        /// args[0] is the package path or URL and args[1] the reader name; exit code 1 means one of
        /// the two caught errors.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // The reader is connected before the package is loaded, so a missing reader fails
                // without fetching anything.
                uint hReader = Connect(args[1]);
                DownloadHandler handler = args[0].StartsWith("http://") || args[0].StartsWith("https://")
                    ? DownloadHandler.CreateFromURL(args[0])
                    : DownloadHandler.CreateFromFile(args[0]);

                handler.SendToReader(hReader);
                Console.WriteLine("Package uploaded.");
                return 0;
            }
            catch (DownloadHandlerException e)
            {
                Console.Error.WriteLine("Error {0}: {1}", e.ErrorCategory, e.Message);
                return 1;
            }
            catch (InvalidOperationException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>Connects to the named reader, waiting up to 5 seconds for its card.</summary>
        public static uint Connect(string readerName)
        {
            IntPtr context;
            IntPtr card;
            IntPtr protocol;
            int result = SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context);

            if (result == 0)
            {
                for (int tries = 0; tries < 50; tries++)
                {
                    // A failed connect, such as no card present yet, is retried every 100 ms, 50
                    // times: the 5-second wait.
                    result = SCardConnect(context, readerName, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0_OR_T1, out card, out protocol);

                    if (result == 0)
                    {
                        // Narrowed to uint for DownloadHandler, which widens it back through int.
                        return (uint)card.ToInt64();
                    }

                    Thread.Sleep(100);
                }
            }

            // result holds the last failure: the context error if that call failed, else the last
            // connect error, in eight hex digits.
            throw new InvalidOperationException(String.Format("Cannot connect to reader '{0}': PC/SC error 0x{1:X8}.", readerName, result));
        }
    }
}
