/*
 * Plain data classes for JSON exchanged with a cloud CA signing service: connection settings, a
 * credential-info request and result, an authorize request whose result carries a SAD string, and
 * a sign-hash request and result. Property names are written in lowercase, and Newtonsoft uses
 * them as the JSON field names unless serializer settings change that.
 */
namespace sollaVel.ZALDEZO
{
    #region Cloud Ca
      /// <summary>
      /// Holds the url and token that CallApiToCloudCa takes as uri and token, plus the credential
      /// to sign with.
      /// </summary>
      public class CloudCa
    {
        public string url { get; set; }
        public string token {get; set;}
        public string credentialID { get; set; }
    }

    public class CredentialInfoRequest
    {
        public string credentialID { get; set; }
        public string certificates { get; set; }
        public bool certInfo { get; set; }
        public bool authInfo { get; set; }
    }

    /// <summary>
    /// multisign is an int, not a bool; key and cert stay null when the response omits them.
    /// </summary>
    public class CredentialInfoResult
    {
        public string description { get; set; }
        public Key key { get; set; }
        public Cert cert { get; set; }
        public string authMode { get; set; }
        public string SCAL { get; set; }
        public int multisign { get; set; }
    }

    public class Key
    {
        public string status { get; set; }
        public string[] algo { get; set; }
        public int len { get; set; }
    }

    public class Cert
    {
        public string status { get; set; }
        public string[] certificates { get; set; }
        public string issuerDN { get; set; }
        public string serialNumber { get; set; }
        public string subjectDN { get; set; }
        public string validFrom { get; set; }
        public string validTo { get; set; }
    }

    /// <summary>
    /// Flattens fields from Cert, together with an int Stt and the credential id, into one row; no
    /// other class here references it.
    /// </summary>
    public class CertFormat
    {
        public int Stt { get; set; }
        public string status { get; set; }
        public string serialNumber { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string validFrom { get; set; }
        public string validTo { get; set; }
        public string cerdentialID { get; set; }
    }

    /// <summary>
    /// documents and hash are separate arrays; numSignatures is a plain int set by the caller and
    /// is not derived from them here.
    /// </summary>
    public class CredentialAuthorizeRequest
    {
        public string credentialID { get; set; }
        public int numSignatures { get; set; }
        public Document[] documents { get; set; }
        public string[] hash { get; set; }
    }

    public class Document
    {
        public string document_id { get; set; }
        public string document_name { get; set; }
    }

    public class CredentialAuthorizeResult
    {
        public string SAD { get; set; }
    }

    /// <summary>
    /// Repeats credentialID, documents and hash from the authorize request and adds a SAD string of
    /// the same name as CredentialAuthorizeResult's, plus hash and signing algorithm names.
    /// </summary>
    public class SignHashRequest
    {
        public string credentialID { get; set; }
        public string SAD { get; set; }
        public Document[] documents { get; set; }
        public string[] hash { get; set; }
        public string hashAlgo { get; set; }
        public string signAlgo { get; set; }
    }

    public class SignHashResult
    {
        public string[] signatures { get; set; }
    }
    #endregion
}
