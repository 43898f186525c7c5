/*
 * Drives a Lua-running WiFi module over a CANopen link. Text and bytes are pushed with block
 * transfers using the arguments 0x1F30 and 3, and the module's console output is pulled back from
 * the same place and checked. SendScripts turns each text file into Lua file.writeline commands
 * that are sent line by line and echo-checked. UploadFiles instead installs a temporary Lua
 * function _up on the module and streams raw file bytes in 250-byte packets, each verified by a
 * matching checksum. Both paths begin with Sync and end by sending a boot message, and Stop makes
 * the next CheckStop throw so any loop unwinds.
 */
using CANopentool;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Text;

namespace CrossFireIXTool
{
	internal class WifiLuaHandler
	{
		// DEBUG/LOG METHODS -----------------------
		private bool DEBUG = true;
		/// <summary>
		/// Adds per-transfer byte and string dumps on top of DEBUG, so with this false only
		/// milestones are logged.
		/// </summary>
		private bool LOGREADWRITE = true;

		private void log(string str)
		{
			if (DEBUG) {
				string t = DateTime.Now.ToString("HH:mm ss.ffff");    
				// File errors are swallowed so that logging can never interrupt a transfer.
				try {
					File.AppendAllText(@"C:\Temp\IXTool_WifiLUA.txt", "[" + t + "] " + str + "\r\n");
				} catch (Exception) {
				}
			}
		}
		
		/// <summary>
		/// Same as the plain overload, but appends a hex dump of the first size bytes.
		/// </summary>
		private void log(string str, byte[] bytes, int size) {
			if (DEBUG) {
				string t = DateTime.Now.ToString("HH:mm ss.ffff");
				try {
					File.AppendAllText(@"C:\Temp\IXTool_WifiLUA.txt", "[" + t + "] " + str + PrintBytes(bytes, size) + "\r\n");
				} catch (Exception) {
				}
			}
		}

		/// <summary>
		/// Index-aligned with the script groups in SendScripts and with the index passed to
		/// UploadFile.
		/// </summary>
		private string[] m_filepaths;
		/// <summary>
		/// Free text shown to callers through State, for example "SYNCING", or a failure text with
		/// the file name or index appended.
		/// </summary>
		private string m_state;
		private int m_bytesSent;
		private int m_bytesReceived;
		private bool m_stop;
		/// <summary>
		/// Used as the raw packet size, as the maximum length of a combined command chunk in
		/// PrepareCommand, and also as a 250 ms sleep in Sync, Format and GetMAC.
		/// </summary>
		private const int SendPacketSize = 250;
		private CanOpenHandler canOpenHandler;
		/// <summary>
		/// Shared by ReadBytes and every send loop, each of which overwrites it, so it only holds
		/// the latest call's result.
		/// </summary>
		private CanOpenHandler.SENDRESULT res;
		/// <summary>
		/// Replaced before each BlockTransfer so that the GetBlockTransferDataEx callback reads
		/// from the buffer being sent; it is closed right after the transfer.
		/// </summary>
		private BinaryReader binReader;
		/// <summary>
		/// Code page number passed to Encoding.GetEncoding for every string/byte conversion in this
		/// class.
		/// </summary>
		private int m_encoding;
		// Format: encoding
		// Code page ISO-8859-1 (28591 Western European (ISO)),
		// ISO 8859-1 corresponds to ASCII and is sufficient for our WLAN. 
		// This ensures that a code 0xC2 is sent as is. With the default encoding (Unicode UTF-8) the system converts 0xC2 to codes 0xC3, 0x82. 
		// CODE PAGE OVERVIEW: https://msdn.microsoft.com/en-us/library/windows/desktop/dd317756(v=vs.85).aspx
		//
		// GetEncoding (28591): https://msdn.microsoft.com/en-us/library/system.text.encoding.getencoding(v=vs.100).aspx
		// Encoding: https://msdn.microsoft.com/library/system.text.encoding(v=vs.90).aspx

		public WifiLuaHandler(CanOpenHandler canOpenHandler, string[] filepaths)
		{
			this.canOpenHandler = canOpenHandler;
			this.m_filepaths = filepaths;
			this.m_state = "INITIALIZE";
			this.m_encoding = 28591;
		}

		/// <summary>
		/// Leaves the paths null, so UploadFiles() and SendScripts throw until paths are given,
		/// while Format, GetMAC and ResetWifi still work.
		/// </summary>
		public WifiLuaHandler(CanOpenHandler canOpenHandler) : this(canOpenHandler, null)
		{
		}

		public string State
		{
			get {
				return m_state;
			}

			set {
				m_state = value;
			}
		}

		public int BytesSent
		{
			get {
				return m_bytesSent;
			}

			set {
				m_bytesSent = value;
			}
		}

		public int BytesReceived
		{
			get {
				return this.m_bytesReceived;
			}

			set {
				m_bytesReceived = value;
			}
		}

		public void Stop()
		{
			// Only raises a flag; the operation ends at its next CheckStop, and nothing clears the
			// flag, so this instance stays stopped.
			m_stop = true;
		}

		public void UploadFiles()
		{
            if (m_filepaths == null)
            {
                throw new Exception("WifiLuaHandler's filepaths not set");
            }
			this.UploadFiles(this.m_filepaths);
		}

		public void UploadFiles(string[] filepaths)
		{
			m_filepaths = filepaths;

			try 
			{
				log("UploadFiles: BEGIN");

				// Sync communication
				if (!Sync())
				{
					// Leaves State as "SYNC FAILED" as set by Sync.
					return;
				}

				State = "UPLOADING FILES";

				// Send each file
				for (int i = 0; i < m_filepaths.Length; i++)
				{
					// The first failing file ends the run; later files are not attempted and no
					// reset is sent.
					if (!UploadFile(i))
					{
						State = "UPLOAD FAILED (index=" + i + ")";
						return;
					}
				}

				// Reset WiFi
				ResetWifi();
				
				log("UploadFiles: " + State);

				// On-finish
				State = "FINISHED";
			}
			catch (System.Exception e) 
			{
				log("UploadFiles: " + e.Message + "\r\n" + e.StackTrace);
				// A stop exception sets State to "STOPPED" inside IsStopException; any other error
				// becomes "UPLOAD FAILED".
				if (!IsStopException(e))
				{
					State = "UPLOAD FAILED";
				}
			}
            
			log("UploadFiles: " + State);
		}

		/// <summary>
		/// Has no try/catch, so the stop exception and file errors reach the caller.
		/// </summary>
		public void SendScripts()
		{
			if (m_filepaths == null)
			{
				throw new System.Exception("WifiLuaHandler's filepaths not set");
			}

            log("SendScripts: BEGIN");

			Sync();

			// Get scripts
			List<string>[] scriptGroups = GetScripts();

			// Send scripts to target separately (one by one)
			for (int i = 0; i < scriptGroups.Length; i++)
			{
				CheckStop();
				
				// Null entries come from empty paths and are skipped, keeping indexes aligned with
				// m_filepaths.
				if (scriptGroups[i] != null) {
					log("SendScripts: sending " + m_filepaths[i]);
					string filename = Path.GetFileName(m_filepaths[i]);
					State = "UPLOADING " + filename;
					bool ret = SendScriptLineByLine(scriptGroups[i]);
					
					// If writing fails, update status
					if (ret == false)
					{
						log("SendScripts: Writing " + Path.GetFileName(m_filepaths[i]) + " FAILED");
						State = "UPLOAD FAILED (" + filename + ")";
						return;
					}
				} else {
					log("SendScripts: skip send of index " + i);
				}
			}
		
			State = "RESET";
			log("SendScripts: " + State);
			// The same boot message that ResetWifi sends.
			canOpenHandler.SendMessageBoot(4353, (int)(0));

			State = "FINISHED";
			log("SendScripts: " + State);
		}

		private void CheckStop()
		{
			if (m_stop)
			{
				// IsStopException recognizes this exception only by its message text, so the two
				// strings must stay identical.
				State = "STOPPED";
				
				// Force quit operation, on any level
				throw new System.Exception("WiFi application upgrade was signaled to stop!");
			}
		}
		
		private bool IsStopException(System.Exception e)
		{
			if (e.Message == "WiFi application upgrade was signaled to stop!")
			{
				this.State = "STOPPED";
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each byte is written in lowercase hex without padding, for example 0x0A becomes "a".
		/// </summary>
		private string PrintBytes(byte[] byteArray, int size) {
			var hex = new StringBuilder("hex[] { ");
			for (int i = 0; i < size; i++) {
				byte b = byteArray[i];
				hex.Append(Convert.ToString(b, 16));
				if (i < byteArray.Length-1) {
					hex.Append(", ");
				}
			}
			hex.Append(" } ");
			return hex.ToString();
		}

		// Blockwise transfer
		private bool StartBlockTransferEx() {
			// Start transfer
			return true;
		}
		
		/// <summary>
		/// Callback that BlockTransfer calls for each byte; it reads the next byte from the buffer
		/// currently wrapped by binReader.
		/// </summary>
		private byte GetBlockTransferDataEx() {
			byte r = 0;
			r = binReader.ReadByte();
			return r;
		}

		/// <summary>
		/// Calls RequestData repeatedly and appends each chunk until a call returns a result other
		/// than OK, then returns exactly the bytes gathered. If the console is empty, it returns an
		/// empty array, and it leaves res at that non-OK value.
		/// </summary>
		private byte[] ReadBytes()
		{
			// Get bytes
			UInt32 bufLenght = 32768; // in spec 0x8000
			UInt32 bufNum = 1;
			UInt32 rx_bufLenght = 0;
			UInt32 cursor = 0;
			string message;

			byte[] tempBuf;
			// Everything read in one call must fit in these 32768 bytes, or Array.Copy throws.
			byte[] byteBuf = new byte[bufLenght];

			res = CanOpenHandler.SENDRESULT.RESULT_OK;
			while (res == CanOpenHandler.SENDRESULT.RESULT_OK)
			{
				CheckStop();
				
				res = canOpenHandler.RequestData(0x1F30, 3, bufNum, ref rx_bufLenght, out message, out tempBuf);

				if (res == CanOpenHandler.SENDRESULT.RESULT_OK)
				{
					Array.Copy(tempBuf, 0, byteBuf, cursor, rx_bufLenght);
					cursor += rx_bufLenght;
					BytesReceived += (int)rx_bufLenght;
				}
			}

			byte[] bytes = new byte[cursor];
			Array.Copy(byteBuf, 0, bytes, 0, cursor);

			// Decoded only for the log output.
			string received = Encoding.GetEncoding(m_encoding).GetString (bytes);  // For logging / debugging

			if (LOGREADWRITE) {
				log("read bytes  : ", bytes, bytes.Length);
				log("read string : " + received);
			}

			return bytes;
		}

		/// <summary>
		/// Returns an empty string when the written command shows up in the echo, otherwise a
		/// reason. Prompts are stripped from the read text and CR/LF from the written text first,
		/// for example written "file.close();\r\n" against read "file.close();\r\n&gt; " leaves
		/// "file.close();" on both sides.
		/// </summary>
		private string ValidateBytes(byte[] written, byte[] read)
		{
			string str_read = Encoding.GetEncoding(m_encoding).GetString (read);
			
			string read_cleaned = str_read.Replace(">> ", ""); // LUA prompt with followed data e.g. print
			read_cleaned = read_cleaned.Replace(">>", ""); // LUA prompt followed by newline, e.g. file.open("filename")
            read_cleaned = read_cleaned.Replace("\r\n> ", ""); // LUA prompt i.e. "\r\n> "
			read_cleaned = read_cleaned.Replace("\r\n\r\n", "\r\n");

			string str_written = Encoding.GetEncoding(m_encoding).GetString (written);
			string write_cleaned = str_written.Replace("\r", "").Replace("\n", "");

			string validation = string.Empty;

			// If error: Was something wrong causing a simple "\r\n>" to be resp, then no further validation is needded.
			// If error: is detected before the 32 + end line (that should indicate that the was a typo in the LUA-code). "module 'utils' not found" may be on here.
			if (str_read.Contains("stdin:1:") && str_read.Contains("stack traceback")) {
				validation = "A function call failed";
			}
			// Did the device reset?
			else if (str_read.Contains("powered by Lua"))
			{
				validation = "ESP module reboot detected";
            }


			// Did the bytes make it to the device?
			if (!read_cleaned.Contains(write_cleaned))
			{
				validation = "Did not read the written bytes.";
			}

			if (validation != string.Empty) 
			{
				log("ValidateBytes FAIL read    : " + str_read);
				log("ValidateBytes FAIL written : " + str_written);
			}

			return validation;
        }

		/// <summary>
		/// Returns one list per path, in the same order, with null where the path is empty.
		/// </summary>
		private List<string>[] GetScripts()
		{
			List<string>[] scriptGroups = new List<string>[m_filepaths.Length];

			for (int i = 0; i < m_filepaths.Length; i++)
			{
				if (!String.IsNullOrEmpty(m_filepaths[i]))
				{
					scriptGroups[i] = GetFileWritingScript(m_filepaths[i]);
				}
				else
				{
					scriptGroups[i] = null;
				}
			}

			return scriptGroups;
		}

		/// <summary>
		/// Builds Lua that stops timers, recreates the file, aliases file.writeline as w and writes
		/// each non-empty line inside [==[ ]==] long brackets, so quotes and backslashes need no
		/// escaping. For example, print("a") becomes w([==[print("a")]==]);. Empty lines are
		/// dropped.
		/// </summary>
		private List<string> GetFileWritingScript(string filepath)
		{
			string[] linebuf = System.IO.File.ReadAllLines(filepath);
			string filename = Path.GetFileName(filepath);
			List<string> script = new List<string>();

			// Stop the resident LUA timers before writing
			script.Add("tmr.stop(0);tmr.stop(1);");

			script.Add("file.remove(\"" + filename + "\");");
			script.Add("file.open(\"" + filename + "\",\"w+\");");
			script.Add("w = file.writeline\r\n"); // These \r\n will be removed before sending (logical lines)

			for (int i = 0; i < linebuf.Length; i++)
			{
				if (!String.IsNullOrEmpty(linebuf[i]))
				{
					linebuf[i] = linebuf[i].Replace("\r", "").Replace("\n", "");
					script.Add("w([==[" + linebuf[i] + "]==]);");
				}
			}
			
			script.Add("file.close();");
			return script;
		}

		/// <summary>
		/// Each line is trimmed, given CRLF and sent, retrying until the transfer is OK. After 95
		/// ms the console is read and the echo validated, and the first validation failure returns
		/// false.
		/// </summary>
		private bool SendScriptLineByLine(List<string> script)
		{
			UInt32 instanceId = 1;
			
			// Loop through script line by line
			foreach(string line in script) {
				// Write line and read result
				string str = AddCRLF(line.Trim());
				byte[] bytes = Encoding.GetEncoding(m_encoding).GetBytes(str);

				res = CanOpenHandler.SENDRESULT.RESULT_INVALID;
				while (res != CanOpenHandler.SENDRESULT.RESULT_OK)
				{
					CheckStop();
				
					// A fresh stream for each attempt makes every retry start again from the first
					// byte.
					Stream stm = new MemoryStream(bytes);
					binReader = new BinaryReader(stm);
					res = canOpenHandler.BlockTransfer(0x1F30, 3, instanceId , (uint)bytes.Length, GetBlockTransferDataEx, StartBlockTransferEx); 
					// Counts every attempt, including failed ones.
					BytesSent += bytes.Length;
					binReader.Close();

					if (LOGREADWRITE) {
						if (res == CanOpenHandler.SENDRESULT.RESULT_OK) {
							log("write bytes  : ", bytes, bytes.Length);
							log("write string : " + Encoding.GetEncoding(m_encoding).GetString(bytes));
						} else {
							log("Write NOK: " + res + "\r\n");
						}
					}
				}

                System.Threading.Thread.Sleep(95);

                // Validate bytes
				string invalidated = ValidateBytes(bytes, ReadBytes());
				if (invalidated != string.Empty)
				{
					log("Write validation FAILED: " + invalidated);
					return false;
				}
			}

			return true;
		}

		public string Format()
		{
			// Uses 20 seconds of polling and allows one retry after a reset.
			return Format(20, true);
		}

		/// <summary>
		/// Sends a format command and checks its echo. On failure it can reset the module, wait 700
		/// ms and retry once with resetRetry false. On success it polls once per second for "format
		/// done.", for up to timeoutSeconds reads, and returns a text result.
		/// </summary>
		public string Format(int timeoutSeconds, bool resetRetry)
		{
			this.State = "FORMATTING";

			// RESET MODULE : Stop neccessary timers to avoid destroying the LUA environment before the format has completed.
			string str = AddCR("tmr.stop(0);tmr.stop(1);file.format();");
                                   
			byte[] bytes;

			bytes = Encoding.GetEncoding(m_encoding).GetBytes(str);

			// Set nice output
			ReadBytes ();

			
			SendScript(bytes);
			System.Threading.Thread.Sleep(SendPacketSize);
			byte[] read = ReadBytes();

			string invalidated = ValidateBytes(bytes, read);
			if (invalidated != string.Empty)
			{
				log("Format FAILED: " + invalidated);
				this.State = "FORMAT FAILED";
				if (resetRetry) {
					this.ResetWifi();
					Thread.Sleep(700);
					return Format(timeoutSeconds, false);
				} else {
					return "Format FAILED: " + invalidated;
				}
			} else {
				// Wait for format to finish, or timeout
				while (!Encoding.GetEncoding(m_encoding).GetString (read).Contains ("format done.") && timeoutSeconds > 0) {
					Thread.Sleep(1000);
					read = ReadBytes ();
					timeoutSeconds--;
				}

				if (timeoutSeconds == 0) {
					log("Format FAILED: timed out (" + timeoutSeconds + "s)");
					this.State = "FORMAT FAILED";
					return "Format FAILED: timed out (" + timeoutSeconds + "s)";
				} else {
					log("Format OK (seconds left = " + timeoutSeconds + ")");
					this.State = "FORMAT OK";
					return "Format OK";
				}
			}
		}

		/// <summary>
		/// Polls the console every 250 ms for the Lua banner or a "&gt; " prompt. With max counting
		/// down from 60 through 0, the loop runs at most 61 passes, about 15 s plus read time.
		/// After success, it waits 400 ms and drains the console.
		/// </summary>
		private bool Sync()
		{
			this.State = "SYNCING";

			bool syncOK = false;

			string read;

			// Wait for module to start
			int max = 60;
			do {
				read = Encoding.GetEncoding(m_encoding).GetString (ReadBytes());

				if (LOGREADWRITE) {
					log("Sync " + max + ": " + read);
				}

				// The ESP module has a setting, "flash emulation", default 4 MB of simulated disk space in RAM,
				// which is what this message is.
				if (read.Contains("Self adjust flash size")) {
					log("Sync " + max + " \"Self adjust flash size\" - sleeping 10 s");
					this.State = "SYNC WAIT SELF ADJUST";
					Thread.Sleep(10000); // Takes at least 10 s (maybe the device needs up to 15 s?)
					// In a do-while, continue jumps to the condition, so this 10 s wait also uses
					// up one pass.
					continue;
				}

				if (read.Contains ("powered by Lua") || read.Contains ("> ")) {
					syncOK = true;
					break;
				}

				Thread.Sleep (SendPacketSize);
			} while(max-- > 0);
				 

			if (syncOK) {
				this.State = "SYNC OK";
				Thread.Sleep(400);
				// Drains the remaining boot output so it cannot disturb the next echo check.
				this.ReadBytes();
				log("Sync OK");
			} else {
				// If Sync() has timed out, the buffer might contain "random" data here that renders resetting the WiFi by AT-commands impossible or unreliable, so fail on user command
				log("Sync FAILED (TIMED OUT)");
				this.State = "SYNC FAILED";
				return false;
			}

			return true;
		}

		/// <summary>
		/// Sends the boot message and returns without waiting; Format and GetMAC sleep 700 ms after
		/// calling it.
		/// </summary>
		public void ResetWifi()
		{
			this.State = "RESET";
			log("Reset WiFi");
			canOpenHandler.SendMessageBoot(4353, (int)(0));
		}

		public string GetMAC()
		{
			return this.GetMAC(true);
		}

		/// <summary>
		/// Stops timers and checks the echo, then prints the access-point MAC in upper case. It
		/// takes the 17 characters starting two before the first colon, for example
		/// "AA:BB:CC:DD:EE:FF" with the colon at 2 yields Substring(0,17). If that fails, it
		/// retries once after a reset.
		/// </summary>
		public string GetMAC(bool resetRetry)
		{
			this.State = "GETTING MAC";

			string str = AddCR("tmr.stop(0);tmr.stop(1);");
			string str2 = AddCR("print(string.upper(wifi.ap.getmac()));");

			byte[] bytes;
			byte[] read;
			string validation;
			string macstring;
			int colon;

			ReadBytes();

			// Disable all timers with tmr.stop(0) and tmr.stop(1) to
			// 1. always exit the "pseudo console"
			// 2. ensure that no Lua code running in the module has changed the signal on CAN
			SendScriptStr(str);
			System.Threading.Thread.Sleep(SendPacketSize);
			read = ReadBytes();

			bytes = System.Text.Encoding.GetEncoding(m_encoding).GetBytes(str);
			validation = ValidateBytes(bytes, read);
			if (validation == string.Empty) {
				SendScriptStr(str2);
				System.Threading.Thread.Sleep(SendPacketSize);

				macstring = Encoding.GetEncoding(m_encoding).GetString(ReadBytes());
				colon = macstring.IndexOf(":");

				// colon > 1 ensures two characters before it, and the length check ensures all 17
				// characters exist.
				if (colon > 1 && macstring.Length >= colon+15) {
					Regex r = new Regex("^([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})$");
					if (r.IsMatch(macstring.Substring(colon-2,17))) {
						return macstring.Substring(colon-2,17);
					}
				}
			}

			// Try once more
			if (resetRetry) {
				this.ResetWifi();
				Thread.Sleep(700);
				return this.GetMAC(false);
			} else {
				log("tmr stop FAILED: " + validation);
				this.State = "GET MAC FAILED";
				return "GET MAC FAILED " + validation;
			}
		}

		/// <summary>
		/// Splits the file into packets, sends the _up definition as chunks checked for a prompt,
		/// and calls _up. It then sends the packets, each checked by checksum, and removes _up
		/// whether or not the checks passed. The result is false if either stage failed.
		/// </summary>
		private bool UploadFile(int index)
		{
			string filename = Path.GetFileName(this.m_filepaths[index]);
			this.State = "UPLOADING " + filename;
			byte[] txByte = File.ReadAllBytes(this.m_filepaths[index]);
			int packets = this.NumberOfPackets(txByte);
			log("UploadFile(" + filename + "): packets = " + packets);

			int remain = txByte.Length;
			int lastSize;
			byte[][] byteBuffer = this.SplitToPackets(filename, txByte, packets, ref remain, out lastSize);

			string cmd = this.OnboardLuaUpScriptForFile(filename);
			List<string> buffer = this.PrepareCommand(cmd);

			// NOTE: On the receiving side(ESP), whenever the incoming rate is high, it' can drop RX UART packets due to insufficient buffer,
			// Smaller packets = less risk of dropping.
			// Possible since the ESP open FIFO uart file descriptor will not drop packets. There we will still receive them.

			int l = SendPacketSize;
			// With a single packet, the first length must equal the only packet's size.
			if (packets == 1) {
				l = lastSize;
			}

			// For 600 bytes this sends "_up(3,250,100)". After packet 2, the module re-registers
			// itself through _up(1,100,100), so the last 100 bytes trigger the callback.
			buffer.Add("_up(" + packets + "," + l + "," + lastSize + ")");

			log("UploadFile(" + filename + "): Starting...");
			bool success1 = this.UploadStringBuffer(buffer);
			log("UploadFile(" + filename + "): CRC CHECK #1 : success = " + success1);
			bool success2 = this.UploadByteBuffer(byteBuffer);
			log("UploadFile(" + filename + "): CRC CHECK #2 : success = " + success2);

			this.SendRemoveOnboardUpFunction();
			log("UploadFile(" + filename + "): Done...");

			if (!success1) return false;

			return success2;
		}

		/// <summary>
		/// Ceiling division with a minimum of one, for example 600 bytes gives 600/250 = 2, plus 1
		/// for the remainder = 3. An empty file also gives 1.
		/// </summary>
		private int NumberOfPackets(byte[] txByte)
		{
			int packets;
			if (txByte.Length < SendPacketSize)
			{
				packets = 1;
			}
			else
			{
				packets = txByte.Length / SendPacketSize;
				if (txByte.Length % SendPacketSize > 0)
				{
					packets++;
				}
			}
			return packets;
		}

		/// <summary>
		/// Fills full 250-byte packets while more than 250 bytes remain, and gives the final packet
		/// the remainder. Exactly 250 remaining counts as the last packet. lastPacketSize is set
		/// only for that final packet, and remain ends at 0.
		/// </summary>
		private byte[][] SplitToPackets(string filename, byte[] txByte, int packets, ref int remain, out int lastPacketSize)
		{
			byte[][] byteBuffer = new byte[packets][];
			byte[] bufferLine;
			int cursor = 0;
			lastPacketSize = -1;

			for (int i = 0; i < packets; i++)
			{
				if (remain > SendPacketSize)
				{
					log("UploadFile(" + filename + "): packet: " + i + " of size " + SendPacketSize);
					bufferLine = new byte[SendPacketSize];
				}
				else
				{
					log("UploadFile(" + filename + "): packet: " + i + " of size " + remain);
					bufferLine = new byte[remain];
					lastPacketSize = remain;
				}

				Array.Copy(txByte, cursor, bufferLine, 0, bufferLine.Length);
				byteBuffer[i] = bufferLine;

				remain -= bufferLine.Length;
				cursor += bufferLine.Length;
			}
			if (lastPacketSize < 0) {
				log("UploadFile(" + filename + "): lastPacketSize: " + lastPacketSize + ", split to packets FAILED");
				throw new System.Exception("Failed to split \"" + filename + "\" into packets");
			}

			return byteBuffer;
		}

		private string OnboardLuaUpScriptForFile(string filename)
		{
			// Lua source for _up(n,l,ll). It prints "> " and registers a UART data callback for
			// every l bytes, which appends the bytes to the file and writes the sum of
			// (byte*20)%19 between markers. Because the marker and prompt literals are split with
			// "..", the echoed source never contains the full marker or "> " text.
			return "_up=function(n,l,ll)\n" + "     local cs = 0\n" + "     local i = 0\n" + "     print(\">\"..\" \")\n" + "     uart.on(\"data\", l, function(b) \n" + "          i = i + 1\n" + "          file.open(\"" + filename + "\",'a+')\n" + "          file.write(b)\n" + "          file.close()\n" + "          cs=0\n" + "          for j=1, l do\n" + "               cs = cs + (b:byte(j)*20)%19\n" + "          end\n" + "          uart.write(0,\"~~~CRC-\"..\"START~~~\"..cs..\"~~~CRC-\"..\"END~~~\")\n" + "          if i == n then\n" + "               uart.on(\"data\")\n" + "          end\n" + "          if i == n-1 and ll>0 then\n" + "               _up(1,ll,ll)\n" + "          end\n" + "          end,0)\n" + "end\n" + "file.remove(\"" + filename + "\")\n";
		}

		/// <summary>
		/// Splits on \n and joins trimmed lines with spaces into chunks of at most 250 characters.
		/// A line that does not fit ends the current chunk with "\r" and starts the next one. The
		/// first chunk starts from "", so it begins with a space.
		/// </summary>
		private List<string> PrepareCommand(string cmd)
		{
			string[] splitCmd = cmd.Split(new char[]
			{
				'\n'
			});
			List<string> buffer = new List<string>();
			int counter = 0;
			buffer.Add("");
			string[] array = splitCmd;
			for (int i = 0; i < array.Length; i++)
			{
				string s = array[i];
				if (buffer[counter].Length + s.Trim().Length <= SendPacketSize)
				{
					buffer[counter] = buffer[counter] + " " + s.Trim();
				}
				else
				{
					buffer[counter] = buffer[counter] + "\r";
					buffer.Add(s);
					counter++;
				}
			}
			return buffer;
		}

		private string AddCR(string str)
		{
			// AddCR is used for console commands, while AddCRLF is used for SendScriptLineByLine
			// lines.
			return str + "\r";
		}

		private string AddCRLF(string str)
		{
			return str + "\r\n";
		}

		/// <summary>
		/// Encodes the string and retries the transfer until OK, checking for stop on each attempt;
		/// an empty string sends nothing.
		/// </summary>
		private void SendScriptStr(string scriptString)
		{
			UInt32 instanceId = 1;
			
			if (scriptString.Length > 0) 
			{
				byte[] bytes = Encoding.GetEncoding(m_encoding).GetBytes (scriptString);

				res = CanOpenHandler.SENDRESULT.RESULT_INVALID;
				while (res != CanOpenHandler.SENDRESULT.RESULT_OK)
				{
					CheckStop();

					Stream stm = new MemoryStream(bytes);
					binReader = new BinaryReader(stm);
					res = canOpenHandler.BlockTransfer(0x1F30, 3, instanceId , (uint) bytes.Length, GetBlockTransferDataEx, StartBlockTransferEx); 
					BytesSent += bytes.Length;
					binReader.Close();

					if (LOGREADWRITE) {
						if (res == CanOpenHandler.SENDRESULT.RESULT_OK) {
							log("write bytes  : ", bytes, bytes.Length);
							log("write string : " + Encoding.GetEncoding(m_encoding).GetString(bytes));
						} else {
							log("Write NOK: " + res + "\r\n");
						}
					}
				}
			}
		}

		/// <summary>
		/// Same retry loop as SendScriptStr, but for raw bytes; used for Format and the file
		/// packets.
		/// </summary>
		private void SendScript(byte[] script)
		{
			UInt32 instanceId = 1;
			
			if (script.Length > 0) 
			{
				res = CanOpenHandler.SENDRESULT.RESULT_INVALID;
				while (res != CanOpenHandler.SENDRESULT.RESULT_OK)
				{
					CheckStop();

					Stream stm = new MemoryStream(script);
					binReader = new BinaryReader(stm);
					res = canOpenHandler.BlockTransfer(0x1F30, 3, instanceId , (uint) script.Length, GetBlockTransferDataEx, StartBlockTransferEx);
					BytesSent += script.Length;
					binReader.Close();

					if (LOGREADWRITE) {
						if (res == CanOpenHandler.SENDRESULT.RESULT_OK) {
							log("write bytes  : ", script, script.Length);
							log("write string : " + Encoding.GetEncoding(m_encoding).GetString(script));
						} else {
							log("Write NOK  : " + res + "\r\n");
						}
					}
				}
			}
		}

		/// <summary>
		/// Each chunk gets a CR, a 100 ms wait and a check for the prompt. A failure does not stop
		/// later chunks; results are AND-combined.
		/// </summary>
		private bool UploadStringBuffer(List<string> buffer)
		{
			bool success = true;
			byte[] readBytes;

			foreach (string line in buffer) 
			{
				SendScriptStr(AddCR(line));
				Thread.Sleep(100);
				readBytes = ReadBytes();
				success &= this.CheckCrc(readBytes, Encoding.GetEncoding(m_encoding).GetBytes (line), true);
			}

			return success;
		}

		/// <summary>
		/// Waits 300 ms per packet for the module's checksum reply. Every packet is sent even after
		/// a mismatch.
		/// </summary>
		private bool UploadByteBuffer(byte[][] buffer)
		{
			bool success = true;
			byte[] readBytes;

			foreach (byte[] line in buffer) 
			{
				SendScript(line);
				Thread.Sleep(300);
				readBytes = ReadBytes();

				success &= this.CheckCrc(readBytes, line, false);
			}

			return success;
		}

		/// <summary>
		/// Clears _up, stops the timers, then drains the console after 50 ms.
		/// </summary>
		private void SendRemoveOnboardUpFunction()
		{
			SendScriptStr (AddCR ("_up=nil"));
			
			SendScriptStr (AddCR ("tmr.stop(0);tmr.stop(1);"));

			System.Threading.Thread.Sleep(50);
			ReadBytes();
		}

		/// <summary>
		/// Checksum as computed by the onboard LUA upload function.
		/// </summary>
		/// <returns></returns>
		/// <param name="s"></param>
		private int CRC(byte[] s)
		{
			// Mirrors the Lua sum of (byte*20)%19, for example 0x41 gives 1300 % 19 = 8. It only
			// matches when the module's callback saw the same l bytes, which the _up
			// re-registration provides for the last packet.
			int checksum = 0;

			try {
				for(int i = 0; i < s.Length; i++)
				{
					int byteVal = s[i] & 0xFF; // unsigned
					checksum += (byteVal * 20) % 19;
				}
			} catch (Exception e) {
				log(e.Message);
				log(e.StackTrace);
				log("size=" + s.Length);
			}
			return checksum;
		}

		/// <summary>
		/// With onlyPrompt, success means a "&gt; " appeared. Otherwise the number between the
		/// markers is parsed, where 15 is the length of "~~~CRC-START~~~". For example,
		/// "~~~CRC-START~~~8~~~CRC-END~~~" gives start 0, stop 16 and "8". A reply without the end
		/// marker gives false.
		/// </summary>
		private bool CheckCrc(byte[] readBytes, byte[] sentBytes, bool onlyPrompt)
		{
			string response = Encoding.GetEncoding(m_encoding).GetString (readBytes);
			bool success = false;

			if (onlyPrompt)
			{
				if (response.Contains ("> ")) {
					success = true;
				}
			}
			else
			{
				if (response.Contains ("~~~CRC-END~~~")) {
					int start = response.IndexOf ("~~~CRC-START~~~");
					int stop = response.IndexOf ("~~~CRC-END~~~");
					int strLenght = stop - (start + 15);
					string recCksum = response.Substring (start + 15, strLenght);
					int cksum = Int32.Parse (recCksum);
					int sentCksum = CRC (sentBytes);

					if (sentCksum == cksum) {
						log ("CheckCrc: receiving checksum, check: Success");
						success = true;
					} else {
						log ("CheckCrc: receiving checksum, check: Fail. Expected: " + sentCksum + ", but received: " + cksum);
						success = false;
					}
				}
			}

			return success;
		}
	}
}
