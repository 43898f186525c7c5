/*
 * Lets the user send NMT commands to one CANopen node and shows the states that nodes report back.
 * The constructor builds the controls, fills the grid and hooks NmtStateFromBus into the shared
 * CanOpenHandler, and closing the form unhooks it again. Each command button goes to a handler
 * that checks the CAN link, reads the target id and calls SendNMTMessage. Reported states cross
 * from the handler's thread to the form's thread through BeginInvoke and land in UpdateNMTState.
 * UpdateNMTState rewrites one grid row and the boots array that the form holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CANopentool
{
    /// <summary>
    /// Form that sends NMT commands to the node id taken from IdInUi and shows one grid row per
    /// node id 1..127 with its last reported state and boot count.
    /// </summary>
    public class CANopenNmtView : Form
    {
        /// <summary>
        /// InitializeComponent never assigns this container, so Dispose skips it and only the base
        /// class disposes the controls.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private GroupBox groupBox1;
        private Label label86;
        private Button button1;
        private DataGridView dataGridView3;
        private DataGridViewTextBoxColumn Nodeid;
        private DataGridViewTextBoxColumn NMTState;
        private DataGridViewTextBoxColumn bootups;
        private Button NMTResetCommButton;
        private Button NMTPreopButton;
        private Button NMTResetButton;
        private Button NMTOPButton;
        private Button NMTStoppedButton;
        /// <summary>
        /// Boot counters indexed by node id minus one, so index 0 is node 1 and index 126 is node
        /// 127; an id outside 1..127 throws in UpdateNMTState.
        /// </summary>
        private long[] boots = new long[127];
        /// <summary>
        /// Copied once in InitView; every send call and the state hook use this copy.
        /// </summary>
        private CanOpenHandler canOpenHandler;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid columns are added in the order Nodeid, NMTState, bootups, which the
        /// three-element row arrays in UpdateNMTState must match. groupBox1 is added last, which
        /// places it behind the buttons in the z-order.
        /// </summary>
        private void InitializeComponent()
        {
            groupBox1 = new System.Windows.Forms.GroupBox();
            label86 = new System.Windows.Forms.Label();
            button1 = new System.Windows.Forms.Button();
            dataGridView3 = new System.Windows.Forms.DataGridView();
            Nodeid = new System.Windows.Forms.DataGridViewTextBoxColumn();
            NMTState = new System.Windows.Forms.DataGridViewTextBoxColumn();
            bootups = new System.Windows.Forms.DataGridViewTextBoxColumn();
            NMTResetCommButton = new System.Windows.Forms.Button();
            NMTPreopButton = new System.Windows.Forms.Button();
            NMTResetButton = new System.Windows.Forms.Button();
            NMTOPButton = new System.Windows.Forms.Button();
            NMTStoppedButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)dataGridView3).BeginInit();
            SuspendLayout();
            // 
            // groupBox1
            // 
            groupBox1.Location = new System.Drawing.Point(3, 0);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new System.Windows.Forms.Padding(0);
            groupBox1.Size = new System.Drawing.Size(516, 475);
            groupBox1.TabIndex = 5;
            groupBox1.TabStop = false;
            // 
            // label86
            // 
            label86.AutoSize = true;
            label86.Location = new System.Drawing.Point(12, 85);
            label86.Name = "label86";
            label86.Size = new System.Drawing.Size(41, 13);
            label86.TabIndex = 27;
            label86.Text = "label86";
            // 
            // button1
            // 
            button1.Location = new System.Drawing.Point(385, 443);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(124, 25);
            button1.TabIndex = 26;
            button1.Text = "Clear";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new System.EventHandler(button1_Click_1);
            // 
            // dataGridView3
            // 
            dataGridView3.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView3.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { Nodeid, NMTState, bootups });
            dataGridView3.Location = new System.Drawing.Point(136, 16);
            dataGridView3.Name = "dataGridView3";
            dataGridView3.Size = new System.Drawing.Size(373, 418);
            dataGridView3.TabIndex = 25;
            // 
            // Nodeid
            // 
            Nodeid.HeaderText = "Node ID";
            Nodeid.Name = "Nodeid";
            // 
            // NMTState
            // 
            NMTState.HeaderText = "NMT State";
            NMTState.Name = "NMTState";
            NMTState.ReadOnly = true;
            // 
            // bootups
            // 
            bootups.HeaderText = "Boot Messages";
            bootups.Name = "bootups";
            // 
            // NMTResetCommButton
            // 
            NMTResetCommButton.Location = new System.Drawing.Point(6, 46);
            NMTResetCommButton.Name = "NMTResetCommButton";
            NMTResetCommButton.Size = new System.Drawing.Size(109, 27);
            NMTResetCommButton.TabIndex = 24;
            NMTResetCommButton.Text = "Reset Comm";
            NMTResetCommButton.UseVisualStyleBackColor = true;
            NMTResetCommButton.Click += new System.EventHandler(NMTResetCommButton_Click);
            // 
            // NMTPreopButton
            // 
            NMTPreopButton.Location = new System.Drawing.Point(6, 104);
            NMTPreopButton.Name = "NMTPreopButton";
            NMTPreopButton.Size = new System.Drawing.Size(109, 27);
            NMTPreopButton.TabIndex = 20;
            NMTPreopButton.Text = "Pre Operational";
            NMTPreopButton.UseVisualStyleBackColor = true;
            NMTPreopButton.Click += new System.EventHandler(NMTPreopButton_Click);
            // 
            // NMTResetButton
            // 
            NMTResetButton.Location = new System.Drawing.Point(6, 14);
            NMTResetButton.Name = "NMTResetButton";
            NMTResetButton.Size = new System.Drawing.Size(109, 27);
            NMTResetButton.TabIndex = 23;
            NMTResetButton.Text = "Reset";
            NMTResetButton.UseVisualStyleBackColor = true;
            NMTResetButton.Click += new System.EventHandler(NMTResetButton_Click);
            // 
            // NMTOPButton
            // 
            NMTOPButton.Location = new System.Drawing.Point(6, 136);
            NMTOPButton.Name = "NMTOPButton";
            NMTOPButton.Size = new System.Drawing.Size(109, 27);
            NMTOPButton.TabIndex = 21;
            NMTOPButton.Text = "Operational";
            NMTOPButton.UseVisualStyleBackColor = true;
            NMTOPButton.Click += new System.EventHandler(NMTOPButton_Click);
            // 
            // NMTStoppedButton
            // 
            NMTStoppedButton.Location = new System.Drawing.Point(6, 169);
            NMTStoppedButton.Name = "NMTStoppedButton";
            NMTStoppedButton.Size = new System.Drawing.Size(109, 27);
            NMTStoppedButton.TabIndex = 22;
            NMTStoppedButton.Text = "Stopped";
            NMTStoppedButton.UseVisualStyleBackColor = true;
            NMTStoppedButton.Click += new System.EventHandler(NMTStoppedButton_Click);
            // 
            // CANopenNmtView
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6.0F, 13.0F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(528, 485);
            Controls.Add(label86);
            Controls.Add(button1);
            Controls.Add(dataGridView3);
            Controls.Add(NMTResetCommButton);
            Controls.Add(NMTPreopButton);
            Controls.Add(NMTResetButton);
            Controls.Add(NMTOPButton);
            Controls.Add(NMTStoppedButton);
            Controls.Add(groupBox1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "CANopenNmtView";
            Text = "CANopenNmtView";
            ((System.ComponentModel.ISupportInitialize)dataGridView3).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }

        #region Methods

        public CANopenNmtView()
        {
            InitializeComponent();
            // InitView reads CommandRequestSource.CANopenHandler, so that handler must be set
            // before this form is constructed; a later change is not picked up.
            InitView();
	    }

        #endregion

        #region Properties

        /// <summary>
        /// Read fresh on each click, so a command goes to whatever id CommandRequestSource holds at
        /// that moment; no range check is made here.
        /// </summary>
        uint IdInUi
        {
            get
            {
               return CommandRequestSource.IdInUi;
            }
        }

        #endregion

        #region Member functions
        void InitView()
	{
	    	canOpenHandler = CommandRequestSource.CANopenHandler;
		label86.Visible = false;
		NmtNodeManagementStatePage_PerformDataGridPopulationInit();
		// The handler reports NMT states from its receive thread; the grid is updated on this
		// form's thread.
		canOpenHandler.NmtStateD = NmtStateFromBus;
		// Clearing the hook on close stops the handler from calling into a form that no longer
		// exists.
		FormClosed += delegate { canOpenHandler.NmtStateD = null; };
	}

	void NmtStateFromBus(int id, int state)
	{
		// Without a window handle, BeginInvoke would throw, so reports that arrive before the
		// handle exists or after it is destroyed are dropped, not queued.
		if (IsHandleCreated)
		{
			// BeginInvoke queues the call and returns at once, so the handler's thread never waits
			// on the form's thread.
			BeginInvoke(new CanOpenHandler.UpdateNMTState(UpdateNMTState), id, state);
		}
	}

	void NmtNodeManagementStatePage_Init()
	{
		label86.Visible = false;
	}

	/// <summary>
	/// Grid rows must exist before UpdateNMTState is called, because it addresses rows by id minus
	/// one; this fills exactly 127 rows in node id order.
	/// </summary>
	void NmtNodeManagementStatePage_PerformDataGridPopulationInit()
	{

		for(int loop = 1; loop <= 127; loop++)
		{
			// Only two cells are given, so the boot count cell stays empty until the node's first
			// update; for example, loop 1 makes row 0 read "1", "Unknown".
			dataGridView3.Rows.Add(new object[] { loop.ToString(), "Unknown" });
		}
	}


	void NmtNodeManagementStatePage_SetToOperartional_Click()
	{
		// All five command handlers share this guard: if CAN is not ready, the user gets a message
		// and nothing is sent.
		if (canOpenHandler.IsInitialized() == false)
		{
			MessageBox.Show("CAN not initialized!");
			return;
		}
		uint nodeId = IdInUi;
		// Each NMT handler differs only in the command byte: 0x01 operational, 0x80
		// pre-operational, 0x02 stopped, 0x81 reset, 0x82 reset communication.
		uint nmtCommand = (uint)CANopenMasterCmd.EnterOperational;
		canOpenHandler.SendNMTMessage(nmtCommand, nodeId);
	}

	void NmtNodeManagementStatePage_SetToPreOperartional_Click()
	{
		if (canOpenHandler.IsInitialized() == false)
		{
			MessageBox.Show("CAN not initialized!");
			return;
		}
		uint nodeId = IdInUi;
		uint nmtCommand = (uint)CANopenMasterCmd.EnterPreOperational;
		canOpenHandler.SendNMTMessage(nmtCommand, nodeId);
	}

	void NmtNodeManagementStatePage_Stopped_Click()
	{
		if (canOpenHandler.IsInitialized() == false)
		{
			MessageBox.Show("CAN not initialized!");
			return;
		}
		uint nodeId = IdInUi;
		uint nmtCommand = (uint)CANopenMasterCmd.EnterStop;
		canOpenHandler.SendNMTMessage(nmtCommand, nodeId);
	}

	void NmtNodeManagementStatePage_Reset_Click()
	{
		if (canOpenHandler.IsInitialized() == false)
		{
			MessageBox.Show("CAN not initialized!");
			return;
		}
		uint nodeId = IdInUi;
		uint nmtCommand = (uint)CANopenMasterCmd.ResetNode;
		canOpenHandler.SendNMTMessage(nmtCommand, nodeId);
	}

	void NmtNodeManagementStatePage_ResetCommunication_Click()
	{
		if (canOpenHandler.IsInitialized() == false)
		{
			MessageBox.Show("CAN not initialized!");
			return;
		}
		uint nodeId = IdInUi;
		uint nmtCommand = (uint)CANopenMasterCmd.ResetCommunication;
		canOpenHandler.SendNMTMessage(nmtCommand, nodeId);
	}

	/// <summary>
	/// State codes follow the heartbeat values: 0 boot-up, 4 stopped, 5 operational, 0x7F
	/// pre-operational; any other value shows as Unknown.
	/// </summary>
	public void UpdateNMTState(int id, int state)
	{
		// Index 0 holds the id, 1 the state text and 2 the boot count, in column order.
		String[] rowvalue = new string[3];
		rowvalue[0] = id.ToString();
		switch (state)
		{
			case 0:
				rowvalue[1] = "Boot";
				// Only a boot-up state increments the counter, so repeated heartbeats in other
				// states leave the count unchanged.
				boots[id-1]++;
				break;
			case 4:
				rowvalue[1] = "Stopped";
				break;
			case 5:
				rowvalue[1] = "Operational";
				break;
			case 0x7F:
				rowvalue[1] = "Pre-operational";
				break;
			default:
				rowvalue[1] = "Unknown";
				break;
		}

		// The count is written for every state. For example, a node that booted twice and then
		// reports 5 shows Operational, 2.
		rowvalue[2] = boots[id-1].ToString();

		// Overwrites the row in place; id must be 1..127 or the row index throws.
		dataGridView3.Rows[id-1].SetValues(rowvalue);
	}

	/// <summary>
	/// Writes state 0x01, which falls to the default branch, so every row reads Unknown; boot
	/// counts are not reset and keep their values.
	/// </summary>
	void NmtNodeManagementStatePage_GridClearClick()
	{
		// Runs on the form's thread and, like the bus updates, replaces all three cells of each
		// row.
		for(int i = 1; i <= 127; i++)
			UpdateNMTState(i, 0x01);		// 0x01 Unknown
	}


        private void groupBox4_Enter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// button1 is the Clear button, so this resets the state column of the grid.
        /// </summary>
        private void button1_Click_1(object sender, EventArgs e)
        {
            NmtNodeManagementStatePage_GridClearClick();
        }

        /// <summary>
        /// These click handlers only forward to the command methods above, so the button wiring
        /// stays separate from the sending logic.
        /// </summary>
        private void NMTResetButton_Click(object sender, EventArgs e)
        {
            NmtNodeManagementStatePage_Reset_Click();
        }

        private void NMTResetCommButton_Click(object sender, EventArgs e)
        {
            NmtNodeManagementStatePage_ResetCommunication_Click();
        }

        private void NMTPreopButton_Click(object sender, EventArgs e)
        {
            NmtNodeManagementStatePage_SetToPreOperartional_Click();
        }

        private void NMTOPButton_Click(object sender, EventArgs e)
        {
            NmtNodeManagementStatePage_SetToOperartional_Click();
        }

        private void NMTStoppedButton_Click(object sender, EventArgs e)
        {
            NmtNodeManagementStatePage_Stopped_Click();
        }
        #endregion
    }
}
