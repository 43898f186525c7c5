/*
 * Runs the EMC test page and the firmware and script file pickers of this window. The limit
 * autoset waits for two CAN frames, writes their eight 16-bit readings into a grid, then derives
 * lower and upper limits of 98% and 102%. A configure click toggles backgroundWorker3, and a type
 * selector locks after its first choice of index 1 or 2. The pickers check the chosen file name
 * and, for binaries, read a dotted version out of the file. Designer handlers forward to these
 * page methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.IO;
using System.Text.RegularExpressions;

namespace CANopentool
{
    public partial class AppWinIx2 : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter
    {
        #region EMC Test

        /// <summary>
        /// Turns on cancellation, which CancelAsync in the configure click requires, and removes
        /// the EMC page from tabControl1.
        /// </summary>
        private void IX_EmcTestPage_Init()
        {
            backgroundWorker3.WorkerSupportsCancellation = true;
            tabControl1.TabPages.Remove(tabPageEMC);
        }

        private void IX_EmcTestPage_OnCloseCleanup()
        {
        }

        private void IX_EmcTestPage_EmcTestStartTestClick()
        {

        }

        private void IX_EmcTestPage_EmcTestResetStatusClick()
        {

        }

        private void IX_EmcTestPage_DoBackgroundWorker2Work(object sender, DoWorkEventArgs e)
        {

        }

        /// <summary>
        /// A click while the worker runs requests cancellation and returns without restarting it; a
        /// click while idle starts it.
        /// </summary>
        private void IX_EmcTestPage_EmcTestConfigureClick()
        {
            if (backgroundWorker3.IsBusy == true)
            {
                backgroundWorker3.CancelAsync();
                return;
            }

            this.backgroundWorker3.RunWorkerAsync();
        }

        private void SwitchToOBRENIX_EmcTest()
        {
           
        }

        private void SwitchTo_70_EmcTest()
        {
            
        }

        /// <summary>
        /// Waits up to 100 rounds of 100 ms for frames 0x300 and 0x301, filling column 2 of rows
        /// 0-3 and 4-7 respectively. When both arrive, it writes 98% and 102% of each reading into
        /// columns 3 and 4; otherwise it sets the failure text on button31 and returns.
        /// </summary>
        private void IX_EmcTestPage_EmcTestAutosetAnalogLimitClick()
        {
            Boolean recv1 = false;
            Boolean recv2 = false;
            button31.Text = "Getting data";
            int timeout = 0;
            // The loop ends when both frames have arrived or the wait runs out, and the casts
            // below need column 2 of every row to hold an int.
            while (!(recv1 && recv2) && timeout < 100)
            {
                Thread.Sleep(100);
                timeout++;
                StdCanMessage message = null, message2 = null;
                try
                {
                    canOpenHandler.GetMessageIX(out message, out message2);
                }
                catch (Exception)
                {
                    message = null;
                    message2 = null;
                }

                if (message != null)
                {
                    // Incremented for any non-null first message, not only the 0x300 frame.
                    cancounter++;

                    if (message.id == 0x300)
                    {
                        // High byte first: data[0] = 0x02 and data[1] = 0x58 give 2*256 + 88 =
                        // 600, stored as a boxed int.
                        dataGridView2.Rows[0].Cells[2].Value = message.data[1] + message.data[0] * 256;
                        dataGridView2.Rows[1].Cells[2].Value = message.data[3] + message.data[2] * 256;
                        dataGridView2.Rows[2].Cells[2].Value = message.data[5] + message.data[4] * 256;
                        dataGridView2.Rows[3].Cells[2].Value = message.data[7] + message.data[6] * 256;
                        recv1 = true;
                    }
                }

                if (message2 != null)
                {
                    if (message2.id == 0x301)
                    {
                        dataGridView2.Rows[4].Cells[2].Value = message2.data[1] + message2.data[0] * 256;

                        dataGridView2.Rows[5].Cells[2].Value = message2.data[3] + message2.data[2] * 256;
                        dataGridView2.Rows[6].Cells[2].Value = message2.data[5] + message2.data[4] * 256;
                        dataGridView2.Rows[7].Cells[2].Value = message2.data[7] + message2.data[6] * 256;
                        recv2 = true;
                    }
                }
            }
            // A timeout leaves columns 3 and 4 unchanged, even when one of the two frames has
            // already updated column 2.
            if (!(recv1 && recv2))
            {
                button31.Text = "Failed to get data";
                return;
            }

            // The int cast truncates: a reading of 333 becomes 326 (from 326.34) here and 339
            // (from 339.66) in column 4.
            dataGridView2.Rows[0].Cells[3].Value = (int)((int)dataGridView2.Rows[0].Cells[2].Value * 0.98f);
            dataGridView2.Rows[1].Cells[3].Value = (int)((int)dataGridView2.Rows[1].Cells[2].Value * 0.98f);
            dataGridView2.Rows[2].Cells[3].Value = (int)((int)dataGridView2.Rows[2].Cells[2].Value * 0.98f);
            dataGridView2.Rows[3].Cells[3].Value = (int)((int)dataGridView2.Rows[3].Cells[2].Value * 0.98f);
            dataGridView2.Rows[4].Cells[3].Value = (int)((int)dataGridView2.Rows[4].Cells[2].Value * 0.98f);
            dataGridView2.Rows[5].Cells[3].Value = (int)((int)dataGridView2.Rows[5].Cells[2].Value * 0.98f);
            dataGridView2.Rows[6].Cells[3].Value = (int)((int)dataGridView2.Rows[6].Cells[2].Value * 0.98f);
            dataGridView2.Rows[7].Cells[3].Value = (int)((int)dataGridView2.Rows[7].Cells[2].Value * 0.98f);

            dataGridView2.Rows[0].Cells[4].Value = (int)((int)dataGridView2.Rows[0].Cells[2].Value * 1.02f);
            dataGridView2.Rows[1].Cells[4].Value = (int)((int)dataGridView2.Rows[1].Cells[2].Value * 1.02f);
            dataGridView2.Rows[2].Cells[4].Value = (int)((int)dataGridView2.Rows[2].Cells[2].Value * 1.02f);
            dataGridView2.Rows[3].Cells[4].Value = (int)((int)dataGridView2.Rows[3].Cells[2].Value * 1.02f);
            dataGridView2.Rows[4].Cells[4].Value = (int)((int)dataGridView2.Rows[4].Cells[2].Value * 1.02f);
            dataGridView2.Rows[5].Cells[4].Value = (int)((int)dataGridView2.Rows[5].Cells[2].Value * 1.02f);
            dataGridView2.Rows[6].Cells[4].Value = (int)((int)dataGridView2.Rows[6].Cells[2].Value * 1.02f);
            dataGridView2.Rows[7].Cells[4].Value = (int)((int)dataGridView2.Rows[7].Cells[2].Value * 1.02f);

            button31.Text = "Autoset analog limit";
        }

        private void IX_EmcTestPage_EmcTestStartWifiTestClick()
        {

        }

        private void IX_EmcTestPage_DoBackgroundWorker3Work(object sender, DoWorkEventArgs e)
        {

        }

        private void IX_EmcTestPage_EmcIxTypeComboBoxSelectedIndexChanged()
        {
            // Index 1 or 2 selects the matching switch method and disables comboBoxEmcIxType,
            // fixing the type for the rest of the session; index 0 or -1 changes nothing.
            if (comboBoxEmcIxType.SelectedIndex == 1)
            {
                SwitchToOBRENIX_EmcTest();
                comboBoxEmcIxType.Enabled = false;
            }
            else if (comboBoxEmcIxType.SelectedIndex == 2)
            {
                SwitchTo_70_EmcTest();
                comboBoxEmcIxType.Enabled = false;
            }
        }
        #endregion

        #region EMC tab

        private void button27_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestResetStatusClick();
        }

        private void button28_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestStartTestClick();
        }

        private void button29_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestConfigureClick();
        }

        private void button31_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestAutosetAnalogLimitClick();
        }

        private void button32_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestStartWifiTestClick();
        }

        private void comboBoxEmcIxType_SelectedIndexChanged(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcIxTypeComboBoxSelectedIndexChanged();
        }

        private void backgroundWorker3_DoWork(object sender, DoWorkEventArgs e)
        {
            IX_EmcTestPage_DoBackgroundWorker3Work(sender, e);
        }

        private void backgroundWorker2_DoWork(object sender, DoWorkEventArgs e)
        {
            IX_EmcTestPage_DoBackgroundWorker2Work(sender, e);
        }

        #endregion

        private void IX_FOTAPage_ChooseBinaryClick(System.Windows.Forms.FileDialog fileDialog, System.Windows.Forms.TextBox filePath, System.Windows.Forms.TextBox fileVersion, string fileNameRegex, string fileVersionRegex)
        {
            fileDialog.Filter = "bin files (*.binary,*.bin)|*.binary;*.bin";
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                Regex binaryExpr = new Regex(fileNameRegex);
                if (binaryExpr.IsMatch(Path.GetFileName(fileDialog.FileName)))
                {
                    Match verMatch = Regex.Match(Path.GetFileName(fileDialog.FileName), fileVersionRegex);
                    byte[] fileBytes = File.ReadAllBytes(fileDialog.FileName);
                    String version = fileBytes[IX_BIN_VERSION_OFFSET + 3].ToString() + "." + fileBytes[IX_BIN_VERSION_OFFSET + 2].ToString() + "." + fileBytes[IX_BIN_VERSION_OFFSET + 1].ToString() + "." + fileBytes[IX_BIN_VERSION_OFFSET + 0].ToString();
                    filePath.Text = fileDialog.FileName;
                    fileVersion.Text = version;
                }
                else
                {
                    MessageBox.Show("IX firmware file name has wrong format!");
                    Console.WriteLine("IX firmware file name has wrong format!");
                }
            }
        }

       
        /// <summary>
        /// The chosen name has to equal fileName exactly, case included. The version box copies
        /// textBox23 only when textBox18's path shares the script's directory, and is emptied
        /// otherwise, including when textBox18 is empty.
        /// </summary>
        private void IX_FOTAPage_ChooseLuaClick(System.Windows.Forms.FileDialog fileDialog, string fileName, System.Windows.Forms.TextBox filePath, System.Windows.Forms.TextBox fileVersion)
        {
            fileDialog.Filter = "LUA files (*.lua)|*.lua";
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                if (Path.GetFileName(fileDialog.FileName) == fileName)
                {
                    filePath.Text = fileDialog.FileName;
                    if (!string.IsNullOrEmpty(this.textBox18.Text) && Path.GetDirectoryName(fileDialog.FileName) == Path.GetDirectoryName(this.textBox18.Text))
                    {
                        fileVersion.Text = this.textBox23.Text;
                    }
                    else
                    {
                        fileVersion.Text = string.Empty;
                    }
                }
                else
                {
                    MessageBox.Show("Wrong LUA file selected!");
                    Console.WriteLine("Wrong LUA file selected!");
                }
            }
        }

        /// <summary>
        /// The version pattern is passed along, yet the shown version is read from the file bytes,
        /// not the name.
        /// </summary>
        private void buttonFotaChooseApp_Click(object sender, EventArgs e)
        {
            string appExpr = "^*.binary$";
            string appVerExpr = "^*.binary$";

            IX_FOTAPage_ChooseBinaryClick(this.ixApp_fileDialog, this.textBox14, this.textBox20, appExpr, appVerExpr);
        }

        private void button33_Click(object sender, EventArgs e)
        {
            string bootExpr = "^*.bin$";
            string bootVerExpr = "^*.bin$";

            IX_FOTAPage_ChooseBinaryClick(this.ixBoot_fileDialog, this.textBox15, this.textBox21, bootExpr, bootVerExpr);
        }

        /// <summary>
        /// Stores only the chosen path in textBox19 when the name matches the fixed pattern; a
        /// mismatch shows a message box and leaves the box as it was.
        /// </summary>
        private void button38_Click(object sender, EventArgs e)
        {
            wifi_fileDialog.Filter = "bin files (*.bin)|*.bin";
            if (wifi_fileDialog.ShowDialog() == DialogResult.OK)
            {
                Regex binaryExpr = new Regex("^*.ino.nodemcu.bin$");
                if (binaryExpr.IsMatch(Path.GetFileName(wifi_fileDialog.FileName)))
                {
                    textBox19.Text = wifi_fileDialog.FileName;
                }
                else
                {
                    MessageBox.Show("NodeMCU firmware file name has wrong format!");
                    Console.WriteLine("NodeMCU firmware file name has wrong format!");
                }
            }
        }
    }
}
