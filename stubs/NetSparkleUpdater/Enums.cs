// Stand-in for NetSparkleUpdater.Enums (not served here): the values the editor and this stand-in use.
namespace NetSparkleUpdater.Enums
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        CouldNotDetermine,
    }

    /// <summary>
    /// The library's SecurityMode also has other modes, such as Unsafe and Strict; this stub has
    /// only UseIfPossible.
    /// </summary>
    public enum SecurityMode
    {
        // check signatures when a public key is at hand, else accept
        UseIfPossible,
    }
}
