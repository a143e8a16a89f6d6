using System;

namespace Tabula.PWG.SARGAME.Utils
{
    public static class VersionChecker
    {
        // a package runs in the editors of its major version
        public static bool IsCompatibleVersion(Version editor_version, string package_version)
        {
            return Version.TryParse(package_version, out var v) && v.Major == editor_version.Major;
        }
    }
}
