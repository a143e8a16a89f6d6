// Stand-in for NetSparkleUpdater.Interfaces (not served here): the logger the editor implements and the signature verifier.
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Interfaces
{
    public interface ILogger
    {
        void PrintMessage(string message, params object[] arguments);
    }

    /// <summary>
    /// The library's ISignatureVerifier also declares the signature checks (VerifySignature); this
    /// stub has only the mode and the key test.
    /// </summary>
    public interface ISignatureVerifier
    {
        SecurityMode SecurityMode { get; }

        bool HasValidKeyInformation();
    }
}
