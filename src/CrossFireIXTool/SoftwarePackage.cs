/*
 * Declares the binary layouts of a package header and a per-file header; the file header's Type
 * field names the kind of firmware the file holds.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace CrossFireIXTool
{
    #region File & Package headers

    /// <summary>
    /// Sequential layout with natural alignment gives 8 bytes with no padding: 1+1+2+4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct PackageHeader
    {
        public byte HeaderVersion;
        public byte NumberOfFiles;
        public ushort Checksum;
        public uint PayloadLength;
    }

    /// <summary>
    /// 12 bytes in all: the byte-sized Type keeps Reserved at offset 2 and PayloadLength at offset
    /// 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct FileHeader
    {
        public byte HeaderVersion;
        public FirmwareType Type;
        public ushort Reserved;
        public byte MajorVersion;
        public byte MinorVersion;
        public byte ReleaseVersion;
        public byte BuildVersion;
        public uint PayloadLength;
    }

    /// <summary>
    /// Each nonzero value is a distinct single bit.
    /// </summary>
    public enum FirmwareType : byte
    {
        None  = 0,
        Bootloader = 0x01,
        Application = 0x02,
        NodeMCU = 0x04,
        LuaInit = 0x08,
        LuaNetworkHandler = 0x10,
        LuaWifiSettings = 0x20
    }

    #endregion
}
