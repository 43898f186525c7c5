/*
 * Stores one string value per IxIcmName and compares two such stores by content. Reading an absent
 * key gives an empty string. Writes turn null into empty and skip values that would not change.
 * Both equality operators and Equals go through EqualsImpl, which checks for null and same
 * reference, then the counts, then each key and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CANopentool
{
    class IxIcmValueDictionary
    {
        private Dictionary<IxIcmName, string> m_d;

        public string this[IxIcmName name]
        {
            get
            {
                string val;
                if (!m_d.TryGetValue(name, out val))
                    return string.Empty;

                return val;
            }

            set
            {
                // Read through the getter so an absent key compares as empty.
                string curr = this[name];
                string val = value == null ? string.Empty : value;

                // An empty or null value on an absent key adds nothing, so the count used by
                // EqualsImpl does not grow.
                if (curr == val)
                    return; // no change

                if (!m_d.ContainsKey(name))
                    m_d.Add(name, val);
                else
                    m_d[name] = val;
            }
        }

        public IxIcmValueDictionary(Dictionary<IxIcmName, string> init = null)
        {
            // ToDictionary builds a new dictionary, so later changes to the caller's dictionary do
            // not reach this one.
            init = init == null ? new Dictionary<IxIcmName, string>() : init.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            m_d = init;
        }

        public static bool operator ==(IxIcmValueDictionary v1, IxIcmValueDictionary v2)
        {
            bool ret = EqualsImpl(v1, v2);
            if (ret == true)
                return true;
            return false;
        }

        public static bool operator !=(IxIcmValueDictionary v1, IxIcmValueDictionary v2)
        {
            return !(v1 == v2);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            IxIcmValueDictionary val = obj as IxIcmValueDictionary;
            if (val == null)
                return false;

            bool ret = EqualsImpl(this, val);
            if (ret == true)
                return true;
            return false;
        }

        private static bool EqualsImpl(IxIcmValueDictionary v1, IxIcmValueDictionary v2)
        {
            // value equality: are all the keys and values the same
            // null checks
            object v1_obj = v1;
            // Cast to object so the == checks below compare references instead of calling the
            // overloaded operator again.
            object v2_obj = v2;
            if (v1_obj == null && v2_obj == null)
                return true;
            else if (v1_obj == null || v2_obj == null)
                return false;
            else if (v1_obj == v2_obj) // reference equality
                return true;
            

            // handle contents

            int v1_count = v1.m_d.Count;
            int v2_count = v2.m_d.Count;
            // With equal counts, finding every v1 key in v2 shows both hold the same keys, so one
            // loop is enough.
            if (v1_count != v2_count)
                return false;

            foreach (var kvp in v1.m_d)
            {
                IxIcmName name = kvp.Key;
                string val = kvp.Value;
                
                string val2;
                if (!v2.m_d.TryGetValue(name, out val2))
                    return false;

                // Ordinal and case-sensitive, so "a" and "A" differ.
                if (!string.Equals(val, val2))
                    return false;
            }

            return true;
        }
    }
}
