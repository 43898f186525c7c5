using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CANopentool
{
    /// <summary>
    /// Looks up the known object dictionary entries (ODE) by index and subindex, and tells the
    /// category (ODEC) and PDO parameter kind of each. Index = value &gt;&gt; 8 and subindex =
    /// value &amp; 0xFF of an ODE value.
    /// </summary>
    internal static class ObjectDictionaryIndentity
    {
        private static Dictionary<uint, ODE> m_entriesByValue = null;

        private static Dictionary<uint, ODE> EntriesByValue
        {
            get
            {
                if (m_entriesByValue == null)
                {
                    var entries = new Dictionary<uint, ODE>();
                    foreach (ODE ode in Enum.GetValues(typeof(ODE)))
                    {
                        entries[(uint)ode] = ode;
                    }
                    m_entriesByValue = entries;
                }
                return m_entriesByValue;
            }
        }

        public static ODE? GetOdEntry(uint index, uint subIndex)
        {
            ODE ode;
            if (index > 0xFFFF || subIndex > 0xFF || !EntriesByValue.TryGetValue(index << 8 | subIndex, out ode))
            {
                return null;
            }
            return ode;
        }

        public static void GetIndexInfo(ODE odEntry, out uint index, out uint subIndex)
        {
            index = (uint)odEntry >> 8;
            subIndex = (uint)odEntry & 0xFF;
        }

        public static string Name(ODE? odEntry)
        {
            return odEntry.HasValue ? odEntry.Value.ToString() : null;
        }

        public static ODEC GetCategory(uint index, uint subIndex)
        {
            return Category(GetOdEntry(index, subIndex));
        }

        /// <summary>
        /// The pre-defined error fields (0x1003 sub 1 and up) hold an emergency code with its
        /// additional info, 0x1008 to 0x100A are strings, and the PDO communication (0x1400,
        /// 0x1800) and mapping (0x1600, 0x1A00) objects get their parameter kind. Everything else,
        /// including the count at subindex 0, is None.
        /// </summary>
        public static ODEC Category(ODE? odEntry)
        {
            if (!odEntry.HasValue)
            {
                return ODEC.None;
            }
            uint index;
            uint subIndex;
            GetIndexInfo(odEntry.Value, out index, out subIndex);

            if (index == 0x1003 && subIndex != 0)
            {
                return ODEC.ErrorRegister;
            }
            if (index >= 0x1008 && index <= 0x100A)
            {
                return ODEC.StringEntry;
            }
            if ((index >= 0x1400 && index <= 0x15FF) || (index >= 0x1800 && index <= 0x19FF))
            {
                switch (subIndex)
                {
                    case 1: return ODEC.ComPar_CobId;
                    case 2: return ODEC.ComPar_TransmissionType;
                    case 3: return ODEC.ComPar_InhibitTime;
                    case 5: return ODEC.ComPar_EventTimer;
                }
                return ODEC.None;
            }
            if ((index >= 0x1600 && index <= 0x17FF) || (index >= 0x1A00 && index <= 0x1BFF))
            {
                return subIndex == 0 ? ODEC.MapPar_Count : ODEC.MapPar_Part;
            }
            return ODEC.None;
        }

        /// <summary>
        /// True for the PDO communication and mapping parameter objects, 0x1400 to 0x1BFF.
        /// </summary>
        public static bool IsPdoEntry(ODE? odEntry)
        {
            if (!odEntry.HasValue)
            {
                return false;
            }
            uint index = (uint)odEntry.Value >> 8;
            return index >= 0x1400 && index <= 0x1BFF;
        }

        public static bool IsPdoRelated(ODE odEntry)
        {
            return IsPdoEntry(odEntry);
        }

        public static PdoParameterCategory PdoCategory(ODE? odEntry)
        {
            switch (Category(odEntry))
            {
                case ODEC.ComPar_CobId: return PdoParameterCategory.CobId;
                case ODEC.ComPar_TransmissionType: return PdoParameterCategory.TransmissionType;
                case ODEC.ComPar_InhibitTime: return PdoParameterCategory.InhibitTime;
                case ODEC.ComPar_EventTimer: return PdoParameterCategory.EventTimer;
                case ODEC.MapPar_Count: return PdoParameterCategory.MapCount;
                case ODEC.MapPar_Part: return PdoParameterCategory.MapPar;
            }
            return PdoParameterCategory.None;
        }

        public static PdoParameterCategory GetPdoCategory(ODE odEntry)
        {
            return PdoCategory(odEntry);
        }

        /// <summary>
        /// One tuple per entry, in value order: entry, category, name, index, subindex.
        /// </summary>
        public static List<Tuple<ODE, ODEC, string, UInt32, UInt32>> GetAllItemTuples()
        {
            var tuples = new List<Tuple<ODE, ODEC, string, UInt32, UInt32>>();
            foreach (ODE ode in EntriesByValue.Values.OrderBy(o => (uint)o))
            {
                uint index;
                uint subIndex;
                GetIndexInfo(ode, out index, out subIndex);
                tuples.Add(new Tuple<ODE, ODEC, string, UInt32, UInt32>(ode, Category(ode), Name(ode), index, subIndex));
            }
            return tuples;
        }

        /// <summary>
        /// Checks that the "_V_0xIIII_SS" suffix of every entry's name gives its value, and prints
        /// each entry that is out of step.
        /// </summary>
        public static void TestIt()
        {
            int faults = 0;
            foreach (ODE ode in Enum.GetValues(typeof(ODE)))
            {
                string name = ode.ToString();
                int at = name.LastIndexOf("_V_0x", StringComparison.Ordinal);
                string[] parts = at == -1 ? new string[0] : name.Substring(at + 5).Split('_');
                uint index;
                uint subIndex;
                bool parsed = parts.Length == 2
                    && uint.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out index)
                    && uint.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out subIndex)
                    && GetOdEntry(index, subIndex) == ode;
                if (!parsed)
                {
                    faults++;
                    Console.WriteLine("ObjectDictionaryIndentity.TestIt() ERROR {0} = 0x{1}", name, ((uint)ode).ToString("X6"));
                }
            }
            Console.WriteLine("ObjectDictionaryIndentity.TestIt() {0} entries, {1} out of step", EntriesByValue.Count, faults);
        }
    }
}
