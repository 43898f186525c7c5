/*
 * Drives the inputs test page and part of the outputs control page of a WinForms CANopen tool: it
 * turns combo-box and text-box choices into canOpenHandler writes and reads for one node, and it
 * routes designer events to page methods. The node id always comes from maskedTextBox4 and the
 * port from comboBox6Inp, both parsed with uint.Parse. Input mode text in comboBox5Inp is mapped
 * to InputMode by SelectedInputMode, and from there to a numeric code. Each send path writes the
 * mode with first argument 8192 and then the resistor setting with 8193. The read path reads the
 * same two values back into the combo boxes.
 */
using Ixxat.Vci4;
using Ixxat.Vci4.Bal;
using Ixxat.Vci4.Bal.Can;
using System;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace CANopentool
{
  public partial class AppWinIx3 : Form, IMessageFilter
  {
    /// <summary>
    /// Writes the value from textBox17Outp with first argument 25617 and second arguments 1 through
    /// 8. The loop stops at the first failed write, so the earlier writes stay applied. For
    /// example, if the write for 3 fails, only 1 and 2 carry the new value.
    /// </summary>
    private void Outputs_SX_ControlPage_ValueSetToAllClick()
    {
      // uint.Parse throws on empty or non-numeric text, so a blank node id box ends the handler
      // with an exception before anything is sent.
      uint node_id = uint.Parse(this.maskedTextBox4.Text);
      uint val = uint.Parse(this.textBox17Outp.Text);
      uint i;
      for (i = 1u; i <= 8u; i += 1u)
      {
        CanOpenHandler.SENDRESULT rc = this.canOpenHandler.WriteData(25617u, i, node_id, 2u, val);
        if (rc != CanOpenHandler.SENDRESULT.RESULT_OK)
        {
          MessageBox.Show("Could not set value", ToolName);
          return;
        }
      }
    }

    private void Inputs_SX_TestPage_Init()
    {
    }

    /// <summary>
    /// Sends mode and resistor settings for the single port chosen in comboBox6Inp, after warning
    /// when the mode does not suit that port. The user can still confirm and send to any port.
    /// </summary>
    private void Inputs_SX_TestPage_SendConfigClick()
    {
      uint port = uint.Parse(this.comboBox6Inp.Text);
      uint node_id = uint.Parse(this.maskedTextBox4.Text);

      // The codes 0 to 7 set here are the same ones ReadConfig matches as "0x0" to "0x7" and
      // SendToAll writes, so the three must change together.
      uint modeCode = 0u;
      uint resist = 0u;

      bool portWithRegularMode = (port >= 1 && port <= 8);
      bool portWithMod5Mode = (port >= 9 && port <= 12);
      bool portWith32vMode = (port >= 13 && port <= 14);

      // Unrecognised combo text maps to Off in SelectedInputMode, so it is sent as code 0.
      InputMode inputMode = this.SelectedInputMode;

      switch (inputMode)
      {
        case InputMode.Off:
          modeCode = 0;
          break;
        case InputMode.Voltage_0_5V:
          modeCode = 1;
          break;
        case InputMode.Voltage_0_10V:
          modeCode = 2;
          break;
        case InputMode.Voltage_0_32V:
          modeCode = 3;
          break;
        case InputMode.Current_4_20mA:
          modeCode = 4;
          break;
        case InputMode.Digital:
          modeCode = 5;
          break;
        case InputMode.Encoder:
          modeCode = 6;
          break;
        case InputMode.Frequency:
          modeCode = 7;
          break;
      }

      string inputModeText = this.InputModeText;

      // Off never warns. The four analog modes prompt when the port is outside 1-8, and Encoder
      // and Frequency prompt when it is outside 13-14. Digital falls into the default branch with
      // allowedOnAnyPort false, so it never prompts.
      switch (inputMode)
      {
        case InputMode.Off:
          // Off can be set to any port
          break;
        default:
          {
            bool allowedOnAnyPort = (inputMode == InputMode.Voltage_0_5V) || (inputMode == InputMode.Voltage_0_10V) || (inputMode == InputMode.Voltage_0_32V) || (inputMode == InputMode.Current_4_20mA);
            if (allowedOnAnyPort && !portWithRegularMode)
            {
              string warningString = string.Format("\"{0}\" an only be set to port 1-8!\r\nContinue?", inputModeText);
              var res = MessageBox.Show(this, warningString, ToolName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
              // Any answer other than Yes returns before a write, so nothing is sent to the node.
              if (res != DialogResult.Yes)
                return;
            }
          }
          break;
        case InputMode.Encoder:
        case InputMode.Frequency:
          {
            if (!portWith32vMode)
            {
              string warningString = string.Format("\"{0}\" an only be set to port 13-14!\r\nContinue?", inputModeText);
              var res = MessageBox.Show(this, warningString, ToolName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
              if (res != DialogResult.Yes)
                return;
            }
          }
          break;
      }

      // Text that matches none of the three resistor strings leaves resist at 0, the same code as
      // "OFF".
      if (this.comboBox7Inp.Text == "OFF")
        resist = 0;
      if (this.comboBox7Inp.Text == "Pull Up")
        resist = 1;
      if (this.comboBox7Inp.Text == "Pull Down")
        resist = 2;

      // The mode write goes first, and the resistor write with 8193 runs only if it succeeds. A
      // failed mode write therefore leaves the resistor setting on the node unchanged.
      CanOpenHandler.SENDRESULT rc = this.canOpenHandler.WriteData(8192u, port, node_id, 1u, modeCode);
      if (rc != CanOpenHandler.SENDRESULT.RESULT_OK)
      {
        MessageBox.Show("Could not set mode", ToolName);
      }
      else
      {
        rc = this.canOpenHandler.WriteData(8193u, port, node_id, 1u, resist);
        if (rc != CanOpenHandler.SENDRESULT.RESULT_OK)
        {
          MessageBox.Show("Could not set mode", ToolName);
        }
      }
    }

    /// <summary>
    /// Reads mode and resistor for the selected port and shows them by matching the returned hex
    /// text exactly, such as "0x3" to "Voltage 0-32V". A reply that matches none of the strings
    /// leaves the combo box showing its previous text.
    /// </summary>
    private void Inputs_SX_TestPage_ReadConfig()
    {
      uint port = uint.Parse(this.comboBox6Inp.Text);
      uint node_id = uint.Parse(this.maskedTextBox4.Text);

      uint length = 0u;

      // mode

      string hexStr;
      {
        // If the mode read fails, the method returns before the resistor read, so comboBox7Inp
        // keeps its old value.
        CanOpenHandler.SENDRESULT rc = this.canOpenHandler.RequestData(8192u, port, node_id, ref length, out hexStr);
        if (rc != CanOpenHandler.SENDRESULT.RESULT_OK)
        {
          MessageBox.Show("Could not get mode", ToolName);
          return;
        }
      }

      // These display strings must match the ones in SelectedInputMode, or a value read back would
      // not map to the same mode when it is sent again.
      if (hexStr == "0x0")
        this.comboBox5Inp.Text = "OFF";
      if (hexStr == "0x1")
        this.comboBox5Inp.Text = "Voltage 0-5V";
      if (hexStr == "0x2")
        this.comboBox5Inp.Text = "Voltage 0-10V";
      if (hexStr == "0x3")
        this.comboBox5Inp.Text = "Voltage 0-32V";
      if (hexStr == "0x4")
        this.comboBox5Inp.Text = "Current 4-20mA";
      if (hexStr == "0x5")
        this.comboBox5Inp.Text = "Digital";
      if (hexStr == "0x6")
        this.comboBox5Inp.Text = "Encoder";
      if (hexStr == "0x7")
        this.comboBox5Inp.Text = "Frequency";

      // resist

      {
        CanOpenHandler.SENDRESULT rc = this.canOpenHandler.RequestData(8193u, port, node_id, ref length, out hexStr);
        if (rc != CanOpenHandler.SENDRESULT.RESULT_OK)
        {
          MessageBox.Show("Could not get mode", ToolName);
          return;
        }
      }


      if (hexStr == "0x0")
        this.comboBox7Inp.Text = "OFF";
      if (hexStr == "0x1")
        this.comboBox7Inp.Text = "Pull Up";
      if (hexStr == "0x2")
        this.comboBox7Inp.Text = "Pull Down";

    }
    /// <summary>
    /// The raw combo text is used both for the mode lookup and for the text in the warning
    /// messages.
    /// </summary>
    private string InputModeText => this.comboBox5Inp.Text;

    /// <summary>
    /// Maps the exact combo text to an InputMode. Any other text, including an empty string, gives
    /// Off.
    /// </summary>
    private InputMode SelectedInputMode
    {
      get
      {
        string inputModeText = this.InputModeText;
        switch (inputModeText)
        {
          case "OFF":
            return InputMode.Off;
          case "Voltage 0-5V":
            return InputMode.Voltage_0_5V;
          case "Voltage 0-10V":
            return InputMode.Voltage_0_10V;
          case "Voltage 0-32V":
            return InputMode.Voltage_0_32V;
          case "Current 4-20mA":
            return InputMode.Current_4_20mA;
          case "Digital":
            return InputMode.Digital;
          case "Encoder":
            return InputMode.Encoder;
          case "Frequency":
            return InputMode.Frequency;

        }
        return InputMode.Off;
      }
    }

    /// <summary>
    /// Chooses the label for the send-to-many button from the selected mode. The label matches the
    /// port range SendToAll will use: analog modes give 1-8, Encoder and Frequency give 13-14, and
    /// Off and Digital fall to the default label.
    /// </summary>
    private string SetInputModeToManyButtonText
    {
      get
      {
        InputMode mode = this.SelectedInputMode;

        switch (mode)
        {
          default:
            return "Send to all";
          case InputMode.Voltage_0_5V:
          case InputMode.Voltage_0_10V:
          case InputMode.Voltage_0_32V:
          case InputMode.Current_4_20mA:
            return "Send to port 1-8";

          case InputMode.Encoder:
          case InputMode.Frequency:
            return "Send to port 13-14";
        }
      }
    }

    /// <summary>
    /// Runs on each comboBox5Inp selection change, so the button label follows the mode choice.
    /// </summary>
    private void Inputs_SX_TestPage_UpdateSendToAllInputConfigButtonText()
    {
      string buttonText = this.SetInputModeToManyButtonText;
      this.button3Inp.Text = buttonText;
    }

    /// <summary>
    /// Writes one mode and resistor pair to a range of ports that depends on the mode, with no
    /// confirmation prompt. The range defaults to 1-14. Analog modes narrow it to 1-8, and Encoder
    /// and Frequency to 13-14.
    /// </summary>
    private void Inputs_SX_TestPage_SendToAll()
    {
      uint startPort = 1;
      uint endPort = 14;

      uint node_id = uint.Parse(this.maskedTextBox4.Text);
      uint modeToSend = 0u;
      uint resistToSend = 0u;
      // With Encoder selected, the range is 13 to 14, so the loop makes four writes: the mode to
      // 13, the resistor to 13, the mode to 14 and the resistor to 14.
      switch (this.SelectedInputMode)
      {
        default:
          modeToSend = 0u;
          break;
        case InputMode.Voltage_0_5V:
          modeToSend = 1;
          endPort = 8;
          break;
        case InputMode.Voltage_0_10V:
          modeToSend = 2;
          endPort = 8;
          break;
        case InputMode.Voltage_0_32V:
          modeToSend = 3;
          endPort = 8;
          break;
        case InputMode.Current_4_20mA:
          modeToSend = 4;
          endPort = 8;
          break;
        case InputMode.Digital:
          modeToSend = 5;
          startPort = 1;
          endPort = 14;
          break;
        case InputMode.Encoder:
          modeToSend = 6;
          startPort = 13;
          endPort = 14;
          break;
        case InputMode.Frequency:
          modeToSend = 7;
          startPort = 13;
          endPort = 14;
          break;
      }

      string resistString = this.comboBox7Inp.Text;

      switch (resistString)
      {
        case "OFF":
          resistToSend = 0u; // No pull-resistor
          break;
        case "Pull Up":
          resistToSend = 1u; // Pull-up resistor
          break;
        case "Pull Down":
          resistToSend = 2u; // Pull-down resistor
          break;
      }

      // Each port gets its mode write and then its resistor write. The first failure ends the
      // loop, so ports already handled keep their new settings and later ports keep their old
      // ones.
      for (uint port = startPort; port <= endPort; port += 1u)
      {
        CanOpenHandler.SENDRESULT mode_rc = this.canOpenHandler.WriteData(8192u, port, node_id, 1u, modeToSend);
        if (mode_rc != CanOpenHandler.SENDRESULT.RESULT_OK)
        {
          MessageBox.Show("Could not set mode", ToolName);
          return;
        }

        CanOpenHandler.SENDRESULT resist_rc = this.canOpenHandler.WriteData(8193u, port, node_id, 1u, resistToSend);
        if (resist_rc != CanOpenHandler.SENDRESULT.RESULT_OK)
        {
          MessageBox.Show("Could not set mode", ToolName);
          return;
        }
      }


    }

    /// <summary>
    /// Reads the analog value for the selected port with first argument 25601. It uses the
    /// RequestData overload that also returns a numeric result, and shows that number in decimal.
    /// </summary>
    private void Inputs_SX_TestPage_GetAnalogClick()
    {
      uint port = uint.Parse(this.comboBox6Inp.Text);
      uint node_id = uint.Parse(this.maskedTextBox4.Text);

      uint length = 0u;
      string hexStr;
      uint res;

      CanOpenHandler.SENDRESULT rc = this.canOpenHandler.RequestData(25601u, port, node_id, ref length, out hexStr, out res);
      if (rc != CanOpenHandler.SENDRESULT.RESULT_OK)
      {
        MessageBox.Show("Could not get mode", ToolName);
        return;
      }
      else
        this.textBox24Inp.Text = res.ToString();
    }

    /// <summary>
    /// Reads the digital value with first argument 24576. Ports below 9, which includes 0, use
    /// second argument 1, and all other ports use 2. For example, port 11 reads with 2. The
    /// returned hex text is shown as it arrives and is not split per port.
    /// </summary>
    private void Inputs_SX_TestPage_GetDigitalClick()
    {
      uint port = uint.Parse(this.comboBox6Inp.Text);
      uint node_id = uint.Parse(this.maskedTextBox4.Text);

      uint length = 0u;
      string hexStr;

      CanOpenHandler.SENDRESULT rc;

      if (port < 9)
      {
        rc = this.canOpenHandler.RequestData(24576u, 1u, node_id, ref length, out hexStr);
        if (rc != CanOpenHandler.SENDRESULT.RESULT_OK)
        {
          MessageBox.Show("Could not get mode", ToolName);
          return;
        }
      }
      else
      {
        rc = this.canOpenHandler.RequestData(24576u, 2u, node_id, ref length, out hexStr);
        if (rc != CanOpenHandler.SENDRESULT.RESULT_OK)
        {
          MessageBox.Show("Could not get mode", ToolName);
          return;
        }
      }
      this.textBox34Inp.Text = hexStr.ToString();
    }

    /// <summary>
    /// Each designer event handler from here to AppWinIx3_Load makes one call to a page method and
    /// does no work of its own. To change behaviour, edit the called method rather than the
    /// handler.
    /// </summary>
    private void button3_Click(object sender, EventArgs e)
    {
      this.IX_CalibrationPage_Calibration_0_10V_Click();
    }

    private void button4_Click_1(object sender, EventArgs e)
    {
      this.IX_CalibrationPage_CurrentCalibrationInputs_1_4_Click();
    }

    private void button5_Click_1(object sender, EventArgs e)
    {
      this.IX_CalibrationPage_CurrentCalibrationInputs_5_8_Click();
    }

    private void button6_Click_1(object sender, EventArgs e)
    {
      this.IX_CalibrationPage_CurrentCalibrationInputs_1_8_Click();
    }

    private void button7_Click_1(object sender, EventArgs e)
    {
      this.IX_CalibrationPage_Calibration_0_32V_Click();
    }

    private void button8_Click_1(object sender, EventArgs e)
    {
      this.IX_CalibrationPage_CalibrationSetAnalogModeClick();
    }

    private void button9_Click_1(object sender, EventArgs e)
    {
      this.IX_CalibrationPage_CalibrationSetDigitalModeClick();
    }

    private void richTextBox1_TextChanged(object sender, EventArgs e)
    {
      this.IX_CalibrationPage_CalibrationTextBoxTextChanged();
    }

    private void button18_Click(object sender, EventArgs e)
    {
      this.IX_SwUpgradeCANopenPage_UpdateBootSwClick();
    }

    private void button21_Click(object sender, EventArgs e)
    {
      this.IX_SwUpgradeCANopenPage_UpdateApplicationSwClick();
    }

    private void button23_Click(object sender, EventArgs e)
    {
      this.IX_SwUpgradeCANopenPage_ChooseApplicationBinaryClick();
    }

    private void button24_Click(object sender, EventArgs e)
    {
      this.IX_SwUpgradeCANopenPage_ChooseBootBinaryClick();
    }

    private void buttonDiagnostics_Click(object sender, EventArgs e)
    {
      this.IX_InfoPage_ButtonDiagnosticsClick();
    }

    private void buttonIcmInfo_Click(object sender, EventArgs e)
    {
      this.IX_InfoPage_ButtonIcmInfoClick();
    }

    private void pictureBox1_Click(object sender, EventArgs e)
    {
      this.IX_InfoPage_InfoPictureBoxClick();
    }
    /// <summary>
    /// Wiring for the inputs test page buttons: read config, send to many, send single, get analog
    /// and get digital.
    /// </summary>
    private void button2Inp_Click(object sender, EventArgs e)
    {
      this.Inputs_SX_TestPage_ReadConfig();
    }
    private void button3Inp_Click(object sender, EventArgs e)
    {
      this.Inputs_SX_TestPage_SendToAll();
    }
    private void button4Inp_Click(object sender, EventArgs e)
    {
      this.Inputs_SX_TestPage_SendConfigClick();
    }

    private void button5Inp_Click(object sender, EventArgs e)
    {
      this.Inputs_SX_TestPage_GetAnalogClick();
    }

    private void button6Inp_Click(object sender, EventArgs e)
    {
      this.Inputs_SX_TestPage_GetDigitalClick();
    }

    /// <summary>
    /// Keeps the send-to-many button label in step with the selected input mode.
    /// </summary>
    private void comboBox5Inp_SelectedIndexChanged(object sender, EventArgs e)
    {
      this.Inputs_SX_TestPage_UpdateSendToAllInputConfigButtonText();
    }

    /// <summary>
    /// Wiring for the outputs control page. button64Outp runs the value-to-all loop defined at the
    /// top of this class part.
    /// </summary>
    private void button26Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_SendConfigClick();
    }

    private void button28Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_SetAnalogOutputValueClick();
    }

    private void button29Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_SetOperationalClick();
    }

    private void button30Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_SetPreOperationalClick();
    }

    private void button31Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_DigitalOnClick();
    }

    private void button32Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_DigitalOffClick();
    }

    private void button42Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_SendToAllClick();
    }

    private void button43Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_ReadConfigClick();
    }

    private void button44Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_SetZeroOutputClick();
    }

    private void button54Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_RestartClick();
    }

    private void button64Outp_Click(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_ValueSetToAllClick();
    }

    private void comboBox4Outp_SelectedIndexChanged(object sender, EventArgs e)
    {
      this.Outputs_SX_ControlPage_UpdateSendToAllOutputConfigButtonText();
    }

    private void hScrollBar1Outp_ValueChanged(object sender, EventArgs e)
    {
      Outputs_SX_ControlPage_ValueScrollbarValueChanged();
    }

    /// <summary>
    /// The CAN settings, node id box and tab change events are forwarded to handler methods that
    /// take the event args where needed.
    /// </summary>
    private void button69_Click_1(object sender, EventArgs e)
    {
      this.RestartCanClick();
    }

    private void checkBox1_CheckedChanged(object sender, EventArgs e)
    {
      this.TestCanModeCheckedChanged();
    }

    private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
    {
      this.CanDriverSelectedIndexChanged();
    }

    private void comboBox21_SelectedIndexChanged(object sender, EventArgs e)
    {
      BaudrateSelectedIndexChanged();
    }

    private void maskedTextBox4_KeyDown(object sender, KeyEventArgs e)
    {
      this.NodeIdTextBoxKeyDown(e);
    }

    private void maskedTextBox4_MaskInputRejected(object sender, MaskInputRejectedEventArgs e)
    {
      this.NodeIdTextBoxMaskInputRejected(e);
    }

    private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
    {
      this.SelectedIndexChangedForTabControl();
    }

    private void pictureBox2_Click(object sender, EventArgs e)
    {
      CANopenPictureBoxClick();
    }

    /// <summary>
    /// Form lifetime events: load and closing are forwarded to AppLoad and AppClosing.
    /// </summary>
    private void AppWinIx3_FormClosing(object sender, FormClosingEventArgs e)
    {
      this.AppClosing();
    }

    private void AppWinIx3_Load(object sender, EventArgs e)
    {
      this.AppLoad();
    }

    private void checkBoxBootupAuto_CheckedChanged(object sender, EventArgs e)
    {
      this.UpdateUseBootupAutoWhenCheckBoxChanges();
    }
    /// <summary>
    /// The designer components container is disposed only on an explicit dispose and only when it
    /// exists. base.Dispose runs in every case so the form releases its own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
