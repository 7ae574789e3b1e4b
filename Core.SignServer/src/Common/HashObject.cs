/*
 * Serializable carrier for a file's digest and path: HashFile sets HashValue to the base64
 * SignedInfo digest and FilePath, and SignFile later reads FilePath back.
 */
using System;

namespace Core.SignServer.Common
{
    [Serializable]
    public class HashObject
    {
        public string HashValue { get; set; }
        public string FilePath { get; set; }
        public string Message { get; set; }
        public string RandomID { get; set; }
        public string XmlSigned { get; set; }
        public string HashAlgorithm { get; set; }

        public HashObject(string HashValue, string FilePath)
        {
            this.HashValue = HashValue;
            this.FilePath = FilePath;
        }

        public HashObject() { }
    }
}
