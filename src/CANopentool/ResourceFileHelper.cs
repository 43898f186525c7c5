/*
 * Finds firmware upgrade images stored as manifest resources in the executing assembly, returns
 * them as streams, and reports version and size details parsed from their bytes. GetUpgradeStream
 * runs through the lazily created singleton. It sets CurrentUpgradeStream, maps a version key
 * through a static table to an app or boot file name, and resolves that name to a full resource
 * name by trying the two standard prefixes. It then opens the stream, reads it once to record its
 * length and version info, and rewinds it. Static switches can then swap the stream for an
 * in-memory buffer padded to the target's full memory size, overwrite it with a counter pattern,
 * or run a byte scanner that looks for an id pattern.
 */
using CANopentool.Properties;
using UpgradeStream = CANopentool.SoftwareUpgrade.UpgradeStream;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;

namespace CANopentool
{
    /// <summary>
    /// Class with util functions used for resources.
    /// </summary>
    class ResourceFileHelper
    {
        /// <summary>
        /// A Singleton for this class
        /// </summary>
        private static ResourceFileHelper m_singleton;


        /// <summary>
        /// Resource name prefixes, filled on first use by their getters; FindExisting tries them in
        /// the order StdResouceFilePaths lists them.
        /// </summary>
        private string m_stdResouceFilePath1;
        private string m_stdResouceFilePath2;
        /// <summary>
        /// Built once from the two prefix properties; the first prefix that yields an existing
        /// resource wins.
        /// </summary>
        private List<string> m_stdResouceFilePaths;
        /// <summary>
        /// Version info of the last image that GetEmbeddedStreamImpl0 recognised as boot; each
        /// later boot load overwrites it.
        /// </summary>
        private VersionInfoFromUpgradeData m_latestBootInfo;
        /// <summary>
        /// Version info of the last image recognised as app; each later app load overwrites it.
        /// </summary>
        private VersionInfoFromUpgradeData m_latestAppInfo;
        /// <summary>
        /// Assembly whose manifest resources are searched; CurrentResourceAssembly sets it to the
        /// executing assembly on first use.
        /// </summary>
        private Assembly m_currentResourceAssembly;

        /// <summary>
        /// When true, GetEmbeddedStreamImpl1 finishes by reading the prepared stream, rewinding it
        /// and printing whether the scanner accepted its contents.
        /// </summary>
        private static bool SaveADummyFileWithSameSize = false;
        /// <summary>
        /// When true, each loaded stream is replaced by a memory stream as large as the full app or
        /// boot memory, with the space after the data filled by a counter pattern.
        /// </summary>
        private static bool PadToFullMemorySize = false;
        /// <summary>
        /// The pattern fill in GetEmbeddedStreamImpl1 runs only while this is false and
        /// FakePatternBytesReplaceIsOn is true, so with the initial values the fill is off.
        /// </summary>
        private static bool ExcludeTheFakePatternFiller = true;
        private static bool FakePatternBytesReplaceIsOn = true;
        /// <summary>
        /// Read by FakeDesterministicMemoryPattern.Create: only when this is set and the target is
        /// App does the buffer grow to the full app memory size.
        /// </summary>
        private static bool IsFullMemoryFillRequested = true;
        /// <summary>
        /// When true, the pattern overwrites the whole buffer from offset 0, including the copied
        /// image; otherwise it starts right after the image bytes.
        /// </summary>
        private static bool IsFillWholeRequested = false;

        /// <summary>
        /// When true, GetUpgradeStream reads the stream it is about to return once more and prints
        /// its version line; ToVersionInfo rewinds the stream afterwards.
        /// </summary>
        private static bool TestInfoInStreamJustBeforeUsingIt = true;
        /// <summary>
        /// Holds App or Boot only while GetUpgradeStreamImpl runs and is reset to Undef afterwards.
        /// The padding helpers read it to choose the memory size, so a call through
        /// GetEmbeddedStream sees Undef and gets the boot size.
        /// </summary>
        public static UpgradeStream CurrentUpgradeStream = UpgradeStream.Undef;

        private static bool TestIsOn = false;
        private static bool TraceVerInfo = true;

        /// <summary>
        /// Parses an upgrade image held as bytes. It keeps the byte count and the version tokens
        /// (four numeric groups joined by dots and ended by a NUL), and decides from id strings
        /// whether the image is app or boot. App images also get a memory usage summary.
        /// </summary>
        private class VersionInfoFromUpgradeData
        {
            /// <summary>
            /// Public field that bypasses the private Version setter; HasVersion and Version treat
            /// null or whitespace here as no version.
            /// </summary>
            public string m_version;
            private IxAppMemInfo m_appMemInfo;
            private bool isIxApp;
            private bool isIxBoot;
            private long upgradeSize;

            public bool IsIxApp
            {
                get { return isIxApp; }
                private set { isIxApp = value; }
            }

            public bool IsIxBoot
            {
                get { return isIxBoot; }
                private set { isIxBoot = value; }
            }
            public long UpgradeSize
            {
                get { return upgradeSize; }
                private set { upgradeSize = value; }
            }

            public double UpgradeSizeD
            {
                get
                {
                    // 0.0009765625 is 1/1024, so this converts bytes to kilobytes; for example
                    // 53248 bytes gives 52.0.
                    return 0.0009765625 * UpgradeSize;
                }
            }
            public string UpgradeSizeH
            {
                get
                {
                    // Unpadded uppercase hex with a 0x prefix; for example 106496 gives "0x1A000".
                    return ToHex(UpgradeSize);
                }
            }

            public string UpgradeSizeS
            {
                get
                {
                    // Two decimals plus "k", for example "52.00k" for 53248 bytes; the decimal
                    // separator follows the current culture because ToString("F2") is
                    // culture-sensitive.
                    string upgradeSizeS = string.Format("{0}k", UpgradeSizeD.ToString("F2"));
                    return upgradeSizeS;
                }
            }

            public bool HasVersion
            {
                get
                {

                    return !string.IsNullOrWhiteSpace(m_version);
                }
            }

            public string Version
            {
                get
                {
                    // Null or whitespace-only text comes back as an empty string, so callers never
                    // get null from Version.
                    string version = !HasVersion ? string.Empty : m_version;
                    return version;
                }
                private set
                {
                    m_version = value;
                }
            }
            public string TypeStr
            {
                get
                {
                    return GetTypeStr();
                }
            }

            public string MemInfoStr
            {
                get
                {
                    return GetMemInfoString();
                }
            }

            public string DescriptionStr
            {
                get
                {
                    return GetDescriptionString();
                }
            }

            public string AsStr
            {
                get
                {
                    return DescriptionStr;
                }
            }

            public override string ToString()
            {
                return AsStr;
            }

            /// <summary>
            /// Lets a byte array be assigned straight to this type, as GetEmbeddedStreamImpl0 does;
            /// a null array yields an object with size 0 and no flags set.
            /// </summary>
            public static implicit operator VersionInfoFromUpgradeData(byte[] dataUpgrade)
            {
                VersionInfoFromUpgradeData versionInfoFromUpgradeData = VersionInfoFromUpgradeData.Create(dataUpgrade);
                return versionInfoFromUpgradeData;
            }

            /// <summary>
            /// A null instance converts to "?", so callers can format the result without checking
            /// for null first.
            /// </summary>
            public static implicit operator string(VersionInfoFromUpgradeData versionInfoFromUpgradeData)
        {
                if (versionInfoFromUpgradeData == null)
                    return "?";

                string s = versionInfoFromUpgradeData.ToString();
                return s;
            }

            public static VersionInfoFromUpgradeData Create(byte[] dataUpgrade)
            {
                VersionInfoFromUpgradeData newVersionInfo = new VersionInfoFromUpgradeData();
                newVersionInfo.Assign(dataUpgrade);
                return newVersionInfo;
            }

            /// <summary>
            /// Reads from the stream's current position to its end and then seeks back to the
            /// start, so the caller can reuse the stream; this needs a seekable stream. A null
            /// stream gives an empty object.
            /// </summary>
            public static VersionInfoFromUpgradeData Create(Stream inStream)
            {
                if (inStream == null)
                    return new VersionInfoFromUpgradeData();

                // ReadAllBytes returns null when the read fails, and Assign treats that the same
                // as an empty image.
                byte[] dataUpgrade = ResourceFileHelper.ReadAllBytes(inStream);
                inStream.Seek(0, SeekOrigin.Begin);
                VersionInfoFromUpgradeData newVersionInfo = Create(dataUpgrade);
                return newVersionInfo;
            }

            public static string ToVersionInfo(Stream inStream)
        {
                VersionInfoFromUpgradeData v = Create(inStream);
                string s = v.ToString();
                return s;
            }
            /// <summary>
            /// Fills every field from the raw image. An empty or null image clears the version and
            /// both flags. Otherwise the bytes are filtered to text, version tokens are collected,
            /// and the two id strings are searched to set the boot and app flags.
            /// </summary>
            public void Assign(byte[] dataUpgrade)
            {
                string versionStr = string.Empty;

                long upgradeSize = dataUpgrade == null ? 0 : dataUpgrade.LongLength;
                UpgradeSize = upgradeSize;
                double upgradeSizeD = 0.0009765625 * upgradeSize;
                string upgradeSizeS = string.Format("{0}k", upgradeSizeD.ToString("F2"));

                // Returning early leaves m_appMemInfo unset, so MemInfoStr is empty for an empty
                // image.
                if (upgradeSize == 0)
                {
                    versionStr = string.Empty;
                    Version = versionStr;
                    IsIxApp = false;
                    IsIxBoot = false;
                    return;
                }
                // Dropping the other bytes joins the text pieces on either side of them, so an id
                // or version split only by such bytes is still found.
                string asciiContent = GetAsciiFromUpgradeFile(dataUpgrade);
                if (asciiContent == null)
                {
                    versionStr = string.Empty;
                    Version = versionStr;
                    IsIxApp = false;
                    IsIxBoot = false;
                    return;
                }
                // For several tokens the text becomes "[ a | b ]", for none it is "?", as
                // FromFileVersionList2String shows.
                List<string> resInfo = GetVersionInfoFromFileContent(asciiContent);
                versionStr = FromFileVersionList2String(resInfo);

                // The boot id text begins with the app id text, so an image holding the boot id
                // also matches this shorter search.
                int appNameOffset = asciiContent.IndexOf("CrossFire IX");
                int bootNameOffset = asciiContent.IndexOf("CrossFire IX bootloader");

                Version = versionStr;
                // Boot is decided first and the app flag is set only when the boot id is absent,
                // which keeps the two flags from both being true.
                IsIxBoot = bootNameOffset != -1;
                if (!IsIxBoot)
                    IsIxApp = appNameOffset != -1;

                // The implicit long conversion builds IxAppMemInfo, which measures this size
                // against FullIxAppMemSize; boot images never get this summary.
                if (IsIxApp)
                    m_appMemInfo = upgradeSize;
            }

            private string GetMemInfoString()
            {
                // m_appMemInfo stays null for boot and unrecognised images, which gives an empty
                // string here.
                string s = m_appMemInfo == null ? string.Empty : m_appMemInfo.ToString();
                return s;
            }

            private string GetDescriptionString()
            {
                string s1 = MemInfoStr;
                string s2 = TypeStr;
                string s3 = UpgradeSizeS;
                string s4 = Version;

                // Brackets are added only around non-empty text, so boot images end with trailing
                // spaces instead of "[]".
                s1 = string.IsNullOrWhiteSpace(s1) ? s1 : string.Format("[{0}]", s1);
                string sizeInfo = string.Format("{0}={1}={2}", s3, UpgradeSize, UpgradeSizeH);
                string ss = string.Format("{0} {1} SIZE={2}  {3}", s2, s4, sizeInfo, s1);
                return ss;
            }
            /// <summary>
            /// App is checked before boot; "???" marks an image where neither id was found.
            /// </summary>
            private string GetTypeStr()
            {
                string s;
                if (IsIxApp)
                    s = "APP";
                else if (IsIxBoot)
                    s = "BOOT";
                else
                    s = "???";
                return s;
            }
            /// <summary>
            /// pad gives a minimum digit count with leading zeros; for example ToHex(255, 4)
            /// returns "0x00FF".
            /// </summary>
            private static string ToHex(long val, int? pad = null)
            {
                string hexVal = val.ToString("X");
                string hexValPad = pad == null ? hexVal : hexVal.PadLeft((int)pad, '0');
                string hexV = string.Format("0x{0}", hexValPad);
                return hexV;
            }

            /// <summary>
            /// Treats each byte as the character with the same code (0 to 255) and keeps letters,
            /// digits, punctuation, spaces and NULs. Symbols such as '+' and other control bytes
            /// are dropped. Keeping NUL matters because GetVersionInfoFromFileContent uses it to
            /// end a version token.
            /// </summary>
            private static string GetAsciiFromUpgradeFile(byte[] dataUpgrade)
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte ch in dataUpgrade)
                {
                    char c = (char)ch;
                    bool ok = char.IsLetterOrDigit(c);
                    if (!ok)
                        ok = char.IsPunctuation(c);

                    if (!ok)
                    {
                        switch (c)
                        {
                            case ' ':
                                ok = true;
                                break;
                            case '\0':
                                ok = true;
                                break;
                        }
                    }
                    if (ok)
                        sb.Append(c);
                }

                string s = sb.ToString();
                return s;
            }
            /// <summary>
            /// Plain pass-through to GetVersionFromFileContentBase; both produce the same text as
            /// the version part of Assign.
            /// </summary>
            private static string GetVersionFromFileContent(string asciiFromFile)
            {
                string versionFromFileBase = GetVersionFromFileContentBase(asciiFromFile);
                return versionFromFileBase;
            }

            private static string GetVersionFromFileContentBase(string asciiFromFile)
            {
                List<string> resInfo = GetVersionInfoFromFileContent(asciiFromFile);
                string versionFromFile = FromFileVersionList2String(resInfo);
                return versionFromFile;
            }
            /// <summary>
            /// Zero tokens give "?", one token is returned as it is, and several give "[ a | b ]".
            /// </summary>
            private static string FromFileVersionList2String(List<string> resInfo)
            {
                string ss = "?";

                int cnt = resInfo == null ? 0 : resInfo.Count;
                if (cnt == 0)
                    return ss;
                if (cnt == 1)
                {
                    ss = resInfo[0];
                    return ss;
                }

                string s = JoinList(" | ", resInfo);
                ss = string.Format("[ {0} ]", s);
                return ss;
            }
            /// <summary>
            /// A null list gives an empty string; the list is copied to an array only to feed
            /// string.Join.
            /// </summary>
            private static string JoinList(string separator, IList<string> value)
            {
                if (value == null)
                    return string.Empty;
                string[] arr = new string[value.Count];
                value.CopyTo(arr, 0);
                string s = string.Join(separator, arr);
                return s;
            }
            #region Main Version Info Tool Here
            private static List<string> GetVersionInfoFromFileContent(string asciiFromFile)
            {
                List<string> resInfo = new List<string>();

                int dotCnt = 0;
                int state = 0;
                StringBuilder sb = new StringBuilder();
                foreach (char ch in asciiFromFile)
                {
                    switch (state)
                    {
                        case 0:
                            if (char.IsDigit(ch))
                            {
                                sb.Append(ch);
                                state = 1;
                            }
                            break;
                        case 1:
                            {
                                if (!char.IsDigit(ch))
                                {
                                    // A NUL ends the current candidate; fewer or more than three
                                    // dots discard it, and the state resets either way.
                                    if (ch == '\0')
                                    {
                                        string s = sb.ToString();

                                        if (dotCnt == 3)
                                        {
                                            resInfo.Add(s);
                                        }
                                        state = 0;
                                        dotCnt = 0;
                                        sb = new StringBuilder();
                                        // end
                                    }
                                    else if (ch == '.')
                                    {
                                        dotCnt++;
                                        sb.Append(ch);
                                        state = 2;
                                    }
                                    else
                                    {
                                        // error
                                        state = 0;
                                        dotCnt = 0;
                                        sb = new StringBuilder();
                                    }
                                }
                                else // is digit
                                {
                                    if (sb != null)
                                        sb.Append(ch);
                                }
                            }
                            break;
                        case 2:
                            if (char.IsDigit(ch))
                            {
                                sb.Append(ch);
                                state = 1;
                            }
                            else
                            {
                                // error
                                state = 0;
                                dotCnt = 0;
                                sb = new StringBuilder();
                            }
                            break;
                    }
                }

                // Text left at the end of the input without a closing NUL is never added.
                return resInfo;
            }

            /// <summary>
            /// Parameterless construction leaves size 0, no version and both flags false; Create
            /// and the implicit conversions fill it through Assign.
            /// </summary>
            public VersionInfoFromUpgradeData()
            {
            }
        }
        #endregion Main Version Info Tool Here

        #region IxAppMemInfo
        /// <summary>
        /// Memory usage figures for an app image compared with FullIxAppMemSize (0x1A000 bytes, or
        /// 104k). All fields are derived once in Assign, and the string properties only format
        /// them.
        /// </summary>
        private class IxAppMemInfo
        {
            public long SizeRemForFullApp;
            public double SizeRemForFullAppD;
            public double FullMemSizeD;
            public double OrgFileSizeD;
            public double BlockCount;
            public double PercentFull;
            public string SizeRemForFullAppS;
            public string OrgFileSizeS;
            public string FullMemSizeS;
            public string BlockCountS;
            public string PercentFullS;

            private long m_appSwFileSize;

            /// <summary>
            /// Rounds half up by adding 0.5 before the int cast, so a BlockCount of 25.3 gives 25.
            /// The 52 equals the full app memory in 2k blocks (104k / 2).
            /// </summary>
            public string BlockCountI
            {
                get
                {
                    string s = string.Format("{0} => ({1}/52)", BlockCountS, (int)(BlockCount + 0.5));
                    return s;
                }
            }

            /// <summary>
            /// For a 53248-byte image this reads "REM FOR FULL 52.00k 50.00%, TOT=104.00k,
            /// CURR=52.00k, CURR_BLOCKS=26.00 =&gt; (26/52)".
            /// </summary>
            public string ReportInfoRemForFull
            {
                get
                {
                    string s = string.Format("REM FOR FULL {0} {1}, TOT={2}, CURR={3}, CURR_BLOCKS={4}",
                        SizeRemForFullAppS,
                        PercentFullS,
                        FullMemSizeS,
                        OrgFileSizeS,
                        BlockCountI);
                    return s;
                }
            }

            /// <summary>
            /// The setter routes through Assign, so the object initializer in Create fills every
            /// derived field, not only the size.
            /// </summary>
            private long AppSwFileSize
            {
                get { return m_appSwFileSize; }
                set
                {
                    Assign(value);
                }
            }

            /// <summary>
            /// The int and long conversions let a size be assigned directly, as
            /// VersionInfoFromUpgradeData.Assign and the padding helpers do.
            /// </summary>
            public static implicit operator IxAppMemInfo(int appSwFileSize)
            {
                IxAppMemInfo ixAppMemInfo = IxAppMemInfo.Create(appSwFileSize);
                return ixAppMemInfo;
            }

            public static implicit operator IxAppMemInfo(long appSwFileSize)
            {
                IxAppMemInfo ixAppMemInfo = IxAppMemInfo.Create(appSwFileSize);
                return ixAppMemInfo;
            }

            /// <summary>
            /// A null summary converts to "?", which is what BinStreamPadder gets for boot targets
            /// where memInfo stays null.
            /// </summary>
            public static implicit operator string(IxAppMemInfo ixAppMemInfo)
            {
                if (ixAppMemInfo == null)
                    return "?";

                string s = ixAppMemInfo.ToString();
                return s;
            }

            public static IxAppMemInfo Create(long appSwFileSize)
            {
                IxAppMemInfo newVersionInfo = new IxAppMemInfo() { AppSwFileSize = appSwFileSize };
                return newVersionInfo;
            }

            public override string ToString()
            {
                string s = ReportInfoRemForFull;
                return s;
            }
            /// <summary>
            /// Worked example for 53248 bytes: the remainder is 106496 - 53248 = 53248, or 52.00k;
            /// the full size is 104.00k; the file is 52.00k; blocks = 52 / 2 = 26.00; and percent =
            /// 100 * 52 / 104 = 50.00%. An image larger than the full memory gives a negative
            /// remainder.
            /// </summary>
            public void Assign(long currentAppSwFileSize)
            {
                long fullMemSize = ResourceFileHelper.FullIxAppMemSize;

                m_appSwFileSize = currentAppSwFileSize;

                long remMemSize = fullMemSize - currentAppSwFileSize;
                double remSizeK = 0.0009765625 * remMemSize;
                double fullMemSizeK = 0.0009765625 * fullMemSize;
                double fileSizeK = 0.0009765625 * currentAppSwFileSize;
                // Counts 2k blocks, which is why the divisor is 2.0 on a kilobyte value.
                double blockCnt = fileSizeK / 2.0;
                double percentFull = 100.0 * fileSizeK / fullMemSizeK;

                string remSizeS = string.Format("{0}k", remSizeK.ToString("F2"));
                string fileSizeS = string.Format("{0}k", fileSizeK.ToString("F2"));
                string fullMemSizeS = string.Format("{0}k", fullMemSizeK.ToString("F2"));
                string blockCntS = string.Format("{0}", blockCnt.ToString("F2"));
                string percentFullS = string.Format("{0}%", percentFull.ToString("F2"));


                SizeRemForFullApp = remMemSize;
                SizeRemForFullAppD = remSizeK;
                FullMemSizeD = fullMemSizeK;
                OrgFileSizeD = fileSizeK;
                BlockCount = blockCnt;
                PercentFull = percentFull;
                SizeRemForFullAppS = remSizeS;
                OrgFileSizeS = fileSizeS;
                FullMemSizeS = fullMemSizeS;
                BlockCountS = blockCntS;
                PercentFullS = percentFullS;
            }
        }

        #endregion IxAppMemInfo
        #region BinStreamBlockCalcer
        /// <summary>
        /// Replaces a stream with a memory stream exactly as long as the full memory of the current
        /// target. The original bytes are copied to the front and the rest is filled with the low
        /// byte of each offset.
        /// </summary>
        private class BinStreamPadder
        {
            private byte[] m_memBuffer;
            private MemoryStream m_memStream;
            private Stream m_src;
            private Stream m_dst;

            /// <summary>
            /// Both arguments are by ref: on return src is the new memory stream and fileSize is
            /// the full memory size.
            /// </summary>
            public static void PadToFullMemorySize(ref Stream src, ref long fileSize)
            {
                BinStreamPadder creator = new BinStreamPadder();
                creator.Create(ref src, ref fileSize);
            }
            public void Create(ref Stream src, ref long fileSize)
            {
                // m_src and m_dst only record the streams for this instance; the result reaches
                // the caller through the ref parameter.
                m_src = src;
                m_dst = src;

                long keepSwFileSize = fileSize;
                byte[] uploadSwFile = null;

                // Reads from the stream's current position to its end. If that length differs from
                // fileSize the copy is skipped, and the front of the buffer stays zero.
                if (src != null)
                {
                    uploadSwFile = ReadAllBytes(src);
                    long upgradeBufLen = uploadSwFile == null ? 0 : uploadSwFile.LongLength;

                    if (keepSwFileSize != upgradeBufLen)
                        uploadSwFile = null;
                }
                // Only App selects the app size; Boot and Undef both get FullIxBootMemSize.
                bool isIxApp = ResourceFileHelper.CurrentUpgradeStream == UpgradeStream.App;

                long fullMemSize = isIxApp ? ResourceFileHelper.FullIxAppMemSize : ResourceFileHelper.FullIxBootMemSize;

                IxAppMemInfo memInfo = null;
                if (isIxApp)
                    memInfo = keepSwFileSize;

                // From here on the caller's fileSize is the full memory size, no longer the image
                // length.
                fileSize = fullMemSize;

                byte[] memBuffer = new byte[fileSize];
                // MemoryStream wraps memBuffer without copying it, so the writes made below are
                // visible through the stream, which starts at position 0.
                MemoryStream memStream = new MemoryStream(memBuffer);

                if (uploadSwFile != null)
                {
                    // copy
                    for (long i = 0; i < keepSwFileSize; i++)
                    {
                        memBuffer[i] = uploadSwFile[i];
                    }
                }

                // Converts through the implicit operator, so a boot target yields "?", but the
                // text is printed only for app targets.
                string strInfoStr = memInfo;
                if (isIxApp)
                {
                    System.Console.WriteLine(strInfoStr);
                }

                // padStart is the image length; for a 53248-byte app image the pad covers offsets
                // 53248 up to 106495.
                long padSize = fileSize - keepSwFileSize;
                long padStart = keepSwFileSize;

                if (padSize > 0)
                {
                    for (long i = padStart; i < fileSize; i++)
                    {
                        // The fill byte is the low 8 bits of the absolute offset, so offset 0xD012
                        // gets 0x12; the pattern repeats every 256 bytes and depends only on the
                        // position.
                        memBuffer[i] = (byte)(0xFF & i);
                    }
                }

                m_memBuffer = memBuffer;
                m_memStream = memStream;

                // The caller's variable now refers to the memory stream, and the stream passed in
                // is no longer referenced by this code.
                src = memStream;

                m_dst = memStream;
            }
        }

        #endregion BinStreamBlockCalcer

        #region FakeDesterministicMemoryPattern
        /// <summary>
        /// Builds a memory copy of an image whose unused space, or whole contents, is overwritten
        /// by the position-based byte pattern. SaveADummyFileWithSameSize instead hands the image
        /// bytes to the scanner check.
        /// </summary>
        private class FakeDesterministicMemoryPattern
        {
            private byte[] m_memBuffer;
            private MemoryStream m_memStream;
            private Stream m_dst;

            /// <summary>
            /// Reads the stream to its end, then rewinds it if it is seekable so a later reader
            /// starts at offset 0, and finally prints whether BinStreamCharScanner accepts the
            /// bytes.
            /// </summary>
            public static void SaveADummyFileWithSameSize(Stream src)
            {
                byte[] uploadSwFile = ReadAllBytes(src);

                long pos;

                if (src.CanSeek)
                {
                    pos = src.Position;
                    if (pos != 0)
                    {
                        src.Seek(0, SeekOrigin.Begin);
                        pos = src.Position;
                    }
                }

                byte[] upgradeBuf = uploadSwFile;

                BinStreamCharScanner.SaveObfuscated(upgradeBuf);
            }

            /// <summary>
            /// Same ref contract as BinStreamPadder: src and fileSize are replaced with the new
            /// memory stream and its length.
            /// </summary>
            public static void GetPatternMemory(ref Stream src, ref long fileSize)
            {
                FakeDesterministicMemoryPattern creator = new FakeDesterministicMemoryPattern();
                creator.Create(ref src, ref fileSize);
            }

            /// <summary>
            /// Unlike BinStreamPadder, the buffer grows only when IsFullMemoryFillRequested is set
            /// and the target is App; otherwise it keeps the image length. In that case the fill
            /// loop does nothing unless IsFillWholeRequested is set, which overwrites every byte.
            /// </summary>
            public void Create(ref Stream src, ref long fileSize)
            {
                m_dst = src;

                long keepSwFileSize = fileSize;
                byte[] uploadSwFile = null;

                if (src != null)
                {
                    // As in the padder, a length mismatch between the read bytes and fileSize
                    // skips the copy and leaves zeros.
                    uploadSwFile = ReadAllBytes(src);
                    long upgradeBufLen = uploadSwFile == null ? 0 : uploadSwFile.LongLength;

                    if (keepSwFileSize != upgradeBufLen)
                        uploadSwFile = null;
                }

                long fullMemSize = ResourceFileHelper.FullIxAppMemSize;
                // Computed for every target through the implicit long conversion, but printed only
                // when the buffer was grown for an App target.
                IxAppMemInfo currentFwInfo = keepSwFileSize;

                bool isIxApp = ResourceFileHelper.CurrentUpgradeStream == UpgradeStream.App;

                bool isStreamReplaceOk = false;

                if (ResourceFileHelper.IsFullMemoryFillRequested)
                {
                    if (isIxApp)
                    {
                        isStreamReplaceOk = true;
                        fileSize = fullMemSize;
                    }
                }

                byte[] memBuffer = new byte[fileSize];
                MemoryStream memStream = new MemoryStream(memBuffer);

                if (uploadSwFile != null)
                {
                    // copy
                    for (long i = 0; i < keepSwFileSize; i++)
                    {
                        memBuffer[i] = uploadSwFile[i];
                    }
                }

                // With IsFillWholeRequested false the fill starts after the copied image; true
                // makes it start at 0 and overwrite the image too.
                long fillStart = 0;
                if (!IsFillWholeRequested)
                    fillStart = keepSwFileSize;

                if (isStreamReplaceOk)
                {
                    string strInfoStr = currentFwInfo;

                    System.Console.WriteLine(strInfoStr);
                }

                // Same byte rule as the padder: offset i gets i & 0xFF.
                for (long i = fillStart; i < fileSize; i++)
                {
                    memBuffer[i] = (byte)(0xFF & i);
                }

                m_memBuffer = memBuffer;
                m_memStream = memStream;

                // The caller's stream variable is replaced by the new memory stream, positioned at
                // 0.
                src = memStream;
            }

        }
        #endregion FakeDesterministicMemoryPattern

        #region BinStreamCharScanner
        /// <summary>
        /// Scans a byte buffer for up to two occurrences of an id pattern and up to two version
        /// strings with three dots each, and records where they start. It then decides whether the
        /// first id found reads as the pattern. When the output switches allow, it writes a copy
        /// where everything except the first id and version text is overwritten.
        /// </summary>
        private class BinStreamCharScanner
        {
            /// <summary>
            /// Maximum number of id and version hits recorded; once two are found, scanning for
            /// that kind stops.
            /// </summary>
            public const int MAX_POS_COUNT = 2;
            /// <summary>
            /// Number of dots in one version string, so a version has four digit groups.
            /// </summary>
            public const int VER_POS_COUNT = 3;
            public const int ID_PATTERN_SIZE = 20;
            private static bool KeepTheOfuscatedCopyForAWhile = false;
            private static bool UseObfuscationFileSave = true;
            /// <summary>
            /// Chooses between a position-based counter byte and a constant 0xFF for overwritten
            /// bytes, and also picks the output file name.
            /// </summary>
            private static bool UseConstValueForObfuscationOfData = false;

            /// <summary>
            /// Base address added to every recorded position; each instance scans once, so recorded
            /// positions equal indexes into m_pMem.
            /// </summary>
            public uint m_curAddrPos;

            public uint m_memSize;
            public byte[] m_pMemObfuscatedCopy;
            public byte[] m_pMem;

            public byte[] m_idPattern;
            public uint[] m_idPatternPos;
            /// <summary>
            /// Index of the next pattern byte to match; 0 means no partial match is in progress.
            /// </summary>
            public uint m_idPatternPosCurrent;
            public uint m_idPatternPosCount;
            public uint m_idPatternMatchLen;

            /// <summary>
            /// Positions of the dots of the version candidate currently being built; the count is
            /// reset when a run breaks.
            /// </summary>
            public uint[] m_versionCurPos;
            public uint m_versionCurPosCount;

            /// <summary>
            /// Start offset and byte length of each accepted version string, up to MAX_POS_COUNT
            /// entries.
            /// </summary>
            public uint[] m_versionPos;
            public uint[] m_versionLen;
            public uint m_versionPosCount;

            public bool m_isCheckOk;
            /// <summary>
            /// Only prints whether the scanner accepted the buffer; any file writing happens inside
            /// ChekMemoryForIdentityInfo.
            /// </summary>
            public static void SaveObfuscated(byte[] mem)
            {
                string s = IsUpgradeMemoryTheExpected(mem) ? "UpgradeMemory was as Expected" : "UpgradeMemory was NOT as Expected";
                Console.WriteLine("{0}", s);
            }

            /// <summary>
            /// Scans the buffer once. If a rewritten copy was kept, it scans that copy with a fresh
            /// instance, and the result of this last scan is returned. An empty or null buffer
            /// returns false without scanning.
            /// </summary>
            public static bool IsUpgradeMemoryTheExpected(byte[] mem)
            {
                long upgradeBufLen = mem == null ? 0L : mem.LongLength;

                if (upgradeBufLen == 0)
                    return false;

                BinStreamCharScanner identifi = new BinStreamCharScanner();
                string idPattern = "CrossFire IX";
                identifi.SetIdPattern(idPattern);
                identifi.ChekMemoryForIdentityInfo(mem);

                if (identifi.m_pMemObfuscatedCopy != null)
                {
                    byte[] m_appSwFileObfuscated = identifi.m_pMemObfuscatedCopy;
                    uint appSwFileObfuscatedSize = identifi.m_memSize;
                    identifi.m_pMemObfuscatedCopy = null;
                    identifi.m_memSize = 0;
                    identifi = new BinStreamCharScanner();

                    identifi.SetIdPattern(idPattern);
                    identifi.ChekMemoryForIdentityInfo(m_appSwFileObfuscated);
                }

                bool ok = identifi.IsCheckOk();

                return ok;
            }

            public BinStreamCharScanner()
            {
                Init();
            }

            /// <summary>
            /// Allocates the position arrays; the counters keep their default zeros, so an instance
            /// is meant for a single scan.
            /// </summary>
            public void Init()
            {
                m_idPattern = null;

                m_idPatternPos = new uint[MAX_POS_COUNT];
                m_versionCurPos = new uint[VER_POS_COUNT];
                m_versionPos = new uint[MAX_POS_COUNT];
                m_versionLen = new uint[MAX_POS_COUNT];
            }

            /// <summary>
            /// Stores the low byte of each character as the match pattern; len can only shorten it.
            /// A null or empty string leaves m_idPattern null, and ScanBinaryForInfo indexes
            /// m_idPattern, so a successful call must come first.
            /// </summary>
            public void SetIdPattern(string str, uint? len = null)
            {
                int cnt = str == null ? 0 : str.Length;
                if (cnt == 0)
                    return;

                uint matchLen = (uint)cnt;
                if (len != null)
                {
                    if (len < matchLen)
                        matchLen = (uint)len;
                }
                m_idPattern = new byte[matchLen];
                for (uint i = 0; i < matchLen; i++)
                {
                    int ix = (int)i;
                    char ch = str[ix];
                    uint chu = (uint)ch;
                    byte chb = (byte)((uint)(chu & 0xFF));

                    m_idPattern[i] = chb;
                }

                m_idPatternMatchLen = matchLen;
            }

            /// <summary>
            /// memSizeArg can only shrink the scanned length, never extend it past the array.
            /// </summary>
            public void ChekMemoryForIdentityInfo(byte[] mem, uint? memSizeArg = null)
            {
                uint memSize = (uint)(mem == null? 0 : mem.Length);

                if (memSizeArg != null)
                {
                    if (memSizeArg < memSize)
                        memSize = (uint)memSizeArg;
                }

                BinStreamCharScanner x = this;
                x.ScanBinaryForInfo(mem, memSize);

                string s1 = x.GetFoundVersionStrMemAddr(0);
                int sz1 = x.GetFoundVersionSize(0);

                string s2 = x.GetFoundVersionStrMemAddr(1);
                int sz2 = x.GetFoundVersionSize(1);

                string id1 = x.GetFoundIdStrMemAddr(0);
                string id1After = x.GetFoundIdStrAfterMemAddr(0);
                string id2 = x.GetFoundIdStrMemAddr(1);
                string id2After = x.GetFoundIdStrAfterMemAddr(1);

                // do we have any match?
                string idPattern = "CrossFire IX";

                // GetZeroTerminatedFromMem reads up to the next NUL, so an exact match means a NUL
                // right after the pattern. Only this case can trigger the file output. A longer
                // string that begins with the pattern, such as the boot id, is also accepted
                // through the StartsWith branch.
                if (id1 == idPattern)
                {
                    m_isCheckOk = true;


                    bool shouldOutput = ShouldSaveOutputAFileWihtAllButTagsObfuscated();
                    if (shouldOutput)
                    {
                        string obfuscatedFilePath = GetFilePathForObfuscatedFile();
                        SaveAnObfuscadedFileThatWillPassTheUpgradeChecks(obfuscatedFilePath);
                    }
                }
                else
                if (id1 != null && id1.StartsWith(idPattern))
                {
                    m_isCheckOk = true;
                }
                else
                {
                    m_isCheckOk = false;
                }
            }

            public bool IsCheckOk()
            {
                return m_isCheckOk;
            }

            public void SaveAnObfuscadedFileThatWillPassTheUpgradeChecks(string filePath, uint? memSize = null)
            {
                SaveAnObfuscadedFileThatWillPassTheUpgradeChecksImpl(filePath, memSize);
            }

            /// <summary>
            /// Single pass over memSize bytes. Each byte feeds the id matcher and, if it is a dot
            /// between two ASCII digits, the version tracker. n2 is the previous byte and n0 the
            /// next one, both 0 at the buffer edges. An empty buffer skips the loop, though the
            /// base address still advances by 0.
            /// </summary>
            private void ScanBinaryForInfo(byte[] mem, uint memSize)
            {
                uint len = (uint)(mem == null ? 0 : mem.Length);
                if (memSize > len)
                    memSize = len;

                m_memSize = memSize;
                m_pMem = mem;

                byte check = 0;
                byte n2 = check;
                byte n1 = check;
                byte n0 = check;

                uint idPatternPos1;
                uint idPatternPos2;
                uint lastPos = memSize - 1;
                uint i = 0;

                for (; i < memSize; i++)
                {
                    n1 = mem[i];
                    n2 = i == 0 ? check : mem[i - 1];
                    n0 = i == lastPos ? check : mem[i + 1];
                    byte ch = n1;

                    uint addrPos = m_curAddrPos + i;

                    // After MAX_POS_COUNT complete matches the id matcher stops entirely.
                    if (m_idPatternPosCount < MAX_POS_COUNT)
                    {
                        byte idMatchByte = m_idPattern[m_idPatternPosCurrent];
                        bool isMatch = idMatchByte == ch;
                        if (isMatch)
                        {
                            if (m_idPatternPosCurrent == 0)
                            {
                                m_idPatternPos[m_idPatternPosCount] = addrPos;
                            }

                            m_idPatternPosCurrent++;
                            if (m_idPatternPosCurrent == m_idPatternMatchLen)
                            {
                                m_idPatternPosCurrent = 0;
                                m_idPatternPosCount++;
                            }
                        }
                        else
                        {
                            if (m_idPatternPosCurrent != 0)
                                m_idPatternPosCurrent = 0;
                        }
                    }

                    if (m_versionPosCount < MAX_POS_COUNT)
                    {
                        if (ch == '.')
                        {
                            // A dot also cancels any partial id match in progress.
                            m_idPatternPosCurrent = 0;
                            // A dot counts only when both neighbours are ASCII digits, so "1.2"
                            // counts but "a.2" or a dot at either edge does not.
                            if ((n0 != 0) && (n2 != 0))
                            {
                                if (IsDigit(n0) && IsDigit(n2))
                                {
                                    m_versionCurPos[m_versionCurPosCount] = addrPos;
                                    m_versionCurPosCount++;
                                    if (m_versionCurPosCount > VER_POS_COUNT)
                                        m_versionCurPosCount = VER_POS_COUNT;
                                    if (m_versionCurPosCount >= 2)
                                    {
                                        // CHECK_IF_IN_SERIES

                                        idPatternPos1 = m_versionCurPos[m_versionCurPosCount - 1];
                                        idPatternPos2 = m_versionCurPos[m_versionCurPosCount - 2];

                                        // dif is the number of bytes between the last two counted
                                        // dots: in "1.23.4" the dots sit at 1 and 4, giving 2. A
                                        // gap above 3 or a non-increasing position starts a new
                                        // run at the current dot. Only the distance is checked,
                                        // not what lies between.
                                        long s = idPatternPos1 > idPatternPos2 ? -1 + (long)idPatternPos1 - (long)idPatternPos2 : 0;
                                        uint dif = (uint)(s & 0xFFFFFFFF);

                                        if ((dif > 3) || (dif == 0))
                                        {
                                            m_versionCurPosCount = 0;
                                            m_versionCurPos[m_versionCurPosCount] = addrPos;
                                            m_versionCurPosCount++;
                                        }
                                    }

                                    // The third dot completes a candidate. The loop then skips
                                    // past up to four trailing digits, and idPatternPos2 ends on
                                    // the last of them.
                                    if (m_versionCurPosCount == VER_POS_COUNT)
                                    {
                                        ch++;
                                        i++;
                                        addrPos = m_curAddrPos + i;
                                        idPatternPos2 = addrPos;
                                        byte bb = mem[idPatternPos2];

                                        for (int j = 0; j < 4; j++)
                                        {
                                            ch = mem[i];
                                            if (!IsDigit(ch))
                                                break;
                                            if (j > 0)
                                                idPatternPos2++;
                                            i++;
                                            if (i >= memSize)
                                                break;
                                        }

                                        idPatternPos1 = m_versionCurPos[0] - 1;
                                        m_versionLen[m_versionPosCount] = 1 + idPatternPos2 - idPatternPos1;
                                        m_versionPos[m_versionPosCount] = idPatternPos1;
                                        m_versionCurPosCount = 0;
                                        m_versionPosCount++;
                                        if (m_versionCurPosCount > VER_POS_COUNT)
                                            m_versionCurPosCount = VER_POS_COUNT;
                                    }
                                }
                            }
                        }
                    }
                }

                // Because i was advanced past the trailing digits, the outer loop's own increment
                // also skips the byte after them, typically the terminating NUL.
                m_curAddrPos += memSize;
            }

            private bool IsIdAfterMacing(string strToMatch)
            {
                return false;
            }

            private bool IsVersionMatching(string ver)
            {
                return false;
            }

            /// <summary>
            /// Returns the start offset of the versionIndex-th version found, or -1 when the index
            /// is negative or not yet found.
            /// </summary>
            private int GetFoundVersionIndex(int versionIndex)
            {
                if (versionIndex < 0)
                    return -1;
                
                uint vi = (uint)versionIndex;
                if (!(vi < m_versionPosCount))
                    return -1;

                int ix = (int)m_versionPos[vi];
                return ix;
            }

            /// <summary>
            /// Length of the chosen version string as computed by ScanBinaryForInfo, or 0 when that
            /// version was not found.
            /// </summary>
            private int GetFoundVersionSize(int versionIndex)
            {
                if (versionIndex < 0)
                    return 0;

                uint vi = (uint)versionIndex;
                if (!(vi < m_versionPosCount))
                    return 0;

                int ix = (int)m_versionLen[vi];
                return ix;
            }

            /// <summary>
            /// Offset where the idIndex-th full pattern match began, or -1 when fewer matches were
            /// found.
            /// </summary>
            private int GetFoundIdIndex(int idIndex)
            {
                if (idIndex < 0)
                    return -1;

                uint vi = (uint)idIndex;
                if (!(vi < m_idPatternPosCount))
                    return -1;

                int ix = (int)m_idPatternPos[vi];
                return ix;
            }

            /// <summary>
            /// Offset just past the matched pattern, where any suffix such as the rest of a longer
            /// id begins.
            /// </summary>
            private int GetFoundIdIndexAfter(int idIndex)
            {
                int ix = GetFoundIdIndex(idIndex);
                if (ix < 0)
                    return -1;

                ix += (int)m_idPatternMatchLen;
                return ix;
            }
            /// <summary>
            /// Reads bytes from memIndex up to the next NUL or the end of the array and turns each
            /// byte into the character with the same code. It returns null for a negative or too
            /// large index or when nothing has been scanned.
            /// </summary>
            private string GetZeroTerminatedFromMem(int memIndex)
            {
                if (memIndex < 0)
                    return null;
                if (m_pMem == null)
                    return null;

                byte[] mem = m_pMem;
                long memLen = m_pMem.LongLength;
                if (!(memIndex < memLen))
                    return null;

                int cnt = 0;
                long byteIndex = memIndex;
                StringBuilder sb = new StringBuilder();
                for (long i = byteIndex; i < memLen; i++)
                {
                    char ch;
                    byte chb;
                    chb = mem[i];
                    if (chb == 0)
                        break;
                    ch = (char)chb;
                    sb.Append(ch);
                    if (cnt > 600)
                        break;
                }

                string s = sb.ToString();
                return s;
            }
            private string GetFoundVersionStrMemAddr(int versionIndex)
            {
                int ix = GetFoundVersionIndex(versionIndex);
                string s = GetZeroTerminatedFromMem(ix);
                return s;
            }

            private string GetFoundIdStrMemAddr(int idIndex)
            {
                int ix = GetFoundIdIndex(idIndex);
                string s = GetZeroTerminatedFromMem(ix);
                return s;
            }
            private string GetFoundIdStrAfterMemAddr(int idIndex)
            {
                int ix = GetFoundIdIndexAfter(idIndex);
                string s = GetZeroTerminatedFromMem(ix);
                return s;
            }

            /// <summary>
            /// Copies the whole scanned buffer, then walks it. Bytes are overwritten except from
            /// the first id offset and from the first version offset up to and including the next
            /// NUL after each. For example, with the id at 100 and a NUL at 112, bytes 100 to 112
            /// keep their values. If no id or no version was found, the method returns before
            /// writing anything.
            /// </summary>
            private void SaveAnObfuscadedFileThatWillPassTheUpgradeChecksImpl(string filePath, uint? memSizeArg = null)
            {
                byte[] mem = m_pMem;
                long len = (mem == null) ? 0 : mem.LongLength;
                if (len == 0)
                    return;

                uint memSize = (uint)len;
                if (memSizeArg != null)
                {
                    if (memSizeArg != 0)
                    {
                        if (((uint)memSizeArg) > len)
                        {
                            memSizeArg = (uint)len;
                        }
                    }
                }

                byte[] memObfuscated = new byte[memSize];
                byte[] keepMem = m_pMem;

                byte bt;

                for (uint k = 0; k < memSize; k++)
                {
                    memObfuscated[k] = keepMem[k];
                }

                int idIndex = GetFoundIdIndex(0);
                int verIndex = GetFoundVersionIndex(0);

                if (idIndex == -1)
                    return;
                if (verIndex == -1)
                    return;

                uint idIndexU = (uint)idIndex;
                uint verIndexU = (uint)verIndex;

                bool isIdEnded = false;
                bool isVerEnded = false;

                bool found0lIndexIsIdType = false;
                bool found0VerIndexIsIdType = false;
                bool shouldInvObfuscate = false;

                for (uint k = 0; k < memSize; k++)
                {
                    bt = memObfuscated[k];

                    if (!isIdEnded)
                    {
                        if (k == idIndexU)
                        {
                            found0lIndexIsIdType = true;
                            shouldInvObfuscate = true;
                        }
                    }
                    if (!isVerEnded)
                    {
                        if (k == verIndexU)
                        {
                            found0VerIndexIsIdType = true;
                            shouldInvObfuscate = true;
                        }
                    }

                    // Each protected region ends at the first NUL it reaches, and only once: after
                    // that, the id or version offset no longer reopens protection.
                    if (!shouldInvObfuscate)
                    {
                        if (!UseConstValueForObfuscationOfData)
                        {
                            // The byte at offset k becomes (k + 1) & 0xFF, one step ahead of the
                            // padding helpers' offset pattern.
                            bt = (byte)(0xFF & (k + 1));
                        }
                        else
                        {
                            bt = 0xFF;
                        }

                        memObfuscated[k] = bt;
                    }
                    else
                    { 
                        
                        if (bt == 0)
                        {
                            shouldInvObfuscate = false;

                            if (found0lIndexIsIdType)
                            {
                                found0lIndexIsIdType = false;
                                isIdEnded = true;
                            }
                            if (found0VerIndexIsIdType)
                            {
                                found0VerIndexIsIdType = false;
                                isVerEnded = true;
                            }
                        }
                    }
                }

                // Writes the whole rewritten buffer to filePath before the kept copy is handled.
                SaveBinFile(filePath, memObfuscated, memSize);

                if (KeepTheOfuscatedCopyForAWhile)
                {
                    m_pMemObfuscatedCopy = memObfuscated;
                }
                else
                {
                    memObfuscated = null;
                }
            }

            private static bool ShouldSaveOutputAFileWihtAllButTagsObfuscated()
            {
                if (!UseObfuscationFileSave)
                    return false;

                string strDir0 = @"C:\__CCS_Code\_IX\CrossFire IX-CANopen\Delivery\Release 1.0";
                if (DoesDirectoryExist(strDir0))
                    return true;

                return false;
            }

            private static string GetFilePathForObfuscatedFile()
            {
                if (!UseObfuscationFileSave)
                    return string.Empty;

                string path1;
                if (!UseConstValueForObfuscationOfData)
                {
                    path1 = @"C:\__CCS_Code\_IX\CrossFire IX-CANopen\Delivery\Release 1.0\NotOkObfuscatedPattern_1.0.bin";
                }
                else
                {
                    path1 = @"C:\__CCS_Code\_IX\CrossFire IX-CANopen\Delivery\Release 1.0\NotOkObfuscatedConst_1.0.bin";
                }

                return path1;
            }

            /// <summary>
            /// Writes the whole array with File.WriteAllBytes, which replaces any existing file at
            /// that path.
            /// </summary>
            private static void SaveBinFile(string filePath, byte[] mem, uint? memorySize = null)
            {
                uint len = (uint)(mem == null ? 0 : mem.Length);
                if (memorySize != null)
                {
                    if (memorySize < len)
                        len = (uint)memorySize;
                }

                File.WriteAllBytes(filePath, mem);
            }

            /// <summary>
            /// ASCII '0' to '9' (48 to 57) only; the C# char.IsDigit is not used here because the
            /// input is a byte.
            /// </summary>
            private static bool IsDigit(byte ch)
            {
                if ((ch >= 48) && (ch <= 57))
                    return true;
                return false;
            }
            private static bool DoesDirectoryExist(string path)
            {
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                bool yes = Directory.Exists(path);
                return yes;
            }
        }
        #endregion BinStreamCharScanner

        /// <summary>
        /// Retireve a stream to an embedded upgrade 
        /// </summary>
        public static bool GetUpgradeStream(UpgradeStream upgradeStream, string version, out Stream embeddedStream, out long fileSize)
        {
            ResourceFileHelper obj = ResourceFileHelper.Singleton;

            bool ok = obj.GetUpgradeStreamImpl(upgradeStream, version, out embeddedStream, out fileSize);
            if (!ok)
                return false;

            if (TestInfoInStreamJustBeforeUsingIt)
            {
                // ToVersionInfo reads the stream to its end and seeks back to 0, so the caller
                // still receives the stream from its start.
                string s = ResourceFileHelper.ToVersionInfo(embeddedStream);
                string s2 = string.Format("GetUpgradeStream({0} - {1} ) => {2}", upgradeStream, version, s);
                Console.WriteLine(s2);
            }
            return true;
        }

        public static string ToVersionInfo(Stream inStream)
        {
            return VersionInfoFromUpgradeData.ToVersionInfo(inStream);
        }
        /// <summary>
        /// Retrieve a read only stream to an embedded resource.
        /// </summary>
        public static bool GetEmbeddedStream(string embeddedName, out Stream embeddedStream, out long fileSize)
        {
            ResourceFileHelper obj = ResourceFileHelper.Singleton;
            return obj.GetEmbeddedStreamImpl1(embeddedName, out embeddedStream, out fileSize);
        }


        /// <summary>
        /// Check whether there are any manifestresources
        /// </summary>
        public static void TestIt()
        {
            if (!TestIsOn)
                return;

            Singleton.TestItImpl();
            return;
        }

        /// <summary>
        /// Getter for the Singleton for this class
        /// </summary>
        private static ResourceFileHelper Singleton
        {
            // Created lazily on first access with no locking; every static method goes through
            // this one instance.
            get
            {
                if (m_singleton == null)
                {
                    m_singleton = new ResourceFileHelper();
                }
                return m_singleton;
            }
        }

        /// <summary>
        /// Runs the four tests in order; the first exception stops the rest and is printed instead
        /// of being thrown.
        /// </summary>
        private void TestItImpl()
        {
            string s4 = null;
            try
            {
                TestUpgradeStreamsV10();
                TestUpgradeStreamsAllVersions();
                TestEmbeddedStreamByFileName();
                TestEmbeddedStreamAgainstResource();
            }
            catch (Exception ex1)
            {
                s4 = ex1.ToString();
                Console.WriteLine("CANopentool.ResourceFileHelper.TestItImpl() ERROR Exception\r\n{0}", s4);
            }
        }

        /// <summary>
        /// Requests app and then boot for the single key "1.0"; GetTestTextFromStream reads and
        /// closes each stream that is found.
        /// </summary>
        private void TestUpgradeStreamsV10()
        {
            string[] versions = new string[] { "1.0" };
            UpgradeStream[] ustreams = new UpgradeStream[] { UpgradeStream.App, UpgradeStream.Boot };

            string s1 = null;
            Stream embeddedStream = null;
            long fileSize = 0;
            bool ok = false;
            foreach (string version in versions)
            {
                foreach (UpgradeStream ustream in ustreams)
                {
                    embeddedStream = null;
                    fileSize = 0;
                    ok = false;
                    s1 = null;

                    ok = GetUpgradeStream(ustream, version, out embeddedStream, out fileSize);
                    if (ok)
                    {
                        s1 = GetTestTextFromStream(embeddedStream, fileSize);
                        embeddedStream.Close();
                        embeddedStream.Dispose();
                        embeddedStream = null;
                    }
                }
            }
        }

        /// <summary>
        /// For each key the boot image is requested before the app image.
        /// </summary>
        private void TestUpgradeStreamsAllVersions()
        {
            string[] versions = new string[] { "0.9", "1.0" };

            string s1 = null;
            Stream embeddedStream = null;
            long fileSize = 0;
            bool ok = false;
            foreach (string version in versions)
            {
                for (int i = 0; i < 2; i++)
                {
                    UpgradeStream ustream = i == 0 ? UpgradeStream.Boot : UpgradeStream.App;

                    embeddedStream = null;
                    fileSize = 0;
                    ok = false;
                    s1 = null;

                    ok = GetUpgradeStream(ustream, version, out embeddedStream, out fileSize);
                    if (ok)
                    {
                        s1 = GetTestTextFromStream(embeddedStream, fileSize);
                        embeddedStream.Close();
                        embeddedStream.Dispose();
                        embeddedStream = null;
                    }
                }
            }
        }

        /// <summary>
        /// A bare file name is resolved by prefixing each standard resource path in turn.
        /// </summary>
        private void TestEmbeddedStreamByFileName()
        {
            string ss1 = "IX_APP_0.9.0.4.bin";
            Stream embeddedStream;
            long fileSize;
            bool ok = GetEmbeddedStream(ss1, out embeddedStream, out fileSize);
        }
        /// <summary>
        /// A folder-qualified key takes the CombineRelPathsToAbsPaths route in FindExisting,
        /// because replacing the backslash adds a dot.
        /// </summary>
        private void TestEmbeddedStreamAgainstResource()
        {
            Console.WriteLine("START CANopentool.ResourceFileHelper.TestItImpl()");
            string fileKey = @"Firmware\IX_BOOT_1.2.0.9.bin";

            Stream embeddedStream;
            long fileSize;

            bool ok = GetEmbeddedStream(fileKey, out embeddedStream, out fileSize);
            if (!ok)
                return;

            TestResourceInfo(fileKey, embeddedStream, fileSize);
        }
        /// <summary>
        /// Compares the text of the stream with the text read straight from the resource. Different
        /// lengths print Ooops1, same length but different text prints Ooops2, and a missing side
        /// prints Ooops0. The stream is reopened and read only when the one passed in is null.
        /// </summary>
        private void TestResourceInfo(string fileKey, Stream embeddedStream, long fileSize)
        {
            string s1, s2;

            s1 = null;
            s2 = null;

            if (embeddedStream == null)
            {
                bool ok = GetEmbeddedStream(fileKey, out embeddedStream, out fileSize);
                if (!ok)
                    return;

                s1 = GetTestTextFromStream(embeddedStream, fileSize);
            }

            if (fileKey != null)
            {
                s2 = GetTestTextFromResource(fileKey);
            }

            if ((s1 != null) && (s2 != null))
            {
                int l1 = s1.Length;
                int l2 = s2.Length;
                bool areEqual = s1 == s2;

                if (l1 != l2)
                {
                    Console.WriteLine("CANopentool.ResourceFileHelper.TestItImpl() ERROR Ooops1");
                }
                else
                if (!areEqual)
                {
                    Console.WriteLine("CANopentool.ResourceFileHelper.TestItImpl() ERROR Ooops2");
                }
                else
                {
                    Console.WriteLine("CANopentool.ResourceFileHelper.TestItImpl() OK");
                }
            }
            else
            {
                Console.WriteLine("CANopentool.ResourceFileHelper.TestItImpl() ERROR Ooops0");
            }
        }

        /// <summary>
        /// Reads exactly fileSize bytes one at a time; BinaryReader.ReadByte throws
        /// EndOfStreamException if the stream is shorter. The bytes are decoded with
        /// Encoding.Default, and both the reader and the stream are closed, so the stream cannot be
        /// used afterwards.
        /// </summary>
        private string GetTestTextFromStream(Stream embeddedStream, long fileSize)
        {
            string s = null;
            Encoding encoding = Encoding.Default;
            if (embeddedStream != null)
            {

                Stream stream = embeddedStream;
                BinaryReader br = new BinaryReader(stream);

                byte[] bytes = new byte[fileSize];

                for (long i = 0; i < fileSize; i++)
                {
                    byte bt = br.ReadByte();
                    bytes[i] = bt;
                }

                s = encoding.GetString(bytes);

                br.Close();
                br.Dispose();
                embeddedStream.Close();
                embeddedStream.Dispose();
            }

            return s;
        }
        /// <summary>
        /// Resolves the key first so an unknown key returns null before any resource is read.
        /// </summary>
        private string GetTestTextFromResource(string fileKey)
        {
            Encoding encoding = Encoding.Default;
            string s = null;

            string path = FromFileKeyToPath(fileKey);
            if (path == null)
                return null;

            byte[] bytes = GetBytesFromResouceFile(fileKey);
            s = encoding.GetString(bytes);

            return s;
        }

        /// <summary>
        /// Resolves the key and reads all bytes of the resource from the current resource assembly,
        /// or returns null when either step fails.
        /// </summary>
        private byte[] GetBytesFromResouceFile(string fileKey)
        {
            string path = FromFileKeyToPath(fileKey);
            if (path == null)
                return null;

            byte[] bytes;
            Assembly assembly = CurrentResourceAssembly;
            bytes = ReadEmbeddedResourceBytes(path, assembly);
            if (bytes == null)
                return null;

            return bytes;
        }

        /// <summary>
        /// A manifest resource name is the default namespace followed by its folder path, joined by
        /// dots; this is one of the two prefixes tried.
        /// </summary>
        private string StdResouceFilePath1
        {
            get
            {
                if (m_stdResouceFilePath1 == null)
                {
                    m_stdResouceFilePath1 = "CrossFireIXTool.Firmware";
                }
                return m_stdResouceFilePath1;
            }
        }

        private string StdResouceFilePath2
        {
            get
            {
                if (m_stdResouceFilePath2 == null)
                {
                    m_stdResouceFilePath2 = "CrossFireIXFirmareUpdateTool.Firmware";
                }
                return m_stdResouceFilePath2;
            }
        }


        private List<string> StdResouceFilePaths
        {
            get
            {
                if (m_stdResouceFilePaths == null)
                {
                    m_stdResouceFilePaths = new List<string>() { StdResouceFilePath1, StdResouceFilePath2 };
                }
                return m_stdResouceFilePaths;
            }
        }

        /// <summary>
        /// Replaces path with its full resource name and returns true, or returns false and leaves
        /// path unchanged when no resource matches. A name that is already full starts with a
        /// standard prefix and resolves to itself.
        /// </summary>
        private bool EnsurePath(ref string path)
        {
            string newPath = FromFileKeyToPath(path);
            if (newPath == null)
                return false;

            bool areEqual = string.Equals(newPath, path);
            if (!areEqual)
            {
                path = newPath;
            }

            return true;
        }
        /// <summary>
        /// A blank key is replaced by a fixed default name before lookup instead of failing here.
        /// </summary>
        private string FromFileKeyToPath(string fileKey)
        {
            if ((string.IsNullOrWhiteSpace(fileKey)))
            {
                fileKey = "Apa.txt";
            }

            return FindExisting(fileKey);
        }
        /// <summary>
        /// Turns slashes into dots and builds candidate names. A key that already starts with a
        /// standard prefix is used as it is. If conversion added dots, the leading folder must
        /// match the last segment of a prefix. Otherwise each prefix is simply prepended. The first
        /// candidate present in the assembly is returned; null means none exists.
        /// </summary>
        private string FindExisting(string fileKey)
        {
            // Dots are counted before the slash replacement so FindExisting can tell whether the
            // key held a folder part.
            int dotCountBefore = GetCharCount(fileKey, '.');
            if (ContainsChars(fileKey, '\\', '/'))
            {
                fileKey = fileKey.Replace('\\', '.').Replace('/', '.');
            }

            List<string> stdPaths = StdResouceFilePaths;
            string stdPathsContains = stdPaths.Where(i => fileKey.StartsWith(i)).FirstOrDefault();

            List<string> candidatePaths;
            if (stdPathsContains != null)
            {
                candidatePaths = new List<string> { fileKey };
            }
            else
            {
                int dotCountAfter = GetCharCount(fileKey, '.');
                int addedDots = dotCountAfter - dotCountBefore;
                // For example "Firmware\A.bin" becomes "Firmware.A.bin", which adds one dot;
                // "A.bin" adds none and becomes "<prefix>.A.bin" for each prefix.
                if (addedDots >= 1)
                    candidatePaths = CombineRelPathsToAbsPaths(stdPaths, fileKey);
                else
                    candidatePaths = stdPaths.Select(i => string.Format("{0}.{1}", i, fileKey)).ToList();
                
            }

            foreach (string path in candidatePaths)
            {
                if (IsPathExisting(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Splits relPath at its first dot into a folder and the rest. For each absolute path whose
        /// last segment equals that folder (ignoring case), it joins the path with the rest. For
        /// example "Firmware.A.bin" against "X.Firmware" gives "X.Firmware.A.bin". Paths with a
        /// different last segment are skipped, so the result may be empty.
        /// </summary>
        private static List<string> CombineRelPathsToAbsPaths(List<string> absPaths, string relPath)
        {
            string rest = relPath;
            List<string> arr = rest.Split('.').ToList();
            string relFolder = arr[0];
            arr.RemoveAt(0);
            string relRest = string.Join(".", arr);

            List<string> result = new List<string>();

            foreach (string absPath in absPaths)
            {
                List<string> arr2 = absPath.Split('.').ToList();
                int ix = arr2.Count - 1;
                string rootLastSegment = arr2[ix];
                arr2.RemoveAt(ix);

                string first = string.Join(".", arr2);

                if (!relFolder.Equals(rootLastSegment, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                List<string> parts = new List<string>();
                parts.Add(first);
                parts.Add(rootLastSegment);
                parts.Add(relRest);
                string combinedPath = string.Join(".", parts);

                result.Add(combinedPath);
            }

            return result;
        }
        

        /// <summary>
        /// True when s contains any of the given characters; blank s or no characters give false.
        /// </summary>
        private bool ContainsChars(string s, params char[] chars)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                s = string.Empty;
                return false;
            }

            if (chars.Length == 0)
                return false;

            int ix;
            foreach (char ch in chars)
            {
                ix = s.IndexOf(ch);
                if (ix != -1)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts occurrences of c; null or whitespace-only input counts as empty.
        /// </summary>
        private static int GetCharCount(string s, char c)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                s = string.Empty;
            }

            int ix = 0;
            foreach (char ch in s)
            {
                if (c == ch)
                    ix++;
            }

            return ix;
        }

        /// <summary>
        /// Records the requested kind in CurrentUpgradeStream so the padding helpers can choose the
        /// memory size, and resets it to Undef before returning. Values other than App and Boot
        /// return false without a lookup.
        /// </summary>
        private bool GetUpgradeStreamImpl(UpgradeStream upgradeStream, string version, out Stream embeddedStream, out long fileSize)
        {
            CurrentUpgradeStream = upgradeStream;
            embeddedStream = null;

            fileSize = 0;
            bool ok = false;

            switch (upgradeStream)
            {
                case UpgradeStream.App:
                    ok = GetIxAppUpgradeStreamImpl(version, out embeddedStream, out fileSize);
                    break;
                case UpgradeStream.Boot:
                    ok = GetIxBootUpgradeStreamImpl(version, out embeddedStream, out fileSize);
                    break;

            }

            CurrentUpgradeStream = UpgradeStream.Undef;
            return ok;
        }

        /// <summary>
        /// Maps the version to the app file name; a name that was not found passes through
        /// unchanged and is resolved again in GetEmbeddedStreamImpl0.
        /// </summary>
        private bool GetIxAppUpgradeStreamImpl(string version, out Stream embeddedStream, out long fileSize)
        {
            embeddedStream = null;
            fileSize = 0;

            string embeddedName = GetAppForVersion(version);
            return GetEmbeddedStreamImpl1(embeddedName, out embeddedStream, out fileSize);
        }

        private bool GetIxBootUpgradeStreamImpl(string version, out Stream embeddedStream, out long fileSize)
        {
            embeddedStream = null;
            fileSize = 0;

            string embeddedName = GetBootForVersion(version);
            return GetEmbeddedStreamImpl1(embeddedName, out embeddedStream, out fileSize);
        }

        /// <summary>
        /// Fixed order: load and rewind, then optional padding, then optional pattern fill, then
        /// the optional scanner check. Each step may replace embeddedStream and fileSize. With the
        /// initial switch values only the load runs.
        /// </summary>
        private bool GetEmbeddedStreamImpl1(string embeddedName, out Stream embeddedStream, out long fileSize)
        {
            bool ok = GetEmbeddedStreamImpl0(embeddedName, out embeddedStream, out fileSize);
            bool isFakePatternFillOk = FakePatternBytesReplaceIsOn && !ExcludeTheFakePatternFiller;
            if (ok)
            {
                if (PadToFullMemorySize)
                {
                    BinStreamPadder.PadToFullMemorySize(ref embeddedStream, ref fileSize);
                }

                // When padding and the pattern fill are both active, this sets the static switches
                // so the pattern covers only the space after the data. The change persists for
                // later calls.
                if (PadToFullMemorySize && isFakePatternFillOk)
                {
                    if (!FakePatternBytesReplaceIsOn)
                        FakePatternBytesReplaceIsOn = true;
                    if (!IsFullMemoryFillRequested)
                        IsFullMemoryFillRequested = true;
                    if (IsFillWholeRequested)
                        IsFillWholeRequested = false;
                }

                if (isFakePatternFillOk)
                {
                    // After padding, fileSize already equals the stream length, so the length
                    // check in the pattern copy passes.
                    FakeDesterministicMemoryPattern.GetPatternMemory(ref embeddedStream, ref fileSize);
                }

                if (SaveADummyFileWithSameSize)
                {
                    // Reads the prepared stream to its end and rewinds it if it is seekable, so
                    // the caller still gets it from the start.
                    FakeDesterministicMemoryPattern.SaveADummyFileWithSameSize(embeddedStream);
                }

            }

            return ok;
        }

        /// <summary>
        /// Retrieve a read only stream to an embedded resource.
        /// </summary>
        private bool GetEmbeddedStreamImpl0(string embeddedName, out Stream embeddedStream, out long fileSize)
        {
            embeddedStream = null;
            fileSize = 0;


            bool isPathOk = EnsurePath(ref embeddedName);
            if (!isPathOk)
            {
                return false;
            }

            embeddedStream = GetReadStream(embeddedName);
            if (embeddedStream == null)
                return false;

            byte[] dataUpgrade = ReadBytesFromStream(embeddedStream);
            if (dataUpgrade != null)
            {
                fileSize = dataUpgrade.GetLongLength(0);
                // The implicit byte[] conversion parses the image; the string cast below goes
                // through the implicit string operator.
                VersionInfoFromUpgradeData versionInfo = dataUpgrade;
                string version = (string)versionInfo;
                if (TraceVerInfo)
                    Console.WriteLine("VERSION LOADED: {0}", version);
                // Only the matching slot is updated, so an image recognised as neither app nor
                // boot leaves both earlier records in place.
                if (versionInfo.IsIxApp)
                    m_latestAppInfo = versionInfo;
                if (versionInfo.IsIxBoot)
                    m_latestBootInfo = versionInfo;

                embeddedStream.Seek(0, SeekOrigin.Begin);
            }
            else
            {
                embeddedStream.Seek(0, SeekOrigin.Begin);
            }
            return true;
        }

        /// <summary>
        /// Resolves the name again as a guard, then opens it from the given assembly or the current
        /// resource assembly. It returns null when the name cannot be resolved or when
        /// GetManifestResourceStream throws.
        /// </summary>
        private Stream GetReadStream(string embeddedPathName, Assembly assembly = null)
        {
            bool ok = EnsurePath(ref embeddedPathName);
            if (!ok)
                return null;

            if (!IsPathExisting(embeddedPathName))
            {
                string newPath = FromFileKeyToPath(embeddedPathName);
                if (newPath == null)
                    return null;

                embeddedPathName = newPath;
            }

            Stream stream = null;
            string s = null;

            if (assembly == null)
                assembly = CurrentResourceAssembly;


            try
            {
                Stream stream2 = assembly.GetManifestResourceStream(embeddedPathName);
                stream = stream2;
            }
            catch (Exception ex1)
            {
                s = ex1.ToString();
                stream = null;
            }

            return stream;
        }

        /// <summary>
        /// Any exception while opening or reading makes this return null rather than throw.
        /// </summary>
        private byte[] ReadEmbeddedResourceBytes(string embeddedPathName, Assembly assembly = null)
        {
            bool ok = EnsurePath(ref embeddedPathName);
            if (!ok)
                return null;

            byte[] dataUpgrade = null;
            string s0 = null;
            try
            {
                Stream stream = GetReadStream(embeddedPathName, assembly);
                dataUpgrade = ReadBytesFromStream(stream);
            }
            catch (Exception ex1)
            {
                s0 = ex1.ToString();
                dataUpgrade = null;
            }

            return dataUpgrade;
        }
        /// <summary>
        /// Wraps ReadAllBytes and returns null on any exception.
        /// </summary>
        private byte[] ReadBytesFromStream(Stream inStream)
        {
            byte[] dataUpgrade = null;
            string s0 = null;
            try
            {
                dataUpgrade = ReadAllBytes(inStream);
            }
            catch (Exception ex1)
            {
                s0 = ex1.ToString();
                dataUpgrade = null;
            }
            return dataUpgrade;
        }

        /// <summary>
        /// Accepts a Stream, copied from its current position to its end, or a file path string.
        /// Any other object, a missing file or a failed read gives null.
        /// </summary>
        public static byte[] ReadAllBytes(object src)
        {
            byte[] dataBytes = null;
            string s9 = null;

            Stream stream = src as Stream;
            if (stream != null)
            {
                try
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        dataBytes = memoryStream.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    s9 = ex.ToString();
                    dataBytes = null;
                }
            }

            string filePath = src as string;
            if (filePath != null)
            {
                bool doesExist = File.Exists(filePath);
                if (!doesExist)
                {
                    return dataBytes;
                }
                try
                {
                    dataBytes = File.ReadAllBytes(filePath);
                }
                catch (Exception ex)
                {
                    s9 = ex.ToString();
                    dataBytes = null;
                }
            }

            return dataBytes;
        }

        /// <summary>
        /// True when the assembly has manifest resource info under this exact name; blank input is
        /// looked up as an empty string.
        /// </summary>
        bool IsPathExisting(string path)
        {
            if ((string.IsNullOrWhiteSpace(path)))
            {
                path = string.Empty;
            }

            return FindResInfo(path) != null;
        }

        /// <summary>
        /// One-entry cache of the last successful lookup; failed lookups are not cached and leave
        /// the previous entry in place.
        /// </summary>
        ManifestResourceInfo m_resInfoLatestFound = null;
        string m_pathLatestFound = null;

        /// <summary>
        /// Returns the cached info when the path equals the last found one; otherwise it asks the
        /// assembly and caches only a non-null answer.
        /// </summary>
        private ManifestResourceInfo FindResInfo(string path)
        {
            if ((m_pathLatestFound != null) && (m_resInfoLatestFound != null))
            {
                if (m_pathLatestFound.Equals(path))
                {
                    return m_resInfoLatestFound;
                }
            }

            Assembly asm = CurrentResourceAssembly;

            ManifestResourceInfo match_1 = asm.GetManifestResourceInfo(path);
            if (match_1 == null)
                return null;

            m_resInfoLatestFound = match_1;
            m_pathLatestFound = path;

            return match_1;
        }

        private Assembly CurrentResourceAssembly
        {
            get
            {
                if (m_currentResourceAssembly == null)
                {
                    m_currentResourceAssembly = Assembly.GetExecutingAssembly();
                }
                return m_currentResourceAssembly;
            }
        }

        /// <summary>
        /// Built on first use by splitting each pair string, giving version key to [app name, boot
        /// name].
        /// </summary>
        private static Dictionary<string, List<string>> UpgradeLookup
        {
            get 
            {
                if (m_upgradeLookup == null)
                {
                    m_upgradeLookup = m_upgradeFilePair.ToDictionary(kvp => kvp.Key, kvp => ToUpgradeFiles(kvp.Value));
                }
                return m_upgradeLookup;
            }
        }
        private static Dictionary<string, List<string>> m_upgradeLookup = null;
        /// <summary>
        /// Each value holds the app file name and the boot file name joined by " | "; the order
        /// matters because index 0 is read as app and index 1 as boot.
        /// </summary>
        private static Dictionary<string, string> m_upgradeFilePair = new Dictionary<string, string>()
        {
          { "0.9",  "IX_APP_0.9.0.4.bin"    + " | " +   "IX_BOOT_1.2.0.9.bin" }
        , { "1.0",  "IX_APP_1.0.6.0.bin"    + " | " +   "IX_BOOT_1.5.5.0.bin" }
        };

        /// <summary>
        /// Splits on '|' and trims each part, so "A.bin | B.bin" becomes ["A.bin", "B.bin"].
        /// </summary>
        private static List<string> ToUpgradeFiles(string itemStr)
        {
            string[] arr = itemStr.Split('|');
            List<string> result = arr.Select(i => i.Trim()).ToList();
            return result;
        }

        /// <summary>
        /// Returns the resolved app resource name when one exists; the result of EnsurePath is
        /// ignored, so an unresolved bare name is returned unchanged.
        /// </summary>
        private string GetAppForVersion(string version)
        {
            List<string> items = GetUpgradePairForVersion(version);
            if (items == null) return null;
            if (items.Count < 1) return null;

            string key = items[0];
            EnsurePath(ref key);
            return key;
        }

        /// <summary>
        /// Same as GetAppForVersion but takes the second entry, and returns null when the pair has
        /// fewer than two names.
        /// </summary>
        private string GetBootForVersion(string version)
        {
            List<string> items = GetUpgradePairForVersion(version);
            if (items == null)
                return null;

            if (items.Count < 2)
                return null;


            string key = items[1];
            EnsurePath(ref key);
            return key;
        }


        /// <summary>
        /// An unknown version returns null; a null version makes Dictionary.TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        private static List<string> GetUpgradePairForVersion(string version)
        {
            List<string> files;
            if (!UpgradeLookup.TryGetValue(version, out files))
                return null;
            return files;
        }

        /// <summary>
        /// 0x1A000 bytes is 106496, which is 104k; IxAppMemInfo and the padding helpers measure app
        /// images against it.
        /// </summary>
        private static long FullIxAppMemSize
        {
            get
            { return 0x1A000; }
        }

        /// <summary>
        /// 0x6000 bytes is 24576, which is 24k; every target other than App is padded to this size.
        /// </summary>
        private static long FullIxBootMemSize
        {
            get
            { return 0x6000; }
        }
    }
}
