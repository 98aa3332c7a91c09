using System;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// One module update read from the web site: the firmware and FPGA it brings and the link to its pack.
    /// A null number means the update does not name the firmware/FPGA it replaces. Error is set when there is no usable update.
    /// </summary>
    class ModuleUpdateInfo
    {
        internal string Error { get; set; }
        internal string FwNumber { get; set; }
        internal Version FwVer { get; set; }
        internal string FpgaNumber { get; set; }
        internal Version FpgaVer { get; set; }
        internal string PackageLink { get; set; }
    }
}
