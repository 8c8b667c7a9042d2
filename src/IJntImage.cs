/*
 * Read-only 16-bit AppID, PcbID, Version and Flags values, plus a 32-bit BootAddr.
 */
using System;

namespace JallaLin {
    public interface IJntImage {
        UInt16 AppID { get; }
        UInt16 PcbID { get; }
        UInt16 Version { get; }
        UInt16 Flags { get; }
        Int32 BootAddr { get; }
    }
}
