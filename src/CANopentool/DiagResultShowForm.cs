/*
 * Shows a block of diagnostic text in a resizable, non-modal window with a large monospaced
 * multiline text box. ShowIt builds the form, stores the text through BulkInfoSrc, and the setter
 * splits it into lines so LineInfoCount can decide whether scroll bars are needed. It then copies
 * the text into the box and shows the window without waiting for it to close; a double-click on
 * the box turns on both scroll bars.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CANopentool
{
    public class DiagResultShowForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private TextBox textBox1;
        private static int m_addSomeOfMyIrrelevantTestInfoOn = -1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DiagResultShowForm));
            textBox1 = new TextBox();
            SuspendLayout();
            // 
            // textBox1
            // 
            textBox1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            textBox1.Font = new Font("Courier New", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            textBox1.Location = new Point(20, 17);
            textBox1.Margin = new Padding(5, 4, 5, 4);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(857, 300);
            textBox1.TabIndex = 0;
            textBox1.MouseDoubleClick += new MouseEventHandler(textBox1_MouseDoubleClick);
            // 
            // DiagResultShowForm
            // 
            AutoScaleDimensions = new SizeF(10F, 18F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 335);
            Controls.Add(textBox1);
            Font = new Font("Courier New", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            Margin = new Padding(5, 4, 5, 4);
            Name = "DiagResultShowForm";
            SizeGripStyle = SizeGripStyle.Show;
            Text = "DiagResultShowForm";
            ResumeLayout(false);
            PerformLayout();

        }

        #region Methods

        public DiagResultShowForm()
        {
            InitializeComponent();
            // Replaces the designer title set in InitializeComponent, so it must stay after that
            // call.
            Text = "Diagnostic IX values";
        }

        public static void ShowIt(string info)
        {
            var frm = new DiagResultShowForm();
            // A null text becomes empty so the line split and the text box both receive a string.
            if (info == null)
                info = "";

            if (AddSomeOfMyIrrelevantTestInfoOn)
                AddSomeOfMyIrrelevantTestInfo(ref info);

            frm.BulkInfoSrc = info;

            int lineInfoCount = frm.LineInfoCount;
            // More than 16 line entries turn on scroll bars before the text is set; the later
            // assignment wins, so the box ends with both bars. A trailing line break adds an empty
            // entry, so sixteen lines that each end in CRLF count as 17.
            if (lineInfoCount > 16)
            {
                frm.textBox1.ScrollBars = ScrollBars.Vertical;
                frm.textBox1.ScrollBars = ScrollBars.Both;
            }
            frm.textBox1.Text = info;
            frm.Show();
        }

        static void AddSomeOfMyIrrelevantTestInfo(ref string info)
        {
            if (!AddSomeOfMyIrrelevantTestInfoOn)
                return;

            info += "\r\nTest01" +
                "\r\nTest02" +
                "\r\nTest03" +
                "\r\nTest04" +
                "\r\nTest05" +
                "\r\nTest06" +
                "\r\n" +
                "\r\n                               " + 
                "\r\n     <º))))><     ><((((º>     " + 
                "\r\n                               " + 
                "\r\nTest0A" +
                "\r\nTest0B" +
                "\r\nTest0C" +
            "\r\n";
        }

        static bool AddSomeOfMyIrrelevantTestInfoOn
        {
            // -1 marks the flag as unread; the first read turns it into 0, and only a nonzero
            // value reports true, so with the shown initial value the extra test lines are not
            // appended.
            get
            {
                if (m_addSomeOfMyIrrelevantTestInfoOn == -1)
                    m_addSomeOfMyIrrelevantTestInfoOn = 0;
                return m_addSomeOfMyIrrelevantTestInfoOn != 0;
            }
        }
        #endregion

        #region Properties


        public string m_bulkInfoSrc;
        public string BulkInfoSrc
        {
            get
            {
                // Never returns null, even before the setter has run.
                if (m_bulkInfoSrc == null)
                    m_bulkInfoSrc = "";
                return m_bulkInfoSrc;
            }
            set
            {
                m_bulkInfoSrc = value;
                SetLineInfo(value);
            }
        }

        void SetLineInfo(string infoToShow)
        {
            string showInfo = infoToShow == null ? "" : infoToShow;
            // CRLF is folded to LF first so each Windows line break counts once; e.g. "a\r\nb"
            // splits into two entries, while a lone CR is not a separator.
            string lineInfoStr = showInfo.Replace("\r\n", "\n");
            List<string> lineInfo = new List<string>(lineInfoStr.Split(new char[] { '\n' }));
            m_lineInfo = lineInfo;
        }

        List<string> m_lineInfo;
        int LineInfoCount
        {
            get
            {
                return m_lineInfo == null ? 0 : m_lineInfo.Count;
            }
        }

        #endregion

        private void textBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Gives scroll bars to a box that ShowIt left without them, for example text of 16
            // lines or fewer.
            textBox1.ScrollBars = ScrollBars.Both;
        }
    }
}
