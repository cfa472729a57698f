/*
 * Parses the PKCS#7 signed data held in m_fileData with BouncyCastle, then checks it or hands out
 * parts of it. VerifyPKCS7Structure tests fields in a fixed order against the SD_* values and
 * stops at the first mismatch, which it names in m_error. The other methods read m_fileData again
 * instead of keeping parsed state, so they need no earlier call. The signer is taken as the first
 * entry of the signer-info collection, and the init block as the first value of its first unsigned
 * attribute.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;


namespace Zenmerex.PKCS
{
    public partial class PKCS7
    {
        /**
         *  Checks the signed data against the SD_* statics: content types, versions, algorithms,
         *  signer count, signature length, and the count and lengths of the signer's attributes.
         *  @return : true when all match; else false, with m_error naming the first that differs
         */
        public bool VerifyPKCS7Structure()
        {
            CmsSignedData signedData = null;
            SignerInformation signer = null;
            Asn1Set signedAttributes = null;
            Asn1Set unsignedAttributes = null;
            Org.BouncyCastle.Asn1.Cms.Attribute attribute;
            byte[] appIDVersionDigest = null;
            byte[] initBlock = null;

            try
            {
                // Cleared first so that a passing check leaves no stale message from an earlier
                // call.
                m_error = "";
                // Bytes that do not parse throw here, and the catch below turns that into false
                // with the parser's message.
                signedData = new CmsSignedData(m_fileData);

                if (signedData.ContentInfo.ContentType.Id != PKCS7.SD_ContentType)
                {
                    m_error = "The PKCS7 content type is incorrect.";
                    return false;
                }

                if (signedData.Version != PKCS7.SD_pkcs7Version)
                {
                    m_error = "The PKCS7 version is incorrect.";
                    return false;
                }

                if (signedData.SignedContentType.Id != PKCS7.SD_signedDataContentType)
                {
                    m_error = "The PKCS7 signed data content type is incorrect.";
                    return false;
                }

                if (signedData.GetSignerInfos().Count != PKCS7.SD_numberOfSigners)
                {
                    m_error = "The number of signers is incorrect.";
                    return false;
                }

                // GetFirstSigner returns null when the collection is empty; the property access
                // that follows would then throw and end in the catch.
                signer = GetFirstSigner(signedData);

                if (signer.Version != PKCS7.SD_signerVersion)
                {
                    m_error = "The signer version is incorrect.";
                    return false;
                }

                // Both sides are dotted OID strings, so != compares their text, not references.
                if (signer.DigestAlgOid != PKCS7.SD_digestAlgorithmID)
                {
                    m_error = "The digest algorithm is incorrect.";
                    return false;
                }

                if (signer.EncryptionAlgOid != PKCS7.SD_signingAlgorithmID)
                {
                    m_error = "The signing algorithm is incorrect.";
                    return false;
                }

                if (signer.GetSignature().Length != PKCS7.SD_signatureLength)
                {
                    m_error = "The signature length is incorrect.";
                    return false;
                }

                // The count is taken from the attribute set as encoded, so every attribute in it
                // is counted, including repeats of one type.
                signedAttributes = signer.ToSignerInfo().AuthenticatedAttributes;

                if ((signedAttributes == null) || (signedAttributes.Count != PKCS7.SD_numberOfSignedAttributes))
                {
                    m_error = "The number of signed attributes is incorrect.";
                    return false;
                }

                // Only the attribute's first value is checked.
                attribute = signer.SignedAttributes[CmsAttributes.ContentType];

                if ((attribute == null) || (DerObjectIdentifier.GetInstance(attribute.AttrValues[0]).Id != PKCS7.SD_dataContentType))
                {
                    m_error = "The content type attribute is incorrect.";
                    return false;
                }

                attribute = signer.SignedAttributes[CmsAttributes.MessageDigest];

                // Only the digest's length is compared here, not its value against the content.
                if ((attribute == null) || (Asn1OctetString.GetInstance(attribute.AttrValues[0]).GetOctets().Length != PKCS7.SD_dataContentDigestLength))
                {
                    m_error = "The content digest length is incorrect.";
                    return false;
                }

                // the signed attribute that is neither contentType nor messageDigest holds the init block's digest
                foreach (Asn1Encodable element in signedAttributes)
                {
                    attribute = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(element);

                    // If several attributes pass this test, the last one's octets are kept; if
                    // none does, appIDVersionDigest stays null and the check below fails.
                    if (!attribute.AttrType.Equals(CmsAttributes.ContentType) && !attribute.AttrType.Equals(CmsAttributes.MessageDigest))
                    {
                        appIDVersionDigest = Asn1OctetString.GetInstance(attribute.AttrValues[0]).GetOctets();
                    }
                }

                if ((appIDVersionDigest == null) || (appIDVersionDigest.Length != PKCS7.SD_appIDVersionDigestLength))
                {
                    m_error = "The init block digest length is incorrect.";
                    return false;
                }

                unsignedAttributes = signer.ToSignerInfo().UnauthenticatedAttributes;

                if ((unsignedAttributes == null) || (unsignedAttributes.Count != PKCS7.SD_numberOfUnsignedAttributes))
                {
                    m_error = "The number of unsigned attributes is incorrect.";
                    return false;
                }

                // The || stops at a false GetInitBlock, so initBlock.Length is never read while
                // initBlock is still null.
                if ((GetInitBlock(ref initBlock) == false) || (initBlock.Length != PKCS7.SD_appIDVersionLength))
                {
                    m_error = "The init block length is incorrect.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from a GetInstance on the wrong ASN.1 type ends
                // here as false, with the exception's message.
                m_error = String.Format("The PKCS7 structure is invalid: {0}", ex.Message);
                return false;
            }
        }

        /**
         *  Get the init block: the octets of the signer's unsigned attribute.
         *  @return : false if there is none
         */
        public bool GetInitBlock(ref byte[] initBlock)
        {
            // Unlike VerifyPKCS7Structure, this method does not catch a parse failure, so invalid
            // m_fileData throws to the caller.
            SignerInformation signer = GetFirstSigner(new CmsSignedData(m_fileData));
            Asn1Set unsignedAttributes = null;

            if (signer != null)
            {
                unsignedAttributes = signer.ToSignerInfo().UnauthenticatedAttributes;
            }

            if ((unsignedAttributes == null) || (unsignedAttributes.Count < 1))
            {
                return false;
            }

            // Reads the first value of the first unsigned attribute; a value that is not an OCTET
            // STRING throws in GetInstance.
            initBlock = Asn1OctetString.GetInstance(
                Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(unsignedAttributes[0]).AttrValues[0]).GetOctets();
            return true;
        }

        /**
         *  Get the DER encoding of the signer's signed attributes, which the signer's key signed.
         *  @param signer: the signer; null takes the file's first signer.
         *  @return : false if there are none
         */
        public bool GetSetOfDigests(ref byte[] setOfDigests, SignerInformation signer)
        {
            if (signer == null)
            {
                signer = GetFirstSigner(new CmsSignedData(m_fileData));
            }

            if ((signer == null) || (signer.SignedAttributes == null))
            {
                return false;
            }

            // This is the DER encoding of the attribute SET, starting with tag 0x31. CMS signs
            // this form, not the implicit [0] form in which it is stored.
            setOfDigests = signer.GetEncodedSignedAttributes();
            return true;
        }

        /// <summary>
        /// Returns inside the first pass of the loop, so only the first signer is ever seen; an
        /// empty collection gives null.
        /// </summary>
        private static SignerInformation GetFirstSigner(CmsSignedData signedData)
        {
            foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
            {
                return signer;
            }

            return null;
        }

        // The signer's certificate: the innermost, the last of the file's certificate collection.
        private X509Certificate2 GetSignerCertificate()
        {
            X509Certificate2Collection collection = new X509Certificate2Collection();
            collection.Import(m_fileData);
            // With no certificates in the file, Count - 1 is -1 and the indexer throws.
            return collection[collection.Count - 1];
        }
    }
}
