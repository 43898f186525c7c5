/*
 * Turns raw CAN frames into one-line CANopen log text. The public overloads accept a MessageTuple,
 * a StdCanMessage or a five-item tuple (identifier, direction, payload, text, source object) and
 * convert between these forms. Every interpretation overload ends in GetMessageInterpetation,
 * which wraps GetMessageInterpetationBase so that a decoding exception becomes the returned text.
 * The base method splits the 11-bit identifier into a function code and a node id. It then passes
 * the payload to the NMT, SYNC, emergency, TIME, PDO, SDO or heartbeat formatting, and SDO frames
 * are looked up in ObjectDictionaryIndentity for names and parameter layouts. The only field is
 * the static trace flag, so one call does not depend on earlier calls.
 */
using System;
using System.Text;

namespace CANopentool
{
    /// <summary>
    /// Holds no per-frame state; each call decodes one frame from its arguments alone.
    /// </summary>
    internal static class CANOpenInterpetMessage
    {
        /// <summary>
        /// When set to true, SdoMessageInterpetation writes the width code of each decoded SDO
        /// command to the console. It starts false, and nothing in this class changes it.
        /// </summary>
        private static bool TraceSdoSizeCommand = false;

        /// <summary>
        /// A null MessageTuple returns null instead of throwing. Otherwise the message is taken
        /// from the tuple's AsStdCanMessage property.
        /// </summary>
        public static StdCanMessage Convert(MessageTuple msg)
        {
            if (msg == null)
            {
                return null;
            }
            else
            {
                return msg.AsStdCanMessage;
            }
        }

        /// <summary>
        /// The identifier is cast to Int16, so values above 32767 wrap. A null payload throws here.
        /// </summary>
        public static StdCanMessage Convert(Tuple<UInt32, bool, byte[], string, object> msg)
        {
            // The direction, text and source object in Item2, Item4 and Item5 are dropped, and rtr
            // is always false. The new message holds the tuple's own payload array rather than a
            // copy.
            return new StdCanMessage()
            {
                id = (Int16)(msg.Item1),
                data = msg.Item3,
                length = (Int16)(msg.Item3.Length),
                rtr = false

            };

        }

        /// <summary>
        /// Builds the tuple the decoders use: the identifier widened to UInt32, the direction, the
        /// payload array itself, the message's ToString text, and the message as the source object.
        /// Item3 refers to the same array as msg.data, so a later change to one shows in the other.
        /// </summary>
        public static Tuple<UInt32, bool, byte[], string, object> Convert(StdCanMessage msg, bool? isTxMessage = null)
        {

            // When no direction is given, the message counts as transmitted.
            bool isTx = isTxMessage.HasValue ? (isTxMessage.Value) : (true);
            return new Tuple<UInt32, bool, byte[], string, object>(((UInt32)(msg.id)), isTx, msg.data, msg.ToString(), msg);
        }

        /// <summary>
        /// Round-trips through StdCanMessage so the description is rebuilt from the data, keeping
        /// the original direction.
        /// </summary>
        public static MessageTuple ConvertViaRealCanMessage(MessageTuple mt)
        {
            var msg1 = CANOpenInterpetMessage.Convert(mt);
            // The input's direction is passed on explicitly because the StdCanMessage in between
            // has no direction, and the default would mark the frame as transmitted.
            return CANOpenInterpetMessage.Convert2MessageTuple(msg1, mt.IsTx);
        }

        /// <summary>
        /// The tuple is assigned to the MessageTuple before DescriptionFromData is read, and that
        /// value is then stored in Description, so the returned object carries both. Passing no
        /// direction marks the frame as transmitted.
        /// </summary>
        public static MessageTuple Convert2MessageTuple(StdCanMessage msg, bool? isTxMessage =null )
        {
            var msgT = CANOpenInterpetMessage.Convert(msg, isTxMessage);
            var mt = new MessageTuple();
            mt.Tuple = (msgT);
            var descrip = mt.DescriptionFromData;
            mt.Description = (descrip);

            return (mt);
        }



        public static string GetCanMsgInLogFormat(MessageTuple mt)
        {
        
            // A null MessageTuple is passed on as a null tuple rather than rejected.
            var tup = mt == null ? (null) : (mt.Tuple);
            return GetCanMsgInLogFormat(tup);
        }
        /// <summary>
        /// The log line is the test-format frame text, trimmed, then " // " and the decoded
        /// meaning.
        /// </summary>
        public static string GetCanMsgInLogFormat(Tuple<UInt32, bool, byte[], string, object> mt)
        {
            // The test-format text and the interpretation come from the same tuple. Only the
            // test-format text is trimmed before the two are joined.
            string res = MessageTuple.GetCanMsgInConfTestFormat(mt);
            var interpetation = GetMessageInterpetation(mt);

            res = res.Trim();
            return string.Format("{0} // {1}", res, interpetation);
        }

        /// <summary>
        /// Converts first so that a StdCanMessage is decoded through the same tuple path as every
        /// other overload. The direction argument only fills Item2 of that tuple.
        /// </summary>
        public static string GetMessageInterpetation( StdCanMessage msg, bool? isTxMessage=null)
        {
            var msgX = Convert(msg, isTxMessage);
            return GetMessageInterpetation(msgX);
        }
        internal static string GetMessageInterpetation(MessageTuple msg)
        {
           
            // A null message becomes a null tuple. The base decoder then fails on its first read
            // of Item1, and the catch below returns that exception's text.
            var tup = (msg == null)  ?(null) : (msg.Tuple);
            return GetMessageInterpetation(tup);
        }
        /// <summary>
        /// Any exception during decoding is returned as its text rather than thrown, so one
        /// malformed frame does not stop logging.
        /// </summary>
        public static string GetMessageInterpetation(Tuple<UInt32, bool, byte[], string, object> msg)
        {
            string res;
            try
            {
                res = GetMessageInterpetationBase(msg);

            }
            catch (Exception e1)
            {
                // The full exception text, stack trace included, takes the place of the decoded
                // meaning in the log line.
                res = e1.ToString();
            }
              return(res);
        }

        /// <summary>
        /// Decodes an expedited SDO frame. Byte 0 is the command specifier, bytes 1 and 2 form the
        /// little-endian index, byte 3 is the subindex, and bytes 4 to 7 hold the value. Missing
        /// bytes count as 0.
        /// </summary>
        private static string SdoMessageInterpetation(bool isClientTx, byte idDevice, byte[] data)
        {
            string str = string.Empty;
            // isServerTx is the inverse of isClientTx. It is only consulted for write commands
            // below, where a zero value from the server gets the width text.
            var isServerTx = (!isClientTx);

            var dstr = MessageTuple.GetDataAsHexStr(data, true);
            // A null payload counts as length 0, so every byte below becomes null and then 0, and
            // the index, subindex and value all read as zero.
            var dlen = data == null ? (0) : (data.Length);
            var byte0 = dlen <= 0 ? (null) : ((byte?)(data[0]));
            var byte1 = dlen <= 1 ? (null) : ((byte?)(data[1]));
            var byte2 = dlen <= 2 ? (null) : ((byte?)(data[2]));
            var byte3 = dlen <= 3 ? (null) : ((byte?)(data[3]));
            var byte4 = dlen <= 4 ? (null) : ((byte?)(data[4]));
            var byte5 = dlen <= 5 ? (null) : ((byte?)(data[5]));
            var byte6 = dlen <= 6 ? (null) : ((byte?)(data[6]));
            var byte7 = dlen <= 7 ? (null) : ((byte?)(data[7]));

            byte byte_0 = 0;
            // Each b value is the byte at that position, or 0 when the payload is shorter. For a
            // 4-byte payload, b4 to b7 are 0 and the value reads as 0.
            var b0 = byte0.HasValue ? (byte0.Value) : (byte_0);
            var b1 = byte1.HasValue ? (byte1.Value) : (byte_0);
            var b2 = byte2.HasValue ? (byte2.Value) : (byte_0);
            var b3 = byte3.HasValue ? (byte3.Value) : (byte_0);
            var b4 = byte4.HasValue ? (byte4.Value) : (byte_0);
            var b5 = byte5.HasValue ? (byte5.Value) : (byte_0);
            var b6 = byte6.HasValue ? (byte6.Value) : (byte_0);
            var b7 = byte7.HasValue ? (byte7.Value) : (byte_0);

            {
                // Every switch below compares this whole byte against single SdoConstants values.
                // A byte that matches none of them leaves the size at 0 and the type as "?????".
                var cmd = b0; //client cmd or server reply
                // The index is little-endian; for example, b1=0x18 and b2=0x10 give index 0x1018.
                ushort mindex = (UInt16)(b2 << 8 | b1);
                // The subindex goes unchanged into the dictionary lookup and is printed as two hex
                // digits.
                byte msubindex = b3;

                {
                    // For example, bytes 4 to 7 of 2C 01 00 00 give val8=0x2C, val16=0x012C and
                    // val32=0x0000012C, which is 300.
                    var val8 = b4;
                    var val16 = (UInt16)(b5 << 8 | b4);
                    {
                        // The value is assembled little-endian from bytes 4 to 7. val16 and val8
                        // are the low parts of the same field.
                        var val32 = (UInt32)(b7 << 24 | b6 << 16 | b5 << 8 | b4);
                        // When the index and subindex have no dictionary entry, the category stays
                        // None, the name stays null and no PDO category is set. Only the generic
                        // command, index and value text is then printed.
                        var ode = ObjectDictionaryIndentity.GetOdEntry(mindex, msubindex);
                        var odCat = ODEC.None;
                        string odName = null;
                        string prefix2 = string.Empty;

                        bool isPdoEntry = false;
                        PdoParameterCategory pdoCat = PdoParameterCategory.None;

                        if (ode.HasValue)
                        {
                            odCat = ObjectDictionaryIndentity.Category(ode);
                            odName = ObjectDictionaryIndentity.Name(ode);

                            isPdoEntry = ObjectDictionaryIndentity.IsPdoEntry(ode);
                            pdoCat = ObjectDictionaryIndentity.PdoCategory(ode);

                        }

                        // The object dictionary category only formats error-register entries here.
                        // The communication-parameter and string categories are accepted but add
                        // nothing.
                        switch (odCat)
                        {
                            case ODEC.ErrorRegister:
                                {
                                    // The upper half is shown as AI and the lower half as the
                                    // emergency code. For example, 0x00018110 gives EC=0x8110 and
                                    // AI=0x0001.
                                    var additionalInfo = val32 >> 16;
                                    // Zero prints as a bare 0, while any other value gets at least
                                    // four hex digits, so 0x00008110 gives AI=0.
                                    string additionalInfoStr = additionalInfo == 0 ? (string.Format("{0}", additionalInfo)) : string.Format("0x{0}", additionalInfo.ToString("X").PadLeft(4, '0'));

                                    var code = 0xFFFF & val32;
                                    // The name comes from the same table used for emergency
                                    // frames. A code without a name adds nothing after its hex.
                                    var codeStr = EmergencyErrorCodeToString(code);
                                    var codeStr2 = string.IsNullOrWhiteSpace(codeStr) ? (string.Empty) : (string.Format("={0}", codeStr));
                                    var codeIntStr = string.Format("0x{0}", code.ToString("X").PadLeft(4, '0'));
                                    var val32str = string.Format("[EC={0}{1}, AI={2}]", codeIntStr, codeStr2.ToString(), additionalInfoStr);
                                    // This prefix starts with "=" and no space, so it sits right
                                    // after the value text, unlike the PDO prefixes, which begin
                                    // with "= [".
                                    prefix2 = string.Format("={0}", (val32str));
                                    break;
                                }
                            case ODEC.ComPar_CobId:
                                break;
                            case ODEC.ComPar_TransmissionType:
                                break;
                            case ODEC.ComPar_InhibitTime:
                                break;
                            case ODEC.ComPar_EventTimer:
                                break;

                            case ODEC.StringEntry:
                                {


                                    break;
                                }
                        }

                        // PDO parameter decoding runs after the category switch, so it overwrites
                        // prefix2 for entries that are both.
                        if (pdoCat != PdoParameterCategory.None)
                        {
                            switch (pdoCat)
                            {
                                case PdoParameterCategory.CobId:
                                    {
                                        // The low 11 bits are the CAN identifier and the upper
                                        // bits are flags. For example, 0x80000181 prints
                                        // FlagsCob=0x80000000 and CobId=0x181.
                                        var cobId = 0x7FF & val32;
                                        // The flag mask keeps bits 11 to 31, so the two parts
                                        // never overlap and together give back val32.
                                        var cobIdFlags = 0xFFFFF800 & val32;
                                        string cobIdStr = string.Format("0x{0}", cobId.ToString("X").PadLeft(3, '0'));
                                        string cobIdFlagsStr = (string.Format("0x{0}", cobIdFlags.ToString("X").PadLeft(8, '0')));
                                        // A value of exactly 0 has no flags, so it takes this
                                        // first branch and prints "= [CobId=0x000]" instead of the
                                        // flags-only form.
                                        if (cobIdFlags == 0)
                                        {
                                            prefix2 = string.Format("= [CobId={0}]", cobIdStr);
                                        }
                                        else if (cobId == 0)
                                        {
                                            prefix2 = string.Format("= [FlagsCob={0}]", cobIdFlagsStr);

                                        }
                                        else
                                        {
                                            prefix2 = string.Format("= [FlagsCob={0}, CobId={1}]", cobIdFlagsStr, cobIdStr);

                                        }
                                        break;
                                    }
                                case PdoParameterCategory.TransmissionType:
                                    {
                                        // Only byte 4 is read for the transmission type, so bytes
                                        // 5 to 7 do not change this text.
                                        var ib1hexstr = val8.ToString("X").PadLeft(2, '0');
                                        // Values 1 to 240 mean transmission every Nth SYNC. Values
                                        // 241 to 251 fall to the reserved text.
                                        if (val8 >= 1 && val8 <= 240)
                                        {//cyclic
                                            // For example, val8=10 prints "= [Synchronous (Cyclic
                                            // every 10 SYNC) 0Ah]".
                                            prefix2 = string.Format("= [Synchronous (Cyclic every {0} SYNC) {1}h]", val8, ib1hexstr);
                                        }
                                        else
                                        {
                                            // Only 0 and 252 to 255 have fixed texts here. Every
                                            // other value outside 1 to 240 takes the reserved text
                                            // with its own hex.
                                            switch (val8)
                                            {
                                                case 0: prefix2 = string.Format("= [Synchronous (acyclic) 00h]"); break;
                                                case 252: prefix2 = string.Format("= [RTR-only (synchronous) FCh]"); break;
                                                case 253: prefix2 = string.Format("= [RTR-only (event-driven) FDh]"); break;
                                                case 254: prefix2 = string.Format("= [Event-driven (manufacturer-specific) FEh]"); break;
                                                case 255: prefix2 = string.Format("= [Event-driven (device profile and application profile specific) FFh]"); break;
                                                default: prefix2 = string.Format("= [Reserved (DO NOT USE) {0}h]", ib1hexstr); break;
                                            }
                                        }
                                        break;
                                    }
                                case PdoParameterCategory.InhibitTime:
                                    {
                                        // The inhibit time is counted in 100 µs units, so 25
                                        // prints as 2.5 milliseconds. The comma is replaced so
                                        // decimal-comma cultures still print a dot.
                                        double tm = (double)val32;
                                        tm *= 0.1;
                                        prefix2 = string.Format("= {0} milliseconds", tm.ToString("F1").Replace(',', '.'));
                                        break;
                                    }
                                case PdoParameterCategory.EventTimer:
                                    {
                                        // The event timer prints the full 32-bit value without
                                        // scaling, so 500 prints "= 500 milliseconds".
                                        prefix2 = string.Format("= {0} milliseconds", val32);
                                        break;
                                    }
                                case PdoParameterCategory.MapCount:
                                    {
                                        // Mapping counts add no text, so prefix2 keeps whatever
                                        // the category switch above produced.
                                        break;
                                    }
                                case PdoParameterCategory.MapPar:
                                    {
                                        // A mapping entry packs index, subindex and bit length
                                        // high to low. For example, 0x60000108 prints 0x6000_01
                                        // LEN=08.
                                        var mappedObjectRaw = val32 >> 8;
                                        var mappedObject = 0xFFFFFF & mappedObjectRaw;
                                        var mappValH16 = (0xFFFF00 & mappedObject) >> 8;
                                        var mappValL8 = 0xFF & mappedObject;
                                        var mappLen = 0xFF & val32;

                                        var mappValH16str = (mappValH16.ToString("X").PadLeft(4, '0'));
                                        var mappValL8str = (mappValL8.ToString("X").PadLeft(2, '0'));
                                        var mappLenhstr = (mappLen.ToString("X").PadLeft(2, '0'));
                                        prefix2 = string.Format("= 0x{0}_{1} LEN={2}", mappValH16str, mappValL8str, mappLenhstr);
                                        break;
                                    }
                            }
                        }

                        // These fields are decoded but never read afterwards, except e. The n mask
                        // 0x0C with shift 3 differs from the 2-bit field at bits 2 and 3.
                        var ccs = (0xE0 & cmd) >> 5;
                        var toggle = (0x10 & cmd) >> 4;
                        var n = (0x0C & cmd) >> 3;
                        // e is bit 1 of the command byte. When it is 0, the frame is later shown
                        // as a segmented transfer, unless the command is OK, abort or upload init.
                        var e = (0x02 & cmd) >> 1;
                        var s = (0x01 & cmd);

                        // The switch further down sets at most one of these, because each case
                        // sets a single flag. Commands outside that switch leave all three false.
                        bool isRead = false;
                        bool isWrite = false;
                        bool isErrAbort = false;

                        // data_size stays 0 unless the command is one of the expedited widths, and
                        // that 0 is what size_string shows for other commands.
                        var data_size = 0;
                        // val keeps the whole 32-bit field even for narrower commands, so non-zero
                        // bytes beyond the width still show in the unsigned text and the hex.
                        var val = val32;

                        // val_signed reinterprets the value at the command's width, so a negative
                        // number shows beside its unsigned form. For example, a 1-byte 0xFF prints
                        // 255=-1. For 3-byte transfers -1 is used, which always shows a differing
                        // pair.
                        Int32 val_signed = (Int32)val32;
                        switch (cmd)
                        {
                            case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_4BYTE:
                            case SdoConstants.SDO_REPLY_4BYTE_READ:
                                {
                                    // At 4 bytes all 32 bits are reinterpreted, so 0xFFFFFFFF
                                    // prints as 4294967295=-1.
                                    val_signed = (Int32)val32;
                                    break;
                                }
                            case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_3BYTE:
                            case SdoConstants.SDO_REPLY_3BYTE_READ:
                                {
                                    val_signed = -1;
                                    break;
                                }
                            case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_2BYTE:
                            case SdoConstants.SDO_REPLY_2BYTE_READ:
                                {
                                    // For example, a 2-byte value of 0xFFFE gives val_signed=-2,
                                    // while val prints as 65534.
                                    val_signed = (Int16)val16;
                                    break;
                                }
                            case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE:
                            case SdoConstants.SDO_REPLY_1BYTE_READ:
                                {
                                    val_signed = (sbyte)(val8);
                                    break;
                                }

                        }

                        // Besides the expedited widths, upload init counts as a read and the plain
                        // OK reply counts as a write. That choice decides below whether a name and
                        // a size text are shown.
                        switch (cmd)
                        {
                            case SdoConstants.SDO_REPLY_4BYTE_READ:
                            case SdoConstants.SDO_REPLY_3BYTE_READ:
                            case SdoConstants.SDO_REPLY_2BYTE_READ:
                            case SdoConstants.SDO_REPLY_1BYTE_READ:
                                {
                                    isRead = true;
                                    break;
                                }
                            case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_4BYTE:
                            case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_3BYTE:
                            case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_2BYTE:
                            case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE:
                                {
                                    isWrite = true;
                                    break;
                                }
                            case SdoConstants.SDO_SEGMENTED_UPLO_INIT:
                                {
                                    isRead = true;
                                    break;
                                }
                            case SdoConstants.SDO_REPLY_OK:
                                {
                                    isWrite = true;
                                    break;
                                }
                            // An abort sets only this flag, so the type reads "ERROR_ABORT" and
                            // neither a name nor a size text is added.
                            case SdoConstants.SDO_REPLY_ERROR_ABORT:
                                {
                                    isErrAbort = true;
                                    break;
                                }
                        }

                        {//Short value
                            // query_cmd is only read by the console trace and does not change the
                            // returned text.
                            int query_cmd = 0;
                            var value_string = string.Empty;
                            var val_signedstr = val_signed.ToString();
                            var val_uintstr = val.ToString();
                            string val_concatenated;
                            // The signed form is only appended when it differs from the unsigned
                            // text.
                            if (val_signedstr == val_uintstr)
                            {
                                val_concatenated = (val_signedstr);
                            }
                            else
                            {
                                // For example, a 2-byte 0xFFFE gives "65534=-2", while 300 prints
                                // once because both forms match.
                                val_concatenated = string.Format("{0}={1}", val, val_signed);
                            }

                            string val_string = (string.Empty);
                            string data_size_str = string.Empty;
                            // The width label is padded to eight characters so the values line up:
                            // "[8-bit]" gets one trailing space and "[32-bit]" none. For example,
                            // a 4-byte 300 gives "[32-bit] Value=0x0000012C=300".
                            string template_size = "[{0}-bit]";
                            string template_size_and_value = "{0} Value={1}={2}";
                            switch (cmd)
                            {
                                case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_4BYTE:
                                case SdoConstants.SDO_REPLY_4BYTE_READ:
                                    {
                                        query_cmd = 3;
                                        data_size = 32;
                                        data_size_str = string.Format(template_size, data_size).PadRight(8);
                                        // PadLeft only widens, so the hex text gets at least eight
                                        // digits and is never cut short.
                                        val_string = (string.Format("0x{0}", (val).ToString("X").PadLeft(8, '0')));
                                        value_string = string.Format(template_size_and_value, data_size_str, val_string, val_concatenated);
                                        break;
                                    }
                                case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_3BYTE:
                                case SdoConstants.SDO_REPLY_3BYTE_READ:
                                    {
                                        query_cmd = 3;
                                        data_size = 24;
                                        data_size_str = string.Format(template_size, data_size).PadRight(8);
                                        // Six digits is only a minimum. A value with byte 7 set
                                        // prints more, because PadLeft never cuts.
                                        val_string = (string.Format("0x{0}", (val).ToString("X").PadLeft(6, '0')));
                                        value_string = string.Format(template_size_and_value, data_size_str, val_string, val_concatenated);
                                        break;
                                    }
                                case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_2BYTE:
                                case SdoConstants.SDO_REPLY_2BYTE_READ:
                                    {
                                        query_cmd = 2;
                                        data_size = 16;
                                        data_size_str = string.Format(template_size, data_size).PadRight(8);
                                        val_string = (string.Format("0x{0}", (val).ToString("X").PadLeft(4, '0')));
                                        value_string = string.Format(template_size_and_value, data_size_str, val_string, val_concatenated);
                                        break;
                                    }
                                case SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE:
                                case SdoConstants.SDO_REPLY_1BYTE_READ:
                                    {
                                        query_cmd = 1;
                                        data_size = 8;
                                        data_size_str = string.Format(template_size, data_size).PadRight(8);
                                        val_string = (string.Format("0x{0}", (val).ToString("X").PadLeft(2, '0')));
                                        value_string = string.Format(template_size_and_value, data_size_str, val_string, val_concatenated);
                                        break;
                                    }
                                case SdoConstants.SDO_SEGMENTED_UPLO_INIT://0x40
                                    {
                                        // Upload init gets no value text here. The segmented block
                                        // below may put the entry name in its place.
                                        value_string = (string.Empty);
                                        break;
                                    }
                                case SdoConstants.SDO_REPLY_ERROR_ABORT://0x80
                                    {
                                        // The abort code is all of bytes 4 to 7. For example, 00
                                        // 00 02 06 gives 0x06020000 and the text "ABORT
                                        // SDO_ABORT_CODE=0x06020000=SDOAC_OBJECT_NOT_EXIST",
                                        // followed by the name's padding spaces.
                                        var abortCodeValue = val;
                                        var abortCode = SdoAbortCode(abortCodeValue);

                                        value_string = string.Format("ABORT {0}", abortCode);
                                        break;
                                    }
                                case SdoConstants.SDO_REPLY_OK://0x60
                                    {
                                        value_string = string.Format("OK");
                                        break;
                                    }
                            }


                            // Writes one line per decoded SDO frame while the flag is set. The
                            // output goes to the console, not into the returned text.
                            if (TraceSdoSizeCommand)
                                Console.WriteLine("SizeFormCommand={0}", query_cmd);


                            // For commands without an expedited width, this reads "Size=0-bit".
                            string size_string = string.Format("Size={0}-bit", data_size);
                            // A command outside the known expedited, upload-init, OK and abort
                            // codes leaves every flag false and prints "?????".
                            string etype_string = isRead ? ("READ ") : isWrite ? ("WRITE") : isErrAbort ? ("ERROR_ABORT") : "?????";

                            string name2 = (string.Empty);
                            // Writes show the entry name in both directions, while reads show it
                            // only on server replies below.
                            if (isWrite)
                            {
                                if (odName != null)
                                {
                                    name2 = string.Format(" Name={0}", odName);
                                }
                            }
                            if (isRead)
                            {
                                if (isClientTx)
                                {//Client Request
                                    // A read request carries no value, so a zero value shows the
                                    // expected width instead. A non-zero value in a request is
                                    // still printed.
                                    if (val == 0)
                                    {//Value 0
                                        value_string = size_string;
                                    }
                                }
                                else
                                {//Server Reply
                                    if (odName != null)
                                    {
                                        name2 = string.Format(" Name={0}", odName);
                                    }
                                }
                            }
                            else if (isWrite)
                            {
                                if (isServerTx)
                                {//Server tx
                                    // A download acknowledge from the server carries no width, so
                                    // a zero value shows the size taken from the command. For
                                    // unmatched commands that size is 0.
                                    if (val == 0)
                                    {//when server replys to download, the bit-width is not transmitted
                                        value_string = size_string;
                                    }
                                }
                            }




                            // This OK text is reapplied after the read/write adjustments, so a
                            // reply OK never shows a size string.
                            switch (cmd)
                            {
                                case SdoConstants.SDO_REPLY_OK://0x60
                                    {
                                        value_string = string.Format("OK");
                                        break;
                                    }
                            }


                            // The reply label carries two trailing spaces to match the width of
                            // "[SDO REQUEST]", just as "READ " matches "WRITE", so the columns
                            // after it line up.
                            string sdotype = isClientTx ? ("[SDO REQUEST]") : ("[SDO REPLY]  ");

                            //Segmented
                            if (e == 0)
                            {
                                switch (cmd)
                                {
                                    case SdoConstants.SDO_REPLY_OK://0x60
                                    case SdoConstants.SDO_REPLY_ERROR_ABORT://0x80
                                        {
                                            e = 1;//always
                                            break;
                                        }
                                    case SdoConstants.SDO_SEGMENTED_UPLO_INIT:
                                        {
                                            e = 1;//always
                                            // For upload init, the value text becomes "Name=..."
                                            // when the entry is known and stays empty otherwise.
                                            value_string = (string.Empty);
                                            if (odName != null)
                                            {
                                                value_string = string.Format("Name={0}", odName);
                                            }
                                            break;
                                        }
                                }
                            }
                            if (e == 0)
                            {
                                // The segmented label replaces the width and value text. A
                                // dictionary prefix can still be appended after it below, because
                                // these commands are not among the excluded ones.
                                value_string = "Segmented Transfer";
                            }

                            // For example, node 5 prints as 5 and node 33 prints as 0x21.
                            var sdoIdntStr = idDevice < 10 ? (idDevice.ToString()) : (string.Format("0x{0}", idDevice.ToString("X").PadLeft(2, '0')));
                            // For example, index 0x1018 with subindex 1 gives "0x1018_01 ", with a
                            // trailing space.
                            var idxstr = string.Format("0x{0}_{1} ", mindex.ToString("X").PadLeft(4, '0'), msubindex.ToString("X").PadLeft(2, '0'));

                            string idxPrefix = string.Format("Index={0}", idxstr);
                            // These command bytes drop both the index and the value text from the
                            // output.
                            switch (cmd)
                            {
                                case 0x00:
                                case 0x1B:
                                case 0x41:
                                case 0x70: { value_string = (string.Empty); idxPrefix = string.Empty; break; }
                            }


                            if (!string.IsNullOrWhiteSpace(prefix2))
                            {
                                // Object dictionary details are not appended to upload-init, OK or
                                // abort frames, which carry no value for that entry.
                                switch (cmd)
                                {
                                    case SdoConstants.SDO_SEGMENTED_UPLO_INIT://0x40
                                    case SdoConstants.SDO_REPLY_OK://0x60
                                    case SdoConstants.SDO_REPLY_ERROR_ABORT://0x80
                                        break;
                                    default:
                                        // The prefix is appended with no separator. For example, a
                                        // 4-byte value of 0x80000181 on a COB-ID entry gives
                                        // "[32-bit] Value=0x80000181=2147484033=-2147483263=
                                        // [FlagsCob=0x80000000, CobId=0x181]".
                                        value_string = string.Format("{0}{1}", value_string, prefix2);
                                        break;
                                }

                            }


                            // Abort frames omit the index, although bytes 1 to 3 still hold it.
                            if (isErrAbort)
                            {
                                idxPrefix = string.Empty;
                            }
                            // The parts are joined with single spaces, so empty parts leave runs
                            // of spaces. For example, a server reply to a 2-byte read of 300 from
                            // node 5 at index 0x2000_00, with no dictionary entry, gives "[SDO
                            // REPLY]   READ  Id=5 Index=0x2000_00  [16-bit] Value=0x012C=300 ".
                            str = string.Format("{0} {1} Id={2} {3} {4} {5}", sdotype, etype_string, sdoIdntStr, idxPrefix, value_string, name2);
                        }
                    }
                }
            }

            // str is always set by the format above, so this method does not return an empty
            // string.
            return (str);

        }

        /// <summary>
        /// Maps a 32-bit SDO abort code to a name. Unknown codes still print as 8-digit hex. The
        /// names are padded to equal width so log columns line up.
        /// </summary>
        private static string SdoAbortCode(uint abortCodeValue)
        {
            string str = null;
            {
                switch (abortCodeValue)
                {
                    case 0x05030000: str = ("SDOAC_TOGGEL_BIT_ERROR                 "); break;
                    case 0x05040000: str = ("SDOAC_TIME_OUT                         "); break;
                    case 0x05040001: str = ("SDOAC_UNKNOWN_COMMAND_SPECIFIER        "); break;
                    case 0x05040002: str = ("SDOAC_INVALID_BLOCK_SIZE               "); break;
                    case 0x05040003: str = ("SDOAC_INVALID_SEQUENCE_NUMBER          "); break;
                    case 0x05040004: str = ("SDOAC_CRC_ERROR                        "); break;
                    case 0x05040005: str = ("SDOAC_OUT_OF_MEMORY                    "); break;
                    case 0x06010000: str = ("SDOAC_UNSUPPORTED_ACCESS               "); break;
                    case 0x06010001: str = ("SDOAC_READ_TO_WRITE_ONLY_OBJ           "); break;
                    case 0x06010002: str = ("SDOAC_WRITE_TO_READ_ONLY_OBJ           "); break;
                    case 0x06020000: str = ("SDOAC_OBJECT_NOT_EXIST                 "); break;
                    case 0x06040041: str = ("SDOAC_OBJECT_NOT_MAPPABLE              "); break;
                    case 0x06040042: str = ("SDOAC_PDO_LENGTH_EXCEEDED              "); break;
                    case 0x06040043: str = ("SDOAC_GEN_PARAM_INCOMPATIBILITY        "); break;
                    case 0x06040047: str = ("SDOAC_GEN_INTERNAL_INCOMPATIBILITY     "); break;
                    case 0x06060000: str = ("SDOAC_ACCESS_FAILED_DUE_HW_ERROR       "); break;
                    case 0x06070010: str = ("SDOAC_DATA_TYPE_LENGTH_NOT_MATCH       "); break;
                    case 0x06070012: str = ("SDOAC_DATA_TYPE_LENGTH_TOO_HIGH        "); break;
                    case 0x06070013: str = ("SDOAC_DATA_TYPE_LENGTH_TOO_LOW         "); break;
                    case 0x06090011: str = ("SDOAC_SUB_INDEX_NOT_EXIST              "); break;
                    case 0x06090030: str = ("SDOAC_VALUE_RANGE_EXCEEDED             "); break;
                    case 0x06090031: str = ("SDOAC_VALUE_RANGE_TOO_HIGH             "); break;
                    case 0x06090032: str = ("SDOAC_VALUE_RANGE_TOO_LOW              "); break;
                    case 0x06090036: str = ("SDOAC_MAX_VALUE_LESS_MIN_VALUE         "); break;
                    case 0x060A0023: str = ("SDOAC_RESOURCE_NOT_AVAILABLE           "); break;
                    case 0x08000000: str = ("SDOAC_GENERAL_ERROR                    "); break;
                    case 0x08000020: str = ("SDOAC_DATA_NOT_TRANSF_OR_STORED        "); break;
                    case 0x08000021: str = ("SDOAC_DATA_NOT_TRANSF_DUE_LOCAL_CONTROL"); break;
                    case 0x08000022: str = ("SDOAC_DATA_NOT_TRANSF_DUE_DEVICE_STATE "); break;
                    case 0x08000023: str = ("SDOAC_OBJECT_DICTIONARY_NOT_EXIST      "); break;
                    case 0x0A000001: str = ("SDOAC_UNKNOWN_NETWORK_ID               "); break;
                    case 0x0A000002: str = ("SDOAC_UNKNOWN_NODE_ID                  "); break;
                    case 0x0A000003: str = ("SDOAC_SDO_CLIENT_BUSY                  "); break;

                }
            }
            // Eight hex digits keep the code at a fixed width whether or not a name follows.
            var sdoAbortCode = string.Format("0x{0}", abortCodeValue.ToString("X").PadLeft(8, '0'));
            if (str == null)
            {
                // An unknown code, such as 0x12345678, prints "SDO_ABORT_CODE=0x12345678" with no
                // name.
                str = string.Format("SDO_ABORT_CODE={0}", sdoAbortCode);
            }
            else
            {
                str = string.Format("SDO_ABORT_CODE={0}={1}", sdoAbortCode, str);
            }

            return (str);
        }



        /// <summary>
        /// Formats a PDO by number and direction with the fixed layouts below. Numbers and
        /// directions not listed return "???".
        /// </summary>
        private static string PdoMessageInterpetation(int pdoNumber, bool isTxPdo, byte[] data)
        {
            int len = data == null ? 0 : data.Length;
            int maxIdx = len - 1;
            string prefix2 = string.Empty;

            var isRpdo = (!isTxPdo);
            var pdoInfo = isTxPdo ? (string.Format("TPDO{0}", pdoNumber)) : (string.Format("RPDO{0}", pdoNumber));

            // As in the SDO decoder, a null or short payload yields 0 for each missing byte. Only
            // the analog and TPDO4 paths read the array directly.
            var dlen = data == null ? (0) : (data.Length);
            byte byte_0 = 0;
            var byte0 = dlen <= 0 ? (null) : ((byte?)(data[0]));
            var byte1 = dlen <= 1 ? (null) : ((byte?)(data[1]));
            var byte2 = dlen <= 2 ? (null) : ((byte?)(data[2]));
            var byte3 = dlen <= 3 ? (null) : ((byte?)(data[3]));
            var byte4 = dlen <= 4 ? (null) : ((byte?)(data[4]));
            var byte5 = dlen <= 5 ? (null) : ((byte?)(data[5]));
            var byte6 = dlen <= 6 ? (null) : ((byte?)(data[6]));
            var byte7 = dlen <= 7 ? (null) : ((byte?)(data[7]));
            var b0 = byte0.HasValue ? (byte0.Value) : (byte_0);
            var b1 = byte1.HasValue ? (byte1.Value) : (byte_0);
            var b2 = byte2.HasValue ? (byte2.Value) : (byte_0);
            var b3 = byte3.HasValue ? (byte3.Value) : (byte_0);
            var b4 = byte4.HasValue ? (byte4.Value) : (byte_0);
            var b5 = byte5.HasValue ? (byte5.Value) : (byte_0);
            var b6 = byte6.HasValue ? (byte6.Value) : (byte_0);
            var b7 = byte7.HasValue ? (byte7.Value) : (byte_0);
            // Each byte is shown in decimal and hex, for example 171 as "171=0xAB". Only RPDO4
            // uses these strings, and missing bytes print as "0=0x00".
            var vb0 = string.Format("{0}=0x{1}", b0, b0.ToString("X").PadLeft(2, '0'));
            var vb1 = string.Format("{0}=0x{1}", b1, b1.ToString("X").PadLeft(2, '0'));
            var vb2 = string.Format("{0}=0x{1}", b2, b2.ToString("X").PadLeft(2, '0'));
            var vb3 = string.Format("{0}=0x{1}", b3, b3.ToString("X").PadLeft(2, '0'));
            var vb4 = string.Format("{0}=0x{1}", b4, b4.ToString("X").PadLeft(2, '0'));
            var vb5 = string.Format("{0}=0x{1}", b5, b5.ToString("X").PadLeft(2, '0'));
            var vb6 = string.Format("{0}=0x{1}", b6, b6.ToString("X").PadLeft(2, '0'));
            var vb7 = string.Format("{0}=0x{1}", b7, b7.ToString("X").PadLeft(2, '0'));

            // isRpdo and isTxPdo are exact opposites, so exactly one of the two tables is
            // consulted. The base decoder only passes PDO numbers 1 to 4.
            if (isRpdo)
            {//Digital Outputs
                switch (pdoNumber)
                {
                    case 1://RPDO1 DigitalOut
                        {
                            // Bit 7 of byte 0 maps to output A and bit 0 to H. For example, 0x81
                            // prints 1,0,0,0,0,0,0,1.
                            var DoA = 1u & (uint)(b0 >> 7);
                            var DoB = 1u & (uint)(b0 >> 6);
                            var DoC = 1u & (uint)(b0 >> 5);
                            var DoD = 1u & (uint)(b0 >> 4);
                            var DoE = 1u & (uint)(b0 >> 3);
                            var DoF = 1u & (uint)(b0 >> 2);
                            var DoG = 1u & (uint)(b0 >> 1);
                            var DoH = 1u & (uint)(b0 >> 0);

                            prefix2 = string.Format("RPDO1 DIGITAL_OUT ON/OFF: {0},{1},{2},{3},{4},{5},{6},{7}",
                                DoA, DoB, DoC, DoD, DoE, DoF, DoG, DoH);
                            break;
                        }
                    case 2://RPDO2 AnalogOut
                        {
                            // Each channel is a little-endian 16-bit pair at bytes 2i and 2i+1.
                            // Channels beyond the payload print as empty.
                            UInt16? tuA = UnpackAnalog16BitValueFromPdoMsg(0, data);
                            UInt16? tuB = UnpackAnalog16BitValueFromPdoMsg(1, data);
                            UInt16? tuC = UnpackAnalog16BitValueFromPdoMsg(2, data);
                            UInt16? tuD = UnpackAnalog16BitValueFromPdoMsg(3, data);

                            // For example, the payload 10 00 20 00 prints "A1=16, A2=32, A3=,
                            // A4=", because null values format as empty text.
                            prefix2 = string.Format("RPDO2 ANALOG OUT: A1={0}, A2={1}, A3={2}, A4={3}",
                                tuA, tuB, tuC, tuD);
                            break;
                        }
                    case 3://RPDO3 AnalogIn
                        {
                            // RPDO3 reads the same four byte pairs as RPDO2 but labels them A5 to
                            // A8.
                            UInt16? tuA = UnpackAnalog16BitValueFromPdoMsg(0, data);
                            UInt16? tuB = UnpackAnalog16BitValueFromPdoMsg(1, data);
                            UInt16? tuC = UnpackAnalog16BitValueFromPdoMsg(2, data);
                            UInt16? tuD = UnpackAnalog16BitValueFromPdoMsg(3, data);

                            prefix2 = string.Format("RPDO3 ANALOG IN: A5={0}, A6={1}, A7={2}, A8={3}",
                                tuA, tuB, tuC, tuD);
                            break;
                        }
                    case 4://RPDO4
                        {
                            // The generic layout lists all eight bytes in order, for example
                            // "RPDO4: 1=0x01,0=0x00,...", with missing bytes shown as zero.
                            prefix2 = string.Format("RPDO4: {0},{1},{2},{3},{4},{5},{6},{7}",
                                vb0, vb1, vb2, vb3, vb4, vb5, vb6, vb7);
                            break;
                        }
                }

            }
            else if (isTxPdo)
            {//Digital Inputs
                switch (pdoNumber)
                {
                    case 1://TPDO1 DigitalIn
                        {
                            // Uses the same bit order as RPDO1: bit 7 is input A and bit 0 is
                            // input H.
                            var DoA = 1u & (uint)(b0 >> 7);
                            var DoB = 1u & (uint)(b0 >> 6);
                            var DoC = 1u & (uint)(b0 >> 5);
                            var DoD = 1u & (uint)(b0 >> 4);
                            var DoE = 1u & (uint)(b0 >> 3);
                            var DoF = 1u & (uint)(b0 >> 2);
                            var DoG = 1u & (uint)(b0 >> 1);
                            var DoH = 1u & (uint)(b0 >> 0);

                            prefix2 = string.Format("TPDO1 DIGITAL_IN: {0},{1},{2},{3},{4},{5},{6},{7}",
                                DoA, DoB, DoC, DoD, DoE, DoF, DoG, DoH);
                            break;
                        }
                    case 2://TPDO2 AnalogIn
                        {
                            UInt16? tuA = UnpackAnalog16BitValueFromPdoMsg(0, data);
                            UInt16? tuB = UnpackAnalog16BitValueFromPdoMsg(1, data);
                            UInt16? tuC = UnpackAnalog16BitValueFromPdoMsg(2, data);
                            UInt16? tuD = UnpackAnalog16BitValueFromPdoMsg(3, data);

                            prefix2 = string.Format("TPDO2 ANALOG IN: A1={0}, A2={1}, A3={2}, A4={3}",
                                tuA, tuB, tuC, tuD);
                            break;
                        }
                    case 3://TPDO3 AnalogIn
                        {
                            // Uses the same byte pairs as TPDO2, labelled A5 to A8.
                            UInt16? tuA = UnpackAnalog16BitValueFromPdoMsg(0, data);
                            UInt16? tuB = UnpackAnalog16BitValueFromPdoMsg(1, data);
                            UInt16? tuC = UnpackAnalog16BitValueFromPdoMsg(2, data);
                            UInt16? tuD = UnpackAnalog16BitValueFromPdoMsg(3, data);

                            prefix2 = string.Format("TPDO3 ANALOG IN: A5={0}, A6={1}, A7={2}, A8={3}",
                                tuA, tuB, tuC, tuD);
                            break;
                        }
                    case 4://TPDO4
                        {

                            UInt16 ValueIn1;
                            UInt16 ValueIn2;
                            UInt32 Encoder;
                            // This call indexes bytes 0 to 3 without a length check, so a payload
                            // shorter than 4 bytes throws. GetMessageInterpetation turns that
                            // exception into the log text.
                            UnpackIxFrequencyAndEncoder(data, out ValueIn1, out ValueIn2, out Encoder);
                            // For example, bytes 34 12 78 56 print "F1=4660=0x1234,
                            // F2=22136=0x5678, ENC=1450709556=0x56781234".
                            var vfreq1luhex = string.Format("{0}=0x{1}", ValueIn1, ValueIn1.ToString("X").PadLeft(4, '0'));
                            var vfreq2luhex = string.Format("{0}=0x{1}", ValueIn2, ValueIn2.ToString("X").PadLeft(4, '0'));
                            var vfencodehex = string.Format("{0}=0x{1}", Encoder, Encoder.ToString("X").PadLeft(8, '0'));
                            prefix2 = string.Format("TPDO4 REQ/ENC IN: F1={0}, F2={1}, ENC={2}",
                                vfreq1luhex, vfreq2luhex, vfencodehex);
                            break;
                        }
                }
            }

            if (string.IsNullOrWhiteSpace(prefix2))
            {
                // Reached when no layout produced text, so callers always get non-empty text.
                prefix2 = "???";
            }
            return (prefix2);
        }

        /// <summary>
        /// Reads two little-endian 16-bit values from bytes 0 to 3. The encoder is the same four
        /// bytes read as one 32-bit value, with F2 as the high half. For example, 34 12 78 56 gives
        /// F1=0x1234, F2=0x5678 and ENC=0x56781234.
        /// </summary>
        private static void UnpackIxFrequencyAndEncoder(byte[] msgData, out ushort freqValueIn1, out ushort freqValueIn2, out uint encoderValue)
        {
            //Unpack frequencies and encoder
            UInt64 F1_Lu = msgData[1]; F1_Lu <<= 8; F1_Lu = ((((UInt64)(65535)) & (F1_Lu | msgData[0])));
            UInt64 F2_Lu = msgData[3]; F2_Lu <<= 8; F2_Lu = ((((UInt64)(65535)) & (F2_Lu | msgData[2])));
            freqValueIn1 = ((UInt16)(F1_Lu));
            freqValueIn2 = ((UInt16)(F2_Lu));

            UInt64 enc = F2_Lu << 16 | F1_Lu;
            encoderValue = ((UInt32)(enc));
        }

        /// <summary>
        /// Returns channel index as a little-endian 16-bit value from bytes 2*index and 2*index+1.
        /// Returns null when the high byte lies past the end of the payload, including a null
        /// payload.
        /// </summary>
        private static UInt16? UnpackAnalog16BitValueFromPdoMsg(int index, byte[] msgData)
        {
            int len = msgData == null ? 0 : msgData.Length;
            int maxIdx = len - 1;

            int idxOne = 2 * index + 1;
            int idxZero = 2 * index;
            // For example, a 5-byte payload gives maxIdx=4. Index 1 reads bytes 2 and 3, while
            // index 2 needs byte 5 and returns null, so a trailing odd byte is never shown.
            if (idxOne > maxIdx)
            {
                return (null);
            }
            else
            {

                UInt64 analogValue = msgData[idxOne];
                analogValue <<= 8;
                // For example, bytes 10 27 give 0x2710, which is 10000.
                analogValue = ((((UInt64)(65535)) & (analogValue | msgData[idxZero])));
                return (UInt16)(analogValue);
            }
        }

        /// <summary>
        /// Returns an empty string for codes without a name, so callers add "=name" only when one
        /// is known.
        /// </summary>
        private static string EmergencyErrorCodeToString(UInt32 emergencyErrorCode)
        {


            // The value is matched against each listed EmergencyErrorCodes constant. Any other
            // value falls through to the empty string.
            switch (emergencyErrorCode)
            {
                case EmergencyErrorCodes.EMCYERRC_NO_ERROR: return "EMCYERRC_NO_ERROR";

                case EmergencyErrorCodes.EMCYERRC_CAN_OVERRUN: return "EMCYERRC_CAN_OVERRUN";
                case EmergencyErrorCodes.EMCYERRC_CAN_IN_ERROR_PASSIVE_MODE: return "EMCYERRC_CAN_IN_ERROR_PASSIVE_MODE";
                case EmergencyErrorCodes.EMCYERRC_LIFEGUARD_ERROR_OR_HEARTBEAT_ERROR: return "EMCYERRC_LIFEGUARD_ERROR_OR_HEARTBEAT_ERROR";
                case EmergencyErrorCodes.EMCYERRC_RECOVERED_FROM_BUSOFF: return "EMCYERRC_RECOVERED_FROM_BUSOFF";
                case EmergencyErrorCodes.EMCYERRC_BUSOFF_OCCURED: return "EMCYERRC_BUSOFF_OCCURED";
                case EmergencyErrorCodes.EMCYERRC_TRANSMIT_COBID_COLLISION: return "EMCYERRC_TRANSMIT_COBID_COLLISION";

                case EmergencyErrorCodes.EMCYERRC_PDO_NOT_PROCESSED_DUE_TO_LENGTH_ERROR: return "EMCYERRC_PDO_NOT_PROCESSED_DUE_TO_LENGTH_ERROR";
                case EmergencyErrorCodes.EMCYERRC_PDO_LENGTH_EXCEEDED: return "EMCYERRC_PDO_LENGTH_EXCEEDED";

            }
            return (string.Empty);
        }



        /// <summary>
        /// Decodes one frame into log text. The 11-bit identifier is split into a function code
        /// (upper four bits, multiples of 128) and a node id (lower seven bits). For example, 0x581
        /// gives functionCode=1408 and nodeId=1. Any frame that yields no text returns "???".
        /// </summary>
        private static string GetMessageInterpetationBase(Tuple<UInt32, bool, byte[], string, object> msg)
        {
            string str = string.Empty;
            // NODE_ID_MASK keeps bits 0 to 6, for node ids 0 to 127, and its complement keeps bit
            // 7 and above. After the 11-bit mask, the function code is always a multiple of 128
            // from 0 to 1920.
            UInt32 NODE_ID_MASK = (127);
            UInt32 FUNCTION_CODE_MASK = (~NODE_ID_MASK);

            // Only the lower 11 bits of Item1 are kept, so extended-frame or flag bits above bit
            // 10 never reach the switch below.
            var cobid1 = (UInt16)((UInt32)(2047) & msg.Item1);
            var isTx = msg.Item2;

            UInt16 functionCode = (UInt16)(cobid1 & FUNCTION_CODE_MASK);
            byte nodeId = (byte)(cobid1 & NODE_ID_MASK);
            // Method is computed but never read. The switch uses functionCode, which still carries the 128
            // multiples.
            byte Method = (byte)(functionCode >> 7);
            // dat may be null. The byte extraction below treats that as an empty payload, but
            // TPDO4 unpacking reads the array directly, throws, and is caught by the caller.
            var dat = msg.Item3;

            {
                var strData = MessageTuple.GetCanMessageAsHexInfo((uint)cobid1, dat, true, true);

                var dlen = dat == null ? (0) : (dat.Length);
                // Data bytes that are missing become null and then 0, so short or null payloads
                // decode as if they were zero-padded to eight bytes. The heartbeat case needs the
                // null form to detect an empty frame.
                var byte0 = dlen <= 0 ? (null) : ((byte?)(dat[0]));
                var byte1 = dlen <= 1 ? (null) : ((byte?)(dat[1]));
                var byte2 = dlen <= 2 ? (null) : ((byte?)(dat[2]));
                var byte3 = dlen <= 3 ? (null) : ((byte?)(dat[3]));
                var byte4 = dlen <= 4 ? (null) : ((byte?)(dat[4]));
                var byte5 = dlen <= 5 ? (null) : ((byte?)(dat[5]));
                var byte6 = dlen <= 6 ? (null) : ((byte?)(dat[6]));
                var byte7 = dlen <= 7 ? (null) : ((byte?)(dat[7]));

                byte byte_0 = 0;
                var b0 = byte0.HasValue ? (byte0.Value) : (byte_0);
                var b1 = byte1.HasValue ? (byte1.Value) : (byte_0);
                var b2 = byte2.HasValue ? (byte2.Value) : (byte_0);
                var b3 = byte3.HasValue ? (byte3.Value) : (byte_0);
                var b4 = byte4.HasValue ? (byte4.Value) : (byte_0);
                var b5 = byte5.HasValue ? (byte5.Value) : (byte_0);
                var b6 = byte6.HasValue ? (byte6.Value) : (byte_0);
                var b7 = byte7.HasValue ? (byte7.Value) : (byte_0);


                // A case that has no text for the frame leaves str empty, and the check at the end
                // turns that into "???".
                switch (functionCode)
                {
                    // NMT is only decoded for identifier 0. A non-zero node id under function code
                    // 0 falls through to "???".
                    case 0:
                        if (nodeId == 0)
                        {
                            // Command bytes outside the five CANopenMasterCmd values keep the "?"
                            // mode.
                            var modeStr = "?";

                            // Byte 1 is the target node, and 0 addresses all nodes. Node ids below
                            // 10 print in decimal, others in hex; for example, 12 prints as 0x0C.
                            var nodeIdStr = b1 < 10 ? (b1.ToString()) : (string.Format("0x{0}", b1.ToString("X").PadLeft(2, '0')));
                            if (b1 == 0)
                            {
                                nodeIdStr = "ALL=0";
                            }

                            switch (b0)
                            {
                                case (byte)CANopenMasterCmd.EnterOperational: modeStr = "Enter Operational"; break;
                                case (byte)CANopenMasterCmd.EnterStop: modeStr = "Enter Stop"; break;
                                case (byte)CANopenMasterCmd.EnterPreOperational: modeStr = "Enter Pre-operational"; break;
                                case (byte)CANopenMasterCmd.ResetNode: modeStr = "Reset node"; break;
                                case (byte)CANopenMasterCmd.ResetCommunication: modeStr = "Reset communication"; break;
                            }

                            // For example, a command to all nodes to enter the operational state
                            // prints "NMT DstNode=ALL=0, Mode=Enter Operational".
                            var res = string.Format("NMT DstNode={0}, Mode={1}", nodeIdStr, modeStr);
                            str = res;
                        }
                        break;
                    // Identifier 128 is SYNC. Identifiers 129 to 255 are emergency frames, and the
                    // low seven bits give the producing node.
                    case 128://SYNC
                        {
                            // Within function code 128, node id 0 is SYNC and every other node id
                            // is an emergency frame from that node.
                            if (nodeId == 0)
                            {
                                // Frame 0x080 prints just "SYNC", and its payload is not read.
                                str = string.Format("SYNC", 0);
                            }
                            else
                            {//EMERGENCY
                                ulong MFR_ERR_3 = b3;
                                ulong MFR_ERR_4 = b4;
                                ulong MFR_ERR_5 = b5;
                                ulong MFR_ERR_6 = b6;
                                ulong MFR_ERR_7 = b7;
                                // The five manufacturer bytes 3 to 7 are combined little-endian,
                                // with byte 7 at bit 32. Because a ulong is used, all 40 bits fit;
                                // for example, bytes 01 00 00 00 02 give 0x200000001.
                                var MFR_ERR_CODE_WITH_EC = (MFR_ERR_7 << 32 | MFR_ERR_6 << 24 | MFR_ERR_5 << 16 | MFR_ERR_4 << 8 | MFR_ERR_3);

                                // The error code is little-endian in bytes 0 and 1, and byte 2 is
                                // the error register.
                                var MANUAL_ERR_CODE = (uint)(b1 << 8 | b0);
                                // The error register is byte 2, shown below as two hex digits.
                                var ErrorRegister = (uint)b2;


                                var MANUAL_ERR_CODE_DISCRETE = EmergencyErrorCodeToString(MANUAL_ERR_CODE);

                                var MANUAL_ERR_CODE_DISCRETE_STR = string.IsNullOrWhiteSpace(MANUAL_ERR_CODE_DISCRETE) ? (string.Empty) : (string.Format("={0}", MANUAL_ERR_CODE_DISCRETE));
                                var MANUAL_ERR_CODE_HEXSTR = (string.Format("0x{0}", MANUAL_ERR_CODE.ToString("X").PadLeft(4, '0')));

                                var ErrorRegisterHexStr = (string.Format("0x{0}", ErrorRegister.ToString("X").PadLeft(2, '0')));
                                // The manufacturer field gets no padding, so zero prints as 0x0.
                                var MFR_ERR_CODE_WITH_EC_HEXSTR = (string.Format("0x{0}", MFR_ERR_CODE_WITH_EC.ToString("X")));

                                var EmcyCodes = string.Format("EC={0}{1}", MANUAL_ERR_CODE_HEXSTR, MANUAL_ERR_CODE_DISCRETE_STR);
                                var ErrRegStr = string.Format("ER={0}", ErrorRegisterHexStr);
                                var MErrSpecificStr = string.Format("MEC={0}", MFR_ERR_CODE_WITH_EC_HEXSTR);
                                var EmcyExtraData = string.Format("{0} {1} {2}", ErrRegStr, MErrSpecificStr, EmcyCodes);
                                // For example, node 5 with bytes 00 10 01 00 00 00 00 00 prints
                                // "EMERGENCY (NODE_ID=5) ER=0x01 MEC=0x0 EC=0x1000", plus "=name"
                                // when EmergencyErrorCodeToString knows 0x1000.
                                str = string.Format("EMERGENCY (NODE_ID={0}) {1}", nodeId, EmcyExtraData);
                            }
                            break;
                        }

                    case 256://TIME
                        {
                            if (nodeId == 0)
                            {
                                // Only identifier 256 prints TIME, and its payload is not decoded.
                                // Identifiers 257 to 383 leave str empty and end as "???".
                                str = string.Format("TIME", 0);
                            }
                            break;
                        }

                    // The PDO identifiers alternate between transmit (384, 640, 896, 1152) and
                    // receive (512, 768, 1024, 1280) for PDO numbers 1 to 4. RPDO holds the
                    // opposite of the direction passed, hence the !RPDO argument. Identifiers with
                    // node id 0 give empty text and end up as "???".
                    case 384:
                        {
                            bool RPDO = false;
                            // For example, 0x181 gives function code 384 and node 1. RPDO=false
                            // passes isTxPdo=true, so the payload is decoded as TPDO1.
                            var prefix = nodeId == 0 ? string.Empty : PdoMessageInterpetation(1, !RPDO, dat);
                            str = prefix;
                            break;
                        }

                    case 512:
                        {
                            bool RPDO = true;
                            var prefix = nodeId == 0 ? string.Empty : PdoMessageInterpetation(1, !RPDO, dat);
                            str = prefix;
                            break;
                        }
                    case 640:
                        {
                            bool RPDO = false;
                            var prefix = nodeId == 0 ? string.Empty : PdoMessageInterpetation(2, !RPDO, dat);
                            str = prefix;
                            break;
                        }


                    case 768:
                        {
                            bool RPDO = true;
                            var prefix = nodeId == 0 ? string.Empty : PdoMessageInterpetation(2, !RPDO, dat);
                            str = prefix;
                            break;
                        }

                    case 896:
                        {
                            bool RPDO = false;
                            var prefix = nodeId == 0 ? string.Empty : PdoMessageInterpetation(3, !RPDO, dat);
                            str = prefix;
                            break;
                        }


                    case 1024:
                        {
                            bool RPDO = true;
                            var prefix = nodeId == 0 ? string.Empty : PdoMessageInterpetation(3, !RPDO, dat);
                            str = prefix;
                            break;
                        }
                    case 1152:
                        {
                            bool RPDO = false;
                            var prefix = nodeId == 0 ? string.Empty : PdoMessageInterpetation(4, !RPDO, dat);
                            str = prefix;
                            break;
                        }

                    case 1280:
                        {
                            bool RPDO = true;
                            var prefix = nodeId == 0 ? string.Empty : PdoMessageInterpetation(4, !RPDO, dat);
                            str = prefix;
                            break;
                        }
                    // Identifier 1408 (0x580) carries server replies and 1536 (0x600) carries
                    // client requests. The flag passed in means "client transmitted", not the bus
                    // direction in Item2.
                    case 1408:
                        {//sdo
                            bool isClientTx = false;
                            // The node id becomes the Id shown in the SDO text. Identifier 0x580
                            // itself has node id 0 and yields "???".
                            var prefix = nodeId == 0 ? string.Empty : SdoMessageInterpetation(isClientTx, nodeId, dat);
                            str = prefix;
                            break;
                        }

                    case 1536:
                        {//sdo
                            bool isClientTx = true;
                            // Passing isClientTx=true labels the frame "[SDO REQUEST]" and lets a
                            // read request with a zero value show its width.
                            var prefix = nodeId == 0 ? string.Empty : SdoMessageInterpetation(isClientTx, nodeId, dat);
                            str = prefix;
                            break;
                        }
                    case 1664:
                        // Function code 1664 has no decoding here, so these frames end as "???".
                        break;

                    // Identifier 1792 carries the heartbeat or node guarding state. The top bit of
                    // byte 0 (the guarding toggle bit) is reported separately as T=1, and the
                    // state is read from the low seven bits, so 0x85 shows as Operational with T=1.
                    case 1792:
                        {
                            //NMT HearBeat
                            if (nodeId != 0)
                            {//Should be always 1 up to 127
                                string status_txt;
                                string ownStatus;
                                // byte0 is null only when the payload is null or empty. A single
                                // 0x00 byte is a real Boot state, not a missing one.
                                if (!byte0.HasValue)
                                {//NO data = old hearbeat format, CAN 2.0B Message already received with < 1 ms timediff
                                    // b0 is overwritten here but not read afterwards. The status
                                    // text alone marks the missing state byte.
                                    b0 = (byte)(255);
                                    status_txt = "???";
                                    ownStatus = "?";
                                }
                                else
                                {
                                    var t = (0x80 & b0) >> 7;//Unclear meaning, set upon each rx of sync
                                    ownStatus = t == 0 ? ("") : ("T=1 ");
                                    // For example, 0x05 gives "[NMT_GUARD]  Operational" with two
                                    // spaces, because ownStatus is empty when the top bit is
                                    // clear.
                                    switch (0x7F & b0)
                                    {
                                        case 0x00: status_txt = "Boot"; break; //END
                                        case 0x04: status_txt = "Stopped"; break; //END
                                        case 0x05: status_txt = "Operational"; break; //END
                                        case 0x7f: status_txt = "Pre-operational"; break; //END
                                        default: status_txt = "???"; break;
                                    }
                                }
                                // The node id is not part of the heartbeat text; only the toggle
                                // marker and the state appear.
                                str = string.Format("[NMT_GUARD] {0} {1}", ownStatus, status_txt);

                            }
                            break;
                        }

                    case 1920:
                        // Function code 1920 also yields no text and ends as "???".
                        break;
                }




            }



            // An empty or whitespace-only result from any branch becomes "???", so this method
            // never returns an empty string.
            if (string.IsNullOrWhiteSpace(str))
            {
                str = "???";
            }

            return (str);

        }
    }
}
