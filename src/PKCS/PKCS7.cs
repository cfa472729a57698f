/*
 * Wraps the raw bytes of a PKCS #7 signed-data file and answers questions about them. The
 * constructors load the bytes from an array, a stream or a path, and record any read failure in
 * Error instead of throwing. GetSignature and GetDataContent parse the bytes again with
 * BouncyCastle on each call. GetCertificationCollection imports the embedded certificates into a
 * collection that GetCertAndSignature then reads by index, so it must be called first.
 * VerifyX509Structure and VerifyX509Chain check the signer certificate and the chain against the
 * static expected values, reporting failure as false plus a message in Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;


namespace Zenmerex.PKCS
{
    public partial class PKCS7
    {

        /// <summary>
        /// Signer certificate stored by GetX509Certificate; its Issuer text becomes m_issuer.
        /// </summary>
        X509Certificate m_x509Cert;

        /// <summary>
        /// Issuer name that the IssuerElement indexer searches with Contains, so it must be set
        /// before any indexer read; GetX509Certificate assigns it first.
        /// </summary>
        String m_issuer;
        String m_commonName;
        String m_organization;
        String m_organizationUnit;
        String m_countryCode;
        String m_location;
        /// <summary>
        /// Empty after a successful load; otherwise holds the read exception's message or the
        /// reason the last verification returned false.
        /// </summary>
        string m_error;
        
     
        X509Certificate2Collection m_x509CertCollection;                       // combine intermediate certificates and own cert into a collection     
        
        /// <summary>
        /// Expected values, public and writable; VerifyX509Structure reads X509Version, the
        /// algorithm IDs and name, X509SubjectPublicKeyLength and X509PublicExponent at call time,
        /// so changing them changes what passes.
        /// </summary>
        public static int SD_pkcs7Version;
        public static String SD_dataContentType;
        public static String SD_ContentType;
        public static String SD_signedDataContentType;
        public static int SD_numberOfSigners;
        public static int SD_signerVersion;
        public static String SD_digestAlgorithmID;
        public static String SD_signingAlgorithmID;
        public static int SD_numberOfSignedAttributes;
        public static int SD_numberOfUnsignedAttributes;
        public static int SD_dataContentDigestLength;
        public static int SD_appIDVersionDigestLength;
        public static int SD_appIDVersionLength;
        public static int SD_signatureLength;
        public static int X509Version;
        public static string X509SerialNumber;
        public static string X509SignatureAlgorithmID;
        public static string X509PublicKeyAlgorithmID;
        public static string X509PublicKeyAlgorithmName;
        public static int X509PublicKeyAlgorithmSize;
        public static int X509SubjectPublicKeyLength;
        public static string X509PublicExponent;
        public static int SD_signedHashLength;

        /// <summary>
        /// Shared input of every parser method; null after a failed load, and GetSignature and
        /// GetDataContent return -2 for null or empty data.
        /// </summary>
        private byte[] m_fileData = null;

        static PKCS7()
        {
            SD_signedHashLength = 20;
            X509SubjectPublicKeyLength = 2048;
            X509PublicKeyAlgorithmSize = 270;
            X509Version = 1;
            SD_signatureLength = 256;
            SD_appIDVersionLength = 23;
            SD_appIDVersionDigestLength = 20;
            SD_dataContentDigestLength = 20;
            SD_numberOfUnsignedAttributes = 1;
            SD_numberOfSignedAttributes = 3;
            SD_signerVersion = 1;
            SD_numberOfSigners = 1;
            SD_pkcs7Version = 1;
            SD_dataContentType = "1.2.840.113549.1.7.1";
            SD_ContentType = "1.2.840.113549.1.7.2";
            SD_signedDataContentType = "1.2.840.113549.1.7.1";
            SD_digestAlgorithmID = "1.3.14.3.2.26";
            SD_signingAlgorithmID = "1.2.840.113549.1.1.1";
            X509SerialNumber = "075BCD15";
            X509SignatureAlgorithmID = "1.2.840.113549.1.1.5";
            X509PublicKeyAlgorithmID = "1.2.840.113549.1.1.1";
            X509PublicKeyAlgorithmName = "RSA";
            // Compared as text with the exponent that VerifyX509Structure prints from the key
            // bytes, so it needs the same format: a 0x prefix, uppercase hex and no leading zero.
            X509PublicExponent = "0x10001";
        }
        

        /// <summary>
        /// Stores the caller's array reference as is; a null or empty array surfaces later as -2
        /// from the parser methods, not through Error.
        /// </summary>
        public PKCS7(byte[] fileData)
        {
            this.m_error = "";
            this.m_fileData = fileData;
        }

        /// <summary>
        /// Any read exception goes to Error with m_fileData null, and the finally block closes the
        /// stream in every case, so the caller cannot reuse it.
        /// </summary>
        public PKCS7(Stream stream)
        {
            this.m_error = "";
            this.m_fileData = null;
            byte[] buffer;
            List<byte> readData = null;
            BinaryReader reader = null;

            try
            {
                reader = new BinaryReader(stream);
                readData = new List<byte>(32768);

                // ReadBytes returns an empty array only at end of stream, so the loop ends after
                // the first empty read; a short chunk before it is still appended.
                do
                {
                    buffer = reader.ReadBytes(1024);
                    readData.AddRange(buffer);
                } while (buffer.Length > 0);

                this.m_fileData = readData.ToArray();
                reader.Close();
                readData.Clear();
            }
            catch (Exception ex)
            {
                m_error = ex.Message;
                m_fileData = null;
            }
            finally
            {
                stream.Close();
            }

        }

        /// <summary>
        /// A missing or unreadable file leaves m_fileData null and the message in Error rather than
        /// throwing.
        /// </summary>
        public PKCS7(String fullFileName)
        {
            this.m_error = "";
            this.m_fileData = null;

            try
            {
                this.m_fileData = System.IO.File.ReadAllBytes(fullFileName);
            }
            catch (Exception ex)
            {
                m_error = ex.Message;
                m_fileData = null;
            }
        }

        /// <summary>
        /// Returns one attribute value from the issuer name, or an empty string. Example: for
        /// issuer "CN=Foo, O=Bar, C=US" and element "O", the key becomes "O=", " O=" is found at
        /// index 8, the next comma is at 13, and the substring from 10 of length 3 is "Bar".
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("IssuerElement")]
        public String this[String element]
        {
            get
            {
                if (!element.EndsWith("="))
                {
                    element += "=";
                }

                int istart;
                string sub;

                if (!m_issuer.Contains(element))
                {
                    sub = "";
                }
                else
                {

                    // an element starts the issuer or follows a space (after ',' or '+'), so "C=" is not found inside "DC="
                    if ((" " + m_issuer).IndexOf(" " + element, 0) < 0)
                    {
                        sub = "";
                    }
                    else
                    {

                        // The added space shifts indices by one and the matched space fills that
                        // place, so istart is the element's first letter in m_issuer.
                        istart = (" " + m_issuer).IndexOf(" " + element, 0);
                        int iend;

                        if (m_issuer.IndexOf(",", istart + 1) < 0)
                        {
                            iend = m_issuer.Length;
                        }
                        else
                        {
                            iend = m_issuer.IndexOf(",", istart + 1);
                        }

                        // Skips the key and its '='; the value stops before the comma, so the
                        // space after that comma is not part of it.
                        sub = m_issuer.Substring(istart + element.Length, iend - istart - element.Length);
                    }
                }

                return sub;
            }
        }

        public String CommonName
        {
            get
            {
                return m_commonName;
            }
        }

        public String Organization
        {
            get
            {
                return m_organization;
            }

        }

        public String OrganizationUnit
        {
            get
            {
                return m_organizationUnit;
            }
        }

        public String CountryCode
        {
            get
            {
                return m_countryCode;
            }
        }

        public String Location
        {
            get
            {
                return m_location;
            }
        }

        public String Error
        {
            get
            {
                return m_error;
            }
        }
        /**
         *  Get the original signature from signed data(PKCS #7 file)
         *  @param signedArray: buffer to store signature.
         *  @return : 0 on success
         *            -2 if there is no data
         */

        public int GetSignature(ref byte[] signedArray)
        {
            int result;
            CmsSignedData signedData = null;
            SignerInformationStore signersStore = null;
         
            // A malformed file makes the CmsSignedData constructor throw out of this method, since
            // nothing here catches it.
            if ((m_fileData == null) || (m_fileData.Length == 0))
            {
                result = -2;
            }
            else
            {
                signedData = new CmsSignedData(m_fileData);
                signersStore = signedData.GetSignerInfos();
 
                // Only the first signer is read. With no signers the loop never runs, signedArray
                // keeps its incoming value, and the result is still 0.
                foreach (SignerInformation signer in signersStore.GetSigners())
                {
                    signedArray = signer.GetSignature();
                    break;
                }

                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Returns 0 with aData set to the encapsulated content, or -2 for missing data; like
        /// GetSignature it parses m_fileData again and lets parse exceptions escape.
        /// </summary>
        public int GetDataContent(ref byte[] aData)
        {
            int result;
            CmsSignedData signedData = null;
         

            if ((m_fileData == null) || (m_fileData.Length == 0))
            {
                result = -2;
            }
            else
            {
                signedData = new CmsSignedData(m_fileData);

                aData = (byte[])signedData.SignedContent.GetContent();

                result = 0;
            }

            return result;
        }

        /// <summary>
        /// The name properties come from the signer certificate's issuer name, not its subject. It
        /// always returns 0; exceptions from the lookup reach the caller.
        /// </summary>
        public int GetX509Certificate()
        {
            m_x509Cert = GetSignerCertificate();
            m_issuer = m_x509Cert.Issuer;

            m_commonName = this["CN"];
            m_countryCode = this["C"];
            m_location = this["L"];
            m_organization = this["O"];
            m_organizationUnit = this["OU"];

            return 0;
        }

        /// <summary>
        /// Replaces any earlier collection on each call; returns the certificate count, -1 when
        /// there are none, or -2 when the import throws, for example on null data.
        /// </summary>
        public int GetCertificationCollection()
        {
            int ret;

            try
            {
                m_x509CertCollection = new X509Certificate2Collection();
                m_x509CertCollection.Import(m_fileData);

                if (m_x509CertCollection.Count < 1)
                {
                    ret =  -1;
                }
                else
                {
                    ret = m_x509CertCollection.Count;
                }
            }
            catch (Exception )
            {
                ret = -2;
            }

            return ret;
        }

        /// <summary>
        /// Splits one certificate from the collection built by GetCertificationCollection into its
        /// DER to-be-signed bytes and its signature; any failure, including a bad index or a
        /// collection not yet built, gives false.
        /// </summary>
        public bool GetCertAndSignature(int iIndexCollection, ref byte[] aCertification, ref byte[] aSignature)
        {
            Org.BouncyCastle.X509.X509Certificate cert;
            bool blnRet;
            Org.BouncyCastle.X509.X509CertificateParser certParser = null;

            cert = null;

            try
            {
                certParser = new Org.BouncyCastle.X509.X509CertificateParser();
                cert = certParser.ReadCertificate(m_x509CertCollection[iIndexCollection].RawData);

                aCertification = cert.GetTbsCertificate();
                aSignature = cert.GetSignature();
                blnRet = true;
            }
            catch (Exception )
            {
                blnRet = false;
            }

            return blnRet;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, whose reason goes to Error.
        /// </summary>
        public bool VerifyX509Structure()
        {
            X509Certificate2 cert = null;
            byte[] publicKey = null;
            String publicExponent = null;

            try
            {
                m_error = "";
                cert = GetSignerCertificate();

                // date validation
                if (DateTime.Compare(cert.NotBefore, System.DateTime.Now) > 0)
                {
                    m_error = "The X509 certificate is not valid yet.";
                    return false;
                }

                // Both bounds are compared with local DateTime.Now, and X509Certificate2 reports
                // NotBefore and NotAfter in local time.
                if (DateTime.Compare(cert.NotAfter, DateTime.Now) < 0)
                {
                    m_error = "The X509 certificate has expired.";
                    return false;
                }

                // validate version
                if (cert.Version != PKCS7.X509Version)
                {
                    m_error = "The X509 version is incorrect.";
                    return false;
                }

                // validate serial number
                if (String.IsNullOrEmpty(cert.SerialNumber))
                {
                    m_error = "The X509 SerialNumber is empty.";
                    return false;
                }

                // validate signature algorithm
                if (cert.SignatureAlgorithm.Value != PKCS7.X509SignatureAlgorithmID)
                {
                    m_error = "The X509 Signature Algorithm is incorrect.";
                    return false;
                }

                // validate issuer
                if (String.IsNullOrEmpty(cert.IssuerName.Name))
                {
                    m_error = "The X509 issuer string is empty.";
                    return false;
                }

                if (String.IsNullOrEmpty(cert.SubjectName.ToString()))
                {
                    m_error = "The X509 subject name is empty.";
                    return false;
                }

                // validate public key algoritm
                if (cert.PublicKey.Oid.Value != PKCS7.X509PublicKeyAlgorithmID)
                {
                    m_error = "The X509 public key algorithm id is incorrect.";
                    return false;
                }

                if (cert.PublicKey.Oid.FriendlyName != PKCS7.X509PublicKeyAlgorithmName)
                {
                    m_error = "The X509 public key algorithm name is incorrect.";
                    return false;
                }

                // With X509SubjectPublicKeyLength at 2048 only 2048-bit keys pass, and the fixed
                // offsets below depend on that size.
                if (cert.PublicKey.Key.KeySize != PKCS7.X509SubjectPublicKeyLength)
                {
                    m_error = "The X509 subject public key length is incorrect.";
                    return false;
                }

                // For a 2048-bit key the DER public key has a 4-byte SEQUENCE header, a 4-byte
                // INTEGER header, a zero byte and 256 modulus bytes, then a 2-byte INTEGER header,
                // so a three-byte exponent sits at offsets 267 to 269. The first byte prints
                // without a leading zero: bytes 01 00 03 give "0x10003".
                publicKey = cert.PublicKey.EncodedKeyValue.RawData;
                publicExponent =  "0x" + String.Format("{0:X1}", publicKey[267]) +
                                         String.Format("{0:X2}", publicKey[268]) +
                                         String.Format("{0:X2}", publicKey[269]);

                if (publicExponent != PKCS7.X509PublicExponent)
                {
                    m_error = "Wrong X509 Public Exponent.";
                    return false;
                }


                return true;
            }
            catch (Exception)
            {
                // Any exception, from the certificate lookup to the byte indexing, ends here with
                // false.
                m_error = "The X509 public exponent value is incorrect.";
                return false;
            }
        }

        /// <summary>
        /// The import order matters: the last certificate's key must verify the signature over the
        /// digest set, each certificate j must be signed by certificate j-1, and certificate 0 must
        /// verify with its own key. With three certificates the signature uses key 2, certificate 2
        /// key 1, certificate 1 key 0, and certificate 0 key 0.
        /// </summary>
        public bool VerifyX509Chain()
        {
            X509Certificate2Collection collection = null;
            RSAPKCS1SignatureDeformatter deformatter;
            Org.BouncyCastle.X509.X509Certificate cert;
            byte[] tbsCerts;
            byte[] certDigests;
            byte[] hashvalue;
            byte[] signature;
            SHA1 sha1 = null;
            Org.BouncyCastle.X509.X509CertificateParser certParser;
            int i, j;

            hashvalue = null;
            signature = null;
            deformatter = null;
            certParser = null;
            cert = null;
            tbsCerts = null;
            certDigests = null;

            try
            {
                m_error = "";
                collection = new X509Certificate2Collection();
                collection.Import(m_fileData);

                if (collection.Count < 1)
                {
                    m_error = "There is no X.509 certificate found.";
                    return false;
                }

                // verify the checksum using the public key in asn.1 pksc#7 content
                sha1 = new SHA1CryptoServiceProvider();
                // SHA-1 is taken over whatever array GetSetOfDigests leaves in certDigests,
                // starting from this 128-byte buffer.
                certDigests = new byte[128];
                if (GetSetOfDigests(ref certDigests, null) == false)
                {
                    m_error = "Failed to get SetOfDigests.";
                    return false;
                }
                hashvalue = sha1.ComputeHash(certDigests);

                // get the signature
                GetSignature(ref signature);
                //verify the signature using the innermost certificate's public key
                i = collection.Count - 1;
                deformatter = new RSAPKCS1SignatureDeformatter(collection[i].PublicKey.Key);
                // VerifySignature throws unless the hash algorithm is set first; it takes the
                // already-computed hash, not the hashed data.
                deformatter.SetHashAlgorithm("SHA1");
                deformatter.SetKey(collection[i].PublicKey.Key);
                if (deformatter.VerifySignature(hashvalue, signature) == false)
                {
                    m_error = "Verification of code with signing public key failed.";
                    return false;
                }

                // verify the intermediate certificates
                certParser = new Org.BouncyCastle.X509.X509CertificateParser();
                if (collection.Count >= 2)
                {
                    for (j = collection.Count - 1; j >= 1; j--)
                    {
                        // The certificate's signature covers only its to-be-signed part, so that
                        // part is hashed rather than the whole certificate.
                        cert = certParser.ReadCertificate(collection[j].RawData);
                        tbsCerts = cert.GetTbsCertificate();
                        hashvalue = sha1.ComputeHash(tbsCerts);
                        signature = cert.GetSignature();
                        deformatter = new RSAPKCS1SignatureDeformatter(collection[j - 1].PublicKey.Key);
                        deformatter.SetHashAlgorithm("SHA1");
                        deformatter.SetKey(collection[j - 1].PublicKey.Key);
                        if (deformatter.VerifySignature(hashvalue, signature) == false)
                        {
                            m_error = "Verify signature failed.(verification of intermediate certificate)";
                            return false;
                        }
                    }
                }

                // verify the cert which signs the signed cert digests using the public
                // key in the innermost certificate
                cert = certParser.ReadCertificate(collection[0].RawData);
                tbsCerts = cert.GetTbsCertificate();
                hashvalue = sha1.ComputeHash(tbsCerts);
                signature = cert.GetSignature();
                deformatter = new RSAPKCS1SignatureDeformatter(collection[0].PublicKey.Key);
                deformatter.SetHashAlgorithm("SHA1");
                deformatter.SetKey(collection[0].PublicKey.Key);
                if (deformatter.VerifySignature(hashvalue, signature) == false)
                {
                    m_error = "Verify signature failed.(verification of own certificate)";
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                m_error = e.Message;
                return false;
            }
        }

    }
}
