using System;
using System.Collections.Generic;
using System.Data;
using CrossFireIXTool;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace CrossFireIXTool
{
    /// <summary>
    /// Holds the version number, type and the data of the firmware file. This struct is used as parameter for the FOTA.CreatePackage() method.
    /// </summary>
    public struct FirmwareFileInfo
    {
        public FirmwareType Type { get; set; }
        public byte[] Data { get; set; }
        public string Version { get; set; }
    }

    [DataContract]
    public class DescriptionFile
    {
        [DataMember]
        public string UpdateFilename;

        [DataMember]
        public string UpdateCreationTime;

        /// <summary>
        /// UpdateSize is written as a JSON number, but its meaning is set by the code that fills
        /// it.
        /// </summary>
        [DataMember]
        public uint UpdateSize;

        [DataMember]
        public string Bootloader;

        [DataMember]
        public string Application;
        
        [DataMember]
        public string NodeMCU;

        /// <summary>
        /// These JSON names contain spaces, so they must match the key names in the file exactly.
        /// </summary>
        [DataMember(Name = "LUA Init")]
        public string LUAInit;

        [DataMember(Name = "LUA NetworkHandler")]
        public string LUANetworkHandler;
            
        [DataMember(Name = "LUA WiFiSettings")]
        public string LUAWiFiSettings;
    }

    /// <summary>
    /// This class contains all functions to be able to create Firmware packages.
    /// A package contains one or more files, which can be created out of FirmwareFileInfo objects.
    /// </summary>
    public static class FOTA
    {
        /// <summary>
        /// Calculate the checksum using a CCITT LUT5A-algoritm.
        /// This method can be called inline after receiving a packet.
        /// </summary>
        /// <param name="checksum">The variable to put the checksum in.</param>
        /// <param name="data">The data to check.</param>
        private static void CalculateChecksum(ref UInt16 checksum, byte data)
        {
            // Each step works on 16 bits with explicit casts, because C# widens the shifts to int.
            // Without the casts, bits shifted past bit 15 would stay in the value.
            checksum = (UInt16)(((checksum & 0xFF00) >> 8) | ((checksum & 0x00FF) << 8));
            checksum = (UInt16)(checksum ^ data);
            checksum = (UInt16)(checksum ^ (((byte)(checksum & 0xFF) >> 4)));
            checksum = (UInt16)(checksum ^ ((UInt16)(((UInt16)(checksum << 8)) << 4)));
            checksum = (UInt16)(checksum ^ ((UInt16)(((byte)(checksum & 0xFF) << 4) << 1)));
        }

        /// <summary>
        /// Calculate the checksum using a CCITT LUT5A-algoritm. This function can be called in one go,
        /// but is not intented to be used on the device, since is uses a lot of RAM.
        /// </summary>
        /// <param name="checksum">The variable to put the checksum in.</param>
        /// <param name="data">An array with data.</param>
        private static void CalculateChecksum(ref UInt16 checksum, byte[] data)
        {
            // The checksum is carried in and out by ref, so a caller can chain calls over several
            // arrays. The starting value must be set by the caller.
            for (int i = 0; i < data.Length; i++)
            {
                CalculateChecksum(ref checksum, data[i]);
            }
        }

        /// <summary>
        /// Convert a structure which is in memory to an array of bytes which can be put in a file or
        /// sent over the CAN-bus.
        /// </summary>
        /// <typeparam name="T">Structure type.</typeparam>
        /// <param name="structure"></param>
        /// <returns></returns>
        private static byte[] StructToByteArray<T>(T structure)
        {
            // The byte layout and size follow the marshaled form of the struct, not its managed
            // layout.
            int length = Marshal.SizeOf(structure);
            byte[] data = new byte[length];
            IntPtr ptr = Marshal.AllocHGlobal(length);
            // fDeleteOld is true, so StructureToPtr first tries to free fields in uninitialized
            // memory from AllocHGlobal. The structs passed in must have no reference fields for
            // this to be harmless.
            Marshal.StructureToPtr(structure, ptr, true);
            Marshal.Copy(ptr, data, 0, length);
            Marshal.FreeHGlobal(ptr);
            return data;
        }

        public static string DescriptionFileToJson(DescriptionFile file)
        {
            var ms = new MemoryStream();
            var ser = new DataContractJsonSerializer(typeof(DescriptionFile));

            ser.WriteObject(ms, file);
            byte[] json = ms.ToArray();
            ms.Close();
            // DataContractJsonSerializer writes UTF-8, so the same encoding is needed to decode
            // the bytes.
            return Encoding.UTF8.GetString(json, 0, json.Length);
        }

        public static DescriptionFile JsonToDescriptionFile(string json)
        {
            DescriptionFile descriptionFile = new DescriptionFile();
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            DataContractJsonSerializer ser = new DataContractJsonSerializer(descriptionFile.GetType());
            // The "as" cast returns null if the JSON root does not produce a DescriptionFile.
            descriptionFile = ser.ReadObject(ms) as DescriptionFile;
            ms.Close();
            return descriptionFile;
        }

        /// <summary>
        /// Creates a package with the provided list of FirmwareFileInfo objects which is
        /// suitable to send update to the device using CAN, LAN or WiFi.
        /// </summary>
        /// <param name="packageHeaderVersion">The packageheader version of the package.</param>
        /// <param name="fileHeaderVersion">The fileheader version of the package.</param>
        /// <param name="firmwareFiles">A list of FirmwareFileInfo objects.</param>
        /// <returns>The complete package, or null when no files are given.</returns>
        public static byte[] CreatePackage(byte packageHeaderVersion, byte fileHeaderVersion, List<FirmwareFileInfo> firmwareFiles)
        {
            PackageHeader packageHeader;
            FileHeader fileHeader;

            #region Create packageHeader

            // Returns null rather than an empty package when there are no files.
            if ((firmwareFiles == null) || (firmwareFiles.Count == 0))
            {
                return null;
            }

            packageHeader = new PackageHeader();
            packageHeader.Checksum = 0;
            packageHeader.HeaderVersion = packageHeaderVersion;
            // The cast keeps only the low byte, so a list of 256 files would be recorded as zero
            // files.
            packageHeader.NumberOfFiles = (byte)firmwareFiles.Count;

            packageHeader.PayloadLength = 0;
            fileHeader = new FileHeader();
            fileHeader.HeaderVersion = fileHeaderVersion;
            // The same FileHeader value is reused for every file, so only Type, PayloadLength and
            // the version bytes change between files.
            fileHeader.Reserved = 0xDEAD;
            firmwareFiles.ForEach(i =>
            {
                // Each file adds its data length plus one file header. The file header size is
                // fixed, so measuring it before the per-file fields are set gives the same value.
                packageHeader.PayloadLength += (UInt32)(i.Data.Length + Marshal.SizeOf(fileHeader));
            });

            byte[] buffer = new byte[Marshal.SizeOf(packageHeader) + packageHeader.PayloadLength];
            byte[] headerBytes = StructToByteArray(packageHeader);

            Array.Copy(headerBytes, buffer, headerBytes.Length);

            #endregion

            #region Add filedata

            UInt32 filePointer = (UInt32)headerBytes.Length;

            foreach (FirmwareFileInfo ff in firmwareFiles)
            {
                #region Create and copy fileHeader

                fileHeader.Type = ff.Type;
                fileHeader.PayloadLength = (UInt32)ff.Data.Length;
                string[] version = ff.Version.Split('.');
                fileHeader.MajorVersion = Convert.ToByte(version[0]);
                fileHeader.MinorVersion = Convert.ToByte(version[1]);
                fileHeader.ReleaseVersion = Convert.ToByte(version[2]);
                fileHeader.BuildVersion = Convert.ToByte(version[3]);

                headerBytes = StructToByteArray(fileHeader);

                // The file header goes at the current write offset, and its data follows directly
                // after it.
                Array.Copy(headerBytes, 0, buffer, filePointer, headerBytes.Length);

                filePointer += (UInt32)headerBytes.Length;

                #endregion

                #region Copy fileData

                Array.Copy(ff.Data, 0, buffer, filePointer, fileHeader.PayloadLength);
                filePointer += fileHeader.PayloadLength;

                #endregion
            }

            #endregion

            #region Calculate checksum and copy packagheader with checksum to buffer

            // The checksum runs over the whole buffer while the package header checksum field is
            // still zero, so a receiver must zero that field before recomputing it.
            CalculateChecksum(ref packageHeader.Checksum, buffer);
            // The header is serialized and copied again so that the computed checksum lands in the
            // first bytes of the buffer.
            headerBytes = StructToByteArray(packageHeader);
            Array.Copy(headerBytes, buffer, headerBytes.Length);

            #endregion

            return buffer;
        }
    } 
}
