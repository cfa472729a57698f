/*
 * Drives the reader through pcsc-lite. InitReader stores the reader handle and asks SCardStatus
 * for the active protocol. TransmitCommand sends one APDU under that protocol and splits the reply
 * into data and a status word. Every PC/SC result goes through CheckReaderResult, which turns any
 * nonzero code into a DownloadHandlerException. TransmitCommand reads the two fields InitReader
 * sets, so InitReader must run first.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenmerex.SecureDownloader
{
    public sealed partial class DownloadHandler
    {
        // pcsc-lite declares SCARDHANDLE, DWORD and both fields of SCARD_IO_REQUEST as C long.
        [StructLayout(LayoutKind.Sequential)]
        private struct SCARD_IO_REQUEST
        {
            /// <summary>
            /// IntPtr has the width of a C long on Linux, so this layout matches on both 32- and
            /// 64-bit builds.
            /// </summary>
            public IntPtr dwProtocol;
            public IntPtr cbPciLength;
        }

        [DllImport("libpcsclite.so.1")]
        private static extern int SCardStatus(IntPtr hCard, IntPtr mszReaderName, IntPtr pcchReaderLen,
            out IntPtr pdwState, out IntPtr pdwProtocol, IntPtr pbAtr, IntPtr pcbAtrLen);

        [DllImport("libpcsclite.so.1")]
        private static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer,
            IntPtr cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);

        private void InitReader(uint hReader)
        {
            IntPtr state;
            IntPtr protocol;

            m_hReader = hReader;

            // pcsc-lite hands out 32-bit handles: widen them back as it does
            CheckReaderResult(SCardStatus((IntPtr)(int)m_hReader, IntPtr.Zero, IntPtr.Zero, out state, out protocol, IntPtr.Zero, IntPtr.Zero));

            // Kept for the send PCI that TransmitCommand builds for each command.
            m_dwActiveProtocol = (uint)protocol;
        }

        private int TransmitCommand(byte[] apdu, ref byte[] response)
        {
            SCARD_IO_REQUEST sendPci;
            // The caller allocates response, and its length tells SCardTransmit how much room
            // there is; receivedLength then comes back holding the number of bytes written.
            IntPtr receivedLength = (IntPtr)response.Length;
            int received;

            sendPci.dwProtocol = (IntPtr)m_dwActiveProtocol;
            // 16 bytes on a 64-bit build: two 8-byte fields.
            sendPci.cbPciLength = (IntPtr)Marshal.SizeOf(typeof(SCARD_IO_REQUEST));

            CheckReaderResult(SCardTransmit((IntPtr)(int)m_hReader, ref sendPci, apdu, (IntPtr)apdu.Length, IntPtr.Zero, response, ref receivedLength));

            // the status word SW1 SW2 closes the response; the data before it stays in response
            received = (int)receivedLength;
            // For example, a 6-byte reply 09 02 01 12 90 00 gives status 0x9000, and response is
            // cut down to its first 4 bytes.
            int status = (response[received - 2] << 8) | response[received - 1];
            Array.Resize(ref response, received - 2);

            return status;
        }

        private static void CheckReaderResult(int result)
        {
            if (result != 0)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.ReaderCommunicationError,
                    String.Format("PC/SC error 0x{0:X8}.", result));
            }
        }
    }
}
