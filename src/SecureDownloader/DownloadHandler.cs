/*
 * Loads a verified PKCS #7 package into a reader. The factories read the package from a file, URL,
 * stream or buffer. The constructor accepts it only if the PKCS #7 structure, signer certificate
 * and chain verify and the init block parses as TLV. SendToReader queries the reader's feature
 * list and properties, refuses same-version OS loads and unsupported platforms, then calls
 * UploadSignedData. That method sends the init block, each certificate's signature and body, the
 * file signature, the digest set and the content, split into numbered 128-byte blocks with a
 * 12-bit checksum.
 */
using System.Text;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System;
using Zenmerex.PKCS;

namespace Zenmerex.SecureDownloader
{
    public sealed partial class DownloadHandler
    {
        /// <summary>
        /// Source of every certificate, signature, digest set and content that the upload sends.
        /// </summary>
        private PKCS7 m_pkcs7File;
        /// <summary>
        /// Reader feature TLVs by tag; the first byte of the 0x80 value and of the 0x83 value
        /// become the fourth command byte of the property query and of every load command, so
        /// InitFeatureList must run before either.
        /// </summary>
        private Dictionary<byte, byte[]> m_featureList;
        private byte[] m_initBlock;
        /// <summary>
        /// Init block as tag-to-value pairs; SendToReader reads the DownloadType, Version,
        /// PlatformID and Name tags from it.
        /// </summary>
        private Dictionary<byte, byte[]> m_initBlockTlv;
        private uint m_hReader;
        private uint m_dwActiveProtocol;

        /// <summary>
        /// The checks short-circuit, so the chain check runs only after both structure checks pass;
        /// any failure throws FileIntegrityError. An unreadable or unparsable init block throws
        /// FileContentError. The empty branch is the success path, leaving the parsed block in
        /// m_initBlockTlv.
        /// </summary>
        private DownloadHandler(PKCS7 pkcs7File)
        {
            m_pkcs7File = pkcs7File;
            m_featureList = null;
            m_initBlock = null;
            m_initBlockTlv = null;
            m_hReader = 0;
            m_dwActiveProtocol = 0;

            if (pkcs7File.VerifyPKCS7Structure() && pkcs7File.VerifyX509Structure() && pkcs7File.VerifyX509Chain())
            {

                if ((m_pkcs7File.GetInitBlock(ref m_initBlock) != false) && (m_initBlockTlv = TLV.GetTLVDictionary(m_initBlock)) != null)
                {

                }
                else
                {
                    throw new DownloadHandlerException(DownloadHandlerException.Category.FileContentError,
                        "Failed to retrieve Init Block.");
                }
            }
            else
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileIntegrityError, "Invalid file.");
            }
        }

        /// <summary>
        /// Leaves every field at its default value.
        /// </summary>
        private DownloadHandler()
        {

        }

        /// <summary>
        /// A read error recorded by PKCS7 is raised as an exception. Verification failures from the
        /// constructor pass through with their own category; every other exception becomes
        /// FileReadError.
        /// </summary>
        public static DownloadHandler CreateFromFile(string strFileName)
        {
            PKCS7 pkcs7File = null;

            try
            {
                pkcs7File = new PKCS7(strFileName);

                if (!String.IsNullOrEmpty(pkcs7File.Error))
                {
                    throw new Exception(pkcs7File.Error);
                }

                return new DownloadHandler(pkcs7File);
            }
            catch (DownloadHandlerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileReadError,
                                                       e.Message);
            }
        }

        /// <summary>
        /// WebClient errors are raised outside any try block, so they reach the caller unwrapped;
        /// the bytes are then handled by CreateFromBuffer.
        /// </summary>
        public static DownloadHandler CreateFromURL(string strURL)
        {
            byte[] downloadBuffer = null;

            using (WebClient webClient = new WebClient())
            {
                downloadBuffer = webClient.DownloadData(strURL);
            }

            return CreateFromBuffer(downloadBuffer);
        }

        /// <summary>
        /// Same steps as CreateFromFile; the PKCS7 stream constructor closes the stream whether or
        /// not the read succeeds.
        /// </summary>
        public static DownloadHandler CreateFromStream(Stream stream)
        {
            PKCS7 pkcs7File = null;

            try
            {
                pkcs7File = new PKCS7(stream);

                if (!String.IsNullOrEmpty(pkcs7File.Error))
                    throw new Exception(pkcs7File.Error);

                return new DownloadHandler(pkcs7File);
            }
            catch (DownloadHandlerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileReadError, e.Message);
            }
        }

        /// <summary>
        /// An array never sets Error, so only the verification in the constructor can reject the
        /// buffer's contents.
        /// </summary>
        public static DownloadHandler CreateFromBuffer(byte[] buffer)
        {
            PKCS7 pkcs7File = null;

            try
            {
                pkcs7File = new PKCS7(buffer);

                if (!String.IsNullOrEmpty(pkcs7File.Error))
                {
                    throw new Exception(pkcs7File.Error);
                }

                return new DownloadHandler(pkcs7File);
            }
            catch (DownloadHandlerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileReadError, e.Message);
            }
        }

        /// <summary>
        /// The reader handle and feature list are set up before GetOSAndPlatform and the load
        /// commands use them. DownloadHandlerException passes through; any other failure, such as a
        /// missing Version or Name tag, becomes UnspecifiedError.
        /// </summary>
        public void SendToReader(uint hReader)
        {
            byte platformID = 0;
            ushort osVersion = 0;
            byte[] downloadType = null;
            bool platformSupported;
            byte[] platformIDList = null;          

            try
            {

                InitReader(hReader);
                InitFeatureList();

                GetOSAndPlatform(ref osVersion, ref platformID);

                downloadType = m_initBlockTlv.ContainsKey((byte)Tags.DownloadType) ? m_initBlockTlv[(byte)Tags.DownloadType] : new byte[0];

                if (downloadType.Length < 1)
                {
                    throw new DownloadHandlerException(DownloadHandlerException.Category.FileContentError,
                        String.Format( "Download type tag [0x{0:X2}] not found.", (byte)Tags.DownloadType)
                            );
                }

                // Download type 0 with an init-block version equal to the reader's OS version
                // means no load is needed; the Version tag holds ASCII decimal digits, so "12"
                // matches a reader reporting OS byte 0x12.
                if ((downloadType[0] == 0) && (ushort.Parse(Encoding.ASCII.GetString(m_initBlockTlv[(byte)Tags.Version])) == osVersion))
                {
                    throw new DownloadHandlerException(DownloadHandlerException.Category.SameOSVersionInfo, "OS already up-to-date.");
                }

                // Without a PlatformID tag every platform is accepted. With one, each byte is a
                // permitted ID and the upload runs once at the first match: for list 01 04 and
                // reader platform 04 the second byte triggers it.
                if (m_initBlockTlv.ContainsKey((byte)Tags.PlatformID))
                {
                    platformIDList = m_initBlockTlv[(byte)Tags.PlatformID];
                    platformSupported = false;

                    foreach (byte p in platformIDList)
                    {
                        if (p == platformID)
                        {
                            UploadSignedData(m_pkcs7File);
                            platformSupported = true;
                            break;
                        }
                    }

                    if (!platformSupported)
                    {
                        throw new DownloadHandlerException(DownloadHandlerException.Category.FileCompatibilityError, String.Format("Reader platform not supported by '{0}'",
                                   Encoding.ASCII.GetString(m_initBlockTlv[(byte)Tags.Name])));
                    }
                }
                else
                {
                    UploadSignedData(m_pkcs7File);
                }
            }
            catch (DownloadHandlerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.UnspecifiedError, e.Message);
            }
        }

        /// <summary>
        /// Only status 0x9000 counts as success, and the parsed list must contain tags 0x83 and
        /// 0x80 because later commands take their fourth byte from them.
        /// </summary>
        private void InitFeatureList()
        {
            byte[] apdu;
            int status;
            byte[] buffer = null;

            apdu = null;
            buffer = new byte[258];

            apdu = new byte[5];
            apdu[0] = 0xF1;
            apdu[1] = 0x95;
            apdu[2] = 0xF7;
            apdu[3] = 0xFE;
            apdu[4] = 0x00;

            status = TransmitCommand(apdu, ref  buffer);

            if (status == 0x9000)
            {
                m_featureList = TLV.GetTLVDictionary(buffer);

                if (m_featureList == null)
                {
                    throw new DownloadHandlerException(DownloadHandlerException.Category.ReaderFirmwareError, 
                        "Feature list not supported by reader.");
                }

                if (!m_featureList.ContainsKey(0x83))
                {
                    throw new DownloadHandlerException(DownloadHandlerException.Category.ReaderFirmwareError, 
                        "Secure download [tag 0x83] not supported by reader.");
                }

                if (!m_featureList.ContainsKey(0x80))
                {
                    throw new DownloadHandlerException(DownloadHandlerException.Category.ReaderFirmwareError, 
                        "Reader Properties [tag 0x80] not supported by reader.");
                }
            }
            else
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.ReaderCommunicationError,
                    String.Format("Feature list retrieval failed with status code 0x{0:X4}.", status));
            }
        }

        /// <summary>
        /// Reads tag 0x09 of the property reply, where byte 0 is the platform ID and byte 1 the OS
        /// version; a reply without that tag throws KeyNotFoundException.
        /// </summary>
        private void GetOSAndPlatform(ref ushort osVersion, ref byte platformID)
        {
            byte[] apdu;
            int status;
            byte[] apduResponse = null;
            byte[] properties = null;

            apdu = null;
            properties = null;
            apduResponse = new byte[258];
            apdu = new byte[5];
            apdu[0] = 0xF1;
            apdu[1] = 0x95;
            apdu[2] = 0xF7;
            apdu[3] = m_featureList[0x80][0];
            apdu[4] = 0x00; 

            status = TransmitCommand(apdu, ref apduResponse);

            if (status == 0x9000)
            {

                properties = TLV.GetTLVDictionary(apduResponse)[0x09];
                // The byte is printed as hex digits and then parsed as decimal, so 0x12 becomes
                // "12" and then 12, matching the ASCII version in the init block.
                osVersion = ushort.Parse(String.Format("{0:X}", properties[1]));
                platformID = properties[0];
            }
            else
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.ReaderFirmwareError,
                    String.Format("Reader properties retrieval failed with status code 0x{0:X4}.", status));
            }
        }

        /// <summary>
        /// The send order is fixed: init block, then for certificates 1 to count-1 a signature
        /// followed by the certificate body, then the file signature, the digest set and last the
        /// content. With three certificates i takes 1 and 2, so certificate 0 is never sent; with
        /// one, the loop is skipped.
        /// </summary>
        private void UploadSignedData(PKCS7 signedData)
        {
            int count;
            int i;
            byte[] signatureData;
            byte[] setOfDigests;
            byte[] contentData;

            byte[] cert = null;
            byte[] signature = null;
            signatureData = null;
            setOfDigests = null;
            contentData = null;

            InitializeDownload(signedData);

            count = signedData.GetCertificationCollection();

            // A negative count means the file had no certificate (-1) or the import failed (-2).
            if (count < 0)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileContentError, "Failed to retrieve certificate list.");
            }

            if (count > 1)
            {
                for (i = 1; i <= count - 1; i++)
                {
                    if (signedData.GetCertAndSignature(i, ref cert, ref signature) != false)
                    {

                        LoadSignature(signature);
                        LoadCertificate(cert);
                    }
                    else
                    {
                        throw new DownloadHandlerException(DownloadHandlerException.Category.FileContentError, "Failed to retrieve certificate or signature.");
                    }
                }
            }

            if (signedData.GetSignature(ref signatureData) == 0)
            {
                LoadSignature(signatureData);
            }
            else
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileContentError, "Failed to retrieve signature.");
            }

            setOfDigests = new byte[128];

            if (signedData.GetSetOfDigests(ref setOfDigests, null) != false)
            {
                LoadSetOfDigests(setOfDigests);
            }
            else
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileContentError, "Failed to retrieve set of digests.");
            }

            if (signedData.GetDataContent(ref contentData) == 0)
            {
                UploadContent(contentData);
            }
            else
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileContentError, "Failed to retrieve content.");
            }
        }

        /// <summary>
        /// The init block goes out as one load command without splitting, so its length must fit
        /// the one-byte length field that SendSecureLoadAPDU writes.
        /// </summary>
        private void InitializeDownload(PKCS7 signedData)
        {
            byte[] initBlock = null;

            if (signedData.GetInitBlock(ref initBlock) == false)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.FileContentError, "Failed to retrieve Init Block.");
            }

            SendSecureLoadAPDU(initBlock);
        }

        /// <summary>
        /// Keeps the inner error category and prefixes the message; other errors become
        /// UnspecifiedError. The certificate, digest and content loaders follow the same pattern
        /// with their own tag pairs.
        /// </summary>
        private void LoadSignature(byte[] signature)
        {
            try
            {
                LoadSequence((byte)Tags.Signature, (byte)Tags.SignatureComplete, signature);
            }
            catch (DownloadHandlerException e)
            {
                throw new DownloadHandlerException(e.ErrorCategory_int,
                                             String.Format( "Failed to load signature: {0}", e.Message));
            }
            catch (Exception e)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.UnspecifiedError,
                                              string.Format("Failed to load signature: {0}", e.Message));
            }
        }

        private void LoadCertificate(byte[] certificate)
        {
            try
            {
                LoadSequence((byte)Tags.Certificate, (byte)Tags.CertificateComplete, certificate);
            }
            catch (DownloadHandlerException e)
            {
                throw new DownloadHandlerException(e.ErrorCategory_int, String.Format("Failed to load certificate: {0}", e.Message));
            }
            catch (Exception e)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.UnspecifiedError, String.Format("Failed to load certificate: {0}", e.Message));

            }
        }

        private void LoadSetOfDigests(byte[] setOfDigests)
        {
            try
            {
                LoadSequence((byte)Tags.SetOfDigests, (byte)Tags.SetOfDigestsComplete, setOfDigests);
            }
            catch (DownloadHandlerException e)
            {
                throw new DownloadHandlerException(e.ErrorCategory_int, String.Format("Failed to load digests: {0}", e.Message));
            }
            catch (Exception e)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.UnspecifiedError, String.Format("Failed to load digests: {0}", e.Message));

            }
        }

        private void UploadContent(byte[] content)
        {
            try
            {
                LoadSequence((byte)Tags.Download, (byte)Tags.DownloadComplete, content);
            }
            catch (DownloadHandlerException e)
            {
                throw new DownloadHandlerException(e.ErrorCategory_int, String.Format("Failed to load content: {0}", e.Message));

            }
            catch (Exception e)
            {
                throw new DownloadHandlerException(DownloadHandlerException.Category.UnspecifiedError, String.Format("Failed to load content: {0}", e.Message));
            }
        }

        /// <summary>
        /// Each block is framed as start tag, length byte, then what AddALDC appends, and an end
        /// tag with a zero byte closes the sequence. Example: 300 bytes go as blocks of 128, 128
        /// and 44 numbered 0, 1 and 2; the first has length byte 133 and is 135 bytes long. Empty
        /// data sends only the end command.
        /// </summary>
        private void LoadSequence(byte startTag, byte endTag, byte[] sequence)
        {
            List<byte> apdu;
            int sequenceNumber;
            byte[] block; 
            byte[] completionData;

            apdu = null;
            completionData = null;

            for (sequenceNumber = 0; (block = GetBlock(sequenceNumber, sequence)) != null; sequenceNumber++)
            {
                apdu = new List<byte>(135);

                apdu.Add(startTag);
                // Placeholder, patched once AddALDC reports how many bytes it appended.
                apdu.Add(0);
                byte len = (byte)AddALDC(apdu, (ushort)sequenceNumber, block);
                apdu[1] = len;
                 
                SendSecureLoadAPDU(apdu.ToArray());
            }

            completionData = new byte[2];

            completionData[0] = endTag;
            completionData[1] = 0x00;

            SendSecureLoadAPDU(completionData);
        }

        /// <summary>
        /// The command is three fixed bytes, the first byte of feature tag 0x83, a one-byte data
        /// length, then the data. Only status 0x9000 returns normally; every other status throws
        /// ReaderUpgradeError with the mapped text, or with the hex status when unmapped.
        /// </summary>
        private void SendSecureLoadAPDU(byte[] dataField)
        {
            String errorMessage;
            List<byte> apdu = null;
            int status;
            byte[] response = null;

           
            errorMessage = null;
            apdu = new List<byte>(dataField.Length + 5);
            response = new byte[2];


            apdu.Add(0xF1);
            apdu.Add(0x95);
            apdu.Add(0xF7);
            apdu.Add(m_featureList[0x83][0]);
            // Only the low byte of the length is kept; blocks from LoadSequence are at most 135
            // bytes.
            apdu.Add((byte)dataField.Length);
            apdu.AddRange(dataField);

            status = TransmitCommand(apdu.ToArray(), ref response);

            switch (status)
            {
                case 0x9000:
                    break;
                case 0x6920:
                    errorMessage = "Load Error : User Denied.";
                    break;
                case 0x6921:
                    errorMessage = "Load Error : User Time-Out.";
                    break;
                case 0x6922:
                    errorMessage = "Load Error : Certificate incorrect.";
                    break;
                case 0x6923:
                    errorMessage = "Load Error : Sequence violation.";
                    break;
                case 0x6924:
                    errorMessage = "Load Error : New binary does not match certificate.";
                    break;
                case 0x6925:
                    errorMessage = "Load Error : CRC Error.";
                    break;
                case 0x6926:
                    errorMessage = "Load Error : Sequence number error.";
                    break;
                case 0x6927:
                    errorMessage = "Load Error : Certificate error, failed activation.";
                    break;
                case 0x6A80:
                    errorMessage = "Load Error : Required data field is not present.";
                    break;
                default:
                    errorMessage = String.Format("Load Error : Unknown status {0:X4}.", status);
                    break;
            }

            if (errorMessage != null)
                throw new DownloadHandlerException(DownloadHandlerException.Category.ReaderUpgradeError, errorMessage);
        }

        /// <summary>
        /// Returns block sequenceNumber, at most 128 bytes, or null past the end. With 300 bytes,
        /// block 2 starts at 256 and holds 44 bytes; block 3 would start at 384, giving a negative
        /// length and null.
        /// </summary>
        private byte[] GetBlock(int sequenceNumber, byte[] data)
        {
            byte[] block = null;

            int start = sequenceNumber * 128;
            int length = data.Length - start > 128 ? 128 : data.Length - start;

            if (length > 0)
            {
                block = new byte[length];

                Array.Copy(data, start, block, 0, length);
            }

            return block;
        }

        /// <summary>
        /// Appends the sequence number low byte first, the block length, the block and a checksum,
        /// and returns the bytes added: 3 + data length + 2, so 133 for a full block. Each byte's
        /// high nibble, then its low nibble, is XORed into crc, followed by four right shifts that
        /// XOR in 0x0F01 whenever the bit shifted out was 1.
        /// </summary>
        private int AddALDC(List<byte> target, ushort sequenceNumber, byte[] data)
        {
            int crc;
            int nibbleIndex, i;
            int previous = target.Count;
   
            crc = 0;

            target.Add((byte)(sequenceNumber & 0xFF));
            target.Add((byte)(sequenceNumber >> 8));
            target.Add((byte)data.Length);
            target.AddRange(data);

            // Counting starts at the first appended byte, so the tag and length already in target
            // are not covered; even indices are high nibbles.
            for (nibbleIndex = previous * 2; nibbleIndex < target.Count * 2; nibbleIndex++)
            {
                if ((nibbleIndex & 0x01) != 0)
                {
                    crc ^= target[nibbleIndex / 2] & 0x0F;
                }
                else
                {
                    crc ^= ((target[nibbleIndex / 2] >> 4) & 0x0F);
                }

                // crc stays below 0x1000, since a shifted value is below 0x800 and XOR with 0x0F01
                // or a nibble cannot set bit 12. From crc 0 and nibble 1 the four steps give
                // 0x0F01, 0x881, 0xB41 and 0xAA1.
                for (i = 0; i < 4; i++)
                {
                    if ((crc & 0x01) != 0)
                    {
                        crc = (crc >> 1) ^ 0x0F01;
                    }
                    else
                    {
                        crc = crc >> 1;
                    }
                }
            }

            // Stored low byte first; masking the second byte to four bits loses nothing because
            // crc fits in twelve bits.
            target.Add((byte)(crc & 0xFF));
            target.Add((byte)((crc >> 8) & 0x0F));

            return target.Count - previous;
        }

        /// <summary>
        /// Load tags come in pairs whose completion tag is the start tag plus one; the low values
        /// are keys inside the init block TLV.
        /// </summary>
        private enum Tags
        {
            CertificateComplete = 0x41,
            Certificate = 0x40,
            SignatureComplete = 0x31,
            Signature = 0x30,
            SetOfDigestsComplete = 0x51,
            SetOfDigests = 0x50,
            DownloadComplete = 0x21,
            Download = 0x20,
            Version = 0x03,
            Name = 0x02,
            PlatformID = 0x08,
            AcceptKey = 0x06,
            DownloadType = 0x07,
            Command = 0x01,
        }
    }
}
