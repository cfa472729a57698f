/*
 * Carries a categorized downloader failure by pairing a message with a numeric category code, kept
 * internally as an enum and exposed publicly as a plain int.
 */
using System;

namespace Zenmerex.SecureDownloader
{
    public class DownloadHandlerException : Exception
    {
        /// <summary>
        /// Codes in the 100s concern the file, 110s the reader, 200 is informational, and 999 is
        /// the catch-all.
        /// </summary>
        internal enum Category
        {
            FileReadError = 100,
            FileIntegrityError = 101,
            FileContentError = 102,
            FileCompatibilityError = 103,

            ReaderCommunicationError = 110,
            ReaderFirmwareError = 111,
            ReaderUpgradeError = 112,

            SameOSVersionInfo = 200,

            UnspecifiedError = 999,
           
        }

        private Category m_category;

        internal DownloadHandlerException(Category category, string message)
            : base(message)
        {
            m_category = category;
        }

        internal Category ErrorCategory_int
        {
            get
            {
                return m_category;
            }
        }

        public int ErrorCategory
        {
            get
            {
                return (int) m_category;
            }
        }
    }
}
