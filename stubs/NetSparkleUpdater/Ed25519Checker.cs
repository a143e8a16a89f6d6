// Stand-in for NetSparkleUpdater.SignatureVerifiers.Ed25519Checker (not served here): holds the security mode and the
// Ed25519 public key (given, or read from the key file when it exists). The stand-in cannot check Ed25519 signatures,
// so SparkleUpdater refuses an appcast whenever a key is at hand (with no key, UseIfPossible accepts it unchecked).
using System.IO;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.SignatureVerifiers
{
    public class Ed25519Checker : ISignatureVerifier
    {
        readonly string public_key;

        public Ed25519Checker(SecurityMode mode, string publicKey = null, string publicKeyFile = "NetSparkle_Ed25519.pub")
        {
            SecurityMode = mode;
            public_key = publicKey;
            if (string.IsNullOrEmpty(public_key) && !string.IsNullOrEmpty(publicKeyFile) && File.Exists(publicKeyFile))
                public_key = File.ReadAllText(publicKeyFile).Trim();
        }

        public SecurityMode SecurityMode { get; }

        public bool HasValidKeyInformation()
        {
            return !string.IsNullOrEmpty(public_key);
        }
    }
}
