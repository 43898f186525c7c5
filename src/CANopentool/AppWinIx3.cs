/*
 * Runs the firmware-download, diagnostics and output-configuration tabs of this form by turning
 * control input into calls on canOpenHandler. A download starts from UpdateApplicationSw or
 * UpdateBootSw. The dialog passed in decides app or boot, slot 1 or 2, and which remembered path
 * is checked for a repeat. UpdateApplication then validates the file, prepares the bus and hands
 * the transfer to a new thread. A diagnostic read arms a one-second WinForms timer that each alive
 * callback restarts and the ready callback stops, so a silent device ends in a TIMEOUT message.
 * The output handlers parse their text boxes up front, then write or read entries one at a time
 * and stop at the first call that does not return RESULT_OK.
 */
#region UsingDirectives

using System;
using System.Windows.Forms;

#endregion

namespace CANopentool{
	public partial class AppWinIx3 : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter
    {
		//SW download:

        void ClearSwUpgradeField(FileDialog dialog = null)
        {
            // textBox8 goes with the app dialog and textBox9 with the boot dialog, as the branches
            // below show; the other locals are short aliases for form members.
            TextBox textBox = this.textBox8;
            TextBox textBoxOtherFile = this.textBox9;

            // Both checks compare the dialog by reference against the two form dialogs, so a
            // dialog that is neither leaves both flags false and, past the null case, nothing is
            // cleared.
            bool isAppUpdate = this.IsAppSwUpdate(dialog);
            bool isBootSwUpdate = this.IsBootSwUpdate(dialog);

            var ixAppFileDialog = this.ixApp_fileDialog;
            var ixBootFileDialog = this.ixBoot_fileDialog;

            var labelAppVerFromFile = this.labelAppVerFromFile;
            var labelBootVerFromFile = this.labelBootVerFromFile;
            

            // With no dialog (the default argument) everything is reset: both path boxes, both
            // version labels, both dialog names, the progress bar and both remembered paths, so
            // the next download of any file skips the repeat question.
            if (dialog==null)
            {
                textBox.Text = String.Empty;
                textBoxOtherFile.Text = String.Empty;
                labelAppVerFromFile.Text = String.Empty;
                labelBootVerFromFile.Text = String.Empty;

                ixAppFileDialog.FileName = String.Empty;
                ixBootFileDialog.FileName = String.Empty;

                this.progressBar1.Value = 0;

                m_latestAppSwUpdateFilePath = String.Empty;
                m_latestBootSwUpdateFilePath = String.Empty;

                return;
            }

            // For the app dialog this yields the boot dialog and the other way round; it is null
            // only when the matching form dialog field is null.
            FileDialog otherDialog =this.TheOtherFileDialog(dialog);

            // Clearing the app side also clears the boot side's box, label, dialog name and
            // remembered boot path. The remembered app path is left as it is, so choosing the same
            // app file again still leads to the repeat question in UpdateApplication.
            if (isAppUpdate)
            {
                textBox.Text = String.Empty;
                dialog.FileName = String.Empty;
                labelAppVerFromFile.Text = String.Empty;

                if(otherDialog!=null)
                {
                    otherDialog.FileName = String.Empty;
                    textBoxOtherFile.Text = String.Empty;
                    labelBootVerFromFile.Text = String.Empty;
                    m_latestBootSwUpdateFilePath = String.Empty;
                }

                this.progressBar1.Value = 0;
            }

            // Mirror of the app branch: the boot fields are cleared, then the app side's fields
            // and remembered app path, while the remembered boot path is kept.
            if (isBootSwUpdate)
            {
                textBoxOtherFile.Text = String.Empty;
                dialog.FileName = String.Empty;
                labelBootVerFromFile.Text = String.Empty;

                if (otherDialog != null)
                {
                    otherDialog.FileName = String.Empty;
                    textBox.Text = String.Empty;
                    labelAppVerFromFile.Text = String.Empty;
                    m_latestAppSwUpdateFilePath = String.Empty;
                }

                this.progressBar1.Value = 0;
            }
        }


        private bool HasValidChosenFileName(FileDialog  dialog)
        {
            // Starts from whether the dialog names a file that exists on disk.
            bool res = DialogFileExists(dialog);

            // When HasSelectedFileByUsingDirectFileSelect is set, the answer is false even for an
            // existing file, and the fields tied to this dialog and its partner are wiped through
            // ClearSwUpgradeField.
            if (HasSelectedFileByUsingDirectFileSelect)
            {
                res = false;
                ClearSwUpgradeField(dialog);
            }

            return res;
        }

        private static bool DialogFileExists(FileDialog dialog)
        {
            // A null dialog, a null name or an empty name all give false before the disk is
            // touched; otherwise the result is File.Exists on that path.
            string filePath = (dialog == null ? null : dialog.FileName);

            return !String.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath);
        }

		
		private void UpdateApplicationSw()
		{
            // Slot 1 goes with the app dialog and slot 2 with the boot dialog; the slot is only
            // passed through to InitiateSWUpdateRunner.
            UpdateApplication(this.ixApp_fileDialog, 1);
		}
		
		private void UpdateBootSw()
		{
            UpdateApplication(this.ixBoot_fileDialog, 2);
		}

        private String BootSwFileName
        {
            // Null when the dialog field is null, otherwise whatever name the dialog holds, which
            // is empty after ClearSwUpgradeField.
            get { return this.ixBoot_fileDialog == null ? null : this.ixBoot_fileDialog.FileName; }
        }

        private String AppSwFileName
        {
            get { return (this.ixApp_fileDialog == null ? null : this.ixApp_fileDialog.FileName); }
        }

        private bool IsBootSwUpdate(FileDialog dialog)
        {
            return (this.ixBoot_fileDialog == dialog);
        }

        private bool IsAppSwUpdate(FileDialog dialog)
        {
            return (this.ixApp_fileDialog == dialog);
        }


        private FileDialog TheOtherFileDialog(FileDialog dialog)
        {
            // Pairs the two dialogs: boot maps to app, app maps to boot, anything else maps to
            // null. Boot is tested first, so if both fields held the same instance the app dialog
            // would be returned.
            if (this.ixBoot_fileDialog == dialog)
            {
                return this.ixApp_fileDialog;
            }
            else if (this.ixApp_fileDialog == dialog)
            {
                return this.ixBoot_fileDialog;
            }
            else
            {
                return null;
            }
        }

        private String GetLatestSwUpdateFilePath(FileDialog dialog)
        {
            bool isBootSwUpdate = this.IsBootSwUpdate(dialog);
            bool isAppSwUpdate = this.IsAppSwUpdate(dialog);

            String path = null;

            // Picks the remembered path of the matching side; for a dialog that is neither, the
            // result stays null, which does not equal a real file name, so no repeat question is
            // asked.
            if (isBootSwUpdate)
            {
                path = this.m_latestBootSwUpdateFilePath;
            }
            else if(isAppSwUpdate)
            {
                path = this.m_latestAppSwUpdateFilePath;
            }

            return path;
        }

        /// <summary>
        /// Checks run in a fixed order: file name, repeat question, file length, CAN state. Any
        /// failure returns before tabPage10 is disabled or anything is sent to the device.
        /// </summary>
        private void UpdateApplication(FileDialog dialog, UInt32 slot)
        {
            // The side flags and the remembered path are read before the repeat question can clear
            // dialog.FileName, so they reflect the state at entry.
            bool isBootSwUpdate = this.IsBootSwUpdate(dialog);
            bool isAppSwUpdate = this.IsAppSwUpdate(dialog);

            String latestSwUpdateFilePath = GetLatestSwUpdateFilePath(dialog);

            //Perform some initial checks
            if (!this.HasValidFileName(dialog))
            {
                MessageBox.Show("No file selected", "FirmwareUpgrade");
                return;
            }

            const String caption = "FirmwareUpgrade";

            var id = this.DeviceIdCANopen;

            // From here on filePathSwUpdate, not dialog.FileName, is the path that is checked,
            // remembered and handed to the download thread.
            string filePathSwUpdate = dialog.FileName;

            // The comparison ignores case under invariant rules, so C:\Fw\App.bin and
            // c:\fw\app.bin count as the same file and the user is asked whether to repeat; a
            // different path skips the question.
            if (String.Equals(filePathSwUpdate, latestSwUpdateFilePath, StringComparison.InvariantCultureIgnoreCase))
            {
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                const MessageBoxIcon iconType = MessageBoxIcon.Question;
                // Button2 makes No the default, so pressing Enter does not start the same download
                // again.
                const MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button2;

                var res = MessageBox.Show(this, "Repeat same upgrade again?", caption, buttons, iconType, defaultButton);
                bool yes = res == DialogResult.Yes;

                if (!yes)
                {
                    // On No the dialog name is cleared and HasValidFileName is asked again; only
                    // if that leaves a valid name does the method go on with the new name,
                    // otherwise it stops with nothing sent.
                    dialog.FileName = String.Empty;

                    if (!this.HasValidFileName(dialog))
                    {
                        MessageBox.Show("No file selected", "FirmwareUpgrade");
                        return;
                    }

                    filePathSwUpdate = dialog.FileName;
                }
            }

            // The length is stored in the shared filesize field, which CheckFile also writes; a
            // zero length stops here.
            System.IO.FileInfo f = new System.IO.FileInfo(filePathSwUpdate);
            this.filesize = f.Length;

            if (filesize == 0)
            {
                MessageBox.Show("Empty file", caption);
                return;
            }

            // IsInitialized is the last gate; it comes before tabPage10 is disabled, so every
            // early return leaves the page usable.
            if (!this.canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return;
            }

            // After this line the method has no early return, so the bootloader jump and the
            // thread start always follow the page being disabled.
            this.tabPage10.Enabled = false;

            // When SwitchToTestCanBaudrateForSwUpdate is set, CanBaudrate becomes BAUDRATE_1000_K
            // before the bootloader jump.
            if (SwitchToTestCanBaudrateForSwUpdate)
            {
                this.CanBaudrate = CommandLineOperations.BAUDRATE_1000_K;
            }

            // SelectedSwUpgrade records which side is loaded; a dialog that is neither gives
            // Undef, which the setter stores as null.
            if(isBootSwUpdate)
            {
                this.SelectedSwUpgrade = SwUpgrade.Boot;
            }
            else if(isAppSwUpdate)
            {
                this.SelectedSwUpgrade = SwUpgrade.App;
            }
            else
            {
                this.SelectedSwUpgrade = SwUpgrade.Undef;
            }

            // The bootup auto features are switched off before JumpToBootloader is called, and
            // only if they were on.
            var autofeaturesOn = CanOpenHandler.BootupAutoFeaturesOn;
            if (autofeaturesOn)
            {
                //No time-out and node guarding etc.
                CanOpenHandler.BootupAutoFeaturesDeactivated = false;
                CanOpenHandler.BootupAutoFeaturesOn = false;
            }

            this.JumpToBootloader();

            // These flags and UseFileContentValidation are set before the worker thread starts, so
            // they are in place when InitiateSWUpdateRunner begins; content validation is off
            // whenever IsTestCanOn is true.
            this.m_isBootSwUpdate = isBootSwUpdate;
            this.m_isAppSwUpdate = isAppSwUpdate;

            UseFileContentValidation = !this.IsTestCanOn;

            // The chosen path is remembered for its side so that a later call with the same file
            // asks the repeat question; for Undef nothing is remembered.
            switch (this.SelectedSwUpgrade)
            {
                case SwUpgrade.Boot:
                {
                    this.m_latestBootSwUpdateFilePath = filePathSwUpdate;
                    break;
                }
                case SwUpgrade.App:
                {
                    this.m_latestAppSwUpdateFilePath = filePathSwUpdate;
                    break;
                }
            }

            // The lambda captures the local id, path and slot taken above, so later edits to the
            // dialog or DeviceIdCANopen do not change what the runner receives. The transfer runs
            // off the UI thread and this method returns at once.
            System.Threading.Thread t = new System.Threading.Thread(() => this.InitiateSWUpdateRunner(id, filePathSwUpdate, slot));
            t.Start();
        }

        private SwUpgrade SelectedSwUpgrade
        {
            // Backed by a nullable field where null stands for Undef, so the getter maps null back
            // to Undef.
            get { return this.m_selectedSwUpgrade == null ? SwUpgrade.Undef : this.m_selectedSwUpgrade.Value; }
            set
            {
                // Setting the value already held does nothing; setting Undef clears the field to
                // null, and any other value is stored as given.
                if (this.m_selectedSwUpgrade == value)
                {
                    return ;
                }

                if (value == SwUpgrade.Undef)
                {
                    this.m_selectedSwUpgrade = null;
                    return;
                }

                this.m_selectedSwUpgrade = value; 
            }
        }

        void IX_SwUpgradeCANopenPage_UpdateApplicationSwClick()
        {
            this.UpdateApplicationSw();
        }
        
        void IX_SwUpgradeCANopenPage_UpdateBootSwClick()
        {
            this.UpdateBootSw();
        }

        #region BasicOutputConfiguration

        /// <summary>
        ///  CheckFile - check that selected file exists and contains data
        /// </summary>
        private bool CheckFile(TextBox textBox, string caption)
        {
            // An empty path box shows a message and moves focus back to the box so the user can
            // enter a path.
            if (textBox.Text == "")
            {
                MessageBox.Show("No file selected", caption);
                textBox.Focus();
                return false;
            }

            // FileInfo.Length throws when the file does not exist or the path is malformed; the
            // catch turns that into a File check failed message and false, without moving focus.
            try
            {
                System.IO.FileInfo f = new System.IO.FileInfo(textBox.Text);
                // The length lands in the shared filesize field before the zero test, so the field
                // is updated even when the check fails for an empty file.
                this.filesize = f.Length;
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

        void IX_InfoPage_Init()
        {
        }

        void IX_InfoPage_OnCloseCleanup()
        {
        }

        void IX_InfoPage_ButtonDiagnosticsClick()
        {
            this.ReadIxDiagInfo();
        }

        void IX_InfoPage_InfoPictureBoxClick()
        {
            this.ReadIxDiagInfo();
        }

        void IX_InfoPage_ButtonIcmInfoClick()
        {
            this.ReadIxIcmInfo();
        }
        
        private DiagRequestReadyAction DiagRequestReadyAction
        {
            get 
            {
                // Created once on first use and reused, so every diagnostic request passes the
                // same delegate instance to canOpenHandler.
                if (m_diagRequestReadyAction == null)
                {
                    m_diagRequestReadyAction = new DiagRequestReadyAction(this.OnDiagRequestReadyAction);
                }
    
                return m_diagRequestReadyAction; 
            }
        }

        private DiagRequestReadyAction DiagRequestReadyActionUi
        {
            get
            {
                if (m_diagRequestReadyActionUi == null)
                {
                    // Cached in the same way; this wraps the UI-side ready step that
                    // OnDiagRequestReadyAction posts with BeginInvoke.
                    m_diagRequestReadyActionUi = new DiagRequestReadyAction(this.OnDiagRequestReadyActionUi);
                }

                return m_diagRequestReadyActionUi;
            }
        }

        private DiagRequestAliveAction DiagRequestAliveAction
        {
            get
            {
                if (m_diagRequestAliveAction == null)
                {
                    // Cached in the same way; canOpenHandler calls this one to report that a
                    // request is still in progress.
                    m_diagRequestAliveAction = new DiagRequestAliveAction(this.OnDiagRequestAliveAction);
                }

                return m_diagRequestAliveAction;
            }
        }

        private DiagRequestAliveAction DiagRequestAliveActionUi
        {
            get
            {
                if (m_diagRequestAliveActionUi == null)
                {
                    // Cached in the same way; this wraps the UI-side alive step posted by
                    // OnDiagRequestAliveAction.
                    m_diagRequestAliveActionUi = new DiagRequestAliveAction(this.OnDiagRequestAliveActionUi);
                }

                return m_diagRequestAliveActionUi;
            }
        }

        void OnDiagRequestAliveActionUi()
        {
            // Runs on the UI thread after OnDiagRequestAliveAction posts it and restarts the
            // timeout timer once more, which pushes the one-second deadline out again.
            if (DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestAliveActionUi()");
            this.StartDiagRequsetTimeoutTimer();
        }

        /// <summary>
        /// This runs on the caller's thread. The timer and the UI step are both marshalled with
        /// BeginInvoke, so the WinForms timer is only touched on the UI thread.
        /// </summary>
        void OnDiagRequestAliveAction()
        {
            if (DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestAliveAction()");
            this.StartDiagRequsetTimeoutTimer();
            this.BeginInvoke(this.DiagRequestAliveActionUi);
        }

        void OnDiagRequestReadyAction(string diagRes)
        {
            if(DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestReadyAction() {0}", diagRes);
            // The kill is queued before the UI step, so the timer has been stopped and disposed by
            // the time OnDiagRequestReadyActionUi shows the result.
            this.KillDiagRequsetTimeoutTimer();
            this.BeginInvoke(this.DiagRequestReadyActionUi, diagRes);
        }

        private void OnDiagRequestTimeoutTimer_Tick(object sender, EventArgs e)
        {
            if (DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestTimeoutTimer_Tick()");
            // The timer is killed before the message so it fires only once per request; the fixed
            // text is shown through the same DiagResultShowForm used for real results.
            this.KillDiagRequsetTimeoutTimer();

            String diagRes = "TIMEOUT   \r\nRequest reading IX diagnostic data";
            DiagResultShowForm.ShowIt(diagRes);
        }

        void OnDiagRequestReadyActionUi(string diagRes)
        {
            if (DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestReadyAction() {0}", diagRes);
            // When OnDiagRequestReadyAction ran first this kill finds the timer already null and
            // returns at once.
            this.KillDiagRequsetTimeoutTimer();
            DiagResultShowForm.ShowIt(diagRes);
        }

        private EventHandler DiagRequsetTimeoutTimerHandler
        {
            get
            {
                if (this.m_diagRequsetTimeoutTimerHandler == null)
                {
                    // Cached so the same handler instance is attached to each newly created timer.
                    m_diagRequsetTimeoutTimerHandler = new EventHandler(this.OnDiagRequestTimeoutTimer_Tick);
                }

                return m_diagRequsetTimeoutTimerHandler;
            }
        }

        void StartDiagRequsetTimeoutTimer()
        {
            // Called from another thread, the method posts itself to the UI thread and returns, so
            // the WinForms timer is only created and started there.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(this.StartDiagRequsetTimeoutTimer));
                return;
            }
            // The timer is built lazily with a one-second interval; after
            // KillDiagRequsetTimeoutTimer it is null again, and the next start builds a new one.
            if(m_diagRequsetTimeoutTimer == null)
            {
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();

                const int oneSec = 1000;

                t.Interval = oneSec;
                t.Tick += this.DiagRequsetTimeoutTimerHandler;

                this.m_diagRequsetTimeoutTimer = t;
            }

            // Stop then Start restarts the interval, so the timeout falls one second after the
            // latest call; alive callbacks every 0.8 s, for example, keep the timer from firing at
            // all.
            m_diagRequsetTimeoutTimer.Stop();
            m_diagRequsetTimeoutTimer.Start();
        }
        void KillDiagRequsetTimeoutTimer()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(this.KillDiagRequsetTimeoutTimer));
                return;
            }
            // With no timer there is nothing to stop, so repeated kills are harmless.
            if(m_diagRequsetTimeoutTimer == null)
            {
                return ;   
            }

            m_diagRequsetTimeoutTimer.Stop();
            m_diagRequsetTimeoutTimer.Dispose();
            m_diagRequsetTimeoutTimer = null;
        }

        void EnsureBaudrate(int baudrate)
        {
            // The device is told the new rate and restarted, then the calling thread waits 300 ms
            // before the local CanBaudrate is changed, so the tool switches only after the reboot
            // command has gone out.
            this.canOpenHandler.SendCANopenBaudrateAndReboot(baudrate);
            System.Threading.Thread.Sleep(300);

            this.CanBaudrate = baudrate;
        }

        void ReadIxDiagInfo()
		{
            // The request sits between BeginTestCanVisit and EndTestCanVisit. The timer is armed
            // before the request so that a device that never answers still ends in the TIMEOUT
            // message; results come back through the two callbacks passed here.
            this.BeginTestCanVisit();
            this.StartDiagRequsetTimeoutTimer();
            this.canOpenHandler.ReadIxDiagInfo(this.DiagRequestReadyAction, this.DiagRequestAliveAction);            
            this.EndTestCanVisit();
		}

        void ReadIxIcmInfo()
        {
            this.BeginTestCanVisit();
            // The window is opened with IcmDataRead inside the same test-CAN bracket as the
            // diagnostic read.
            InfoRequestViewWin.ShowIt(RequestForInfoCommand.IcmDataRead);
            this.EndTestCanVisit();
        }

        #endregion

        #region OutputsSimSXExpandedControlPage        
        
        void Outputs_SX_ControlPage_Init()
        {
        }

        private OutputMode SelectedOutputMode
        {
            get
            {
                // The match is exact and case sensitive; text that is none of the four names, such
                // as pwm or an empty box, counts as OFF.
                OutputMode outMode = OutputMode.OFF;
                String txt = this.OutputModeText;

                if (txt == "OFF") outMode = OutputMode.OFF;
                else if (txt == "PWM") outMode = OutputMode.PWM;
                else if (txt == "PWMi") outMode = OutputMode.PWMi;
                else if (txt == "Digital") outMode = OutputMode.Digital;

                return outMode;
            }
        }

        private String SetOutputModeToManyButtonText
        {
            get
            {
                // Only PWMi changes the label; the return after the switch covers any other enum
                // value.
                switch (this.SelectedOutputMode)
                {
                    case OutputMode.OFF:
                    case OutputMode.PWM:
                    case OutputMode.Digital:
                        return "Send to all";
                    case OutputMode.PWMi:
                        return "Send to port 5-7";
                }

                return "Send to all";
            }
        }

        private String OutputModeText
        {
            get{ return this.comboBox4Outp.Text; }
        }


        void Outputs_SX_ControlPage_SendConfigClick()
        {
            CanOpenHandler.SENDRESULT sendRes;
            // Every field is parsed before the first write, so empty, non-numeric or negative text
            // makes Convert.ToUInt32 throw and nothing is sent.
            uint port = Convert.ToUInt32(comboBox3Outp.Text);
            UInt32 pwmFrequency = Convert.ToUInt32(textBox11Outp.Text);

            
            // Mode numbers are OFF 0, PWM 1, PWMi 2, Digital 3. Since SelectedOutputMode yields
            // only these four, unknown combo text sends mode 0.
            UInt32 mode = 0;
            OutputMode selMode = this.SelectedOutputMode;
            if (selMode == OutputMode.OFF)
            {
                mode = 0;
            }
            else if (selMode == OutputMode.PWM)
            {
                mode = 1;
            }
            else if (selMode == OutputMode.PWMi)
            {
                mode = 2;
            }
            else if (selMode == OutputMode.Digital)
            {
                mode = 3;
            }

            UInt32 ditherFrequency = Convert.ToUInt32(textBox13Outp.Text);
            UInt32 ditherAmpl = Convert.ToUInt32(textBox14Outp.Text);
            UInt32 nodeId = Convert.ToUInt32(maskedTextBox4.Text);

            UInt32 p = Convert.ToUInt32(textBox20Outp.Text);
            UInt32 i = Convert.ToUInt32(textBox21Outp.Text);
            UInt32 d = Convert.ToUInt32(textBox25Outp.Text);
            UInt32 a = Convert.ToUInt32(textBox26Outp.Text);
            UInt32 b = Convert.ToUInt32(textBox27Outp.Text);

            // Nine writes go to 0x2002 through 0x200A with the port as second argument; the fourth
            // argument is 1 for mode, i, a and b and 2 for the rest. The first failed write shows
            // its message and stops, and earlier writes are not undone.
            sendRes = canOpenHandler.WriteData(0x2002, port, nodeId, 1, mode);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set mode", ToolName);
                return;
            }
            sendRes = canOpenHandler.WriteData(0x2003, port, nodeId, 2, pwmFrequency);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set pwm freq", ToolName);
                return;
            }
            sendRes = canOpenHandler.WriteData(0x2004, port, nodeId, 2, ditherFrequency);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set dither freq", ToolName);
                return;
            }
            sendRes = canOpenHandler.WriteData(0x2005, port, nodeId, 2, ditherAmpl);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set dither amp", ToolName);
                return;
            }
            sendRes = canOpenHandler.WriteData(0x2006, port, nodeId, 2, p);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set p", ToolName);
                return;
            }
            sendRes = canOpenHandler.WriteData(0x2007, port, nodeId, 1, i);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set i", ToolName);
                return;
            }
            sendRes = canOpenHandler.WriteData(0x2008, port, nodeId, 2, d);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set d", ToolName);
                return;
            }
            sendRes = canOpenHandler.WriteData(0x2009, port, nodeId, 1, a);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set a", ToolName);
                return;
            }
            sendRes = canOpenHandler.WriteData(0x200A, port, nodeId, 1, b);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set b", ToolName);
                return;
            }
            
        }

        /// <summary>
        ///  set analog output value
        /// </summary>
        void Outputs_SX_ControlPage_SetAnalogOutputValueClick()
        {
            CanOpenHandler.SENDRESULT sendRes;
            // The value comes from textBox17Outp, which the scrollbar handler keeps in step, and
            // is written to 0x6411 with the port as second argument.
            uint nodeId = Convert.ToUInt32(maskedTextBox4.Text); 
            uint port = Convert.ToUInt32(comboBox3Outp.Text);
            UInt32 val = Convert.ToUInt32(textBox17Outp.Text);

            sendRes = canOpenHandler.WriteData(0x6411, port, nodeId, 2, val);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set value", ToolName);
                return;
            }
        }

        /// <summary>
        ///  Set Operational
        /// </summary>
        void Outputs_SX_ControlPage_SetOperationalClick()
        {
            // These NMT handlers check IsInitialized before parsing, so an uninitialized bus is
            // reported even when the node box holds bad text.
            if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return;
            }
            uint nodeId = Convert.ToUInt32(maskedTextBox4.Text); 
            // The command goes only to the node typed in maskedTextBox4.
            canOpenHandler.SendNMTMessage((uint)CANopenMasterCmd.EnterOperational, nodeId);
        }
        
        void Outputs_SX_ControlPage_SetPreOperationalClick()
        {
            if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return;
            }
            uint nodeId = Convert.ToUInt32(maskedTextBox4.Text); 
            canOpenHandler.SendNMTMessage((uint)CANopenMasterCmd.EnterPreOperational, nodeId);
        }

        /// <summary>
        ///  Turn on digital output ('Port' has value 1-8 or 9-16)
        /// </summary>
        void Outputs_SX_ControlPage_DigitalOnClick()
        {
            CanOpenHandler.SENDRESULT sendRes;
            uint nodeId = Convert.ToUInt32(maskedTextBox4.Text); 
            uint port = Convert.ToUInt32(comboBox3Outp.Text);

            // Ports 1 to 8 map to bits of digitalValue and subindex 1, ports from 9 up to bits of
            // digitalValue2 and subindex 2. Example: port 3 sets 1<<2 = 0x04 in digitalValue, and
            // port 11 sets the same 0x04 in digitalValue2.
            if (port < 9)
            {
                int portBit = (1 << ((int)port - 1));
                digitalValue = digitalValue | portBit;
                // The whole cached value is written, so the other ports take the states kept in
                // digitalValue, not states read back from the device.
                sendRes = canOpenHandler.WriteData(0x6200, 1, nodeId, 1, (UInt32)digitalValue);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set value", ToolName);
                    return;
                }
            }
            else
            {
                int portBit = (1 << ((int)port - 9));
                digitalValue2 = digitalValue2 | portBit;
                sendRes = canOpenHandler.WriteData(0x6200, 2, nodeId, 1, (UInt32)digitalValue2);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set value", ToolName);
                    return;
                }
            }

            
        }

        /// <summary>
        ///  turn off digital output
        /// </summary>
        void Outputs_SX_ControlPage_DigitalOffClick()
        {
            uint nodeId = Convert.ToUInt32(maskedTextBox4.Text); 
            uint port = Convert.ToUInt32(comboBox3Outp.Text);
            CanOpenHandler.SENDRESULT sendRes;

            int portBit;
            // Clears the bit DigitalOn sets: port 3 with digitalValue 0x05 gives 0x05 & ~0x04 =
            // 0x01, which is then written in full.
            if (port < 9)
            {
                portBit = (1 << ((int)port - 1));
                digitalValue = digitalValue & ~portBit;
                sendRes = canOpenHandler.WriteData(0x6200, 1, nodeId, 1, (UInt32)digitalValue);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set value", ToolName);
                    return;
                }
            }
            else
            {
                portBit = (1 << ((int)port - 9));
                digitalValue2 = digitalValue2 & ~portBit;
                sendRes = canOpenHandler.WriteData(0x6200, 2, nodeId, 1, (UInt32)digitalValue2);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set value", ToolName);
                    return;
                }
            }
            
        }

        void Outputs_SX_ControlPage_ValueResetErrorClick()
        {
            CanOpenHandler.SENDRESULT sendRes;
            uint nodeId = Convert.ToUInt32(maskedTextBox4.Text);
            int val;
            // One bit per port: port 5 gives 1<<4 = 0x10.
            int port = Int32.Parse(comboBox3Outp.Text);
            val = (1 << (port - 1));

            // The mask is written first and then 0 is written to the same entry; if the first
            // write fails the second is never sent.
            sendRes = canOpenHandler.WriteData(0x2012, 0, nodeId, 2, (UInt32)val);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not reset errors", ToolName);
                return;
            }
            // Set reset field to 0
            sendRes = canOpenHandler.WriteData(0x2012, 0, nodeId, 2, 0);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not reset errors", ToolName);
                return;
            }
        }

        void Outputs_SX_ControlPage_SendToAllClick()
        {
            CanOpenHandler.SENDRESULT sendRes;
            // As in the single-port send, every field is parsed before the loop, so bad text stops
            // the method before any write.
            UInt32 pwmFrequency = Convert.ToUInt32(textBox11Outp.Text);

            UInt32 mode = 0;
            OutputMode selMode = this.SelectedOutputMode;
            Boolean isOff = selMode == OutputMode.OFF;
            Boolean isPwm = selMode == OutputMode.PWM;
            Boolean isPwmi = selMode == OutputMode.PWMi;
            Boolean isDigital = selMode == OutputMode.Digital;

            if (isOff)
            {
                mode = 0;
            }
            else if (isPwm)
            {
                mode = 1;
            }
            else if (isPwmi)
            {
                mode = 2;
            }
            else if (isDigital)
            {
                mode = 3;
            }

            UInt32 ditherFrequency = Convert.ToUInt32(textBox13Outp.Text);
            UInt32 ditherAmpl = Convert.ToUInt32(textBox14Outp.Text);
            UInt32 nodeId = Convert.ToUInt32(maskedTextBox4.Text);

            UInt32 p = Convert.ToUInt32(textBox20Outp.Text);
            UInt32 i = Convert.ToUInt32(textBox21Outp.Text);
            UInt32 d = Convert.ToUInt32(textBox25Outp.Text);
            UInt32 a = Convert.ToUInt32(textBox26Outp.Text);
            UInt32 b = Convert.ToUInt32(textBox27Outp.Text);

            // PWMi starts at port 5, every other mode at port 1, and both run through port 8
            // inclusive. PWMi thus covers 4 ports and the others 8, nine writes each, so 36 or 72
            // writes when all succeed.
            uint firstPort = (isPwmi ? (uint)5 : (uint)1);

            for (uint port = firstPort; port <= 8; ++port)
	        {
                // Each port gets the same nine writes in the same order as the single-port send. A
                // failure returns at once: earlier ports are fully written, the failing port
                // partly, and later ports not at all.
                sendRes = canOpenHandler.WriteData(0x2002, 
                    port, nodeId, 1, mode);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set mode", ToolName);
                    return;
                }
                sendRes = canOpenHandler.WriteData(0x2003, 
                    port, nodeId, 2, pwmFrequency);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set pwm freq", ToolName);
                    return;
                }
                sendRes = canOpenHandler.WriteData(0x2004, 
                    port, nodeId, 2, ditherFrequency);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set dither freq", ToolName);
                    return;
                }
                sendRes = canOpenHandler.WriteData(0x2005, 
                    port, nodeId, 2, ditherAmpl);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set dither amplitude",ToolName);
                    return;
                }
                sendRes = canOpenHandler.WriteData(0x2006, port, nodeId, 2, p);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set p parameter", ToolName);
                    return;
                }
                sendRes = canOpenHandler.WriteData(0x2007, port, nodeId, 1, i);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set i parameter", ToolName);
                    return;
                }
                sendRes = canOpenHandler.WriteData(0x2008, port, nodeId, 2, d);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set d parameter", ToolName);
                    return;
                }
                sendRes = canOpenHandler.WriteData(0x2009, port, nodeId, 1, a);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set a parameter", ToolName);
                    return;
                }
                sendRes = canOpenHandler.WriteData(0x200A, port, nodeId, 1, b);
                if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
                {
                    MessageBox.Show("Could not set b parameter", ToolName);
                    return;
                }
                
            }
            
        }

        /// <summary>
        ///  Read configuration
        /// </summary>
        void Outputs_SX_ControlPage_ReadConfigClick()
        {
            UInt32 port = Convert.ToUInt32(comboBox3Outp.Text);                     // Port to read
            UInt32 nodeId = Convert.ToUInt32(maskedTextBox4.Text);                   // Set node Id

            // The same size variable is passed by ref through every read in this sequence.
            UInt32 size = 0;
            CanOpenHandler.SENDRESULT sendRes;

            string strVal;
            // The first read uses the string form; only 0x0 to 0x3 change the combo, so any other
            // answer leaves comboBox4Outp with its old text.
            sendRes = canOpenHandler.RequestData(0x2002, port, nodeId, ref size, out strVal);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get mode", ToolName);
                return;
            }
            else
            {
                if (strVal == "0x0")
                    comboBox4Outp.Text = "OFF";
                if (strVal == "0x1")
                    comboBox4Outp.Text = "PWM";
                if (strVal == "0x2")
                    comboBox4Outp.Text = "PWMi";
                if (strVal == "0x3")
                    comboBox4Outp.Text = "Digital";
            }

            UInt32 tmpValue;
            // The remaining reads use the numeric out value and show it in decimal in the box that
            // the send handlers parse back. Reads stop at the first failure, so boxes filled
            // before it keep their new values and the rest keep their old ones.
            sendRes = canOpenHandler.RequestData(0x2003, port, nodeId, ref size, out strVal, out tmpValue);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get pwm freq", ToolName);
                return;   
            }
            else
            {
                textBox11Outp.Text = tmpValue.ToString();
            }
            

            sendRes = canOpenHandler.RequestData(0x2004, port, nodeId, ref size, out strVal, out tmpValue);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get dither freq", ToolName);
                return;
            }
            else
            {
                textBox13Outp.Text = tmpValue.ToString();
            }


            sendRes = canOpenHandler.RequestData(0x2005, port, nodeId, ref size, out strVal, out tmpValue);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get dither amplitude", ToolName);
                return;
            }
            else
            {
                textBox14Outp.Text = tmpValue.ToString();
            }

             
            sendRes = canOpenHandler.RequestData(0x2006, port, nodeId, ref size, out strVal, out tmpValue);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get p parameter", ToolName);
                return;
            }
            else
            {
                textBox20Outp.Text = tmpValue.ToString();
            }

            
            sendRes = canOpenHandler.RequestData(0x2007, port, nodeId, ref size, out strVal, out tmpValue);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get i parameter", ToolName);
                return;
            }
            else
            {
                textBox21Outp.Text = tmpValue.ToString();
            }

             
            sendRes = canOpenHandler.RequestData(0x2008, port, nodeId, ref size, out strVal, out tmpValue);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get d parameter", ToolName);
                return;
            }
            else
            {
                textBox25Outp.Text = tmpValue.ToString();
            }

            
            sendRes = canOpenHandler.RequestData(0x2009, port, nodeId, ref size, out strVal, out tmpValue);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get a parameter", ToolName);
                return;
            }
            else
            {
                textBox26Outp.Text = tmpValue.ToString();
            }

            
            sendRes = canOpenHandler.RequestData(0x200A, port, nodeId, ref size, out strVal, out tmpValue);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not get b parameter", ToolName);
                return;
            }
            else
            {
                textBox27Outp.Text = tmpValue.ToString();
            }


        }

        void Outputs_SX_ControlPage_ValueScrollbarValueChanged()
        {
            // Copying the scroll position into textBox17Outp only changes the text; nothing is
            // sent until the set-value handler reads it.
            int x = hScrollBar1Outp.Value;
            textBox17Outp.Text = x.ToString();
        }

        /// <summary>
        ///  Set analog output to zero value
        /// </summary>
        void Outputs_SX_ControlPage_SetZeroOutputClick()
        {
            CanOpenHandler.SENDRESULT sendRes;
            uint nodeId = Convert.ToUInt32(maskedTextBox4.Text); 
            uint port = Convert.ToUInt32(comboBox3Outp.Text);

            // Same entry and arguments as the set-value handler, but with a fixed 0 instead of
            // textBox17Outp.
            sendRes = canOpenHandler.WriteData(0x6411, port, nodeId, 2, 0);
            if (sendRes != CanOpenHandler.SENDRESULT.RESULT_OK)
            {
                MessageBox.Show("Could not set value", ToolName);
                return;
            }
        }

        void Outputs_SX_ControlPage_RestartClick()
        {
            this.forceRestart();
        }

        public void forceRestart()
        {
            // Reset node and then Enter operational go to node 0x20, with one-second waits between
            // them. The UI thread is blocked for about two seconds.
            canOpenHandler.SendNMTMessage((uint)CANopenMasterCmd.ResetNode, 0x20);
            System.Threading.Thread.Sleep(1000);
            // Both commands go to the fixed node 0x20, whatever maskedTextBox4 holds.
            canOpenHandler.SendNMTMessage((uint)CANopenMasterCmd.EnterOperational, 0x20);
            System.Threading.Thread.Sleep(1000);
        }
        void Outputs_SX_ControlPage_UpdateSendToAllOutputConfigButtonText()
        {
            // button42Outp takes its label from SetOutputModeToManyButtonText, so the label
            // changes only when this method runs again after the mode text changes.
            String text = this.SetOutputModeToManyButtonText;

            var button = this.button42Outp;

            button.Text = text;
        }
        #endregion
	}
}
