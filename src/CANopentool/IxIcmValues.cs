/*
 * Holds sixteen string fields keyed by IxIcmName and converts them to and from three forms: a
 * fixed-layout byte block, a framed text report, and name/value pairs parsed back out of such a
 * report. The layout is not written as code. It is parsed lazily from the box-drawn table in
 * m_ixIcmSpecData through ToTableFromData, and turned into IxIcmItem descriptors that static
 * fields cache in address order. For transfer, each value is written NUL-terminated into its own
 * address range and read back up to the first zero byte. For reports, rows of cells are padded
 * into columns and framed with box-drawing characters, and ParseReportStringToDictionary reads
 * such a frame back by abbreviated name. Bin2StrParser separately splits any byte array into
 * printable and non-printable runs, and the TestIt methods drive these paths by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Globalization;

namespace CANopentool
{
  /// <summary>
  /// 
  /// </summary>
  internal class IxIcmValues
  {
    #region TestIt0

    /// <summary>
    /// [SelectedTest = 6] Just for test
    /// </summary>
    private static int SelectedTest = 6;

    /// <summary>
    /// TestIt0
    /// </summary>
    public static void TestIt()
    {

      // Runs one exercise routine chosen by SelectedTest. With the field at 6 only TestIt06 runs,
      // and any value outside 1 to 6 makes the call do nothing.
      switch (SelectedTest)
      {
        case 1:
          TestItFieldLayout();
          break;
        case 2:
          TestIt02();
          break;
        case 3:
          TestIt03();
          break;
        case 4:
          TestIt04();
          break;
        case 5:
          TestIt05();
          break;
        case 6:
          TestIt06();
          break;
      }
    }

    private static void TestIt06()
    {
      // Builds a fully populated instance in which every value is shorter than its field's byte
      // count, so no value loses characters in transfer. The routine then dumps it, swaps the dump
      // for a fixed framed text and parses that back, which covers both directions of the report
      // format.
      var v0 = new IxIcmValues()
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


      // v1 is the same reference as v0, not a copy, because IxIcmValues is a class.
      var v1 = v0;
      var str1 = v1.AsReportDump;

      // The literal has the shape produced when SelectedReport is 5: two columns, no header, and a
      // border above and below. Only rows containing the vertical bar character carry data, and
      // each of them splits into exactly two cells, name and value.
      str1 = @"

 ╔═════════════════╦════════════════════╗ 
 ║ DATA            ║ 1                  ║ 
 ║ PCB_ART         ║ C000141-23         ║ 
 ║ PCB_SERIAL      ║ 7654321            ║ 
 ║ PCB_REV         ║ A1                 ║ 
 ║ UNIT_SERIAL     ║ 1234567            ║ 
 ║ DATE            ║ 2017-10-05         ║ 
 ║ PROD_REV        ║ 1.0                ║ 
 ║ PROD_ART        ║ C000141-40         ║ 
 ║ WIFI_MAC        ║ 11-11-11-11-11-11  ║ 
 ║ ANALOG_IN       ║ 8                  ║ 
 ║ DIGITAL_IN      ║ 4                  ║ 
 ║ FREQ_IN         ║ 0                  ║ 
 ║ ANALOG_OUTPUTS  ║ 2                  ║ 
 ║ FLASH           ║ 4                  ║ 
 ║ CAN             ║ 1                  ║ 
 ╚═════════════════╩════════════════════╝ 

";


      // Yields a map from abbreviated names such as DATA or WIFI_MAC to their texts. The top and
      // bottom border lines drop out because they contain corner and horizontal characters but no
      // vertical bar.
      var d1 = IxIcmItem.ParseReportStringToDictionary(str1);
      // Translates the abbreviated names to IxIcmName keys and wraps them in a new instance, so
      // str2 is the dump of the parsed values and can be set beside the literal above.
      var v2 = CreateFromReportString(str1);
      var str2 = v2.AsReportDump;
    }

    private static void TestIt05()
    {

      // string.Format without arguments returns the text unchanged. The CRLF in the second message
      // makes it frame as a box of two lines.
      string strFail01 = string.Format("ERROR No connection with IX-unit");

      string strFail02 = string.Format("ERROR ICM-value transfer from\r\nIX-unit failed.");



      // Each message gets its own box, padded to its widest line plus one space. For the two-line
      // message, the 29-character first line sets a column width of 30, and the shorter second
      // line is padded to match.
      string f01 = GetFramedText(strFail01);
      string f02 = GetFramedText(strFail02);

      // Places two CRLF pairs before, between and after the two boxes, so they stand apart as
      // separate blocks in the combined text.
      var sb = new StringBuilder();

      sb.Append("\r\n");
      sb.Append("\r\n");
      sb.Append(f01);
      sb.Append("\r\n");
      sb.Append("\r\n");
      sb.Append(f02);
      sb.Append("\r\n");
      sb.Append("\r\n");

      string str1 = sb.ToString();

    }

    /// <summary>
    /// 
    /// </summary>
    private static void TestIt04()
    {

      // Generates strings one character shorter than each field size: 3 for 4 bytes, 7 for 8, 11
      // for 12, 15 for 16, 19 for 20 and 121 for 122. That is the most each field can hold
      // together with its terminating NUL. The a-variants cycle digits from '1', the b-variants
      // letters from 'A'.
      string a03 = ToStrLenCoded(3, true);
      string b03 = ToStrLenCoded(3, false);
      string a07 = ToStrLenCoded(7, true);
      string b07 = ToStrLenCoded(7, false);
      string a11 = ToStrLenCoded(11, true);
      string b11 = ToStrLenCoded(11, false);
      string a15 = ToStrLenCoded(15, true);
      string b15 = ToStrLenCoded(15, false);
      string a19 = ToStrLenCoded(19, true);
      string b19 = ToStrLenCoded(19, false);
      string a121 = ToStrLenCoded(121, true);

      // Every field is filled to its maximum character count, which is the field's byte count
      // minus one as GetMaxCharCount reports it. Digit and letter patterns alternate so that
      // neighbouring fields can be told apart.
      var val01 = new IxIcmValues()
      {
        DataStructureRevision = a03,
        ArticleNumberPCB = a15,
        SerialNumberPCB = a07,
        RevisionPCB = b07,
        SerialNumberOfUnit = a11,
        ManufacturingDate = b11,
        ProductRevision = a07,
        ProductArticleNumber = a15,
        WifiMacAddress = a19,
        CountAnalogInputs = a03,
        CountDigitalInputs = b03,
        CountFrequencyInputs = a03,
        CountAnalogOutputs = b03,
        SizeOfFlashMemory = a03,
        CountCanInterfaces = b03,
        ReservedForAdditionalFields = a121
      };

      // Same maximum lengths, written as plain digit runs. ReservedForAdditionalFields is not set
      // here, so it keeps whatever the new dictionary holds for it.
      var val99 = new IxIcmValues()
      {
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

      // A realistic set of values, identical to the one in TestIt06. Each value is shorter than
      // its field.
      var val02 = new IxIcmValues()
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

      // Another realistic set in which WifiMacAddress is empty. GetIsValid does not check that
      // field, so this set still counts as valid.
      var val03 = new IxIcmValues()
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
      // The assignments run in order, so s1 ends up referencing val02 and only that set is dumped.
      var s1 = val01;
      s1 = val99;
      s1 = val03;
      s1 = val02;
      var v1 = s1.AsReportDump;
    }

    /// <summary>
    /// 
    /// </summary>
    private static void TestIt03()
    {
      // Generates strings of full field length (a04, a08 and so on) and one shorter (a03 and so
      // on). A full-length string leaves no room for the terminator, so SetStrToBinary replaces
      // its last character with NUL during transfer. For example, a04 "1234" is sent as
      // '1','2','3',0 and read back as "123".
      string a04 = ToStrLenCoded(4, true);
      string b04 = ToStrLenCoded(4, false);
      string a03 = ToStrLenCoded(3, true);
      string b03 = ToStrLenCoded(3, false);
      string a08 = ToStrLenCoded(8, true);
      string b08 = ToStrLenCoded(8, false);
      string a07 = ToStrLenCoded(7, true);
      string b07 = ToStrLenCoded(7, false);
      string a12 = ToStrLenCoded(12, true);
      string b12 = ToStrLenCoded(12, false);
      string a11 = ToStrLenCoded(11, true);
      string b11 = ToStrLenCoded(11, false);
      string a16 = ToStrLenCoded(16, true);
      string b16 = ToStrLenCoded(16, false);
      string a15 = ToStrLenCoded(15, true);
      string b15 = ToStrLenCoded(15, false);
      string a20 = ToStrLenCoded(20, true);
      string b20 = ToStrLenCoded(20, false);
      string a19 = ToStrLenCoded(19, true);
      string b19 = ToStrLenCoded(19, false);
      string c121a = ToStrLenCoded(121, true);
      string c121b = ToStrLenCoded(121, true);

      // ForceNonPrintable is false, so the shorter strings keep their own values. Setting it true
      // makes a03 and b03 full length as well.
      bool ForceNonPrintable = false;

      if (ForceNonPrintable)
      {
        a03 = a04;
        b03 = b04;
      }

      // Every field is filled to its full byte count. This includes ReservedForAdditionalFields,
      // which gets 121 characters against its 122 bytes and therefore still fits.
      var val04 = new IxIcmValues()
      {
        DataStructureRevision =   a04,
        ArticleNumberPCB =        a16,
        SerialNumberPCB =         a08,
        RevisionPCB =             b08,
        SerialNumberOfUnit =      a12,
        ManufacturingDate =       b12,
        ProductRevision =         a08,
        ProductArticleNumber =    a16,
        WifiMacAddress =          a20,
        CountAnalogInputs =       a04,
        CountDigitalInputs =      b04,
        CountFrequencyInputs =    a04,
        CountAnalogOutputs =      b04,
        SizeOfFlashMemory =       a04,
        CountCanInterfaces =      b04,
        ReservedForAdditionalFields = c121b
      };


      // Serializes into a buffer of TransferSize bytes. Because most strings here fill their
      // fields completely, each of those fields loses its last character to the forced NUL on the
      // way.
      var transferValues = val04.TransferValues;
      byte[] TxData = transferValues;

      // The object initializer runs the TransferValues setter, which parses every field of the
      // spec table out of TxData into the new instance's dictionary.
      var rxVal = new IxIcmValues()
      {
        TransferValues = TxData
      };

      // Uses the overloaded == operator, which ends in the value dictionaries' own comparison
      // rather than a reference check.
      var eqq = rxVal == val04;

      System.Console.WriteLine("Are RX==TX? {0}", eqq);
    }

    /// <summary>
    /// 
    /// </summary>
    private static void TestIt02()
    {
      // Same string set as TestIt03. Only the variants one shorter than each field are used below.
      string a04 = ToStrLenCoded(4, true);
      string b04 = ToStrLenCoded(4, false);
      string a03 = ToStrLenCoded(3, true);
      string b03 = ToStrLenCoded(3, false);
      string a08 = ToStrLenCoded(8, true);
      string b08 = ToStrLenCoded(8, false);
      string a07 = ToStrLenCoded(7, true);
      string b07 = ToStrLenCoded(7, false);
      string a12 = ToStrLenCoded(12, true);
      string b12 = ToStrLenCoded(12, false);
      string a11 = ToStrLenCoded(11, true);
      string b11 = ToStrLenCoded(11, false);
      string a16 = ToStrLenCoded(16, true);
      string b16 = ToStrLenCoded(16, false);
      string a15 = ToStrLenCoded(15, true);
      string b15 = ToStrLenCoded(15, false);
      string a20 = ToStrLenCoded(20, true);
      string b20 = ToStrLenCoded(20, false);
      string a19 = ToStrLenCoded(19, true);
      string b19 = ToStrLenCoded(19, false);
      string c121a = ToStrLenCoded(121, true);
      string c121b = ToStrLenCoded(121, true);

      bool ForceNonPrintable = false;

      if (ForceNonPrintable)
      {
        a03 = a04;
        b03 = b04;
      }


      // Each string fits its field exactly with its terminator, so every value passes through
      // transfer unchanged. This holds as long as IncludeReservedInTransfer keeps the reserved
      // block inside the buffer.
      var val04 = new IxIcmValues()
      {
        DataStructureRevision = a03,
        ArticleNumberPCB = a15,
        SerialNumberPCB = a07,
        RevisionPCB = b07,
        SerialNumberOfUnit = a11,
        ManufacturingDate = b11,
        ProductRevision = a07,
        ProductArticleNumber = a15,
        WifiMacAddress = a19,
        CountAnalogInputs = a03,
        CountDigitalInputs = b03,
        CountFrequencyInputs = a03,
        CountAnalogOutputs = b03,
        SizeOfFlashMemory = a03,
        CountCanInterfaces = b03,
        ReservedForAdditionalFields = c121a
      };


      // Serializes with the current reserved setting. With it false the buffer is 128 bytes, and
      // the reserved field is neither written nor read back.
      var transferValues = val04.TransferValues;
      byte[] TxData = transferValues;

      var rxVal = new IxIcmValues()
      {
        TransferValues = TxData
      };

      // Compares the received copy with the original through the overloaded ==.
      var eqq = rxVal == val04;

      System.Console.WriteLine("Are RX==TX? {0}", eqq);
    }

    /// <summary>
    /// 
    /// </summary>
    private static void TestItFieldLayout()
    {
      // Walks every IxIcmName except Undefined in the order Enum.GetValues returns them. It checks
      // that each field starts exactly where the previous one ended, that is at address plus
      // count, so it also reports differences when that order does not match address order.
      IList<IxIcmName> varNames = IxIcmItem.AllVarNames;
      var icmVarLookup = IxIcmItem.IcmVarLookup;
      // Dictionary indexing throws KeyNotFoundException for an enum value that has no row in the
      // spec table.
      var items = varNames.Select(i => icmVarLookup[i]).ToList();


      // Null before the first field, so the first field is never compared with anything.
      int? prevFieldEnd = null;
      foreach (var ci in items)
      {
        // The parsed Address cell; it is 0 when the text cannot be parsed.
        int fieldAddr = ci.Addr;
        if (prevFieldEnd.HasValue)
        {
          int prevEnd = prevFieldEnd.Value;
          if (prevEnd != fieldAddr)
          {
            // Distance between the expected start and the actual start, made positive whatever its
            // sign.
            int next = fieldAddr - prevEnd;
            if (next < 0)
            {
              next = -next;
            }
            // The printed length value is that distance plus one.
            int len1 = 1 + next;
            // A start beyond the previous end is a gap and is printed with the previous end in
            // "0x" hex form. A start before it is an overlap and is printed with the length value
            // only.
            if (prevEnd < fieldAddr)
            {
              int addr1 = prevEnd;
              string addr2 = IxIcmItem.ToAddrStr(addr1);
              System.Console.WriteLine("Hole detected: {0} LEN={1}", addr2, len1);
            }
            else
            {
              System.Console.WriteLine("Overlap detected: {0}", len1);
            }
          }
        }
        // prevFieldEnd is where the previous field ends (exclusive). DATA at 0x0000 with 4 bytes gives 4,
        // which equals PCB_ART's 0x0004, so no gap is reported.
        prevFieldEnd = ci.Addr + ci.Count;
      }

      // The sum of all counts minus one is the last address covered when the fields are
      // contiguous. 4+16+8+8+12+12+8+16+20+6×4+122 = 250, so cTot is 249 and cTotS is "0x00F9".
      var cTot0 = items.Sum(i => i.Count);
      // One less than the byte total, because addresses start at 0.
      var cTot = cTot0 - 1;
      var cTotS = IxIcmItem.ToAddrStr(cTot);
    }


    /// <summary>
    /// 
    /// </summary>
    /// <param name="len"></param>
    /// <param name="useNumbers"></param>
    /// <returns></returns>
    private static string ToStrLenCoded(int len, bool useNumbers = true)
    {
      // Builds a string of len characters from a cycle of ten symbols. Digits start at '1' so the
      // cycle reads 1234567890; letters start at 'A' and cycle A to J. For example, len 12 with
      // letters gives "ABCDEFGHIJAB", and len 3 with digits gives "123".
      char baseChar = useNumbers ? '0' : 'A';
      var sb = new StringBuilder();


      // The offset advances once per character, and modulo 10 keeps each character within the ten
      // symbols after baseChar.
      int offset = useNumbers ? 1 : 0;
      for (int i = 0; i < len; i++)
      {
        // Digit example: offsets 1..10 give '1'..'9' and then '0', because 10 % 10 is 0.
        char c1 = (char)(baseChar + ((offset) % 10));
        offset++;
        sb.Append(c1);
      }

      string result = sb.ToString();

      return result;
    }

    #endregion TestIt0

    #region Instance Props (IxIcmValue)

    /// <summary>
    /// Each of the following properties reads and writes one entry of m_d keyed by the IxIcmName of
    /// the same name. Convert2IxIcmItems finds these properties by the text in the spec table's
    /// Variable Name column, so a property name and its table cell must match exactly.
    /// </summary>
    public string DataStructureRevision
    {
      get { return m_d[IxIcmName.DataStructureRevision]; }
      set { m_d[IxIcmName.DataStructureRevision] = value; }
    }

    public string ArticleNumberPCB
    {
      get { return m_d[IxIcmName.ArticleNumberPCB]; }
      set { m_d[IxIcmName.ArticleNumberPCB] = value; }
    }

    public string SerialNumberPCB
    {
      get { return m_d[IxIcmName.SerialNumberPCB]; }
      set { m_d[IxIcmName.SerialNumberPCB] = value; }
    }

    public string RevisionPCB
    {
      get { return m_d[IxIcmName.RevisionPCB]; }
      set { m_d[IxIcmName.RevisionPCB] = value; }
    }

    public string SerialNumberOfUnit
    {
      get { return m_d[IxIcmName.SerialNumberOfUnit]; }
      set { m_d[IxIcmName.SerialNumberOfUnit] = value; }
    }

    public string ManufacturingDate
    {
      get { return m_d[IxIcmName.ManufacturingDate]; }
      set { m_d[IxIcmName.ManufacturingDate] = value; }
    }

    public string ProductRevision
    {
      get { return m_d[IxIcmName.ProductRevision]; }
      set { m_d[IxIcmName.ProductRevision] = value; }
    }

    public string ProductArticleNumber
    {
      get { return m_d[IxIcmName.ProductArticleNumber]; }
      set { m_d[IxIcmName.ProductArticleNumber] = value; }
    }

    public string WifiMacAddress
    {
      get { return m_d[IxIcmName.WifiMacAddress]; }
      set { m_d[IxIcmName.WifiMacAddress] = value; }
    }

    public string CountAnalogInputs
    {
      get { return m_d[IxIcmName.CountAnalogInputs]; }
      set { m_d[IxIcmName.CountAnalogInputs] = value; }
    }

    public string CountDigitalInputs
    {
      get { return m_d[IxIcmName.CountDigitalInputs]; }
      set { m_d[IxIcmName.CountDigitalInputs] = value; }
    }

    public string CountFrequencyInputs
    {
      get { return m_d[IxIcmName.CountFrequencyInputs]; }
      set { m_d[IxIcmName.CountFrequencyInputs] = value; }
    }

    public string CountAnalogOutputs
    {
      get { return m_d[IxIcmName.CountAnalogOutputs]; }
      set { m_d[IxIcmName.CountAnalogOutputs] = value; }
    }

    public string SizeOfFlashMemory
    {
      get { return m_d[IxIcmName.SizeOfFlashMemory]; }
      set { m_d[IxIcmName.SizeOfFlashMemory] = value; }
    }

    public string CountCanInterfaces
    {
      get { return m_d[IxIcmName.CountCanInterfaces]; }
      set { m_d[IxIcmName.CountCanInterfaces] = value; }
    }

    public string ReservedForAdditionalFields
    {
      get { return m_d[IxIcmName.ReservedForAdditionalFields]; }
      set { m_d[IxIcmName.ReservedForAdditionalFields] = value; }
    }

    /// <summary>
    /// Formats the current values as a framed table of abbreviated names and values in address
    /// order. The layout depends on IxIcmItem's static SelectedReport, and the reserved field is
    /// always left out.
    /// </summary>
    public string AsReportDump
    {
      get
      {
        return IxIcmItem.CreateReportDump(m_d);
      }
    }

    /// <summary>
    /// Wraps any text, line by line, in a one-column box with two spaces of indent. Blank lines
    /// inside the text are kept.
    /// </summary>
    public static string GetFramedText(string text)
    {
      return IxIcmItem.GetFramedText(text);
    }

    /// <summary>
    /// True when DataStructureRevision, ArticleNumberPCB, SerialNumberOfUnit and CountCanInterfaces
    /// are all non-blank. The other twelve fields do not affect the result.
    /// </summary>
    public bool IsValid
    {
      get
      {
        return GetIsValid();
      }
    }
    #endregion Instance Props (IxIcmValue)

    #region Private Fields

    /// <summary>
    /// All field values live in this dictionary, and the transfer, report and equality paths read
    /// it directly. The Values setter replaces the reference instead of copying entries, so a
    /// dictionary passed in stays shared with the caller.
    /// </summary>
    private IxIcmValueDictionary m_d = new IxIcmValueDictionary(null);

    #endregion Private Fields

    #region public Operators and ToString()

    /// <summary>
    /// 
    /// </summary>
    /// <param name="v1"></param>
    /// <param name="v2"></param>
    /// <returns></returns>
    public static bool operator ==(IxIcmValues v1, IxIcmValues v2)
    {
      // Both operators and Equals funnel into EqualsImpl, which settles null and same-reference
      // cases before it touches m_d.
      return EqualsImpl(v1, v2);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="v1"></param>
    /// <param name="v2"></param>
    /// <returns></returns>
    public static bool operator !=(IxIcmValues v1, IxIcmValues v2)
    {
      // Defined as the negation of ==, so the two operators cannot disagree.
      return !(v1 == v2);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object obj)
    {
      // A null argument is never equal to an existing instance.
      if (obj == null)
      {
        return false;
      }

      // A failed cast gives null. The overloaded == against default is true only for null, so
      // objects of other types return false here.
      var v = obj as IxIcmValues;
      if (v == default(IxIcmValues))
      {
        return false;
      }


      // This is the overloaded operator, not a reference check: it tests reference equality and
      // then compares the value dictionaries. The EqualsImpl call below therefore repeats the same
      // comparison for distinct instances.
      if (v == this)
      {
        return true;
      }

      return EqualsImpl(this, v);

    }

    /// <summary>
    /// just to remove warning...
    /// </summary>
    /// <param name="v1"></param>
    /// <param name="v2"></param>
    /// <returns></returns>
    private static bool EqualsImpl(IxIcmValues v1, IxIcmValues v2)
    {
      // Casting to object turns the following == tests into reference comparisons. Without the
      // cast they would call the overloaded operator and recurse back into EqualsImpl.
      object o1 = v1;
      object o2 = v2;
      if (o1 == null && o2 == null)
      {
        return true;

      }
      else if (o1 == null || o2 == null)
      {
        return false;
      }
      else if (o1 == o2)
      {
        return true;
      }

      // Two distinct instances are equal exactly when their dictionaries compare equal under
      // IxIcmValueDictionary's == operator.
      return v1.m_d == v2.m_d;

    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
    #endregion public Operators and ToString()

    #region  Static API

    /// <summary>
    /// 
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static int GetMaxCharCount(IxIcmName name)
    {
      // The largest number of characters a field can carry: its byte count minus the terminating
      // NUL. For example, ArticleNumberPCB's 16 bytes give 15. A name with no spec row gives 0.
      return IxIcmItem.GetMaxCharCount(name);
    }
    #endregion static API

    /// <summary>
    /// The getter creates a new array of TransferSize bytes on every read. The setter parses a
    /// received array into m_d and overwrites every field listed in the spec table, setting a field
    /// to an empty string where its bytes are missing or start with zero.
    /// </summary>
    public byte[] TransferValues
    {
      get 
      {
        byte[] bytesRes;        
        // Every field is written at its address from the spec table; bytes not covered by a value
        // stay 0.
        IxIcmItem.GetTxValues(out bytesRes, m_d);
        return bytesRes;
      }
      set 
      {
        byte[] src = value;
        // A null array is accepted and empties every field.
        IxIcmItem.SetRxValues(m_d, src);
      }
    }


    /// <summary>
    /// 
    /// </summary>
    /// <param name="src"></param>
    /// <returns></returns>
    public static List<string> GetStringsFromBinary(byte[] src)
    {
        return IxIcmItem.GetStringsFromBinary(src);
    }

    /// <summary>
    /// Converts each character to one byte. Null or empty input gives an empty array, and any
    /// encoding selection is reset to 0, so every call takes the same single-byte path.
    /// </summary>
    public static byte[] ToBytes(string str, int charEncodingSelections = 0)
    {
      return IxIcmItem.ToBytes(str, charEncodingSelections);
    }

    /// <summary>
    /// Converts each byte to one character. Bytes below 32 other than 0, and bytes of 127 and
    /// above, become spaces, while zero bytes stay as NUL characters inside the result.
    /// </summary>
    public static string ToStr(byte[] bytes, int charEncodingSelections = 0)
    {
      return IxIcmItem.ToStr(bytes, charEncodingSelections);
    }

    /// <summary>
    /// [get: true] Should "RESERVED" be applicable for
    /// transmission. We need it for testing, but it is
    /// possibly not intended to be transmit (discussion...)
    /// </summary>
    public static bool IncludeReservedInTransfer
    {
      // Static, so it is shared by every instance. Setting it clears the cached TransferSize, so
      // the next transfer uses 250 bytes with the reserved block or 128 without it.
      get { return IxIcmItem.IncludeReservedInTransfer; }
      set { IxIcmItem.IncludeReservedInTransfer = value; }
    }

    /// <summary>
    /// Assigning null installs a new empty dictionary, so m_d is never null afterwards.
    /// </summary>
    public IxIcmValueDictionary Values { get { return m_d; } set { SetValues(value); } }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="abvNameReportString"></param>
    /// <returns></returns>
    public static IxIcmValues CreateFromReportString(string abvNameReportString)
    {
      // Parses framed report text into pairs of abbreviated name and value, keeping the first
      // value for each name. Names are translated through AbvNameEnumLookup and names not in the
      // spec table are dropped. Fields missing from the text are simply absent from the new
      // dictionary.
      Dictionary<string, string> d1 = IxIcmItem.ParseReportStringToDictionary(abvNameReportString);
      Dictionary<IxIcmName, string> d2 = IxIcmItem.ConvertFromAbvName(d1);
      var icmVal = new IxIcmValueDictionary(d2);
      // The object initializer runs the Values setter, so the new instance holds icmVal itself
      // rather than a copy.
      var res = new IxIcmValues { Values = icmVal };
      return res;
    }

    #region Private Methods

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    private bool GetIsValid()
    {
      // Each check treats null, empty and whitespace-only text alike.
      bool isDataStructureRevisionBlank = string.IsNullOrWhiteSpace(DataStructureRevision);
      bool isArticleNumberPCBBlank = string.IsNullOrWhiteSpace(ArticleNumberPCB);
      bool isSerialNumberPCBBlank = string.IsNullOrWhiteSpace(SerialNumberPCB);
      bool isRevisionPCBBlank = string.IsNullOrWhiteSpace(RevisionPCB);
      bool isSerialNumberOfUnitBlank = string.IsNullOrWhiteSpace(SerialNumberOfUnit);
      bool isManufacturingDateBlank = string.IsNullOrWhiteSpace(ManufacturingDate);
      bool isProductRevisionBlank = string.IsNullOrWhiteSpace(ProductRevision);
      bool isProductArticleNumberBlank = string.IsNullOrWhiteSpace(ProductArticleNumber);
      bool isWifiMacAddressBlank = string.IsNullOrWhiteSpace(WifiMacAddress); // Can be empty..
      bool isCountAnalogInputsBlank = string.IsNullOrWhiteSpace(CountAnalogInputs);
      bool isCountDigitalInputsBlank = string.IsNullOrWhiteSpace(CountDigitalInputs);
      bool isCountFrequencyInputsBlank = string.IsNullOrWhiteSpace(CountFrequencyInputs);
      bool isCountAnalogOutputsBlank = string.IsNullOrWhiteSpace(CountAnalogOutputs);
      bool isSizeOfFlashMemoryBlank = string.IsNullOrWhiteSpace(SizeOfFlashMemory);
      bool isCountCanInterfacesBlank = string.IsNullOrWhiteSpace(CountCanInterfaces);
      bool isReservedForAdditionalFieldsBlank = string.IsNullOrWhiteSpace(ReservedForAdditionalFields);

      // Only these four checks decide the result, and the first blank field among them returns
      // false.
      if (isDataStructureRevisionBlank)
      {
        return false;
      }

      if (isArticleNumberPCBBlank)
      {
        return false;
      }

      if (isSerialNumberOfUnitBlank)
      {
        return false;
      }

      if (isCountCanInterfacesBlank)
      {
        return false;
      }


      return true;
    }
    private void SetValues(IxIcmValueDictionary values)
    {
      // Replacing null with a new empty dictionary keeps the property indexers and the transfer
      // code from dereferencing null.
      if (values == default(IxIcmValueDictionary))
      {
        values = new IxIcmValueDictionary(null);
      }
      // Stores the reference itself, with no copy of the entries.
      m_d = values;
    }
    #endregion Private Methods


    /// <summary>
    /// 
    /// </summary>
    private class IxIcmItem
    {
      /// <summary>
      /// 
      /// </summary>
      /// <param name="str"></param>
      /// <param name="charEncodingSelections"></param>
      private static byte[] ToBytesImpl(string str, int charEncodingSelections = 0)
      {
        // Null and empty strings both produce a zero-length array rather than null.
        int totLength = str == null ? 0 : str.Length; // (number of chars in str, zero if str==null)

        if (totLength == 0)
        {
          var bytes = new byte[0];
          return bytes;
        }




        // Any nonzero selection is forced to 0 first, so the following check never returns null
        // and the single-byte mapping is the only one used.
        int encSelection = charEncodingSelections;
        if (encSelection != 0)
        {
          charEncodingSelections = 0;
        }
        encSelection = charEncodingSelections;
        if (encSelection != 0)
        {
          return null;
        }


        // One byte per character through Char2Byte, so the array has the same length as the
        // string.
        var bytes01 = str.Select(c => Char2Byte(c)).ToArray();



        return bytes01;
      }
      /// <summary>
      /// 
      /// </summary>
      /// <param name="bytes"></param>
      /// <param name="charEncodingSelections"></param>
      private static string ToStrImpl(byte[] bytes, int charEncodingSelections = 0)
      {
        // Null and empty arrays both give string.Empty.
        int totLength = bytes == null ? 0 : bytes.Length; // (number of elements in array bytes, could be zero, if bytes==null)

        if (totLength == 0)
        {
          return string.Empty;
        }



        int encSelection = charEncodingSelections;
        if (encSelection != 0)
        {
          charEncodingSelections = 0;
        }
        encSelection = charEncodingSelections;
        if (encSelection != 0)
        {
          return null;
        }





        // Byte2Char with its default keeps 0 as NUL and turns other control bytes and bytes of 127
        // or more into spaces. The result keeps the input length and may contain NULs, unlike
        // GetStrFromBinary, which stops at the first one.
        var chars = bytes.Select(c => Byte2Char(c)).ToArray();
        string res = new string(chars);

        return res;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="src"></param>
      private static void GetTxValuesImpl(out byte[] dst, IxIcmValueDictionary src)
      {
        // The new buffer is zero-filled, so unwritten bytes already act as terminators.
        // TransferSize is 250 with the reserved block and 128 without it.
        uint transferLength = TransferSize;

        var t = new byte[transferLength];

        dst = t;

        // Items come in address order and each writes only inside its own range. With
        // IncludeReservedInTransfer false, the reserved field starts at 0x0080 = 128, past the
        // last index 127, so SetStrToBinary returns without writing it.
        List<IxIcmItem> l = AllIcmItems;
        foreach (var li in l)
        {
          var varName = li.VariableName;
          var addr = li.Addr;
          var count = li.Count;

          // The value comes from the dictionary indexer. A null value writes zeros over the whole
          // field.
          var value = src[varName];

          SetStrToBinary(t, addr, count, value);
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="dst"></param>
      /// <param name="src"></param>
      private static void SetRxValuesImpl(IxIcmValueDictionary dst, byte[] src)
      {
        // A null array counts as length 0, so every field then reads back as an empty string.
        uint srcLength = src == null ? 0 : (uint)src.LongLength;
        uint transferLength = TransferSize;
        byte[] t;

        // Shorter input is copied into a zero-filled buffer of TransferSize bytes, so the fields
        // beyond the received data read as empty; longer input is used as it is. For example, 100
        // received bytes cover 0x00 to 0x63, so WIFI_MAC at 0x54 reads its first 16 bytes from the
        // data and finds zeros after that.
        if (srcLength < transferLength)
        {
          t = new byte[transferLength];
          uint ix;
          for (ix = 0; ix < srcLength; ix++)
          {
            t[ix] = src[ix];
          }
          for (ix = srcLength; ix < transferLength; ix++)
          {
            t[ix] = 0;
          }
          src = t;
        }

        // Every spec field is assigned, so values present in dst before the call are overwritten.
        List<IxIcmItem> l = AllIcmItems;
        foreach (var li in l)
        {
          var varName = li.VariableName;
          var addr = li.Addr;
          var count = li.Count;

          // Reads up to the field's byte count or the first zero byte, whichever comes first.
          var value = GetStrFromBinary(src, addr, count);

          dst[varName] = value;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="dst"></param>
      /// <param name="addr"></param>
      /// <param name="byteCount"></param>
      /// <param name="value"></param>
      private static void SetStrToBinary(byte[] dst, int addr, int byteCount, string value)
      {
        // Writes value into dst[addr .. addr+byteCount-1], clipped to the array. Positions past
        // the value's length get 0, and with MustZeroNulCharTerminatingField set the field's last
        // byte is forced to 0 even when the value fills it.
        int totLengthTx = dst == null ? 0 : dst.Length; // (number of elements in array dst, could be zero, if dst==null)
        int LastIndexTx = totLengthTx - 1; // =-1 if totlength==0 (if we do not start from 0)

        // Start and end are inclusive indexes, so a 4-byte field at 0x0068 spans 0x0068 to 0x006B.
        int startIx = addr; // Start address for written string
        int endIx = startIx + (byteCount - 1); // End address for written string


        // A null value has length 0, so every byte of the field becomes 0.
        int totLengthRx = value == null ? 0 : value.Length; // (number of chars in value, could be zero, if value==null)
        int LastIndexRx = totLengthRx - 1; // =-1 if totlength==0 (if we do not start from 0)

        // A negative start, or one past the end of dst, writes nothing at all.
        if (startIx < 0) // Addr can not be negative (corresponding to zero or (-1) bytes)
        {
          return;
        }
        else if (startIx > LastIndexTx) // We are 'out of bounds'
        {
          return;
        }
        // A field that only partly fits writes only the bytes inside the array, and its forced NUL
        // then lands on the array's last byte.
        if (endIx > LastIndexTx)
        {
          endIx = LastIndexTx; // we have only 'some bytes' to write..
        }



        var sb = new StringBuilder();
        // ixRx runs from 0 upward along with ix. For a 4-byte field and value "12" the bytes are
        // '1','2',0,0. For "1234" the bytes are '1','2','3', and the last position, which would
        // hold '4', becomes 0.
        for (int ix = startIx; ix <= endIx; ix++)
        {
          // NOTE: ixRx can jump 'out of bounds' here...
          int ixRx = ix - startIx;
          // Characters past the end of the value become 0, which pads the rest of the field.
          char c1 = ixRx > LastIndexRx ? (char)0 : value[ixRx];
          if (ix == endIx)
          {
            if (c1 != 0)
            {
              if (MustZeroNulCharTerminatingField)
              {
                c1 = (char)0;
              }
            }
          }
          byte b1 = Char2Byte(c1);
          dst[ix] = b1;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="src"></param>
      /// <param name="addr"></param>
      /// <param name="byteCount"></param>
      /// <returns></returns>
      private static string GetStrFromBinary(byte[] src, int addr, int byteCount)
      {
        // Reads bytes from addr for at most byteCount bytes, clipped to the array, and stops at
        // the first zero byte. A start outside the array gives an empty string.
        int totLength = src == null ? 0 : src.Length; // (number of elements in array src, could be zero, if src==null)
        int LastIndex = totLength - 1; // =-1 if totlength==0 (if we do not start from 0)

        int startIx = addr; // Start address for returned string
        int endIx = startIx + (byteCount - 1); // End address for returned string

        // A negative or out-of-range start yields string.Empty, never null.
        if (startIx < 0) // Addr can not be negative (corresponding to zero or (-1) bytes)
        {
          return string.Empty;
        }
        else if (startIx > LastIndex) // We are 'out of bounds'
        {
          return string.Empty;
        }
        if (endIx > LastIndex)
        {
          endIx = LastIndex; // we have only 'some bytes' to parse..
        }


        var sb = new StringBuilder();
        for (int ix = startIx; ix <= endIx; ix++)
        {
          byte b1 = src[ix];
          // Byte2Char turns control bytes other than 0, and bytes of 127 and above, into spaces,
          // so only a real zero byte ends the string. For example, bytes '1','0',0,'7' in a 4-byte
          // field give "10".
          char c1 = Byte2Char(b1);
          // Anything after the first zero byte in the field is ignored.
          if (c1 == '\0')
          {
            break;
          }
          else
          {
            sb.Append(c1);
          }
        }

        string res = sb.ToString();
        return res;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="c"></param>
      /// <returns></returns>
      private static byte Char2Byte(char c)
      {
        char c1 = c;
        if (c1 < ' ')
        {
          // Invalid...
          c1 = ' ';
        }
        else if (c1 >= 127)
        {
          // Invalid...
          c1 = ' ';
        }
        return (byte)c;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="b"></param>
      /// <returns></returns>
      private static char Byte2Char(byte b, bool spaceForNonPrintable = true)
      {
        // Bytes 127 to 255 become a space, or NUL when spaceForNonPrintable is false.
        char c = (char)b;
        if (c >= 127)
        {
          // Invalid...
          c = spaceForNonPrintable ? ' ' : '\0';
        }
        // Control bytes 1 to 31 get the same treatment, while 0 passes through unchanged as NUL.
        if ((c < ' ') || (c >= 127))
        {
          if (c != '\0')
          {
            // Invalid...
            c = spaceForNonPrintable ? ' ' : '\0';
          }
        }

        return c;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="value"></param>
      /// <returns></returns>
      private static string ToCountStr(int? value)
      {
        // Plain decimal text, or "?" when the count is unknown. The CountN setter uses it to keep
        // CountStr in step.
        string res = !value.HasValue
          ? "?"
          : value.Value.ToString();
        return res;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="value"></param>
      /// <returns></returns>
      private static string ToNumberStr(int? value)
      {
        // Two-digit zero-padded text, so 3 gives "03" and 16 stays "16". Unknown gives "?".
        string res = !value.HasValue
          ? "?"
          : value.Value.ToString().PadLeft(2, '0');
        return res;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="value"></param>
      /// <returns></returns>
      public static string ToAddrStr(int? value)
      {
        // Hex with a 0x prefix and at least four digits, so 20 gives "0x0014" and 250 gives
        // "0x00FA". Null gives six zero characters, "000000".
        string res = value.HasValue
          ? string.Format("0x{0}", value.Value.ToString("X").PadLeft(4, '0'))
          : string.Empty.PadLeft(6, '0');
        return res;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="variableNameStr"></param>
      /// <returns></returns>
      private static IxIcmName? ToVariableName(string variableNameStr)
      {
        // Blank text, or text with no exact, case-sensitive match among the enum names other than
        // Undefined, gives null.
        string str1 = variableNameStr;

        if (string.IsNullOrWhiteSpace(str1))
        {
          return null;
        }

        var strEnumLooup = VarNameEnumLookup;
        IxIcmName en1;
        if (!strEnumLooup.TryGetValue(str1, out en1))
        {
          return null;
        }
        else
        {
          return en1;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="s"></param>
      /// <param name="forceHexParse"></param>
      /// <returns></returns>
      public static int? ToInt(string s, bool forceHexParse = false)
      {
        // Parses through ToLong and rejects anything outside the int range. For example,
        // "0x80000000" is 2147483648 and gives null.
        long? myLong = ToLong(s, forceHexParse);
        if (!myLong.HasValue)
        {
          return null; // ERROR. No result...
        }

        // Comparing in long keeps the bounds test free of overflow before the cast.
        long upperBound = int.MaxValue; // 2147483647...
        long lowerBound = int.MinValue; // -2147483648
        if (myLong.Value < lowerBound)
        {
          // ERROR. Too small..
          return null;
        }
        else if (myLong.Value > upperBound)
        {
          // ERROR. Too large..
          return null;
        }
        return (int)myLong.Value; // -- WE HAVE A VALUE
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="s"></param>
      /// <param name="forceHexParse"></param>
      /// <returns></returns>
      public static uint? ToUInt(string s, bool forceHexParse = false)
      {
        // Same as ToInt for the uint range 0 to 4294967295, so "-1" gives null.
        long? myLong = ToLong(s, forceHexParse);
        if (!myLong.HasValue)
        {
          return null; // ERROR. No result...
        }

        long upperBound = uint.MaxValue; // 4294967295...
        long lowerBound = uint.MinValue; // 0
        if (myLong.Value < lowerBound)
        {
          // ERROR. Too small..
          return null;
        }
        else if (myLong.Value > upperBound)
        {
          // ERROR. Too large..
          return null;
        }
        return (uint)myLong.Value; // -- WE HAVE A VALUE
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="s"></param>
      /// <param name="forceHexParse"></param>
      /// <returns></returns>
      private static long? ToLong(string s, bool forceHexParse = false)
      {
        // Null, empty or whitespace-only text gives null.
        string str1 = s;
        if (string.IsNullOrWhiteSpace(str1))
        {
          return null; // ERROR. No chars...
        }

        // Trimmed so that cells padded with spaces in the spec table parse cleanly.
        str1 = str1.Trim();
        if (string.IsNullOrWhiteSpace(str1))
        {
          return null; // ERROR. No chars...
        }
        int count1 = str1.Length;
        int lastIx = count1 - 1;
        // Any 'x' or 'X' anywhere switches to hex, and only the text after the first one is
        // parsed, so "0x0014" and "x14" both give 20. Without an 'x', forceHexParse parses the
        // whole text as hex, so "10" gives 16.
        int next1 = str1.IndexOf("x", StringComparison.InvariantCultureIgnoreCase);
        bool doParseAsHex = next1 != -1 ? true : forceHexParse;
        if (doParseAsHex)
        {
          string str2;
          if (next1 == -1)
          {
            str2 = str1;
            // Do nothing...
          }
          else
          {
            // Takes everything after the 'x'. For "0x" nothing remains, the empty text fails to
            // parse, and the result is null.
            int nextIx = next1 + 1;
            int lastIx2 = lastIx;
            int count2 = 1 + (lastIx2 - nextIx);
            str2 = (count2 <= 0)
              ? string.Empty
              : str1.Substring(nextIx, count2);
          }

          NumberStyles styles1 = System.Globalization.NumberStyles.HexNumber;
          IFormatProvider formatProvider1 = null;
          long res;
          // HexNumber accepts hex digits with surrounding white space but no sign or prefix. A
          // null provider means the current culture.
          bool parse1 = Int64.TryParse(str2, styles1, formatProvider1, out res); // e.g:"F53F";
          if (!parse1)
          {
            return null; // ERROR. Hex couldn't be parsed..
          }
          return res;
        }
        else
        {
          long resDummy;
          // Decimal parse with the default integer style, which allows a leading sign and
          // surrounding white space.
          bool parse1 = Int64.TryParse(str1, out resDummy);
          if (!parse1)
          {
            return null; // ERROR. Number couldn't be parsed..
          }
          return resDummy;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="parseStr"></param>
      /// <returns></returns>
      public static Dictionary<string, string> ParseReportStringToDictionary(string parseStr)
      {
        // Keeps only two-cell rows with a non-blank name. For example, the row "║ DATA ║ 1 ║"
        // becomes the entry DATA → "1".
        var allItems = ParseReportStringToTuples(parseStr);
        var namedRows = allItems.Where(t => !string.IsNullOrWhiteSpace(t.Item1)).ToList();
        // Grouping first means a repeated name keeps its first value instead of making
        // ToDictionary throw.
        var valuesByName = namedRows.GroupBy(t => t.Item1).ToDictionary(g => g.Key, g => g.Select(i => i.Item2).ToList());
        var firstValueByName = valuesByName.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.First());
        return firstValueByName;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="parseStr"></param>
      /// <returns></returns>
      private static List<Tuple<string, string>> ParseReportStringToTuples(string parseStr)
      {
        // Rows with any other cell count, such as a three-column table or a framed single line,
        // are dropped here.
        var rows = ParseReportString(parseStr);
        var pairRows = rows.Where(i => i.Count == 2);
        var pairs = pairRows.Select(i => new Tuple<string, string>(i[0], i[1]));
        return pairs.ToList();
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="parseStr"></param>
      /// <returns></returns>
      private static List<List<string>> ParseReportString(string parseStr)
      {
        // Null is treated as empty. Only lines containing the vertical bar are kept, so top,
        // separator and bottom borders, which are drawn with other box characters, fall out. Each
        // kept line loses its outer bars and splits on the inner ones, with every cell trimmed.
        string text = parseStr == null ? string.Empty : parseStr;
        string lfText = text.Replace("\r\n", "\n");
        var lines = lfText.Split('\n').ToList();
        // A data line needs at least one vertical bar to survive this filter.
        var tableLines = lines.Where(s => s.Contains('║')).ToList();
        var innerLines = tableLines.Select(s => TrimReportStringLine(s)).ToList();
        var rows = innerLines.Select(s =>
        {
          string[] parts = s.Split('║');
          return parts.Select(t => t.Trim()).ToList();
        }).ToList();

        return rows;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="s"></param>
      /// <returns></returns>
      private static string TrimReportStringLine(string s)
      {
        // Trims white space, then the outer vertical bars, then the white space they enclosed. For
        // example, " ║ DATA ║ 1 ║ " becomes "DATA ║ 1".
        string res01 = s.Trim();
        string res02 = res01.Trim('║');
        string res = res02.Trim();
        return res;
      }
      #region Instance Properties (15)

      /// <summary>
      /// 
      /// </summary>
      public static uint TransferSize
      {
        get
        {
          // Computed once and cached in m_transferSize until IncludeReservedInTransfer changes.
          // The size is the end of the highest-addressed field: with the reserved block, 0x0080 +
          // 122 = 250; without it, CAN at 0x007C with 4 bytes gives 128.
          if (m_transferSize.HasValue) return m_transferSize.Value;

          var itemDescending = AllIcmItemsDescendingAddr.ToList();
          if (!IncludeReservedInTransfer)
          {
            // Drops the first entry of a copy, which is the reserved field because it has the
            // highest address in the spec table. The cached descending list itself stays
            // untouched.
            itemDescending.RemoveAt(0);
          }
          // The field with the highest remaining address decides the size.
          IxIcmItem highest = itemDescending[0];

          int highestAddr = highest.Addr;
          int highestCount = highest.Count;
          int lastByteAddr = highestAddr + (highestCount - 1);
          int size = lastByteAddr + 1;
          m_transferSize = (uint)size;
          return m_transferSize.Value;
        }
      }

      /// <summary>
      /// [get: true] Should "RESERVED" be applicable for
      /// transmission. We need it for testing, but it is
      /// possibly not intended to be transmit (discussion...)
      /// </summary>
      public static bool IncludeReservedInTransfer
      {
        get { return m_includeReservedInTransfer; }
        // Clearing the cache makes TransferSize recompute with the new setting on its next read.
        set { m_includeReservedInTransfer = value; m_transferSize = null; }
      }

      #endregion Instance Properties (15)


      #region Конвертировать в Отчет

      /// <summary>
      /// 
      /// </summary>
      /// <param name="src"></param>
      public static string CreateReportDump(IxIcmValueDictionary src)
      {
        // Builds one row of cells per field in address order, pads and frames the rows through
        // PadReport, then joins each row's cells and ends the row with CRLF.
        List<IxIcmItem> l = AllIcmItems;
      
        // Nuke the Reserved for now...
        l = l.Where(i => i.VariableName != IxIcmName.ReservedForAdditionalFields).ToList();


        var reportList = new List<List<string>>();
        foreach (var li in l)
        {
          var reportLine = GetReportLine(li, src);
          reportList.Add(reportLine);
        }

        // PadReport may add header and border rows, so the list that comes back is longer than the
        // field list.
        reportList = PadReport(reportList);

        // Cells are joined with no separator, because the framing cells already hold the vertical
        // bars and spaces.
        var sList = reportList.Select(i => string.Format("{0}\r\n", string.Join("", i))).ToList();
        string sDump = string.Join("", sList);

        return sDump;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="item"></param>
      /// <param name="src"></param>
      /// <returns></returns>
      private static List<string> GetReportLine(IxIcmItem item, IxIcmValueDictionary src)
      {
        // Prepares every text the layouts might need, then picks the cells for SelectedReport.
        // Layouts 4 and 5 give name and value, 3 adds number and hex address, 2 builds an
        // assignment-like line, and any other value gives the bracketed name, " : " and the quoted
        // value.
        var v1 = item.VariableName;
        var str1 = src[v1];

        int number = item.Number;
        string fieldName = item.FieldName;
        string abvName = item.AbvName;
        string addrS = item.AddrrS;
        int addr = item.Addr;
        int count = item.Count;
        int lastCount = count - 1;

        var numberStr = number.ToString().PadLeft(2, '0');
        var numberCell = string.Format("[{0}]", numberStr);

        var numberSpaced = number.ToString().PadLeft(2, ' ');
        var fieldNameCell = string.Format("[{0}]", fieldName);
        var abvNameCell = string.Format("[{0}]", abvName);
        var quotedValue = string.Format("\"{0}\"", str1);
        var value = string.Format("{0}", str1);
        // Hex address padded to at least two digits, such as 0x04 or 0x7C, unlike the four-digit
        // form AddrrS gives.
        var addrHex = string.Format("0x{0}", addr.ToString("X").PadLeft(2, '0'));
        var addrHexSpaced = string.Format(" {0}", addrHex);
        var countStr = count.ToString().PadLeft(2);
        var maxCharsStr = lastCount.ToString().PadLeft(2);
        // Shows the maximum number of characters as the count minus one. For 16 bytes the cell
        // reads "  15 = 16 - 1   ".
        var maxCharsCell = string.Format("  {0} = {1} - 1   ", maxCharsStr, countStr);
        var abvNamePadded = string.Format("  {0}   ", abvName);

        List<string> items = null;
        // SelectedReport is 5 by default, so the two-cell name and value row is the one produced
        // normally.
        switch (SelectedReport)
        {

          case 5:
          case 4:
            items = new List<string>() { abvName, value };
            break;
          case 3:
            items = new List<string>() { numberSpaced, addrHex, abvName, value };
            break;
          case 2:
            // Produces a line shaped like an initializer entry followed by a comment. For example,
            // DataStructureRevision = "1", then // with the number [01], the address 0x00, the
            // name DATA and "3 = 4 - 1".
            string d1 = $"          {v1}";
            items = new List<string>() { d1, @" = ", quotedValue, @", // ", numberCell, addrHexSpaced, abvNamePadded, maxCharsCell };
            break;
          default:
          case 1:
            string sep1 = " : ";
            items = new List<string>() { abvNameCell, sep1, quotedValue };
            break;
        }

        return items;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="reportList"></param>
      /// <returns></returns>
      private static List<List<string>> PadReport(List<List<string>> reportList)
      {
        // Evens out the row lengths first, because header insertion and padding assume every row
        // has countColumns cells.
        int countColumns;
        EnsureSameColumnLayout(reportList, out countColumns);


        bool frameItems = false;
        bool useHeader = false;


        int paddingOffset = 1;
        // Layout 5 frames without a header. Layouts 4 and 3 frame with a header row. Any other
        // layout stays unframed, with one extra space per column.
        switch (SelectedReport)
        {
          case 5:
            frameItems = true;
            useHeader = false;
            break;
          case 4:
            frameItems = true;
            useHeader = true;
            break;
          case 3:
            frameItems = true;
            useHeader = true;
            break;
        }



        if (useHeader)
        {
          // With a header the padding offset drops to 0. The header is inserted before padding, so
          // its labels count toward the column widths.
          paddingOffset = 0;
          var header01 = new string[countColumns].ToList();
          switch (SelectedReport)
          {
            case 4:
              header01[0] = "NAME";
              header01[1] = "VALUE";
              break;
            case 3:
              header01[0] = " #";
              header01[1] = "ADDR";
              header01[2] = "NAME";
              header01[3] = "VALUE";
              break;
          }

          // The header becomes row 0, which the four-argument PadReport treats as the row to place
          // above the header separator.
          reportList.Insert(0, header01);
        }

        // Does the actual width calculation, padding and optional framing.
        List<List<string>> reportList2 = PadReport(reportList, paddingOffset, frameItems, useHeader);
        return reportList2;
      }

      #endregion Конвертировать в Отчет


      /// <summary>
      /// Passes trimEmpty as false, so blank lines and leading white space stay and the box
      /// reproduces the text line for line.
      /// </summary>
      public static string GetFramedText(string text)
      {

        string res;
        bool trimEmpty = false;
        res = FrameText(text, trimEmpty);
        return res;


      }




      #region Обрамление



      /// <summary>
      /// 
      /// </summary>
      /// <param name="text"></param>
      /// <returns></returns>
      private static string FrameText(string text, bool trimEmpty = true)
      {

        // Null becomes empty, which yields a single empty line and therefore a box around one
        // blank row.
        string text01 = (text == null) ? string.Empty : text;


        string parseStr01 = text01.Replace("\r\n", "\n");
        var TextLines02 = parseStr01.Split('\n').ToList();

        // With trimEmpty each line is trimmed, and the loops below remove empty lines from the
        // start and the end only; empty lines in the middle stay.
        List<string> allTextLines = (!trimEmpty)
          ? TextLines02
          : TextLines02.Select(s => s.Trim()).ToList();

        if (trimEmpty)
        {
          string line1a;
          while (true)
          {
            // Stops when the list is empty or its first line has text. The second loop does the
            // same from the end.
            line1a = (allTextLines.Count > 0) ? allTextLines[0] : null;
            if (line1a == null)
            {
              break;
            }
            else if (line1a.Length == 0)
            {
              allTextLines.RemoveAt(0);
            }
            else
            {
              break;
            }
          }
          while (true)
          {
            line1a = (allTextLines.Count > 0) ? allTextLines[allTextLines.Count - 1] : null;
            if (line1a == null)
            {
              break;
            }
            else if (line1a.Length == 0)
            {
              allTextLines.RemoveAt(allTextLines.Count - 1);
            }
            else
            {
              break;
            }
          }
        }

        // Each line becomes a one-cell row, so that PadReport pads all lines to the widest one
        // plus one space and draws the frame.
        var parseItems03 = allTextLines.Select(t => new List<string>() { t }).ToList();


        int paddingOffset = 1;
        bool frameItems = true;
        bool useHeader = false;
        var parseItems04 = PadReport(parseItems03, paddingOffset, frameItems, useHeader);

        // Every framed row is indented by two spaces. Rows are joined with CRLF and the whole text
        // ends with one more CRLF.
        var parseItems041 = parseItems04.Select(tl => string.Format("  {0}", string.Join("", tl))).ToList();

        var resX0 = string.Join("\r\n", parseItems041);
        var resX = string.Format("{0}\r\n", resX0);

        return resX;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="reportList"></param>
      /// <returns></returns>
      private static List<List<string>> PadReport(List<List<string>> reportList, int paddingOffset, bool frameItems, bool useHeader)
      {

        // Column width is the longest cell plus paddingOffset. With SelectedReport at 5, names up
        // to 14 characters (ANALOG_OUTPUTS) give width 15, and values up to 17 characters (a MAC
        // address) give 18.
        var reportPadding = GetReportPadding(reportList, paddingOffset);

        var returnList2 = reportList.Select(i => PadReportItem(i, reportPadding)).ToList();

        if (frameItems)
        {
          // Border rows use runs of the double horizontal line as wide as each column. Their end
          // pieces and junctions are three characters wide like " ║ ", so corners line up with the
          // cell separators: a width-15 column shows 17 horizontal characters between corner and
          // junction.
          var addItem1o = reportPadding.Select(p => string.Empty.PadRight(p, '═')).ToList();

          var addItemTop = FrameReportItem(addItem1o, "═╦═", " ╔═", "═╗ ");
          var addItemHeader = FrameReportItem(addItem1o, "═╬═", " ╠═", "═╣ ");
          var addItemBottom = FrameReportItem(addItem1o, "═╩═", " ╚═", "═╝ ");

          // Data rows are framed with the default " ║ " before, between and after the cells.
          returnList2 = returnList2.Select(i => FrameReportItem(i)).ToList();
          // The header row stays first and the header separator goes directly under it.
          if (useHeader)
          {
            var headerI = returnList2[0];
            returnList2.RemoveAt(0);
            returnList2.Insert(0, addItemHeader);
            returnList2.Insert(0, headerI);
          }

          // Top and bottom borders are added last, so they enclose the header and every data row.
          returnList2.Insert(0, addItemTop);
          returnList2.Add(addItemBottom);
        }


        return returnList2;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="reportItem"></param>
      /// <returns></returns>
      private static List<string> FrameReportItem(List<string> reportItem,
        string framingSeparator = null, string startSep = null, string endSep = null)
      {

        // Puts startSep before the first cell, framingSeparator between cells and endSep after the
        // last. With no framingSeparator all three become " ║ ", and a null startSep or endSep
        // alone falls back to framingSeparator. For example, cells "A " and "B " become " ║ ", "A
        // ", " ║ ", "B ", " ║ ".
        int count01 = reportItem.Count;
        int lastIndex = count01 - 1;
        var reportItemPadded = new List<string>();

        if (framingSeparator == null)
        {
          framingSeparator = " ║ ";
          startSep = framingSeparator;
          endSep = framingSeparator;
        }
        if (startSep == null)
        {
          startSep = framingSeparator;
        }
        if (endSep == null)
        {
          endSep = framingSeparator;
        }



        // For an empty row the result holds only the two end separators.
        reportItemPadded.Add(startSep);
        for (int ix = 0; ix < count01; ix++)
        {
          bool isLast = (ix == lastIndex);
          string str1 = reportItem[ix];
          reportItemPadded.Add(str1);
          if (!isLast)
          {
            reportItemPadded.Add(framingSeparator);
          }
        }
        reportItemPadded.Add(endSep);

        return reportItemPadded;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="reportItem"></param>
      /// <returns></returns>
      private static List<string> PadReportItem(List<string> reportItem, List<int> padding)
      {
        // Pads each cell on the right to its column's width. Cells beyond the padding list, and
        // cells already wider, stay unchanged, and a null row gives an empty list.
        int count01 = reportItem == null ? 0 : reportItem.Count;
        int count02 = padding == null ? 0 : padding.Count;
        var reportItemPadded = new List<string>();
        for (int ix = 0; ix < count01; ix++)
        {
          string str1 = reportItem[ix];
          string str2 = (ix >= count02)
           ? str1 : str1.PadRight(padding[ix]);
          reportItemPadded.Add(str2);
        }

        return reportItemPadded;
      }



      /// <summary>
      /// 
      /// </summary>
      /// <param name="reportList"></param>
      /// <param name="countColumns"></param>
      private static void EnsureSameColumnLayout(List<List<string>> reportList, out int countColumns)
      {
        // Appends empty strings to every shorter row, changing the lists in place, so all rows
        // match the longest one. countColumns returns that length, or 0 for an empty list.
        int countRows = reportList == null
          ? 0 : reportList.Count;
        countColumns = countRows == 0 ? 0
          : reportList.Max(l => l.Count);

        foreach (var lineL in reportList)
        {
          if (lineL.Count < countColumns)
          {
            while (lineL.Count < countColumns)
            {
              lineL.Add(string.Empty);
            }
          }
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="reportList"></param>
      /// <returns></returns>
      private static List<int> GetReportPadding(List<List<string>> reportList, int offset = 1)
      {
        // Runs the same evening-out first, so the column index below exists in every row; negative
        // offsets are treated as 0.
        int columns;
        EnsureSameColumnLayout(reportList, out columns);
        if (offset < 0)
        {
          offset = 0;
        }

        // Each width is the longest cell of that column plus offset.
        var paddingItems = new int[columns].ToList();
        for (int c = 0; c < columns; c++)
        {
          paddingItems[c] = offset + reportList.Max(l => l[c].Length);
        }
        return paddingItems;
      }
      /// <summary>
      /// 
      /// </summary>
      /// <param name="name"></param>
      /// <returns></returns>
      public static int GetMaxCharCount(IxIcmName name)
      {
        var itemL = GetIcmItem(name);
        if (itemL == default(IxIcmItem)) // null
        {
          return 0;
        }
        // One byte of every field is reserved for the NUL, so a 4-byte field gives 3.
        int count = itemL.Count - 1;

        return count;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="name"></param>
      /// <returns></returns>
      public static IxIcmItem GetIcmItem(IxIcmName name)
      {
        // Returns null instead of throwing when the name has no item. That is the case for
        // IxIcmName.Undefined, which Convert2IxIcmItems never adds.
        var t = IcmVarLookup;
        IxIcmItem res;
        if (t.TryGetValue(name, out res))
        {
          return res;
        }
        else
        {
          return null;
        }



      }

      #endregion Обрамление



      #region Instance Fields (13)

      /// <summary>
      /// When true, the last byte of every written field is forced to 0. A value that fills its
      /// whole field therefore loses its final character in transfer.
      /// </summary>
      private static bool MustZeroNulCharTerminatingField = true;
      /// <summary>
      /// Raw cell texts from the spec table. NumberN, AddrN and CountN parse them on demand.
      /// </summary>
      private string m_numbStr;
      private string m_addrStr;
      private string m_countStr;
      private string m_abvName;
      private string m_fieldName;
      private string m_variableNameStr;

      // NOTE: Not part of Instance State Properties
      private string m_formatDescription;

      /// <summary>
      /// Setting this through IncludeReservedInTransfer also clears m_transferSize; writing the
      /// field directly leaves any cached size in place.
      /// </summary>
      public static bool m_includeReservedInTransfer = true;
      /// <summary>
      /// Null until TransferSize first computes it.
      /// </summary>
      public static uint? m_transferSize = null;

      /// <summary>
      /// Parsed caches for NumbStr, AddrStr and CountStr. Null means not parsed yet, or not
      /// parsable.
      /// </summary>
      public int? m_numberN = null;
      public int? m_addrN = null;
      public int? m_countN = null;

      /// <summary>
      /// The IxIcmValues property whose name equals this item's variable name, found by
      /// Convert2IxIcmItems. It is null when no such property exists.
      /// </summary>
      public PropertyDescriptor PropertyDescriptorForWritingValueAccess;

      /// <summary>
      /// Cached enum value for VariableNameStr, filled by VariableNameN.
      /// </summary>
      public IxIcmName? m_variableNameN = null;

      /// <summary>
      /// Lazily built static caches. Each is filled on its first read and is not rebuilt
      /// afterwards.
      /// </summary>
      private static IList<IxIcmName> m_allVarNames;
      private static Dictionary<string, IxIcmName> m_varNameEnumLookup;
      private static Dictionary<string, IxIcmName> m_abvNameEnumLookup;
      private static Dictionary<IxIcmName, IxIcmItem> m_icmVarLookup;
      private static List<IxIcmItem> m_allIcmItems;
      private static List<IxIcmItem> m_allIcmItemsDescendingAddr;
      private static List<List<string>> m_ixIcmSpecInfo;

      /// <summary>
      /// Chooses the report layout used by GetReportLine and PadReport. The value 5 produces the
      /// two-column framed table without a header seen in TestIt06.
      /// </summary>
      private static int SelectedReport = 5;

      /// <summary>
      /// Layout source. The Address and Count columns place each field in the transfer buffer, and
      /// the Abv Name and Variable Name columns link report names to IxIcmName values. A repeated
      /// abbreviation makes AbvNameEnumLookup throw. A repeated variable name is reported by
      /// IcmVarLookup, which keeps the first.
      /// </summary>
      private static string m_ixIcmSpecData = "\r\n\r\n  ╔═════╦═════════╦════════╦════════════════╦═════════════════════════════════╦═══════════════════════════════╦═══════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╗\r\n  ║ #   ║ Address ║ Count  ║  Abv Name      ║  Field Name                     ║  Variable Name                ║ Format Description                                                                                                        ║\r\n  ║     ║ offset  ║        ║                ║                                 ║                               ║                                                                                                                           ║\r\n  ╠═════╬═════════╬════════╬════════════════╬═════════════════════════════════╬═══════════════════════════════╬═══════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╣\r\n  ║ 01  ║ 0x0000  ║    4   ║ DATA           ║  Data structure revision        ║  DataStructureRevision        ║ ASCII string (4 characters incl. null termination) The revision of the EEPROM data format.                                ║\r\n  ║ 02  ║ 0x0004  ║   16   ║ PCB_ART        ║  PCB article number             ║  ArticleNumberPCB             ║ ASCII string (16 characters incl. null termination)  The article number for non-programmed baseboard PCB.                 ║\r\n  ║ 03  ║ 0x0014  ║    8   ║ PCB_SERIAL     ║  PCB serial number              ║  SerialNumberPCB              ║ ASCII string (8 characters incl.null termination)  The PCB serial number.                                                 ║\r\n  ║ 04  ║ 0x001C  ║    8   ║ PCB_REV        ║  PCB revision                   ║  RevisionPCB                  ║ ASCII string (8 characters incl. null termination) Current revision of baseboard PCB assembly.                            ║\r\n  ║ 05  ║ 0x0024  ║   12   ║ UNIT_SERIAL    ║  Unit serial number             ║  SerialNumberOfUnit           ║ ASCII string (12 characters incl. null termination)  The unit serial number.                                              ║\r\n  ║ 06  ║ 0x0030  ║   12   ║ DATE           ║  Manufacturing date             ║  ManufacturingDate            ║ ASCII string (12 characters incl. null termination)  YYYY-MM-DD when the unit was assembled.                              ║\r\n  ║ 07  ║ 0x003C  ║    8   ║ PROD_REV       ║  Product revision               ║  ProductRevision              ║ ASCII string (8 characters incl. null termination)                                                                        ║\r\n  ║ 08  ║ 0x0044  ║   16   ║ PROD_ART       ║  Product article number         ║  ProductArticleNumber         ║ ASCII string (16 characters incl. null termination)                                                                       ║\r\n  ║ 09  ║ 0x0054  ║   20   ║ WIFI_MAC       ║  Wifi MAC address               ║  WifiMacAddress               ║ ASCII string, six octets separated by ‘-‘. (20 characters incl. null termination)                                         ║\r\n  ║ 10  ║ 0x0068  ║    4   ║ ANALOG_IN      ║  Number of analog inputs        ║  CountAnalogInputs            ║ ASCII string (4 characters incl. null termination)                                                                        ║\r\n  ║ 11  ║ 0x006C  ║    4   ║ DIGITAL_IN     ║  Number of digital inputs       ║  CountDigitalInputs           ║ ASCII string (4 characters incl. null termination)                                                                        ║\r\n  ║ 12  ║ 0x0070  ║    4   ║ FREQ_IN        ║  Number of frequency inputs     ║  CountFrequencyInputs         ║ ASCII string (4 characters incl. null termination)                                                                        ║\r\n  ║ 13  ║ 0x0074  ║    4   ║ ANALOG_OUTPUTS ║  Number of analog outputs       ║  CountAnalogOutputs           ║ ASCII string (4 characters incl. null termination)                                                                        ║\r\n  ║ 14  ║ 0x0078  ║    4   ║ FLASH          ║  Flash size                     ║  SizeOfFlashMemory            ║ ASCII string (4 characters incl. null termination)  Size of flash memory available for logging or data storage, in Mb.    ║\r\n  ║ 15  ║ 0x007C  ║    4   ║ CAN            ║  Number of CAN interfaces       ║  CountCanInterfaces           ║ ASCII string (4 characters incl. null termination)  The number of physical CAN interfaces.                                ║\r\n  ║ 16  ║ 0x0080  ║  122   ║ SPARE          ║  Reserved for additional fields ║  ReservedForAdditionalFields  ║ The Addr space/range 0x0080-0x00F9 is not uesd at the moment                                                              ║\r\n  ╚═════╩═════════╩════════╩════════════════╩═════════════════════════════════╩═══════════════════════════════╩═══════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╝\r\n\r\n";

      #endregion Instance Fields (9)

      #region Instance Properties (18)

      /// <summary>
      /// 
      /// </summary>
      public string NumbStr { get { return m_numbStr; } set { m_numbStr = value; } }

      /// <summary>
      /// 
      /// </summary>
      public string AddrStr { get { return m_addrStr; } set { m_addrStr = value; } }

      /// <summary>
      /// 
      /// </summary>
      public string CountStr { get { return m_countStr; } set { m_countStr = value; } }

      /// <summary>
      /// 
      /// </summary>
      public string AbvName { get { return m_abvName; } set { m_abvName = value; } }

      /// <summary>
      /// 
      /// </summary>
      public string FieldName { get { return m_fieldName; } set { m_fieldName = value; } }

      /// <summary>
      /// 
      /// </summary>
      public string VariableNameStr { get { return m_variableNameStr; } set { m_variableNameStr = value; } }

      /// <summary>
      /// 
      /// </summary>
      public string FormatDescription { get { return m_formatDescription; } set { m_formatDescription = value; } }

      /// <summary>
      /// 
      /// </summary>
      public string AsStr
      {
        get
        {
          // Text such as "[03]<SerialNumberPCB>", which ToString also returns.
          return string.Format("[{0}]<{1}>",
            NumberS, VariableName);
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
        return AsStr;
      }
      #region Conversion Properties (10)

      /// <summary>
      /// 
      /// </summary>
      public int Number
      {
        // 0 when the # cell cannot be parsed.
        get { return !NumberN.HasValue ? 0 : NumberN.Value; }
        set { NumberN = value; }
      }

      /// <summary>
      /// 
      /// </summary>
      public string NumberS
      {
        get { return ToNumberStr(NumberN); }
      }

      /// <summary>
      /// 
      /// </summary>
      public int? NumberN
      {
        get 
        {
          // Parses NumbStr only while nothing is cached. A failed parse is not cached, so the next
          // read tries again.
          if (m_numberN.HasValue) return m_numberN; // Already cached...
          int? iInt = ToInt(NumbStr);
          if (!iInt.HasValue)
          {
            return null;
          }
          m_numberN = iInt;

          return m_numberN;
        }
        set 
        {
          // Keeps the text form in step with the number, so 5 is stored as "05" and null as two
          // spaces.
          m_numberN = value;
          string setVal = value.HasValue
            ? value.ToString().PadLeft(2, '0')
            : string.Empty.PadLeft(2);
          NumbStr = setVal; 
        }
      }
      /// <summary>
      /// 
      /// </summary>
      public int Addr
      {
        // 0 when the Address cell cannot be parsed.
        get { return !AddrN.HasValue ? 0 : AddrN.Value; }
        set { AddrN = value; }
      }

      /// <summary>
      /// 
      /// </summary>
      public string AddrrS
      {
        // Four-digit hex form of the parsed address, such as "0x0014".
        get { return ToAddrStr(AddrN); }
      }

      /// <summary>
      /// 
      /// </summary>
      public int? AddrN
      {
        get 
        {
          // A cell such as "0x0014" goes through ToInt's hex branch and gives 20.
          if (m_addrN.HasValue) return m_addrN; // Already cached...
          int? iInt = ToInt(AddrStr);
          if (!iInt.HasValue)
          {
            return null;
          }
          m_addrN = iInt;

          return m_addrN;
        }
        set
        {
          // Stores the four-digit hex form, so 28 becomes "0x001C".
          m_addrN = value;
          string setVal = ToAddrStr(value);
          AddrStr = setVal;
        }
      }
    
      /// <summary>
      /// 
      /// </summary>
      public int Count
      {
        // 0 when the Count cell cannot be parsed, which makes the field zero bytes long everywhere
        // it is used.
        get { return !CountN.HasValue ? 0 : CountN.Value; }
        set { CountN = value; }
      }

      /// <summary>
      /// 
      /// </summary>
      public string CountS
      {
        get { return ToCountStr(CountN); }
      }

      /// <summary>
      /// 
      /// </summary>
      public int? CountN
      {
        get 
        {
          // Decimal text such as "16" parses to 16 and is cached after the first success.
          if (m_countN.HasValue) return m_countN; // Already cached...
          int? iInt = ToInt(CountStr);
          if (!iInt.HasValue)
          {
            return null;
          }
          m_countN = iInt;

          return m_countN;
        }
        set
        {
          // Stores the plain decimal form, or "?" for null; "?" fails to parse later, so CountN
          // reads back as null.
          m_countN = value;
          string setVal = ToCountStr(value);
          CountStr = setVal;
        }
      }

      #endregion Conversion Properties (3)

      /// <summary>
      /// 
      /// </summary>
      public IxIcmName VariableName
      {
        // Undefined stands for a missing or unknown name, and Convert2IxIcmItems drops such rows.
        get { return !VariableNameN.HasValue ? IxIcmName.Undefined
          : VariableNameN.Value; }
        set { VariableNameN = value; }
      }

      /// <summary>
      /// 
      /// </summary>
      public IxIcmName? VariableNameN
      {
        get
        {
          // The text must match an enum name exactly, for example "SerialNumberPCB".
          if (m_variableNameN.HasValue) return m_variableNameN; // Already cached...
          string str1 = VariableNameStr;
          var iName = ToVariableName(str1);
          if (!iName.HasValue)
          {
            return null;
          }
          m_variableNameN = iName;

          return m_variableNameN;
        }
        set
        {
          m_variableNameN = value;
          // Null clears the text to an empty string.
          string str1 = value.HasValue ? value.ToString() : string.Empty;
          VariableNameStr = str1;
        }
      }



      #endregion Instance Properties (18)

      #region Static Properties (15)

      /// <summary>
      /// 
      /// </summary>
      public static IList<IxIcmName> AllVarNames
      {
        get
        {
          // All enum values except Undefined, in the order Enum.GetValues returns them, which need
          // not be address order.
          if (m_allVarNames == null)
          {

            var varNames01 = Enum.GetValues(typeof(IxIcmName)) as IList<IxIcmName>;
            var varNames03 = varNames01.Where(n => n != IxIcmName.Undefined).ToList();

            m_allVarNames = varNames03;
          }
          return m_allVarNames;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      public static Dictionary<string, IxIcmName> VarNameEnumLookup
      {
        get
        {
          // Maps each enum name's text to its value. The default string comparer makes the lookup
          // case-sensitive.
          if (m_varNameEnumLookup == null)
          {
            var allVarNames = AllVarNames;
            var varNameDict = allVarNames.ToDictionary(val => val.ToString(), val => val);
            m_varNameEnumLookup = varNameDict;
          }
          return m_varNameEnumLookup;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      public static Dictionary<string, IxIcmName> AbvNameEnumLookup
      {
        get
        {
          // Maps the Abv Name column to IxIcmName. ToDictionary throws ArgumentException if two
          // rows share an abbreviation.
          if (m_abvNameEnumLookup == null)
          {
            var all2 = AllIcmItems;
            var abvNameDict = all2.ToDictionary(item => item.AbvName, item => item.VariableName);
            m_abvNameEnumLookup = abvNameDict;
          }
          return m_abvNameEnumLookup;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      public static Dictionary<IxIcmName, IxIcmItem> IcmVarLookup
      {
        get
        {
          if (m_icmVarLookup == null)
          {

            List<IxIcmItem> items = AllIcmItems;
            // Groups items by VariableName so that duplicate rows are reported on the console and
            // the first of each is kept, instead of ToDictionary throwing.
            var dictVarLookup = items.GroupBy(i => i.VariableName).ToDictionary(g => g.Key, g => g.ToList());
            var dictVarLookupProb = dictVarLookup.Where(kvp => kvp.Value.Count > 1).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);



            if (dictVarLookupProb.Count > 0)
            {
              System.Console.WriteLine("IcmVarLookup Data error");
            
              m_icmVarLookup = dictVarLookup.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.First());

            }
            else 
            {
              m_icmVarLookup = items.ToDictionary(i => i.VariableName, i => i);
            }

          }
          return m_icmVarLookup;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      public static List<IxIcmItem> AllIcmItems
      {
        get
        {
          // Parses the spec text into a table, turns the rows into items and orders them by Addr,
          // so transfer and report both walk the fields in address order.
          if (m_allIcmItems == null)
          {
            var itemsString = IxIcmSpecInfo;
            var itemsObj = Convert2IxIcmItems(itemsString);

            var itemsObj2 = itemsObj.OrderBy(i => i.Addr).ToList();
            m_allIcmItems = itemsObj2;
          }
          return m_allIcmItems;
        }
      }



      /// <summary>
      /// 
      /// </summary>
      public static List<IxIcmItem> AllIcmItemsDescendingAddr
      {
        get
        {
          if (m_allIcmItemsDescendingAddr == null)
          {
            // Same items in descending address order; TransferSize reads its first entry.
            List<IxIcmItem> l0 = AllIcmItems;
            List<IxIcmItem> l = l0.OrderByDescending(i => i.Addr).ToList();
            m_allIcmItemsDescendingAddr = l;
          }
          return m_allIcmItemsDescendingAddr;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      public static List<List<string>> IxIcmSpecInfo
      {
        get
        {
          // ToTableFromString sees the vertical bar and goes through FromTxtTable, which returns
          // the 16 data rows without the two-line header.
          if (m_ixIcmSpecInfo == null)
          {
            m_ixIcmSpecInfo= ToTableFromData.ToTableFromString(m_ixIcmSpecData);
          }
          return m_ixIcmSpecInfo;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="abvNameDict"></param>
      public static Dictionary<IxIcmName, string> ConvertFromAbvName(Dictionary<string, string> abvNameDict)
      {

        // Every unknown or blank abbreviation maps to Undefined and is removed. If several names
        // map to one IxIcmName, only the first value is kept. For example, {CAN: "1", FOO: "x"}
        // gives {CountCanInterfaces: "1"}.
        var anyNameDict = abvNameDict.GroupBy(kvp => FromAbvName2IcmName(kvp.Key)).ToDictionary(g => g.Key, g => g.Select(kvp => kvp.Value).ToList());
        var iIxIcmNameDict = anyNameDict.Where(kvp => kvp.Key != IxIcmName.Undefined).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        var sIxIcmNameDict = iIxIcmNameDict.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.First());
        return sIxIcmNameDict;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="itemsFromData"></param>
      /// <returns></returns>
      public static List<IxIcmItem> Convert2IxIcmItems(List<List<string>> itemsFromData)
      {
        // Each row is read by position: number, address, count, abbreviated name, field name,
        // variable name and description. Missing trailing cells become empty strings and empty
        // rows are skipped.
        var itemsObj = new List<IxIcmItem>();
        // Property descriptors of IxIcmValues, looked up by name for each row below.
        var aDescr = TypeDescriptor.GetProperties(typeof(IxIcmValues));

        foreach (var itemL in itemsFromData)
        {
          int count01 = itemL == null ? 0 : itemL.Count;
          if (count01 == 0)
          {
            // Do nothing...
          }
          else
          {
            string numbStr = count01 > 0 ? itemL[0] : string.Empty;
            string addrStr = count01 > 1 ? itemL[1] : string.Empty;
            string countStr = count01 > 2 ? itemL[2] : string.Empty;
            string abvName = count01 > 3 ? itemL[3] : string.Empty;
            string fieldName = count01 > 4 ? itemL[4] : string.Empty;
            string variableNameStr = count01 > 5 ? itemL[5] : string.Empty;
            string formatDescription = count01 > 6 ? itemL[6] : string.Empty;
            var icmItem = new IxIcmItem()
            {
              NumbStr = numbStr,
              AddrStr = addrStr,
              CountStr = countStr,
              AbvName = abvName,
              FieldName = fieldName,
              VariableNameStr = variableNameStr,
              FormatDescription = formatDescription,
            };

            // Rows whose variable name matches no IxIcmName value are reported on the console and
            // left out of the result.
            var vName = icmItem.VariableName;
            if (vName == IxIcmName.Undefined)
            {
              System.Console.WriteLine("Convert2IxIcmItems() Data error");
            }
            else
            {
              string propertyName = icmItem.VariableNameStr;
              // Finds the public IxIcmValues property with the same name; ignoreCase false makes
              // the match case-sensitive. The item keeps null when nothing matches.
              var propertyDescriptor = aDescr.Find(propertyName, false);
              if (propertyDescriptor == null)
              {
                propertyDescriptor = null;
              }
              icmItem.PropertyDescriptorForWritingValueAccess = propertyDescriptor;
              itemsObj.Add(icmItem);
            }
          }
        }

        return itemsObj;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="abvName"></param>
      /// <returns></returns>
      private static IxIcmName FromAbvName2IcmName(string abvName)
      {
        // Blank or unknown abbreviations give Undefined rather than throwing.
        if (string.IsNullOrWhiteSpace(abvName))
        {
          return IxIcmName.Undefined;
        }

        var abvNameDict = AbvNameEnumLookup;
        IxIcmName name;
        if (!abvNameDict.TryGetValue(abvName, out name))
        {
          return IxIcmName.Undefined;
        }
        else
        {
          return name;
        }
      }




      #endregion Static Properties (15)

      #region Static API

      /// <summary>
      /// 
      /// </summary>
      /// <param name="src"></param>
      public static void GetTxValues(out byte[] dst, IxIcmValueDictionary src)
      {
        // Public entry for serialization; dst always receives a new array of TransferSize bytes.
        GetTxValuesImpl(out dst, src);
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="dst"></param>
      /// <param name="src"></param>
      public static void SetRxValues(IxIcmValueDictionary dst, byte[] src)
      {
        SetRxValuesImpl(dst, src);
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="src"></param>
      /// <returns></returns>
      public static List<string> GetStringsFromBinary(byte[] src)
      {
        return IxIcmValues.Bin2StrParser.GetStringsFromBinary(src);
      }

      public static byte[] ToBytes(string str, int charEncodingSelections = 0)
      {
        byte[] res = ToBytesImpl(str, charEncodingSelections);
        return res;
      }

      public static string ToStr(byte[] bytes, int charEncodingSelections = 0)
      {
        string res = ToStrImpl(bytes, charEncodingSelections);
        return res;
      }



      #endregion static API
    }

    #region Bin2Str

    /// <summary>
    /// 
    /// </summary>
    private class Bin2StrParser
    {
      #region FindingPrintables - StateMachine

      /// <summary>
      /// Bin2StrParser walks a byte array once and cuts it into runs of printable bytes (32 to 126)
      /// and runs of other bytes, producing one BinParseItem per run. m_sb collects the current
      /// run's text, with non-printable bytes shown as spaces. m_resBin collects the run's raw
      /// bytes once a nonzero one appears.
      /// </summary>
      private List<BinParseItem> m_resList = new List<BinParseItem>();
      private List<byte> m_resBin = new List<byte>();
      private StringBuilder m_sb = new StringBuilder();
      /// <summary>
      /// Spaces and zero bytes counted in the current run. FinalizeNonPrintable compares the zero
      /// count with the run length.
      /// </summary>
      private int m_spaceCount = 0;
      private int m_zeroCount = 0;



      /// <summary>
      /// 0 before the first byte, 1 inside a printable run, 2 inside a non-printable run.
      /// </summary>
      private int m_state = 0;
      /// <summary>
      /// Current byte and its neighbours. At the ends of the array the missing neighbour is taken
      /// as 0.
      /// </summary>
      private byte m_bCurr = 0;
      private byte m_bBack = 0;
      private byte m_bFw = 0;
      private char m_cCurr = '\0';
      /// <summary>
      /// Per-byte flags derived at the top of each loop pass.
      /// </summary>
      private bool m_prevWasZero = false;
      private bool m_isNonPrintableChar = false;
      private char m_cCurrSpace = '\0';
      /// <summary>
      /// Length and last index of the array being parsed, and the index of the current byte.
      /// </summary>
      private long m_count = 0;
      private long m_lastIndex = 0;
      private long m_currentIndex = 0;
      private byte[] m_src = null;

      public static List<string> GetStringsFromBinary(byte[] src)
      {
        var parseItems = ParseBinary2Items(src);
        
        var parseItems1 = parseItems.Where(t => t.IsPrintable).ToList();
        var parseItems2 = parseItems.Where(t => !t.IsPrintable).ToList();

        var parseItems3 = parseItems.Where(t => !t.HasBinWithNonZero).ToList();
        var parseItems4 = parseItems.Where(t => t.HasBinWithNonZero).ToList();
        
        var parseItems5 = parseItems1.Select(t => t.StrParsed).ToList();


        return null;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="src"></param>
      /// <returns></returns>
      public static List<BinParseItem> ParseBinary2Items(byte[] src)
      {
        // A new parser per call keeps the state of each parse separate.
        var o1 = new Bin2StrParser();
        var res = o1.GetParseItemsFromBinary(src);
        return res;
      }
      /// <summary>
      /// Setting the same state does nothing. Leaving state 1 or 2 clears the run buffers and
      /// counters; leaving state 0 keeps them, so the character appended in state 0 stays part of
      /// the first run.
      /// </summary>
      private int State
      {
        get { return m_state; }
        set
        {
          if (m_state == value)
          {
            return;
          }
          int prevState = m_state;
          m_state = value;
          switch (prevState)
          {
            case 0:
              break;
            case 1:
            case 2:
            default:
              m_sb.Clear();
              m_resBin.Clear();
              m_spaceCount = 0;
              m_zeroCount = 0;
              break;
          }
        }
      }


      /// <summary>
      /// IsAtLastPos is true for the final byte, which then gets 0 as its forward neighbour.
      /// </summary>
      private bool IsAtLastPos { get { return m_currentIndex >= m_lastIndex; } }
      private bool IsAtFirstPos { get { return m_currentIndex == 0; } }
      private static byte ZeroByte { get { return 0; } }
      /// <summary>
      /// 
      /// </summary>
      /// <param name="src"></param>
      private List<BinParseItem> GetParseItemsFromBinary(byte[] src)
      {
        this.m_src = src;
        // Clears results from any earlier call on this instance.
        m_resList.Clear();
        m_resBin.Clear(); // Also cleared in State.Set();
        m_sb.Clear(); // Also cleared in State.Set();
        m_zeroCount++;
        m_spaceCount++;

        long cLen;
        cLen = (m_src == null ? 0 : m_src.LongLength);
        // Null or empty input returns an empty list.
        if (cLen == 0)
        {
          //<<<<<<<<<<<<<<<<<<<<<<<<<
          // STOP PARSING <<<<<<<
          //<<<<<<<<<<<<<<<<<<<<<<<<<
          return m_resList;
        }
        // We parse...
        long lastIx = cLen - 1;

        byte zero01 = ZeroByte;
        m_count = cLen;
        m_lastIndex = lastIx;
        for (long ix = 0; ix < cLen; ix++)
        {
          m_currentIndex = ix;
          m_bCurr = m_src[ix];
          m_bBack = IsAtFirstPos ? zero01 : m_src[ix - 1];
          m_bFw = IsAtLastPos ? zero01 : m_src[ix + 1];
          // With spaceForNonPrintable false, every byte outside 32 to 126 maps to NUL, so
          // m_isNonPrintableChar alone separates the two kinds of run.
          m_cCurr = Byte2Char(m_bCurr, false);
          m_prevWasZero = m_bBack == 0;
          m_isNonPrintableChar = m_cCurr == '\0';
          m_cCurrSpace = m_isNonPrintableChar ? ' ' : m_cCurr;
          // State 0 takes the first byte and enters 1 or 2. In state 1 a non-printable byte closes
          // the printable run and opens a non-printable one; in state 2 a printable byte does the
          // reverse. The Finalize calls set State, which clears the buffers, so they run before
          // the new byte is appended.
          switch (State)
          {
            case 0:
              AppendCurrentChar();
              if (m_isNonPrintableChar)
              {
                AppendInitialBinary();
                State = 2;
              }
              else
              {
                State = 1;
              }
              break;
            case 1:
              if (m_isNonPrintableChar)
              {
                // We have a printable-item collected                
                FinalizePrintable();
                AppendCurrentChar();
                AppendInitialBinary();
              }
              else
              {
                // We continue...
                AppendCurrentChar();
              }
              break;
            case 2:
              if (!m_isNonPrintableChar)
              {
                // We have a non-printable-item collected
                FinalizeNonPrintable();
                AppendCurrentChar();
              }
              else
              {
                // We continue...
                AppendBinary();
                AppendCurrentChar();
              }
              break;
          }
          // Counted after the switch, so the byte that just opened a new run counts toward that
          // run, the counters having been reset when State changed.
          if (m_bCurr == 0)
          {
            m_zeroCount++;
          }
          if (m_cCurr == ' ')
          {
            m_spaceCount++;
          }
        }

        // FINALIZE HERE <<<<<<<<<<<<<<<<<<<<<<<

        int len1;
        // Closes the run still open at the end of the data, if it holds any characters.
        len1 = m_sb.Length;
        if (len1 == 0)
        {
          // No more data to include...
        }
        else
        {
          switch (State)
          {
            case 1:
              FinalizePrintable();
              break;
            case 2:
              FinalizeNonPrintable();
              break;
          }
        }

        return m_resList;
      }
      private void AppendCurrentChar()
      {
        // Non-printable bytes are written as spaces, so m_sb has one character per byte of the
        // run.
        m_sb.Append(m_cCurrSpace);
      }
      private void AppendInitialBinary()
      {
        // The first byte of a non-printable run is stored only when it is nonzero.
        byte curByte = m_bCurr;
        if (curByte != 0)
        {
          m_resBin.Add(curByte);
        }
      }
      private void AppendBinary()
      {
        // Leading zeros are stored only once a nonzero byte follows, and are then back-filled to
        // keep positions aligned. For the run 00 00 05 the first two bytes store nothing, then 05
        // finds two characters already collected and stores 0,0,5.
        byte curByte = m_bCurr;
        if (curByte != 0)
        {
          if (m_resBin.Count == 0)
          {
            int runLength = m_sb.Length;
            if (runLength > 0)
            {
              for (int ix = 0; ix < runLength; ix++)
              {
                m_resBin.Add(0);
              }
            }
          }
          m_resBin.Add(curByte);
        }
        else
        {
          // We only store a zero-byte if there
          // are others present...
          if(m_resBin.Count > 0)
          {
            m_resBin.Add(0);
          }
          
        }
      }
      private void FinalizeNonPrintable()
      {
        // A zero-only run is appended as spaces to the previous printable item's
        // StrIncludingWhite, or becomes an empty printable item if none exists. Any other run
        // becomes a non-printable item holding the spaces and the bytes. Example: for
        // 'A','B',0,0,'C', the item "AB" ends up with StrIncludingWhite "AB  ".
        int sbLen = m_sb.Length;
        var prev = Prev;
        bool prevIsPrintable = PrevWasStringTuple;
        bool prevWasEmpty = PrevWasEmpty;
        byte[] resBin = m_resBin.Count == 0 ? null : m_resBin.ToArray();
        int sCount = m_sb.Length;
        string runText = m_sb.ToString();
        m_sb.Clear();

        // Default to empty string...
        string parseStr = string.Empty;


        // The run is zero-only when every character in it was counted as a zero byte.
        bool isAllZeroRun = sCount == m_zeroCount;
        BinParseItem res = null;
        if (isAllZeroRun)
        {
          if (prevIsPrintable)
          {
            prev.StrIncludingWhite = prev.StrIncludingWhite + runText;
          }
          else
          {
            // No previous printable..
            res = new BinParseItem(parseStr, true, runText, null);
            m_resList.Add(res);
          }
        }
        else
        {
          res = new BinParseItem(runText, false, runText, resBin);
          m_resList.Add(res);
        }

        // Moving to state 1 clears the buffers before the printable byte that ended this run is
        // appended.
        State = 1;
      }

      
      private void FinalizePrintable()
      {
        int sbLen = m_sb.Length;
        string runText = m_sb.ToString();
        m_sb.Clear();
        // The second constructor argument sets IsPrintable. The item is therefore flagged
        // printable exactly when the byte that ended the run is 0.
        bool noBinaryAttached = m_bCurr == 0;
        BinParseItem res = new BinParseItem(runText, noBinaryAttached, runText, null);
        m_resList.Add(res);

        // Moving to state 2 clears the buffers before the caller appends the current non-printable
        // byte.
        State = 2;
      }

      /// <summary>
      /// 
      /// </summary>
      private BinParseItem Prev { get 
      { 
        // The last item produced so far, or null before the first one.
        BinParseItem res = m_resList.Count == 0
          ? null : m_resList[m_resList.Count - 1];
        return res; 
      } }

      /// <summary>
      /// True when the last item is flagged printable, which decides whether a zero-only run can be
      /// attached to it.
      /// </summary>
      private bool PrevWasStringTuple
      {
        get
        {
          var item = Prev;
          if (item != null)
          {
            return item.Item2;
          }
          return false;
        }
      }
      /// <summary>
      /// True when the last item has an empty StrParsed, as the items created for zero-only runs
      /// do.
      /// </summary>
      private bool PrevWasEmpty
      {
        get
        {
          var item = Prev;
          if (item != null)
          {
            var str1 = item.Item1;
            int len = str1 == null ? 0 : str1.Length;
            return len == 0;
          }
          return false;
        }
      }
      #endregion FindingPrintables - StateMachine
      



      /// <summary>
      /// 
      /// </summary>
      /// <param name="b"></param>
      /// <returns></returns>
      private static char Byte2Char(byte b, bool spaceForNonPrintable = true)
      {
        // Same mapping as IxIcmItem's Byte2Char; the parser calls it with spaceForNonPrintable
        // false.
        char c = (char)b;
        if (c >= 127)
        {
          // Invalid...
          c = spaceForNonPrintable ? ' ' : '\0';
        }
        if ((c < ' ') || (c >= 127))
        {
          if (c != '\0')
          {
            // Invalid...
            c = spaceForNonPrintable ? ' ' : '\0';
          }
        }

        return c;
      }
    }

    /// <summary>
    /// One run found by Bin2StrParser. StrParsed is the run's text and IsPrintable its flag.
    /// StrIncludingWhite is the text with any following zero runs added as spaces. BinWithNonZero
    /// holds the raw bytes, kept only for runs that contain a nonzero non-printable byte.
    /// </summary>
    private class BinParseItem
    {
      private string m_strParsed = null;
      private bool? m_isPrintable = null;
      private string m_strIncludingWhite = null;
      private byte[] m_binWithNonZero = null;
      /// <summary>
      /// 
      /// </summary>
      public string StrParsed
      {
        // A null backing string reads as empty, so length checks never see null.
        get { return Get1(m_strParsed); }
        set { Set1(ref m_strParsed, value); }
      }

      /// <summary>
      /// 
      /// </summary>
      public bool IsPrintable
      {
        get { return Get2(m_isPrintable); }
        set { Set2(ref m_isPrintable, value); }
      }

      /// <summary>
      /// 
      /// </summary>
      public string StrIncludingWhite
      {
        get { return Get3(m_strIncludingWhite); }
        set { Set3(ref m_strIncludingWhite, value); }
      }

      /// <summary>
      /// 
      /// </summary>
      public byte[] BinWithNonZero { get { return m_binWithNonZero; } set { m_binWithNonZero = value; } }

      /// <summary>
      /// 
      /// </summary>
      public int LengthBinWithNonZero { get { return BinWithNonZero == null ? 0 : BinWithNonZero.Length; } }
      /// <summary>
      /// 
      /// </summary>
      public bool HasBinWithNonZero { get { return LengthBinWithNonZero > 0; } }
      /// <summary>
      /// 
      /// </summary>
      public bool HasParsedChars { get { return StrLength > 0; } }
      /// <summary>
      /// 
      /// </summary>
      public int StrLength { get { return StrParsed.Length; } }
      /// <summary>
      /// 
      /// </summary>
      public int ParsedLength { get { return StrIncludingWhite.Length; } }



      /// <summary>
      /// 
      /// </summary>
      public string Str { get { return IsPrintable ? StrParsed : string.Empty; } }




      /// <summary>
      /// 
      /// </summary>
      public string TextStr
      {
        get
        {
          // Printable runs show as "<text>" and non-printable runs with text as "*<text>";
          // anything else gives an empty string.
          return IsPrintable ? string.Format("<{0}>", Str)
            : HasParsedChars ? string.Format("*<{0}>", StrParsed)
            : string.Empty;
        }
      }

      /// <summary>
      /// 
      /// </summary>
      public string LengthAndTextStr
      {
        get
        {
          // Prefixes the length of StrIncludingWhite, so a printable "AB" followed by two zero
          // bytes shows "<4><AB>".
          return string.Format("<{0}>{1}", ParsedLength, TextStr);
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
        return LengthAndTextStr;
      }

      // Private helpers...
      private static string Get1(string s) { return s == null ? string.Empty : s; }
      private static bool Get2(bool? b) { return b.HasValue ? b.Value : false; }
      private static string Get3(string s) { return s == null ? string.Empty : s; }

      private static void Set1(ref string s, string value) { s = value; }
      private static void Set2(ref bool? b, bool value) { b = value; }
      private static void Set3(ref string s, string value) { s = value; }

      public BinParseItem() { }
      /// <summary>
      /// Arguments by position: item1 is StrParsed, then IsPrintable, StrIncludingWhite and the
      /// byte array. A missing argument, or one of the wrong type, leaves null or false rather than
      /// throwing.
      /// </summary>
      public BinParseItem(object item1, params object[] itemArgs)
      {

        int count = itemArgs == null ? 0 : itemArgs.Length;

        var item2 = count > 0 ? itemArgs[0] : null;
        var item3 = count > 1 ? itemArgs[1] : null;
        var item4 = count > 2 ? itemArgs[2] : null;

        this.StrParsed = item1 as string;
        this.IsPrintable = item2 is bool ? (bool)item2 : false;
        this.StrIncludingWhite = item3 as string;
        this.BinWithNonZero = item4 as byte[];
      }

      /// <summary>
      /// Tuple-style names that the parser's Prev checks use.
      /// </summary>
      public string Item1 { get { return StrParsed; } }
      public bool Item2 { get { return IsPrintable; } }
      public string Item3 { get { return StrIncludingWhite; } }
      public byte[] Item4 { get { return BinWithNonZero; } }
    }
    #endregion Bin2Str


    /// <summary>
    /// 
    /// </summary>
    public static class ToTableFromData
    {
      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      /// <param name="listOfTableInfo"></param>
      public static void Convert(
        object tableInfo,
        out List<List<List<string>>> listOfTableInfo)
      {
        // Turns several table shapes into lists of rows of cell strings; the box-drawn text path
        // is the one the field layout uses. This overload collects one or more tables into
        // listOfTableInfo, and puts a single SwConversionError cell there when nothing converts.
        listOfTableInfo = new List<List<List<string>>>();
        var singleTable = tableInfo as List<List<string>>;
        if (singleTable != null)
        {
          listOfTableInfo.Add(singleTable);
          return;
        }

        var tableList = tableInfo as List<List<List<string>>>;
        if (singleTable != null)
        {
          listOfTableInfo = tableList;
          return;
        }

        // A string is converted as one table by Convert(object), which picks the parser from the
        // text's format.
        string tableStr = tableInfo as string;
        if (tableStr != null)
        {
          AddTableInfoFromString(tableStr, listOfTableInfo);
          return;
        }

        // Any other object goes through ToTablesFromData, and an empty result there counts as
        // failure.
        var tables = ToTablesFromData(tableInfo);
        if (tables != null)
        {
          if (tables.Count == 0)
          {
            tables = null;
          }
        }
        if (tables != null)
        {

          foreach (var ti in tables)
          {
            listOfTableInfo.Add(ti);
          }
          return;
        }

        // Marker table for input that no converter accepts.
        listOfTableInfo.Add(new List<List<string>>() { new List<string>() { "SwConversionError" } });
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableString"></param>
      /// <param name="listOfTableInfo"></param>
      private static void AddTableInfoFromString(string tableString, List<List<List<string>>> listOfTableInfo)
      {
        var res1 = Convert(tableString);
        listOfTableInfo.Add(res1);
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      /// <returns></returns>
      public static bool IsSingleTableData(object tableInfo)
      {
        // NOTE: A string can implement IList<char>
        // and we do not want to translate into these...

        if (tableInfo == null)
        {
          return false;
        }

        // A string counts as one table, even though it is also a sequence of chars, so the
        // enumerable scan in ToTablesFromData never splits it into characters.
        if (tableInfo is string)
        {
          return true;
        }

        if (tableInfo is IList<string>)
        {
          return true;
        }

        if (tableInfo is List<List<string>>)
        {
          return true;
        }

        if (tableInfo is IList<IList<string>>)
        {
          return true;
        }

        if (tableInfo is string[, ])
        {
          return true;
        }

        if (tableInfo is object[, ])
        {
          return true;
        }

        return false;

      }
      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      public static List<List<string>> FromTxtTable(
        string tableInfo, bool transposeResult = true, bool includeHeader = false)
      {

        // With transposeResult, MakeTxtTabSplit returns a header section as column lists and the
        // body as rows. If exactly these two sections exist and every body row has one cell per
        // header column, the body rows come back, headed by the joined header only when
        // includeHeader is set. For the spec table that is 16 rows of 7 cells.
        List<List<List<string>>> res0 = MakeTxtTabSplit(tableInfo, transposeResult);

        List<List<string>> rowResult = null;
        if (transposeResult)
        {
          if (res0.Count == 2)
          {
            var header01 = res0[0];
            var content02 = res0[1];
            // Header cells spanning two text lines become one string; the Address and offset lines
            // give "Address", CRLF, "offset".
            var header02 = header01.Select(i => JoinMultiLineCell(i)).ToList();

            int countHeader01 = header02.Count;
            int maxCount02 = content02.Max(i => i.Count);
            int minCount02 = content02.Min(i => i.Count);



            bool hasCellCountMismatch = (countHeader01 != maxCount02)
              || (countHeader01 != minCount02);



            // Body rows whose cell count differs from the header's make the method fall back to
            // the generic result below.
            if (!hasCellCountMismatch)
            {
              rowResult = new List<List<string>>();

              if (includeHeader)
              {
                rowResult.Add(header02);
              }
              rowResult.AddRange(content02);
            }
          }
        }
        if (rowResult == null)
        {
          // Fallback: each section becomes one row whose cells are its lists joined line by line.
          var res1 = res0.Select(i1 => i1.Select(i2 => JoinMultiLineCell(i2)).ToList()).ToList();
          return res1;
        }
        else
        {
          return rowResult;
        }



      }



      /// <summary>
      /// 
      /// </summary>
      /// <param name="multiLineCell"></param>
      private static string JoinMultiLineCell(List<string> multiLineCell)
      {
        // Trims each line and drops empty lines at the start and the end, then joins the rest with
        // CRLF. For example, "#" above an empty line gives "#". Null or empty input gives an empty
        // string.
        int len0 = multiLineCell == null ? 0 : multiLineCell.Count;
        if (len0 == 0)
        {
          return string.Empty;
        }
        var listMl = multiLineCell.Select(i => i == null ? string.Empty : i.Trim()).ToList();

        bool doReform = false;
        while (listMl.Count > 0)
        {
          if (listMl[0].Length == 0)
          {
            if (!doReform)
            {
              doReform = true;
            }
            listMl.RemoveAt(0);
          }
          else
          {
            break;
          }
        }
        int index = 0;
        while (listMl.Count > 0)
        {
          index = (listMl.Count - 1);
          if (listMl[index].Length == 0)
          {
            if (!doReform)
            {
              doReform = true;
            }
            listMl.RemoveAt(index);
          }
          else
          {
            break;
          }
        }



        // When nothing was dropped, the original untrimmed lines are joined instead.
        if (doReform)
        {
          multiLineCell = listMl;
        }

        return string.Join("\r\n", multiLineCell);
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      public static string ToTabSepTableString(object tableInfo)
      {
        List<List<string>> content = Convert(tableInfo);


        // Rows are joined with CRLF and cells with a tab.
        string res = string.Join(
          "\r\n",
          content.Select(rowItem => string.Join("\t", rowItem)));

        return res;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      public static List<List<string>> FromTabSepTable(string tableInfo)
      {
        // Null or blank input gives an empty list.
        if (tableInfo == null)
        {
          return new List<List<string>>();
        }
        if (string.IsNullOrWhiteSpace(tableInfo))
        {
          return new List<List<string>>();
        }





        // Ensure we have only <LF> line ends....
        string txtTab = tableInfo.Replace("\r\n", "\n");


        // Each line is trimmed and split on tabs, with every cell trimmed. A trailing line break
        // produces a last row holding one empty cell.
        string[] linesP = txtTab.Split(new char[] { '\n' });
        var lines1 = linesP.Select(s => s.Trim()).ToList();
        var txtRows = lines1.Select(
          row =>
          {
            var strItems = row.Split(new char[] { '\t' });
            var strItemz = strItems.Select(s => s.Trim()).ToList();
            return strItemz;
          }).ToList();

        // Short rows are padded with empty cells so that every row has the same count.
        int maxCellCount = txtRows.Count == 0 ? 0 : txtRows.Max(i => i.Count);
        int minCellCount = txtRows.Count == 0 ? 0 : txtRows.Min(i => i.Count);

        // We make it square....
        bool isSquare = (maxCellCount == minCellCount);

        if (!isSquare)
        {
          foreach (var li in txtRows)
          {
            if (li.Count < maxCellCount)
            {
              while (li.Count < maxCellCount)
              {
                li.Add(string.Empty);
              }
            }
          }
        }


        return txtRows;
      }
      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      /// <returns></returns>
      public static List<List<string>> Convert(object tableInfo)
      {
        // Dispatches on the runtime type with the string check first. Any type not handled returns
        // null.
        List<List<string>> res = null;


        string tabInfoStr = tableInfo as string;
        if (tabInfoStr != null)
        {
          res = ToTableFromString(tabInfoStr);
          return res;
        }


        var tableInfoT1 = tableInfo as IList<string>;
        if (tableInfoT1 != null)
        {
          // A flat list of strings becomes one cell per row.
          res = tableInfoT1.Select(i => new List<string> { i }).ToList();
          return res;
        }




        var tableInfoT3 = tableInfo as List<List<string>>;
        if (tableInfoT3 != null)
        {
          // Returned as the same list object, not a copy, so later padding changes the caller's
          // lists.
          res = tableInfoT3;
          return res;
        }

        var tableInfoT4 = tableInfo as IList<IList<string>>;
        if (tableInfoT4 != null)
        {
          // Each inner list is copied into a new List<string>.
          res = tableInfoT4.Select(i => i.ToList()).ToList();
          return res;
        }

        var tableInfoT5 = tableInfo as string[,];
        if (tableInfoT5 != null)
        {
          res = ToTableFromMatrix(tableInfoT5);
          return res;
        }


        var tableInfoT6 = tableInfo as object[,];
        if (tableInfoT6 != null)
        {
          res = ToTableFromMatrix(tableInfoT6);
          return res;
        }

        return res;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="strData"></param>
      /// <returns></returns>
      private static string EnsureNoTabs(
        string strData)
      {
        // Each tab becomes two spaces.
        int tabIndex = strData.IndexOf('\t');
        if (tabIndex != -1)
        {
          string strL = strData.Replace("\t", "  ");
          strData = strL;
        }

        return strData;
      }
      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      /// <returns></returns>
      public static List<List<string>> ToTableFromString(
        string tableInfo)
      {


        // Tabs become two spaces before the format checks. Null gives an empty table and blank
        // text a single empty cell. Text with a vertical bar is read as a box table, text with a
        // newline goes to FromTabSepTable, and anything else becomes one cell.
        int tabIndex = tableInfo == null ? -1 : tableInfo.IndexOf('\t');
        if (tabIndex != -1)
        {
          tableInfo = EnsureNoTabs(tableInfo);
        }


        List<List<string>> items = null;
        if (tableInfo == null)
        {
          items = new List<List<string>>();
          return items;
        }
        if (string.IsNullOrWhiteSpace(tableInfo))
        {
          items = new List<List<string>>() { new List<string>() { string.Empty } };
          return items;
        }

        // The vertical bar test comes before the newline test, because a box table also spans
        // several lines.
        if (tableInfo.Contains('║'))
        {
          items = FromTxtTable(tableInfo);
          return items;
        }

        if (tableInfo.Contains('\n'))
        {
          items = FromTabSepTable(tableInfo);
          return items;
        }


        items = new List<List<string>>() { new List<string>() { tableInfo } };
        return items;



      }

      #region Matrix => ToTable

      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      /// <returns></returns>
      public static List<List<string>> ToTableFromMatrix(string[,] tableInfo)
      {
        // Copies a string matrix row by row into lists.
        List<List<string>> items;
        CreateItems(tableInfo, out items);
        return items;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      /// <returns></returns>
      public static List<List<string>> ToTableFromMatrix(object[,] tableInfo)
      {
        List<List<string>> items;
        CreateItems(tableInfo, out items);
        return items;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="tableInfo"></param>
      /// <returns></returns>
      public static List<List<List<string>>> ToTablesFromData(object tableInfo)
      {
        // A single table comes back as a one-element list. Any other enumerable is scanned, and
        // each element that is a single table and converts is added; anything else gives an empty
        // list.
        var items = new List<List<List<string>>>();

        List<List<string>> item02 = null;





        if (IsSingleTableData(tableInfo))
        {
          item02 = Convert(tableInfo);
          if (item02 != null)
          {
            items.Add(item02);
            return items;
          }
        }

        // Elements that are not single tables, or that convert to null, are skipped rather than
        // stopping the scan.
        var tableInfoItemType0 = tableInfo as System.Collections.IEnumerable;
        if (tableInfoItemType0 != null)
        {
          foreach (var tiLoop in tableInfoItemType0)
          {
            if (!IsSingleTableData(tiLoop)) continue;
            item02 = Convert(tiLoop);
            if (item02 == null) continue;
            items.Add(item02);
          }
        }

        return items;
      }

      #endregion Matrix => ToTable


      #region Object[,] => ToTable

      /// <summary>
      /// 
      /// </summary>
      /// <param name="matrix"></param>
      /// <param name="items"></param>
      private static void CreateItems(string[,] matrix, out List<List<string>> items)
      {
        items = new List<List<string>>();

        int rowsL, rowsH, colL, colH;

        // Rows come from dimension 0 and columns from dimension 1. A null matrix, or one with no
        // rows, gives an empty list, and null cells become empty strings.
        rowsL = matrix == null ? 0 : matrix.GetLength(0);
        rowsH = rowsL == 0 ? 0 : matrix.GetLength(0);
        colL = rowsH == 0 ? 0 : matrix.GetLength(1);
        colH = colL;

        int rows, cols;


        rows = rowsH;
        cols = colH;

        for (int r = 0; r < rows; r++)
        {
          var rowItems = new List<string>();
          items.Add(rowItems);


          for (int c = 0; c < cols; c++)
          {
            var valInfoItem = matrix[r, c];
            if (valInfoItem == null)
            {
              valInfoItem = null;
              valInfoItem = string.Empty;
            }
            rowItems.Add(valInfoItem);
          }
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="matrix"></param>
      /// <param name="items"></param>
      private static void CreateItems(object[,] matrix, out List<List<string>> items)
      {
        items = new List<List<string>>();

        int rowsL, rowsH, colL, colH;

        rowsL = matrix == null ? 0 : matrix.GetLength(0);
        rowsH = rowsL == 0 ? 0 : matrix.GetLength(0);
        colL = rowsH == 0 ? 0 : matrix.GetLength(1);
        colH = colL;

        int rows, cols;


        rows = rowsH;
        cols = colH;

        for (int r = 0; r < rows; r++)
        {
          var rowItems = new List<string>();
          items.Add(rowItems);


          for (int c = 0; c < cols; c++)
          {
            // ToPart uses ToString for cells that are not strings, so a boxed 5 becomes "5".
            var valInfoItem = ToPart(matrix[r, c]);
            if (valInfoItem == null)
            {
              valInfoItem = null;
              valInfoItem = string.Empty;
            }
            rowItems.Add(valInfoItem);
          }
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="val"></param>
      private static string ToPart(object val)
      {
        // Null stays null here, and the caller then stores an empty string.
        if (val == null)
        {
          return null;
        }
        var valStr = val as string;
        if (valStr == null)
        {
          valStr = val.ToString();
        }
        return valStr;
      }
      #endregion Object[,] => ToTable



      #region Make TxtTab Split



      /// <summary>
      /// 
      /// </summary>
      /// <param name="txtTable"></param>
      private static List<List<List<string>>> MakeTxtTabSplit(string txtTable, bool transposeResult = true)
      {
        // When the text has exactly two sections, the body is transposed back from columns to rows
        // while the header stays as column lists. FromTxtTable can then join each header column's
        // lines into one label.
        List<List<List<string>>> items01 = MakeTxtTabSplitBase(txtTable);
        if (items01.Count == 2)
        {
          var header01 = items01[0];
          var content01 = items01[1];
          var contentT01 = TransposeTableContent(content01);
          if (contentT01 != null)
          {
            List<List<List<string>>> items02 = new List<List<List<string>>>() { header01, contentT01 };
            items01 = items02;
          }

        }
        return items01;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="content"></param>
      /// <returns></returns>
      private static List<List<string>> TransposeTableContent(List<List<string>> content)
      {
        // A null input gives an empty list, and an empty one is returned as it is.
        int rowsL = content == null ? 0 : content.Count;
        if (rowsL == 0)
        {
          if (content == null) content = new List<List<string>>();
          return content;
        }

        int maxCount = content.Max(l => l.Count);
        foreach (var li in content)
        {
          if (li.Count < maxCount)
          {
            while (li.Count < maxCount)
            {
              li.Add(string.Empty);
            }
          }
        }
        var newListTab = new List<List<string>>();
        // Pads the rows to equal length, then swaps rows and columns, so content[r][c] becomes
        // result[c][r].
        for (int cix = 0; cix < maxCount; cix++)
        {
          var transposedItems = new List<string>();
          newListTab.Add(transposedItems);
          for (int rix = 0; rix < rowsL; rix++)
          {
            var tabCell = content[rix][cix];
            transposedItems.Add(tabCell);
          }
        }
        return newListTab;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="txtTable"></param>
      private static List<List<List<string>>> MakeTxtTabSplitBase(string txtTable)
      {
        // Null or blank text gives no sections.
        if (txtTable == null)
        {
          return new List<List<List<string>>>();
        }

        if (string.IsNullOrWhiteSpace(txtTable))
        {
          return new List<List<List<string>>>();
        }




        // Corner and junction characters are removed first. A border line then reduces to a run of
        // horizontal lines, and a data line keeps only its vertical bars.
        var txtTab1 = MakeTxtTabReplace(txtTable);
        // Ensure we have only <LF> line ends....
        var txtTab2 = txtTab1.Replace("\r\n", "\n");
        var lines = txtTab2.Split('\n').ToList();
        var trimmedLines = lines.Select(l => l.Trim()).ToList();
        var innerLines = trimmedLines.Select(i => i.Trim('║').Trim()).ToList();
        var txtRows = new List<List<string>>();
        var txtRowsSeq = new List<List<List<string>>>();
        var txtRowsCurr = new List<List<string>>();
        txtRowsSeq.Add(txtRowsCurr);
        // Rows between horizontal borders form a section. For the spec table, the two header lines
        // form one section and the 16 data rows another. A border right at the start, or right
        // after another border, opens no empty section.
        foreach (var li in innerLines)
        {
          if (li.Length == 0)
          {
            // Do nothing...
            continue;
          }
          if (li.StartsWith("═"))
          {
            // Separator line starts a new section
            if (txtRowsCurr.Count > 0)
            {
              txtRowsCurr = new List<List<string>>();
              txtRowsSeq.Add(txtRowsCurr);
            }
            continue;
          }

          var strItems = li.Split('║');
          var cells = strItems.Select(i => i.Trim()).ToList();
          txtRows.Add(cells);
          txtRowsCurr.Add(cells);
        }



        // The bottom border leaves an empty final section, which is removed here.
        var lastSection = txtRowsSeq.LastOrDefault();
        if (lastSection != null)
        {
          int lastSectionIndex = txtRowsSeq.IndexOf(lastSection);
          if (lastSectionIndex != -1)
          {
            if (lastSection.Count == 0)
            {
              txtRowsSeq.RemoveAt(lastSectionIndex);
            }
          }
        }

        // Pads every row to the widest row so that each section can be read by column index.
        int cRowsMax = txtRows.Count == 0 ? 0 : txtRows.Max(i => i.Count);
        int cRowsMin = txtRows.Count == 0 ? 0 : txtRows.Min(i => i.Count);
        var cRowsMax1 = cRowsMax;

        // We make it square....
        bool isSquare = (cRowsMin == cRowsMax);

        if (!isSquare)
        {
          foreach (var li in txtRows)
          {
            if (li.Count < cRowsMax)
            {
              while (li.Count < cRowsMax)
              {
                li.Add(string.Empty);
              }
            }
          }
        }


        // Turns each section into column lists: for column cix, the list holds that cell from
        // every row of the section. The header section thus becomes seven lists of two lines each.
        var txtRowsSeq2 = new List<List<List<string>>>();
        foreach (var section in txtRowsSeq)
        {
          var txtRowsNew = new List<List<string>>() { };
          txtRowsSeq2.Add(txtRowsNew);
          for (int cix = 0; cix < cRowsMax1; cix++)
          {
            var valInfoItems1 = new List<string>();
            txtRowsNew.Add(valInfoItems1);
            foreach (var sList in section)
            {
              var valInfoItem = sList[cix];
              valInfoItems1.Add(valInfoItem);
            }
          }
        }

        int countSeq = txtRowsSeq2.Count;

        // For every section after the first, blank entries after the first are removed from each
        // list. A section whose lists are then all blank is dropped; the first section is never
        // dropped.
        for (int six = (countSeq - 1); six > 0; six--)
        {

          var sTableInfo = txtRowsSeq2[six];
          int rows = sTableInfo.Count;

          int countEmptyRows = 0;
          for (int rix = 0; rix < rows; rix++)
          {
            var rowItems = sTableInfo[rix];

            int cTableItems = rowItems.Count;
            for (int cix = cTableItems - 1; cix >= 1; cix--)
            {
              var rowItemCell = rowItems[cix];
              if (string.IsNullOrWhiteSpace(rowItemCell))
              {
                rowItems.RemoveAt(cix);
              }
            }

            int rowItemLen = rowItems.Count;
            if (rowItemLen == 1)
            {
              var rowItemCell = rowItems[0];
              if (string.IsNullOrWhiteSpace(rowItemCell))
              {
                countEmptyRows++;
              }
            }
            else if (rowItemLen == 0)
            {
              countEmptyRows++;

            }



          }
          bool hasOnlyEmptyRows = rows == countEmptyRows;
          if (hasOnlyEmptyRows)
          {
            txtRowsSeq2.RemoveAt(six);
          }


        }


        return txtRowsSeq2;
      }

      /// <summary>
      /// Removes the box-drawing corner and junction characters.
      /// </summary>
      /// <param name="originalStr"></param>
      /// <returns></returns>
      private static string MakeTxtTabReplace(string originalStr)
      {
        // Selected Replacements...
        string[,] replaceData = {
          { "╔", string.Empty },
          { "╠", string.Empty },
          { "╚", string.Empty },
          { "╦", string.Empty },
          { "╬", string.Empty },
          { "╩", string.Empty },
          { "╗", string.Empty },
          { "╣", string.Empty },
          { "╝", string.Empty },
        };

        // Applies the listed replacements in order, each to the result of the previous one.
        string res = Replace(originalStr, replaceData);
        return res;

      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="originalStr"></param>
      /// <param name="replaceData"></param>
      /// <returns></returns>
      private static string Replace(
        string originalStr,
        string[,] replaceData)
      {
        return Replace(originalStr, MatrixToItems(replaceData));
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="originalStr"></param>
      /// <param name="replaceData"></param>
      /// <returns></returns>
      private static string Replace(
        string originalStr,
        List<List<string>> replaceData)
      {

        // Rows with fewer than two entries, or with a blank search string, are skipped. Every
        // occurrence of the search string is replaced.
        var currStr = originalStr;
        foreach (var pList in replaceData)
        {
          int count = pList == null ? 0 : pList.Count;
          if (count < 2)
          {
            continue;
          }
          var search1 = pList[0];
          var replace1 = pList[1];
          if (string.IsNullOrWhiteSpace(search1))
          {
            continue;
          }


          var currStrPrev = currStr;
          currStr = currStr.Replace(search1, replace1);
          bool isUpdated = (currStr != currStrPrev);
          if (isUpdated)
          {
            // Prints a trace line only while TraceReplace is set.
            if (TraceReplace) System.Console.WriteLine("BP Check it!");
          }
        }

        return currStr;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="matrix"></param>
      /// <returns></returns>
      private static List<List<string>> MatrixToItems(string[,] matrix)
      {
        int rowsL, rowsH, colL, colH;

        // Rows come from dimension 0 and columns from dimension 1; a null matrix gives an empty
        // list and null cells become empty strings.
        rowsL = matrix == null ? 0 : matrix.GetLength(0);
        rowsH = rowsL == 0 ? 0 : matrix.GetLength(0);
        colL = rowsH == 0 ? 0 : matrix.GetLength(1);
        colH = colL;

        int rows, cols;
        rows = rowsH;
        cols = colH;


        var allItems = new List<List<string>>();
        for (int r = 0; r < rows; r++)
        {
          var rowItems = new List<string>();
          allItems.Add(rowItems);
          for (int c = 0; c < cols; c++)
          {
            var strTmp = matrix[r, c];
            if (strTmp == null)
            {
              strTmp = string.Empty;
            }
            rowItems.Add(strTmp);
          }
        }

        return allItems;
      }
      #endregion Make TxtTab Split

      /// <summary>
      /// 
      /// </summary>
      public static bool UseHtmlCellJoin = true;

      /// <summary>
      /// 
      /// </summary>
      private static bool TraceReplace = false;
    }
  }

}
