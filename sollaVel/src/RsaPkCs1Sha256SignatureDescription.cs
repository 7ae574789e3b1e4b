/*
 * Supplies the type names and factories for an RSA signature scheme with PKCS#1 v1.5 padding and a
 * SHA-256 digest. The constructor stores type names, and the two factory methods turn those names
 * into objects through CryptoConfig before binding them to a key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace sollaVel
{
    public class RsaPkCs1Sha256SignatureDescription : SignatureDescription
    {

        public RsaPkCs1Sha256SignatureDescription()
        {

            // Full type names are stored rather than instances; CryptoConfig.CreateFromName
            // resolves them again each time a formatter or deformatter is built.
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA256CryptoServiceProvider).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;

        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            AsymmetricSignatureDeformatter item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(DeformatterAlgorithm);
            item.SetKey(key);
            // The hash name is set explicitly on each new object, so both sides work with SHA-256
            // digests.
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            AsymmetricSignatureFormatter item = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }
    }
}
