/*
 * Decides which CAN driver the tool uses and holds process-wide settings for it, all as lazily
 * computed static values cached in nullable or null-sentinel fields. Driver choice starts by
 * searching the Program Files folders named in environment variables for an IXXAT VCI 4 or VCI 3
 * .NET library. Finding VCI 4 sets UseVci4, UseVci3 is its inverse, and a CanDriver entry in a
 * key=value settings file beside the executable may then override CanDriverSelected. The same
 * settings file feeds switches such as UseAppConsole through a loose, case-insensitive value
 * match. Apart from the UseVci4 setter, the first read of each value fixes it for the rest of the
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace CANopentool
{
    public static class EnvironmentSettings
    {

        #region SelectVciToUseBasedOnIxxatInstallationsFound
        /// <summary>
        /// Both flags are compile-time switches; while they are false, selection only reads the
        /// folder properties and loads nothing.
        /// </summary>
        private static bool TraceVciSelection = false;
        private static bool AttemptToGetExistingDllsLoadedOn = false;

        /// <summary>
        /// Reading VCI4InstallFolder or VCI3InstallFolder here forces the Program Files search and
        /// caches its result, so a later lookup costs nothing. The VCI 4 branch wins whenever the
        /// library was found, and otherwise UseVci3 is true, so the final else branch runs only if
        /// UseVci3 is false.
        /// </summary>
        public static void SelectVciToUseBasedOnIxxatInstallationsFound()
        {
            if(UseVci4)
            {
                if (AttemptToGetExistingDllsLoadedOn) 
                {
                    AttemptToGetExistingDllsLoaded();
                }

                string folder = VCI4InstallFolder;

                if(TraceVciSelection)
                {
                    Console.WriteLine("UseVci4=true, Path={0}", folder);
                }
            }
            else if (UseVci3)
            {
                string folder = VCI3InstallFolder;

                if (folder != null)
                {
                    if (AttemptToGetExistingDllsLoadedOn)
                    {
                        AttemptToGetExistingDllsLoaded();
                    }                    
                }
                else
                {
                    // A missing VCI 3 folder is traced as an empty path rather than null.
                    folder = string.Empty;
                }

                if (TraceVciSelection)
                {
                    Console.WriteLine("UseVci3=true, Path={0}", folder);
                }
            }
            else
            {
                if (TraceVciSelection)
                {
                    Console.WriteLine("NO IXXAT VCI Selection made!");
                }
            }
        }


        /// <summary>
        /// Returns at once unless AttemptToGetExistingDllsLoadedOn is set, even when called
        /// directly. For VCI 4 it loads the contract, main and vcinet assemblies by full path from
        /// the install folder. For VCI 3 it changes the process working directory instead, which
        /// affects every relative path resolved afterwards.
        /// </summary>
        private static void AttemptToGetExistingDllsLoaded()
        {
            if (!AttemptToGetExistingDllsLoadedOn) return;

            if (UseVci4)
            {
                var folderpath = VCI4InstallFolder;

                var wd = Directory.GetCurrentDirectory();


                string path1 = Directory.GetCurrentDirectory();

                string contractDllPath = string.Format(@"{0}\Ixxat.vci4.contract.dll", folderpath);

                string vci4DllPath = string.Format(@"{0}\Ixxat.vci4.dll", folderpath);

                string vciNetDllPath = string.Format(@"{0}\vcinet.x86.dll", folderpath);

                // Assembly.LoadFrom throws if a file is missing, so the three loads only work when
                // the VCI 4 folder holds all of them.
                Assembly asmCom = Assembly.LoadFrom(contractDllPath);

                Assembly vci4Assembly = Assembly.LoadFrom(vci4DllPath);

                Assembly vciNetAssembly = Assembly.LoadFrom(vciNetDllPath);

                if (folderpath != null)
                {
                    // The handler is added only after the loads, and only when a VCI 4 folder was
                    // found.
                    AppDomain.CurrentDomain.AssemblyResolve += ResolveAssemblyHandler;
                }
            }
            else if (UseVci3)
            {
                string folder = VCI3InstallFolder;

                if(folder != null)
                {
                    Directory.SetCurrentDirectory(folder);
                }
            }
        }                

        /// <summary>
        /// One cached delegate instance, so the same object is used each time the handler is
        /// subscribed, and a removal with -= would match it.
        /// </summary>
        private static ResolveEventHandler m_resolveAssemblyHandler;
        private static ResolveEventHandler ResolveAssemblyHandler
        {
            get
            {
                if(m_resolveAssemblyHandler == null)
                {
                    m_resolveAssemblyHandler = new ResolveEventHandler(OnResolveAssembly);
                }

                return m_resolveAssemblyHandler;
            }
        }

        /// <summary>
        /// Returning null tells the runtime that this handler supplies no assembly, so resolution
        /// goes on as if the handler were absent.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Console.WriteLine("KKK");

            return null;
        }

        public static string VCI4InstallFolder
        {
            get
            {
                return Vci4FolderPath;
            }
        }

        public static string VCI3InstallFolder
        {
            get
            {
                return Vci3FolderPath;
            }
        }
        #endregion SelectVciToUseBasedOnIxxatInstallationsFound


        #region CAN Driver Selection from Settings
        /// <summary>
        /// Derived once from UseVci4 and cached: a later change through the UseVci4 setter does not
        /// change a value already read here, so set UseVci4 before the first read of UseVci3.
        /// </summary>
        public static bool UseVci3
        {
            get
            {
                if(m_useVci3.HasValue)
                {
                    return m_useVci3.Value;
                }

                m_useVci3 = !UseVci4;

                return m_useVci3.Value;
            }
        }

        private static bool? m_useVci3;


        /// <summary>
        /// The lazy default is true exactly when the VCI 4 library folder was found; the setter
        /// overrides the detection and bypasses it if it runs before the first read.
        /// </summary>
        public static bool UseVci4
        {
            get
            {
                if(m_useVci4.HasValue)
                {
                    return m_useVci4.Value;
                }

                string folder = Vci4FolderPath;

                m_useVci4 = folder != null;

                return m_useVci4.Value;
            }

            set
            {
                if(m_useVci4 == value) return; //Already set to this.

                m_useVci4 = value;
            }
        }
        private static bool? m_useVci4;

        /// <summary>
        /// Computed once: detection picks VCI 4 or VCI 3 (VCI 3 also when neither was found), then
        /// a recognised CanDriver value in the settings file replaces it. Example: VCI 4 installed
        /// and CanDriver=sim gives SimCan.
        /// </summary>
        public static CanDriverSelected CanDriverSelected
        {
            get
            {
                if(m_canDriverSelected == null)
                {
                    if(UseVci4)
                    {
                        m_canDriverSelected = CanDriverSelected.IxxatVci4;
                    }
                    else if(UseVci3)
                    {
                        m_canDriverSelected = CanDriverSelected.IxxatVci3;
                    }
                    else
                    {
                        m_canDriverSelected = CanDriverSelected.IxxatVci3;
                    }

                    //Check for forced driver setting in the settings file:
                    var forcedDriverSetting = ForcedDriverSelection;

                    if(forcedDriverSetting.HasValue)
                    {
                        if(m_canDriverSelected != forcedDriverSetting)
                        {
                            m_canDriverSelected = forcedDriverSetting;
                        }
                    }
                }

                return m_canDriverSelected.Value;
            }

        }
        private static CanDriverSelected? m_canDriverSelected;

        /// <summary>
        /// Null when there is no CanDriver key or its value matches none of the three names. The
        /// match is a case-insensitive substring test and is tried in the order vci3, vci4, sim, so
        /// "IxxatVCI4" gives IxxatVci4, and a value containing both "vci3" and "vci4" gives
        /// IxxatVci3. The key itself must be spelled with exactly this case.
        /// </summary>
        private static CanDriverSelected? ForcedDriverSelection
        {
            get
            {
                var dict = SettingsDictionary;

                // SettingsDictionary always yields a dictionary, possibly empty, so this guard
                // only protects against a null from it.
                if(dict == null) return null;

                string s;
                var found = dict.TryGetValue("CanDriver", out s);

                if(!found) return null;

                if(IsPartOf("vci3", s))
                {
                    return CanDriverSelected.IxxatVci3;
                }
                else if(IsPartOf("vci4", s))
                {
                    return CanDriverSelected.IxxatVci4;
                }
                else if(IsPartOf("sim", s))
                {
                    return CanDriverSelected.SimCan;
                }

                //Unknown driver:
                return null;

            }
        }
    
        /// <summary>
        /// Constant false.
        /// </summary>
        public static bool EarlyCanInitError
        {
            get
            {
                return false;
            }
        }
        #endregion CAN Driver Selection from Settings

        #region MostRecentCanInit
        /// <summary>
        /// Records the parameters of the latest CAN Init, so a driver's Reset can repeat it.
        /// </summary>
        public static void SetMostRecentCanInit(int baudRate, uint net)
        {
            m_mostRecentCanInitBaudRate = baudRate;
            m_mostRecentCanInitNet = net;
            m_hasMostRecentCanInit = true;
        }

        /// <summary>
        /// False until an Init was recorded; then gives its parameters, whether or not it succeeded.
        /// </summary>
        public static bool GetMostRecentCanInit(out int baudRate, out uint net)
        {
            baudRate = m_mostRecentCanInitBaudRate;
            net = m_mostRecentCanInitNet;
            return m_hasMostRecentCanInit;
        }

        /// <summary>
        /// Kept apart from the recorded parameters; SetMostRecentCanInit neither sets nor clears
        /// it.
        /// </summary>
        public static bool WasMostRecentCanInitOk { get; set; }

        private static int m_mostRecentCanInitBaudRate;
        private static uint m_mostRecentCanInitNet;
        private static bool m_hasMostRecentCanInit;
        #endregion MostRecentCanInit

        #region UseAppConsole

        /// <summary>
        /// Cached on first read, so edits to the settings file after that have no effect.
        /// </summary>
        public static bool UseAppConsole
        {
            get
            {
                if(!m_useAppConsole.HasValue)
                {
                    m_useAppConsole = IsSettingsAssigned("AppConsole=1");
                }

                return m_useAppConsole.Value;
            }
        }
        private static bool? m_useAppConsole;

        /// <summary>
        /// Parses the expected key=value pair and checks that the file holds that key (exact-case)
        /// with a value loosely containing the expected value. Example: "AppConsole=1" matches a
        /// file line "AppConsole = On", because "1" also accepts "on" and "true". An argument
        /// without a value after '=' gives false.
        /// </summary>
        private static bool IsSettingsAssigned(string assignExpression)
        {
            if(string.IsNullOrWhiteSpace(assignExpression)) return false;

            var tuple = ToAssignTuple(assignExpression);

            if(!IsTupleValid(tuple)) return false;

            var k = tuple.Item1;
            var v = tuple.Item2;

            var dict = SettingsDictionary;

            string vInDictionary;
            var found = dict.TryGetValue(k, out vInDictionary);
            
            if(!found) return false;  //K not found in Dictionary.

            return IsPartOf(v, vInDictionary);
        }

        #endregion   //UseAppConsole




        #region SettingsDictionary
        /// <summary>
        /// Read once from the first file that exists next to the executable, trying
        /// DriverSettings.txt before IxToolSettings.txt; only that one file is read. With neither
        /// file present the dictionary is empty.
        /// </summary>
        public static Dictionary<string, string> SettingsDictionary
        {
            get
            {
                if(m_settingsDictionary == null)
                {                    
                    string folder = ExeFolder;
                    string combinedSettingsFile = GetFolderExistingFile(folder, "DriverSettings.txt", "IxToolSettings.txt");

                    var dict = ReadSettingsDictionary(combinedSettingsFile);

                    m_settingsDictionary = dict;
                }

                return m_settingsDictionary;
            }
        }
        private static Dictionary<string, string> m_settingsDictionary;

        /// <summary>
        /// Returns the full path of the first listed name that exists in folder, so the order of
        /// fileNames sets the priority. Returns null if none exists.
        /// </summary>
        private static string GetFolderExistingFile(string folder, params string[] fileNames)
        {
            string fp;

            foreach(string fn in fileNames)
            {
                fp = Path.Combine(folder, fn);

                if(File.Exists(fp)) return fp;
            }

            return null;
        }

        /// <summary>
        /// Derived from the executing assembly's CodeBase URI, converted to a local path and
        /// stripped to its directory, so it names the folder holding this assembly and not the
        /// working directory.
        /// </summary>
        public static string ExeFolder
        {
            get
            {
                if(m_exeFolder == null)
                {
                    var cbs = Assembly.GetExecutingAssembly().CodeBase;
                    var exePath = new Uri(cbs).LocalPath;
                    var folder = Path.GetDirectoryName(exePath);

                    
                    m_exeFolder = folder;
                }

                return m_exeFolder;
            }
        }
        private static string m_exeFolder;

        /// <summary>
        /// Tests whether s contains part, ignoring case, anywhere in the string. When part is one
        /// of the boolean spellings 0/off/false or 1/on/true, its two synonyms also count. Example:
        /// part "true" against s "ON" matches through "on". Blank inputs, or an s shorter than
        /// part, give false before any search.
        /// </summary>
        private static bool IsPartOf(string part, string s)
        {
            if(string.IsNullOrWhiteSpace(s)) return false;
            if(string.IsNullOrWhiteSpace(part)) return false;
            if(s.Length < part.Length) return false;

            var acceptedSpellings = new List<string>() { part };


            // Only the synonym choice uses the lowered, trimmed form; the untrimmed part is still
            // searched as given.
            var partTrim = part.ToLower().Trim();

            switch(partTrim)
            {
                case "0":
                    acceptedSpellings.Add("off");
                    acceptedSpellings.Add("false");
                    break;
                case "off":
                    acceptedSpellings.Add("0");
                    acceptedSpellings.Add("false");
                    break;
                case "false":
                    acceptedSpellings.Add("0");
                    acceptedSpellings.Add("off");
                    break;
                case "1":
                    acceptedSpellings.Add("on");
                    acceptedSpellings.Add("true");
                    break;
                case "on":
                    acceptedSpellings.Add("1");
                    acceptedSpellings.Add("true");
                    break;
                case "true":
                    acceptedSpellings.Add("1");
                    acceptedSpellings.Add("on");
                    break;
                default:
                    break;
            }

            int foundIndex;
            
            foreach(var spelling in acceptedSpellings)
            {
                foundIndex = s.IndexOf(spelling, StringComparison.InvariantCultureIgnoreCase);
                if(foundIndex != -1) return true;
            }

            return false;
        }

        /// <summary>
        /// Blank or missing paths and any exception while reading give an empty dictionary, never
        /// null. The exception text is written to the console.
        /// </summary>
        private static Dictionary<string, string> ReadSettingsDictionary(string settingsFilePath)
        {
            Dictionary<string, string> retVal = null;

            if(string.IsNullOrWhiteSpace(settingsFilePath))
            {
                return new Dictionary<string, string>();
            }

            string exTrace = null;


            if(!File.Exists(settingsFilePath))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                var contents = File.ReadAllText(settingsFilePath, Encoding.UTF8);

                var lines = GetLines(contents);

                // Lines without '=', with a blank key or with a blank value are dropped here, so
                // empty lines and stray text are ignored.
                var tuplesPre = lines.Select(s => ToAssignTuple(s)).ToList();

                var tuples = tuplesPre.Where(t => IsTupleValid(t)).ToList();

                // Keys are grouped with the default case-sensitive comparer. For a repeated key
                // the first line in the file wins; for example "CanDriver=vci3" followed by
                // "CanDriver=sim" keeps vci3.
                var tuplesByKey = tuples.GroupBy(t => t.Item1).ToDictionary((g => g.Key), (g => g.ToList()));

                var firstValueByKey = tuplesByKey.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.First().Item2);

                retVal = firstValueByKey;
            }
            catch(Exception ex)
            {
                exTrace = ex.ToString();

                Console.WriteLine("ReadSettingsDictionary Exception: {0}", exTrace);

                retVal = new Dictionary<string, string>();
            }


            return retVal;
        }

        private static bool IsTupleValid(Tuple<string, string> tuple)
        {
            if (tuple == null) return false;

            var areEither_Null_Empty_Whitespace = string.IsNullOrWhiteSpace(tuple.Item1) || string.IsNullOrWhiteSpace(tuple.Item2);

            if(areEither_Null_Empty_Whitespace) return false;

            return true;
        }

        /// <summary>
        /// Splits at the first '=', so later '=' signs stay in the value, and both sides are
        /// trimmed. Example: " a = b=c " gives key "a" and value "b=c". With no '=' the whole
        /// trimmed text is the key and the value is empty. With nothing after '=' both parts are
        /// empty, which IsTupleValid rejects.
        /// </summary>
        private static Tuple<string, string> ToAssignTuple(string value)
        {
            string key = string.Empty;
            string val = string.Empty;

            int indexOfEqual = value.IndexOf('=');
            if (indexOfEqual == -1)
            {
                key = value;
                key = key.Trim();
                
                return new Tuple<string, string>(key, val);
            }


            int startOffset = 0;
            int keyEndOffset = indexOfEqual - 1;            
            int valueStartOffset = indexOfEqual + 1;
            int lastCharOffset = value.Length - 1;
            // Number of characters after the '='; for "a=b" that is 1 + (2 - 2) = 1.
            int valueLength = 1 + (lastCharOffset - valueStartOffset);

            key = valueLength > 0 ? value.Substring(0, indexOfEqual) : string.Empty;
            val = valueLength > 0 ? value.Substring(valueStartOffset, valueLength) : string.Empty;

            key = key.Trim();
            val = val.Trim();

            return new Tuple<string, string>(key, val);
        }

        /// <summary>
        /// CRLF is normalised to LF before splitting, so Windows and Unix line endings both work; a
        /// lone CR stays inside the line and is removed later by Trim.
        /// </summary>
        private static List<string> GetLines(string s)
        {
            if(string.IsNullOrWhiteSpace(s)) return new List<string>();

            var sn = s.Replace("\r\n", "\n");


            return sn.Split('\n').ToList();
        }
        #endregion SettingsDictionary

        #region MyRegion

        /// <summary>
        /// Reading the property only primes the VCI 4 path caches; the value is discarded.
        /// </summary>
        private static void TestGettingInfo()
        {
            var folderpath = Vci4FolderPath;
        }

        /// <summary>
        /// An empty string is cached when the library's directory does not exist, so that check is
        /// not repeated, and empty maps to null for callers. When Vci4FilePath is null nothing is
        /// cached here, but that property caches its own miss.
        /// </summary>
        private static string Vci4FolderPath
        {
            get
            {
                if(m_vci4FolderPath == null)
                {                    
                    string filePath = Vci4FilePath;
                    if(filePath == null) return null;

                    string folderPath = Path.GetDirectoryName(filePath);

                    if(!Directory.Exists(folderPath))
                    {
                        folderPath = string.Empty;
                    }

                    m_vci4FolderPath = folderPath;
                }

                if(string.IsNullOrWhiteSpace(m_vci4FolderPath)) return null;

                return m_vci4FolderPath;
            }
        }
        private static string m_vci4FolderPath;

        /// <summary>
        /// Same caching scheme as Vci4FolderPath, based on the VCI 3 library path.
        /// </summary>
        private static string Vci3FolderPath
        {
            get
            {
                if(m_vci3FolderPath == null)
                {
                    string filePath = Vci3FilePath;
                    if (filePath == null) return null;

                    string folderPath = Path.GetDirectoryName(filePath);

                    if (!Directory.Exists(folderPath))
                    {
                        folderPath = string.Empty;
                    }

                    m_vci3FolderPath = folderPath;
                }

                if (string.IsNullOrWhiteSpace(m_vci3FolderPath)) return null;

                return m_vci3FolderPath;
            }
        }
        private static string m_vci3FolderPath;

        /// <summary>
        /// Tries the fixed VCI 4 SDK subpath under each Program Files folder and takes the first
        /// file that exists. A miss is cached as an empty string, so the disk search runs only once
        /// per process.
        /// </summary>
        private static string Vci4FilePath
        {
            get
            {
                if(m_vci4FilePath == null)
                {
                    var possibleProgramFolders = ProgramFolders;

                    var possibleFilePaths = possibleProgramFolders.Select<string, string>(f => string.Format(@"{0}\HMS\IXXAT VCI 4.0\sdk\vci\dotnet\NET40\Ixxat.vci4.dll", f)).ToList();

                    var extantFiles = possibleFilePaths.Where(f => File.Exists(f)).ToList();

                    var filePath = extantFiles.FirstOrDefault();

                    if(filePath == null)
                    {
                        filePath = string.Empty;
                    }

                    m_vci4FilePath = filePath;
                }

                if(string.IsNullOrWhiteSpace(m_vci4FilePath)) return null;

                return m_vci4FilePath;
            }
        }
        private static string m_vci4FilePath;

        /// <summary>
        /// Same search as Vci4FilePath, for the VCI 3.5 .NET library under the IXXAT folder.
        /// </summary>
        private static string Vci3FilePath
        {
            get
            {
                if(m_vci3FilePath == null)
                {
                    var possibleProgramFolders = ProgramFolders;

                    var possibleFilePaths = possibleProgramFolders.Select<string, string>(folder => string.Format(@"{0}\IXXAT\VCI 3.5\dotnet\vcinet2.dll", folder)).ToList();

                    var extantFiles = possibleFilePaths.Where(f => File.Exists(f)).ToList();

                    var filePath = extantFiles.FirstOrDefault();

                    if (filePath == null)
                    {
                        filePath = string.Empty;
                    }

                    m_vci3FilePath = filePath;
                }

                if (string.IsNullOrWhiteSpace(m_vci3FilePath)) return null;

                return m_vci3FilePath;
            }
        }
        private static string m_vci3FilePath;

        /// <summary>
        /// Takes every environment variable whose name starts with ProgramFiles or ProgramW6432,
        /// ignoring case (ProgramFiles(x86) included). Values are then de-duplicated keeping the
        /// first copy, so a 64-bit folder listed under two names is searched once. The order
        /// follows the environment table's enumeration, which decides which install wins when
        /// several exist.
        /// </summary>
        private static List<string> ProgramFolders
        {
            get
            {
                if(m_programFolders == null)
                {
                    string envPatternToFind1 = "ProgramFiles";
                    string envPatternToFind2 = "ProgramW6432";

                    var envs = Environment.GetEnvironmentVariables();

                    var dict = ToDict(envs);

                    // Only a diagnostic listing; programFilesListing and pFilesDict do not feed the folder list,
                    // which comes from goodEnvs below.
                    var pFilesDict = dict.Where(kvp => kvp.Value.IndexOf("\\Program Fi", StringComparison.InvariantCultureIgnoreCase) != -1 &&
                                                       kvp.Key.IndexOf("Prog", StringComparison.InvariantCultureIgnoreCase) == 0).
                                          ToDictionary(kvp => kvp.Key, kvp => kvp.Value);


                    var programFilesListing = string.Join("\r\n", pFilesDict.Select(kvp => string.Format("<[<{0}>]>=<[<{1}>]>", kvp.Key.PadRight(40), kvp.Value)));


                    var goodEnvs = dict.Where(kvp => kvp.Key.IndexOf(envPatternToFind1, StringComparison.InvariantCultureIgnoreCase) == 0 || 
                                                     kvp.Key.IndexOf(envPatternToFind2, StringComparison.InvariantCultureIgnoreCase) == 0).
                                                     ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    var programFolderValues = goodEnvs.Select(kvp => kvp.Value).ToList();

                    var programFolders = programFolderValues.GroupBy(f => f).Select(g => g.First()).ToList();

                    m_programFolders = programFolders;
                }

                return m_programFolders;
            }
        }
        private static List<string> m_programFolders;

        /// <summary>
        /// Copies the non-generic environment table into a typed dictionary; an entry is skipped
        /// only when both key and value fail the string cast.
        /// </summary>
        private static Dictionary<string, string> ToDict(System.Collections.IDictionary dict)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            foreach (var k in dict.Keys)
            {
                var ks = k as string;
                var v = dict[k];
                var vs = v as string;

                if (ks == null && vs == null) continue;

                retVal.Add(ks, vs);
            }

            return retVal;
        }

        #endregion MyRegion
    }
}
