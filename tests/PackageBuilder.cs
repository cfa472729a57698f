/*
 * Generates test packages with BouncyCastle. Three RSA keys are made once per run. A self-signed
 * root certificate and a signer certificate carrying the root's name as issuer are both embedded
 * in a CMS SignedData over the fixed Content. InitBlock lays out the tag-length-value init block.
 * Build signs with SHA-1 under the signer key, adding the block's SHA-1 digest as a signed
 * attribute and the block itself as the unsigned attribute. Each optional parameter of Build
 * changes one property, so a test can break exactly that property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using X509Name = Org.BouncyCastle.Asn1.X509.X509Name;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace Zenmerex.Tests
{
    /// <summary>
    /// Builds signed firmware packages in the format that PKCS7 checks: root certificate first,
    /// signer last, three signed attributes and the init block as the one unsigned attribute.
    /// </summary>
    internal static class PackageBuilder
    {
        // The format's own attribute OIDs are not known; these stand in for them.
        private static readonly DerObjectIdentifier InitBlockDigestOid = new DerObjectIdentifier("1.3.6.1.4.1.99999.1.1");
        /// <summary>
        /// Type of the unsigned attribute whose value is the init block itself.
        /// </summary>
        private static readonly DerObjectIdentifier InitBlockOid = new DerObjectIdentifier("1.3.6.1.4.1.99999.1.2");

        /// <summary>
        /// Created once, when the class is first used, and shared by every test; OtherKey is only
        /// used when a test passes it in to certify the signer.
        /// </summary>
        internal static readonly AsymmetricCipherKeyPair RootKey = NewKey();
        internal static readonly AsymmetricCipherKeyPair SignerKey = NewKey();
        internal static readonly AsymmetricCipherKeyPair OtherKey = NewKey();

        private const string RootName = "CN=Test Root,O=Zenmerex Test,C=DE";
        /// <summary>
        /// 300 'F' characters followed by "irmware": 307 ASCII bytes ending in "Firmware".
        /// </summary>
        internal static readonly byte[] Content = Encoding.ASCII.GetBytes(new string('F', 300) + "irmware");

        private static AsymmetricCipherKeyPair NewKey()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // Public exponent 65537, 2048-bit modulus, and a certainty of 25 for the prime tests.
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), 2048, 25));
            return generator.GenerateKeyPair();
        }

        private static X509Certificate Certificate(string subject, string issuer, AsymmetricKeyParameter publicKey,
            AsymmetricKeyParameter issuerKey, DateTime notAfter)
        {
            X509V1CertificateGenerator generator = new X509V1CertificateGenerator();
            // Both certificates get this same serial number.
            generator.SetSerialNumber(BigInteger.ValueOf(123456789));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            // A day before now, so the certificate already counts as valid at build time.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(publicKey);
            // A version 1 certificate, with no extensions, signed SHA-1 with RSA by issuerKey;
            // passing the subject's own private key makes it self-signed.
            return generator.Generate(new Asn1SignatureFactory("SHA1WITHRSA", issuerKey));
        }

        /// <summary>The TLV fields of an init block; 23 bytes with the defaults.</summary>
        internal static byte[] InitBlock(string version = "13", byte[] downloadType = null, byte[] platforms = null, string name = "FWX")
        {
            // With the defaults, the fields are 1, 3, 2, 1, 1 and 3 bytes: 11 data bytes plus 12
            // tag and length bytes gives 23. An empty downloadType is not null, so it is written
            // as tag 0x07 with length 0 and does not take the default.
            byte[][] fields = { new byte[] { 0x01 }, Encoding.ASCII.GetBytes(name), Encoding.ASCII.GetBytes(version),
                new byte[] { 0x00 }, downloadType ?? new byte[] { 0x01 }, platforms ?? new byte[] { 0x01, 0x02, 0x03 } };
            byte[] tags = { 0x01, 0x02, 0x03, 0x06, 0x07, 0x08 };
            List<byte> block = new List<byte>();

            for (int i = 0; i < tags.Length; i++)
            {
                block.Add(tags[i]);
                // The length is one byte, so a field longer than 255 bytes would have only the low
                // byte of its length written.
                block.Add((byte)fields[i].Length);
                block.AddRange(fields[i]);
            }

            return block.ToArray();
        }

        /// <summary>
        /// A signed package; signerIssuerKey certifies the signer (the root's by default), and
        /// signingTime adds BouncyCastle's fourth signed attribute.
        /// </summary>
        internal static byte[] Build(byte[] initBlock = null, AsymmetricKeyParameter signerIssuerKey = null,
            DateTime? signerNotAfter = null, bool signingTime = false, int validYears = 1)
        {
            initBlock = initBlock ?? InitBlock();
            X509Certificate root = Certificate(RootName, RootName, RootKey.Public, RootKey.Private, DateTime.UtcNow.AddYears(validYears));
            // The issuer name is always RootName. With OtherKey passed as signerIssuerKey the
            // names still chain, but the root's key does not verify the signature.
            X509Certificate signer = Certificate("CN=Test Signer,O=Zenmerex Test,C=DE", RootName, SignerKey.Public,
                signerIssuerKey ?? RootKey.Private, signerNotAfter ?? DateTime.UtcNow.AddYears(validYears));

            // The third signed attribute: the SHA-1 digest of the init block.
            AttributeTable extra = new AttributeTable(new Asn1EncodableVector(new Org.BouncyCastle.Asn1.Cms.Attribute(
                InitBlockDigestOid, new DerSet(new DerOctetString(DigestUtilities.CalculateDigest("SHA1", initBlock))))));
            AttributeTable unsigned = new AttributeTable(new Asn1EncodableVector(new Org.BouncyCastle.Asn1.Cms.Attribute(
                InitBlockOid, new DerSet(new DerOctetString(initBlock)))));

            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            // DefaultSignedAttributeTableGenerator adds content type, message digest and signing
            // time to extra; NoSigningTime drops the signing time again, which leaves three
            // attributes.
            generator.AddSigner(SignerKey.Private, signer, CmsSignedGenerator.DigestSha1,
                signingTime ? new DefaultSignedAttributeTableGenerator(extra) : new NoSigningTime(extra),
                new SimpleAttributeTableGenerator(unsigned));
            // The root is added before the signer, so the signer comes last in the embedded
            // certificate collection.
            generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection",
                new X509CollectionStoreParameters(new ArrayList { root, signer })));

            // true encapsulates Content inside the signed data.
            return generator.Generate(new CmsProcessableByteArray(Content), true).GetEncoded();
        }

        private sealed class NoSigningTime : DefaultSignedAttributeTableGenerator
        {
            internal NoSigningTime(AttributeTable attributes) : base(attributes)
            {
            }

            public override AttributeTable GetAttributes(IDictionary parameters)
            {
                // Remove returns a new table without the signing-time attribute; the table from
                // base is left as it was.
                return base.GetAttributes(parameters).Remove(CmsAttributes.SigningTime);
            }
        }
    }
}
