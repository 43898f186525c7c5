using System.Windows.Forms;

namespace CANopentool
{
    public partial class AppWinIx3
    {
        private System.ComponentModel.IContainer components = null;

        public AppWinIx3()
        {
            this.InitializeComponent();
            this.m_calibrationPage = new CalibrationPage(this.tabPageCalibration, this.richTextBox1, this.canOpenHandler, this.BeginTestCanVisit, this.EndTestCanVisit);
        }

        /// <summary>
        /// This window has no keyboard shortcuts: no message is filtered out.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            return false;
        }

        private void InitializeComponent()
        {
            this.labelNodeId = new System.Windows.Forms.Label();
            this.maskedTextBox4 = new System.Windows.Forms.MaskedTextBox();
            this.labelCanStatus = new System.Windows.Forms.Label();
            this.labelNmt = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage10 = new System.Windows.Forms.TabPage();
            this.groupBoxCan = new System.Windows.Forms.GroupBox();
            this.labelCanDriver = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.labelBaudrate = new System.Windows.Forms.Label();
            this.comboBox21 = new System.Windows.Forms.ComboBox();
            this.button69 = new System.Windows.Forms.Button();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.checkBoxBootupAuto = new System.Windows.Forms.CheckBox();
            this.groupBoxUpgrade = new System.Windows.Forms.GroupBox();
            this.labelAppFile = new System.Windows.Forms.Label();
            this.textBox8 = new System.Windows.Forms.TextBox();
            this.button23 = new System.Windows.Forms.Button();
            this.button21 = new System.Windows.Forms.Button();
            this.labelAppVerFromFile = new System.Windows.Forms.Label();
            this.labelBootFile = new System.Windows.Forms.Label();
            this.textBox9 = new System.Windows.Forms.TextBox();
            this.button24 = new System.Windows.Forms.Button();
            this.button18 = new System.Windows.Forms.Button();
            this.labelBootVerFromFile = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.tabPageInfo = new System.Windows.Forms.TabPage();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.labelIx = new System.Windows.Forms.Label();
            this.buttonDiagnostics = new System.Windows.Forms.Button();
            this.buttonIcmInfo = new System.Windows.Forms.Button();
            this.tabPageCalibration = new System.Windows.Forms.TabPage();
            this.button3 = new System.Windows.Forms.Button();
            this.button7 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.button8 = new System.Windows.Forms.Button();
            this.button9 = new System.Windows.Forms.Button();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.tabPageInputs = new System.Windows.Forms.TabPage();
            this.labelInpPort = new System.Windows.Forms.Label();
            this.comboBox6Inp = new System.Windows.Forms.ComboBox();
            this.labelInpMode = new System.Windows.Forms.Label();
            this.comboBox5Inp = new System.Windows.Forms.ComboBox();
            this.labelInpResist = new System.Windows.Forms.Label();
            this.comboBox7Inp = new System.Windows.Forms.ComboBox();
            this.button2Inp = new System.Windows.Forms.Button();
            this.button4Inp = new System.Windows.Forms.Button();
            this.button3Inp = new System.Windows.Forms.Button();
            this.button5Inp = new System.Windows.Forms.Button();
            this.textBox24Inp = new System.Windows.Forms.TextBox();
            this.button6Inp = new System.Windows.Forms.Button();
            this.textBox34Inp = new System.Windows.Forms.TextBox();
            this.tabPageOutputs = new System.Windows.Forms.TabPage();
            this.labelOutpPort = new System.Windows.Forms.Label();
            this.comboBox3Outp = new System.Windows.Forms.ComboBox();
            this.labelOutpMode = new System.Windows.Forms.Label();
            this.comboBox4Outp = new System.Windows.Forms.ComboBox();
            this.labelOutp11 = new System.Windows.Forms.Label();
            this.textBox11Outp = new System.Windows.Forms.TextBox();
            this.labelOutp13 = new System.Windows.Forms.Label();
            this.textBox13Outp = new System.Windows.Forms.TextBox();
            this.labelOutp14 = new System.Windows.Forms.Label();
            this.textBox14Outp = new System.Windows.Forms.TextBox();
            this.labelOutp20 = new System.Windows.Forms.Label();
            this.textBox20Outp = new System.Windows.Forms.TextBox();
            this.labelOutp21 = new System.Windows.Forms.Label();
            this.textBox21Outp = new System.Windows.Forms.TextBox();
            this.labelOutp25 = new System.Windows.Forms.Label();
            this.textBox25Outp = new System.Windows.Forms.TextBox();
            this.labelOutp26 = new System.Windows.Forms.Label();
            this.textBox26Outp = new System.Windows.Forms.TextBox();
            this.labelOutp27 = new System.Windows.Forms.Label();
            this.textBox27Outp = new System.Windows.Forms.TextBox();
            this.button26Outp = new System.Windows.Forms.Button();
            this.button42Outp = new System.Windows.Forms.Button();
            this.button43Outp = new System.Windows.Forms.Button();
            this.groupBoxOutpValue = new System.Windows.Forms.GroupBox();
            this.hScrollBar1Outp = new System.Windows.Forms.HScrollBar();
            this.textBox17Outp = new System.Windows.Forms.TextBox();
            this.button28Outp = new System.Windows.Forms.Button();
            this.button64Outp = new System.Windows.Forms.Button();
            this.button44Outp = new System.Windows.Forms.Button();
            this.groupBoxOutpDigital = new System.Windows.Forms.GroupBox();
            this.button31Outp = new System.Windows.Forms.Button();
            this.button32Outp = new System.Windows.Forms.Button();
            this.groupBoxOutpNmt = new System.Windows.Forms.GroupBox();
            this.button29Outp = new System.Windows.Forms.Button();
            this.button30Outp = new System.Windows.Forms.Button();
            this.button54Outp = new System.Windows.Forms.Button();
            this.ixApp_fileDialog = new System.Windows.Forms.OpenFileDialog();
            this.ixBoot_fileDialog = new System.Windows.Forms.OpenFileDialog();
            this.tabControl1.SuspendLayout();
            this.tabPage10.SuspendLayout();
            this.groupBoxCan.SuspendLayout();
            this.groupBoxUpgrade.SuspendLayout();
            this.tabPageInfo.SuspendLayout();
            this.tabPageCalibration.SuspendLayout();
            this.tabPageInputs.SuspendLayout();
            this.tabPageOutputs.SuspendLayout();
            this.groupBoxOutpValue.SuspendLayout();
            this.groupBoxOutpDigital.SuspendLayout();
            this.groupBoxOutpNmt.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // labelNodeId
            // 
            this.labelNodeId.Location = new System.Drawing.Point(12, 15);
            this.labelNodeId.AutoSize = true;
            this.labelNodeId.Name = "labelNodeId";
            this.labelNodeId.Text = "Node id";
            // 
            // maskedTextBox4
            // 
            this.maskedTextBox4.Location = new System.Drawing.Point(62, 12);
            this.maskedTextBox4.Mask = "999";
            this.maskedTextBox4.Name = "maskedTextBox4";
            this.maskedTextBox4.PromptChar = ' ';
            this.maskedTextBox4.Size = new System.Drawing.Size(40, 20);
            this.maskedTextBox4.TabIndex = 1;
            this.maskedTextBox4.Text = "1";
            this.maskedTextBox4.KeyDown += new System.Windows.Forms.KeyEventHandler(this.maskedTextBox4_KeyDown);
            this.maskedTextBox4.MaskInputRejected += new System.Windows.Forms.MaskInputRejectedEventHandler(this.maskedTextBox4_MaskInputRejected);
            this.maskedTextBox4.TextChanged += new System.EventHandler(this.maskedTextBox4_TextChanged);
            // 
            // labelCanStatus
            // 
            this.labelCanStatus.Location = new System.Drawing.Point(120, 15);
            this.labelCanStatus.Size = new System.Drawing.Size(400, 20);
            this.labelCanStatus.Name = "labelCanStatus";
            this.labelCanStatus.Text = "";
            // 
            // labelNmt
            // 
            this.labelNmt.Location = new System.Drawing.Point(640, 15);
            this.labelNmt.AutoSize = true;
            this.labelNmt.Name = "labelNmt";
            this.labelNmt.Text = "CANopen NMT";
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.SteelBlue;
            this.pictureBox2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox2.Location = new System.Drawing.Point(720, 6);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(32, 32);
            this.pictureBox2.TabIndex = 2;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Click += new System.EventHandler(this.pictureBox2_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage10);
            this.tabControl1.Controls.Add(this.tabPageInfo);
            this.tabControl1.Controls.Add(this.tabPageCalibration);
            this.tabControl1.Controls.Add(this.tabPageInputs);
            this.tabControl1.Controls.Add(this.tabPageOutputs);
            this.tabControl1.Location = new System.Drawing.Point(8, 46);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(744, 480);
            this.tabControl1.TabIndex = 3;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabPage10
            // 
            this.tabPage10.Controls.Add(this.groupBoxCan);
            this.tabPage10.Controls.Add(this.groupBoxUpgrade);
            this.tabPage10.Location = new System.Drawing.Point(4, 22);
            this.tabPage10.Name = "tabPage10";
            this.tabPage10.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage10.Size = new System.Drawing.Size(736, 454);
            this.tabPage10.TabIndex = 4;
            this.tabPage10.Text = "CAN / Upgrade";
            this.tabPage10.UseVisualStyleBackColor = true;
            // 
            // groupBoxCan
            // 
            this.groupBoxCan.Controls.Add(this.labelCanDriver);
            this.groupBoxCan.Controls.Add(this.comboBox1);
            this.groupBoxCan.Controls.Add(this.labelBaudrate);
            this.groupBoxCan.Controls.Add(this.comboBox21);
            this.groupBoxCan.Controls.Add(this.button69);
            this.groupBoxCan.Controls.Add(this.checkBox1);
            this.groupBoxCan.Controls.Add(this.checkBoxBootupAuto);
            this.groupBoxCan.Location = new System.Drawing.Point(8, 8);
            this.groupBoxCan.Name = "groupBoxCan";
            this.groupBoxCan.Size = new System.Drawing.Size(718, 110);
            this.groupBoxCan.TabIndex = 5;
            this.groupBoxCan.TabStop = false;
            this.groupBoxCan.Text = "CAN connection";
            // 
            // labelCanDriver
            // 
            this.labelCanDriver.Location = new System.Drawing.Point(12, 27);
            this.labelCanDriver.AutoSize = true;
            this.labelCanDriver.Name = "labelCanDriver";
            this.labelCanDriver.Text = "Driver";
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "VCI3",
            "VCI4",
            "SimCan"});
            this.comboBox1.Location = new System.Drawing.Point(120, 24);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(100, 21);
            this.comboBox1.TabIndex = 6;
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // labelBaudrate
            // 
            this.labelBaudrate.Location = new System.Drawing.Point(12, 57);
            this.labelBaudrate.AutoSize = true;
            this.labelBaudrate.Name = "labelBaudrate";
            this.labelBaudrate.Text = "Baud rate (kbit/s)";
            // 
            // comboBox21
            // 
            this.comboBox21.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox21.FormattingEnabled = true;
            this.comboBox21.Items.AddRange(new object[] {
            "1000",
            "800",
            "500",
            "250",
            "125",
            "100",
            "50",
            "20",
            "10"});
            this.comboBox21.Location = new System.Drawing.Point(120, 54);
            this.comboBox21.Name = "comboBox21";
            this.comboBox21.Size = new System.Drawing.Size(100, 21);
            this.comboBox21.TabIndex = 7;
            this.comboBox21.SelectedIndexChanged += new System.EventHandler(this.comboBox21_SelectedIndexChanged);
            // 
            // button69
            // 
            this.button69.Location = new System.Drawing.Point(240, 22);
            this.button69.Name = "button69";
            this.button69.Size = new System.Drawing.Size(110, 25);
            this.button69.TabIndex = 8;
            this.button69.Text = "Restart CAN";
            this.button69.UseVisualStyleBackColor = true;
            this.button69.Click += new System.EventHandler(this.button69_Click_1);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(380, 26);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.TabIndex = 9;
            this.checkBox1.Text = "Test CAN";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // checkBoxBootupAuto
            // 
            this.checkBoxBootupAuto.AutoSize = true;
            this.checkBoxBootupAuto.Location = new System.Drawing.Point(380, 56);
            this.checkBoxBootupAuto.Name = "checkBoxBootupAuto";
            this.checkBoxBootupAuto.TabIndex = 10;
            this.checkBoxBootupAuto.Text = "Take node id from boot-up";
            this.checkBoxBootupAuto.UseVisualStyleBackColor = true;
            this.checkBoxBootupAuto.CheckedChanged += new System.EventHandler(this.checkBoxBootupAuto_CheckedChanged);
            // 
            // groupBoxUpgrade
            // 
            this.groupBoxUpgrade.Controls.Add(this.labelAppFile);
            this.groupBoxUpgrade.Controls.Add(this.textBox8);
            this.groupBoxUpgrade.Controls.Add(this.button23);
            this.groupBoxUpgrade.Controls.Add(this.button21);
            this.groupBoxUpgrade.Controls.Add(this.labelAppVerFromFile);
            this.groupBoxUpgrade.Controls.Add(this.labelBootFile);
            this.groupBoxUpgrade.Controls.Add(this.textBox9);
            this.groupBoxUpgrade.Controls.Add(this.button24);
            this.groupBoxUpgrade.Controls.Add(this.button18);
            this.groupBoxUpgrade.Controls.Add(this.labelBootVerFromFile);
            this.groupBoxUpgrade.Controls.Add(this.progressBar1);
            this.groupBoxUpgrade.Location = new System.Drawing.Point(8, 128);
            this.groupBoxUpgrade.Name = "groupBoxUpgrade";
            this.groupBoxUpgrade.Size = new System.Drawing.Size(718, 190);
            this.groupBoxUpgrade.TabIndex = 11;
            this.groupBoxUpgrade.TabStop = false;
            this.groupBoxUpgrade.Text = "Firmware upgrade";
            // 
            // labelAppFile
            // 
            this.labelAppFile.Location = new System.Drawing.Point(12, 29);
            this.labelAppFile.AutoSize = true;
            this.labelAppFile.Name = "labelAppFile";
            this.labelAppFile.Text = "Application";
            // 
            // textBox8
            // 
            this.textBox8.Location = new System.Drawing.Point(100, 26);
            this.textBox8.Name = "textBox8";
            this.textBox8.Size = new System.Drawing.Size(330, 20);
            this.textBox8.TabIndex = 12;
            // 
            // button23
            // 
            this.button23.Location = new System.Drawing.Point(440, 24);
            this.button23.Name = "button23";
            this.button23.Size = new System.Drawing.Size(80, 25);
            this.button23.TabIndex = 13;
            this.button23.Text = "Choose...";
            this.button23.UseVisualStyleBackColor = true;
            this.button23.Click += new System.EventHandler(this.button23_Click);
            // 
            // button21
            // 
            this.button21.Location = new System.Drawing.Point(530, 24);
            this.button21.Name = "button21";
            this.button21.Size = new System.Drawing.Size(170, 25);
            this.button21.TabIndex = 14;
            this.button21.Text = "Upgrade application";
            this.button21.UseVisualStyleBackColor = true;
            this.button21.Click += new System.EventHandler(this.button21_Click);
            // 
            // labelAppVerFromFile
            // 
            this.labelAppVerFromFile.Location = new System.Drawing.Point(100, 52);
            this.labelAppVerFromFile.Size = new System.Drawing.Size(600, 20);
            this.labelAppVerFromFile.Name = "labelAppVerFromFile";
            this.labelAppVerFromFile.Text = "";
            // 
            // labelBootFile
            // 
            this.labelBootFile.Location = new System.Drawing.Point(12, 87);
            this.labelBootFile.AutoSize = true;
            this.labelBootFile.Name = "labelBootFile";
            this.labelBootFile.Text = "Bootloader";
            // 
            // textBox9
            // 
            this.textBox9.Location = new System.Drawing.Point(100, 84);
            this.textBox9.Name = "textBox9";
            this.textBox9.Size = new System.Drawing.Size(330, 20);
            this.textBox9.TabIndex = 15;
            // 
            // button24
            // 
            this.button24.Location = new System.Drawing.Point(440, 82);
            this.button24.Name = "button24";
            this.button24.Size = new System.Drawing.Size(80, 25);
            this.button24.TabIndex = 16;
            this.button24.Text = "Choose...";
            this.button24.UseVisualStyleBackColor = true;
            this.button24.Click += new System.EventHandler(this.button24_Click);
            // 
            // button18
            // 
            this.button18.Location = new System.Drawing.Point(530, 82);
            this.button18.Name = "button18";
            this.button18.Size = new System.Drawing.Size(170, 25);
            this.button18.TabIndex = 17;
            this.button18.Text = "Upgrade bootloader";
            this.button18.UseVisualStyleBackColor = true;
            this.button18.Click += new System.EventHandler(this.button18_Click);
            // 
            // labelBootVerFromFile
            // 
            this.labelBootVerFromFile.Location = new System.Drawing.Point(100, 110);
            this.labelBootVerFromFile.Size = new System.Drawing.Size(600, 20);
            this.labelBootVerFromFile.Name = "labelBootVerFromFile";
            this.labelBootVerFromFile.Text = "";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 145);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(688, 23);
            this.progressBar1.TabIndex = 18;
            // 
            // tabPageInfo
            // 
            this.tabPageInfo.Controls.Add(this.pictureBox1);
            this.tabPageInfo.Controls.Add(this.labelIx);
            this.tabPageInfo.Controls.Add(this.buttonDiagnostics);
            this.tabPageInfo.Controls.Add(this.buttonIcmInfo);
            this.tabPageInfo.Location = new System.Drawing.Point(4, 22);
            this.tabPageInfo.Name = "tabPageInfo";
            this.tabPageInfo.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageInfo.Size = new System.Drawing.Size(736, 454);
            this.tabPageInfo.TabIndex = 19;
            this.tabPageInfo.Text = "Diagnostics / Info";
            this.tabPageInfo.UseVisualStyleBackColor = true;
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.DarkOrange;
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox1.Location = new System.Drawing.Point(20, 20);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(96, 96);
            this.pictureBox1.TabIndex = 20;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // labelIx
            // 
            this.labelIx.Location = new System.Drawing.Point(20, 122);
            this.labelIx.AutoSize = true;
            this.labelIx.Name = "labelIx";
            this.labelIx.Text = "IX diagnostics";
            // 
            // buttonDiagnostics
            // 
            this.buttonDiagnostics.Location = new System.Drawing.Point(140, 20);
            this.buttonDiagnostics.Name = "buttonDiagnostics";
            this.buttonDiagnostics.Size = new System.Drawing.Size(150, 30);
            this.buttonDiagnostics.TabIndex = 21;
            this.buttonDiagnostics.Text = "Diagnostics";
            this.buttonDiagnostics.UseVisualStyleBackColor = true;
            this.buttonDiagnostics.Click += new System.EventHandler(this.buttonDiagnostics_Click);
            // 
            // buttonIcmInfo
            // 
            this.buttonIcmInfo.Location = new System.Drawing.Point(140, 60);
            this.buttonIcmInfo.Name = "buttonIcmInfo";
            this.buttonIcmInfo.Size = new System.Drawing.Size(150, 30);
            this.buttonIcmInfo.TabIndex = 22;
            this.buttonIcmInfo.Text = "ICM info";
            this.buttonIcmInfo.UseVisualStyleBackColor = true;
            this.buttonIcmInfo.Click += new System.EventHandler(this.buttonIcmInfo_Click);
            // 
            // tabPageCalibration
            // 
            this.tabPageCalibration.Controls.Add(this.button3);
            this.tabPageCalibration.Controls.Add(this.button7);
            this.tabPageCalibration.Controls.Add(this.button4);
            this.tabPageCalibration.Controls.Add(this.button5);
            this.tabPageCalibration.Controls.Add(this.button6);
            this.tabPageCalibration.Controls.Add(this.button8);
            this.tabPageCalibration.Controls.Add(this.button9);
            this.tabPageCalibration.Controls.Add(this.richTextBox1);
            this.tabPageCalibration.Location = new System.Drawing.Point(4, 22);
            this.tabPageCalibration.Name = "tabPageCalibration";
            this.tabPageCalibration.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageCalibration.Size = new System.Drawing.Size(736, 454);
            this.tabPageCalibration.TabIndex = 23;
            this.tabPageCalibration.Text = "Calibration";
            this.tabPageCalibration.UseVisualStyleBackColor = true;
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(12, 12);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(160, 28);
            this.button3.TabIndex = 24;
            this.button3.Text = "Calibrate 0-10 V";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(12, 48);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(160, 28);
            this.button7.TabIndex = 25;
            this.button7.Text = "Calibrate 0-32 V";
            this.button7.UseVisualStyleBackColor = true;
            this.button7.Click += new System.EventHandler(this.button7_Click_1);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(12, 84);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(160, 28);
            this.button4.TabIndex = 26;
            this.button4.Text = "Current inputs 1-4";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click_1);
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(12, 120);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(160, 28);
            this.button5.TabIndex = 27;
            this.button5.Text = "Current inputs 5-8";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click_1);
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(12, 156);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(160, 28);
            this.button6.TabIndex = 28;
            this.button6.Text = "Current inputs 1-8";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click_1);
            // 
            // button8
            // 
            this.button8.Location = new System.Drawing.Point(12, 192);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(160, 28);
            this.button8.TabIndex = 29;
            this.button8.Text = "Set analog mode";
            this.button8.UseVisualStyleBackColor = true;
            this.button8.Click += new System.EventHandler(this.button8_Click_1);
            // 
            // button9
            // 
            this.button9.Location = new System.Drawing.Point(12, 228);
            this.button9.Name = "button9";
            this.button9.Size = new System.Drawing.Size(160, 28);
            this.button9.TabIndex = 30;
            this.button9.Text = "Set digital mode";
            this.button9.UseVisualStyleBackColor = true;
            this.button9.Click += new System.EventHandler(this.button9_Click_1);
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(190, 12);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(530, 428);
            this.richTextBox1.TabIndex = 31;
            this.richTextBox1.Text = "";
            this.richTextBox1.TextChanged += new System.EventHandler(this.richTextBox1_TextChanged);
            // 
            // tabPageInputs
            // 
            this.tabPageInputs.Controls.Add(this.labelInpPort);
            this.tabPageInputs.Controls.Add(this.comboBox6Inp);
            this.tabPageInputs.Controls.Add(this.labelInpMode);
            this.tabPageInputs.Controls.Add(this.comboBox5Inp);
            this.tabPageInputs.Controls.Add(this.labelInpResist);
            this.tabPageInputs.Controls.Add(this.comboBox7Inp);
            this.tabPageInputs.Controls.Add(this.button2Inp);
            this.tabPageInputs.Controls.Add(this.button4Inp);
            this.tabPageInputs.Controls.Add(this.button3Inp);
            this.tabPageInputs.Controls.Add(this.button5Inp);
            this.tabPageInputs.Controls.Add(this.textBox24Inp);
            this.tabPageInputs.Controls.Add(this.button6Inp);
            this.tabPageInputs.Controls.Add(this.textBox34Inp);
            this.tabPageInputs.Location = new System.Drawing.Point(4, 22);
            this.tabPageInputs.Name = "tabPageInputs";
            this.tabPageInputs.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageInputs.Size = new System.Drawing.Size(736, 454);
            this.tabPageInputs.TabIndex = 32;
            this.tabPageInputs.Text = "Inputs test";
            this.tabPageInputs.UseVisualStyleBackColor = true;
            // 
            // labelInpPort
            // 
            this.labelInpPort.Location = new System.Drawing.Point(12, 17);
            this.labelInpPort.AutoSize = true;
            this.labelInpPort.Name = "labelInpPort";
            this.labelInpPort.Text = "Port";
            // 
            // comboBox6Inp
            // 
            this.comboBox6Inp.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox6Inp.FormattingEnabled = true;
            this.comboBox6Inp.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
            "11",
            "12",
            "13",
            "14"});
            this.comboBox6Inp.Location = new System.Drawing.Point(110, 14);
            this.comboBox6Inp.Name = "comboBox6Inp";
            this.comboBox6Inp.Size = new System.Drawing.Size(60, 21);
            this.comboBox6Inp.TabIndex = 33;
            // 
            // labelInpMode
            // 
            this.labelInpMode.Location = new System.Drawing.Point(12, 47);
            this.labelInpMode.AutoSize = true;
            this.labelInpMode.Name = "labelInpMode";
            this.labelInpMode.Text = "Mode";
            // 
            // comboBox5Inp
            // 
            this.comboBox5Inp.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox5Inp.FormattingEnabled = true;
            this.comboBox5Inp.Items.AddRange(new object[] {
            "OFF",
            "Voltage 0-5V",
            "Voltage 0-10V",
            "Voltage 0-32V",
            "Current 4-20mA",
            "Digital",
            "Encoder",
            "Frequency"});
            this.comboBox5Inp.Location = new System.Drawing.Point(110, 44);
            this.comboBox5Inp.Name = "comboBox5Inp";
            this.comboBox5Inp.Size = new System.Drawing.Size(130, 21);
            this.comboBox5Inp.TabIndex = 34;
            this.comboBox5Inp.SelectedIndexChanged += new System.EventHandler(this.comboBox5Inp_SelectedIndexChanged);
            // 
            // labelInpResist
            // 
            this.labelInpResist.Location = new System.Drawing.Point(12, 77);
            this.labelInpResist.AutoSize = true;
            this.labelInpResist.Name = "labelInpResist";
            this.labelInpResist.Text = "Pull resistor";
            // 
            // comboBox7Inp
            // 
            this.comboBox7Inp.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox7Inp.FormattingEnabled = true;
            this.comboBox7Inp.Items.AddRange(new object[] {
            "OFF",
            "Pull Up",
            "Pull Down"});
            this.comboBox7Inp.Location = new System.Drawing.Point(110, 74);
            this.comboBox7Inp.Name = "comboBox7Inp";
            this.comboBox7Inp.Size = new System.Drawing.Size(130, 21);
            this.comboBox7Inp.TabIndex = 35;
            // 
            // button2Inp
            // 
            this.button2Inp.Location = new System.Drawing.Point(270, 12);
            this.button2Inp.Name = "button2Inp";
            this.button2Inp.Size = new System.Drawing.Size(130, 25);
            this.button2Inp.TabIndex = 36;
            this.button2Inp.Text = "Read config";
            this.button2Inp.UseVisualStyleBackColor = true;
            this.button2Inp.Click += new System.EventHandler(this.button2Inp_Click);
            // 
            // button4Inp
            // 
            this.button4Inp.Location = new System.Drawing.Point(270, 42);
            this.button4Inp.Name = "button4Inp";
            this.button4Inp.Size = new System.Drawing.Size(130, 25);
            this.button4Inp.TabIndex = 37;
            this.button4Inp.Text = "Send config";
            this.button4Inp.UseVisualStyleBackColor = true;
            this.button4Inp.Click += new System.EventHandler(this.button4Inp_Click);
            // 
            // button3Inp
            // 
            this.button3Inp.Location = new System.Drawing.Point(270, 72);
            this.button3Inp.Name = "button3Inp";
            this.button3Inp.Size = new System.Drawing.Size(130, 25);
            this.button3Inp.TabIndex = 38;
            this.button3Inp.Text = "Send to all";
            this.button3Inp.UseVisualStyleBackColor = true;
            this.button3Inp.Click += new System.EventHandler(this.button3Inp_Click);
            // 
            // button5Inp
            // 
            this.button5Inp.Location = new System.Drawing.Point(12, 120);
            this.button5Inp.Name = "button5Inp";
            this.button5Inp.Size = new System.Drawing.Size(130, 25);
            this.button5Inp.TabIndex = 39;
            this.button5Inp.Text = "Read analog";
            this.button5Inp.UseVisualStyleBackColor = true;
            this.button5Inp.Click += new System.EventHandler(this.button5Inp_Click);
            // 
            // textBox24Inp
            // 
            this.textBox24Inp.Location = new System.Drawing.Point(160, 123);
            this.textBox24Inp.Name = "textBox24Inp";
            this.textBox24Inp.Size = new System.Drawing.Size(100, 20);
            this.textBox24Inp.TabIndex = 40;
            this.textBox24Inp.ReadOnly = true;
            // 
            // button6Inp
            // 
            this.button6Inp.Location = new System.Drawing.Point(12, 152);
            this.button6Inp.Name = "button6Inp";
            this.button6Inp.Size = new System.Drawing.Size(130, 25);
            this.button6Inp.TabIndex = 41;
            this.button6Inp.Text = "Read digital";
            this.button6Inp.UseVisualStyleBackColor = true;
            this.button6Inp.Click += new System.EventHandler(this.button6Inp_Click);
            // 
            // textBox34Inp
            // 
            this.textBox34Inp.Location = new System.Drawing.Point(160, 155);
            this.textBox34Inp.Name = "textBox34Inp";
            this.textBox34Inp.Size = new System.Drawing.Size(100, 20);
            this.textBox34Inp.TabIndex = 42;
            this.textBox34Inp.ReadOnly = true;
            // 
            // tabPageOutputs
            // 
            this.tabPageOutputs.Controls.Add(this.labelOutpPort);
            this.tabPageOutputs.Controls.Add(this.comboBox3Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutpMode);
            this.tabPageOutputs.Controls.Add(this.comboBox4Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutp11);
            this.tabPageOutputs.Controls.Add(this.textBox11Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutp13);
            this.tabPageOutputs.Controls.Add(this.textBox13Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutp14);
            this.tabPageOutputs.Controls.Add(this.textBox14Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutp20);
            this.tabPageOutputs.Controls.Add(this.textBox20Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutp21);
            this.tabPageOutputs.Controls.Add(this.textBox21Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutp25);
            this.tabPageOutputs.Controls.Add(this.textBox25Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutp26);
            this.tabPageOutputs.Controls.Add(this.textBox26Outp);
            this.tabPageOutputs.Controls.Add(this.labelOutp27);
            this.tabPageOutputs.Controls.Add(this.textBox27Outp);
            this.tabPageOutputs.Controls.Add(this.button26Outp);
            this.tabPageOutputs.Controls.Add(this.button42Outp);
            this.tabPageOutputs.Controls.Add(this.button43Outp);
            this.tabPageOutputs.Controls.Add(this.groupBoxOutpValue);
            this.tabPageOutputs.Controls.Add(this.groupBoxOutpDigital);
            this.tabPageOutputs.Controls.Add(this.groupBoxOutpNmt);
            this.tabPageOutputs.Location = new System.Drawing.Point(4, 22);
            this.tabPageOutputs.Name = "tabPageOutputs";
            this.tabPageOutputs.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageOutputs.Size = new System.Drawing.Size(736, 454);
            this.tabPageOutputs.TabIndex = 43;
            this.tabPageOutputs.Text = "Outputs control";
            this.tabPageOutputs.UseVisualStyleBackColor = true;
            // 
            // labelOutpPort
            // 
            this.labelOutpPort.Location = new System.Drawing.Point(12, 17);
            this.labelOutpPort.AutoSize = true;
            this.labelOutpPort.Name = "labelOutpPort";
            this.labelOutpPort.Text = "Port";
            // 
            // comboBox3Outp
            // 
            this.comboBox3Outp.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox3Outp.FormattingEnabled = true;
            this.comboBox3Outp.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
            "11",
            "12",
            "13",
            "14",
            "15",
            "16"});
            this.comboBox3Outp.Location = new System.Drawing.Point(110, 14);
            this.comboBox3Outp.Name = "comboBox3Outp";
            this.comboBox3Outp.Size = new System.Drawing.Size(60, 21);
            this.comboBox3Outp.TabIndex = 44;
            // 
            // labelOutpMode
            // 
            this.labelOutpMode.Location = new System.Drawing.Point(12, 47);
            this.labelOutpMode.AutoSize = true;
            this.labelOutpMode.Name = "labelOutpMode";
            this.labelOutpMode.Text = "Mode";
            // 
            // comboBox4Outp
            // 
            this.comboBox4Outp.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox4Outp.FormattingEnabled = true;
            this.comboBox4Outp.Items.AddRange(new object[] {
            "OFF",
            "PWM",
            "PWMi",
            "Digital"});
            this.comboBox4Outp.Location = new System.Drawing.Point(110, 44);
            this.comboBox4Outp.Name = "comboBox4Outp";
            this.comboBox4Outp.Size = new System.Drawing.Size(100, 21);
            this.comboBox4Outp.TabIndex = 45;
            this.comboBox4Outp.SelectedIndexChanged += new System.EventHandler(this.comboBox4Outp_SelectedIndexChanged);
            // 
            // labelOutp11
            // 
            this.labelOutp11.Location = new System.Drawing.Point(12, 77);
            this.labelOutp11.AutoSize = true;
            this.labelOutp11.Name = "labelOutp11";
            this.labelOutp11.Text = "PWM frequency";
            // 
            // textBox11Outp
            // 
            this.textBox11Outp.Location = new System.Drawing.Point(110, 74);
            this.textBox11Outp.Name = "textBox11Outp";
            this.textBox11Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox11Outp.TabIndex = 46;
            this.textBox11Outp.Text = "100";
            // 
            // labelOutp13
            // 
            this.labelOutp13.Location = new System.Drawing.Point(12, 107);
            this.labelOutp13.AutoSize = true;
            this.labelOutp13.Name = "labelOutp13";
            this.labelOutp13.Text = "Dither frequency";
            // 
            // textBox13Outp
            // 
            this.textBox13Outp.Location = new System.Drawing.Point(110, 104);
            this.textBox13Outp.Name = "textBox13Outp";
            this.textBox13Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox13Outp.TabIndex = 47;
            this.textBox13Outp.Text = "0";
            // 
            // labelOutp14
            // 
            this.labelOutp14.Location = new System.Drawing.Point(12, 137);
            this.labelOutp14.AutoSize = true;
            this.labelOutp14.Name = "labelOutp14";
            this.labelOutp14.Text = "Dither amplitude";
            // 
            // textBox14Outp
            // 
            this.textBox14Outp.Location = new System.Drawing.Point(110, 134);
            this.textBox14Outp.Name = "textBox14Outp";
            this.textBox14Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox14Outp.TabIndex = 48;
            this.textBox14Outp.Text = "0";
            // 
            // labelOutp20
            // 
            this.labelOutp20.Location = new System.Drawing.Point(12, 167);
            this.labelOutp20.AutoSize = true;
            this.labelOutp20.Name = "labelOutp20";
            this.labelOutp20.Text = "P";
            // 
            // textBox20Outp
            // 
            this.textBox20Outp.Location = new System.Drawing.Point(110, 164);
            this.textBox20Outp.Name = "textBox20Outp";
            this.textBox20Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox20Outp.TabIndex = 49;
            this.textBox20Outp.Text = "0";
            // 
            // labelOutp21
            // 
            this.labelOutp21.Location = new System.Drawing.Point(12, 197);
            this.labelOutp21.AutoSize = true;
            this.labelOutp21.Name = "labelOutp21";
            this.labelOutp21.Text = "I";
            // 
            // textBox21Outp
            // 
            this.textBox21Outp.Location = new System.Drawing.Point(110, 194);
            this.textBox21Outp.Name = "textBox21Outp";
            this.textBox21Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox21Outp.TabIndex = 50;
            this.textBox21Outp.Text = "0";
            // 
            // labelOutp25
            // 
            this.labelOutp25.Location = new System.Drawing.Point(12, 227);
            this.labelOutp25.AutoSize = true;
            this.labelOutp25.Name = "labelOutp25";
            this.labelOutp25.Text = "D";
            // 
            // textBox25Outp
            // 
            this.textBox25Outp.Location = new System.Drawing.Point(110, 224);
            this.textBox25Outp.Name = "textBox25Outp";
            this.textBox25Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox25Outp.TabIndex = 51;
            this.textBox25Outp.Text = "0";
            // 
            // labelOutp26
            // 
            this.labelOutp26.Location = new System.Drawing.Point(12, 257);
            this.labelOutp26.AutoSize = true;
            this.labelOutp26.Name = "labelOutp26";
            this.labelOutp26.Text = "A";
            // 
            // textBox26Outp
            // 
            this.textBox26Outp.Location = new System.Drawing.Point(110, 254);
            this.textBox26Outp.Name = "textBox26Outp";
            this.textBox26Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox26Outp.TabIndex = 52;
            this.textBox26Outp.Text = "0";
            // 
            // labelOutp27
            // 
            this.labelOutp27.Location = new System.Drawing.Point(12, 287);
            this.labelOutp27.AutoSize = true;
            this.labelOutp27.Name = "labelOutp27";
            this.labelOutp27.Text = "B";
            // 
            // textBox27Outp
            // 
            this.textBox27Outp.Location = new System.Drawing.Point(110, 284);
            this.textBox27Outp.Name = "textBox27Outp";
            this.textBox27Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox27Outp.TabIndex = 53;
            this.textBox27Outp.Text = "0";
            // 
            // button26Outp
            // 
            this.button26Outp.Location = new System.Drawing.Point(12, 322);
            this.button26Outp.Name = "button26Outp";
            this.button26Outp.Size = new System.Drawing.Size(95, 25);
            this.button26Outp.TabIndex = 54;
            this.button26Outp.Text = "Send config";
            this.button26Outp.UseVisualStyleBackColor = true;
            this.button26Outp.Click += new System.EventHandler(this.button26Outp_Click);
            // 
            // button42Outp
            // 
            this.button42Outp.Location = new System.Drawing.Point(115, 322);
            this.button42Outp.Name = "button42Outp";
            this.button42Outp.Size = new System.Drawing.Size(95, 25);
            this.button42Outp.TabIndex = 55;
            this.button42Outp.Text = "Send to all";
            this.button42Outp.UseVisualStyleBackColor = true;
            this.button42Outp.Click += new System.EventHandler(this.button42Outp_Click);
            // 
            // button43Outp
            // 
            this.button43Outp.Location = new System.Drawing.Point(12, 354);
            this.button43Outp.Name = "button43Outp";
            this.button43Outp.Size = new System.Drawing.Size(95, 25);
            this.button43Outp.TabIndex = 56;
            this.button43Outp.Text = "Read config";
            this.button43Outp.UseVisualStyleBackColor = true;
            this.button43Outp.Click += new System.EventHandler(this.button43Outp_Click);
            // 
            // groupBoxOutpValue
            // 
            this.groupBoxOutpValue.Controls.Add(this.hScrollBar1Outp);
            this.groupBoxOutpValue.Controls.Add(this.textBox17Outp);
            this.groupBoxOutpValue.Controls.Add(this.button28Outp);
            this.groupBoxOutpValue.Controls.Add(this.button64Outp);
            this.groupBoxOutpValue.Controls.Add(this.button44Outp);
            this.groupBoxOutpValue.Location = new System.Drawing.Point(240, 8);
            this.groupBoxOutpValue.Name = "groupBoxOutpValue";
            this.groupBoxOutpValue.Size = new System.Drawing.Size(480, 110);
            this.groupBoxOutpValue.TabIndex = 57;
            this.groupBoxOutpValue.TabStop = false;
            this.groupBoxOutpValue.Text = "Analog value";
            // 
            // hScrollBar1Outp
            // 
            this.hScrollBar1Outp.LargeChange = 1;
            this.hScrollBar1Outp.Location = new System.Drawing.Point(12, 28);
            this.hScrollBar1Outp.Maximum = 1000;
            this.hScrollBar1Outp.Name = "hScrollBar1Outp";
            this.hScrollBar1Outp.Size = new System.Drawing.Size(340, 20);
            this.hScrollBar1Outp.TabIndex = 58;
            this.hScrollBar1Outp.ValueChanged += new System.EventHandler(this.hScrollBar1Outp_ValueChanged);
            // 
            // textBox17Outp
            // 
            this.textBox17Outp.Location = new System.Drawing.Point(365, 28);
            this.textBox17Outp.Name = "textBox17Outp";
            this.textBox17Outp.Size = new System.Drawing.Size(100, 20);
            this.textBox17Outp.TabIndex = 59;
            this.textBox17Outp.Text = "0";
            // 
            // button28Outp
            // 
            this.button28Outp.Location = new System.Drawing.Point(12, 66);
            this.button28Outp.Name = "button28Outp";
            this.button28Outp.Size = new System.Drawing.Size(140, 25);
            this.button28Outp.TabIndex = 60;
            this.button28Outp.Text = "Set value";
            this.button28Outp.UseVisualStyleBackColor = true;
            this.button28Outp.Click += new System.EventHandler(this.button28Outp_Click);
            // 
            // button64Outp
            // 
            this.button64Outp.Location = new System.Drawing.Point(162, 66);
            this.button64Outp.Name = "button64Outp";
            this.button64Outp.Size = new System.Drawing.Size(140, 25);
            this.button64Outp.TabIndex = 61;
            this.button64Outp.Text = "Set value to all";
            this.button64Outp.UseVisualStyleBackColor = true;
            this.button64Outp.Click += new System.EventHandler(this.button64Outp_Click);
            // 
            // button44Outp
            // 
            this.button44Outp.Location = new System.Drawing.Point(312, 66);
            this.button44Outp.Name = "button44Outp";
            this.button44Outp.Size = new System.Drawing.Size(140, 25);
            this.button44Outp.TabIndex = 62;
            this.button44Outp.Text = "Set zero";
            this.button44Outp.UseVisualStyleBackColor = true;
            this.button44Outp.Click += new System.EventHandler(this.button44Outp_Click);
            // 
            // groupBoxOutpDigital
            // 
            this.groupBoxOutpDigital.Controls.Add(this.button31Outp);
            this.groupBoxOutpDigital.Controls.Add(this.button32Outp);
            this.groupBoxOutpDigital.Location = new System.Drawing.Point(240, 128);
            this.groupBoxOutpDigital.Name = "groupBoxOutpDigital";
            this.groupBoxOutpDigital.Size = new System.Drawing.Size(480, 65);
            this.groupBoxOutpDigital.TabIndex = 63;
            this.groupBoxOutpDigital.TabStop = false;
            this.groupBoxOutpDigital.Text = "Digital output";
            // 
            // button31Outp
            // 
            this.button31Outp.Location = new System.Drawing.Point(12, 25);
            this.button31Outp.Name = "button31Outp";
            this.button31Outp.Size = new System.Drawing.Size(140, 25);
            this.button31Outp.TabIndex = 64;
            this.button31Outp.Text = "On";
            this.button31Outp.UseVisualStyleBackColor = true;
            this.button31Outp.Click += new System.EventHandler(this.button31Outp_Click);
            // 
            // button32Outp
            // 
            this.button32Outp.Location = new System.Drawing.Point(162, 25);
            this.button32Outp.Name = "button32Outp";
            this.button32Outp.Size = new System.Drawing.Size(140, 25);
            this.button32Outp.TabIndex = 65;
            this.button32Outp.Text = "Off";
            this.button32Outp.UseVisualStyleBackColor = true;
            this.button32Outp.Click += new System.EventHandler(this.button32Outp_Click);
            // 
            // groupBoxOutpNmt
            // 
            this.groupBoxOutpNmt.Controls.Add(this.button29Outp);
            this.groupBoxOutpNmt.Controls.Add(this.button30Outp);
            this.groupBoxOutpNmt.Controls.Add(this.button54Outp);
            this.groupBoxOutpNmt.Location = new System.Drawing.Point(240, 203);
            this.groupBoxOutpNmt.Name = "groupBoxOutpNmt";
            this.groupBoxOutpNmt.Size = new System.Drawing.Size(480, 65);
            this.groupBoxOutpNmt.TabIndex = 66;
            this.groupBoxOutpNmt.TabStop = false;
            this.groupBoxOutpNmt.Text = "Node";
            // 
            // button29Outp
            // 
            this.button29Outp.Location = new System.Drawing.Point(12, 25);
            this.button29Outp.Name = "button29Outp";
            this.button29Outp.Size = new System.Drawing.Size(140, 25);
            this.button29Outp.TabIndex = 67;
            this.button29Outp.Text = "Operational";
            this.button29Outp.UseVisualStyleBackColor = true;
            this.button29Outp.Click += new System.EventHandler(this.button29Outp_Click);
            // 
            // button30Outp
            // 
            this.button30Outp.Location = new System.Drawing.Point(162, 25);
            this.button30Outp.Name = "button30Outp";
            this.button30Outp.Size = new System.Drawing.Size(140, 25);
            this.button30Outp.TabIndex = 68;
            this.button30Outp.Text = "Pre-operational";
            this.button30Outp.UseVisualStyleBackColor = true;
            this.button30Outp.Click += new System.EventHandler(this.button30Outp_Click);
            // 
            // button54Outp
            // 
            this.button54Outp.Location = new System.Drawing.Point(312, 25);
            this.button54Outp.Name = "button54Outp";
            this.button54Outp.Size = new System.Drawing.Size(140, 25);
            this.button54Outp.TabIndex = 69;
            this.button54Outp.Text = "Restart";
            this.button54Outp.UseVisualStyleBackColor = true;
            this.button54Outp.Click += new System.EventHandler(this.button54Outp_Click);
            // 
            // ixApp_fileDialog
            // 
            this.ixApp_fileDialog.Filter = "bin files (*.bin)|*.bin";
            this.ixApp_fileDialog.Title = "Application binary";
            // 
            // ixBoot_fileDialog
            // 
            this.ixBoot_fileDialog.Filter = "bin files (*.bin)|*.bin";
            this.ixBoot_fileDialog.Title = "Bootloader binary";
            // 
            // AppWinIx3
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(760, 534);
            this.Controls.Add(this.labelNodeId);
            this.Controls.Add(this.maskedTextBox4);
            this.Controls.Add(this.labelCanStatus);
            this.Controls.Add(this.labelNmt);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.tabControl1);
            this.Name = "AppWinIx3";
            this.Text = "IxTool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AppWinIx3_FormClosing);
            this.Load += new System.EventHandler(this.AppWinIx3_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabPage10.ResumeLayout(false);
            this.tabPage10.PerformLayout();
            this.groupBoxCan.ResumeLayout(false);
            this.groupBoxCan.PerformLayout();
            this.groupBoxUpgrade.ResumeLayout(false);
            this.groupBoxUpgrade.PerformLayout();
            this.tabPageInfo.ResumeLayout(false);
            this.tabPageInfo.PerformLayout();
            this.tabPageCalibration.ResumeLayout(false);
            this.tabPageCalibration.PerformLayout();
            this.tabPageInputs.ResumeLayout(false);
            this.tabPageInputs.PerformLayout();
            this.tabPageOutputs.ResumeLayout(false);
            this.tabPageOutputs.PerformLayout();
            this.groupBoxOutpValue.ResumeLayout(false);
            this.groupBoxOutpValue.PerformLayout();
            this.groupBoxOutpDigital.ResumeLayout(false);
            this.groupBoxOutpDigital.PerformLayout();
            this.groupBoxOutpNmt.ResumeLayout(false);
            this.groupBoxOutpNmt.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelNodeId;
        private System.Windows.Forms.MaskedTextBox maskedTextBox4;
        private System.Windows.Forms.Label labelCanStatus;
        private System.Windows.Forms.Label labelNmt;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage10;
        private System.Windows.Forms.GroupBox groupBoxCan;
        private System.Windows.Forms.Label labelCanDriver;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Label labelBaudrate;
        private System.Windows.Forms.ComboBox comboBox21;
        private System.Windows.Forms.Button button69;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.CheckBox checkBoxBootupAuto;
        private System.Windows.Forms.GroupBox groupBoxUpgrade;
        private System.Windows.Forms.Label labelAppFile;
        private System.Windows.Forms.TextBox textBox8;
        private System.Windows.Forms.Button button23;
        private System.Windows.Forms.Button button21;
        private System.Windows.Forms.Label labelAppVerFromFile;
        private System.Windows.Forms.Label labelBootFile;
        private System.Windows.Forms.TextBox textBox9;
        private System.Windows.Forms.Button button24;
        private System.Windows.Forms.Button button18;
        private System.Windows.Forms.Label labelBootVerFromFile;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.TabPage tabPageInfo;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label labelIx;
        private System.Windows.Forms.Button buttonDiagnostics;
        private System.Windows.Forms.Button buttonIcmInfo;
        private System.Windows.Forms.TabPage tabPageCalibration;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.Button button9;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.TabPage tabPageInputs;
        private System.Windows.Forms.Label labelInpPort;
        private System.Windows.Forms.ComboBox comboBox6Inp;
        private System.Windows.Forms.Label labelInpMode;
        private System.Windows.Forms.ComboBox comboBox5Inp;
        private System.Windows.Forms.Label labelInpResist;
        private System.Windows.Forms.ComboBox comboBox7Inp;
        private System.Windows.Forms.Button button2Inp;
        private System.Windows.Forms.Button button4Inp;
        private System.Windows.Forms.Button button3Inp;
        private System.Windows.Forms.Button button5Inp;
        private System.Windows.Forms.TextBox textBox24Inp;
        private System.Windows.Forms.Button button6Inp;
        private System.Windows.Forms.TextBox textBox34Inp;
        private System.Windows.Forms.TabPage tabPageOutputs;
        private System.Windows.Forms.Label labelOutpPort;
        private System.Windows.Forms.ComboBox comboBox3Outp;
        private System.Windows.Forms.Label labelOutpMode;
        private System.Windows.Forms.ComboBox comboBox4Outp;
        private System.Windows.Forms.Label labelOutp11;
        private System.Windows.Forms.TextBox textBox11Outp;
        private System.Windows.Forms.Label labelOutp13;
        private System.Windows.Forms.TextBox textBox13Outp;
        private System.Windows.Forms.Label labelOutp14;
        private System.Windows.Forms.TextBox textBox14Outp;
        private System.Windows.Forms.Label labelOutp20;
        private System.Windows.Forms.TextBox textBox20Outp;
        private System.Windows.Forms.Label labelOutp21;
        private System.Windows.Forms.TextBox textBox21Outp;
        private System.Windows.Forms.Label labelOutp25;
        private System.Windows.Forms.TextBox textBox25Outp;
        private System.Windows.Forms.Label labelOutp26;
        private System.Windows.Forms.TextBox textBox26Outp;
        private System.Windows.Forms.Label labelOutp27;
        private System.Windows.Forms.TextBox textBox27Outp;
        private System.Windows.Forms.Button button26Outp;
        private System.Windows.Forms.Button button42Outp;
        private System.Windows.Forms.Button button43Outp;
        private System.Windows.Forms.GroupBox groupBoxOutpValue;
        private System.Windows.Forms.HScrollBar hScrollBar1Outp;
        private System.Windows.Forms.TextBox textBox17Outp;
        private System.Windows.Forms.Button button28Outp;
        private System.Windows.Forms.Button button64Outp;
        private System.Windows.Forms.Button button44Outp;
        private System.Windows.Forms.GroupBox groupBoxOutpDigital;
        private System.Windows.Forms.Button button31Outp;
        private System.Windows.Forms.Button button32Outp;
        private System.Windows.Forms.GroupBox groupBoxOutpNmt;
        private System.Windows.Forms.Button button29Outp;
        private System.Windows.Forms.Button button30Outp;
        private System.Windows.Forms.Button button54Outp;
        private System.Windows.Forms.OpenFileDialog ixApp_fileDialog;
        private System.Windows.Forms.OpenFileDialog ixBoot_fileDialog;
    }
}
