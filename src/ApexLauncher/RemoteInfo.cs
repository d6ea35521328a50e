using System;

namespace ApexLauncher
{
    /// <summary>
    /// Fields parsed from version.json. A missing string is null and a missing number is 0. Size is
    /// in bytes.
    /// </summary>
    internal class RemoteInfo
    {
        public string Version;
        public string File;      // zip name inside /builds/
        public long Size;
        public string Sha256;
        public string Notes;
        public int Launcher;     // latest published launcher version
    }
}
