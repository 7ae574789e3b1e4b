/*
 * Shared string constants: a local file name, hash algorithm names in two spellings, dotted object
 * identifiers, and XML Signature algorithm identifiers for digests and RSA signatures.
 */
namespace sollaVel.Utils
{
    public class CONST
    {
        public CONST()
        {
        }

        /// <summary>
        /// Unlike the other members this field is not readonly, so any code can reassign it at
        /// runtime.
        /// </summary>
        public static string LocalVersionApp = "version.json";

        public static readonly string SHA1 = "SHA-1";
        public static readonly string SHA256 = "SHA-256";
        public static readonly string SHA384 = "SHA-384";
        public static readonly string SHA512 = "SHA-512";
        /// <summary>
        /// The same four algorithms without the hyphen; these are different strings from the
        /// hyphenated set, so a comparison must use the matching set.
        /// </summary>
        public static readonly string HASH_ALGORITHM_SHA1 = "SHA1";
        public static readonly string HASH_ALGORITHM_SHA256 = "SHA256";
        public static readonly string HASH_ALGORITHM_SHA384 = "SHA384";
        public static readonly string HASH_ALGORITHM_SHA512 = "SHA512";
        /// <summary>
        /// Only SHA-1, SHA-256 and RSA have identifiers here; there are none for SHA-384 or
        /// SHA-512.
        /// </summary>
        public static readonly string OID_NIST_SHA1 = "1.3.14.3.2.26";
        public static readonly string OID_NIST_SHA256 = "2.16.840.1.101.3.4.2.1";
        public static readonly string OID_RSA_RSA = "1.2.840.113549.1.1.1";
        /// <summary>
        /// The digest URIs do not share one namespace: SHA-256 and SHA-512 use xmlenc while SHA-384
        /// uses xmldsig-more, so they cannot be built from a pattern.
        /// </summary>
        public static readonly string ALGO_ID_DIGEST_SHA1 = "http://www.w3.org/2000/09/xmldsig#sha1";
        public static readonly string ALGO_ID_DIGEST_SHA256 = "http://www.w3.org/2001/04/xmlenc#sha256";
        public static readonly string ALGO_ID_DIGEST_SHA384 = "http://www.w3.org/2001/04/xmldsig-more#sha384";
        public static readonly string ALGO_ID_DIGEST_SHA512 = "http://www.w3.org/2001/04/xmlenc#sha512";
        public static readonly string ALGO_ID_SIGNATURE_RSA_SHA1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        public static readonly string ALGO_ID_SIGNATURE_RSA_SHA256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        public static readonly string ALGO_ID_SIGNATURE_RSA_SHA384 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384";
        public static readonly string ALGO_ID_SIGNATURE_RSA_SHA512 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";
    }
}
