/*
 * Keeps a set of named text fields and converts them to and from a fixed-layout byte block and a
 * box-drawn text report. The layout comes from a table embedded as text in the nested IxIcmItem.
 * ToTableFromData splits that text into rows, and Convert2IxIcmItems makes each row an item with
 * an address, a byte count, an Abv Name and an IxIcmName. These items are cached in static fields
 * on first use and drive TransferValues, AsReportDump and CreateFromReportString alike.
 * IxIcmValues wraps an IxIcmValueDictionary and forwards to the static helpers, while
 * Bin2StrParser separately splits any byte array into printable and non-printable runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace CANopentool
{
    //
    // ==============================================
    // ==============================================
    // ==============================================
    internal class IxIcmValues
    {
        /// <summary>
        /// Chooses which private routine TestIt runs. Values 1 to 6 each select one TestIt method,
        /// and any other value makes TestIt do nothing; with 6, TestIt06 runs.
        /// </summary>
        private static int SelectedTest = 6;

        // use as source or destination
        private IxIcmValueDictionary m_d = new IxIcmValueDictionary(null);

        // ----------------------------------
        public string DataStructureRevision { get { return m_d[IxIcmName.DataStructureRevision]; } set { m_d[IxIcmName.DataStructureRevision] = value; } }
        // The article number for non-programmed baseboard PCB.
        public string ArticleNumberPCB { get { return m_d[IxIcmName.ArticleNumberPCB]; } set { m_d[IxIcmName.ArticleNumberPCB] = value; } }
        // The PCB serial number.
        public string SerialNumberPCB { get { return m_d[IxIcmName.SerialNumberPCB]; } set { m_d[IxIcmName.SerialNumberPCB] = value; } }
        // Current revision of baseboard PCB assembly.
        public string RevisionPCB { get { return m_d[IxIcmName.RevisionPCB]; } set { m_d[IxIcmName.RevisionPCB] = value; } }
        // The unit serial number.
        public string SerialNumberOfUnit { get { return m_d[IxIcmName.SerialNumberOfUnit]; } set { m_d[IxIcmName.SerialNumberOfUnit] = value; } }
        // YYYY-MM-DD when the unit was assembled.
        public string ManufacturingDate { get { return m_d[IxIcmName.ManufacturingDate]; } set { m_d[IxIcmName.ManufacturingDate] = value; } }
        /// <summary>
        /// Every field property reads and writes m_d under its IxIcmName, so values are held as
        /// free text with no length check in these properties. Limits apply only on conversion to
        /// bytes: a field keeps at most Count - 1 characters, for example 8 - 1 = 7 for
        /// ProductRevision, and longer text is cut when TransferValues is read.
        /// </summary>
        public string ProductRevision { get { return m_d[IxIcmName.ProductRevision]; } set { m_d[IxIcmName.ProductRevision] = value; } }
        public string ProductArticleNumber { get { return m_d[IxIcmName.ProductArticleNumber]; } set { m_d[IxIcmName.ProductArticleNumber] = value; } }
        // six octets separated by ‘-‘
        public string WifiMacAddress { get { return m_d[IxIcmName.WifiMacAddress]; } set { m_d[IxIcmName.WifiMacAddress] = value; } }
        /// <summary>
        /// The count fields are text too, each in a 4-byte slot, so three characters survive a
        /// round trip: "123" comes back as "123", while "1234" comes back as "123" because the
        /// fourth byte is forced to zero.
        /// </summary>
        public string CountAnalogInputs { get { return m_d[IxIcmName.CountAnalogInputs]; } set { m_d[IxIcmName.CountAnalogInputs] = value; } }
        public string CountDigitalInputs { get { return m_d[IxIcmName.CountDigitalInputs]; } set { m_d[IxIcmName.CountDigitalInputs] = value; } }
        public string CountFrequencyInputs { get { return m_d[IxIcmName.CountFrequencyInputs]; } set { m_d[IxIcmName.CountFrequencyInputs] = value; } }
        public string CountAnalogOutputs { get { return m_d[IxIcmName.CountAnalogOutputs]; } set { m_d[IxIcmName.CountAnalogOutputs] = value; } }
        // Size of flash memory available for logging or data storage, in Mb.
        public string SizeOfFlashMemory { get { return m_d[IxIcmName.SizeOfFlashMemory]; } set { m_d[IxIcmName.SizeOfFlashMemory] = value; } }
        // The number of physical CAN interfaces.
        public string CountCanInterfaces { get { return m_d[IxIcmName.CountCanInterfaces]; } set { m_d[IxIcmName.CountCanInterfaces] = value; } }
        // The Addr space/range 0x0080-0x00F9 is not uesd at the moment
        public string ReservedForAdditionalFields { get { return m_d[IxIcmName.ReservedForAdditionalFields]; } set { m_d[IxIcmName.ReservedForAdditionalFields] = value; } }

        // ---------
        public string AsReportDump
        {
            // Builds a fresh string on every read from the current contents of m_d. It has one
            // framed row per spec item, except ReservedForAdditionalFields, and
            // CreateFromReportString can read this text back.
            get
            {
                string ss = IxIcmValues.IxIcmItem.CreateReportDump(m_d);
                return ss;
            }
        }

        /// <summary>
        /// Frames any text, one box row per line, with the same box characters as the report; blank
        /// lines are kept because the helper is called with trimEmpty false.
        /// </summary>
        public static string GetFramedText(string text)
        {
            string sss = IxIcmValues.IxIcmItem.GetFramedText(text);
            return sss;
        }

        // ------------------

        // IsValid: required items set to non-empty value.
        public bool IsValid
        {
            // Recomputed on every read; GetIsValid decides which fields are required.
            get
            {
                return GetIsValid();
            }
        }

        // ----------------------
        public static bool operator ==(IxIcmValues v1, IxIcmValues v2)
        {
            // Value equality via EqualsImpl, so two different instances count as equal when their
            // dictionaries compare equal under IxIcmValueDictionary's ==.
            bool b1 = EqualsImpl(v1, v2);
            if (b1) return true;
            return false;
        }
        // ----------------------
        public static bool operator !=(IxIcmValues v1, IxIcmValues v2)
        {
            return !(v1 == v2);
        }

        // ------------------
        public override bool Equals(object obj)
        {
            // Null and objects of other types give false. The == used in the next checks is the
            // overloaded operator, so both of them also end up in EqualsImpl.
            if (obj == null) return false;
            IxIcmValues v2 = obj as IxIcmValues;
            if (v2 == null) return false;
            if (v2 == this) return true;
            bool b1 = EqualsImpl(this, v2);
            if (b1) return true;
            return false;
        }
        // ----------------------
        static private bool EqualsImpl(IxIcmValues v1, IxIcmValues v2)
        {
            // Casting to object makes the following == compare references; using the overloaded
            // operator here would call back into EqualsImpl without end.
            object xo1 = v1 as object;
            object xo2 = v2 as object;
            if (xo1 == null && xo2 == null) return true;
            if (xo1 == null || xo2 == null) return false;
            if (xo1 == xo2) return true;
            // Two distinct non-null instances are equal exactly when IxIcmValueDictionary's ==
            // says their m_d values are.
            bool b1 = (v1.m_d == v2.m_d);
            if (b1) return true;
            return false;
        }

        // ------------------
        public override int GetHashCode()
        {
            // Returns the default object hash, not one derived from the contents of m_d.
            int n = base.GetHashCode();
            return n;
        }

        // -----------------------
        public static int GetMaxCharCount(IxIcmName name)
        {
            // The number of bytes reserved for the field minus one for the terminating zero, or 0
            // for a name with no spec item. For example, ArticleNumberPCB has 16 bytes, giving 15.
            int n = IxIcmValues.IxIcmItem.GetMaxCharCount(name);
            return n;
        }

        // ---------
        public byte[] TransferValues
        {
            // Each read encodes m_d into a new array of TransferSize bytes: 250 with the reserved
            // field included, or 128 without it.
            get
            {
                byte[] xbs;
                IxIcmValues.IxIcmItem.GetTxValues(out xbs, m_d); return xbs;
            }

            // Assignment decodes the array into m_d field by field. A null or short array is
            // treated as if padded with zero bytes, so fields past its end read as empty strings.
            set
            {
                byte[] xbs = value;
                IxIcmValues.IxIcmItem.SetRxValues(m_d, xbs);
            }
        }

        // ----------
        public static List<string> GetStringsFromBinary(byte[] src)
        {
            // Returns only the runs the parser flags as printable, which for text means runs ended
            // by a zero byte.
            List<string> xss = IxIcmValues.IxIcmItem.GetStringsFromBinary(src);
            return xss;
        }

        // ----------
        public static byte[] ToBytes(string str, int charEncodingSelections = (int)0)
        {
            // Maps each char to one byte, and null or empty input gives an empty array. The
            // selector argument is reset to 0 inside, so every value yields the same mapping.
            byte[] xbs = IxIcmValues.IxIcmItem.ToBytes(str, charEncodingSelections);
            return xbs;
        }

        // ----------
        public static string ToStr(byte[] bytes, int charEncodingSelections = (int)0)
        {
            // Maps each byte to a char. Unlike field decoding, zero bytes stay in the result as
            // NUL chars rather than ending it.
            string xs = IxIcmValues.IxIcmItem.ToStr(bytes, charEncodingSelections);
            return xs;
        }

        // ---------
        public static bool IncludeReservedInTransfer
        {
            // Static and shared by every instance. Setting it through this property also clears
            // the cached TransferSize, so the next transfer uses the new length.
            get
            {
                return IxIcmValues.IxIcmItem.IncludeReservedInTransfer;
            }

            set
            {
                IxIcmValues.IxIcmItem.IncludeReservedInTransfer = value;
            }
        }

        // ---------
        public IxIcmValueDictionary Values { get { return m_d; } set { SetValues(value); } }

        // ----------
        public static IxIcmValues CreateFromReportString(string abvNameReportString)
        {
            // Parses framed report lines into Abv Name/value pairs, maps those names to IxIcmName
            // while dropping unknown ones, and wraps the result in a new dictionary. Fields absent
            // from the text are absent from the dictionary, and a repeated name keeps its first
            // value.
            var dsss = IxIcmValues.IxIcmItem.ParseReportStringToDictionary(abvNameReportString);
            var dss = IxIcmValues.IxIcmItem.ConvertFromAbvName(dsss);
            IxIcmValueDictionary dt = new IxIcmValueDictionary(dss);
            // Goes through SetValues, which keeps the given dictionary instance itself rather than
            // a copy.
            var x = new IxIcmValues() { Values = dt };
            return x;
        }

        // -------
        private bool GetIsValid()
        {
            // Only DataStructureRevision, ArticleNumberPCB, SerialNumberOfUnit and
            // CountCanInterfaces can make the result false, each when it is null, empty or
            // whitespace. The other fields are read, but their checks do not affect the result.
            String s1 = DataStructureRevision; bool b1; b1 = string.IsNullOrWhiteSpace(s1); if (b1) return false;
            String s2 = ArticleNumberPCB; bool b2; b2 = string.IsNullOrWhiteSpace(s2); if (b2) return false;
            String s3 = SerialNumberPCB; bool b3; b3 = string.IsNullOrWhiteSpace(s3);
            String s4 = RevisionPCB; bool b4; b4 = string.IsNullOrWhiteSpace(s4);
            String s5 = SerialNumberOfUnit; bool b5; b5 = string.IsNullOrWhiteSpace(s5); if (b5) return false;
            String s6 = ManufacturingDate; bool b6; b6 = string.IsNullOrWhiteSpace(s6);
            String s7 = ProductRevision; bool b7; b7 = string.IsNullOrWhiteSpace(s7);
            String s8 = ProductArticleNumber; bool b8; b8 = string.IsNullOrWhiteSpace(s8);
            String s9 = WifiMacAddress; bool b9; b9 = string.IsNullOrWhiteSpace(s9);
            String s10 = CountAnalogInputs; bool b10; b10 = string.IsNullOrWhiteSpace(s10);
            String s11 = CountDigitalInputs; bool b11; b11 = string.IsNullOrWhiteSpace(s11);
            String s12 = CountFrequencyInputs; bool b12; b12 = string.IsNullOrWhiteSpace(s12);
            String s13 = CountAnalogOutputs; bool b13; b13 = string.IsNullOrWhiteSpace(s13);
            String s14 = SizeOfFlashMemory; bool b14; b14 = string.IsNullOrWhiteSpace(s14);
            String s15 = CountCanInterfaces; bool b15; b15 = string.IsNullOrWhiteSpace(s15); if (b15) return false;
            String s16 = ReservedForAdditionalFields; bool b16; b16 = string.IsNullOrWhiteSpace(s16);
            return true;
        }

        // -----
        private void SetValues(IxIcmValueDictionary values)
        {
            // A null argument is replaced by an empty dictionary, so m_d is never null and the
            // field properties can always index it. A non-null argument is stored by reference, so
            // later changes made through the caller's dictionary are seen here.
            if (values == null)
                values = new IxIcmValueDictionary(null);
            m_d = values;
        }

        // ----------
        public static void TestIt()
        {
            // Entry point for manual checks; results go to the console or to locals only, and
            // nothing is returned.
            switch (SelectedTest)
            {
                case (1): { TestIt0l(); break; }
                case (2): { TestIt02(); break; }
                case (3): { TestIt03(); break; }
                case (4): { TestIt04(); break; }
                case (5): { TestIt05(); break; }
                case (6): { TestIt06(); break; }
                default:
                    {
                        return;
                    }
            }
        }

        private static void TestIt06()
        {
            // Fills every field except the reserved one, renders a report, then parses a fixed
            // reference report back into an instance, exercising both directions of the report
            // format.
            var v1 =
                new IxIcmValues()
                {
                    DataStructureRevision = "1",
                    ArticleNumberPCB = "C000141-23",
                    SerialNumberPCB = "7654321",
                    RevisionPCB = "A1",
                    SerialNumberOfUnit = "1234567",
                    ManufacturingDate = "2017-10-05",
                    ProductRevision = "1.0",
                    ProductArticleNumber = "C000141-40",
                    WifiMacAddress = "11-11-11-11-11-11",
                    CountAnalogInputs = "8",
                    CountDigitalInputs = "4",
                    CountFrequencyInputs = "0",
                    CountAnalogOutputs = "2",
                    SizeOfFlashMemory = "4",
                    CountCanInterfaces = "1"
                };
            var vv1 = v1;
            // This dump is overwritten by the literal that follows, so the parse below works on
            // fixed text. Its first column is 15 wide, the 14 characters of ANALOG_OUTPUTS plus
            // one, as PadReport produces.
            var ps1 = vv1.AsReportDump;

            // Reference report text
            ps1 = "\r\n" + "\r\n";
            ps1 += " ╔═════════════════╦════════════════════╗ " + "\r\n";
            ps1 += " ║ DATA            ║ 1                  ║ " + "\r\n";
            ps1 += " ║ PCB_ART         ║ C000141-23         ║ " + "\r\n";
            ps1 += " ║ PCB_SERIAL      ║ 7654321            ║ " + "\r\n";
            ps1 += " ║ PCB_REV         ║ A1                 ║ " + "\r\n";
            ps1 += " ║ UNIT_SERIAL     ║ 1234567            ║ " + "\r\n";
            ps1 += " ║ DATE            ║ 2017-10-05         ║ " + "\r\n";
            ps1 += " ║ PROD_REV        ║ 1.0                ║ " + "\r\n";
            ps1 += " ║ PROD_ART        ║ C000141-40         ║ " + "\r\n";
            ps1 += " ║ WIFI_MAC        ║ 11-11-11-11-11-11  ║ " + "\r\n";
            ps1 += " ║ ANALOG_IN       ║ 8                  ║ " + "\r\n";
            ps1 += " ║ DIGITAL_IN      ║ 4                  ║ " + "\r\n";
            ps1 += " ║ FREQ_IN         ║ 0                  ║ " + "\r\n";
            ps1 += " ║ ANALOG_OUTPUTS  ║ 2                  ║ " + "\r\n";
            ps1 += " ║ FLASH           ║ 4                  ║ " + "\r\n";
            ps1 += " ║ CAN             ║ 1                  ║ " + "\r\n";
            ps1 += " ╚═════════════════╩════════════════════╝ " + "\r\n";
            ps1 += "\r\n";

            // Shows the intermediate Abv Name to value map: border lines contain no ║ and are
            // skipped, which leaves one pair per data row.
            var aa = IxIcmValues.IxIcmItem.ParseReportStringToDictionary(ps1);

            // Runs the full path from report text to instance, then renders it again so the two
            // texts can be compared by eye.
            var v1b = CreateFromReportString(ps1);
            var b1b = v1b.AsReportDump;
        }

        private static void TestIt05()
        {
            // Builds two framed error messages and joins them with blank lines; the second message
            // holds a CRLF, so its frame gets two rows.
            string s1 = string.Format("ERROR No connection with IX-unit");
            string s2 = string.Format("ERROR ICM-value transfer from\r\nIX-unit failed.");
            var z1 = GetFramedText(s1);
            var z2 = GetFramedText(s2);
            StringBuilder sb2 = new StringBuilder();
            sb2.Append("\r\n");
            sb2.Append("\r\n");
            sb2.Append(z1);
            sb2.Append("\r\n");
            sb2.Append("\r\n");
            sb2.Append(z2);
            sb2.Append("\r\n");
            sb2.Append("\r\n");
            string sa = sb2.ToString();
        }

        // ----------
        private static void TestIt04()
        {
            // Builds value sets at boundary lengths from ToStrLenCoded and renders one of them as
            // a report.
            string s1, s2, s3, s4, s5, s6, s7, s8, s9, s10, s11;

            // Extremes based on spec = total minimum char count and total maximum char count
            bool extreme1 = true;
            // ToStrLenCoded(3, true) gives "123" and ToStrLenCoded(3, false) gives "ABC". The
            // lengths 3, 7, 11, 15, 19 and 121 are the spec byte counts minus one, the longest
            // texts that survive the terminating zero.
            s1 = ToStrLenCoded(3, extreme1);
            bool extreme2 = false;
            s2 = ToStrLenCoded(3, extreme2);
            bool extreme3 = true;
            s3 = ToStrLenCoded(7, extreme3);
            bool extreme4 = false;
            s4 = ToStrLenCoded(7, extreme4);
            bool extreme5 = true;
            s5 = ToStrLenCoded(11, extreme5);
            bool extreme6 = false;
            s6 = ToStrLenCoded(11, extreme6);
            bool extreme7 = true;
            s7 = ToStrLenCoded(15, extreme7);
            bool extreme8 = false;
            s8 = ToStrLenCoded(15, extreme8);
            bool extreme9 = true;
            s9 = ToStrLenCoded(19, extreme9);
            bool extreme10 = false;
            s10 = ToStrLenCoded(19, extreme10);
            bool extreme11 = true;
            s11 = ToStrLenCoded(121, extreme11);

            var v1 = new IxIcmValues() {
                DataStructureRevision = s1,
                ArticleNumberPCB = s7,
                SerialNumberPCB = s3,
                RevisionPCB = s4,
                SerialNumberOfUnit = s5,
                ManufacturingDate = s6,
                ProductRevision = s3,
                ProductArticleNumber = s7,
                WifiMacAddress = s9,
                CountAnalogInputs = s1,
                CountDigitalInputs = s2,
                CountFrequencyInputs = s1,
                CountAnalogOutputs = s2,
                SizeOfFlashMemory = s1,
                CountCanInterfaces = s2,
                ReservedForAdditionalFields = s11
            };


           var v2 = new IxIcmValues() {
                DataStructureRevision = "123",
                ArticleNumberPCB = "123456789012345",
                SerialNumberPCB = "1234567",
                RevisionPCB = "1234567",
                SerialNumberOfUnit = "12345678901",
                ManufacturingDate = "12345678901",
                ProductRevision = "1234567",
                ProductArticleNumber = "123456789012345",
                WifiMacAddress = "1234567890123456789",
                CountAnalogInputs = "123",
                CountDigitalInputs = "123",
                CountFrequencyInputs = "123",
                CountAnalogOutputs = "123",
                SizeOfFlashMemory = "123",
                CountCanInterfaces = "123"
           };

            // --
            var v3 = new IxIcmValues()
            {
                DataStructureRevision = "1",
                ArticleNumberPCB = "C000141-23",
                SerialNumberPCB = "7654321",
                RevisionPCB = "A1",
                SerialNumberOfUnit = "1234567",
                ManufacturingDate = "2017-10-05",
                ProductRevision = "1.0",
                ProductArticleNumber = "C000141-40",
                WifiMacAddress = "11-11-11-11-11-11",
                CountAnalogInputs = "8",
                CountDigitalInputs = "4",
                CountFrequencyInputs = "0",
                CountAnalogOutputs = "2",
                SizeOfFlashMemory = "4",
                CountCanInterfaces = "1"
            };

            // --
            var v4 = new IxIcmValues()
            {
                DataStructureRevision = "1",
                ArticleNumberPCB = "C000141-26",
                SerialNumberPCB = "7755331",
                RevisionPCB = "A1",
                SerialNumberOfUnit = "1234567",
                ManufacturingDate = "2017-10-05",
                ProductRevision = "1.0",
                ProductArticleNumber = "C000141-50",
                WifiMacAddress = "",
                CountAnalogInputs = "8",
                CountDigitalInputs = "4",
                CountFrequencyInputs = "2",
                CountAnalogOutputs = "8",
                SizeOfFlashMemory = "0",
                CountCanInterfaces = "1"
            };

            // --
            var vv1 = v1;
            // Only the last of these assignments counts, so the report below is built from v3.
            vv1 = v2;
            vv1 = v4;
            vv1 = v3;
            var vp1 = vv1.AsReportDump;
        }


        // ------
        private static void TestIt03()
        {
            // Round-trips a value set through the byte block and compares the decoded copy with
            // the source, using the overloaded ==.
            string s1, s2, s3, s4, s5, s6, s7, s8, s9, s10, s11, s12, s13, s14, s15, s16;

            // Extremes based on spec = total minimum char count and total maximum char count
            bool extreme1 = true;
            // Here the lengths equal the full byte counts (4, 8, 12, 16, 20 and so on), one more
            // than a field can keep. For instance, "1234" in the 4-byte DATA field is written as
            // '1','2','3',0 and decodes as "123".
            s1 = ToStrLenCoded(4, extreme1);
            bool extreme2 = false;
            s2 = ToStrLenCoded(4, extreme2);
            bool extreme3 = true;
            s3 = ToStrLenCoded(3, extreme3);
            bool extreme4 = false;
            s4 = ToStrLenCoded(3, extreme4);
            bool extreme5 = true;
            s5 = ToStrLenCoded(8, extreme5);
            bool extreme6 = false;
            s6 = ToStrLenCoded(8, extreme6);
            bool extreme7 = true;
            s7 = ToStrLenCoded(7, extreme7);
            bool extreme8 = false;
            s8 = ToStrLenCoded(7, extreme8);
            bool extreme9 = true;
            s9 = ToStrLenCoded(12, extreme9);
            bool extreme10 = false;
            s10 = ToStrLenCoded(12, extreme10);
            bool extreme11 = true;
            s11 = ToStrLenCoded(11, extreme11);
            bool extreme12 = false;
            s12 = ToStrLenCoded(11, extreme12);
            bool extreme13 = true;
            s13 = ToStrLenCoded(16, extreme13);
            bool extreme14 = false;
            s14 = ToStrLenCoded(16, extreme14);
            bool extreme15 = true;
            s15 = ToStrLenCoded(15, extreme15);
            bool extreme16 = false;
            s16 = ToStrLenCoded(15, extreme16);
            bool extreme17 = true;
            string s17 = ToStrLenCoded(20, extreme17);
            bool extreme18 = false;
            ToStrLenCoded(20, extreme18);
            bool extreme19 = true;
            string s18 = ToStrLenCoded(19, extreme19);
            bool extreme20 = false;
            ToStrLenCoded(19, extreme20);
            bool extreme21 = true;
            string s19 = ToStrLenCoded(121, extreme21);
            bool extreme22 = true;
            string s20 = ToStrLenCoded(121, extreme22);
            //--
            bool b1 = false;

            var vv1 = new IxIcmValues()
            {
                DataStructureRevision = s1,
                ArticleNumberPCB = s13,
                SerialNumberPCB = s5,
                RevisionPCB = s6,
                SerialNumberOfUnit = s9,
                ManufacturingDate = s10,
                ProductRevision = s5,
                ProductArticleNumber = s13,
                WifiMacAddress = s17,
                CountAnalogInputs = s1,
                CountDigitalInputs = s2,
                CountFrequencyInputs = s1,
                CountAnalogOutputs = s2,
                SizeOfFlashMemory = s1,
                CountCanInterfaces = s2,
                ReservedForAdditionalFields = s20
            };

            // Encodes, then decodes into a new instance. Values longer than their field are
            // shortened on the way, which decides what the comparison prints.
            byte[] xbs = vv1.TransferValues;

            var vv1b = new IxIcmValues() { TransferValues = xbs };

            bool b2 = vv1b == vv1;
            Console.WriteLine("Are RX==TX? {0}", b2);

        }

        // -----
        private static void TestIt02()
        {

            // Same round trip as TestIt03, but with each string one shorter than its field, the
            // most that fits beside the terminating zero, e.g. "123" in the 4-byte DATA field.
            string s1, s2, s3, s4, s5, s6, s7, s8, s9, s10, s11, s12, s13, s14, s15, s16;

            bool extreme1 = true;
            s1 = ToStrLenCoded(4, extreme1);
            bool extreme2 = false;
            s2 = ToStrLenCoded(4, extreme2);
            bool extreme3 = true;
            s3 = ToStrLenCoded(3, extreme3);
            bool extreme4 = false;
            s4 = ToStrLenCoded(3, extreme4);
            bool extreme5 = true;
            s5 = ToStrLenCoded(8, extreme5);
            bool extreme6 = false;
            s6 = ToStrLenCoded(8, extreme6);
            bool extreme7 = true;
            s7 = ToStrLenCoded(7, extreme7);
            bool extreme8 = false;
            s8 = ToStrLenCoded(7, extreme8);
            bool extreme9 = true;
            s9 = ToStrLenCoded(12, extreme9);
            bool extreme10 = false;
            s10 = ToStrLenCoded(12, extreme10);
            bool extreme11 = true;
            s11 = ToStrLenCoded(11, extreme11);
            bool extreme12 = false;
            s12 = ToStrLenCoded(11, extreme12);
            bool extreme13 = true;
            s13 = ToStrLenCoded(16, extreme13);
            bool extreme14 = false;
            s14 = ToStrLenCoded(16, extreme14);
            bool extreme15 = true;
            s15 = ToStrLenCoded(15, extreme15);
            bool extreme16 = false;
            s16 = ToStrLenCoded(15, extreme16);
            bool extreme17 = true;
            string s17 = ToStrLenCoded(20, extreme17);
            bool extreme18 = false;
            ToStrLenCoded(20, extreme18);
            bool extreme19 = true;
            string s18 = ToStrLenCoded(19, extreme19);
            bool extreme20 = false;
            ToStrLenCoded(19, extreme20);
            bool extreme21 = true;
            string s19 = ToStrLenCoded(121, extreme21);
            bool extreme22 = true;
            string s20 = ToStrLenCoded(121, extreme22);
            //--
            bool useFields1 = false;

            // With useFields1 true, the 4-character strings would replace the 3-character ones,
            // turning this into the overlong case of TestIt03.
            if (useFields1)
            { 
                s3 = s1;
                s4 = s2;
            }

            var v1 = new IxIcmValues()
            {
                DataStructureRevision = s3,
                ArticleNumberPCB = s15,
                SerialNumberPCB = s7,
                RevisionPCB = s8,
                SerialNumberOfUnit = s11,
                ManufacturingDate = s12,
                ProductRevision = s7,
                ProductArticleNumber = s15,
                WifiMacAddress = s18,
                CountAnalogInputs = s3,
                CountDigitalInputs = s4,
                CountFrequencyInputs = s3,
                CountAnalogOutputs = s4,
                SizeOfFlashMemory = s3,
                CountCanInterfaces = s4,
                ReservedForAdditionalFields = s19
            };

            byte[] src = v1.TransferValues;
            var arr2 = src;
            var v2 = new IxIcmValues() { TransferValues = arr2 };

            bool b1 = v2 == v1;
            Console.WriteLine("Are RX==TX? {0}", b1);

        }
        private static void TestIt0l()
        {
            // Checks that the spec items, taken in AllVarNames order, tile the address space: each
            // item should start at the previous item's Addr + Count.
            var usedIxIcmWordMap = IxIcmValues.IxIcmItem.IcmVarLookup;
            var used = IxIcmValues.IxIcmItem.AllVarNames;
            var usedList = used.Select((i) => { return usedIxIcmWordMap[i]; }).ToList();

            // As detection on holes / overlaps
            // All addr ranges must be continous ie. next IxIcmValues.IxIcmItem must start where previous ends
            int? lastEnd = null;
            // For DATA at 0 with Count 4 followed by PCB_ART at 4, lastEnd is 0 + 4 = 4, equal to
            // the next Addr, so nothing is printed. If lastEnd were 20 and the next Addr 24, a
            // hole at 0x0014 would be printed with LEN = 1 + 4 = 5.
            foreach (var item1 in usedList)
            {
                int xi1 = item1.Addr;
                if (lastEnd != null)
                {
                    int lastEndv1 = lastEnd.Value;
                    if (lastEndv1 != xi1)
                    {
                        bool hole1 = (lastEndv1 < xi1);
                        int over1 = (xi1 > lastEndv1) ? (xi1 - lastEndv1) : (lastEndv1 - xi1);
                        int adr2 = 1 + over1;
                        if (hole1)
                        {
                            int aD3 = lastEndv1;
                            string s1 = IxIcmValues.IxIcmItem.ToAddrStr(aD3);
                            Console.WriteLine("Hole detected: {0} LEN={1}", s1, adr2);
                        }
                        else
                        {
                            Console.WriteLine("Overlap detected: {0}", adr2);
                        }
                    }
                }
                // Set 
                lastEnd = item1.Addr + item1.Count;
            }
            // The counts in the shown table sum to 250, so the last address is 249, which
            // ToAddrStr renders as 0x00F9, the end of the reserved range.
            int dSum1 = usedList.Sum((i) => { return i.Count; });
            int cLast1 = dSum1 - 1;
            var sAddr1 = IxIcmValues.IxIcmItem.ToAddrStr(cLast1);
        }

        #region TEST-TRASH
        /// <summary>
        /// Builds a predictable string of length len: digits starting at 1 ("1234567890123...") or
        /// letters cycling A to J ("ABCDEFGHIJAB..."), so length and position are easy to read in a
        /// dump.
        /// </summary>
        private static string ToStrLenCoded(int len, bool useNumbers = true)
        {
            char c1 = (useNumbers) ? '0' : 'A';
            int nLatest = (useNumbers) ? 1 : 0;
            StringBuilder sb1 = new StringBuilder();
            for (int i = 0; i < len; i++)
            {
                // nLatest % 10 keeps the offset in 0..9; with useNumbers true, the tenth character
                // is '0' + 0, which is '0'.
                char cx = (char)(c1 + (nLatest % 10));
                nLatest++;
                sb1.Append(cx);
            }
            string sa = sb1.ToString();
            return sa;
        }
        #endregion

        /// <summary>
        /// One row of the layout table, plus the static machinery built from all rows: lazy caches
        /// of items and lookups, the byte encoder and decoder, and the report writer and reader.
        /// Each instance keeps its raw cell text and parses numbers and names on first access.
        /// </summary>
        private class IxIcmItem
        {
            /// <summary>
            /// Report layout used by GetReportLine and PadReport: 5 gives a framed NAME/value table
            /// without a header, 4 the same with a header, 3 four framed columns with a header, and
            /// 2 or other values unframed listings. CreateFromReportString reads back only framed
            /// two-cell rows, as layouts 5 and 4 produce.
            /// </summary>
            private static int SelectedReport = 5;
            
            /// <summary>
            /// When true, the last byte of every field is written as zero even if the text could
            /// fill it, so each field decodes as a terminated string of at most Count - 1
            /// characters.
            /// </summary>
            private static bool MustZeroNulCharTerminatingField = true;

            /// <summary>
            /// Cached result of TransferSize, where null means not yet computed; the
            /// IncludeReservedInTransfer setter resets it.
            /// </summary>
            public static uint? m_transferSize;

            // ----------------------

            // Source SPEC was:
            private static string m_ixIcmSpecData =
@"

  ╔═════╦═════════╦════════╦════════════════╦═════════════════════════════════╦═══════════════════════════════╦═══════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╗
  ║ #   ║ Address ║ Count  ║  Abv Name      ║  Field Name                     ║  Variable Name                ║ Format Description                                                                                                        ║
  ║     ║ offset  ║        ║                ║                                 ║                               ║                                                                                                                           ║
  ╠═════╬═════════╬════════╬════════════════╬═════════════════════════════════╬═══════════════════════════════╬═══════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╣
  ║ 01  ║ 0x0000  ║    4   ║ DATA           ║  Data structure revision        ║  DataStructureRevision        ║ ASCII string (4 characters incl. null termination) The revision of the EEPROM data format.                                ║
  ║ 02  ║ 0x0004  ║   16   ║ PCB_ART        ║  PCB article number             ║  ArticleNumberPCB             ║ ASCII string (16 characters incl. null termination)  The article number for non-programmed baseboard PCB.                 ║
  ║ 03  ║ 0x0014  ║    8   ║ PCB_SERIAL     ║  PCB serial number              ║  SerialNumberPCB              ║ ASCII string (8 characters incl.null termination)  The PCB serial number.                                                 ║
  ║ 04  ║ 0x001C  ║    8   ║ PCB_REV        ║  PCB revision                   ║  RevisionPCB                  ║ ASCII string (8 characters incl. null termination) Current revision of baseboard PCB assembly.                            ║
  ║ 05  ║ 0x0024  ║   12   ║ UNIT_SERIAL    ║  Unit serial number             ║  SerialNumberOfUnit           ║ ASCII string (12 characters incl. null termination)  The unit serial number.                                              ║
  ║ 06  ║ 0x0030  ║   12   ║ DATE           ║  Manufacturing date             ║  ManufacturingDate            ║ ASCII string (12 characters incl. null termination)  YYYY-MM-DD when the unit was assembled.                              ║
  ║ 07  ║ 0x003C  ║    8   ║ PROD_REV       ║  Product revision               ║  ProductRevision              ║ ASCII string (8 characters incl. null termination)                                                                        ║
  ║ 08  ║ 0x0044  ║   16   ║ PROD_ART       ║  Product article number         ║  ProductArticleNumber         ║ ASCII string (16 characters incl. null termination)                                                                       ║
  ║ 09  ║ 0x0054  ║   20   ║ WIFI_MAC       ║  Wifi MAC address               ║  WifiMacAddress               ║ ASCII string, six octets separated by ‘-‘. (20 characters incl. null termination)                                         ║
  ║ 10  ║ 0x0068  ║    4   ║ ANALOG_IN      ║  Number of analog inputs        ║  CountAnalogInputs            ║ ASCII string (4 characters incl. null termination)                                                                        ║
  ║ 11  ║ 0x006C  ║    4   ║ DIGITAL_IN     ║  Number of digital inputs       ║  CountDigitalInputs           ║ ASCII string (4 characters incl. null termination)                                                                        ║
  ║ 12  ║ 0x0070  ║    4   ║ FREQ_IN        ║  Number of frequency inputs     ║  CountFrequencyInputs         ║ ASCII string (4 characters incl. null termination)                                                                        ║
  ║ 13  ║ 0x0074  ║    4   ║ ANALOG_OUTPUTS ║  Number of analog outputs       ║  CountAnalogOutputs           ║ ASCII string (4 characters incl. null termination)                                                                        ║
  ║ 14  ║ 0x0078  ║    4   ║ FLASH          ║  Flash size                     ║  SizeOfFlashMemory            ║ ASCII string (4 characters incl. null termination)  Size of flash memory available for logging or data storage, in Mb.    ║
  ║ 15  ║ 0x007C  ║    4   ║ CAN            ║  Number of CAN interfaces       ║  CountCanInterfaces           ║ ASCII string (4 characters incl. null termination)  The number of physical CAN interfaces.                                ║
  ║ 16  ║ 0x0080  ║  122   ║ SPARE          ║  Reserved for additional fields ║  ReservedForAdditionalFields  ║ The Addr space/range 0x0080-0x00F9 is not uesd at the moment                                                              ║
  ╚═════╩═════════╩════════╩════════════════╩═════════════════════════════════╩═══════════════════════════════╩═══════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╝

";

            // ---------------------------
            public string NumbStr { get; set; }            
            /// <summary>
            /// Raw cell text from the embedded layout table: number, hex address, byte count, Abv
            /// Name, field name, variable name and description. The variable name must equal an
            /// IxIcmName member, or Convert2IxIcmItems drops the row.
            /// </summary>
            public string AddrStr { get; set; }            
            public string CountStr { get; set; }            
            public string AbvName { get; set; }            
            public string FieldName { get; set; }            
            public string VariableNameStr { get; set; }            
            public string FormatDescription { get; set; }

            // Culr, nullable
            public int? m_numberN;
            // Culr, nullable
            public int? m_addrN;
            // Culr, nullable
            public int? m_countN;

            /// <summary>
            /// Descriptor of the IxIcmValues property whose name equals VariableNameStr, matched
            /// case-sensitively when the item is created; null if there is none.
            /// </summary>
            public PropertyDescriptor PropertyDescriptorForWritingValueAccess;

            // Culr, nullable
            public IxIcmName? m_variableNameN;

            // --------------------
            public string AsStr01
            {
                // Debug text such as "[01]<DataStructureRevision>", built from the parsed number
                // and name.
                get
                {
                    string sa = string.Format("[{0}]<{1}>", NumberS, VariableName);
                    return sa;
                }
            }

            override public string ToString() { return AsStr01; }

            /// <summary>
            /// Returns 0 when NumbStr cannot be parsed; Addr and Count below follow the same
            /// pattern.
            /// </summary>
            public int Number { get { int? z1 = this.NumberN; if (z1.HasValue) { return this.NumberN.Value; } return 0; } set { this.NumberN = value; } }
            // e.g. "[17]"
            public string NumberS { get { return ToNumberStr(this.NumberN); } }

            // Culr, nullable
            public int? NumberN
            {
                // Parses NumbStr once and caches the result; a failed parse is not cached and is
                // retried on each read. Once a value is cached, later edits to NumbStr are not
                // seen, so values should be changed through this setter.
                get
                {
                    // Result known?
                    if (m_numberN != null) return new int?(m_numberN.Value);
                    // Try obtain result
                    int? rn = ToInt(NumbStr);
                    // Failed?
                    if (rn == null) return null;
                    // Save result for next time
                    m_numberN = rn;
                    // Return result
                    return new int?(m_numberN.Value);
                }

                // Keeps the cache and the text in step: 5 becomes "05", and null becomes two
                // spaces.
                set
                {
                    m_numberN = value;
                    string cs;
                    if (value != null)
                        cs = value.ToString().PadLeft(2, '0');
                    else
                        cs = string.Empty.PadLeft(2);
                    // Set
                    NumbStr = cs;
                }
            }
            /// <summary>
            /// AddrStr like "0x0054" parses as 84, since ToInt treats any text containing an x as
            /// hex.
            /// </summary>
            public int Addr { get { int? z1 = this.AddrN; if (z1.HasValue) { return this.AddrN.Value; } return 0; } set { this.AddrN = value; } }
            // e.g. "0x0080"            
            public string AddrrS { get { return ToAddrStr(this.AddrN); } }

            // Culr, nullable
            public int? AddrN
            {
                get
                {
                    // Result known?
                    if (m_addrN != null) return new int?(m_addrN.Value);
                    // Try obtain result
                    int? rn = ToInt(AddrStr);
                    // Failed?
                    if (rn == null) return null;
                    // Save result for next time
                    m_addrN = rn;
                    // Return result
                    return new int?(m_addrN.Value);
                }

                // Writes both forms: 84 is stored as 84 and as "0x0054", while null gives the text
                // "000000".
                set
                {
                    m_addrN = value;
                    string cs = ToAddrStr(value);
                    // Set
                    AddrStr = cs;
                }
            }

            /// <summary>
            /// Byte length of the field including its terminating zero, parsed as decimal from
            /// CountStr, e.g. "16" gives 16.
            /// </summary>
            public int Count { get { int? z1 = this.CountN; if (z1.HasValue) { return this.CountN.Value; } return 0; } set { this.CountN = value; } }
            // e.g. "256"
            public string CountS { get { return ToCountStr(this.CountN); } }
            // Culr, nullable
            public int? CountN
            {
                get
                {
                    // Result known?
                    if (m_countN != null) return new int?(m_countN.Value);
                    // Try obtain result
                    int? rn = ToInt(CountStr);
                    // Failed?
                    if (rn == null) return null;
                    // Save result for next time
                    m_countN = rn;
                    // Return result
                    return new int?(m_countN.Value);
                }

                set
                {
                    m_countN = value;
                    string cs = ToCountStr(value);
                    // set
                    CountStr = cs;
                }
            }

            /// <summary>
            /// Undefined marks a row whose variable name text matches no IxIcmName member.
            /// </summary>
            public IxIcmName VariableName { get { IxIcmName? z1 = this.VariableNameN; if (z1.HasValue) { return this.VariableNameN.Value; } else { return IxIcmName.Undefined; } } set { this.VariableNameN = value; } }
            // Culr, nullable
            public IxIcmName? VariableNameN
            {
                // Resolves VariableNameStr through VarNameEnumLookup, an exact case-sensitive
                // match on the member name, and caches only a success.
                get
                {
                    // Result known?
                    if (m_variableNameN != null) return new IxIcmName?(m_variableNameN.Value);
                    string s1 = this.VariableNameStr;
                    // Try obtain result
                    IxIcmName? rn = ToVariableName(s1);
                    // Failed?
                    if (rn == null) return null;
                    // Save result for next time
                    m_variableNameN = rn;
                    // Return result
                    return new IxIcmName?(m_variableNameN.Value);
                }

                // Writes the member name back as text; null sets the text to empty.
                set
                {
                    m_variableNameN = value;
                    string cs;
                    if (value != null)
                        cs = value.ToString();
                    else
                        cs = string.Empty;
                    // Set
                    VariableNameStr = cs;
                }
            }

            // ---------
            public static IList<IxIcmName> AllVarNames
            { 
                // All IxIcmName members except Undefined, in the order Enum.GetValues returns
                // them, built once.
                get
                {
                    if (m_allVarNames == null)
                    {

                        // Enum.GetValues returns an IxIcmName[] here, which implements
                        // IList<IxIcmName>, so the cast succeeds.
                        var a = Enum.GetValues(typeof(IxIcmName)) as IList<IxIcmName>;
                        var m = a
                            .Where((n) => { return n != IxIcmName.Undefined; })
                            .ToList()
                        ;
                        m_allVarNames = m;
                    }
                    return m_allVarNames;
                }
            }
            private static IList<IxIcmName> m_allVarNames;

            // ----------------
            public static Dictionary<string, IxIcmName> VarNameEnumLookup
            {
                // Maps each member name string to its value; ToVariableName uses it to read the
                // variable name column.
                get
                {
                    if (m_varNameEnumLookup == null)
                    {
                        m_varNameEnumLookup = AllVarNames.ToDictionary((val) => { return val.ToString(); }, (val) => { return val; });
                    }
                    return m_varNameEnumLookup;
                }
            }
            private static Dictionary<string, IxIcmName> m_varNameEnumLookup;

            public static Dictionary<string, IxIcmName> AbvNameEnumLookup
            {
                // Maps each spec item's Abv Name to its IxIcmName, for reading reports.
                // ToDictionary throws if two rows share an Abv Name, so those names must stay
                // distinct.
                get
                {
                    if (m_abvNameEnumLookup == null)
                    {
                        m_abvNameEnumLookup = AllIcmItems.ToDictionary((item) => { return item.AbvName; }, (item) => { return item.VariableName; });
                    }
                    return m_abvNameEnumLookup;
                }
            }
            private static Dictionary<string, IxIcmName> m_abvNameEnumLookup;

            // ----------------------

            public static Dictionary<IxIcmName, IxIcmItem> IcmVarLookup
            {
                // Maps each IxIcmName to its spec item. Duplicate variable names are checked
                // first, because ToDictionary on the raw list would throw on them; when found, an
                // error is printed and the first item of each group is kept.
                get
                {
                    if (m_icmVarLookup == null)
                    {
                        var itemList = AllIcmItems;
                        var d1 = itemList
                            .GroupBy((i) => { return i.VariableName; })
                            .ToDictionary((g) => { return g.Key; }, (g) => { return g.ToList(); })
                        ;
                        var d2 = d1
                            .Where((kvp) => { return kvp.Value.Count > 1; })
                            .ToDictionary((kvp) => { return kvp.Key; }, (kvp) => { return kvp.Value; })
                        ;
                        if (d2.Count > 0)
                        {
                            // ERROR
                            Console.WriteLine("IcmVarLookup Data error");                                                        
                            m_icmVarLookup = d1
                                .ToDictionary((kvp) => { return kvp.Key; }, (kvp) => { return kvp.Value.First(); })
                            ;
                        } 
                        else
                        {
                            m_icmVarLookup = itemList
                                .ToDictionary((i) => { return i.VariableName; }, (i) => { return i; })
                            ;
                        }
                    }
                    return m_icmVarLookup;
                }
            }
            private static Dictionary<IxIcmName, IxIcmItem> m_icmVarLookup;
            
            // ----------
            public static List<IxIcmItem> AllIcmItems
            {
                // Built once from the embedded table and sorted by Addr; the encoder and decoder
                // walk this list, and CreateReportDump prints fields in this order.
                get
                {
                    if (m_allIcmItems == null)
                    {
                        // Read from exactly once
                        var sss = IxIcmSpecInfo;
                        var lOut1 = Convert2IxIcmItems(sss);
                        // OrderBy is stable, so rows with equal addresses keep their table order.
                        var lOut2 = lOut1.OrderBy((i) => { return i.Addr; }).ToList();

                        m_allIcmItems = lOut2;
                    }
                    return m_allIcmItems;                    
                }
            }
            private static List<IxIcmItem> m_allIcmItems;

            /// <summary>
            /// Same items, highest address first; TransferSize takes the first element as the field
            /// that ends the block.
            /// </summary>
            public static List<IxIcmItem> AllIcmItemsDescendingAddr
            {
                get
                {
                    if (m_allIcmItemsDescendingAddr == null)
                    {
                        var a = AllIcmItems;
                        var d = a.OrderByDescending((i) => { return i.Addr; }).ToList();
                        m_allIcmItemsDescendingAddr = d;
                    }
                    return m_allIcmItemsDescendingAddr;
                }
            }
            private static List<IxIcmItem> m_allIcmItemsDescendingAddr;

            // We split from single string into rows and columns

            // Begin with converting the string into (x,y)-matrix / 2D-array
            //https://stackoverflow.com/questions/895450/c-sharp-how-to-convert-string-to-two-dimensional-array
            // https://stackoverflow.com/questions/9096342/how-do-i-convert-multiline-string-to-string-array
            // https://stackoverflow.com/questions/1547476/easiest-way-to-split-a-string-on-newlines-in-net


            // next convert to List<List <string>> for more convenience
            public static List<List<string>> IxIcmSpecInfo
            {
                // The embedded table as rows of seven trimmed cells, header excluded, computed
                // once.
                get
                {
                    if (m_ixIcmSpecInfo == null)
                    {
                        // For the shown text this yields 16 rows. The two header lines become
                        // their own block at the ╠ line and FromTxtTable discards them, while the
                        // bottom ╚ line opens only an empty block, which is removed.
                        m_ixIcmSpecInfo = IxIcmValues.ToTableFromData.ToTableFromString(m_ixIcmSpecData);
                    }
                    return m_ixIcmSpecInfo;
                }
            }
            private static List<List<string>> m_ixIcmSpecInfo;

            // ------------
            public static Dictionary<IxIcmName, string> ConvertFromAbvName(Dictionary<string, string> abvNameDict)
            {
                // Convert from Abv-Name to IxIcmName
                var dss1 = abvNameDict
                    .GroupBy((kvp) => { return FromAbvName2IcmName(kvp.Key); })
                    .ToDictionary((g) => { return g.Key; }, (g) => { return g.Select((kvp) => { return kvp.Value; }).ToList(); })
                ;

                // Unknown names all map to Undefined and land in one group, so dropping that key
                // removes every unrecognised report line at once.
                var dss2 = dss1
                    .Where((kvp) => { return kvp.Key != IxIcmName.Undefined; })    
                    .ToDictionary((kvp) => { return kvp.Key; }, (kvp) => { return kvp.Value; })
                ;

                // If two report names resolve to the same IxIcmName, the first value wins.
                var dss3 = dss2
                    .ToDictionary((kvp) => { return kvp.Key; }, (kvp) => { return kvp.Value.First(); })
                ;
                return dss3;
            }

            /// <summary>
            /// Turns table rows into items. Empty rows are skipped and missing cells become empty
            /// strings. A row whose variable name does not resolve is reported on the console and
            /// left out, so the result can be shorter than the input.
            /// </summary>
            public static List<IxIcmItem> Convert2IxIcmItems(List<List<string>> itemsFromData)
            {
                List<IxIcmItem> lOut = new List<IxIcmItem>();
                // For performance, fetch "PropertyDescriptor" once
                 var pdcOfValues = TypeDescriptor.GetProperties(typeof(IxIcmValues));
                foreach (var item0 in itemsFromData)
                {
                    int len = (item0 == null) ? 0 : item0.Count;
                    if (len != 0)
                    {
                        string s1 = (len > 0) ? item0[0] : string.Empty;
                        string s2 = (len > 1) ? item0[1] : string.Empty;
                        string s3 = (len > 2) ? item0[2] : string.Empty;
                        string s4 = (len > 3) ? item0[3] : string.Empty;
                        string s5 = (len > 4) ? item0[4] : string.Empty;
                        string s6 = (len > 5) ? item0[5] : string.Empty;
                        string s7 = (len > 6) ? item0[6] : string.Empty;
                        var item = new IxIcmItem()
                        {
                            NumbStr = s1,
                            AddrStr = s2,
                            CountStr = s3,
                            AbvName = s4,
                            FieldName = s5,
                            VariableNameStr = s6,
                            FormatDescription = s7
                        };
                        // Reading VariableName here parses and caches VariableNameN.
                        var vName = item.VariableName;
                        if (vName == IxIcmName.Undefined)
                        {
                            // ERROR
                            Console.WriteLine("Convert2IxIcmItems() Data error");
                        }
                        else
                        {                            
                            var varS = item.VariableNameStr;
                            var pdc = pdcOfValues;
                            // With ignoreCase false, the property name must match the variable
                            // name column exactly.
                            var pdc2 = pdc.Find(varS, false);
                            if (pdc2 == null) pdc2 = null;
                            item.PropertyDescriptorForWritingValueAccess = pdc2;
                            lOut.Add(item);
                        }
                    }
                }
                return lOut;
            }

            // --------------
            private static IxIcmName FromAbvName2IcmName(string abvName)
            {
                // Null or blank names and names with no spec row all give Undefined, which
                // ConvertFromAbvName then filters out.
                if (string.IsNullOrWhiteSpace(abvName)) return IxIcmName.Undefined;
                IxIcmName n1;
                var d = AbvNameEnumLookup;
                var b1 = d.TryGetValue(abvName, out n1);
                if (b1 == false) return IxIcmName.Undefined;
                return n1;
            }

            // --------
            // Default includes reserved
            public static bool m_includeReservedInTransfer = true;

            public static bool IncludeReservedInTransfer
            {
                get
                {
                    return m_includeReservedInTransfer;
                }

                set
                {
                    // Clearing the cache here is what makes TransferSize follow this flag;
                    // assigning m_includeReservedInTransfer directly leaves the old size cached.
                    m_includeReservedInTransfer = value;
                    m_transferSize = null;
                }
            }

            // ---------
            public static uint TransferSize
            {
                // The block length is the end of the highest-addressed field. With the reserved
                // field, that is 0x0080 + 122 = 250; without it, the highest is CAN at 0x007C with
                // 4 bytes, giving 124 + 4 = 128. The result stays cached until the flag changes.
                get
                {
                    if (m_transferSize != null) return m_transferSize.Value;
                    var l1 = AllIcmItemsDescendingAddr.ToList();
                    if (!IncludeReservedInTransfer)
                    {
                        // Dropping index 0 of this descending copy removes the highest-addressed
                        // item, the reserved field in the shown table; the cached list itself is
                        // untouched because ToList copied it.
                        l1.RemoveAt(0);
                    }
                    var i1 = l1[0];
                    var aMax2 = i1.Addr;
                    var cBest2 = i1.Count;
                    var aEnd3 = aMax2 + (cBest2 - 1);// last addr that are in use
                    var nLast3 = aEnd3 + 1;
                    m_transferSize = (uint)nLast3;
                    return m_transferSize.Value;
                }
            }

            // --------------
            public static int GetMaxCharCount(IxIcmName name)
            {
                // Looked up through IcmVarLookup; 0 when the name has no spec item.
                IxIcmItem item = GetIcmItem(name);
                if (item == null) return 0;
                // one char is kept for the null termination
                int n = item.Count - 1;
                return n;
            }

            /// <summary>
            /// Returns null when the name has no spec item, which callers check for.
            /// </summary>
            public static IxIcmItem GetIcmItem(IxIcmName name)
            {
                var d = IcmVarLookup;
                IxIcmItem item;
                if (d.TryGetValue(name, out item)) return item;
                return null;
            }

            // --------------
            public static Dictionary<string, string> ParseReportStringToDictionary(string parseStr)
            {
                // Keys are the first cells of two-cell rows and values the second cells. Rows with
                // a blank first cell are dropped, and a repeated key keeps its first value.
                var t1 = ParseReportStringToTuples(parseStr);
                var t2 = t1.Where((t) => { return !string.IsNullOrWhiteSpace(t.Item1); }).ToList();
                var d1 = t2
                    .GroupBy((t) => { return t.Item1; })
                    .ToDictionary((g) => { return g.Key; }, (g) => { return g.Select((i) => { return i.Item2; }).ToList(); })
                ;
                var d2 = d1
                    .ToDictionary((kvp) => { return kvp.Key; }, (kvp) => { return kvp.Value.First(); })
                ;
                return d2;
            }

            private static List<Tuple<string, string>> ParseReportStringToTuples(string parseStr)
            {
                // Rows that split into any count other than two cells, such as those of the wider
                // layouts, are discarded.
                var l1 = ParseReportString(parseStr);
                var l2 = l1.Where((i) => { return i.Count == 2; }).ToList();
                var l3 = l2.Select((i) => { return new Tuple<string, string>(i[0], i[1]); }).ToList();
                return l3;
            }

            private static List<List<string>> ParseReportString(string parseStr)
            {
                string t1 = parseStr == null ? string.Empty : parseStr;
                string ta1 = t1.Replace("\r\n", "\n");
                var ssLines1 = ta1.Split(new char[] { '\n' }).ToList();
                // Only lines with the vertical bar ║ are kept; border lines use ═ and corner
                // characters, so they fall out here.
                var ssLines2 = ssLines1.Where((s) => { return s.Contains('║'); }).ToList();
                var ssLines3 = ssLines2.Select((s) => { return TrimReportStringLine(s); }).ToList();
                // Example: " ║ DATA            ║ 1   ║ " is trimmed to "DATA            ║ 1", then
                // split on ║ and trimmed to ["DATA", "1"].
                var cells = ssLines3.Select((s) => { string[] ss = s.Split(new char[] { '║' }); return ss.Select((t) => { return t.Trim(); }).ToList(); }).ToList();
                return cells;
            }

            /// <summary>
            /// Removes outer whitespace, then the outer ║ characters, then the whitespace they
            /// enclosed, so only inner separators remain for splitting.
            /// </summary>
            private static string TrimReportStringLine(string s)
            {
                string s1 = s;
                string s2 = s1.Trim();
                string s3 = s2.Trim(new char[] { '║' });
                string s4 = s3.Trim();
                return s4;
            }

            // --------------
            public static string CreateReportDump(IxIcmValueDictionary src)
            {
                // All items except reserved...
                var l1 = AllIcmItems;
                // The reserved field is left out, so a report never carries it back through
                // CreateFromReportString.
                var l2 = l1.Where((i) => { return i.VariableName != IxIcmName.ReservedForAdditionalFields; }).ToList();
                
                List<List<string>> l3 = new List<List<string>>();
                foreach(var item in l2)
                {
                    List<string> s1n5 = GetReportLine(item, src);
                    l3.Add(s1n5);
                }
                // PadReport pads every cell to its column width and adds the box lines; each row
                // is then concatenated and ended with CRLF.
                l3 = PadReport(l3);
                var s = l3.Select((i) => { return string.Format("{0}\r\n", string.Join("", i)); }).ToList();
                var sa = string.Join("", s);
                return sa;
            }

            /// <summary>
            /// Returns the cells of one report row for the SelectedReport layout, with the value
            /// read from src by the item's IxIcmName. Strings for every layout are prepared, but
            /// only the chosen layout's cells are returned.
            /// </summary>
            private static List<string> GetReportLine(IxIcmValues.IxIcmItem item, IxIcmValueDictionary src)
            {
                var aVar = item.VariableName;
                var valStr = src[aVar];
                var aItemNo = item.Number;
                var s1 = item.FieldName;
                var s2 = item.AbvName;
                var s3aDescBrief = item.AddrrS;
                var aAddr = item.Addr;
                var aMax02 = item.Count;
                var bEnd = aMax02 - 1;// last addr that are in use
                string numS = aItemNo.ToString().PadLeft(2, '0');
                string bracketNumS = string.Format("[{0}]", numS); // "[23]"
                string numS2 = aItemNo.ToString().PadLeft(2, ' ');
                string bracketS1Str = string.Format("[{0}]", s1);
                string bracketS2 = string.Format("[{0}]", s2);
                string quoted = string.Format("\"{0}\"", valStr);
                string quotedNoBracket = string.Format("{0}", valStr);
                // Hex address padded to at least two digits, so 84 gives "0x54" and 0 gives
                // "0x00"; this differs from the four-digit form of ToAddrStr.
                string RA4 = string.Format("0x{0}", aAddr.ToString("X").PadLeft(2, '0'));
                string adrBoxed = string.Format(" {0}", RA4);// " 0xFF"
                string countS = aMax02.ToString().PadLeft(2);// "16" or "22"
                string endS = bEnd.ToString().PadLeft(2);// "15" or "21"
                // Gives text like "  15 = 16 - 1   ", the last offset inside a 16-byte field.
                string s88 = string.Format("  {0} = {1} - 1   ", endS, countS);
                string s99 = string.Format("  {0}   ", s2);
                List<string> line5 = null;
                // Layouts 5 and 4 return the same two cells; they differ only in PadReport, where
                // 4 adds a header row.
                switch (SelectedReport)
                {
                    case (5):
                        {
                            line5 = new List<string> { s2, quotedNoBracket };
                            break;
                        }
                    case (4):
                        {
                            line5 = new List<string> { s2, quotedNoBracket };
                            break;
                        }
                    case (3):
                        {
                            line5 = new List<string> { numS2, RA4, s2, quotedNoBracket }; //" 1", "0x00", "DATA", "1"
                            break;
                        }
                    case (2):
                        {
                            string unquotedPropName1 = string.Format("          {0}", aVar);
                            line5 = new List<string> { unquotedPropName1, " = ", quoted, ", // ", bracketNumS, adrBoxed, s99, s88 };
                            break;
                        }
                    default:
                        {
                            string s04_c = " : ";
                            line5 = new List<string> { bracketS2, s04_c, quoted }; //"[DATA] : \"1\""
                            break;
                        }
                }
                return line5;
            }
            private static List<List<string>> PadReport(List<List<string>> reportList)
            {
                int countColumns;
                // Short rows first get empty cells appended so every row has countColumns entries,
                // which the header and the padding both rely on.
                EnsureSameColumnLayout(reportList, out countColumns);
                bool frameAsTxtTable = false;
                bool useHeaderAsTxtTable = false;
                int paddingOffsetAsTxtTable = 1;
                // Layouts 3 and 4 get a frame and a header row, and layout 5 a frame only; other
                // layouts stay unframed with one space of padding.
                switch (SelectedReport)
                {
                    case (3):
                    case (4):
                        frameAsTxtTable = true;
                        useHeaderAsTxtTable = true;
                        break;
                    case (5):
                        frameAsTxtTable = true;
                        useHeaderAsTxtTable = false;
                        break;
                    default:
                        {
                            break;
                        }
                }
                // With a header, the padding offset becomes 0, so each column is exactly as wide
                // as its widest cell; the frame separators still put spaces between columns.
                if (useHeaderAsTxtTable)
                {
                    // Add header
                    paddingOffsetAsTxtTable = 0;
                    var unquotedPropName1 = new List<string>(new string[countColumns]);

                    switch (SelectedReport)
                    {
                        case (4):
                            {
                                unquotedPropName1[0] = "NAME";
                                unquotedPropName1[1] = "VALUE";
                                break;
                            }
                        case (3):
                            {
                                unquotedPropName1[0] = " #";
                                unquotedPropName1[1] = "ADDR";
                                unquotedPropName1[2] = "NAME";
                                unquotedPropName1[3] = "VALUE";
                                break;
                            }
                    }

                    // Inserted before padding, so the header cells count toward the column widths
                    // and become the first row, which PadReport then separates with a ╠ line.
                    reportList.Insert(0, unquotedPropName1);
                }
                var s = PadReport(
                    reportList,
                    paddingOffsetAsTxtTable,
                    frameItems: frameAsTxtTable,
                    useHeader: useHeaderAsTxtTable
                );
                return s;
            }

            public static string GetFramedText(string text)
            {
                bool trimEmpty = false;
                var s1 = FrameText(text, trimEmpty);
                return s1;
            }
            /// <summary>
            /// Each line becomes a one-cell row framed like a report. With trimEmpty, lines are
            /// trimmed and blank lines at the start and end are removed, while blank lines between
            /// text lines stay. Every output line starts with two spaces and ends with CRLF, the
            /// last one included.
            /// </summary>
            private static string FrameText(string text, bool trimEmpty = true)
            {
                string t1 = text == null ? string.Empty : text;
                string ta1 = t1.Replace("\r\n", "\n");
                var ssLines1 = ta1.Split(new char[] { '\n' }).ToList();
                List<string> items1;
                // Empty lines trimmed at top/bottom, but multiple empty middle lines are kept.
                if (trimEmpty)
                {
                    // Trimming happens before the blank checks, so a line of only spaces counts as
                    // blank.
                    items1 = ssLines1.Select((s) => { return s.Trim(); }).ToList();
                    // remove empty top lines
                    while (true)
                    {
                        string s1 = (items1.Count > 0) ? items1[0] : null;
                        if (s1 == null) break;
                        if (s1.Length > 0) break;
                        items1.RemoveAt(0);
                    }
                    // remove empty end lines
                    while (true)
                    {
                        string s1 = (items1.Count > 0) ? items1[items1.Count - 1] : null;
                        if (s1 == null) break;
                        if (s1.Length > 0) break;
                        items1.RemoveAt(items1.Count - 1);
                    }
                }
                else
                {
                    items1 = ssLines1;
                }
                var t1s = items1.Select((t) => { return new List<string>() { t }; }).ToList();
                int paddingOffset = 1;
                bool frameItems = true;
                bool useHeader = false;
                var r = PadReport(t1s, paddingOffset, frameItems, useHeader);
                var sa = r.Select((tl) => { return string.Format("  {0}", string.Join("", tl)); }).ToList();
                string sb = string.Join("\r\n", sa);
                string sc = string.Format("{0}\r\n", sb);
                return sc;

            }

            /// <summary>
            /// Computes column widths over all rows and pads every cell. With frameItems, it adds a
            /// ╔ line on top and a ╚ line at the bottom, plus a ╠ line after the first row when
            /// useHeader is set.
            /// </summary>
            private static List<List<string>> PadReport(List<List<string>> reportList, int paddingOffset, bool frameItems, bool useHeader)
            {
                List<int> padding = GetReportPadding(reportList, paddingOffset);
                var l1 = reportList.Select((i) => { return PadReportItem(i, padding); }).ToList();
                if (frameItems)
                {
                    // Each border segment is as long as its column's padded width. The
                    // three-character separators and ends match the " ║ " of data rows, so border
                    // and data lines have the same length.
                    var t1 = padding.Select((p) => { return string.Empty.PadRight(p, '═'); }).ToList();
                    var t1Last = FrameReportItem(t1, framingSeparator: "═╦═", startSep: " ╔═", endSep: "═╗ ");
                    var t1Between = FrameReportItem(t1, framingSeparator: "═╬═", startSep: " ╠═", endSep: "═╣ ");
                    var t1First = FrameReportItem(t1, framingSeparator: "═╩═", startSep: " ╚═", endSep: "═╝ ");
                    l1 = l1.Select((i) => { return FrameReportItem(i); }).ToList();
                    // The first row is treated as the header and moved back above the ╠ line
                    // inserted here.
                    if (useHeader)
                    {
                        var itemFirst = l1[0];
                        l1.RemoveAt(0);
                        l1.Insert(0, t1Between);
                        l1.Insert(0, itemFirst);
                    }
                    l1.Insert(0, t1Last);
                    l1.Add(t1First);
                }
                return l1;
            }

            /// <summary>
            /// Joins cells with framingSeparator and puts startSep and endSep at the ends. Without
            /// arguments, all three are " ║ ", the data-row style; border lines pass their own
            /// corner and junction strings.
            /// </summary>
            private static List<string> FrameReportItem(List<string> reportItem, string framingSeparator = null, string startSep = null, string endSep = null)
            {
                int ncount1 = reportItem.Count;
                int maxColumn1 = ncount1 - 1;
                List<string> l1 = new List<string>();
                if (framingSeparator == null)
                {
                    framingSeparator = " ║ ";
                    startSep = framingSeparator;
                    endSep = framingSeparator;
                }
                if (startSep == null) { startSep = framingSeparator;  }
                if (endSep == null) { endSep = framingSeparator; }
                l1.Add(startSep);// " ║ "
                for (int nColumn = 0; nColumn < ncount1; nColumn++)
                {
                    bool isLast = (nColumn == maxColumn1);
                    string csOut1 = reportItem[nColumn];
                    l1.Add(csOut1);
                    if (!isLast)
                        l1.Add(framingSeparator);
                }
                // end char
                l1.Add(endSep);

                return l1;
            }


            /// <summary>
            /// Right-pads each cell to its column width, leaving cells beyond the padding list
            /// unchanged. PadRight never shortens, so a cell wider than its width stays wide.
            /// </summary>
            private static List<string> PadReportItem(List<string> reportItem, List<int> padding)
            {
                int ncount1 = (reportItem == null) ? 0 : reportItem.Count;
                int ncount2 = (padding == null) ? 0 : padding.Count;
                List<string> l1 = new List<string>();
                for (int nColumn = 0; nColumn < ncount1; nColumn++)
                {
                    string csIn1 = reportItem[nColumn];
                    string csOut1 = (nColumn >= ncount2) ? csIn1 : csIn1.PadRight(padding[nColumn]);
                    l1.Add(csOut1);
                }
                return l1;
            }
            /// <summary>
            /// Mutates the given rows, appending empty cells to short ones until every row is as
            /// long as the longest. countColumns is 0 for an empty list.
            /// </summary>
            private static void EnsureSameColumnLayout(List<List<string>> reportList, out int countColumns)
            {
                int ncount1 = (reportList == null) ? 0 : reportList.Count;
                countColumns = (ncount1 == 0) ? 0 : reportList.Max((l) => { return l.Count; });
                foreach (var l in reportList)
                {
                    if (l.Count < countColumns)
                    {
                        while (l.Count < countColumns)
                            l.Add(string.Empty);
                    }
                }
            }

            /// <summary>
            /// Column i is offset plus the length of its longest cell; with cells "DATA" and
            /// "ANALOG_OUTPUTS" and offset 1, that is 14 + 1 = 15. A negative offset counts as 0.
            /// </summary>
            private static List<int> GetReportPadding(List<List<string>> reportList, int offset = 1)
            {
                int countColumns;
                EnsureSameColumnLayout(reportList, out countColumns);
                if (offset < 0) offset = 0;
                List<int> l2 = new List<int>(new int[countColumns]);
                for (int i = 0; i < countColumns; i++) {
                    l2[i] = offset + reportList.Max((l) => { return l[i].Length;});
                }
                return l2;
            }

            // --------
            public IxIcmItem() { }

            public static void GetTxValues(out byte[] dst, IxIcmValueDictionary src)
            {
                GetTxValuesImpl(out dst, src);
            }

            public static void SetRxValues(IxIcmValueDictionary dst, byte[] src)
            {
                SetRxValuesImpl(dst, src);
            }

            // -------
            public static List<string> GetStringsFromBinary(byte[] src)
            {
                List<string> ls = IxIcmValues.Bin2StrParser.GetStringsFromBinary(src);
                return ls;
            }

            // -------
            public static byte[] ToBytes(string str, int charEncodingSelections = 0)
            {
                byte[] bs = ToBytesImpl(str, charEncodingSelections);
                return bs;
            }

            // -------
            public static string ToStr(byte[] bytes, int charEncodingSelections = 0)
            {
                string s2 = ToStrImpl(bytes, charEncodingSelections);
                return s2;
            }


            // ----------
            private static byte[] ToBytesImpl(string str, int charEncodingSelections = 0)
            {
                // Null or empty input gives an empty array; otherwise each char is mapped through
                // Char2Byte, one byte per char.
                int n1 = (str == null) ? 0 : str.Length;
                if (n1 == 0) { return new byte[0]; }
                if (charEncodingSelections != 0) { charEncodingSelections = 0; }
                if (charEncodingSelections != 0) { return null; }
                var arr1 = str.Select((c) => { return Char2Byte(c); }).ToArray();
                return arr1;
            }
            private static string ToStrImpl(byte[] bytes, int charEncodingSelections = 0)
            {
                int n1 = (bytes == null) ? 0 : bytes.Length;
                if (n1 == 0) { return string.Empty; }
                if (charEncodingSelections != 0) { charEncodingSelections = 0; }
                if (charEncodingSelections != 0) { return null; }
                var arr1 = bytes.Select((c) => { return Byte2Char(c); }).ToArray();
                string s1 = new string(arr1);
                return s1;
            }

            // ------------
            private static void GetTxValuesImpl(out byte[] dst, IxIcmValueDictionary src)
            {
                // Starts from a zeroed array of TransferSize bytes, so gaps and field tails are
                // zero, and then writes each item's text into its own address range. Items past
                // the array end, such as the reserved field when IncludeReservedInTransfer is
                // false, are skipped by SetStrToBinary.
                uint xu1 = TransferSize;
                dst = new byte[xu1];// we need to overwrite all bytes
                var l1 = AllIcmItems; 
                foreach (var item in l1)
                {
                    // For all items
                    var itemCurr = item;
                    IxIcmName aVar = itemCurr.VariableName;
                    int aAdr0 = itemCurr.Addr;
                    int cMax1 = itemCurr.Count;
                    // SetStrToBinary treats a null value as empty and then writes only zeros for
                    // the field.
                    string vals = src[aVar];
                    SetStrToBinary(dst, aAdr0, cMax1, vals);
                }                
            }
            /// <summary>
            /// Decodes each spec item's range of src into dst. A null or short src is first copied
            /// into a zero-filled array of TransferSize bytes, so trailing fields decode as empty
            /// strings. A longer src is used as is, and bytes outside every item's range are
            /// ignored.
            /// </summary>
            private static void SetRxValuesImpl(IxIcmValueDictionary dst, byte[] src)
            {
                // Length of src
                uint xu2 = (src == null) ? (uint)0 : (uint)src.LongLength;
                uint xu1 = TransferSize;
                // Enlarge if needed
                if (xu2 < xu1)
                {
                    var bss = new byte[xu1];
                    // copy whole src
                    for (uint xIndex = 0; xIndex < xu2; xIndex++)
                    {
                        bss[xIndex] = src[xIndex];
                    }
                    // extend with zeroes
                    for (uint xIndex = xu2; xIndex < xu1; xIndex++)
                    {
                        bss[xIndex] = 0;
                    }
                    // Example: 100 received bytes with TransferSize 250 give a 250-byte buffer
                    // whose bytes 100 to 249 are zero, so fields starting at 0x0068 (104) or later
                    // read as empty.
                    src = bss;
                }
                // --
                var l1 = AllIcmItems;
                // Every item is decoded, the reserved field included. When
                // IncludeReservedInTransfer is false and src has 128 bytes, its address 128 lies
                // past the end, so it decodes as an empty string.
                foreach (var item in l1)
                {
                    // For all items
                    var itemCurr = item;
                    IxIcmName aVar = itemCurr.VariableName;
                    int aAdr0 = itemCurr.Addr;
                    int cMax1 = itemCurr.Count;
                    string valStr = GetStrFromBinary(src, aAdr0, cMax1);
                    dst[aVar] = valStr;
                }
            }

            /// <summary>
            /// Writes value into dst[addr .. addr + byteCount - 1], clipped at the array end. Bytes
            /// past the text are padded with zeros, and text past the range is dropped. Nothing is
            /// written when addr is negative or beyond the array.
            /// </summary>
            private static void SetStrToBinary(byte[] dst, int addr, int byteCount, string value)
            {
                int n1 = (dst == null) ? 0 : dst.Length;
                int lastAddr = n1 - 1;
                int a_Addr = addr;
                // bMax is the last byte of the field; DATA at 0 with 4 bytes gives 3.
                int bMax = a_Addr + (byteCount - 1);
                int n2 = (value == null) ? 0 : value.Length; // this one is really used chars
                int lastRealVal = n2 - 1; 
                if (a_Addr < 0) { return; /* <=== */ }
                if (a_Addr > lastAddr) { return; /* <=== */ }
                if (bMax > lastAddr) { bMax = lastAddr; }
                var sb = new StringBuilder();
                for (int cAddr = a_Addr; cAddr <= bMax; cAddr++)
                {
                    // cAddr is "global addr"
                    // a_Addr is "base addr of value in series", and localAdd is diff from base
                    int localAdd = cAddr - a_Addr;
                    // localAdd is the offset within the field, and positions past the last text
                    // character get char 0.
                    char a = (localAdd <= lastRealVal) ? value[localAdd] : (char)0;
                    bool mustWrite0 = (cAddr == bMax);
                    // Forces the terminator into the field's last byte: "1234" in DATA is written
                    // as '1','2','3',0, while "12" stays '1','2',0,0. When the field was clipped,
                    // bMax is the array's last byte, and that byte is zeroed instead.
                    if (mustWrite0 && (a != (char)0) && MustZeroNulCharTerminatingField)
                    {
                        a = (char)0;
                    }
                    byte b = Char2Byte(a);
                    dst[cAddr] = b;
                }
            }
            /// <summary>
            /// Reads from addr up to the field's last byte or the first zero byte, whichever comes
            /// first, and Byte2Char turns other non-printable bytes into spaces. An out-of-range
            /// address gives an empty string.
            /// </summary>
            private static string GetStrFromBinary(byte[] src, int addr, int byteCount)
            {
                int n1 = (src == null) ? 0 : src.Length;
                int lastAddr = n1 - 1;
                int a_Addr = addr;
                int bMax = a_Addr + (byteCount - 1);
                if (a_Addr < 0) { return string.Empty; /* <=== */ }
                if (a_Addr > lastAddr) { return string.Empty; /* <=== */ }
                if (bMax > lastAddr) { bMax = lastAddr; }
                var sb = new StringBuilder();
                for (int cAddr = a_Addr; cAddr <= bMax; cAddr++)
                {
                    // cAddr is "global addr"
                    byte b = src[cAddr];
                    char a = Byte2Char(b);
                    // The first zero ends the field, so any bytes after it in the same range are
                    // ignored.
                    if (a == (char)0) break;
                    sb.Append(a);

                }
                string s3b = sb.ToString();
                return s3b;
            }

            private static byte Char2Byte(char c)
            {
                char c2 = c;
                if (c2 < ' ') c2 = ' ';
                else if (c2 >= (char)127) c2 = ' ';
                byte b = (byte)c;
                return b;
            }

            /// <summary>
            /// Bytes of 127 and above, and control bytes other than 0, become ' ' when
            /// spaceForNonPrintable is true, or '\0' when it is false. Byte 0 always stays '\0',
            /// which callers use as the terminator or the non-printable marker.
            /// </summary>
            private static char Byte2Char(byte b, bool spaceForNonPrintable = true)
            {
                char c = (char)b;
                if (c >= (char)127)
                {
                    // Non ACII letter, possibly UNIX unicode8
                    c = (spaceForNonPrintable ? ' ' : '\0');
                }
                if ((c < ' ') || (c >= (char)127))
                {
                    // Non printable in ASCII
                    if (c != '\0')
                        c = (spaceForNonPrintable ? ' ' : '\0');
                }
                return c;
            }


            // -----------------
            private static string ToCountStr(int? value)
            {
                // -- like: "256"
                string s = value == null ? "?" : value.Value.ToString();
                return s;
            }

            // -----------------
            private static string ToNumberStr(int? value)
            {
                // -- like: "12"
                string s = value == null ? "?" : value.Value.ToString().PadLeft(2, '0');
                return s;
            }

            /// <summary>
            /// Four hex digits with a 0x prefix, so 249 gives "0x00F9"; null gives "000000".
            /// </summary>
            public static string ToAddrStr(int? value)
            {
                string s = (value != null) ? string.Format("0x{0}", value.Value.ToString("X").PadLeft(4, '0')) : string.Empty.PadLeft(6, '0');
                return s;
            }

            // -----
            private static IxIcmName? ToVariableName(string variableNameStr)
            {
                // Blank text and names not in VarNameEnumLookup both give null, which VariableName
                // reports as Undefined.
                string s1 = variableNameStr;
                if (string.IsNullOrWhiteSpace(s1))
                {
                    return null;
                }
                // eg. "DataStructureRevision"
                var d = VarNameEnumLookup;
                IxIcmName ec;
                if (d.TryGetValue(s1, out ec))
                {
                    // No thing to do
                }
                else
                {
                    return null;
                }
                return ec;
            }

            // Only greater than max or less than min numb's are handled for exceptions, not other invalid chars
            public static int? ToInt(string s, bool forceHexParse = false)
            {
                // Parses via ToLong and returns null both when parsing fails and when the number
                // lies outside the Int32 range.
                long? ex = ToLong(s, forceHexParse);
                if (ex == null) return null;
                long maxInt = Int32.MaxValue;
                long minInt = Int32.MinValue;
                if ((ex.Value < minInt) || (ex.Value > maxInt))
                {
                    // ERROR
                    return null;
                }
                int res = (int)ex.Value;// result
                return res;
            }

            // Only greater than max or less than min numb's are handled for exceptions, not other invalid chars
            public static uint? ToUInt(string s, bool forceHexParse = false)
            {
                long? ex = ToLong(s, forceHexParse);
                if (ex == null) return null;
                long maxInt = UInt32.MaxValue;
                long minInt = UInt32.MinValue;
                if ((ex.Value < minInt) || (ex.Value > maxInt))
                {
                    // ERROR
                    return null;
                }
                uint res = (uint)ex.Value;// result
                return res;
            }

            /// <summary>
            /// Any string containing an x, upper or lower case, is parsed as hex from the character
            /// after the first x to the end, so "0x0054" gives 84 and "1x10" gives 16. Otherwise
            /// hex is used over the whole string only with forceHexParse, and decimal is used
            /// without it. Failures return null instead of throwing.
            /// </summary>
            private static long? ToLong(string s, bool forceHexParse = false)
            {
                string s1 = s;
                if (string.IsNullOrWhiteSpace(s1)) { return null;/* <== */  }

                s1 = s1.Trim();
                if (string.IsNullOrWhiteSpace(s1)) { return null;/* <== */  }

                int l1 = s1.Length;
                int xu1 = l1 - 1;
                int sx = s1.IndexOf("x", StringComparison.InvariantCultureIgnoreCase);
                bool hx = (sx != -1) ? true : forceHexParse;
                string rs;
                if (hx)
                {
                    // Reduce "arg", just in case of prefix etc.
                    int cIf2 = sx + 1; // shall be first after x, or if -1, first char from left
                    int cLast3 = xu1; // last char in the string
                    int len4 = 1 + (cLast3 - cIf2);
                    // cIf2 is 0 when there is no x, so the whole trimmed string is used. When x is
                    // the last character, len4 is 0 and the empty string fails to parse.
                    rs = (len4 <= 0) ? string.Empty : s1.Substring(cIf2, len4);
                    // Try to convert from HEX                
                    long n2;
                    bool b2 = long.TryParse(rs, System.Globalization.NumberStyles.HexNumber, null, out n2);
                    if (!b2)
                    {
                        // ERROR
                        return null;
                    }
                    return n2;
                }

                long n3;
                bool b3 = long.TryParse(s1, out n3);
                if (!b3)
                {
                    // ERROR
                    return null;
                }
                return n3;
            }
        }

        // ===============================================================
        private class Bin2StrParser
        {
            /// <summary>
            /// States of the byte scanner: Initial before the first byte, then Printable or
            /// NonPrintable for the kind of run being collected.
            /// </summary>
            private const int StateInitial = 0;
            private const int StatePrintable = 1;
            private const int StateNonPrintable = 2;

            /// <summary>
            /// Per-run counters of zero bytes and space characters, reset whenever State leaves
            /// Printable or NonPrintable. FinalizeNonPrintable compares the zero count with the run
            /// length to tell pure zero padding from a run holding other bytes.
            /// </summary>
            private int m_spaceCount;
            private int m_zeroCount;
            private byte m_bCurr;
            private byte m_bBack;
            private byte m_bFw;
            private char m_cCurr;
            private bool m_prevWasZero;
            private bool m_isNonPrintableChar;
            private char m_cCurrSpace;
            private int m_state;
            private long m_count;
            private long m_lastIndex;
            private long m_currentIndex;
            private byte[] m_src;

            /// <summary>
            /// Holds the output list plus the buffers for the run in progress: m_sb keeps its text
            /// with non-printables as spaces, and m_resBin keeps its raw bytes once a non-zero one
            /// appears.
            /// </summary>
            private List<BinParseItem> m_resList = new List<BinParseItem>();
            private List<byte> m_resBin = new List<byte>();
            private StringBuilder m_sb = new StringBuilder();

            // -------
            public static List<string> GetStringsFromBinary(byte[] src)
            {
                // Only items flagged printable are returned. Example: bytes 'A','B',0,0,'C' give
                // just "AB", since "C" runs into the end of the array without a terminating zero
                // and is not flagged.
                var items = ParseBinary2Items(src);
                var printableItems = items.Where((t) => { return t.IsPrintable; }).ToList();
                var ls = printableItems.Select((t) => { return t.StrParsed; }).ToList();
                return ls;
            }

            // -------
            public static List<BinParseItem> ParseBinary2Items(byte[] src)
            {
                // A new parser is created per call, since its fields hold the scan state.
                var parser = new Bin2StrParser();
                var items = parser.GetParseItemsFromBinary(src);
                return items;
            }

            // -------
            private int State
            {
                get
                {
                    return m_state;
                }

                // Changing to a different state clears the run buffers and counters, except when
                // leaving Initial, so the first character appended in the Initial step stays in
                // the run it starts. Setting the current state again does nothing.
                set
                {
                    if (m_state == value) return;
                    int oldState = m_state;
                    m_state = value;
                    if (oldState != StateInitial)
                    {
                        m_sb.Clear();
                        m_resBin.Clear();
                        m_spaceCount = 0;
                        m_zeroCount = 0;
                    }
                }
            }

            private bool IsAtLastPos { get { return m_currentIndex >= m_lastIndex; } }
            private bool IsAtFirstPos { get { return m_currentIndex == 0; } }
            private static byte ZeroByte { get { return 0; } }

            // -------
            private List<BinParseItem> GetParseItemsFromBinary(byte[] src)
            {
                // The buffers are cleared, but the counters are only incremented; on a fresh
                // parser they start at 1 for the first run, since leaving Initial does not reset
                // them.
                m_src = src;
                m_resList.Clear();
                m_resBin.Clear();
                m_sb.Clear();
                m_zeroCount++;
                m_spaceCount++;
                long n1 = (m_src == null) ? 0 : m_src.LongLength;
                if (n1 == 0) return m_resList;
                long lastIndex = n1 - 1;
                byte zero = ZeroByte;
                m_count = n1;
                m_lastIndex = lastIndex;
                for (long ix = 0; ix < n1; ix++)
                {
                    m_currentIndex = ix;
                    m_bCurr = m_src[ix];
                    m_bBack = IsAtFirstPos ? zero : m_src[ix - 1];
                    m_bFw = IsAtLastPos ? zero : m_src[ix + 1];
                    // Decoded with spaceForNonPrintable false, so every non-printable byte, zero
                    // or not, reads as '\0' and marks a run boundary; m_cCurrSpace is the space
                    // that goes into the collected text instead.
                    m_cCurr = Byte2Char(m_bCurr, false);
                    m_prevWasZero = (m_bBack == 0);
                    m_isNonPrintableChar = (m_cCurr == '\0');
                    m_cCurrSpace = m_isNonPrintableChar ? ' ' : m_cCurr;
                    // Each byte either extends the current run or closes it. Closing emits an
                    // item, and the resulting State change clears the buffers before the current
                    // byte starts the next run.
                    switch (State)
                    {
                        case StateInitial:
                            {
                                AppendCurrentChar();
                                if (m_isNonPrintableChar)
                                {
                                    AppendInitialBinary();
                                    State = StateNonPrintable;
                                }
                                else
                                {
                                    State = StatePrintable;
                                }
                                break;
                            }
                        // A printable run ends at the first non-printable byte, and whether that
                        // byte is zero sets the emitted item's IsPrintable flag.
                        case StatePrintable:
                            {
                                if (m_isNonPrintableChar)
                                {
                                    FinalizePrintable();
                                    AppendCurrentChar();
                                    AppendInitialBinary();
                                }
                                else
                                {
                                    AppendCurrentChar();
                                }
                                break;
                            }
                        // A non-printable run ends at the next printable byte.
                        case StateNonPrintable:
                            {
                                if (!m_isNonPrintableChar)
                                {
                                    FinalizeNonPrintable();
                                    AppendCurrentChar();
                                }
                                else
                                {
                                    AppendBinary();
                                    AppendCurrentChar();
                                }
                                break;
                            }
                    }
                    // Counted after the state handling, so a byte that starts a new run is counted
                    // in that new run.
                    if (m_bCurr == 0) m_zeroCount++;
                    if (m_cCurr == ' ') m_spaceCount++;
                }
                // A run still open at the end is closed here. A trailing text run is flagged by
                // whether the last byte was zero, which it cannot be for a printable byte, so that
                // run is never flagged printable.
                if (m_sb.Length > 0)
                {
                    switch (State)
                    {
                        case StatePrintable:
                            FinalizePrintable();
                            break;
                        case StateNonPrintable:
                            FinalizeNonPrintable();
                            break;
                    }
                }
                return m_resList;
            }

            private void AppendCurrentChar()
            {
                m_sb.Append(m_cCurrSpace);
            }

            /// <summary>
            /// Only a non-zero byte starts a run's byte record, so a run of zeros alone leaves
            /// m_resBin empty.
            /// </summary>
            private void AppendInitialBinary()
            {
                byte b = m_bCurr;
                if (b != 0)
                {
                    m_resBin.Add(b);
                }
            }

            /// <summary>
            /// Once a non-zero byte appears, earlier positions of the run are back-filled with
            /// zeros so m_resBin lines up with m_sb; after that, every byte is recorded. Example:
            /// 0, 0, 0x01 gives 0, 0, 1.
            /// </summary>
            private void AppendBinary()
            {
                byte b = m_bCurr;
                if (b != 0)
                {
                    if (m_resBin.Count == 0)
                    {
                        // fill up with zeroes for the chars already collected
                        int len = m_sb.Length;
                        for (int i = 0; i < len; i++)
                        {
                            m_resBin.Add((byte)0);
                        }
                    }
                    m_resBin.Add(b);
                    return;
                }
                if (m_resBin.Count > 0)
                {
                    m_resBin.Add((byte)0);
                }
            }

            /// <summary>
            /// Closes a non-printable run. A run of zeros alone counts as padding: its spaces are
            /// added to the previous item's StrIncludingWhite if that item is printable, and
            /// otherwise it becomes an empty printable item. Any other run becomes a non-printable
            /// item carrying its text and bytes. The state then becomes Printable, because the
            /// closing byte is printable.
            /// </summary>
            private void FinalizeNonPrintable()
            {
                var prev = Prev;
                bool prevWasString = PrevWasStringTuple;
                byte[] bin = (m_resBin.Count == 0) ? null : m_resBin.ToArray();
                int len = m_sb.Length;
                string s1 = m_sb.ToString();
                m_sb.Clear();
                bool onlyZeroes = (len == m_zeroCount);
                if (onlyZeroes)
                {
                    if (prevWasString)
                    {
                        prev.StrIncludingWhite = prev.StrIncludingWhite + s1;
                    }
                    else
                    {
                        var item = new BinParseItem(string.Empty, true, s1, null);
                        m_resList.Add(item);
                    }
                }
                else
                {
                    var item = new BinParseItem(s1, false, s1, bin);
                    m_resList.Add(item);
                }
                State = StatePrintable;
            }

            /// <summary>
            /// Closes a text run; IsPrintable is set only when the byte that ended it is zero, that
            /// is, when the text was terminated.
            /// </summary>
            private void FinalizePrintable()
            {
                string s1 = m_sb.ToString();
                m_sb.Clear();
                bool endsWithZero = (m_bCurr == 0);
                var item = new BinParseItem(s1, endsWithZero, s1, null);
                m_resList.Add(item);
                State = StateNonPrintable;
            }

            private BinParseItem Prev
            {
                get
                {
                    var item = (m_resList.Count == 0) ? null : m_resList[m_resList.Count - 1];
                    return item;
                }
            }

            /// <summary>
            /// True when the last emitted item is flagged printable, since Item2 is IsPrintable.
            /// </summary>
            private bool PrevWasStringTuple
            {
                get
                {
                    var item = Prev;
                    return (item != null) && item.Item2;
                }
            }

            /// <summary>
            /// True when the last item has an empty StrParsed, and false when there is no item yet.
            /// </summary>
            private bool PrevWasEmpty
            {
                get
                {
                    var item = Prev;
                    if (item != null)
                    {
                        string s1 = item.Item1;
                        int n1 = (s1 == null) ? 0 : s1.Length;
                        return n1 == 0;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Same mapping as IxIcmItem.Byte2Char, kept as a separate copy for this class.
            /// </summary>
            private static char Byte2Char(byte b, bool spaceForNonPrintable = true)
            {
                char c = (char)b;
                if (c >= (char)127)
                {
                    c = (spaceForNonPrintable ? ' ' : '\0');
                }
                if ((c < ' ') || (c >= (char)127))
                {
                    // Non printable in ASCII
                    if (c != '\0')
                        c = (spaceForNonPrintable ? ' ' : '\0');
                }
                return c;
            }
        }

        // ===============================================================
        private class BinParseItem
        {
            // Culr
            private string m_strParsed;
            /// <summary>
            /// Text of the run, with non-printables shown as spaces; reads as empty rather than
            /// null when unset.
            /// </summary>
            public string StrParsed { get { return Get1(m_strParsed); } set { Set1(ref m_strParsed, value); } }

            // Culr, nullable
            private bool? m_isPrintable;
            /// <summary>
            /// An unset flag reads as false.
            /// </summary>
            public bool IsPrintable { get { return Get2(m_isPrintable); } set { Set2(ref m_isPrintable, value); } }

            // Culr
            private string m_strIncludingWhite;
            public string StrIncludingWhite { get { return Get3(m_strIncludingWhite); } set { Set3(ref m_strIncludingWhite, value); } }

            // Culr
            private byte[] m_binWithNonZero;
            public byte[] BinWithNonZero { get { return m_binWithNonZero; } set { m_binWithNonZero = value; } }

            // Length of bin data
            public int LengthBinWithNonZero { get { if (BinWithNonZero != null) return BinWithNonZero.Length; return 0; ; } }

            // True if len is >0
            public bool HasBinWithNonZero { get { return LengthBinWithNonZero > 0; } }

            // --
            // True if len is >0
            public bool HasParsedChars { get { return StrLength > 0; } }

            // Length of StrParsed
            public int StrLength { get { return StrParsed.Length; } }

            // Length of StrIncludingWhite
            public int ParsedLength { get { return StrIncludingWhite.Length; } }

            // String value if printable or else
            public string Str { get { if (!IsPrintable) return string.Empty; return StrParsed; } }

            // String value for debug
            public string AsStr01
            {
                // Non-printable items show as "*<text>", or empty when they have no text;
                // printable ones show as "<text>".
                get
                {
                    if (!IsPrintable)
                    {
                        if (!HasParsedChars)
                        {
                            return string.Empty;
                        }
                        return string.Format("*<{0}>", this.StrParsed);
                    }

                    return string.Format("<{0}>", this.Str);

                }
            }
            // String value for debug
            public string AsStr02
            {
                get
                {
                    // Prefixes the length of StrIncludingWhite, so merged zero padding shows in
                    // the count, e.g. "<4><AB>" for "AB" followed by two zero bytes.
                    string sx1 = string.Format("<{0}>{1}", ParsedLength, this.AsStr01);
                    return sx1;
                }
            }
            override public string ToString()
            {
                return AsStr02;
            }
            // ---------
            private static string Get1(string s) { if (s != null) return s; return string.Empty; }
            private static bool Get2(bool? b) { if (b == null) return false; return b.Value; }
            private static string Get3(string s) { if (s != null) return s; return string.Empty; }
            private static void Set1(ref string s, string value) { s = value; }
            private static void Set2(ref bool? b, bool value) { b = value; }
            private static void Set3(ref string s, string value) { s = value; }

            // --------
            public BinParseItem() { }
            /// <summary>
            /// Positional arguments: item1 is the parsed text, followed by IsPrintable, the text
            /// including whitespace, and the raw bytes. Arguments of the wrong type become null or
            /// false.
            /// </summary>
            public BinParseItem(object item1, params object[] itemArgs)
            {
                int ncount = itemArgs == null ? 0 : itemArgs.Length;
                var a1 = (ncount > 0) ? itemArgs[0] : null;
                var a2 = (ncount > 1) ? itemArgs[1] : null;
                var a3 = (ncount > 2) ? itemArgs[2] : null;
                StrParsed = item1 as string;
                IsPrintable = (a1 is bool) ? (bool)a1 : false;
                StrIncludingWhite = a2 as string;
                var va = a3 as byte[];
                BinWithNonZero = va;
            }

            // --------------
            // For Old driver delegate
            public string Item1 { get { return StrParsed; } }
            /// <summary>
            /// Tuple-style aliases of the properties above; PrevWasStringTuple reads Item2.
            /// </summary>
            public bool Item2 { get { return IsPrintable; } }
            public string Item3 { get { return StrIncludingWhite; } }
            public byte[] Item4 { get { return BinWithNonZero; } }
        }

        // =========================
        // =========================
        // =========================

        public static class ToTableFromData
        {
            // Version 1.00

            // We assume that:
            // 1) Same number of columns on all rows
            // 2) Content is rectangular (x,y)-> width * height
            public static void Convert(object tableInfo, out List<List<List<string>>> listOfTableInfo)
            {
                // Normalises input into a list of tables. A row list becomes one table and a
                // string is parsed as one table, while anything else goes through
                // ToTablesFromData.
                listOfTableInfo = new List<List<List<string>>>();
                // --
                var t1 = tableInfo as List<List<string>>;
                if (t1 != null)
                {
                    listOfTableInfo.Add(t1);
                    return;
                }
                // --
                var t2 = tableInfo as List<List<List<string>>>;
                if (t1 != null)
                {
                    listOfTableInfo = t2;
                    return;
                }
                // --
                var t3 = tableInfo as string;
                if (t3 != null)
                {
                    AddTableInfoFromString(t3, listOfTableInfo);
                    return;
                }
                // --
                // try all other forms
                var tableAll = ToTablesFromData(tableInfo);
                // An empty result is treated like null, so the "SwConversionError" table below is
                // produced.
                if (tableAll != null && tableAll.Count == 0)
                {
                    tableAll = null;
                }
                if (tableAll != null)
                {
                    foreach (var item in tableAll)
                    {
                        listOfTableInfo.Add(item);
                    }
                    return;
                }
                // --
                listOfTableInfo.Add(new List<List<string>> { new List<string>() { "SwConversionError" } });
            }

            private static void AddTableInfoFromString(string tableString, List<List<List<string>>> listOfTableInfo)
            {
                var r3 = ToTableFromString(tableString);
                listOfTableInfo.Add(r3);
            }

            /// <summary>
            /// Lists the types that Convert accepts as a single table; null gives false.
            /// </summary>
            public static bool IsSingleTableData(object tableInfo)
            {
                if (tableInfo == null) { return false; }
                var v5 = tableInfo as string;
                if (v5 != null) { return true; }
                var v1 = tableInfo as IList<string>;
                if (v1 != null) { return true; }
                var v2 = tableInfo as List<List<string>>;
                if (v2 != null) { return true; }
                var v3 = tableInfo as IList<IList<string>>;
                if (v3 != null) { return true; }
                var v4 = tableInfo as string[,];
                if (v4 != null) { return true; }
                var v6 = tableInfo as object[,];
                if (v6 != null) { return true; }
                return false;
            }

            // ------------
            // Creates a table from a text table, i.e. split table string having single cells content spanning accros muliple lines.
            public static List<List<string>> FromTxtTable(string tableInfo, bool transposeResult = true, bool includeHeader = false)
            {
                // Box-drawn text is split into blocks at ═ lines. With transposeResult and exactly
                // two blocks, the first is the header and the second the body rows. The body is
                // returned only if every row has as many cells as the header has columns, with the
                // header in front when includeHeader is set.
                List<List<List<string>>> ljc = MakeTxtTabSplit(tableInfo, transposeResult: transposeResult);
                List<List<string>> rs = null;
                if (transposeResult && ljc.Count == 2)
                {
                    // got split table content that can be joined together.
                    var lj = ljc[0];
                    var lc = ljc[1];
                    var hdr = lj.Select((li) => { return JoinMultiLineCell(li); }).ToList();
                    int nSplitNumber = hdr.Count;
                    int nMaxFieldNo = lc.Max((x) => { return x.Count; });
                    int nMinFieldNo = lc.Min((x) => { return x.Count; });
                    if (nSplitNumber == nMaxFieldNo && nSplitNumber == nMinFieldNo)
                    {
                        rs = new List<List<string>>();
                        if (includeHeader)
                        {
                            rs.Add(hdr);
                        }
                        rs.AddRange(lc);
                    }
                }
                // Any other shape returns one list per block, holding that block's columns with
                // their multi-line cells joined.
                if (rs == null)
                {
                    // no joining, just return content in multi row legacy string format.
                    var result = ljc.Select((li1) => { return li1.Select((li2) => { return JoinMultiLineCell(li2); }).ToList(); }).ToList();
                    return result;
                }

                return rs;
            }

            /// <summary>
            /// Trims each line and drops blank lines at both ends, then joins with CRLF:
            /// ["Address", "offset"] gives "Address\r\noffset", and ["#", ""] gives "#". If no line
            /// had to be dropped, the untrimmed lines are joined instead.
            /// </summary>
            private static string JoinMultiLineCell(List<string> multiLineCell)
            {
                int ncount = (multiLineCell == null) ? 0 : multiLineCell.Count;
                if (ncount == 0) { return string.Empty; }

                var cells = multiLineCell.Select((i) => { return (i == null) ? string.Empty : i.Trim(); }).ToList();

                bool hasBeenTrimmed = false;
                // remove leading and ending empty lines
                while (cells.Count > 0)
                {
                    if (cells[0].Length > 0) { break; }
                    if (!hasBeenTrimmed) { hasBeenTrimmed = true; }
                    cells.RemoveAt(0);
                }
                while (true)
                {
                    if (cells.Count == 0) break;
                    int i1 = cells.Count - 1;
                    if (cells[i1].Length > 0) { break; }
                    if (!hasBeenTrimmed) { hasBeenTrimmed = true; }
                    cells.RemoveAt(i1);
                }
                if (hasBeenTrimmed) { multiLineCell = cells; }

                string s1 = string.Join("\r\n", multiLineCell);
                return s1;
            }

            // ---------------
            public static string ToTabSepTableString(object tableInfo)
            {
                var values = Convert(tableInfo);
                string s1 = string.Join("\r\n", values.Select((rowItem) => { return string.Join("\t", rowItem); }));
                return s1;
            }

            // --------
            public static List<List<string>> FromTabSepTable(string tableInfo)
            {

                // Null or blank text gives no rows. Otherwise each line is trimmed and split on
                // tabs, and each cell is trimmed again.
                if (tableInfo == null) { return new List<List<string>>(); /* <== */ }
                if (string.IsNullOrWhiteSpace(tableInfo)) { return new List<List<string>>(); /* <== */ }
                // --
                string r1 = tableInfo.Replace("\r\n", "\n");
                string[] ss = r1.Split(new char[] { '\n' });
                List<string> ss2 = ss.Select((s) => { return s.Trim(); }).ToList();
                // --
                var values = ss2.Select((row) => { string[] ss3 = row.Split(new char[] { '\t' }); return ss3.Select((s) => { return s.Trim(); }).ToList(); }).ToList();
                int maxHLen = (values.Count == 0) ? 0 : values.Max((i) => { return i.Count; });
                int maxLLen = (values.Count == 0) ? 0 : values.Max((i) => { return i.Count; });
                if (maxHLen != maxLLen)
                {
                    // Let all rows get same columns described by the one with maximum columns
                    foreach (var l in values)
                    {
                        if (l.Count < maxHLen)
                        {
                            while (l.Count < maxHLen) { l.Add(string.Empty); }
                        }
                    }
                }


                return values;
            }

            // ---------
            public static List<List<string>> Convert(object tableInfo)
            {
                // Tries types in order. A string goes through ToTableFromString, an IList<string>
                // gives one cell per row, and a List<List<string>> is returned as the same
                // instance. An IList<IList<string>> is copied, 2D arrays are converted cell by
                // cell, and anything else gives null.
                List<List<string>> result2 = null;
                var str1 = tableInfo as string;
                if (str1 != null) { result2 = ToTableFromString(str1); return result2; }
                // -
                var list1 = tableInfo as IList<string>;
                if (list1 != null) { result2 = list1.Select((i) => { return new List<string>() { i }; }).ToList(); return result2; }
                // -
                var list2 = tableInfo as List<List<string>>;
                if (list2 != null) { result2 = list2; return result2; }
                // -
                var list3 = tableInfo as IList<IList<string>>;
                if (list3 != null) { result2 = list3.Select((i) => { return i.ToList(); }).ToList(); return result2; }
                // -
                string[,] list4 = tableInfo as string[,];
                if (list4 != null) { result2 = ToTableFromMatrix(list4); return result2; }
                // -
                object[,] list5 = tableInfo as object[,];
                if (list5 != null) { result2 = ToTableFromMatrix(list5); return result2; }
                return result2;
            }

            // ======

            private static string EnsureNoTabs(string strData)
            {
                // We cannot have tabs in string, so allow at least something
                int ixTab1 = strData.IndexOf('\t');
                // FromTabSepTable would read tabs as cell separators, so each tab becomes two
                // spaces.
                bool hasTabs1 = (ixTab1 != -1);
                if (hasTabs1)
                {
                    string so1 = strData.Replace("\t", "  ");
                    strData = so1;
                }
                return strData;
            }

            /// <summary>
            /// Picks a reader by content after replacing tabs. Null gives no rows and blank text
            /// one empty cell. Text with ║ goes to the box reader, text with newlines to the tab
            /// reader, and anything else becomes one cell holding the whole text.
            /// </summary>
            public static List<List<string>> ToTableFromString(string tableInfo)
            {
                // We cannot have tabs in string, so allow at least something
                int ixTab1 = (tableInfo == null) ? -1 : tableInfo.IndexOf('\t');
                bool hasTabs1 = (ixTab1 != -1);
                if (hasTabs1)
                {
                    tableInfo = EnsureNoTabs(tableInfo);
                }

                // --
                List<List<string>> result = null;
                if (tableInfo == null)
                {
                    result = new List<List<string>>();
                    return result;

                }
                if (string.IsNullOrWhiteSpace(tableInfo))
                {
                    result = new List<List<string>>() { new List<string>() { string.Empty } };

                    return result;

                }
                // Text table with borders
                if (tableInfo.Contains('║'))
                {
                    result = FromTxtTable(tableInfo, transposeResult: true, includeHeader: false);
                    return result;

                }
                // No borders, rows of tab separated cells
                if (tableInfo.Contains('\n'))
                {
                    result = FromTabSepTable(tableInfo);
                    return result;

                }
                // Single cell
                result = new List<List<string>>() { new List<string>() { tableInfo } };
                return result;

            }

            public static List<List<string>> ToTableFromMatrix(string[,] tableInfo)
            {
                List<List<string>> resTable;
                CreateItems(tableInfo, out resTable);
                return resTable;
            }

            public static List<List<string>> ToTableFromMatrix(object[,] tableInfo)
            {
                List<List<string>> resTable;
                CreateItems(tableInfo, out resTable);
                return resTable;
            }

            /// <summary>
            /// Returns one table for single-table input; otherwise it enumerates the input and
            /// converts each element that is single-table data, skipping the rest. A string counts
            /// as single-table data, so it is never enumerated as chars.
            /// </summary>
            public static List<List<List<string>>> ToTablesFromData(object tableInfo)
            {
                // Assume that what we get is a single table or a container of tables
                List<List<List<string>>> v1 = new List<List<List<string>>>();
                List<List<string>> s2 = null;
                if (IsSingleTableData(tableInfo))
                {
                    s2 = Convert(tableInfo);
                    if (s2 != null)
                    {
                        v1.Add(s2);
                        return v1; // <=====
                    }
                }
                var s1 = tableInfo as System.Collections.IEnumerable;
                if (s1 != null)
                {
                    foreach (var item in s1)
                    {
                        if (IsSingleTableData(item))
                        {
                            s2 = Convert(item);
                            if (s2 != null)
                            {
                                v1.Add(s2);
                            }
                        }
                    }
                }
                return v1;
            }
            // -----
            private static void CreateItems(string[,] matrix, out List<List<string>> items)
            {
                // Rows come from the first dimension of the matrix, and null cells become empty
                // strings.
                items = new List<List<string>>();
                int nrow = (matrix == null) ? 0 : matrix.GetLength(0);
                int ncol = (nrow == 0) ? 0 : matrix.GetLength(1);
                for (int ix1 = 0; ix1 < nrow; ix1++)
                {
                    List<string> row = new List<string>();// row == { 1, 2, 3, 4 }
                    items.Add(row);
                    for (int ix2 = 0; ix2 < ncol; ix2++)
                    {
                        String s1 = matrix[ix1, ix2];
                        if (s1 == null) { s1 = null; s1 = string.Empty; }
                        row.Add(s1);
                    }
                }
            }

            private static void CreateItems(object[,] matrix, out List<List<string>> items)
            {
                items = new List<List<string>>();
                int nrow = (matrix == null) ? 0 : matrix.GetLength(0);
                int ncol = (nrow == 0) ? 0 : matrix.GetLength(1);
                for (int ix1 = 0; ix1 < nrow; ix1++)
                {
                    List<string> row = new List<string>();// row == { 1, 2, 3, 4 }
                    items.Add(row);
                    for (int ix2 = 0; ix2 < ncol; ix2++)
                    {
                        // Non-string cells are converted with ToString.
                        string s1 = ToPart(matrix[ix1, ix2]);
                        if (s1 == null) { s1 = null; s1 = string.Empty; }
                        row.Add(s1);
                    }
                }
            }

            // ---------
            private static string ToPart(object val)
            {
                if (val == null) { return null; }
                string o3 = val as string;
                if (o3 == null) { o3 = val.ToString(); }
                return o3;
            }

            // -------------
            private static List<List<List<string>>> MakeTxtTabSplit(string txtTable, bool transposeResult = true)
            {
                // With exactly two blocks, the body block is transposed back from columns to rows;
                // other block counts are returned unchanged.
                var ljc = MakeTxtTabSplitBase(txtTable);
                if (ljc.Count == 2)
                {
                    var lj = ljc[0];
                    var lc = ljc[1];
                    var lTrans = TransposeTableContent(lc);
                    if (lTrans != null)
                    {
                        List<List<List<string>>> ljTrans = new List<List<List<string>>>() { lj, lTrans };
                        ljc = ljTrans;
                    }
                }
                return ljc;
            }
            /// <summary>
            /// Swaps rows and columns after padding shorter lists with empty cells, which mutates
            /// the input; an empty input is returned as is.
            /// </summary>
            private static List<List<string>> TransposeTableContent(List<List<string>> content)
            {
                int ncount = (content == null) ? 0 : content.Count;
                if (ncount == 0)
                {
                    if (content == null) { content = new List<List<string>>(); }
                    return content;
                }
                int maxLen = content.Max((l) => { return l.Count; });
                // fix any imbalanced
                foreach (var l in content)
                {
                    if (l.Count < maxLen)
                    {
                        while (l.Count < maxLen)
                        {
                            l.Add(string.Empty);
                        }
                    }
                }
                List<List<string>> resultList = new List<List<string>>();
                for (int rix = 0; rix < maxLen; rix++)
                {
                    var resultLine = new List<string>();
                    resultList.Add(resultLine);
                    for (int cix = 0; cix < ncount; cix++)
                    {
                        string cell = content[cix][rix];
                        resultLine.Add(cell);
                    }
                }
                return resultList;
            }

            /// <summary>
            /// Splits box-drawn text into blocks separated by border lines and returns each block
            /// column-major, one list per column holding that column's cell from every row of the
            /// block. For the embedded table, this gives a header block of 2 rows and a body block
            /// of 16.
            /// </summary>
            private static List<List<List<string>>> MakeTxtTabSplitBase(string txtTable)
            {
                if (txtTable == null) return new List<List<List<string>>>(); /* <=== */
                if (string.IsNullOrWhiteSpace(txtTable)) return new List<List<List<string>>>(); /* <=== */

                // Remove known frame corner and junction chars
                string s1 = MakeTxtTabReplace(txtTable);

                // Corners and junctions are gone by now, so every border line starts with ═ and
                // every content line keeps its ║ separators.
                string r1 = s1.Replace("\r\n", "\n");
                var ss = r1.Split(new char[] { '\n' });
                var ss2 = ss.Select((l) => { return l.Trim(); }).ToList();

                // The outer ║ characters are stripped first, so splitting on the inner ones yields
                // exactly the cells.
                var ss3 = ss2.Select((i) => { return i.Trim(new char[] { '║' }).Trim(); }).ToList();
                var l2 = new List<List<string>>();
                // list contains all content items, that is items not deleted
                var r2 = new List<List<List<string>>>();
                // result list of "lists
                var l3 = new List<List<string>>();
                r2.Add(l3);
                // adding and starting new level

                foreach (var li in ss3)
                {
                    // A border line starts a new block only if the current one has rows, so the
                    // top border does not create an empty block.
                    if (li.Length == 0) { continue; }
                    // skiping an emty line
                    if (li.StartsWith("═"))
                    {
                        // Add and restart a level, but never at one before content
                        if (l3.Count > 0)
                        {
                            l3 = new List<List<string>>();
                            r2.Add(l3);
                        }
                    }
                    else
                    {
                        // treat as content and add to current level
                        string[] kk = li.Split(new char[] { '║' });
                        var kk2 = kk.Select((i) => { return i.Trim(); }).ToList();
                        l2.Add(kk2);// _allItems
                        l3.Add(kk2);// _levelItems
                    }
                }


                // The bottom border leaves an empty last block, which is removed here.
                var lastLevel = r2.LastOrDefault();
                if (lastLevel != null)
                {
                    int ix0 = r2.IndexOf(lastLevel);
                    if (ix0 != -1)
                    {
                        if (lastLevel.Count == 0)
                        {
                            r2.RemoveAt(ix0);
                        }
                    }
                }
                // All rows, across every block, are padded to the widest row, so max is the column
                // count for every block.
                int max = (l2.Count == 0) ? 0 : l2.Max((i) => { return i.Count; });
                int min = (l2.Count == 0) ? 0 : l2.Min((i) => { return i.Count; });
                if (min < max)
                {
                    // Pad content lists to width with empty items at end
                    foreach (var l in l2)
                    {
                        if (l.Count < max)
                        {
                            while (l.Count < max)
                            {
                                l.Add(string.Empty);
                            }
                        }
                    }
                }

                List<List<List<string>>> res2 = new List<List<List<string>>>();
                foreach (var level in r2)
                {
                    var l4 = new List<List<string>>();
                    res2.Add(l4);
                    for (int ix = 0; ix < max; ix++)
                    {
                        var l5 = new List<string>();
                        l4.Add(l5);
                        foreach (var l6 in level)
                        {
                            // copy all at level at ix
                            var s3 = l6[ix];
                            l5.Add(s3);
                        }
                    }
                }

                // In blocks after the first, blank cells after the first entry of each column list
                // are removed, and a block whose columns are then all blank is dropped. The first
                // block, the header, is kept as is.
                int ll = res2.Count;
                for (int i = ll - 1; i > 0; i--)
                {
                    var lev = res2[i];
                    int osLen = lev.Count;
                    int notContentCount = 0;
                    for (int j = 0; j < osLen; j++)
                    {
                        var l7 = lev[j];
                        // Rm pad
                        int l7Len = l7.Count;
                        for (int k = l7Len - 1; k >= 1; k--)
                        {
                            var s4 = l7[k];
                            if (string.IsNullOrWhiteSpace(s4))
                            {
                                l7.RemoveAt(k);
                            }
                        }
                        // Rm level if no content, that is, only emty or one empty things..
                        int l8Len = l7.Count;
                        if (l8Len == 1)
                        {
                            var s5 = l7[0];
                            if (string.IsNullOrWhiteSpace(s5))
                            {
                                notContentCount++;
                            }
                        }
                        else if (l8Len == 0)
                        {
                            notContentCount++;
                        }
                    }
                    bool stateLevel = (osLen == notContentCount);
                    // Remeove if all items not content
                    if (stateLevel) { res2.RemoveAt(i); }
                }

                return res2;
            }

            /// <summary>
            /// Deletes the nine corner and junction characters, leaving ═ and ║ for the line and
            /// cell logic.
            /// </summary>
            private static string MakeTxtTabReplace(string originalStr)
            {
                string[,] replaceAll = new string[9, 2]
                {
                    { "╔", string.Empty },
                    { "╠", string.Empty },
                    { "╚", string.Empty },
                    { "╦", string.Empty },
                    { "╬", string.Empty },
                    { "╩", string.Empty },
                    { "╗", string.Empty },
                    { "╣", string.Empty },
                    { "╝", string.Empty }
                };
                string s1 = Replace(originalStr, replaceAll);
                return s1;
            }

            // ---------

            // Replaces all occurences of pairs
            private static string Replace(string originalStr, string[,] replaceData)
            {
                return Replace(originalStr, MatrixToItems(replaceData));
            }

            /// <summary>
            /// Applies each pair in order as a plain string replacement on the previous result;
            /// rows with fewer than two cells or a blank search text are skipped.
            /// </summary>
            private static string Replace(string originalStr, List<List<string>> replaceData)
            {
                string OrigTail = originalStr;
                foreach (var item in replaceData)
                {
                    int icount = item == null ? 0 : item.Count;
                    if (icount < 2) continue;

                    var s1 = item[0];
                    var r1 = item[1];

                    if (string.IsNullOrWhiteSpace(s1)) continue;

                    string s2a = OrigTail;
                    OrigTail = OrigTail.Replace(s1, r1);
                    bool b2 = OrigTail != s2a;
                    // With TraceOn001 set, each replacement that changes the text prints a marker
                    // to the console.
                    if (b2 && TraceOn001)
                    {
                        Console.WriteLine("BP Check it!");
                    }
                }
                return OrigTail;
            }

            // Will create a new list structure
            private static List<List<string>> MatrixToItems(string[,] matrix)
            {
                int nrow = (matrix == null) ? 0 : matrix.GetLength(0);
                int ncol = (nrow == 0) ? 0 : matrix.GetLength(1);
                var items = new List<List<string>>();
                for (int ix1 = 0; ix1 < nrow; ix1++)
                {
                    List<string> row = new List<string>();// row == { 1, 2, 3, 4 }
                    items.Add(row);
                    for (int ix2 = 0; ix2 < ncol; ix2++)
                    {
                        string s1 = matrix[ix1, ix2]; if (s1 == null) { s1 = string.Empty; }
                        row.Add(s1);
                    }
                }
                return items;
            }

            // ----
            public static bool UseHtmlCellJoin = true;
            /// <summary>
            /// Off by default; it turns on the console output in Replace.
            /// </summary>
            private static bool TraceOn001 = false;

        }

    }

}
