/*
 * Models conformance-test CAN messages and the test items that contain them. It parses text lines
 * of the "Test CAN : CAN1 ..." form into message tuples and formats messages back into text.
 * MessageTuple wraps a five-part tuple of CAN id, Tx flag, data bytes, description and attached
 * object. Each of its setters builds a new tuple from the current values of the other four parts,
 * so a tuple is never changed in place. ConfTestItem holds the lines of one test and turns them,
 * on first read, into a numbered MessageTuple list through ConvertToMessageTuple, ToMessageTuple,
 * SplitOnWhites and ParseFindHexNumbers. Most derived values are cached on first read, and several
 * empty lists and tuples are shared static instances that callers must not modify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CANopentool {
    /// <summary>
    /// A null Tuple stands for an empty message: CanId reads 0, IsTx false, and CanData,
    /// Description and AttachedInfo null.
    /// </summary>
    class MessageTuple {
        /// <summary>
        /// Item1 is the CAN id, Item2 is true for Tx, Item3 holds the data bytes, Item4 the
        /// description or source line, and Item5 an attached object; lines read by ToMessageTuple
        /// store their parsed hex values there.
        /// </summary>
        public Tuple<UInt32, Boolean, Byte[], String, Object> Tuple;

        /// <summary>
        /// 1-based position set by AssignNumbers; it stays null until numbered, which NumberStr
        /// shows as [??].
        /// </summary>
        public Nullable<Int32> Number;

        private String m_numberStr;

        private string m_descriptionTabFree;

        /// <summary>
        /// Cache for Numbers, filled from AttachedInfo on the first read that finds a
        /// List&lt;UInt32&gt;.
        /// </summary>
        private List<uint> m_numbers;
        public StdCanMessage AsStdCanMessage {
            get {
                return CANOpenInterpetMessage.Convert(Tuple);
            }
        }
        /// <summary>
        /// Computed afresh on each read and needs a non-null Tuple, because the conversion reads
        /// the tuple's parts directly.
        /// </summary>
        public String InConfTestFormat {
            get {
                return GetCanMsgInConfTestFormat(this);
            }
        }
        public String InLogFormat {
            get {
                return GetCanMsgInLogFormat(this);
            }
        }
        public override String ToString() {
            // Shows the description, or "?" when the message has none.
            return AsStr;
        }
        /// <summary>
        /// Returns "[" + number + "]"
        /// <br/>e.g. if Number=3, returns "[03]"
        /// <br/>If Number = null, the returned string is "[??]"
        /// </summary>
        public String NumberStr {
            get {
                // The text is cached only once Number has a value, so later changes to Number do
                // not alter it; numbers of three or more digits are not padded, e.g. 120 gives
                // [120].
                if (m_numberStr == null) {
                    Int32? numberMaybe = Number;
                    if (!numberMaybe.HasValue)
                        return "[??]";
                    Int32 number = numberMaybe.Value;
                    String numAsStr = number.ToString();
                    String numPad = numAsStr.PadLeft(2, '0');
                    String numberStr = String.Format("[{0}]", numPad);
                    m_numberStr = numberStr;
                }
                return m_numberStr;
            }
        }
        /// <summary>
        /// Assign numbers to MessageTuple list - sequentual numbers from 1 .. N.
        /// </summary>
        /// <param name="items">The list of items.</param>
        public static void AssignNumbers(IList<MessageTuple> items) {
            // Numbering follows the list's enumeration order and overwrites earlier numbers, but
            // NumberStr text that is already cached stays as it was.
            var number = 1;
            foreach (var item in items) {
                item.Number = number;
                number++;
            }
        }
        /// <summary>
        /// Assigns the description from Tup>Description (where {#x09} replaced with '  ').
        /// </summary>
        /// <param name="items">The items.</param>
        public static void AssignTabFreeDescription(List<MessageTuple> items) {
            foreach (var item in items) {
                var desc = item.Description;
                // Only descriptions that contain a tab get an explicit value here; the rest leave
                // DescriptionTabFree to its getter, which returns the description unchanged.
                if (String.IsNullOrWhiteSpace(desc)) continue;

                var tabIndex = desc.IndexOf('\t');
                if (tabIndex == -1) continue;
                // Each tab becomes two spaces, e.g. "A\tB" gives "A  B".
                var tabFree = desc.Replace("\t", "  ");
                item.DescriptionTabFree = tabFree;
            }
        }
        public UInt32 CanId {
            get {
                UInt32? canIdN = CanIdN;
                // An empty message reads as id 0, so callers cannot tell "no tuple" from id 0
                // here; CanIdN keeps that difference.
                if (canIdN == null) {
                    return 0;
                }
                return canIdN.Value;
            }
            set {
                // A non-null value is always passed, so setting CanId always leaves a tuple in
                // place; only CanIdN can clear one.
                CanIdN = value;
            }
        }
        public UInt32? CanIdN {
            get {
                if (Tuple == null)
                    return null;
                return Tuple.Item1;
            }
            set {
                // Assigning null discards the whole tuple, so data, direction, description and
                // attached info are lost with it.
                if (value == null) {
                    Tuple = null;
                    return;
                }
                // The other four parts are read from the current tuple before it is replaced.
                Tuple =
                    new Tuple<UInt32, Boolean, Byte[], String, Object>(
                        value.Value, IsTx,
                        CanData,
                        Description,
                        AttachedInfo
                        );
            }
        }
        public Boolean IsTx {
            get {
                // A null Tuple reads as Rx.
                return Tuple != null && Tuple.Item2;
            }
            set {
                var b = value;
                // Creates a tuple even when none existed, with id 0 and null data, description and
                // attached info.
                Tuple =
                    new Tuple<UInt32, Boolean, Byte[], String, Object>(
                        CanId,
                        b,
                        CanData,
                        Description,
                        AttachedInfo
                        );
            }
        }
        public Boolean HasData {
            get {
                // An empty array counts as data; only a null array means none.
                return CanData != null;
            }
        }
        /// <summary>
        /// Can data length.
        /// <item>
        /// On set, data is set to have specified count of bytes.</item>
        /// </summary>
        public UInt32 CanDataLength {
            get {
                // Missing data counts as length 0, the same as an empty array.
                UInt32 canDataLength = (UInt32)(!HasData ? 0 : CanData.Length);
                return canDataLength;
            }
            set {
                UInt32 curCount = this.CanDataLength;
                UInt32 newCount = value;
                // Lengths above 8 are capped at the CAN maximum of 8 data bytes.
                if (newCount > 8)
                    newCount = 8;
                // No change is made when the length already matches, so setting 0 on a message
                // without data leaves CanData null.
                if (curCount == newCount) {
                    return;
                }
                var newCanData = new byte[newCount];
                var curCanData = CanData;
                var curLen = curCount;
                var newLen = newCount;
                // Copies as many existing bytes as the shorter length allows: with data {01 02
                // 03}, setting 5 gives {01 02 03 00 00} and setting 2 gives {01 02}.
                var count = curLen < newLen ? curLen : newLen;
                if (count != 0) {
                    for (UInt32 ix = 0; ix < count; ix++) {
                        newCanData[ix] = curCanData[ix];
                    }
                }
                // A new byte array already holds zeros; this loop only makes the zero padding
                // explicit.
                if (newCount > curCount) {
                    for (UInt32 ix = curCount; ix < newCount; ix++) {
                        newCanData[ix] = 0;
                    }
                }
                // Goes through the CanData setter, which builds the new tuple.
                CanData = newCanData;
            }
        }
        /// <summary>
        /// Can data.
        /// <br/>Setting this truncates data longer than 8 bytes, i.e. outside of CanBus specification
        /// </summary>
        public Byte[] CanData {
            get {
                return Tuple == null ? null : Tuple.Item3;
            }
            set {
                byte[] data = value;
                // Null is stored as an empty array, so after any set HasData is true, even with no
                // bytes.
                if (data == null) {
                    data = new byte[0];
                }
                else if (data.Length > 8) {
                    var temp = data;
                    data = new Byte[8];
                    for (int i = 0; i < 8; i++) {
                        data[i] = temp[i];
                    }
                }
                Tuple =
                    new Tuple<UInt32, Boolean, Byte[], String, Object>(
                        CanId,
                        IsTx,
                        data,
                        Description,
                        AttachedInfo
                        );
            }
        }
        public String DescriptionTabFree {
            get {
                // Only a converted description is cached; blank or tab-free descriptions are
                // returned without caching and so follow later changes to Description, while a
                // cached value does not.
                if (m_descriptionTabFree == null) {
                    var desc = Description;
                    if (String.IsNullOrWhiteSpace(desc)) return desc;
                    var tabIndex = desc.IndexOf('\t');
                    if (tabIndex == -1) return desc;

                    desc = desc.Replace("\t", "  ");

                    m_descriptionTabFree = desc;
                    return desc;
                }
                return m_descriptionTabFree;
            }
            set {
                // Used by AssignTabFreeDescription; a value set here replaces the computed one.
                m_descriptionTabFree = value;
            }
        }
        public String Description {
            get {
                return Tuple == null ? null : Tuple.Item4;
            }
            set {
                var desc = value;
                var curDesc = Description;
                // An equal description leaves the tuple untouched, so setting null on a message
                // whose Tuple is null keeps Tuple null, while setting an empty string creates a
                // tuple with id 0.
                var isChanged = !String.Equals(desc, curDesc);
                if (!isChanged) {
                    return;
                }
                Tuple =
                  new Tuple<UInt32, Boolean, Byte[], String, Object>(
                      CanId,
                      IsTx,
                      CanData,
                      desc,
                      AttachedInfo
                      );
            }
        }
        /// <summary>
        /// Constructs CAN Msg description from the internals.
        /// <br/>Example:
        /// <br/>Test CAN    : CAN1  101 Tx SD  8  00 40 05 05  00 80 06 07
        /// </summary>
        public String DescriptionFromData {
            get {
                // Messages without data, including those with a null Tuple, give an empty string
                // instead of a formatted line.
                if (!HasData) {
                    return String.Empty;
                }
                // The id is uppercase hex padded to at least three digits, e.g. 0x1 gives 001 and
                // 0x701 gives 701; the data length is written in decimal.
                var canIdAsHexStr = CanId.ToString("X").PadLeft(3, '0');
                var txAsStr = IsTx ? "Tx" : "Rx";
                var dataLength = this.CanDataLength;
                var dataAsStr = DataAsStr;

                var msg = String.Format(
                    "Test CAN\t: CAN1  {0} {1} SD  {2}  {3}",
                    canIdAsHexStr, txAsStr, dataLength, dataAsStr);
                // Trim drops the trailing spaces left by empty data, so an empty array gives a
                // line that ends with the count 0.
                msg = msg.Trim();
                return msg;
            }
        }
        public String DataAsStr {
            get {
                var dataAsStr = String.Empty;
                if (HasData) {
                    // Each byte becomes two uppercase hex digits with single spaces between them,
                    // e.g. {0x2F, 0x02} gives "2F 02".
                    dataAsStr = String.Join(" ",
                        CanData.Select(b => b.ToString("X").PadLeft(2, '0')));
                }
                return dataAsStr;
            }
        }
        public static string GetCanMsgInLogFormat(MessageTuple mt) {
            // Both log-format overloads only delegate to CANOpenInterpetMessage.
            return CANOpenInterpetMessage.GetCanMsgInLogFormat(mt);
        }
        public static string GetCanMsgInLogFormat(Tuple<UInt32, Boolean, Byte[], String, Object> mt) {
            return CANOpenInterpetMessage.GetCanMsgInLogFormat(mt);

        }
        public static String GetCanMsgInConfTestFormat(MessageTuple mt) {
            // Passes the tuple itself, so the message must have a non-null Tuple.
            return GetCanMsgInConfTestFormat(mt.Tuple);
        }
        public static String GetCanMsgInConfTestFormat(Tuple<UInt32, Boolean, Byte[], String, Object> mt) {
            var canId = mt.Item1;
            var isTx = mt.Item2;
            // Description and attached info play no part in this format.
            var canData = mt.Item3;

            var str = GetCanMsgInConfTestFormat(canId, isTx, canData);
            return str;
        }
        public static String GetCanMsgInConfTestFormat(
            UInt32 canId, Boolean isTx, Byte[] canData
        ) {
            // Null data counts as zero bytes and produces an empty data field.
            var dataLength = canData == null ? 0 : canData.Length;

            var hexStrCanId = GetCanIdAsHexStr(canId, false);
            var csTxVsRx = isTx ? "Tx" : "Rx";
            var dataSize = dataLength.ToString();
            var dataS = GetDataAsHexStr(canData, false);
            // Unlike DescriptionFromData, this uses two spaces in place of a tab and is not
            // trimmed, so the result always ends in a space; e.g. id 0x601, Tx, data {2F 02} gives
            // "Test CAN  : CAN1  601 Tx SD  2  2F 02 ".
            var conf = String.Format(
                "Test CAN  : CAN1  {0} {1} SD  {2}  {3} ",
                hexStrCanId, csTxVsRx, dataSize, dataS);

            return conf;
        }
        public static String GetCanMessageAsHexInfo(
            UInt32 canId, Byte[] canData,
            Boolean includeDataCount = true,
            Boolean useZeroxPrefixForCanId = true
        ) {
            String canIdAsHex = GetCanIdAsHexStr(canId, useZeroxPrefixForCanId);
            String canDataAsHex = GetDataAsHexStr(canData, includeDataCount);
            // With the default flags, id 0x601 and data {2F 02} give "0x601 [Count=2] 2F 02".
            var str = String.Format("{0} {1}", canIdAsHex, canDataAsHex);
            return str;
        }
        public static String GetCanIdAsHexStr(UInt32 canId, Boolean useZeroxPrefix = true) {
            // Ids above 0xFFF keep all their digits; padding only lengthens ids with fewer than
            // three digits.
            String hexStrCanId = canId.ToString("X").PadLeft(3, '0');
            if (useZeroxPrefix) {
                var str = String.Format("0x{0}", hexStrCanId);
                hexStrCanId = str;
            }
            return hexStrCanId;
        }
        public static String GetDataAsHexStr(Byte[] canData, Boolean includeDataCount = false) {
            var canDataLength = canData == null ? 0 : canData.Length;
            var canDataHexStrAvail = canDataLength > 0;
            var canDataHexStr = String.Empty;
            if (canDataHexStrAvail) {
                canDataHexStr = String.Join(" ",
                    canData.Select(
                        canDataByte => canDataByte.ToString("X").PadLeft(2, '0')
                        )
                    );
            }
            if (includeDataCount) {
                // With the count prefix, null or empty data still yields "[Count=0] " with a
                // trailing space.
                canDataHexStr = String.Format("[Count={0}] {1}", canDataLength, canDataHexStr);
            }
            return canDataHexStr;
        }
        public Object AttachedInfo {
            get {
                return Tuple == null ? null : Tuple.Item5;
            }
            set {
                // The object is stored as given; Numbers keeps the list it first finds here, so
                // replacing AttachedInfo after Numbers has been read does not change Numbers.
                Tuple =
                    new Tuple<UInt32, Boolean, Byte[], String, Object>(
                        CanId,
                        IsTx,
                        CanData,
                        Description,
                        value
                        );
            }
        }
        public String AsStrNoQ {
            get {
                // AsStr reports "?" for a null tuple or blank description; this maps those cases
                // to an empty string.
                String txt = AsStr;
                if (txt == null) {
                    txt = String.Empty;
                }
                // A description that itself begins with "?" is blanked as well.
                if (txt.StartsWith("?")) {
                    txt = String.Empty;
                }
                return txt;
            }
        }
        public String AsStr {
            get {
                // "?" is the marker that ToString and AsStrNoQ use for a message with nothing to
                // show.
                if (Tuple == null)
                    return "?";
                var asStr = Description;
                if (String.IsNullOrWhiteSpace(asStr))
                    return "?";
                return asStr;
            }
        }
        public List<UInt32> Numbers {
            get {
                if (m_numbers != null) {
                    return m_numbers;
                }
                var attachedInfo = AttachedInfo;
                if (attachedInfo == null) {
                    return null;
                }
                // Only a List<UInt32>, the type ToMessageTuple stores, is accepted; for a parsed
                // line it holds the CAN id and byte count followed by the data values. A null
                // result is not cached, so later reads check again.
                var attachedAsList = attachedInfo as List<UInt32>;
                if (attachedAsList == null) {
                    return null;
                }
                m_numbers = attachedAsList;
                return m_numbers;
            }
        }
    }
    /// <summary>
    /// One test taken from a conformance-test text: its id lines, short description, execution
    /// lines and raw lines, plus caches for derived text and messages. Public fields are set by
    /// callers; derived properties cache their first non-empty result and do not follow later field
    /// changes.
    /// </summary>
    class ConfTestItem {
        public String Id = null;
        public String Id1 = null;
        public String Id2 = null;
        public String Id3 = null;
        public String TestShortDesc = null;
        public List<String> TestShortDescLines;
        public List<String> TestExecutionLines;
        public List<String> RawLines = null;

        public Nullable<Int32> Number;

        private String m_numberStr;

        private List<MessageTuple> m_messages = null;

        private static List<MessageTuple> m_emptyMessages = null;

        public static Tuple<UInt32, Boolean, Byte[], String, Object> m_emptyMessageTuple = null;

        public static List<String> m_emptyList = null;

        public String m_testExecutionLinesS = null;

        private String m_reconstruectedBase = null;

        /// <summary>
        /// The static caches are shared by every item.
        /// </summary>
        private static String m_sepLine00 = null;

        private static String m_sepLine01 = null;

        private String m_emptyLine = null;

        private static String m_emptyLineConst = null;

        public Nullable<Int32> m_lineLen = null;

        /// <summary>
        /// Shared minimum line width; it starts at the longer separator's length and only grows as
        /// LineLen meets wider raw lines.
        /// </summary>
        static public Nullable<Int32> m_lineLenConst = null;
        public String NumberStr {
            get {
                if (m_numberStr == null) {
                    Int32? numberMaybe = Number;
                    if (!numberMaybe.HasValue)
                        return "[??]";
                    Int32 number = numberMaybe.Value;
                    String numAsStr = number.ToString();
                    String numPad = numAsStr.PadLeft(2, '0');
                    String numberStr = String.Format("[{0}]", numPad);
                    m_numberStr = numberStr;
                }
                return m_numberStr;
            }
        }
        /// <summary>
        /// Assign numbers to ConfTestItem list - sequentual numbers from 1 .. N.
        /// </summary>
        /// <param name="items">The list of items.</param>
        public static void AssignNumbers(IList<ConfTestItem> items) {
            var number = 1;
            foreach (var item in items) {
                item.Number = number;
                number++;
            }
        }
        public List<MessageTuple> Messages {
            get {
                // The list is cached after the first build, so later edits to TestExecutionLines
                // or TestShortDescLines are not reflected.
                if (m_messages != null) {
                    return m_messages;
                }

                var testExecutionLines = this.TestExecutionLines;
                var testExecutionLinesCount = testExecutionLines == null ? 0 : testExecutionLines.Count;
                // Items without execution lines return the shared EmptyMessages list, which is not
                // stored in m_messages and must not be modified.
                if (testExecutionLinesCount == 0) {
                    return EmptyMessages;
                }

                var buf = new List<String>();
                buf.Add(String.Empty);
                buf.Add(this.Id);
                buf.Add(String.Empty);
                if (TestShortDescLines != null) {
                    buf.AddRange(TestShortDescLines);
                }
                // A blank line, the Id, a blank line and the short-description lines come before
                // a copy of TestExecutionLines; the item's own lines stay as they are.
                buf.AddRange(testExecutionLines);
                // Every line yields one MessageTuple; lines that do not parse as CAN messages
                // become description-only entries, so the message count equals the line count
                // of buf.
                m_messages =
                (from i in buf
                 select ConvertToMessageTuple(i)).ToList()
                 ;
                // Numbers run 1..N over the whole list, so the blank, Id and blank entries take 1
                // to 3, short-description lines follow, and execution lines start at 4 plus the
                // number of short-description lines.
                MessageTuple.AssignNumbers(m_messages);
                MessageTuple.AssignTabFreeDescription(m_messages);
                return m_messages;
            }
        }
        /// <summary>
        /// One empty list shared by all items that have no execution lines.
        /// </summary>
        public static List<MessageTuple> EmptyMessages {
            get {
                if (m_emptyMessages != null) {
                    return m_emptyMessages;
                }
                m_emptyMessages = new List<MessageTuple>();
                return m_emptyMessages;
            }
        }
        public static Tuple<UInt32, Boolean, Byte[], String, Object> EmptyMessageTuple {
            get {
                if (m_emptyMessageTuple != null) {
                    return m_emptyMessageTuple;
                }
                // Item3 is null, which ConvertToMessageTuple reads as "not a CAN message".
                m_emptyMessageTuple =
                    new Tuple<UInt32, Boolean, Byte[], String, Object>(
                        0, false, null, null, null);
                return m_emptyMessageTuple;
            }
        }

        public static List<String> EmptyList {
            get {
                if (m_emptyList != null)
                    return m_emptyList;
                m_emptyList = new List<String>();
                return m_emptyList;
            }
        }

        public static MessageTuple ConvertToMessageTuple(String line) {
            var aMessageTuple = ToMessageTuple(line);
            MessageTuple mt = null;
            // A parsed line always carries a data array, even an empty one for a zero-length
            // message, so a non-null Item3 separates parsed lines from rejected ones.
            if (aMessageTuple.Item3 != null) {
                mt = new MessageTuple {
                    Tuple = aMessageTuple
                };
            }
            else {
                mt = new MessageTuple();
                // A rejected line keeps its text as the description; a null line leaves Tuple
                // null, while an empty line gets a tuple with id 0 and an empty description.
                mt.Description = line;
            }
            return mt;
        }

        public static Tuple<UInt32, Boolean, Byte[], String, Object> ToMessageTuple(String line) {
            if (line == null) {
                line = String.Empty;
            }
            // Trimming lets lines with surrounding whitespace parse, and the trimmed text is what
            // a parsed tuple keeps as its description.
            line = line.Trim();
            if (String.IsNullOrWhiteSpace(line)) {
                return EmptyMessageTuple;
            }
            // Test CAN    : CAN1  701 Rx SD  1  CA
            // Test CAN    : CAN1  601 Tx SD  8  2F 02 03 03  00 00 00 00
            int ix_rx = line.IndexOf("Rx");
            // Rx and Tx are searched anywhere in the line, including inside other words; when both
            // occur, the message counts as Tx.
            int ix_tx = line.IndexOf("Tx");
            var hasRx = ix_rx != -1;
            var hasTx = ix_tx != -1;
            var isRxOrTx = hasTx || hasRx;

            int ix_testCan = line.IndexOf("Test CAN");
            // Only lines that contain "Test CAN" and a direction mark are parsed; every other
            // line, plain CAN log lines included, returns the shared empty tuple.
            if (ix_testCan == -1) {
                if (isRxOrTx) {
                    // Log line doesn't start with "Test CAN", possibly normal CAN line.
                    return EmptyMessageTuple;
                }
                else {
                    return EmptyMessageTuple;
                }
            } else {
                // Found Test CAN
                if (!isRxOrTx)
                {
                    // Not found Rx/Tx
                    // Not expected to happen
                    return EmptyMessageTuple;
                }
            }

            // Found Test CAN
            // Found Tx or Rx

            var isTx = hasTx;
            var lineSplit = SplitOnWhites(line);

            // Each whitespace-separated token that parses entirely as hex is kept in order. For
            // "Test CAN : CAN1 701 Rx SD 1 CA", the tokens Test, CAN, :, CAN1, Rx and SD each
            // contain a non-hex character and fail, leaving 0x701, 1 and 0xCA.
            var hexValues = ParseFindHexNumbers(lineSplit);
            if (hexValues.Count < 2) {
                // Expected at least 2 hex numbers on line
                return EmptyMessageTuple;
            }

            // The first hex token is the CAN id and the second the byte count; the count is read
            // as hex, which matches its decimal value for 0 to 8.
            var canId = hexValues[0];
            var canDataCount = hexValues[1];
            // Counts above 8 are rejected before the data is compared.
            if (canDataCount > 8) {
                // Invalid length
                return EmptyMessageTuple;
            }
            // Found CAN-ID
            // Found CAN-Data-Count
            // canDataCount <= 8
            var len = (UInt32)(hexValues.Count - 2);
            // The number of remaining hex tokens must equal the byte count, so any further word
            // made only of hex letters makes the line unparsed; in the example above, count 1
            // matches the single value 0xCA.
            if (canDataCount != len) {
                // canDataCount and actual matched hex numbers do not match
                return EmptyMessageTuple;
            }
            // canDataCount and actual matched hex numbers match
            var index = 2;
            // Data starts after the id and the count; the full hex list, id and count included, is
            // stored as Item5 for Numbers.
            var canData = ToBytes(hexValues, index);
            var tuple =
                new Tuple<UInt32, Boolean, Byte[], String, Object>(
                    canId, isTx, canData, line, hexValues);
            return tuple;
        }

        private static byte[] ToBytes(IList<UInt32> values, Int32 startIndex) {
            // A null list, or a start index at or past its end, yields an empty array.
            var n = values == null ? 0 : values.Count;
            var count = n - startIndex;
            if (count < 0) {
                count = 0;
            }
            var bytes = new byte[count];
            for (int i = 0; i < count; i++) {
                var ix = i + startIndex;
                var v = values[ix];
                // Values above 255 are clamped to 0xFF, e.g. 0x1FF becomes 0xFF, so the low byte
                // is not kept.
                if (v > 255) {
                    v = 255;
                }
                bytes[i] = (Byte)v;
            }
            return bytes;
        }

        private static List<UInt32> ParseFindHexNumbers(List<String> lineSplit) {
            var splitLen = lineSplit == null ? 0 : lineSplit.Count;
            if (splitLen == 0) {
                return new List<uint>();
            }
            var hexValues =
                new List<uint>();
            for (System.Int32 ix = 0; ix < splitLen; ix++) {
                var splitPart = lineSplit[ix];
                if (splitPart == null) {
                    splitPart = String.Empty;
                }
                UInt32 parsed;
                // HexNumber accepts only hex digits and surrounding whitespace, so a token with a
                // "0x" prefix fails, and so does a value above 0xFFFFFFFF.
                if (UInt32.TryParse(splitPart,
                        System.Globalization.NumberStyles.HexNumber, null,
                        out parsed)) {
                    hexValues.Add(parsed);
                } else {
                    continue;
                }
            }
            return hexValues;
        }

        public static List<string> SplitOnWhites(String line) {
            // Blank input returns the shared EmptyList, which callers must not modify.
            if (String.IsNullOrWhiteSpace(line)) {
                return EmptyList;
            }
            var splitted = new List<String>();
            var si = new StringBuilder();
            foreach (var ch in line) {
                // Any whitespace character, tabs included, ends a token and empty tokens are
                // dropped, so "A\t\t B" gives A and B.
                bool isWhite = Char.IsWhiteSpace(ch);
                if (isWhite) {
                    var str = si.ToString();
                    si.Clear();
                    if (str.Length > 0) {
                        // Do not add 0-length splitted elements
                        splitted.Add(str);
                    }
                }
                else {
                    si.Append(ch);
                }
            }
            // Str after last white in line.
            var lastStr = si.ToString();
            if (lastStr.Length > 0) {
                splitted.Add(lastStr);
            }

            return splitted;
        }

        public Int32 RawLinesCount {
            get {
                return RawLines == null ? 0 : RawLines.Count;
            }
        }

        public Int32 TestExecutionLineCount {
            get {
                return TestExecutionLines == null ? 0 : TestExecutionLines.Count;
            }
        }

        public String TestExecutionLinesS {
            get {
                if (m_testExecutionLinesS != null)
                    return m_testExecutionLinesS;
                var localTestExecutionLines = TestExecutionLines;
                var localTestExecutionCount = localTestExecutionLines == null ? 0 : localTestExecutionLines.Count;
                // Without execution lines, an empty string is returned and nothing is cached.
                if (localTestExecutionCount == 0)
                    return String.Empty;

                // Cached on first read; lines added later are missing from the cached text.
                m_testExecutionLinesS = 
                    String.Join("\r\n", localTestExecutionLines);

                return m_testExecutionLinesS;
            }
        }

        public String ReconstruectedBase {
            get {
                if (m_reconstruectedBase != null)
                    return m_reconstruectedBase;
                // Any missing part makes the result empty and uncached, so a later read tries
                // again once the fields are filled.
                if (RawLinesCount == 0) {
                    // Internal error, should not happen
                    return String.Empty;
                }
                if (Id == null) {
                    // Internal error, should not happen
                    return String.Empty;
                }
                if (TestShortDesc == null) {
                    // Internal error, should not happen
                    return String.Empty;
                }
                if (TestExecutionLineCount == 0) {
                    // Internal error, should not happen
                    return String.Empty;
                }
                // RawLines, Id, TestShortDesc and TestExecutionLines are all known.
                String emptyLine = this.EmptyLine;
                String sepLine01 = ConfTestItem.SepLine01;
                var lines = new List<String>() {
                    emptyLine,
                    this.Id,
                    emptyLine,
                    this.TestShortDesc,
                    sepLine01,
                    this.TestExecutionLinesS,
                };
                // TestExecutionLinesS is itself joined with CRLF, so the result is one CRLF text:
                // blank, Id, blank, short description, separator, then the execution lines.
                m_reconstruectedBase =
                  String.Join("\r\n", lines);
                return m_reconstruectedBase;
            }
        }

        public override String ToString() {
            return String.Format(Id);
        }

        public static String SepLine00 {
            get {
                if (m_sepLine00 != null)
                    return m_sepLine00;
                // The separator texts are fixed; their lengths give LineLenConst its first value.
                m_sepLine00 = "//<<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>><<====>>";
                return m_sepLine00;
            }
        }

        public static String SepLine01 {
            get {
                if (m_sepLine01 != null)
                    return m_sepLine01;
                m_sepLine01 = "——————————————————————————————————————————————————————————————————————————————————————————————————————————————————————————————————————————";
                return m_sepLine01;
            }
        }

        public String EmptyLine {
            get {
                if (m_emptyLine != null)
                    return m_emptyLine;
                var lineLen = LineLen;
                // With no raw lines LineLen is 0, and EmptyLine is an empty string that is not
                // cached.
                if (lineLen == 0)
                    return String.Empty;
                String emptyLineConst = EmptyLineConst;
                var newEmptyLine = emptyLineConst;
                // The shared padding is used whenever it is not shorter than LineLen, even if it
                // is longer; it is fixed at the LineLenConst of its first read, so a wider item
                // builds its own run of spaces.
                if (emptyLineConst.Length < lineLen) {
                    newEmptyLine = String.Empty.PadRight(lineLen);
                }
                m_emptyLine = newEmptyLine;
                return m_emptyLine;
            }
        }
        public static String EmptyLineConst {
            get {
                if (m_emptyLineConst != null)
                    return m_emptyLineConst;
                var lineLenConst = LineLenConst;
                if (lineLenConst == 0)
                    return String.Empty;
                m_emptyLineConst = String.Empty.PadRight(lineLenConst);
                return m_emptyLineConst;
            }
        }
        public Int32 LineLen {
            get {
                if (m_lineLen.HasValue)
                    return m_lineLen.Value;
                Int32 rawLinesLength = RawLinesCount;
                if (rawLinesLength == 0)
                    return 0;
                // The width is the longest raw line, never less than the shared LineLenConst. If
                // LineLenConst is 140, a 150-character longest line gives 150 and raises
                // LineLenConst to 150 for items measured afterwards, while a 120-character longest
                // line gives 140.
                var lineLen = RawLines.Max(l => l.Length);
                var lineLenConst = LineLenConst;
                if (lineLen < lineLenConst) {
                    lineLen = lineLenConst;
                } else {
                    LineLenConst = lineLen;
                }
                m_lineLen = lineLen;
                return m_lineLen.Value;
            }
        }
        /// <summary>
        /// A wild method, but seems to work!
        /// </summary>
        public static int LineLenConst {
            get {
                if (m_lineLenConst != null)
                    return m_lineLenConst.Value;
                // The first read takes its value from the longer of the two separators.
                var len0 = SepLine00.Length;
                var len1 = SepLine01.Length;
                m_lineLenConst = len0 > len1 ? len0 : len1;
                return m_lineLenConst.Value;
            }
            set {
                if (m_lineLenConst != null) {
                    // Values below the current one are ignored, so the shared width never shrinks
                    // once set; before the first value any width is accepted.
                    if (value < m_lineLenConst.Value) {
                        return;
                    }
                }
                m_lineLenConst = value;
            }
        }
    }
}
