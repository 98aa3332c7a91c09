using System;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// The result of a software update check: the version offered, or the error of the check.
    /// </summary>
    class SoftwareUpdateInfo
    {
        internal Version BuildVersion { get; set; }
        internal string Error { get; set; }
    }
}
