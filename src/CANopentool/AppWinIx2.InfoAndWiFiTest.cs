/*
 * Links the form's designer events to page handlers and holds two workflows. A diagnostics read
 * starts a 1 s Windows Forms timer, then asks canOpenHandler for the data with a ready callback
 * and an alive callback: alive restarts the timer, ready stops it and shows the result, and a
 * timer tick shows a TIMEOUT text instead. The WiFi test page runs worker threads that listen on
 * UDP port 7777, decode 23-byte measurement frames and write reports into richTextBox3. A cycle
 * test switches a bench power supply through a serial port and counts frames received after each
 * power-up. Those threads share the serrunning flag with the stop button, and receive callbacks
 * pass frame validity to polling loops through messageReceived.
 */
namespace CANopentool
{
   using System.Net;
   using System.Net.Sockets;
   using System;
   using System.Linq;
   using System.Windows.Forms;
   using System.Threading;
   using Ixxat.Vci4;
   using Ixxat.Vci4.Bal;
   using Ixxat.Vci4.Bal.Can;
   
   
   using System.Net.NetworkInformation;

   using System.IO.Ports;
   using CrossFireIXTool;
   using System.ComponentModel;

   public partial class AppWinIx2 : Form, IMessageFilter
   {
	  /// <summary>
	  /// Creates the ready delegate once and caches it in m_diagRequestReadyAction, so every
	  /// diagnostics request gets the same delegate instance.
	  /// </summary>
	  private DiagRequestReadyAction DiagRequestReadyAction
	  {
	     get
	     {
		if(m_diagRequestReadyAction == null)
		{
		   m_diagRequestReadyAction = new DiagRequestReadyAction(OnDiagRequestReadyAction);
		}
		return m_diagRequestReadyAction;
	     }
	  }

	  /// <summary>
	  /// UI-side counterpart of the ready delegate. OnDiagRequestReadyAction passes it to
	  /// BeginInvoke, so the result is shown on the form's thread.
	  /// </summary>
	  private DiagRequestReadyAction DiagRequestReadyActionUi
	  {
	     get
	     {
		if(m_diagRequestReadyActionUi == null)
		{
		   m_diagRequestReadyActionUi = new DiagRequestReadyAction(OnDiagRequestReadyActionUi);
		}
		return m_diagRequestReadyActionUi;
	     }
	  }

	  /// <summary>
	  /// Cached alive delegate handed to canOpenHandler.ReadIxDiagInfo. Each alive notification
	  /// pushes the 1 s timeout further out.
	  /// </summary>
	  private DiagRequestAliveAction DiagRequestAliveAction
	  {
	     get
	     {
		if(m_diagRequestAliveAction == null)
		{
		   m_diagRequestAliveAction = new DiagRequestAliveAction(OnDiagRequestAliveAction);
		}
		return m_diagRequestAliveAction;
	     }
	  }


	  private DiagRequestAliveAction DiagRequestAliveActionUi
	  {
	     get
	     {
		if(m_diagRequestAliveActionUi == null)
		{
		   m_diagRequestAliveActionUi = new DiagRequestAliveAction(OnDiagRequestAliveActionUi);
		}
		return m_diagRequestAliveActionUi;
	     }
	  }

	  private void OnDiagRequestAliveActionUi()
	  {
	     // The timer restart is repeated here on the UI thread after the CAN-side call has already
	     // queued one, so the timeout counts from the latest alive signal.
	     if(DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestAliveActionUi()");
	     StartDiagRequsetTimeoutTimer();
	  }

	  /// <summary>
	  /// Runs on the CAN side. It has the 1 s timeout restarted on the UI thread, then marshals to
	  /// the UI thread, which restarts it again there.
	  /// </summary>
	  private void OnDiagRequestAliveAction()
	  {
	     if(DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestAliveAction()");
	     StartDiagRequsetTimeoutTimer();
	     this.BeginInvoke(DiagRequestAliveActionUi);
	  }

	  private void OnDiagRequestReadyAction(string diagRes)
	  {
	     // Stops the timeout before the result is queued, so a tick that is still pending cannot
	     // show TIMEOUT after a real result.
	     if(DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestReadyAction() {0}", diagRes);
	     KillDiagRequsetTimeoutTimer();
	     // BeginInvoke passes diagRes as the single argument of OnDiagRequestReadyActionUi.
	     this.BeginInvoke(this.DiagRequestReadyActionUi, diagRes);
	  }

	  /// <summary>
	  /// Caches one EventHandler instance, so the delegate added to Tick is always the same object.
	  /// </summary>
	  private EventHandler DiagRequsetTimeoutTimerHandler
	  {
	     get
	     {
		if(m_diagRequsetTimeoutTimerHandler == null)
		{
		   m_diagRequsetTimeoutTimerHandler = OnDiagRequestTimeoutTimer_Tick;
		}
		return m_diagRequsetTimeoutTimerHandler;
	     }
	  }

	  /// <summary>
	  /// Reuses the existing timer if there is one. Stopping and starting it again resets it, and
	  /// KillDiagRequsetTimeoutTimer disposes it, so the next start creates a new one.
	  /// </summary>
	  private void StartDiagRequsetTimeoutTimer()
	  {
	     // A System.Windows.Forms.Timer raises Tick on the thread whose message loop created it.
	     // Calls from the CAN side are therefore reposted to the UI thread, and this call returns
	     // without touching the timer.
	     if(this.InvokeRequired)
	     {
		this.BeginInvoke(new MethodInvoker(StartDiagRequsetTimeoutTimer));
		return;
	     }
	     if(m_diagRequsetTimeoutTimer == null)
	     {
		System.Windows.Forms.Timer newDiagRequsetTimeoutTimer = new System.Windows.Forms.Timer();
		const int INTERVAL_MSEC = 1000;
		newDiagRequsetTimeoutTimer.Interval = INTERVAL_MSEC;
		newDiagRequsetTimeoutTimer.Tick += DiagRequsetTimeoutTimerHandler;
		m_diagRequsetTimeoutTimer = newDiagRequsetTimeoutTimer;
	     }
	     // Calling Stop before Start restarts the full 1000 ms interval on a timer that is already
	     // running. For example, an alive signal 900 ms into a request moves the deadline to 1900
	     // ms.
	     m_diagRequsetTimeoutTimer.Stop();
	     m_diagRequsetTimeoutTimer.Start();
	  }

	  private void OnDiagRequestTimeoutTimer_Tick(Object sender, EventArgs e)
	  {
	     if(DiagnosticReqInfo.TraceOn)  Console.WriteLine("OnDiagRequestTimeoutTimer_Tick()");
	     // The timer is disposed first, so it fires only once per request; the timeout text is
	     // then shown in the result form.
	     KillDiagRequsetTimeoutTimer();

	     var diagRes = "TIMEOUT   \r\n" +
		"Request reading IX diagnostic data";
	     DiagResultShowForm.ShowIt(diagRes);
	  }

	  private void OnDiagRequestReadyActionUi(string diagRes)
	  {
	     if(DiagnosticReqInfo.TraceOn) Console.WriteLine("OnDiagRequestReadyAction() {0}", diagRes);
	     // This stop runs on the UI thread. It catches a timer started by a queued alive call that
	     // ran after the CAN-side stop.
	     KillDiagRequsetTimeoutTimer();
	     DiagResultShowForm.ShowIt(diagRes);
	  }

	  private void KillDiagRequsetTimeoutTimer()
	  {
	     // Like StartDiagRequsetTimeoutTimer, this reposts itself to the UI thread. It does
	     // nothing when no timer exists, so repeated kills are harmless.
	     if(this.InvokeRequired)
	     {
		this.BeginInvoke(new MethodInvoker(KillDiagRequsetTimeoutTimer));
		return;
	     }
	     if(m_diagRequsetTimeoutTimer == null)
	     {
		return;
	     }
	     m_diagRequsetTimeoutTimer.Stop();
	     m_diagRequsetTimeoutTimer.Dispose();
	     m_diagRequsetTimeoutTimer = null;
	  }

	  private void EnsureBaudrate(int baudrate)
	  {
	     // Sends the new baudrate and a reboot command, then waits 300 ms. CanBaudrate is set to
	     // the new value only after that pause.
	     canOpenHandler.SendCANopenBaudrateAndReboot(baudrate, null);
	     Thread.Sleep(300);
	     CanBaudrate = baudrate;
	  }

	  private void ReadIxDiagInfo()
	  {
	     // The timer starts before the request, so a device that never calls back still ends with
	     // the TIMEOUT result one second later.
	     BeginTestCanVisit();
	     StartDiagRequsetTimeoutTimer();

	     // The ready and alive callbacks come back on the CAN side and go through the marshalling
	     // above before reaching the UI.
	     canOpenHandler.ReadIxDiagInfo(this.DiagRequestReadyAction, this.DiagRequestAliveAction);
	     EndTestCanVisit();
	  }

	  private void ReadIxIcmInfo()
	  {
	     BeginTestCanVisit();
	     // The ICM info read goes to InfoRequestViewWin with IcmDataRead and does not use the
	     // diagnostics timeout.
	     InfoRequestViewWin.ShowIt(RequestForInfoCommand.IcmDataRead);
	     EndTestCanVisit();
	  }

	  /// <summary>
	  /// The numbered button and text-box handlers below only forward to the calibration and WiFi
	  /// page methods that match their captions.
	  /// </summary>
	  private void button3_Click(object sender, EventArgs e)
	  {
	      IX_CalibrationPage_Calibration_0_10V_Click();
	  }

	  private void button4_Click_1(object sender, EventArgs e)
	  {
	      IX_CalibrationPage_CurrentCalibrationInputs_1_4_Click();
	  }

	  private void button5_Click_1(object sender, EventArgs e)
	  {
	      IX_CalibrationPage_CurrentCalibrationInputs_5_8_Click();
	  }

	  private void button6_Click_1(object sender, EventArgs e)
	  {
	      IX_CalibrationPage_CurrentCalibrationInputs_1_8_Click();
	  }

	  private void button7_Click_1(object sender, EventArgs e)
	  {
	      IX_CalibrationPage_Calibration_0_32V_Click();
	  }

	  private void button8_Click_1(object sender, EventArgs e)
	  {
	      IX_CalibrationPage_CalibrationSetAnalogModeClick();
	  }

	  private void button9_Click_1(object sender, EventArgs e)
	  {
	      IX_CalibrationPage_CalibrationSetDigitalModeClick();
	  }

	  private void richTextBox1_TextChanged(object sender, EventArgs e)
	  {
	      IX_CalibrationPage_CalibrationTextBoxTextChanged();
	  }


	  private void IX_SwUpgradeObrenixPage_Choose_LUA_File02()
	  {
	     // Sets the shared wifi_fileDialog filter again on every call, because the other choosers
	     // may have left a different filter on it.
	     this.wifi_fileDialog.Filter = "LUA files (*.lua)|*.lua";
	     if(this.wifi_fileDialog.ShowDialog() ==  DialogResult.OK)
	     {
		this.textBox10.Text =  this.wifi_fileDialog.FileName;
	     }
	  }

	  private void IX_SwUpgradeObrenixPage_Choose_LUA_File03()
	  {
	     this.wifi_fileDialog.Filter = "LUA files (*.lua)|*.lua";
	     if(this.wifi_fileDialog.ShowDialog() ==  DialogResult.OK)
	     {
		this.textBox11.Text =  this.wifi_fileDialog.FileName;
	     }
	  }

	  private void button10_Click(object sender, EventArgs e)
	  {
              WiFiTestPage_WiFiMonitorClick();
	  }

	  private void button11_Click(object sender, EventArgs e)
	  {
	      WiFiTestPage_StartWifiTestClick();
	  }

	  private void button12_Click(object sender, EventArgs e)
	  {
	      WiFiTestPage_WiFiStopClick();
	  }

	  private void button25_Click(object sender, EventArgs e)
	  {
	      WiFiTestPage_GetMacAddressClick();
	  }

	  private void button26_Click(object sender, EventArgs e)
	  {
	      WiFiTestPage_FormatWiFiModuleClick();
	  }

	  private void WiFiTestPage_Init()
	  {
	  }

	  private void WiFiTestPage_OnCloseCleanup()
	  {
	  }



	  /// <summary>
	  /// Decodes a frame as little-endian 16-bit words. Bytes 0xC1, 0xEE give header 0xEEC1, and
	  /// bytes 0x17, 0x00 give datalen 23. It is followed by eight measurement words, then single
	  /// bytes for digin, ocstatus and endMarker at offsets 20, 21 and 22.
	  /// </summary>
	  private WifiMeasureData ByteArrayToWifiMeasureData(Byte[] arrBytes)
	  {
		WifiMeasureData data = new WifiMeasureData();

		try
		{

		   data.header = (ushort)(arrBytes[0] | (arrBytes[1] << 8));
		   data.datalen = (ushort)(arrBytes[2] | (arrBytes[3] << 8));
		   data.data1 = (ushort)(arrBytes[4] | (arrBytes[5] << 8));
		   data.data2 = (ushort)(arrBytes[6] | (arrBytes[7] << 8));
		   data.data3 = (ushort)(arrBytes[8] | (arrBytes[9] << 8));
		   data.data4 = (ushort)(arrBytes[10] | (arrBytes[11] << 8));
		   data.data5 = (ushort)(arrBytes[12] | (arrBytes[13] << 8));
		   data.data6 = (ushort)(arrBytes[14] | (arrBytes[15] << 8));
		   data.data7 = (ushort)(arrBytes[16] | (arrBytes[17] << 8));
		   data.data8 = (ushort)(arrBytes[18] | (arrBytes[19] << 8));
		   data.digin = (char)arrBytes[20];
		   data.ocstatus = (char)arrBytes[21];

		   data.endMarker = (char)arrBytes[22];
		}
		catch(Exception)
		{
		}

		return data;
	  }



	  private void WiFiTestPage_StartWifiTestClick()
	  {
		// Starts a new worker thread on each click. serrunning is set before Start, so WifiTest's
		// loop runs at once.
		WifiMonitorTestThread = new Thread((new ThreadStart(WifiTest)));
		serrunning = true;
		WifiMonitorTestThread.Start();
	  }  

	  private void WiFiTestPage_WiFiStopClick()
	  {
		// Clearing the flag only asks the worker loops to finish. They notice it at their next
		// check, which may come after a sleep or receive window of up to a second.
		serrunning = false;
	  }

	  void WiFiTestPage_GetMacAddressClick()
	  {
		GetMacAddress();
	  }	
	  
	  void GetMacAddress()
	  {
	  	string result = null;

		try
		{
		   // The sequence is a raw 0x555 message, a CAN re-init and a boot message 0x1102 with
		   // argument 5, with 100 ms pauses between steps. The module is then set to "normal" mode
		   // and WifiTimerInterval to 5000.
		   canOpenHandler.SendRawMessage(0x555);
		   Thread.Sleep(100);       
		   ReInitCAN();
		   Thread.Sleep(100);
		   canOpenHandler.SendMessageBoot(0x1102, 5);
		   SetWifiModuleMode("normal");
		   WifiTimerInterval = 5000;
		}
		catch( Exception err)
		{
		    result = err.ToString();
		    // Any exception in this setup ends the whole process with exit code 3. The text kept
		    // in result is not shown.
		    System.Environment.Exit(3);
		}

		string text = richTextBox3.Text;    
		SetRichTextBox3(text + "Get WiFi AP MAC address...\r\n");

		// The WifiLuaHandler is created on first use and reused by the MAC and format actions.
		if(CanWifiLuaHandler == null)
		{
			CanWifiLuaHandler = new WifiLuaHandler(canOpenHandler);
		}

		string res = CanWifiLuaHandler.GetMAC();
		text = richTextBox3.Text;
		SetRichTextBox3(text + res + "\r\n");
	  }	  	   	  
 	  
	  void WiFiTestPage_FormatWiFiModuleClick()
	  {
		string text = richTextBox3.Text;           
		SetRichTextBox3(text + "Format WiFi module...\r\n");
		// DoEvents handles pending messages so the appended status line can paint before the
		// blocking Format call.
		Application.DoEvents();

		if(CanWifiLuaHandler == null)
		{
			CanWifiLuaHandler = new WifiLuaHandler(canOpenHandler);
		}

		string res = CanWifiLuaHandler.Format();
		text = richTextBox3.Text;
		SetRichTextBox3(text + res + "\r\n");
	  }   
 	  
	  
	  private void WiFiTestPage_WiFiMonitorClick()
	  {
		// The monitor thread shares serrunning with the cycle test, so the stop button ends
		// whichever of them is running.
		WifiMonitorThread = new Thread(WifiMonitor);
		serrunning = true;
		WifiMonitorThread.Start();
	  }  

	  public void ReceiveCallbackMon(IAsyncResult ar)
	  {
        try
        {   
	   	// EndReceive writes the sender's address into e through ref; the broadcast endpoint that
	   	// was stored is only the initial value.
	   	UdpClient u = ((UdpState)(ar.AsyncState)).u;
	   	IPEndPoint e = ((UdpState)(ar.AsyncState)).e;
	   	Byte[] receiveBytes = u.EndReceive(ar, ref e);
	   	WifiMeasureData data = ByteArrayToWifiMeasureData(receiveBytes);

		// The receiveBytes.Length check is extra to ReceiveCallback's test, which looks only at
		// header and length.
		if(data.datalen == 23 && data.header == 0xEEC1 && receiveBytes.Length >= 23)
		{
		   messageReceived = true;

		   // A reading of 0 on input 1 is stored and shown as 1.
		   if(data.data1 == 0)
		   {
			data.data1 = 1;
		   }

		   // samples works as a ring buffer per input. sampleCnt runs 0 to 99 and goes back to 0
		   // after 99, so the oldest slot is overwritten once 100 frames have arrived.
		   samples[0,sampleCnt] = data.data1;
		   samples[1,sampleCnt] = data.data2;		//could be done easier but this is easier to debug.
		   samples[2,sampleCnt] = data.data3;
		   samples[3,sampleCnt] = data.data4;
		   samples[4,sampleCnt] = data.data5;
		   samples[5,sampleCnt] = data.data6;
		   samples[6,sampleCnt] = data.data7;
		   samples[7,sampleCnt] = data.data8;

		   
		   sampleCnt++;
		   if(sampleCnt > 99)
		   {
			sampleCnt = 0;
		   }

		
		   for(int i=0;i<8;i++)		//Calculate Maximum deviation.
		   {
			sampleMax[i] = 0;
			// The start value for the minimum is larger than any ushort reading (at most 65535),
			// so the first sample always replaces it.
			sampleMin[i] = 50000000;
			for(int j=0;j<100;j++)
			{
			   if(samples[i,j] > sampleMax[i])
			   {
				sampleMax[i] = samples[i,j];
			   }

			   if(samples[i,j] < sampleMin[i])
			   {
				sampleMin[i] = samples[i,j];
			   }
			}
		   }
	
		   string resultMeasString = "";

		   resultMeasString = "Header: " + data.header + ", len: " + data.datalen + "\r\n";
		   // The deviation is max minus min over all 100 slots of that input. Readings of 120, 135
		   // and 128 give 15 uA.
		   resultMeasString += "Input1: " + data.data1 + "uA (max dev / 100 samples: " + (sampleMax[0] - sampleMin[0]) + " uA" + "\r\n";
		   resultMeasString += "Input2: " + data.data2 + "uA (max dev / 100 samples: " + (sampleMax[1] - sampleMin[1]) + " uA" + "\r\n";
		   resultMeasString += "Input3: " + data.data3 + "uA (max dev / 100 samples: " + (sampleMax[2] - sampleMin[2]) + " uA" + "\r\n";
		   resultMeasString += "Input4: " + data.data4 + "uA (max dev / 100 samples: " + (sampleMax[3] - sampleMin[3]) + " uA" + "\r\n";
		   resultMeasString += "Input5: " + data.data5 + "uA (max dev / 100 samples: " + (sampleMax[4] - sampleMin[4]) + " uA" + "\r\n";
		   resultMeasString += "Input6: " + data.data6 + "uA (max dev / 100 samples: " + (sampleMax[5] - sampleMin[5]) + " uA" + "\r\n";
		   resultMeasString += "Input7: " + data.data7 + "uA (max dev / 100 samples: " + (sampleMax[6] - sampleMin[6]) + " uA" + "\r\n";
		   resultMeasString += "Input8: " + data.data8 + "uA (max dev / 100 samples: " + (sampleMax[7] - sampleMin[7]) + " uA" + "\r\n";
		   resultMeasString += "Digin: " + (int)data.digin + "\r\n";
		   resultMeasString += "OC Status: " + (int)data.ocstatus + "\r\n";

	   	   SetRichTextBoxText(this.richTextBox3, resultMeasString);
		}
		else
		{
		   messageReceived = false;
	   	   SetRichTextBoxText(this.richTextBox3, "Corrupted data");
		}
       	}
	catch(ObjectDisposedException)
	{
		messageReceived = false;
	   	SetRichTextBoxText(this.richTextBox3, "Timeout");
	}
       	catch(Exception err)
       	{
		messageReceived = false;
	   	SetRichTextBoxText(this.richTextBox3, err.ToString());
        }
	  	
	  }

	  private void WifiMonitor()
	  {
		// Port 0 and the broadcast address are only the starting value for the endpoint that
		// EndReceive fills in.
		IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, 0);
		UdpClient udpClient = null;
		UdpState udpState;
		string errstr = null;
		
		while(serrunning)
		{
		   try
		   {
		   	// Each pass binds a new client to port 7777, waits for one frame and closes it again.
		   	// If binding fails, for example because the port is held, the catch shows "No data"
		   	// and the loop tries again at once.
		   	udpClient = new UdpClient(7777);
		   	udpState = new UdpState();
		   	udpState.e = ep;
		   	udpState.u = udpClient;

		   	messageReceived = false;
		   	udpClient.BeginReceive(new AsyncCallback(ReceiveCallbackMon), udpState);

		   	int timeOut = 0;
		   	// Polls every 100 ms for at most 10 rounds, which gives a window of about 1 s. The
		   	// loop leaves as soon as the callback sets messageReceived.
		   	while(!messageReceived && (timeOut < 10))
		   	{
				Thread.Sleep(100);
				timeOut++;
		   	}
		   	udpClient.Close();
		   }
           	   catch(Exception err)
           	   {
				errstr = err.ToString();
			   	SetRichTextBoxText(this.richTextBox3, "No data");
           	   }
		}

		if(udpClient != null)
		  udpClient.Close();

	   	SetRichTextBoxText(this.richTextBox3, "Monitoring Stopped");
	  //Where: 
	  //0xEEC1 is header
	  //0x0017 is total length of frame in bytes
	  //Y = Digin
	  //Y = OCstatus

	  //values from WiFIS device in uA.
	  }
	    /// <summary>
	    /// Frame check used by the cycle test. It only sets messageReceived, true for header 0xEEC1
	    /// with datalen 23, and displays nothing.
	    /// </summary>
	    public void ReceiveCallback(IAsyncResult ar)
	    {
			string errstr = null;

	      try
           	{
	   		UdpClient u = ((UdpState)(ar.AsyncState)).u;
	   		IPEndPoint e = ((UdpState)(ar.AsyncState)).e;
	   		Byte[] receiveBytes = u.EndReceive(ar, ref e);
	   		WifiMeasureData data = ByteArrayToWifiMeasureData(receiveBytes);

			if((data.datalen == 23) && (data.header == 0xEEC1))
			{
			   messageReceived = true;
			}
			else
			{
			   messageReceived = false;
			}

           	}
	   catch(ObjectDisposedException)
       	   {
			messageReceived = false;
	   }
       	   catch(Exception err)
       	   {
			errstr = err.ToString();
			messageReceived = false;
        }
	  }
	  
	  private void WifiTest()
	  {
		int testsFailed = 0;
		int testsOk = 0;
		IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, 0);

	   	SetLabelText(label19, "Tests ok: ");
	   	SetLabelText(label20, "Tests failed: ");

		UdpClient udpClient;
		int WifiWaitForBoot = 120;
		int PSType = 0;
		int waitForNext = 60;
		try
		{
			// Both waits are in seconds. If either text box fails to parse, or reading the combo
			// box throws, all three settings go back to 120, 60 and type 0 together.
			WifiWaitForBoot = Convert.ToInt32(textBox12.Text);
			waitForNext = Convert.ToInt32(textBox13.Text);
			PSType = comboBox20.SelectedIndex;
		}
		catch(Exception)
		{
			WifiWaitForBoot = 120;
			waitForNext = 60;
			PSType = 0;
		}


		// textBox5 holds the serial port name. A null return means the open failed and the message
		// box has been shown, so the test ends and clears serrunning.
		SerialPort comPort = InitializeComPort(textBox5.Text, PSType);

		if(comPort == null)
		{
		   serrunning = false;
		   return;
		}
		while(serrunning)
		{
		   Thread.Sleep(100);

			SetRichTextBoxText(this.richTextBox3, "Power on");
			PSOn(comPort, PSType);
			SetRichTextBoxText(this.richTextBox3, "Power on, waiting for data (max " + WifiWaitForBoot + "s)");

			// Each pass of the boot wait is one receive window of about 1 s, so WifiWaitForBoot is
			// the number of attempts. The wait ends early on the first valid frame.
			for(int i=0;i<WifiWaitForBoot;i++)
			{
				if(!serrunning){
					break;
				}

				try
				{
					udpClient = new UdpClient(7777);
					messageReceived = false;
		   			UdpState udpState = new UdpState();
		   			udpState.e = ep;
		   			udpState.u = udpClient;
					udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpState);

				   	int timeOut = 0;
				   	while(!messageReceived && (timeOut < 10))
				   	{
						Thread.Sleep(100);
						timeOut++;
				   	}
				   	udpClient.Close();

					if(messageReceived)
					{
						break;
					}
					
				}
				catch(Exception err)
				{
		  			Console.WriteLine(err.ToString());
				}
			}


			// After the boot wait, one more 1 s window decides the result, and a frame received
			// during boot does not count. For example, a frame at 30 s followed by silence gives
			// one failed test.
			if(serrunning)
			{
			   try
			   {
					udpClient = new UdpClient(7777);
					messageReceived = false;
					string testRes = "";
		   			UdpState udpState = new UdpState();
		   			udpState.e = ep;
		   			udpState.u = udpClient;
					udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpState);

				   	int timeOut = 0;
				   	while(!messageReceived && (timeOut < 10))
				   	{
						Thread.Sleep(100);
						timeOut++;
				   	}
					// messageReceived is set only if a valid frame arrived within the 1 s window.
					if(messageReceived)
					{
						testRes = "Data received ok!\r\n";
						testsOk++;
	   				   	SetLabelText(label19, "Tests ok: " + testsOk);
					}
					else
					{
						testRes = "Failed to receive data\r\n";
						testsFailed++;
	   				   	SetLabelText(label20, "Tests failed: " + testsFailed);
					}

					SetRichTextBoxText(this.richTextBox3, testRes);

					udpClient.Close();
					
				}
				catch(Exception err)
				{
		  			Console.WriteLine(err.ToString());
				}



			   // PSOff is called only while serrunning is still true.
			   PSOff(comPort, PSType);
			}

			// The pause between cycles sleeps in 1 s steps and checks the stop flag after each
			// step.
			for(int i=0;i<waitForNext;i++)
			{
				Thread.Sleep(1000);
				if(!serrunning)
				{
					break;
				}
			}
		}
		
		if(comPort != null)
		   comPort.Close();
	   	SetRichTextBoxText(this.richTextBox3, "Test Stopped");
	  }


	  /// <summary>
	  /// Port defaults are 2400 baud, 8 data bits, no parity, one stop bit, no handshake and 500 ms
	  /// timeouts. Type 1 changes only the baud rate to 19200. Type 2 uses 9600 baud, XOn/XOff and
	  /// 1500 ms timeouts. Any other type keeps the defaults.
	  /// </summary>
	  private SerialPort InitializeComPort(string comPort, int type)
	  {
		SerialPort sp = new SerialPort();
				
		sp.PortName = comPort;
		sp.BaudRate = 2400;
		sp.Parity = System.IO.Ports.Parity.None;
		sp.DataBits = 8;
		sp.StopBits = StopBits.One;
		sp.Handshake = Handshake.None;
		sp.ReadTimeout = 500;
		sp.WriteTimeout = 500;

		if(type == 0)	//Delta
		{
			sp.BaudRate = 2400;
		}
		else if(type == 1)	//LAE
		{
			sp.BaudRate = 19200;
                }
                else if(type == 2)      //TDK-Lambda
                {
			sp.Handshake = Handshake.XOnXOff;
			sp.BaudRate = 9600;
			sp.ReadTimeout = 1500;
			sp.WriteTimeout = 1500;
		}

		try
		{
			// After a successful open there is a 500 ms pause before the port is returned and the
			// first command is written.
			sp.Open();
			Thread.Sleep(500);
		}
		catch( Exception err)
		{
		    MessageBox.Show("Opening Serial port FAILED:" + err.ToString());
            return null;
		}

		return sp;
	  }

	  private void PSOn(SerialPort comPort, int type)
	  {
		// Each supply type gets its own output-on command and line ending. A type other than 0, 1
		// or 2 sends nothing, but the 500 ms pause still happens.
		if(type == 0)
			comPort.Write("KOE\r");
		else if(type == 1)
			comPort.Write("OP1 1 \n");		//for LAE
		else if(type == 2)
			comPort.Write("OP 1 \n");		//for TDK
 
		 Thread.Sleep(500);		   
	  }



	  private void PSOff(SerialPort comPort, int type)
	  {
		// Output-off commands for the same three types as in PSOn, each followed by the same 500
		// ms pause.
		if(type == 0)
			comPort.Write("KOD\r");
		else if(type == 1)
			comPort.Write("OP1 0 \n");		//for LAE
		else if(type == 2)
			comPort.Write("OP 0 \n");		//for TDK

		Thread.Sleep(500);		  
	  }  

      private void button69_Click_1(object sender, EventArgs e)
      {
          RestartCanClick();
      }

      private void IX_InfoPage_Init()
      {
      }

      private void IX_InfoPage_OnCloseCleanup()
      {
      }

      private void IX_InfoPage_ButtonDiagnosticsClick()
      {
          ReadIxDiagInfo();
      }

      /// <summary>
      /// Clicking the info picture and the diagnostics button run the same diagnostics read.
      /// </summary>
      private void IX_InfoPage_InfoPictureBoxClick()
      {
          ReadIxDiagInfo();
      }

      private void IX_InfoPage_ButtonIcmInfoClick()
      {
          ReadIxIcmInfo();
      }
      private void checkBox1_CheckedChanged(object sender, EventArgs e)
      {
          TestCanModeCheckedChanged();
      }

      private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
      {
          CanDriverSelectedIndexChanged();
      }

      private void comboBox21_SelectedIndexChanged(object sender, EventArgs e)
      {
          BaudrateSelectedIndexChanged();
      }


      private void maskedTextBox4_KeyDown(object sender, KeyEventArgs e)
      {
          NodeIdTextBoxKeyDown(e);
      }

      private void maskedTextBox4_MaskInputRejected(object sender, MaskInputRejectedEventArgs e)
      {
          NodeIdTextBoxMaskInputRejected(e);
      }

      private void NodeScanAbortButton_Click(object sender, EventArgs e)
      {
          IX_NodeScanPage_NodeScanAbortButton_Click();
      }

      private void NodeScanButton_Click(object sender, EventArgs e)
      {
          IX_NodeScanPage_NodeScanButton_Click();
      }

      private void button13_Click_1(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_WiFiCancel();
      }

      private void button14_Click(object sender, EventArgs e)
      {          
          IX_SwUpgradeObrenixPage_ChooseWiFiFirmware();
      } 
   
      private void button15_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_Choose_LUA_File01();
      }

      private void button16_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_Choose_LUA_File02();
      }

      private void button17_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_Choose_LUA_File03();
      }

      private void button18_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_UpdateBootSwClick();
      }

      private void button19_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_Update_LUA_Click();
      }

      private void button20_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_WiFiUpdateAllClick();
      }

      private void button21_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_UpdateApplicationSwClick();
      }

      private void button22_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_UpgradeWifiFirmwareClick();
      }

      private void button23_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_ChooseApplicationBinaryClick();
      }

      private void button24_Click(object sender, EventArgs e)
      {
          IX_SwUpgradeObrenixPage_ChooseBootBinaryClick();
      }

      private void button1_Click(object sender, EventArgs e)
      {
          IX_StatusPage_RefreshModeClick();
      }

      private void button2_Click(object sender, EventArgs e)
      {
          IX_StatusPage_MonitoringStartStopClick();
      }
      
      private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
      {
          // sender as ComboBox passes null when the sender is not a ComboBox.
          IX_StatusPage_SetAnalogInputFromComboBox(sender as ComboBox);
      }

      private void comboBox10_SelectedIndexChanged(object sender, EventArgs e)
      {
          IX_StatusPage_SetDigitalInputFromComboBox(sender as ComboBox);
      }

      private void comboBox18_SelectedIndexChanged(object sender, EventArgs e)
      {
          IX_StatusPage_SetFrequencyInputFromComboBox(sender as ComboBox);
      }

      private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
      {
          SelectedIndexChangedForTabControl();
      }

      /// <summary>
      /// BackgroundWorker raises DoWork on a thread-pool thread, so the status page handler runs
      /// away from the UI thread.
      /// </summary>
      private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
      {
          IX_StatusPage_DoBackgroundWorker1Work(sender, e);
      }

      private void AppWinIx2_FormClosing(object sender, FormClosingEventArgs e)
      {
          AppClosing();
      }

      private void AppWinIx2_Load(object sender, EventArgs e)
      {
          AppLoad();
      }

      private void buttonDiagnostics_Click(object sender, EventArgs e)
      {
          IX_InfoPage_ButtonDiagnosticsClick();
      }

      private void buttonIcmInfo_Click(object sender, EventArgs e)
      {
          IX_InfoPage_ButtonIcmInfoClick();
      }

      private void pictureBox1_Click(object sender, EventArgs e)
      {
          IX_InfoPage_InfoPictureBoxClick();
      }


      /// <summary> 
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
      protected override void Dispose(bool disposing)
      {
         // components is the container of the designer-created components and is disposed only on
         // an explicit Dispose.
         if(disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }
   }
}
