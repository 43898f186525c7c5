/*
 * Tests for the tool's core code: CAN frame text, the diagnostics report, CANopen frame
 * interpretation with the object dictionary, conformance script items, the ICM record, FOTA
 * packages, firmware image versions and two Windows Forms dialogs. Most tests write frames as
 * text, cast them to StdCanMessage and compare the produced strings exactly, so changing output
 * wording breaks them. The FOTA test uses its own temporary directory, and the window tests go
 * through Application.OpenForms and close only the forms they opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CANopentool;
using System.Threading;
using System.Windows.Forms;
using CrossFireIXTool;
using ErrorOutNamespace;
using Xunit;

namespace CANopentool.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Casts the text to a frame and returns the interpreter's one-line description; every
        /// interpretation test goes through this helper.
        /// </summary>
        private static string Interpret(string frame)
        {
            return CANOpenInterpetMessage.GetMessageInterpetation((StdCanMessage)frame);
        }

        // ---- CAN message text <-> StdCanMessage ----

        [Fact]
        public void CanMessageTextParsesAndPrintsBack()
        {
            StdCanMessage msg = "0x601 40 18 10 02 00 00 00 00";

            Assert.Equal(0x601, msg.id);
            Assert.Equal(8, msg.DataLen);
            Assert.Equal(0x18, msg.data[1]);
            // The id prints as 0x and three hex digits, and the data bytes print joined with no
            // spaces; the next line shows that this compact form parses back to an equal message.
            Assert.Equal("0x601 4018100200000000", (string)msg);
            Assert.True(msg == (StdCanMessage)(string)msg);
        }

        [Fact]
        public void CanMessageTextRules()
        {
            // The id keeps its low 11 bits, separators between hex digits are skipped and the
            // data field holds at most eight bytes.
            StdCanMessage msg = "0x9FF 01,02 0A 1 1 22 33 44 55 66 77";

            // Worked: 0x9FF & 0x7FF = 0x1FF; the comma is skipped and "1 1" joins into 0x11,
            // giving 01 02 0A 11 22 33 44 55, so 66 and 77 fall past the eighth byte.
            Assert.Equal("0x1FF 01020A1122334455", msg.AsStr);
            // A frame with no data still prints the space after the id.
            Assert.Equal("0x080 ", ((StdCanMessage)"0x080").AsStr);
        }

        [Fact]
        public void DiagnosticRepliesMakeTheReport()
        {
            // Each key is a request command and each value is the reply frame's text; the MinTemp
            // reply has only three data bytes.
            var replies = new Dictionary<DiagnosticReqCmd, string>
            {
                { DiagnosticReqCmd.NumPowerCycles, "0x559 00 00 00 8C" },
                { DiagnosticReqCmd.NumRunningMinutes, "0x559 00 00 4E C0" },
                { DiagnosticReqCmd.MaxTemp, "0x559 00 00 00 50" },
                { DiagnosticReqCmd.TempInterval_3_07, "0x559 00 00 13 B0" },
                { DiagnosticReqCmd.MinTemp, "0x559 00 00 00" },
            };
            var info = new DiagnosticReqInfo();

            // Every request is a frame on 0x559 whose one data byte is the command code. Commands
            // with no entry in the map get no reply, so their report lines are missing, as the
            // ShutDownReason check shows.
            foreach (StdCanMessage request in DiagnosticReqCmdHelper.CreateTxIxRequests())
            {
                Assert.Equal("0x559 " + request.data[0].ToString("X2"), request.AsStr);
                string reply;
                if (replies.TryGetValue((DiagnosticReqCmd)request.data[0], out reply))
                {
                    DiagnosticReqCmdHelper.WriteRequestResult(info, request, reply);
                }
            }

            string report = info.AsStr;
            // Worked: 0x8C = 140 power cycles and 0x4EC0 = 20160 minutes = 14 days = 2 weeks, so
            // 140 / 2 = 70 per running week.
            Assert.Contains("PowerOnCount = 140 = 70 per running week\r\n", report);
            Assert.Contains("TimeRunning = 20160 minutes = [days=14, hours=0, minutes=0]\r\n", report);
            // A raw 0x50 = 80 is reported as 25 °C, and the unstored MinTemp is reported as -55
            // °C, which matches a 55-degree offset on a raw value that starts at zero.
            Assert.Contains("Tmax = 25 °C\r\n", report);
            // A reply shorter than four bytes is not stored.
            Assert.Contains("Tmin = -55 °C\r\n", report);
            // Worked: 0x13B0 = 5040 minutes = 3.5 days, and 5040 / 20160 running minutes = 25.0 %.
            Assert.Contains("TI3 = 25.0 % = 5040 minutes = [days=3, hours=12, minutes=0]\r\n", report);
            Assert.DoesNotContain("ShutDownReason", report);
        }

        // ---- CANopen frame interpretation ----

        [Fact]
        public void InterpretsSdoNmtAndEmergencyFrames()
        {
            // 0x581 is the reply id 0x580 plus node 1. Index bytes 00 20 read little-endian as
            // 0x2000, subindex 01, and value bytes 34 12 give 0x1234 = 4660.
            string read = Interpret("0x581 4B 00 20 01 34 12 00 00");
            Assert.StartsWith("[SDO REPLY]   READ  Id=1 Index=0x2000_01", read);
            Assert.Contains("Value=0x1234=4660", read);
            Assert.Contains("Name=InputPortConfiguration_V_0x2000_01", read);

            // Id 0x000 is NMT: byte 01 is the command and byte 05 is the target node.
            Assert.Equal("NMT DstNode=5, Mode=Enter Operational", Interpret("0x000 01 05"));
            // 0x085 is 0x080 plus node 5. Bytes 10 81 give error code 0x8110, the next byte is the
            // error register 0x11, and the byte after it is MEC 0.
            Assert.Equal("EMERGENCY (NODE_ID=5) ER=0x11 MEC=0x0 EC=0x8110=EMCYERRC_CAN_OVERRUN", Interpret("0x085 10 81 11 00 00 00 00 00"));
        }

        [Fact]
        public void SdoCommandBytesChooseDirectionWidthAndAbort()
        {
            // 0x601 is a request to node 1, and command 0x2F writes one byte. 0xFF is shown as
            // unsigned 255 and as signed -1.
            string write = Interpret("0x601 2F 39 20 00 FF 00 00 00");
            Assert.StartsWith("[SDO REQUEST] WRITE Id=1 Index=0x2039_00", write);
            Assert.Contains("[8-bit]  Value=0xFF=255=-1", write);

            // Command 0x47 carries three data bytes: 56 34 12 read little-endian as 0x123456 =
            // 1193046.
            Assert.Contains("[24-bit] Value=0x123456=1193046", Interpret("0x581 47 00 10 00 56 34 12 00"));
            // A 0x60 reply confirms the write to the index and subindex it echoes.
            Assert.Contains("WRITE Id=1 Index=0x2039_00  OK", Interpret("0x581 60 39 20 00 00 00 00 00"));
            // Command 0x80 is an abort; the last four bytes 00 00 02 06 read little-endian as code
            // 0x06020000.
            Assert.Contains("ABORT SDO_ABORT_CODE=0x06020000=SDOAC_OBJECT_NOT_EXIST", Interpret("0x581 80 00 50 00 00 00 02 06"));
        }

        [Fact]
        public void ObjectDictionaryCategoriesDecodeTheValue()
        {
            // Pre-defined error field: emergency code and additional info.
            Assert.Contains("[EC=0x8130=EMCYERRC_LIFEGUARD_ERROR_OR_HEARTBEAT_ERROR, AI=0x0001]", Interpret("0x581 43 03 10 01 30 81 01 00"));
            // PDO communication parameters: COB-ID, transmission type, inhibit time, event timer.
            Assert.Contains("= [FlagsCob=0x80000000, CobId=0x181]", Interpret("0x581 43 00 18 01 81 01 00 80"));
            // Subindex 2 of 0x1801 is the transmission type, here 0xFE.
            Assert.Contains("= [Event-driven (manufacturer-specific) FEh]", Interpret("0x581 4F 01 18 02 FE 00 00 00"));
            // Subindex 3 is the inhibit time in 100 µs steps: 0x19 = 25 steps = 2.5 ms.
            Assert.Contains("= 2.5 milliseconds", Interpret("0x581 4B 02 18 03 19 00 00 00"));
            // Subindex 5 is the event timer in whole milliseconds: 0x64 = 100.
            Assert.Contains("= 100 milliseconds", Interpret("0x581 4B 03 18 05 64 00 00 00"));
            // PDO mapping entry: index, subindex and bit length.
            Assert.Contains("= 0x6000_01 LEN=08", Interpret("0x581 43 00 1A 01 08 01 00 60"));
            // An object outside the dictionary gets no name and no decoding.
            Assert.DoesNotContain("Name=", Interpret("0x581 43 99 50 00 01 00 00 00"));
        }

        [Fact]
        public void ObjectDictionaryPdoSelectionAndAddresses()
        {
            // Item1 is the entry, Item4 its index and Item5 its subindex, as the checks below use
            // them.
            var all = ObjectDictionaryIndentity.GetAllItemTuples();
            var pdo = all.Where(t => ObjectDictionaryIndentity.GetPdoCategory(t.Item1) != PdoParameterCategory.None).ToList();

            // An index and subindex pair leads back to the same entry, so address lookup and the
            // entry list agree.
            Assert.All(all, t => Assert.Equal(t.Item1, ObjectDictionaryIndentity.GetOdEntry(t.Item4, t.Item5)));
            // Any entry with a PDO category lies in the RPDO/TPDO parameter range 0x1400-0x1BFF.
            Assert.All(pdo, t => Assert.InRange(t.Item4, 0x1400u, 0x1BFFu));
            Assert.Contains(pdo, t => t.Item1 == ODE.RPDO1_MapPar_Count_V_0x1600_00);
            Assert.DoesNotContain(pdo, t => t.Item1 == ODE.TPDO1_ComPar____________Count_V_0x1800_00);
            Assert.Equal(ODEC.StringEntry, ObjectDictionaryIndentity.GetCategory(0x1008, 0));
        }

        [Fact]
        public void HeartbeatAndPdoFrames()
        {
            // Id 0x700 plus node 5 is the heartbeat, and state byte 05 is Operational.
            Assert.Equal("[NMT_GUARD]  Operational", Interpret("0x705 05"));
            // The top bit of 0xFF is the toggle, and the low seven bits 0x7F are Pre-operational.
            Assert.Equal("[NMT_GUARD] T=1  Pre-operational", Interpret("0x705 FF"));
            // With no data byte, both the toggle and the state print as question marks.
            Assert.Equal("[NMT_GUARD] ? ???", Interpret("0x705"));
            // 0x81 has bits 0 and 7 set, listed from bit 0 to bit 7.
            Assert.Equal("RPDO1 DIGITAL_OUT ON/OFF: 1,0,0,0,0,0,0,1", Interpret("0x201 81"));
            // A1 is bytes 34 12 = 4660; the analog inputs that have no bytes print empty.
            Assert.Equal("TPDO2 ANALOG IN: A1=4660, A2=, A3=, A4=", Interpret("0x281 34 12"));
            // Ids that match no known frame type give "???".
            Assert.Equal("???", Interpret("0x105 01"));
        }

        // ---- Conformance test script ----

        [Fact]
        public void ConformanceScriptItemKeepsItsLinesAndPrintsFramesInScriptForm()
        {
            // The marker line starts an item. The title and description lines follow, then a line
            // of em dashes, then the execution lines with the CAN frames.
            string script = "//<<====>><<====>><<====>><<====>><<====>><<====>\n" +
                "NMT 1 2 boot\nThe node boots and reports\n" +
                new string('\u2014', 27) + "\n" +
                "Test CAN  : CAN1  000 Tx SD  2  81 01\nTest CAN  : CAN1  701 Rx SD  1  00\n";
            ConfTestItem item = CANopenConformanceTest.Convert2ConfTestItems(script).Single();

            // The item also keeps its text lines as messages, so only the ones that hold data are
            // frames.
            List<MessageTuple> frames = item.Messages.Where(m => m.HasData).ToList();

            // Frames print back in the script's own column layout, with a trailing space after the
            // last data byte.
            Assert.Equal(new string[] { "Test CAN  : CAN1  000 Tx SD  2  81 01 ", "Test CAN  : CAN1  701 Rx SD  1  00 " },
                frames.Select(m => m.InConfTestFormat));
            Assert.Equal(2, item.TestExecutionLineCount);
            // The rebuilt text keeps the title line once, not once per frame.
            Assert.Single(item.ReconstruectedBase.Split('\n'), l => l.Contains("NMT 1 2 boot"));
        }

        // ---- ICM record ----

        private static IxIcmValues NewIcmRecord()
        {
            // Every field is filled, so the record passes IsValid and round trips in full.
            return new IxIcmValues()
            {
                DataStructureRevision = "1",
                ArticleNumberPCB = "C000141-23",
                SerialNumberPCB = "7654321",
                RevisionPCB = "A1",
                SerialNumberOfUnit = "1234567",
                ManufacturingDate = "2017-10-05",
                ProductRevision = "1.0",
                ProductArticleNumber = "C000141-40",
                WifiMacAddress = "11-22-33-44-55-66",
                CountAnalogInputs = "8",
                CountDigitalInputs = "4",
                CountFrequencyInputs = "0",
                CountAnalogOutputs = "2",
                SizeOfFlashMemory = "4",
                CountCanInterfaces = "1"
            };
        }

        [Fact]
        public void IcmRecordReportRoundTrip()
        {
            IxIcmValues record = NewIcmRecord();

            // The report dump carries field labels such as PCB_ART, and CreateFromReportString
            // reads them back; == compares the records field by field.
            string report = record.AsReportDump;
            IxIcmValues parsed = IxIcmValues.CreateFromReportString(report);

            Assert.Contains("PCB_ART", report);
            Assert.Contains("C000141-23", report);
            Assert.True(parsed == record);
            Assert.True(parsed.IsValid);
        }

        [Fact]
        public void IcmRecordTransferBytes()
        {
            IxIcmValues record = NewIcmRecord();
            byte[] bytes = record.TransferValues;

            // The byte form has a fixed size of 250 bytes and fixed field offsets; the field at
            // 0x04 starts with 'C' from this record.
            Assert.Equal(250, bytes.Length);
            Assert.Equal((byte)'C', bytes[0x04]);
            // Setting TransferValues parses the bytes back into the same fields.
            Assert.True(new IxIcmValues() { TransferValues = bytes } == record);

            // A field keeps at most its size less one character; the last byte stays NUL.
            record.SerialNumberPCB = "12345678";
            var back = new IxIcmValues() { TransferValues = record.TransferValues };
            // Worked: eight characters go into this field and seven come back, so the field is
            // eight bytes including the NUL.
            Assert.Equal("1234567", back.SerialNumberPCB);
            // The cut characters do not spill into the neighbouring field.
            Assert.Equal("C000141-23", back.ArticleNumberPCB);

            // Required fields missing: not valid.
            Assert.False(new IxIcmValues() { TransferValues = new byte[8] }.IsValid);
        }

        // ---- FOTA package ----

        private static ushort Crc16Ccitt(byte[] data)
        {
            // CRC-16/CCITT, most significant bit first, polynomial 0x1021, start value 0, no final
            // XOR.
            ushort crc = 0;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    // When the top bit is set, the polynomial is XORed in after the shift.
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        [Fact]
        public void FotaPackageFromFiles()
        {
            // A unique directory keeps runs apart; the finally block removes it with its files.
            string dir = Path.Combine(Path.GetTempPath(), "coretests-fota-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string app = Path.Combine(dir, "app.bin");
                string lua = Path.Combine(dir, "init.lua");
                File.WriteAllBytes(app, new byte[] { 1, 2, 3, 4, 5 });
                File.WriteAllText(lua, "print(1)");
                var files = new List<FirmwareFileInfo>
                {
                    new FirmwareFileInfo { Type = FirmwareType.Application, Data = File.ReadAllBytes(app), Version = "1.0.6.0" },
                    new FirmwareFileInfo { Type = FirmwareType.LuaInit, Data = File.ReadAllBytes(lua), Version = "2.1.0.3" },
                };

                byte[] pkg = FOTA.CreatePackage(1, 1, files);

                // Worked: an 8-byte package header, two 12-byte file headers and 5 + 8 data bytes
                // give 45 bytes.
                Assert.Equal(8 + 12 + 5 + 12 + 8, pkg.Length);
                Assert.Equal(new byte[] { 1, 2 }, pkg.Take(2).ToArray());
                // Bytes 4 to 7 hold the length of everything after the package header: 45 - 8 =
                // 37.
                Assert.Equal((uint)(pkg.Length - 8), BitConverter.ToUInt32(pkg, 4));
                // First file header: version 1, type, 0xDEAD, 1.0.6.0, length 5, then the data.
                Assert.Equal(new byte[] { 1, 0x02, 0xAD, 0xDE, 1, 0, 6, 0, 5, 0, 0, 0, 1, 2, 3, 4, 5 }, pkg.Skip(8).Take(17).ToArray());
                Assert.Equal(new byte[] { 1, 0x08, 0xAD, 0xDE, 2, 1, 0, 3, 8, 0, 0, 0 }, pkg.Skip(25).Take(12).ToArray());
                // The Lua data follows its header at 25 + 12 = 37.
                Assert.Equal("print(1)", Encoding.ASCII.GetString(pkg, 37, 8));

                // The checksum is the CRC-16 (CCITT, start 0) of the package with its own field zero.
                ushort checksum = BitConverter.ToUInt16(pkg, 2);
                // Zeroing changes pkg itself, so nothing after this reads the package bytes.
                pkg[2] = 0;
                pkg[3] = 0;
                Assert.Equal(Crc16Ccitt(pkg), checksum);

                // An empty file list produces no package at all.
                Assert.Null(FOTA.CreatePackage(1, 1, new List<FirmwareFileInfo>()));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FotaDescriptionJsonRoundTrip()
        {
            // UpdateSize 45 matches the package length worked out above.
            var desc = new DescriptionFile { UpdateFilename = "x.fwp", UpdateSize = 45, Application = "1.0.6.0", LUAInit = "2.1.0.3" };

            string json = FOTA.DescriptionFileToJson(desc);
            DescriptionFile back = FOTA.JsonToDescriptionFile(json);

            // LUAInit is written under the JSON name "LUA Init", with a space, and with no spaces
            // around the colon.
            Assert.Contains("\"LUA Init\":\"2.1.0.3\"", json);
            Assert.Equal(45u, back.UpdateSize);
            Assert.Equal("2.1.0.3", back.LUAInit);
            Assert.Equal("1.0.6.0", back.Application);
        }

        // ---- Firmware image version and type ----

        private static Stream Image(params string[] texts)
        {
            // The image is four filler bytes and then each text followed by NUL, 0x01 and 0xFE, so
            // every string ends in the NUL that version detection needs.
            var bytes = new List<byte> { 0x12, 0xFF, 0x00, 0x80 };
            foreach (string text in texts)
            {
                bytes.AddRange(Encoding.ASCII.GetBytes(text));
                bytes.AddRange(new byte[] { 0x00, 0x01, 0xFE });
            }
            return new MemoryStream(bytes.ToArray());
        }

        [Fact]
        public void FirmwareVersionAndTypeFromImage()
        {
            Stream boot = Image("CrossFire IX bootloader", "1.5.5.0");

            // ToVersionInfo reads the stream, and the check below shows it puts the position back
            // to 0 for the caller.
            string info = ResourceFileHelper.ToVersionInfo(boot);

            Assert.StartsWith("BOOT 1.5.5.0 SIZE=", info);
            Assert.Equal(0, boot.Position);
            // The same layout without the bootloader text is reported as APP.
            Assert.StartsWith("APP 1.0.6.0 SIZE=", ResourceFileHelper.ToVersionInfo(Image("CrossFire IX", "1.0.6.0")));
        }

        [Fact]
        public void FirmwareVersionRules()
        {
            // Only four-part numbers ending in NUL count; several are listed.
            Assert.StartsWith("??? ? SIZE=", ResourceFileHelper.ToVersionInfo(Image("1.2.3", "1.2.3.4.5", "1.2.3.4x")));
            Assert.StartsWith("??? [ 1.2.3.4 | 10.20.30.40 ] SIZE=", ResourceFileHelper.ToVersionInfo(Image("1.2.3.4", "10.20.30.40")));
        }
    
        // ---- Windows ----

        [Fact]
        public void DiagnosticResultWindowShowsTheText()
        {
            string shortText = "PowerOnCount = 12\r\nTmax = 40 °C";
            string longText = string.Join("\r\n", Enumerable.Range(1, 17).Select(i => "line " + i));

            // Forms already open are remembered so that the test checks and closes only the two it
            // opens.
            var before = Application.OpenForms.OfType<DiagResultShowForm>().ToList();
            // ShowIt returns with its form still open, since OpenForms lists the form right after
            // the call.
            DiagResultShowForm.ShowIt(shortText);
            DiagResultShowForm.ShowIt(longText);

            var forms = Application.OpenForms.OfType<DiagResultShowForm>().Except(before).ToList();
            try
            {
                Assert.Equal(2, forms.Count);
                TextBox first = forms[0].Controls.OfType<TextBox>().Single();
                TextBox second = forms[1].Controls.OfType<TextBox>().Single();
                Assert.Equal("Diagnostic IX values", forms[0].Text);
                Assert.Equal(shortText, first.Text);
                // Two lines get no scroll bars and seventeen get both, so the scroll bar choice
                // depends on the text's size.
                Assert.Equal(ScrollBars.None, first.ScrollBars);
                Assert.Equal(longText, second.Text);
                Assert.Equal(ScrollBars.Both, second.ScrollBars);
            }
            finally
            {
                // Closing in finally keeps a failed assertion from leaving windows open.
                forms.ForEach(f => f.Close());
            }
        }

        [Fact]
        public void ErrorReportShowsInItsDialog()
        {
            // The dialog appears without blocking this call, so the test polls for a visible form.
            ErrorOut.ReportError("Could not open the file", "line one\nline two");

            ErrorReportForm form = null;
            // Up to 100 polls of 50 ms each, so the test waits at most about five seconds.
            for (int i = 0; i < 100 && form == null; i++)
            {
                Thread.Sleep(50);
                form = Application.OpenForms.OfType<ErrorReportForm>().FirstOrDefault(f => f.Visible);
            }
            Assert.NotNull(form);
            // The form may run on another UI thread, so its properties are read through Invoke.
            string[] texts = (string[])form.Invoke(new UiQuery<string[]>(() => new string[] { form.Text, form.Controls[0].Text, form.Controls[1].Text }));
            form.Invoke(new Action(() => form.Close()));

            // The caption is the tool's name, and the "\n" in the details comes back as "\r\n" in
            // the control.
            Assert.Equal(new string[] { "CrossFire IX Tool", "Could not open the file", "line one\r\nline two" }, texts);
        }
    }
}
