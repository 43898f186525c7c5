/*
 * Callers set the write-only title, brief and bulk text before showing the dialog. The constructor
 * builds and places every control in code. Anchors keep the brief line and text box stretching
 * with the form, and keep the OK button pinned to the bottom right.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ErrorOutNamespace
{
    /// <summary>
    /// The dialog ErrorOut shows for one error report: a title, a brief line and the bulk text.
    /// </summary>
    public class ErrorReportForm : Form
    {
        private Label labelBrief;
        private TextBox textBoxBulk;
        private Button buttonOk;

        public ErrorReportForm()
        {
            this.labelBrief = new Label();
            this.textBoxBulk = new TextBox();
            this.buttonOk = new Button();
            // Layout is suspended while all controls are set up, and resumed once at the end.
            this.SuspendLayout();
            this.labelBrief.AutoSize = false;
            this.labelBrief.Font = new Font(this.Font, FontStyle.Bold);
            this.labelBrief.Location = new Point(12, 12);
            this.labelBrief.Size = new Size(560, 24);
            this.labelBrief.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.textBoxBulk.Multiline = true;
            this.textBoxBulk.ReadOnly = true;
            this.textBoxBulk.ScrollBars = ScrollBars.Both;
            this.textBoxBulk.Location = new Point(12, 42);
            this.textBoxBulk.Size = new Size(560, 200);
            this.textBoxBulk.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.buttonOk.Text = "OK";
            // Because of DialogResult.OK, a click closes the modal dialog with OK. AcceptButton
            // lets Enter do the same.
            this.buttonOk.DialogResult = DialogResult.OK;
            // The button's default width of 75 puts its right edge at 497 + 75 = 572, level with
            // the text box (12 + 560). Its default height of 23 ends it at 275, 12 above the 287
            // client height.
            this.buttonOk.Location = new Point(497, 252);
            this.buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.AcceptButton = this.buttonOk;
            this.ClientSize = new Size(584, 287);
            this.Controls.Add(this.labelBrief);
            this.Controls.Add(this.textBoxBulk);
            this.Controls.Add(this.buttonOk);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }

        public string TitleInfo
        {
            set { this.Text = value; }
        }

        public string BriefInfo
        {
            set { this.labelBrief.Text = value; }
        }

        public string BulkInfo
        {
            set { this.textBoxBulk.Text = value; }
        }

        /// <summary>
        /// Shows the report modally, above every other window.
        /// </summary>
        public DialogResult ShowDialogTopMost()
        {
            // TopMost is set before ShowDialog, which blocks until the dialog is closed.
            this.TopMost = true;
            return this.ShowDialog();
        }
    }
}
