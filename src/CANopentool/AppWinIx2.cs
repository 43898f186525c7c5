/*
 * Runs firmware and script uploads from the form over CAN: application or boot images through a
 * background uploader thread, and WiFi module firmware, Lua scripts or both combined through
 * upgrader objects. Each click handler and its _CmdLine twin checks the chosen files and that CAN
 * is initialized, sends a raw message, re-initializes CAN, then starts a worker thread and, for
 * WiFi jobs, a monitor thread. The worker sets the shared serrunning flag on entry and clears it
 * on exit, and the monitor polls progress until it clears. Command-line variants block on Join
 * with a time limit and return cmdline_fw_upgrade_result. A serial bridge pair passes data through
 * writeQueue under serialMutex, and wifiTimer acts as an inactivity timeout that cancels
 * everything.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using CrossFireIXTool;


namespace CANopentool
{
	public partial class AppWinIx2 : System.Windows.Forms.Form, IMessageFilter
    {
        /// <summary>
        /// Resets the upgrade inputs. With no dialog both the app and boot fields are cleared. With
        /// the app or boot dialog, the other dialog is never null, so both sets of text boxes,
        /// labels and dialog names are cleared as well. Only the other side's remembered path is
        /// erased, though, so the side that was passed keeps its m_latest path. A dialog that is
        /// neither of the two clears nothing.
        /// </summary>
        private void ClearSwUpgradeField(FileDialog dialog = null)
        {
            var textBoxAppFile = textBox8;
            var textBoxBootFile = textBox9;
            var isAppSwUpdate = IsAppSwUpdate(dialog);
            var isBootSwUpdate = IsBootSwUpdate(dialog);
            var dialogApp = ixApp_fileDialog;
            var dialogBoot = ixBoot_fileDialog;
            var labelAppVer = labelAppVerFromFile;
            var labelBootVer = labelBootVerFromFile;
            if (dialog == null)
            {// clear all
                textBoxAppFile.Text = string.Empty;
                textBoxBootFile.Text = string.Empty;
                labelAppVer.Text = string.Empty;
                labelBootVer.Text = string.Empty;
                dialogApp.FileName = string.Empty;
                dialogBoot.FileName = string.Empty;
                progressBar1.Value = 0;
                m_latestAppSwUpdateFilePath = string.Empty;
                m_latestBootSwUpdateFilePath = string.Empty;
            }
            else
            { // clear one by one
                // Non-null whenever the dialog is ixApp_fileDialog or ixBoot_fileDialog, so the
                // inner branches below run in both cases.
                var theOtherDialog = TheOtherFileDialog(dialog);
                if (isAppSwUpdate)
                {
                    textBoxAppFile.Text = string.Empty;
                    dialog.FileName = string.Empty;
                    labelAppVer.Text = string.Empty;
                    if (theOtherDialog != null)
                    {
                        theOtherDialog.FileName = string.Empty;
                        textBoxBootFile.Text = string.Empty;
                        labelBootVer.Text = string.Empty;
                        m_latestBootSwUpdateFilePath = string.Empty;
                    }
                    progressBar1.Value = 0;
                }
                if (isBootSwUpdate)
                {
                    textBoxBootFile.Text = string.Empty;
                    dialog.FileName = string.Empty;
                    labelBootVer.Text = string.Empty;
                    if (theOtherDialog != null)
                    {
                        theOtherDialog.FileName = string.Empty;
                        textBoxAppFile.Text = string.Empty;
                        labelAppVer.Text = string.Empty;
                        m_latestAppSwUpdateFilePath = string.Empty;
                    }
                    progressBar1.Value = 0;
                }
            }
        }
		


        /// <summary>
        /// Combines the file-exists test with the HasSelectedFileByUsingDirectFileSelect flag. When
        /// that flag is set, the result is forced to false and the fields belonging to this dialog
        /// and to the other one are cleared, even if the file exists.
        /// </summary>
        private bool HasValidChosenFileName(FileDialog dialog)
        {
            var rslt = DialogFileExists(dialog);
            if (HasSelectedFileByUsingDirectFileSelect)
            {
                rslt = false;
                ClearSwUpgradeField(dialog);
            }
            return rslt; 
        }

        /// <summary>
        /// False for a null dialog, an empty file name, or a name that File.Exists does not find on
        /// disk. Only when all three pass is the result true.
        /// </summary>
        private static bool DialogFileExists(FileDialog dialog)
        {
            var fileName = dialog == null ? null : dialog.FileName;
            var rslt = !string.IsNullOrEmpty(fileName);
            if (rslt)
            { // check if the file exists
                rslt = File.Exists(fileName);
            }
            return rslt;
        }

        private void UpdateApplicationSw()
        {
            // Slot 1 is handed unchanged to CanUploaderThread, where it marks the application
            // image.
            UpdateApplication(ixApp_fileDialog, 1U);
        }

        private void UpdateBootSw()
        {
            // Slot 2 marks the boot image and travels by the same path as the application upload.
            UpdateApplication(ixBoot_fileDialog, 2U);
        }

        private string BootSwFileName { get { return ixBoot_fileDialog == null ? null : ixBoot_fileDialog.FileName; } }
        private string AppSwFileName { get { return ixApp_fileDialog == null ? null : ixApp_fileDialog.FileName; } }
        private bool IsBootSwUpdate(FileDialog dialog) { return ixBoot_fileDialog == dialog; }
        private bool IsAppSwUpdate(FileDialog dialog) { return ixApp_fileDialog == dialog; }
        
        /// <summary>
        /// Maps one of the two upgrade dialogs to its partner. Any other dialog, including null,
        /// gives null.
        /// </summary>
        private FileDialog TheOtherFileDialog(FileDialog dialog)
        {
            return ixBoot_fileDialog == dialog ? ixApp_fileDialog : (ixApp_fileDialog == dialog ? ixBoot_fileDialog : null);
        }

        /// <summary>
        /// Returns the path of the last upgrade started through this dialog, which
        /// UpdateApplication uses to detect a repeat. Any dialog other than the two upgrade dialogs
        /// gives null, and that never matches a real file name.
        /// </summary>
        private string GetLatestSwUpdateFilePath(FileDialog dialog)
        {
            var isBootSwUpdate = IsBootSwUpdate(dialog);
            var isAppSwUpdate = IsAppSwUpdate(dialog);

            string latestFilePath = null;
            if (isBootSwUpdate)
            {
                latestFilePath = m_latestBootSwUpdateFilePath;
            }
            else if (isAppSwUpdate)
            {
                latestFilePath = m_latestAppSwUpdateFilePath;
            }
            return latestFilePath;
        }

        /// <summary>
        /// Starts an app or boot upload without waiting for it. Several checks must pass before any
        /// CAN traffic: a valid name, a repeat confirmation, a non-empty file and an initialized
        /// handler. Only then is the upgrade kind recorded, the device sent to the bootloader, the
        /// path remembered and the uploader thread started.
        /// </summary>
        private void UpdateApplication(FileDialog dialog, uint slot)
		{
			var id = DeviceIdCANopen;
            var isBootSwUpdate = IsBootSwUpdate(dialog);
            var isAppSwUpdate = IsAppSwUpdate(dialog);
            var form = this;
            // Read before the name is checked, so the comparison below sees the previous upgrade
            // rather than the one being started.
            var latestSwUpdateFilePath = GetLatestSwUpdateFilePath(dialog);

            if (!HasValidFileName(dialog))
            {
                MessageBox.Show("No file selected", "FirmwareUpgrade");
                return;
            }
            var filePathSwUpdate = dialog.FileName;
            // The comparison ignores case. C:\FW\A.BIN and c:\fw\a.bin count as the same file and
            // trigger the repeat prompt.
            bool sameFile = string.Equals(filePathSwUpdate, latestSwUpdateFilePath, StringComparison.InvariantCultureIgnoreCase);

            if (sameFile)
            {
                // Button2 makes No the default, so pressing Enter does not repeat the upgrade.
                var rslt = System.Windows.Forms.MessageBox.Show(this, "Repeat same upgrade again?", "FirmwareUpgrade", 
                                                                MessageBoxButtons.YesNo,
                                                                MessageBoxIcon.Question,
                                                                MessageBoxDefaultButton.Button2);
                var repeat = rslt == System.Windows.Forms.DialogResult.Yes;

                if (!repeat)
                {
                    // Declining clears the chosen name and runs the name check again. If the name
                    // is still empty afterwards, the upload is abandoned.
                    dialog.FileName = string.Empty;
                    if (!HasValidFileName(dialog))
                    {
                        MessageBox.Show("No file selected", "FirmwareUpgrade");
                        return;
                    }
                    filePathSwUpdate = dialog.FileName;

                }
            }

            var fi = new FileInfo(filePathSwUpdate);
            // filesize is a form field shared with CheckFile and the command-line paths, so it
            // holds the size of whichever file was checked last.
            filesize = fi.Length;
            if (filesize == 0)
            {
                MessageBox.Show("Empty file", "FirmwareUpgrade");
                return;
            }

            if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return;
            }

            // Disables the upgrade tab for the length of the upload. No line in this method
            // enables it again.
            tabPage10.Enabled = false;

            if (SwitchToTestCanBaudrateForSwUpdate)
            {
                // The baud switch happens before JumpToBootloader, so the bootloader traffic
                // already uses 1000 kbit/s.
                CanBaudrate = CommandLineOperations.BAUDRATE_1000_K;
            }

            // If the dialog is neither upgrade dialog, the kind becomes Undef. In that case the
            // switch further down remembers no path.
            if (isBootSwUpdate)
            {
                SelectedSwUpgrade = SwUpgrade.Boot;
            }
            else if (isAppSwUpdate)
            {
                SelectedSwUpgrade = SwUpgrade.App;
            }
            else
            {
                SelectedSwUpgrade = SwUpgrade.Undef;
            }

            bool autoFeatures = CanOpenHandler.BootupAutoFeaturesOn;
            if (autoFeatures)
            {
                // Both static flags are cleared before the jump to the bootloader, and only when
                // the auto features were on.
                CanOpenHandler.BootupAutoFeaturesDeactivated = false;
                CanOpenHandler.BootupAutoFeaturesOn = false;
            }

            JumpToBootloader();

            this.m_isBootSwUpdate = isBootSwUpdate;
            this.m_isAppSwUpdate = isAppSwUpdate;
            // File content validation is turned off whenever the test CAN is active.
            UseFileContentValidation = !IsTestCanOn;


            switch (SelectedSwUpgrade)
            {
                case SwUpgrade.Boot:
                    // Remembered before the thread starts, so a second click with the same file
                    // brings up the repeat question even if this upload is still running.
                    m_latestBootSwUpdateFilePath = filePathSwUpdate;
                    break;
                case SwUpgrade.App:
                    m_latestAppSwUpdateFilePath = filePathSwUpdate;
                    break;
            }

            // id, slot and the path are captured as locals, so later UI changes do not affect the
            // running upload.
            Thread t = new Thread(() => CanUploaderThread(filePathSwUpdate, slot, id, form));
            t.Start();
        }

        /// <summary>
        /// The backing field is nullable, and null is read back as Undef. Setting Undef stores
        /// null, and setting any other value stores it unless it equals the current non-null value,
        /// so the backing field never holds Undef.
        /// </summary>
        private SwUpgrade SelectedSwUpgrade
        {
            get { return m_selectedSwUpgrade == null ? SwUpgrade.Undef : m_selectedSwUpgrade.Value; }
            set 
            {
                System.Nullable<SwUpgrade> oldValue = m_selectedSwUpgrade;
                SwUpgrade newValue = value;

                if (oldValue == newValue && oldValue != null)
                {
                    // no change
                }
                else if (value == SwUpgrade.Undef)
                {
                    m_selectedSwUpgrade = null;
                }
                else
                {
                    m_selectedSwUpgrade = value;
                }                
            }
        }


		/// <summary>
		/// Blocking counterpart of UpdateApplication for command-line use. It always switches to
		/// 1000 kbit/s, sends the raw switch message and re-initializes CAN itself, and starts the
		/// same uploader thread. It then waits up to two minutes for the result. It returns false
		/// at once on an empty name, an empty file or an uninitialized handler.
		/// </summary>
		private bool UpdateApplication_CmdLine(string filename, uint slot)
		{
			string filePathSwUpdate = filename;
			uint id = DeviceIdCANopen;
            var form = this;

			
			// Only the empty string is rejected here. A name that does not exist on disk reaches
			// FileInfo.Length, which throws FileNotFoundException.
			if (filePathSwUpdate == "")
			{
				MessageBox.Show("No file selected", "FirmwareUpgrade");
				return false;
			}
			
			FileInfo fi = new FileInfo(filePathSwUpdate);
			filesize = fi.Length;
			if (filesize == 0)
			{
				MessageBox.Show("Empty file", "FirmwareUpgrade");
				return false;
			}

			tabPage10.Enabled = false;

			CanBaudrate = CommandLineOperations.BAUDRATE_1000_K;

			// jump to bootloader
			if (!canOpenHandler.IsInitialized())
			{
				MessageBox.Show("CAN not initialized!");
				return false;
			}
        
			// Cleared before the thread starts, so a stale true from an earlier run cannot be
			// returned.
			cmdline_fw_upgrade_result = false;
			canOpenHandler.SendRawMessage(1365);
			// The pauses before and after ReInitCAN give the device time to react to the raw
			// message and the CAN driver time to come back up.
			Thread.Sleep(100);
			ReInitCAN();
			Thread.Sleep(100);

			// start in new thread
			Thread t = new Thread(() => CanUploaderThread(filePathSwUpdate, slot, id, form));
			t.Start();

            // If the uploader is still running after two minutes, the method returns whatever the
            // flag holds at that moment, and the thread keeps running.
            t.Join(new TimeSpan(0,2,0));

			return cmdline_fw_upgrade_result;
		}

		
		
        private void IX_SwUpgradeObrenixPage_UpdateApplicationSwClick()
		{
			UpdateApplicationSw();
		}

		private void IX_SwUpgradeObrenixPage_UpdateBootSwClick()
		{
			UpdateBootSw();
		}

		private void IX_SwUpgradeObrenixPage_UpgradeWifiFirmwareClick()
		{

			UpgradeWifiFirmware();
		}

		private void IX_SwUpgradeObrenixPage_Update_LUA_Click()
		{
			UpgradeWifiLuaApplication();
		}

		private void IX_SwUpgradeObrenixPage_WiFiUpdateAllClick()
		{
			UpgradeWifiAll();
		}

		/// <summary>
		/// Accepts only "programming" (value 3) or "normal" (value 2) and throws for any other text
		/// before sending anything. It then sends a fixed sequence of five boot messages to 0x1100
		/// with short pauses between them, and the last message carries the chosen mode value.
		/// </summary>
		private void SetWifiModuleMode(string mode)
		{
		    //0 - boot (cc2530 / cc2531 esp8266), 1 - 'magic' (reset) for esp8266, 2 - normal mode, 3 - programming mode
		    ushort wifimode;
		    if(mode == "programming") wifimode = 3;
		    else if(mode == "normal") wifimode = 2;
		    else throw new Exception("Invalid WiFi mode: "+mode+", expected \"programming\" or \"normal\" mode");

		    //sequence for flashing mode
		    Thread.Sleep(100);
		    canOpenHandler.SendMessageBoot(0x1100, 0);
		    canOpenHandler.SendMessageBoot(0x1100, 2);
		    Thread.Sleep(50);
		    canOpenHandler.SendMessageBoot(0x1100, 1);
		    Thread.Sleep(50);
		    canOpenHandler.SendMessageBoot(0x1100, 0);
		    canOpenHandler.SendMessageBoot(0x1100, wifimode);
            Thread.Sleep(50);
		}

		/// Return true if textbox contains a valid filename
		private bool CheckFile(TextBox textBox, string caption)
		{
			// An empty box shows a message under the given caption and moves focus there, so the
			// user lands on the field to fill.
			if (textBox.Text == "")
			{
				MessageBox.Show("No file selected", caption);
				textBox.Focus();
				return false;
			}
			
			try
			{
				// Constructing the FileInfo or reading Length throws for a missing file or a bad
				// path. The catch turns that into a message and a false result instead of letting
				// it escape.
				FileInfo fi = new FileInfo(textBox.Text);
				filesize = fi.Length;
				if (filesize == 0)
				{
					MessageBox.Show("Empty file", caption);
					textBox.Focus();
					return false;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("File check failed: " + ex.Message, caption);
				return false;
			}

			return true;
		}



		/// <summary>
		/// GUI start of a WiFi firmware flash. It validates textBox6, resets the progress labels,
		/// creates the upgrader, switches the device and re-initializes CAN. It then sends the baud
		/// index from comboBox14, puts the module into programming mode, and starts the worker and
		/// monitor threads without waiting for them.
		/// </summary>
		private void UpgradeWifiFirmware()
		{
           if (!CheckFile(textBox6, "WiFiFirmwareUpgrade"))
               return;
				
			if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return;
            }

            SetButtonsWifiDownloading(true);
            SetLabelText12("");
            SetLabelText13("");
            SetLabelText9("Status: PREPARING FIRMWARE UPLOAD\r\n");

            // A new upgrader is created on every start, and both the worker and the monitor read
            // this field.
            CanWifiUpgrader = new CrossFireIXTool.WifiUpgrader(canOpenHandler);
            
            //send CS $0705 (switch to BOOTLOADER) - wifi module also resets
            canOpenHandler.SendRawMessage(1365);
            System.Threading.Thread.Sleep(100);
            ReInitCAN();
            System.Threading.Thread.Sleep(100);

            //send baudrate to esp to select mode according to baudrate setting
            canOpenHandler.SendMessageBoot(0x1102, (ushort)comboBox14.SelectedIndex);

		    //0 - boot (cc2530 / cc2531 esp8266), 1 - 'magic' (reset) for esp8266, 2 - normal mode, 3 - programming mode
		    SetWifiModuleMode("programming");		    
		    
		    //set update timeout
		    WifiTimerInterval = 5000; //wificlient timeout should be 1s
		    
		    //start upgrading in thread
		    CanWifiUpgraderMonitor = new System.Threading.Thread(CanWifiUpgraderThread);
            // The 100 ms pause gives the worker time to set serrunning to true. A monitor that
            // checked the flag first would leave its loop at once and report an unfinished state.
            CanWifiUpgraderMonitor.Start();
            Thread.Sleep(100);
		    CanWifiUpgraderBytesMonitor = new System.Threading.Thread(CanWifiUpgraderBytesMonitorThread);
            CanWifiUpgraderBytesMonitor.Start();

        }
		/// <summary>
		/// Blocking variant of UpgradeWifiFirmware. It takes the baud index as a parameter rather
		/// than from comboBox14, and it reports success when the upgrader's final state is
		/// FINISHED.
		/// </summary>
		private bool UpgradeWifiFirmware_CmdLine(string filename, int baudrate)
		{
			cmdline_fw_upgrade_result = false;
           if (filename == "")
           {
               MessageBox.Show("No file selected", "FirmwareUpgrade");
               return false;
           }

            FileInfo fi = new FileInfo(filename);
            filesize = fi.Length;
            if (filesize == 0)
            {
                MessageBox.Show("Empty file", "FirmwareUpgrade");
                return false;
            }
				
			if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return false;
            }

            const int DefaultCommTimeout = 3; // minutes
            int defaultBaudrate = 6;
            // The wait gets longer for lower baud indices: with index 0 it is 6 − 0 + 3 = 9
            // minutes, and with index 6 it is 3 minutes.
            var totalTimeout = new TimeSpan(0, defaultBaudrate - baudrate + DefaultCommTimeout, 0);

            SetButtonsWifiDownloading(true);
            SetLabelText12("");
            SetLabelText13("");
            SetLabelText9("Status: PREPARING FIRMWARE UPLOAD\r\n");

            CanWifiUpgrader = new CrossFireIXTool.WifiUpgrader(canOpenHandler);
            
            //send CS $0705 (switch to BOOTLOADER) - wifi module also resets
            canOpenHandler.SendRawMessage(1365);
            System.Threading.Thread.Sleep(100);
            ReInitCAN();
            System.Threading.Thread.Sleep(100);

            //send baudrate for wifi module to select according  mode
			canOpenHandler.SendMessageBoot(0x1102, (ushort)baudrate);

		    //0 - boot (cc2530 / cc2531 esp8266), 1 - 'magic' (reset) for esp8266, 2 - normal mode, 3 - programming mode
			SetWifiModuleMode("programming");		    
		    
		    //set update timeout
		    WifiTimerInterval = 5000; //wificlient timeout should be 1s

			// The worker reads the file name from textBox6, so it must be set before the thread
			// starts.
			textBox6.Text = filename;
            cmdline_fw_upgrade_result = false;
		    //start upgrading in thread
		    CanWifiUpgraderMonitor = new System.Threading.Thread(CanWifiUpgraderThread);
            CanWifiUpgraderMonitor.Start();
            Thread.Sleep(100);
		    CanWifiUpgraderBytesMonitor = new System.Threading.Thread(CanWifiUpgraderBytesMonitorThread);
            CanWifiUpgraderBytesMonitor.Start();
			// Each Join waits up to the full timeout on its own, so in the worst case the total
			// wait is twice totalTimeout. The result flag is written by the monitor thread when
			// its loop ends.
			CanWifiUpgraderBytesMonitor.Join(totalTimeout);
          	CanWifiUpgraderMonitor.Join(totalTimeout);

			return cmdline_fw_upgrade_result;
        }
		
		/// <summary>
		/// Uploads three Lua files as a group. The || chain stops at the first box that fails, so
		/// only one message appears and the later boxes are not checked. The module is put into
		/// normal mode, not programming mode, before the upload threads start.
		/// </summary>
		private void UpgradeWifiLuaApplication()
		{
			if (!CheckFile(textBox7, "Wifi LUA Application Upgrade") 
		     || !CheckFile(textBox10, "Wifi LUA Application Upgrade") 
		     || !CheckFile(textBox11, "Wifi LUA Application Upgrade"))
               return;
				
			if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return;
            }

            SetButtonsWifiDownloading(true);
            SetLabelText12("");
            SetLabelText13("");
            SetLabelText9("Status: PREPARING UPLOAD OF LUA SCRIPTS\r\n");

            // The handler receives the paths in the order textBox7, textBox10, textBox11.
            CanWifiLuaHandler = new CrossFireIXTool.WifiLuaHandler(canOpenHandler, new string[]{textBox7.Text, textBox10.Text, textBox11.Text});

			// Exceptions raised while switching the device or starting the threads end up here.
			// That includes the throw from SetWifiModuleMode.
			try
			{
				//send CS $0705 (switch to BOOTLOADER) - wifi module also resets
				canOpenHandler.SendRawMessage(1365);
				System.Threading.Thread.Sleep(100);
		        ReInitCAN();
				System.Threading.Thread.Sleep(100);

						//send baudrate for wifi module to select according  mode
				canOpenHandler.SendMessageBoot(0x1102, (ushort)comboBox15.SelectedIndex);

				//0 - boot (cc2530 / cc2531 esp8266), 1 - 'magic' (reset) for esp8266, 2 - normal mode, 3 - programming mode
				SetWifiModuleMode("normal");
				
				//set update timeout
				WifiTimerInterval = 5000; //wificlient timeout should be 1s
			    
				//start upgrading in thread
				CanWifiLuaMonitor = new System.Threading.Thread(CanWifiLuaThread);
			   CanWifiLuaMonitor.Start();
				Thread.Sleep(100);
			   CanWifiLuaBytesMonitor = new System.Threading.Thread(CanWifiLuaBytesMonitorThread);
			   CanWifiLuaBytesMonitor.Start();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
			}	
		}
		/// <summary>
		/// Command-line Lua upload. The paths are written into the text boxes first, so CheckFile
		/// and the handler see the same values as a GUI run. An uninitialized handler returns false
		/// without a message.
		/// </summary>
		private bool UpgradeWifiLuaApplication_CmdLine(string path1, string path2, string path3, int baudrate)
		{
			textBox7.Text = path1;
			textBox10.Text = path2;
			textBox11.Text = path3;

			if (!CheckFile(textBox7, "Wifi LUA Application Upgrade") 
		     || !CheckFile(textBox10, "Wifi LUA Application Upgrade") 
		     || !CheckFile(textBox11, "Wifi LUA Application Upgrade"))
               return false;
				
			if (!canOpenHandler.IsInitialized())
            {
                return false;
            }

            SetButtonsWifiDownloading(true);
            SetLabelText12("");
            SetLabelText13("");
            SetLabelText9("Status: PREPARING UPLOAD OF LUA SCRIPTS\r\n");

            CanWifiLuaHandler = new CrossFireIXTool.WifiLuaHandler(canOpenHandler, new string[]{textBox7.Text, textBox10.Text, textBox11.Text});

			try
			{
				//send CS $0705 (switch to BOOTLOADER) - wifi module also resets
				canOpenHandler.SendRawMessage(1365);
				System.Threading.Thread.Sleep(100);
		        ReInitCAN();
				System.Threading.Thread.Sleep(100);

				//send baudrate for wifi module to select according  mode
				canOpenHandler.SendMessageBoot(0x1102, (ushort)baudrate);

				//0 - boot (cc2530 / cc2531 esp8266), 1 - 'magic' (reset) for esp8266, 2 - normal mode, 3 - programming mode
				SetWifiModuleMode("normal");		    
				
				//set update timeout
				WifiTimerInterval = 5000; //wificlient timeout should be 1s
			    
				cmdline_fw_upgrade_result = false;
				//start upgrading in thread
				CanWifiLuaMonitor = new System.Threading.Thread(CanWifiLuaThread);
			   CanWifiLuaMonitor.Start();
				Thread.Sleep(100);
			   CanWifiLuaBytesMonitor = new System.Threading.Thread(CanWifiLuaBytesMonitorThread);
			   CanWifiLuaBytesMonitor.Start();
			   
			   // The same one-minute limit applies to each of the two joins. The result comes from
			   // the Lua monitor's final-state check.
			   var totalTimeout = new TimeSpan(0,1,0); // one minute max
			   CanWifiLuaBytesMonitor.Join(totalTimeout);
          	   CanWifiLuaMonitor.Join(totalTimeout);

          	   return cmdline_fw_upgrade_result;
			}
			catch (Exception ex)
			{
				MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
			}	

			// Reached only after an exception during setup has been shown.
			return false;
		}
		
		/// <summary>
		/// Validates all four files and hands both combo-box baud indices to the combined upgrader.
		/// Unlike the single uploads, no 0x1102 baud message, mode sequence or timer interval is
		/// sent here.
		/// </summary>
		private void UpgradeWifiAll()
		{
			if (!CheckFile(textBox6, "Update WiFi Firmware") 
			 || !CheckFile(textBox7, "Update WiFi LUA Application") 
		     || !CheckFile(textBox10, "Update WiFi LUA Application")
		     || !CheckFile(textBox11, "Update WiFi LUA Application"))
               return;
				
			if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return;
            }

            SetButtonsWifiDownloading(true);
            SetLabelText12("");
            SetLabelText13("");
            SetLabelText9("Status: PREPARING\r\n");

            CanWifiCombinedUpgrader = new CrossFireIXTool.WifiCombinedUpgrader(canOpenHandler,
                                                                               (ushort) comboBox14.SelectedIndex, 
                                                                               (ushort) comboBox15.SelectedIndex);

			try
			{
				//send CS $0705 (switch to BOOTLOADER) - wifi module also resets
				canOpenHandler.SendRawMessage(1365);
				System.Threading.Thread.Sleep(100);
		        ReInitCAN();
				System.Threading.Thread.Sleep(100);
				
				//start adding in thread
				CanWifiCombinedMonitor = new System.Threading.Thread(CanWifiCombinedThread);
				CanWifiCombinedMonitor.Start();
				Thread.Sleep(100);
				CanWifiCombinedBytesMonitor = new System.Threading.Thread(CanWifiCombinedBytesMonitorThread);
				CanWifiCombinedBytesMonitor.Start();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
			}
			
		}




		/// <summary>
		/// Formats the first size bytes as lowercase hex without zero padding. For example, {0x0A,
		/// 0xFF} with size 2 becomes "hex[] { a, ff } ". A size larger than the array length throws
		/// IndexOutOfRangeException.
		/// </summary>
		public string PrintBytes(byte[] byteArray, int size)
		{
		    var sb = new StringBuilder("hex[] { ");

		    for (int i = 0; i < size; i++)
		    {
		        var b = byteArray[i];
		        sb.Append(Convert.ToString(b, 16));
		        if (i < byteArray.Length - 1)
		        {
		            sb.Append(", ");
		        }
		    }
		    sb.Append(" } ");

		    return sb.ToString();
		}

        /// <summary>
        /// Appends one line to a fixed log file: a prefix followed by the hex dump of the first
        /// size bytes.
        /// </summary>
        private void log(string str, byte[] bytes, int size)
        {
            File.AppendAllText(@"C:\Temp\IXTool2.txt", str + PrintBytes(bytes, size) + "\r\n");
        }

		/// <summary>
		/// Worker for the firmware flash. FlashUploadThread runs on this thread, and serrunning is
		/// cleared on every exit, normal or exception, which ends the monitor loop.
		/// </summary>
		private void CanWifiUpgraderThread()
		{
			try
			{
				serrunning = true;
				
				//start upgrader
				CanWifiUpgrader.FlashUploadThread(textBox6.Text);
				
				serrunning = false;
			}
			catch(Exception ex)
			{
				serrunning = false;
				MessageBox.Show("Exception:" + ex.Message + "\r\n");
			}
		}

        /// <summary>
        /// Refreshes the progress labels roughly every 10 ms while serrunning is true. After the
        /// loop it re-enables the buttons and sets cmdline_fw_upgrade_result from a case-sensitive
        /// comparison of the final State with "FINISHED".
        /// </summary>
        private void CanWifiUpgraderBytesMonitorThread()
        {
            SetButtonsWifiDownloading(true);
            while (serrunning)
            {
                try
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                    SetLabelText12("Bytes sent: " + CanWifiUpgrader.BytesSent);
                    SetLabelText13("received: " + CanWifiUpgrader.BytesReceived);
                    SetLabelText9("Status: " + CanWifiUpgrader.State + "\r\n");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                }
            }

            SetButtonsWifiDownloading(false);
            SetLabelText9("Status: " + CanWifiUpgrader.State + "\r\n");

            if (CanWifiUpgrader.State.Equals("FINISHED"))
            {
            	cmdline_fw_upgrade_result = true;
            }
            else
            {
            	cmdline_fw_upgrade_result = false;
            }
        }

		/// <summary>
		/// Worker for the Lua upload. It follows the same serrunning protocol as the firmware
		/// worker, so the Lua monitor stops when UploadFiles returns or throws.
		/// </summary>
		private void CanWifiLuaThread()
		{
			try
			{
				serrunning = true;
				
				//start upgrader
				CanWifiLuaHandler.UploadFiles();
				
				serrunning = false;
			}
			catch(Exception ex)
			{
				serrunning = false;
				MessageBox.Show("Exception:" + ex.Message + "\r\n");
			}
		}

        /// <summary>
        /// Same polling pattern as the firmware monitor, reading the Lua handler's counters. Its
        /// final-state check sets the result returned by the command-line Lua upload.
        /// </summary>
        private void CanWifiLuaBytesMonitorThread()
        {
            SetButtonsWifiDownloading(true);
            while (serrunning)
            {
                try
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                    SetLabelText12("Bytes sent: " + CanWifiLuaHandler.BytesSent);
                    SetLabelText13("received: " + CanWifiLuaHandler.BytesReceived);
                    SetLabelText9("Status: " + CanWifiLuaHandler.State + "\r\n");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                }
            }

            SetButtonsWifiDownloading(false);
            SetLabelText9("Status: " + CanWifiLuaHandler.State + "\r\n");

            if (CanWifiLuaHandler.State.Equals("FINISHED"))
            {
            	cmdline_fw_upgrade_result = true;
            }
            else
            {
            	cmdline_fw_upgrade_result = false;
            }
        }

		/// <summary>
		/// Runs the firmware upload and then the script upload through UploadAll and times the
		/// whole run. A success box appears only when the final state is FINISHED.
		/// </summary>
		private void CanWifiCombinedThread()
		{
			try
			{
				serrunning = true;

				Stopwatch sw = new Stopwatch();
				sw.Start();
				
				//start upgrader
                CanWifiCombinedUpgrader.UploadAll(textBox6.Text, 
                                                  new string[] { textBox7.Text, textBox10.Text, textBox11.Text });

				sw.Stop();

				if (CanWifiCombinedUpgrader.State == "FINISHED")
				{
					// Minutes and Seconds are parts of the elapsed TimeSpan, so 187 s prints as "3
					// min 7 s". serrunning is cleared only after the box is closed, so the monitor
					// keeps polling while it is open.
					MessageBox.Show("WiFi update completed successfully!\r\n" + "Total time elapsed: " + sw.Elapsed.Minutes + " min " + sw.Elapsed.Seconds + " s\r\n", "WIFI UPDATE");
				}
				
				serrunning = false;
			}
			catch(Exception ex)
			{
				serrunning = false;
				MessageBox.Show("Exception:" + ex.Message + "\r\n");
			}
		}

        /// <summary>
        /// Polls the combined upgrader the same way as the other monitors. It does not touch
        /// cmdline_fw_upgrade_result.
        /// </summary>
        private void CanWifiCombinedBytesMonitorThread()
        {
            SetButtonsWifiDownloading(true);
            while (serrunning)
            {
                try
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                    SetLabelText12("Bytes sent: " + CanWifiCombinedUpgrader.BytesSent);
                    SetLabelText13("received: " + CanWifiCombinedUpgrader.BytesReceived);
                    SetLabelText9("Status: " + CanWifiCombinedUpgrader.State + "\r\n");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                }
            }

            SetButtonsWifiDownloading(false);
            SetLabelText9("Status: " + CanWifiCombinedUpgrader.State + "\r\n");
        }
		
        /// <summary>
        /// Reads whatever the serial port holds under serialMutex and queues it for
        /// WifiUpgradeCanThread. Each non-empty read arms or restarts wifiTimer, so the timeout
        /// measures silence on the port rather than total time.
        /// </summary>
        private void WifiUpgradeSerialMonitorThread()
        {
	        string toLog = null;
            while (serrunning)
            { 
                Application.DoEvents();
                try
                {
                    serialMutex.WaitOne();
                    string inBuffer = WifiUpgradeSerialPort.ReadExisting();
                    serialMutex.ReleaseMutex();

                    if (!string.IsNullOrEmpty(inBuffer))
                    {
                    	// Code page 28591 is ISO-8859-1, so each character 0–255 maps back to
                    	// exactly one byte. The raw serial data passes through without multi-byte
                    	// expansion.
                    	byte[] data = Encoding.GetEncoding(28591).GetBytes(inBuffer);
                        writeQueue.Enqueue(data);

						//start upgrade timeout
						if (!wifiTimer.Enabled) 
						{
						    // https://docs.microsoft.com/en-us/dotnet/api/system.timers.timer.enabled
						    // Once the interval has elapsed, the Elapsed event is raised, and the Timer object does one of the following, 
						    // depending on whether it is configured to raise the Elapsed event only one time or repeatedly:
						    //      - If it is configured to raise the event only one time, Timer sets Enabled to false.
						    //      - If it is configured to raise the event repeatedly, Timer restarts automatically.

						    wifiTimer.Interval = WifiTimerInterval;
						    // The interval is taken from WifiTimerInterval when the timer is
						    // armed, so the value set by the upgrade methods applies.
						    wifiTimer.Enabled = true;
						}
						else
						{
							//restart
							wifiTimer.Stop();
							// Stop followed by Start restarts the countdown from the full
							// interval.
							wifiTimer.Start();
						}
						
					}
                }
                catch (Exception ex)
                {
                    toLog = ex.ToString();
                    // Releases the mutex whenever ReadExisting throws, because the normal release
                    // after it was never reached.
                    serialMutex.ReleaseMutex();

                    Console.WriteLine("WifiUpgradeSerialMonitorThread() Exception:\r\n{0}", toLog);
                }
            }
        }
		
		/// <summary>
		/// Forwards queued serial data to node 1 with block transfers to index 0x1F50, subindex 3.
		/// It then pulls data back with RequestData and writes it to the serial port until a
		/// request does not return OK. Both loops end as soon as serrunning is cleared.
		/// </summary>
		private void WifiUpgradeCanThread()
		{
			uint node = 1;
			
			CanOpenHandler.SENDRESULT result;
			
			string toLog = null;
			bool ownsMutex = false;

			BytesSent = 0;
            BytesReceived = 0;
	        while (serrunning)
	        {		
	        	Application.DoEvents();
		        
	            try
	            {
	            	if (writeQueue.Count > 0)
	            	{
		                byte[] block = (byte[])writeQueue.Dequeue();

		                //send data to device (blocking)                
                        result = CanOpenHandler.SENDRESULT.RESULT_INVALID;
                        // A block is sent again until the transfer returns OK or the run is
                        // stopped.
                        while (result != CanOpenHandler.SENDRESULT.RESULT_OK && serrunning)
                        {		                
			                // A fresh stream and reader are created for each attempt, so every try
			                // reads the block from its first byte.
			                Stream streamex = new MemoryStream(block);
			                br_ex = new BinaryReader(streamex);
			                result = canOpenHandler.BlockTransfer(0x1F50, 3, node, (uint)block.Length, GetBlockTransferDataEx, StartBlockTransferEx);
			                
							BytesSent += block.Length;
			                
			                br_ex.Close();
                        }
	            	}
	            	
	            	Thread.Sleep(10);
	            	Application.DoEvents();
		                     
	                //check if TX contains data and transfer it to UART (blocking)
	                var dataLength = (uint)0;
	                if (serrunning)
	                {
                        result = CanOpenHandler.SENDRESULT.RESULT_OK;
                        // Keeps requesting as long as each request returns OK. The first non-OK
                        // result ends this drain step and moves on to the next queued block.
                        while (result == CanOpenHandler.SENDRESULT.RESULT_OK && serrunning)
                        {
                        	Application.DoEvents();
                            string resultMsg; byte[] requestedData;
                        	result = canOpenHandler.RequestData(0x1F50, 3, node, ref dataLength, out resultMsg, out requestedData);
							if (result == CanOpenHandler.SENDRESULT.RESULT_OK)
							{
								serialMutex.WaitOne();
								// ownsMutex records whether the catch must release the mutex, so
								// an exception from Write does not leave it held.
								ownsMutex = true;
		                		WifiUpgradeSerialPort.Write(requestedData, 0, (int)dataLength);
                                serialMutex.ReleaseMutex();
                                ownsMutex = false;

								BytesReceived += (int)dataLength;
							}
                        }
	                }
	                
	                SetLabelText12("Bytes sent: " + BytesSent);
                    SetLabelText13("received: " + BytesReceived);
	            	
	            }
	            catch(Exception ex)
	            {
	            	toLog = ex.ToString();
	                if (ownsMutex)
	                {
	                    serialMutex.ReleaseMutex();
	                    ownsMutex = false;
	                }
	            }
	        }
		}
        
        /// <summary>
        /// Encodes a string one byte per character with code page 28591 and appends its full hex
        /// dump to a fixed log file.
        /// </summary>
        private void logstr(string str, string data)
        {
            byte[] byteArray = Encoding.GetEncoding(28591).GetBytes(data);
            File.AppendAllText(@"C:\Temp\IXTool.txt", str + PrintBytes(byteArray, byteArray.Length) + "\r\n");
        }



        /// <summary>
        /// Elapsed handler for wifiTimer. It runs after WifiTimerInterval ms without serial data
        /// and cancels every WiFi job.
        /// </summary>
        private void WifiTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            IX_SwUpgradeObrenixPage_WiFiCancel();
            SetLabelText9("Status: Communication timeout");
        }

		/// <summary>
		/// Stops every WiFi job. The timer is stopped first so it cannot fire again during the
		/// teardown. Each upgrader is told to stop before its threads are joined. serrunning is
		/// cleared before the serial and CAN bridge threads are joined, since their loops end only
		/// when it is false. Finally the serial port is closed and the progress labels are cleared.
		/// </summary>
		private void IX_SwUpgradeObrenixPage_WiFiCancel()
		{
			wifiTimer.Stop();
			//Stop all threads
			
			if (CanWifiUpgrader != null)
			{
				CanWifiUpgrader.Stop();
			}
			if (CanWifiUpgraderMonitor != null)
			{
				// Waits until the worker returns after Stop, and only then drops the thread
				// reference.
				CanWifiUpgraderMonitor.Join();
				CanWifiUpgraderMonitor = null;
			}
			if (CanWifiUpgraderBytesMonitor != null)
			{
				// The thread has terminated (by itself)
				CanWifiUpgraderBytesMonitor.Join();
				CanWifiUpgraderBytesMonitor = null;
			}


			if (CanWifiLuaHandler != null)
			{
				CanWifiLuaHandler.Stop();
			}
			if (CanWifiLuaMonitor != null)
			{
				CanWifiLuaMonitor.Join();
				CanWifiLuaMonitor = null;
			}
			if (CanWifiLuaBytesMonitor != null)
			{
				// The thread has terminated (by itself)
				CanWifiLuaBytesMonitor.Join();
				CanWifiLuaBytesMonitor = null;
			}
			
			if (CanWifiCombinedUpgrader != null)
			{
				CanWifiCombinedUpgrader.Stop();
			}
			if (CanWifiCombinedMonitor != null)
			{
				CanWifiCombinedMonitor.Join();
				CanWifiCombinedMonitor = null;
			}
			if (CanWifiCombinedBytesMonitor != null)
			{
				// The thread has terminated (by itself)
				CanWifiCombinedBytesMonitor.Join();
				CanWifiCombinedBytesMonitor = null;
			}


			// Also clears the flag in case no worker cleared it. Without this the bridge joins
			// below would never return.
			serrunning = false;
			if (WifiUpgradeSerialMonitor != null)
			{
				WifiUpgradeSerialMonitor.Join();
				WifiUpgradeSerialMonitor = null;
			}
			
			if (WifiUpgradeCanMonitor != null)
			{
				WifiUpgradeCanMonitor.Join();
				WifiUpgradeCanMonitor = null;
			}
			
			if (WifiUpgradeSerialPort != null)
			{
				WifiUpgradeSerialPort.Close();
				WifiUpgradeSerialPort = null;
			}
			
			SetButtonsWifiDownloading(false);
			SetLabelText12("");
			SetLabelText13("");
		}
		
		private void IX_SwUpgradeObrenixPage_ChooseWiFiFirmware()
		{
			// The shared dialog's filter is set on each use, so choosing firmware always shows
			// only .bin files.
			wifi_fileDialog.Filter = "bin files (*.bin)|*.bin";
			if (wifi_fileDialog.ShowDialog() == DialogResult.OK)
			{
				textBox6.Text = wifi_fileDialog.FileName;
			}
		}
		
		private void IX_SwUpgradeObrenixPage_Choose_LUA_File01()
		{
			// The same dialog is reused with a Lua filter, and the chosen path goes into textBox7,
			// the first of the three script boxes.
			wifi_fileDialog.Filter = "LUA files (*.lua)|*.lua";
			if (wifi_fileDialog.ShowDialog() == DialogResult.OK)
			{
				textBox7.Text = wifi_fileDialog.FileName;
			}
		}
    }
}
