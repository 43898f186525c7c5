/*
 * Drives a WiFi module that runs a Lua interpreter, reached only through CanOpenHandler: commands
 * are written as text by block transfer to one fixed object, and replies are collected by polling
 * RequestData until it stops returning data. Every operation checks the replies for text: the echo
 * of what was sent, the "> " prompt, a boot banner or checksum markers printed by code the tool
 * installs on the module. UploadFiles syncs, sends each file as fixed-size raw packets to an
 * onboard receive function with per-packet checksums, then resets the module. SendScripts instead
 * rewrites each file line by line and checks each echo. Format and GetMAC each retry once after a
 * reset. All calls block and share the chosen encoding, the last send/read result, the byte
 * counters, State and the stop flag, so they are meant to run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CANopentool;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace CrossFireIXTool
{
     /// <summary>
     /// Every public operation reports progress through the State string, and most failures are
     /// reported by changing State rather than by throwing.
     /// </summary>
     internal class WifiLuaHandler
     {
          /// <summary>
          /// When true, every read and write is logged as hex and as text; log only writes anywhere
          /// if console tracing or DEBUG is on.
          /// </summary>
          private bool LOGREADWRITE = true;
          private bool DEBUG;
          /// <summary>
          /// Used both as the size in bytes of a raw upload packet and as the millisecond wait
          /// after a command before its reply is read.
          /// </summary>
          private const int SendPacketSize = 250;
          private CanOpenHandler canOpenHandler;
          /// <summary>
          /// Shared by every send and read loop: each send loop retries until this is RESULT_OK,
          /// and each ReadBytes call leaves it at the non-OK result that ended its polling.
          /// </summary>
          private CanOpenHandler.SENDRESULT res;
          /// <summary>
          /// Holds the bytes of the transfer in progress; GetBlockTransferDataEx reads from it one
          /// byte per callback, so it must be set before each BlockTransfer call.
          /// </summary>
          private BinaryReader binReader;

          private string[] m_filepaths;
          /// <summary>
          /// Holds a fixed set of status texts such as "SYNCING", "SYNC OK", "UPLOAD FAILED
          /// (index=n)", "STOPPED" and "FINISHED".
          /// </summary>
          private string m_state;
          private int m_bytesSent;
          private int m_bytesReceived;
          /// <summary>
          /// Set by Stop and checked by CheckStop; nothing in this class clears it, so once set,
          /// every later loop that calls CheckStop throws.
          /// </summary>
          private bool m_stop;
          private int m_encoding;   // encoding chosen
          private Encoding m_encodingObj;           // = encoding chosen
          private Encoding m_defaultEncodingObj;

          /// <summary>
          /// Turned on by Sync before it retries with the Cyrillic encoding, after which every log
          /// line also goes to the console.
          /// </summary>
          private static bool TraceToRealAppConsole;
          private static bool RetrySyncWithOtherEncoding = false;    // when Sync failes retry read with other encoding  (this will allow getting text also)
          /// <summary>
          /// When true, SyncBase gathers everything read during a sync and prints it to the console
          /// at the end.
          /// </summary>
          private static bool TraceSync;

          /// <summary>
          /// The file list may be null here; only UploadFiles(string[]) can supply it later, so the
          /// parameterless UploadFiles and SendScripts throw until then.
          /// </summary>
          public WifiLuaHandler(CanOpenHandler canOpenHandler, string[] filepaths)
          {
               this.canOpenHandler = canOpenHandler;
               m_filepaths = filepaths;
               m_state = "INITIALIZE";
               m_encoding = 28591;  // USE-ISO-8859-1 (set to initial default value)
          }

          /// <summary>
          /// Leaves the file list null, so use UploadFiles(string[]) to give it paths.
          /// </summary>
          public WifiLuaHandler(CanOpenHandler canOpenHandler)
               : this(canOpenHandler, null)
          {
          }

          /// <summary>
          /// Clearing the cached object makes the next EncodingObj read build it again from the new
          /// code page.
          /// </summary>
          private void SetEncoding(int encoding)
          {
               m_encodingObj = null;
               m_encoding = encoding;
          }

          /// <summary>
          /// Created lazily from m_encoding on first use and reused until SetEncoding changes the
          /// code page.
          /// </summary>
          private Encoding EncodingObj
          {
               get
               {
                    if (m_encodingObj == null)
                         m_encodingObj = Encoding.GetEncoding(m_encoding);
                    return m_encodingObj;
               }
          }

          /// <summary>
          /// Cached process default encoding; ReadBytes uses it to decode a second copy of each
          /// reply.
          /// </summary>
          private Encoding DefaultEncodingObj
          {
               get
               {
                    if (m_defaultEncodingObj == null)
                         m_defaultEncodingObj = Encoding.Default;
                    return m_defaultEncodingObj;
               }
          }

          /// <summary>
          /// Public with a setter so callers can read progress and can also overwrite it.
          /// </summary>
          public String State
          {
               get { return m_state; }
               set { m_state = value;}
          }

          public int BytesSent
          {
               get { return m_bytesSent; }
               set { m_bytesSent = value; }
          }

          public int BytesReceived
          {
               get { return m_bytesReceived; }
               set { m_bytesReceived = value; }
          }

          /// <summary>
          /// Stops all calling methods by throwing an exception
          /// </summary>
          public void Stop()
          {
               this.m_stop = true;
          }

          /// <summary>
          /// Uploads the paths given to the constructor through the packet-and-checksum path.
          /// </summary>
          public void UploadFiles()
          {
               if (m_filepaths == null)
                    throw new Exception("WifiLuaHandler's filepaths not set");
               UploadFiles(m_filepaths);
          }

          /// <summary>
          /// Order: sync with the prompt, upload each file in turn, then reset so the module
          /// restarts with the new files. It stops at the first failed file and does not reset in
          /// that case.
          /// </summary>
          public void UploadFiles(string[] filepaths)
          {
               this.m_filepaths = filepaths;

               try
               {
                    log("UploadFiles: BEGIN");

                    // ensure connected to WIFi module's RAM, ready for uploading
                    if (!Sync())
                         return;
                    // Reached only after SyncBase has seen the boot banner or a "> " prompt.
                    State = "UPLOADING FILES";

                    // The index in the failure state matches the position of the path in the
                    // array.
                    for (int i = 0; i < m_filepaths.Length; i++)
                    {
                         if (!UploadFile(i))
                         {
                              State = "UPLOAD FAILED (index=" + i + ")";
                              return;
                         }
                    }
                    // ResetWifi sets State to "RESET", so the next log line records that value
                    // before it becomes "FINISHED".
                    ResetWifi();
                    log("UploadFiles: " + State);
                    State = "FINISHED";

               }
               catch (Exception e)
               {
                    log("UploadFiles: " + e.Message + "\r\n" + e.StackTrace);
                    // A stop request ends the upload quietly with State "STOPPED"; any other
                    // exception becomes "UPLOAD FAILED".
                    if (IsStopException(e))
                         return;
                    State = "UPLOAD FAILED";
               }
               log("UploadFiles: " + State);
          }

          /// <summary>
          /// Get scripts set to filepaths and send them to WifiModule.
          /// When done, send the RESET canopen message tu reset the wifimodule.
          /// </summary>
          public void SendScripts()
          {
               // Unlike UploadFiles, this path catches nothing, so a stop request or an I/O error
               // reaches the caller as an exception.
               if (m_filepaths == null)
                    throw new Exception("WifiLuaHandler's filepaths not set");
               log("SendScripts: BEGIN");
               // The sync result is ignored here; if the module is not at its prompt, the first
               // line's echo check fails instead.
               Sync();
               // The result array matches m_filepaths by index, with a null entry wherever the
               // path was null or empty.
               List<string>[] scripts = GetScripts();
               for (int i = 0; i < scripts.Length; i++)
               {
                    CheckStop();
                    if (scripts[i] == null)
                    {
                         log("SendScripts: skip send of index " + i);
                         continue;
                    }
                    log("SendScripts: sending " + m_filepaths[i]);

                    string filename = Path.GetFileName(m_filepaths[i]);
                    State = "UPLOADING " + filename;

                    if (!SendScriptLineByLine(scripts[i]))
                    {
                         log("SendScripts: Writing " + Path.GetFileName(m_filepaths[i]) + " FAILED");
                         State = "UPLOAD FAILED (" + filename + ")";
                         return;
                    }
               }
               State = "RESET";

               log("SendScripts: " + State);
               // Sends the same boot message as ResetWifi, which restarts the module so it runs
               // the rewritten files.
               canOpenHandler.SendMessageBoot(4353, 0);

               // DONE
               State = "FINISHED";

               log("SendScripts: " + State);
          }

          /// <summary>
          /// Stops a long loop by throwing; IsStopException recognises the exception only by its
          /// message text, so the two strings must stay identical.
          /// </summary>
          private void CheckStop()
          {
               if (m_stop)
               {
                    State = "STOPPED";
                    throw new Exception("WiFi application upgrade was signaled to stop!");
               }
          }

          /// <summary>
          /// Matches on the exact message thrown by CheckStop and sets State to "STOPPED" when it
          /// matches.
          /// </summary>
          private bool IsStopException(Exception e)
          {
               if (e.Message == "WiFi application upgrade was signaled to stop!")
               {
                    State = "STOPPED";
                    return true;
               }
               return false;
          }

          /// <summary>
          /// Formats the first size bytes as lowercase hex without padding, e.g. bytes 0x0A and
          /// 0x41 become "a, 41".
          /// </summary>
          private string PrintBytes(byte[] byteArray, int size)
          {
               StringBuilder sb = new StringBuilder("hex[] { ");
               for (int i = 0; i < size; i++)
               {
                    Byte b = byteArray[i];
                    sb.Append(Convert.ToString(b, 16));
                    if (i < byteArray.Length - 1)
                         sb.Append(", ");
               }
               sb.Append(" } ");
               return sb.ToString();
          }

          /// <summary>
          /// Each line goes to the console if tracing is on and is appended with a time stamp to a
          /// fixed log file when DEBUG is set; DEBUG is never set in this class.
          /// </summary>
          private void log(String str)
          {
               if (TraceToRealAppConsole)
                    Console.WriteLine(str);
                    
               if (DEBUG)
               {
                    DateTime dateTime = DateTime.Now;
                    String timeStr = dateTime.ToString("HH:mm ss.ffff");
                    System.IO.File.AppendAllText("C:\\Temp\\IXTool_WifiLUA.txt", "[" + timeStr + "] " + str + "\r\n");
               }
          }

          /// <summary>
          /// Same as log(String), followed by the hex dump of the first size bytes.
          /// </summary>
          private void log(String str, byte[] bytes, int size)
          {
               if (TraceToRealAppConsole)
               {
                    String bytesStr = PrintBytes(bytes, size);
                    String log = String.Format("{0}{1}\n\r", str, bytesStr);
                    Console.WriteLine(log);
               }
               if (DEBUG) 
               {
                    DateTime dateTime = DateTime.Now;
                    String timeStr = dateTime.ToString("HH:mm ss.ffff");
                    System.IO.File.AppendAllText("C:\\Temp\\IXTool_WifiLUA.txt", "[" + timeStr + "] " + str + PrintBytes(bytes, size) + "\r\n"); 
               }
          }

          /// <summary>
          /// Start callback for BlockTransfer; it always agrees to start, because the bytes are
          /// already loaded into binReader.
          /// </summary>
          private bool StartBlockTransferEx()
          {
               return true;
          }

          /// <summary>
          /// Data callback for BlockTransfer: each call takes the next byte of the current message
          /// from binReader.
          /// </summary>
          private byte GetBlockTransferDataEx()
          {
               return binReader.ReadByte();
          }

          /// <summary>
          /// Drains everything the module has queued: it polls RequestData until it returns any
          /// result other than OK and joins the chunks into one buffer. It returns an empty array
          /// when nothing is waiting. Callers also use it only to throw away stale output before a
          /// new command.
          /// </summary>
          private byte[] ReadBytes()
          {
               uint receiveBufferSize = 0x8000;
               uint nodeId = 1;
               uint receivedCount = 0;
               string errorText;
               byte[] buffer;
               byte[] memoryBuffer = new byte[receiveBufferSize];
               res = CanOpenHandler.SENDRESULT.RESULT_OK;
               uint copiedBytes = 0;
               // The loop has no retry count; it ends only on a non-OK result or when CheckStop
               // throws.
               while (res == CanOpenHandler.SENDRESULT.RESULT_OK)
               {
                    CheckStop();
                    res = canOpenHandler.RequestData(8016u, 3u,
                         nodeId, ref receivedCount, out errorText, out buffer);
                    if (res == CanOpenHandler.SENDRESULT.RESULT_OK)
                    {
                         // Chunks are appended in order, and copiedBytes is the running write
                         // position in the 0x8000-byte buffer.
                         Array.Copy(buffer, 0, memoryBuffer, copiedBytes, receivedCount);
                         copiedBytes += receivedCount;
                         BytesReceived += (int)receivedCount;
                    }
               }
               // The returned array is trimmed to the bytes actually received.
               byte[] retBuffer = new byte[copiedBytes];
               Array.Copy(memoryBuffer, 0, retBuffer, 0, copiedBytes);
               Encoding enc = EncodingObj;
               Encoding defaultEnc = DefaultEncodingObj;

               String retStr = enc.GetString(retBuffer);
               String retStrDefault = defaultEnc.GetString(retBuffer);

               if (LOGREADWRITE)
               {
                    log("read bytes  : ", retBuffer, retBuffer.Length);
                    log("read string : " + retStr);
               }
               
               return retBuffer;
          }

          /// <summary>
          /// Returns an empty string when the reply holds the echo of what was written, or
          /// otherwise a short reason. The reply is decoded and stripped of prompt markers and
          /// blank lines, and the written text is stripped of all CR and LF, so that
          /// "w([==[x]==]);\r\n" is found in an echo that has line breaks or prompts around it.
          /// </summary>
          private string ValidateBytes(byte[] written, byte[] read)
          {
               Encoding enc = EncodingObj;
               String readStr = enc.GetString(read);
               // The order matters: ">> " is removed before ">" pairs so that no stray space is
               // left where a continuation prompt stood.
               String filteredReadStr = readStr.Replace(">> ", "");
               filteredReadStr = filteredReadStr.Replace(">>", "");
               filteredReadStr = filteredReadStr.Replace("\r\n> ", "");
               filteredReadStr = filteredReadStr.Replace("\r\n\r\n", "\r\n");
               String writtenStr = enc.GetString(written);
               String filteredWrittenStr = writtenStr.Replace("\r", "").Replace("\n", "");
               String errorStr = String.Empty;

               // A Lua error report or the interpreter's boot banner sets the reason first; a
               // missing echo then replaces it.
               if (readStr.Contains("stdin:1:") && readStr.Contains("stack traceback"))
                    errorStr = "A function call failed";
               else if (readStr.Contains("powered by Lua"))
                    errorStr = "ESP module reboot detected";

               // The echo check runs last, so when the echo is missing its message is the one
               // returned even if an error or reboot was also seen.
               if (!filteredReadStr.Contains(filteredWrittenStr))
                    errorStr = "Did not read the written bytes.";

               if (errorStr != String.Empty)
               {
                    log("ValidateBytes FAIL read    : " + readStr);
                    log("ValidateBytes FAIL written : " + writtenStr);
               }
               return errorStr;
          }

          /// <summary>
          /// Builds one command list per path, or a null entry for a null or empty path, which
          /// SendScripts skips.
          /// </summary>
          private List<String>[] GetScripts()
          {
               List<String>[] retScripts = new List<String>[m_filepaths.Length];
               for (int i = 0; i < m_filepaths.Length; i++)
               {
                    if (!string.IsNullOrEmpty(m_filepaths[i]))
                    {
                         retScripts[i] = GetFileWritingScript(m_filepaths[i]);
                    }
                    else
                    {
                         retScripts[i] = null;
                    }
               }
               return retScripts;
          }

          /// <summary>
          /// Builds Lua commands that stop timers 0 and 1, delete the file, reopen it empty, then
          /// write it back one line per command. Empty source lines are dropped, so blank lines are
          /// not kept in the written file.
          /// </summary>
          private List<String> GetFileWritingScript(string filepath)
          {
               String[] strlines = File.ReadAllLines(filepath);

               String filename = Path.GetFileName(filepath);

               List<String> command = new List<string>();

               // Timers are stopped first so that code already running on the module does not
               // interleave output with the echo checks.
               command.Add("tmr.stop(0);tmr.stop(1);");
               command.Add("file.remove(\"" + filename + "\");");
               command.Add("file.open(\"" + filename + "\",\"w+\");");

               // Binds a short name for file.writeline so each later command line stays short.
               command.Add("w = file.writeline\r\n");
               for (int i = 0; i < strlines.Length; i++)
               {
                    if (!string.IsNullOrEmpty(strlines[i]))
                    {
                         strlines[i] = strlines[i].Replace("\r", "").Replace("\n", "");
                         // Each line goes inside a level-2 Lua long bracket, so quotes and
                         // backslashes in it are written literally without escaping.
                         command.Add("w([==[" + strlines[i] + "]==]);");
                    }
               }
               command.Add("file.close();");
               return command;

          }

          /// <summary>
          /// Sends each command, waits, reads the reply and checks that it echoes the command. It
          /// stops with false at the first bad echo and returns true only if every line checked
          /// out.
          /// </summary>
          private bool SendScriptLineByLine(List<string> script)
          {
               Encoding enc = EncodingObj;
               uint nodeId = 1;
               string written;
               foreach (string line in script)
               {
                    // Trim removes any trailing line break that is already there, so every command
                    // ends with exactly one CRLF.
                    written = AddCRLF(line.Trim());
                    byte[] writtenbytes = enc.GetBytes(written);
                    res = CanOpenHandler.SENDRESULT.RESULT_INVALID;
                    // A failed transfer is repeated without limit until it succeeds or a stop is
                    // requested.
                    while (res != CanOpenHandler.SENDRESULT.RESULT_OK)
                    {
                         CheckStop();
                         // A fresh reader for each attempt makes a retry send the message again
                         // from its first byte.
                         Stream stream = new MemoryStream(writtenbytes);
                         binReader = new BinaryReader(stream);
                         res = canOpenHandler.BlockTransfer(8016u, 3u, nodeId,
                              (uint)writtenbytes.Length, new CanOpenHandler.GetMoreData(GetBlockTransferDataEx),
                              new CanOpenHandler.StartBlockTransfer(StartBlockTransferEx));
                         // Counts every attempt, so retries add to BytesSent again.
                         BytesSent += writtenbytes.Length;
                         binReader.Close();
                         if (LOGREADWRITE)
                         {
                              if (res == CanOpenHandler.SENDRESULT.RESULT_OK)
                              {
                                   log("write bytes  : ", writtenbytes, writtenbytes.Length);
                                   log("write string : " + enc.GetString(writtenbytes));
                              }
                              else
                              {
                                   log("Write NOK: " + res +"\r\n");
                              }
                         }
                    }
                    // Gives the module time to echo the line before the reply is drained.
                    Thread.Sleep(95);

                    string validationError = ValidateBytes(writtenbytes, ReadBytes());
                    if (validationError != String.Empty)
                    {
                         log("Write validation FAILED: " + validationError);
                         return false;
                    }
               }

               return true;
          }

          /// <summary>
          /// Formats with a 20-second wait for completion and one reset-and-retry.
          /// </summary>
          public string Format()
          {
               return Format(20, true);
          }

          /// <summary>
          /// Clears stale output, sends the format command and checks its echo. If the echo fails,
          /// it resets and tries once more without retry. After a good echo it reads once a second
          /// until "format done." appears or timeoutSeconds runs out, and returns a text result.
          /// </summary>
          public string Format(int timeoutSeconds, bool resetRetry)
          {
               State = "FORMATTING";

               Encoding enc = EncodingObj;
               // Timers are stopped in the same command so nothing on the module runs during the
               // format.
               byte[] formatBytes = enc.GetBytes(AddCR("tmr.stop(0);tmr.stop(1);file.format();"));
               // Discards output left from earlier commands so that the echo check only sees the
               // reply to this one.
               ReadBytes();
               SendScript(formatBytes);

               // SendPacketSize is used here as a wait of 250 ms.
               Thread.Sleep(SendPacketSize);
               byte[] readbytes = ReadBytes();
               String errorStr = ValidateBytes(formatBytes, readbytes);

               if (errorStr != String.Empty)
               {
                    log("Format FAILED: " + errorStr);
                    State = "FORMAT FAILED";
                    // The retry passes resetRetry false, so at most two format attempts are made
                    // per call.
                    if (resetRetry)
                    {
                         ResetWifi();
                         Thread.Sleep(700);
                         return Format(timeoutSeconds, false);
                    }
                    return "Format FAILED: " + errorStr;
               }
               // With the default of 20 this makes at most 20 further reads, one second apart.
               while (!enc.GetString(readbytes).Contains("format done.") && timeoutSeconds > 0)
               {
                    Thread.Sleep(1000);
                    readbytes = ReadBytes();
                    timeoutSeconds -= 1;
               }

               // Reached with zero when the done message never arrived, so the time shown in the
               // message is always 0s.
               if (timeoutSeconds == 0)
               {
                    log("Format FAILED: timed out (" + timeoutSeconds + "s)");
                    State = "FORMAT FAILED";
                    return "Format FAILED: timed out (" + timeoutSeconds + "s)";
               }
               log("Format OK (seconds left = " + timeoutSeconds + ")");
               State = "FORMAT OK";
               return "Format OK";
          }

          /// <summary>
          /// Runs SyncBase with the current encoding. Only if RetrySyncWithOtherEncoding is set
          /// does a failure switch to code page 1251 and try once more; that encoding then stays in
          /// use for every later call.
          /// </summary>
          private bool Sync()
          {
               bool syncOk = SyncBase();
               if (!syncOk)
               {
                    // RetrySyncWithOtherEncoding is false in this class, so a failed sync returns
                    // false here.
                    if (!RetrySyncWithOtherEncoding)
                         return false;
                    // try again with alternative encoding
                    TraceToRealAppConsole = true;
                    SetEncoding(1251);          // change to ANSI - Cyrillic Encoding
                    bool ok = SyncBase();
                    if (ok)
                         return true;   // Yes Encoding found to work
                    return false;
               }
               return true;
          }

          /// <summary>
          /// Repeatedly drains the module's output, 250 ms apart, until it shows the boot banner or
          /// a "&gt; " prompt, which means the interpreter is ready for commands.
          /// </summary>
          private bool SyncBase()
          {
               Encoding enc = EncodingObj;

               State = "SYNCING";
               String readStr;
               bool syncOk = false;
               // syncRetryCnt is tested before it is decremented, so from 60 the loop body can run
               // 61 times, about 15 s of waiting plus read time.
               int syncRetryCnt = 60;
               StringBuilder syncTraceSb = TraceSync ? (new StringBuilder()) : null;
               do
               {
                    byte[] readbytes = ReadBytes();
                    readStr = enc.GetString(readbytes);
                    if (syncTraceSb != null)
                         syncTraceSb.Append(readStr);
                    if (LOGREADWRITE)
                         log("Sync " + syncRetryCnt + ": " + readStr);
                    // This message comes during the module's first boot; waiting 10 s avoids
                    // spending retries while it is busy.
                    if (readStr.Contains("Self adjust flash size"))
                    {
                         log("Sync " + syncRetryCnt + " \"Self adjust flash size\" - sleeping 10 s");
                         State = "SYNC WAIT SELF ADJUST";
                         Thread.Sleep(10000);
                         // In a do-while, continue jumps to the loop test, so this wait still uses
                         // up one retry.
                         continue;
                    }
                    // The prompt test also matches the "> " inside continuation prompts, so any
                    // prompt counts as a successful sync.
                    if (readStr.Contains("powered by Lua") || readStr.Contains("> "))
                    {
                         syncOk = true;
                         break;
                    }
                    Thread.Sleep(SendPacketSize);
               } while (syncRetryCnt-- > 0);

               // On success it waits 400 ms and drains again, so that the rest of the banner is
               // not taken as the reply to the next command.
               if (syncOk)
               {
                    State = "SYNC OK";
                    Thread.Sleep(400);
                    ReadBytes();
                    log("Sync OK");
               }
               else
               {
                    log("Sync FAILED (TIMED OUT)");
                    State = "SYNC FAILED";
               }
               String syncTraceStr = null;
               if (syncTraceSb != null)
               {
                    syncTraceStr = syncTraceSb.ToString();
                    Console.WriteLine("SYNC=>");
                    Console.WriteLine(syncTraceStr);
               }
               return syncOk;
          }


          /// <summary>
          /// Sends the same boot message as at the end of SendScripts and sets State to "RESET".
          /// </summary>
          public void ResetWifi()
          {
               State = "RESET";
               log("Reset WiFi");
               canOpenHandler.SendMessageBoot(4353, 0);
          }

          /// <summary>
          /// Tries once more after a reset if the first attempt fails.
          /// </summary>
          public string GetMAC()
          {
               const bool resetRetry = true;
               return GetMAC(resetRetry);
          }

          /// <summary>
          /// Returns the MAC string if success, error string otherwize
          /// </summary>
          public string GetMAC(bool resetRetry)
          {
               // Clears stale output, stops timers and checks that echo, then asks the module for
               // its access-point MAC in upper case and pulls it out of the reply. It returns the
               // MAC, or after the optional reset-and-retry an error text starting "GET MAC
               // FAILED".
               Encoding enc = EncodingObj;
               State = "GETTING MAC";
               string stopTimersScript = AddCR("tmr.stop(0);tmr.stop(1);");
               string txStr =  AddCR("print(string.upper(wifi.ap.getmac()));");

               // Read only to clear stale output; its decoded text is not used afterwards.
               byte[] staleBytes = ReadBytes();

               string staleStr = (staleBytes != null) ? enc.GetString(staleBytes) : String.Empty;

               SendScriptStr(stopTimersScript);
               Thread.Sleep(SendPacketSize);
               byte[] readBytes = ReadBytes();

               string readStr = (readBytes != null) ? enc.GetString(readBytes) : String.Empty;

               byte[] written = enc.GetBytes(stopTimersScript);
               // The MAC query is sent only when the timer-stop command was echoed correctly.
               string errorStr = ValidateBytes(written, readBytes);
               string retMacStr = null;
               if (errorStr == String.Empty)
               {
                    SendScriptStr(txStr);
                    Thread.Sleep(SendPacketSize);
                    byte[] readbytes = ReadBytes();

                    readStr = enc.GetString(readbytes);
                    // The query text has no ':' of its own, so the first colon in the reply is
                    // expected to belong to the printed MAC.
                    retMacStr = ParseMacReadStr(readStr);

               }

               // When the echo passed but no MAC could be parsed, errorStr stays empty and the
               // returned text is just "GET MAC FAILED ".
               if (retMacStr != null)
                    return retMacStr;

               // failed
               if (resetRetry)
               {
                    // The 700 ms wait gives the module time to start rebooting before the second
                    // attempt drains its output.
                    ResetWifi();
                    Thread.Sleep(700);
                    bool retry = false;
                    return GetMAC(retry);

               }


               log("tmr stop FAILED: " + errorStr);
               State = "GET MAC FAILED";
               return "GET MAC FAILED " + errorStr;
          }

          /// <summary>
          /// Returns the first 17-character MAC that starts two characters before the first colon,
          /// or null. For "AA:BB:CC:DD:EE:FF\r\n&gt; " the colon is at index 2 and the string is
          /// long enough, so the substring is "AA:BB:CC:DD:EE:FF"; it passes the pattern of six hex
          /// pairs joined by ':' or '-'.
          /// </summary>
          private static string ParseMacReadStr(string macReadStr)
          {
               string macRead = null;
               if (macReadStr == null)
                    return null;
               String str = macReadStr;
               int colonIndex = str.IndexOf(":");
               // Index 2 or more leaves room for two hex digits before the colon, and the length
               // test makes sure 17 characters fit.
               if (colonIndex > 1 && str.Length >= colonIndex + 15)
               {
                    bool ok = Regex.IsMatch(str.Substring(colonIndex-2, 17), "^([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})$");
                    if (ok)
                         macRead = str.Substring(colonIndex - 2, 17);
               }
               return macRead;
          }

          /// <summary>
          /// Installs a temporary Lua receive function on the module, sends the file as raw packets
          /// with a checksum check on each, then removes the function. It returns true only when
          /// both the command chunks and every data packet passed.
          /// </summary>
          private bool UploadFile(int index)
          {
               string filename = Path.GetFileName(m_filepaths[index]);
               State = "UPLOADING " + filename;
               byte[] txByte = File.ReadAllBytes(m_filepaths[index]);
               // Packet count and sizes must match exactly what _up is told, because the module
               // counts received bytes to split packets.
               int packets = NumberOfPackets(txByte);

               log("UploadFile(" + filename + "): packets = " + packets);

               int remain = txByte.Length;
               int lastPacketSize;
               // remain counts down to 0 as the packets are cut.
               byte[][] buffer = SplitToPackets(filename, txByte, packets, ref remain, out lastPacketSize);

               string onboardUpScript = OnboardLuaUpScriptForFile(filename);
               List<String> commands = PrepareCommand(onboardUpScript);
               // For one packet, both size arguments are the file length, e.g. a 100-byte file
               // sends "_up(1,100,100)", while a 600-byte file sends "_up(3,250,100)".
               int sendPacketSize = SendPacketSize;
               if (packets == 1)
                    sendPacketSize = lastPacketSize;
               commands.Add("_up(" + packets + "," + sendPacketSize + "," + lastPacketSize + ")");

               log("UploadFile(" + filename + "): Starting...");
               // Each command chunk only needs a "> " in its reply; the final "_up(...)" call
               // prints one itself.
               bool commandsOk = UploadStringBuffer(commands);
               log("UploadFile(" + filename + "): CRC CHECK #1 : success = " + commandsOk);
               // Runs even if the commands failed, and each packet's reply must carry the module's
               // checksum for that packet.
               bool dataOk = UploadByteBuffer(buffer);
               log("UploadFile(" + filename + "): CRC CHECK #2 : success = " + dataOk);
               // Always runs, so the receive function is taken off the module whether or not the
               // upload passed.
               SendRemoveOnboardUpFunction();
               log("UploadFile(" + filename + "): Done...");

               if (commandsOk)
                    return dataOk;
               else
                    return false;
          }

          /// <summary>
          /// Ceiling of length / 250 with at least one packet: 600 bytes give 2 plus 1 for the
          /// 100-byte remainder, that is 3; exactly 250 bytes give 1; an empty file also gives 1.
          /// </summary>
          private int NumberOfPackets(byte[] txByte)
          {
               int packets;
               if (txByte.Length < SendPacketSize)
                    packets = 1;
               else
               {
                    packets = txByte.Length / SendPacketSize;
                    if (txByte.Length % SendPacketSize > 0)
                         packets++;
               }
               return packets;
          }

          /// <summary>
          /// Cuts the file into full 250-byte packets followed by one final packet of whatever is
          /// left, which may be a full 250 bytes or, for an empty file, zero bytes. lastPacketSize
          /// is the size of that final packet.
          /// </summary>
          private byte[][] SplitToPackets(string filename, byte[] txByte, int packets, ref int remain, out int lastPacketSize)
          {
               byte[][] buffer = new byte[packets][];
               byte[] subBuffer;
               int pointer = 0;
               lastPacketSize = -1;

               for (int a = 0; a < packets; a++)
               {
                    // Strictly greater, so when exactly 250 bytes remain they form the final
                    // packet, e.g. 500 bytes give 250 + 250 with lastPacketSize 250.
                    if (remain > SendPacketSize)
                    {
                         log("UploadFile(" + filename + "): packet: " + a + " of size " + SendPacketSize);
                         subBuffer = new byte[SendPacketSize];
                    }
                    else
                    {
                         log("UploadFile(" + filename + "): packet: " + a + " of size " + remain);
                         subBuffer = new byte[remain];
                         lastPacketSize = remain;
                    }
                    Array.Copy(txByte, pointer, subBuffer, 0, subBuffer.Length);
                    buffer[a] = subBuffer;
                    remain -= subBuffer.Length; /* reduce the remaining bytes so the comparison above changes */
                    pointer += subBuffer.Length; /* move the pointer to the next unread position of the source array */
               }

               // Only possible if packets did not match the data length, since the final packet
               // always sets lastPacketSize.
               if (lastPacketSize < 0)
               {
                    log("UploadFile(" + filename + "): lastPacketSize: " + lastPacketSize + ", split to packets FAILED");
                    throw new Exception("Failed to split \"" + filename + "\" into packets");
               }
               return buffer;
          }

          /// <summary>
          /// Lua source defining _up(n,l,ll): it prints a prompt, then treats every l bytes
          /// arriving on UART 0 as one packet. Each packet is appended to the file and answered
          /// with its checksum between markers. The handler is removed after packet n, and after
          /// packet n-1 it calls itself again as _up(1,ll,ll) to take the shorter last packet. The
          /// trailing command deletes any old copy of the file before the first packet arrives.
          /// </summary>
          private string OnboardLuaUpScriptForFile(string filename)
          {
               // Marker and prompt strings are built with Lua ".." so that the echoed source does
               // not itself contain "~~~CRC-END~~~" or "> " for CheckCrc to find. The sum
               // (byte*20)%19 matches Checksum on the host side.
               return "_up=function(n,l,ll)\n" +
                    "     local cs = 0\n" +
                    "     local i = 0\n" +
                    "     print(\">\"..\" \")\n" +
                    "     uart.on(\"data\", l, function(b) \n" +
                    "          i = i + 1\n" +
                    "          file.open(\"" + filename + "\",'a+')\n" +
                    "          file.write(b)\n" +
                    "          file.close()\n" +
                    "          cs=0\n" +
                    "          for j=1, l do\n" +
                    "               cs = cs + (b:byte(j)*20)%19\n" +
                    "          end\n" +
                    "          uart.write(0,\"~~~CRC-\"..\"START~~~\"..cs..\"~~~CRC-\"..\"END~~~\")\n" +
                    "          if i == n then\n" +
                    "               uart.on(\"data\")\n" +
                    "          end\n" +
                    "          if i == n-1 and ll>0 then\n" +
                    "               _up(1,ll,ll)\n" +
                    "          end\n" +
                    "          end,0)\n" +
                    "end\n" +
                    "file.remove(\"" + filename + "\")\n";
          }

          /// <summary>
          /// Packs the lines of a Lua script into chunks of about 250 characters: trimmed lines are
          /// joined with a leading space, and a line that would overflow closes the chunk with "\r"
          /// and starts the next. The first chunk always starts with a space.
          /// </summary>
          private List<String> PrepareCommand(String cmd)
          {
               String[] lines = cmd.Split('\n');
               List<String> retBuffer = new List<String>();
               int counter = 0;

               // Starting with an empty chunk gives the first line somewhere to be added.
               retBuffer.Add("");
               /* Get all lines from text */
               foreach (String line in lines)
               {
                    /* Line length control */
                    if (retBuffer[counter].Length + line.Trim().Length <= SendPacketSize)
                         retBuffer[counter] += " " + line.Trim();
                    else
                    {
                         /* If command line is too long, than write ending character and create new command object */
                         retBuffer[counter] += "\r";
                         // The line that starts a new chunk is added untrimmed, so its indentation
                         // and the missing leading space differ from the other lines.
                         retBuffer.Add(line);
                         counter++;
                    }
               }
               return retBuffer;
          }

          /// <summary>
          /// A bare CR ends each command for the raw send paths, while SendScriptLineByLine uses
          /// CRLF.
          /// </summary>
          private String AddCR(String str)
          {
               return str + "\r";
          }

          private String AddCRLF(String str)
          {
               return str + "\r\n"; // standard for windows
          }

          /// <summary>
          /// Encodes the text and sends it with the same retry-until-OK loop as
          /// SendScriptLineByLine, but reads no reply; an empty string sends nothing.
          /// </summary>
          private void SendScriptStr(String scriptString)
          {
               Encoding enc = EncodingObj;
               uint nodeId = 1;
               if (scriptString.Length > 0)
               {
                    byte[] writtenbytes = enc.GetBytes(scriptString);
                    res = CanOpenHandler.SENDRESULT.RESULT_INVALID;
                    // Retries without limit until the transfer succeeds or a stop is requested.
                    while (res != CanOpenHandler.SENDRESULT.RESULT_OK)
                    {
                         CheckStop();
                         Stream stream = new MemoryStream(writtenbytes);
                         binReader = new BinaryReader(stream);
                         res = canOpenHandler.BlockTransfer(8016u, 3u, nodeId,
                              (uint)writtenbytes.Length, new CanOpenHandler.GetMoreData(GetBlockTransferDataEx),
                              new CanOpenHandler.StartBlockTransfer(StartBlockTransferEx));
                         // Every attempt is counted, including failed ones.
                         BytesSent += writtenbytes.Length;
                         binReader.Close();
                         if (LOGREADWRITE)
                         {
                              if (res == CanOpenHandler.SENDRESULT.RESULT_OK)
                              {
                                   log("write bytes  : ", writtenbytes, writtenbytes.Length);
                                   log("write string : " + enc.GetString(writtenbytes));
                              }
                              else
                              {
                                   log("Write NOK: " + res + "\r\n");
                              }
                         }
                    }
               }
          }


          /// <summary>
          /// Same retry-until-OK send as SendScriptStr, but for raw bytes that are already encoded,
          /// such as file data packets.
          /// </summary>
          private void SendScript(byte[] script)
          {
               Encoding enc = EncodingObj;
               uint nodeId = 1;
               if (script.Length > 0)
               {
                    res = CanOpenHandler.SENDRESULT.RESULT_INVALID;
                    while (res != CanOpenHandler.SENDRESULT.RESULT_OK)
                    {
                         CheckStop();
                         Stream stream = new MemoryStream(script);
                         binReader = new BinaryReader(stream);
                         res = canOpenHandler.BlockTransfer(8016u, 3u, nodeId,
                              (uint)script.Length, new CanOpenHandler.GetMoreData(GetBlockTransferDataEx),
                              new CanOpenHandler.StartBlockTransfer(StartBlockTransferEx));
                         BytesSent += script.Length;
                         binReader.Close();
                         if (LOGREADWRITE)
                         {
                              if (res == CanOpenHandler.SENDRESULT.RESULT_OK)
                              {
                                   log("write bytes  : ", script, script.Length);
                                   log("write string : " + enc.GetString(script));
                              }
                              else
                              {
                                   log("Write NOK  : " + res + "\r\n");
                              }
                         }
                    }
               }
          }

          /// <summary>
          /// Sends each command chunk with a CR and after 100 ms expects a "&gt; " in the reply.
          /// Every chunk is sent even after one fails, and the result is true only if all of them
          /// passed.
          /// </summary>
          private bool UploadStringBuffer(List<String> buffer)
          {
               bool ret = true;
               Encoding enc = EncodingObj;
               foreach (String str in buffer)
               {
                    SendScriptStr(AddCR(str));
                    Thread.Sleep(100);
                    byte[] readbytes = ReadBytes();
                    // With onlyPrompt set, the sent bytes are not used; only the prompt is
                    // checked.
                    ret &= CheckCrc(readbytes, enc.GetBytes(str), true);
               }
               return ret;
          }

          /// <summary>
          /// Sends each data packet, waits 300 ms for the module's checksum reply and compares it
          /// with the local checksum. Later packets are still sent after a mismatch, but any
          /// mismatch makes the result false.
          /// </summary>
          private bool UploadByteBuffer(byte[][] buffer)
          {
               bool ret = true;
               foreach (byte[] b in buffer)
               {
                    SendScript(b);
                    // The wait has to cover the module opening, appending and closing the file
                    // before it writes its checksum.
                    Thread.Sleep(300);
                    byte[] readbytes = ReadBytes();
                    ret &= CheckCrc(readbytes, b, false);
               }
               return ret;
          }

          /// <summary>
          /// Clears the global _up, stops the timers again and drains the replies so that they do
          /// not mix with the next file's upload.
          /// </summary>
          private void SendRemoveOnboardUpFunction()
          {
               SendScriptStr(AddCR("_up=nil"));
               SendScriptStr(AddCR("tmr.stop(0);tmr.stop(1);"));
               Thread.Sleep(50);
               ReadBytes();
          }

          /// <summary>
          /// Sum over the bytes of (byte * 20) % 19, the same formula the onboard _up function
          /// uses. Each term is 0 to 18, so 250 bytes sum to at most 4500. For example 'A' (65)
          /// gives 1300 % 19 = 8.
          /// </summary>
          private int Checksum(byte[] bytes)
          {
               int sum = 0;
               try
               {
                    int b;
                    for (int i = 0; i < bytes.Length; i++)
                    {
                         b = bytes[i] & 0xFF;
                         // The & 0xFF has no effect on a byte value, which is already 0 to 255.
                         sum = sum + (b * 20) % 19;
                    }
               }
               catch (Exception e)
               {
                    log(e.Message);
                    log(e.StackTrace);
                    log("size=" + bytes.Length);
               }
               return sum;
          }

          /// <summary>
          /// With onlyPrompt, passing means the reply contains "&gt; ". Otherwise the number
          /// between the CRC markers is parsed and compared with Checksum of the sent bytes. A
          /// reply without the end marker fails.
          /// </summary>
          private bool CheckCrc(byte[] readBytes, byte[] sentBytes, bool onlyPrompt)
          {
               Encoding enc = EncodingObj;
               String readString = enc.GetString(readBytes);
               bool ret = false;
               if (onlyPrompt)
               {
                    if (readString.Contains("> "))
                    {
                         ret = true;
                    }
               }
               else
               {
                    if (readString.Contains("~~~CRC-END~~~"))
                    {
                         // Only the first pair of markers is read, so one reply is expected to
                         // carry the checksum of one packet.
                         int offset = readString.IndexOf("~~~CRC-START~~~") + "~~~CRC-START~~~".Length;
                         int lastOffset = readString.IndexOf("~~~CRC-END~~~");
                         int length = lastOffset - offset;
                         String result = readString.Substring(offset, length);
                         // Convert.ToInt32 throws if the text between the markers is not a plain
                         // integer, and the exception goes to the caller.
                         int recvCS = Convert.ToInt32(result);
                         int calcCS = Checksum(sentBytes);
                         if (calcCS == recvCS)
                         {
                              log("CheckCrc: receiving checksum, check: Success");
                              ret = true;
                         }
                         else
                         {
                              log("CheckCrc: receiving checksum, check: Fail. Expected: " + calcCS + ", but received: " + recvCS);
                              ret = false;
                         }
                    }
               }
               return ret;
          }
     }
}
