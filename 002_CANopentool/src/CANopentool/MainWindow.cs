using System.CodeDom.Compiler;
using System.Windows.Forms;
using CANopentool;

using ManagedVCIDevice = Ixxat.Vci4.Bal.Can.ICanMessageChannel;
using ManagedCanMessage = Ixxat.Vci4.Bal.Can.CanMessage;
using ManagedCanMessageFlags = Ixxat.Vci4.Bal.Can.CanMessageFlags;
using CrossFireIXTool;

namespace CANopentool
{
    /// <summary>
    /// This delegate describes a scs3errormessage
    /// </summary>
    /// <param name="frames">number of sent frames</param>
    /// <param name="dataerrors">number of data errors</param>
    /// <param name="cycleerrors">number of missing frames</param>
    /// <param name="counter">number of received correct frames</param>
    /// <param name="timediff">time difference</param>
    /// <param name="idErrors">number of faulty ids</param>
    public delegate void SCS3TestUpdated(uint frames, uint dataerrors, uint cycleerrors, uint counter, uint timediff, uint idErrors);

    /// <summary>
    /// This delegate reports the NMT state of a module.
    /// </summary>
    /// <param name="id">identifier of a NodeGuarding module</param>
    /// <param name="state">indicate the NMT state the NodeGuarding messag told it was in</param>
    public delegate void UpdateNMTState(int id, int state);
    
    /// <summary>
    /// This delegate reports a changed parameter value.
    /// </summary>
    /// <param name="id">module ID</param>
    /// <param name="name">name of the parameter that returned the callback</param>
    /// <param name="value">value of the parameter that was changed</param>
    public delegate void UpdateList(string id, string name, string value);
    public delegate void UpdateODList(string adress, string index, string subindex, string value);
    /// <summary>
    /// This delegate reports an emergency message.
    /// </summary>
    /// <param name="id">identifier of the module</param>
    /// <param name="code">emergency error code</param>
    /// <param name="errorregister">error register</param>
    /// <param name="userdefined">user defined data</param>
    public delegate void UpdateEmcy(int id, long code, long errorregister, long userdefined);

    /// <summary>
    /// This delegate reports the download progress.
    /// </summary>
    /// <param name="progress">Current progress of the download in percentage</param>
    public delegate void UpdateProgress(uint progress);
    public delegate void Finished();
    public delegate void FirmwareUpgradeFinished();
    /// <summary>
    /// This delegate notifies about the errors a lamptest for given ID has detected
    /// </summary>
    /// <param name="id">CANopenID</param>
    /// <param name="errors">total error incident count</param>
    /// <param name="currentErrors">error incident count since last event</param>
    public delegate void UpdateLampTestErrorList(uint id, uint errors, uint currentErrors, uint lastCurrent, uint lastErrorCode);

    public delegate void DiagRequestReadyAction(string value);
    public delegate void DiagRequestAliveAction();

    public delegate void ClearLoadTest();

    internal delegate int GetComboIndexCallback(ComboBox box);
    internal delegate void SetButtonCallback(Button button, bool downloadOngoing);
    internal delegate void SetComboIndexCallback(ComboBox box, int selectedIndex);
    internal delegate void SetLabelTextCallback(Label label, string text);
    internal delegate void SetRichTextCallback(RichTextBox richTextBox, string text);

    /// <summary>
    /// Common surface over the IXXAT VCI3, VCI4 and simulated drivers chosen by CanDriverSelected.
    /// </summary>
    public interface CanDriverInterface
    {
        CanDriverInterface CreateTemporaryInterface();
        void DisconnectTemporaryInterface(CanDriverInterface temporaryInterface);
        bool HasTemporaryInterfaceBeenInUseSince(CanDriverInterface temporaryInterface, uint millisecondTimeInterval);

        // Indicate another ID to be received by me
        void AddRxId(uint canRxId);

        bool Init(int Baudrate, uint net);

        bool Close();

        bool SendMessage(StdCanMessage msg);

        bool GetMessage(out StdCanMessage msg, uint timeout);

        void Reset();
    }

    public enum CanDriverSelected { IxxatVci3, IxxatVci4, SimCan };

    /// <summary>
    /// The numeric value of each member is the command byte sent to the device and the index used
    /// when decoding replies, so members must not be reordered or inserted.
    /// </summary>
    internal enum DiagnosticReqCmd
    {
        LastShutDownReason,
        NumPowerCycles,
        NumRunningMinutes,
        MaxTemp,
        MinTemp,
        TempInterval_1_05,
        TempInterval_2_06,
        TempInterval_3_07,
        TempInterval_4_08,
        TempInterval_5_09,
        TempInterval_6_10,
        TempInterval_7_11,
        TempInterval_8_12,
        TempInterval_9_13,
        OverCurrentOccurrenceCounter
    }

    /// <summary>
    /// These are the numbers written into the firmware
    /// >> these must be consistent with CrossFire firmware
    /// </summary>
    internal enum IxIcmName
    {
        Undefined = 0,
        DataStructureRevision = 1,
        ArticleNumberPCB = 2,
        SerialNumberPCB = 3,
        RevisionPCB = 4,
        SerialNumberOfUnit = 5,
        ManufacturingDate = 6,
        ProductRevision = 7,
        ProductArticleNumber = 8,
        WifiMacAddress = 9,
        CountAnalogInputs = 10,
        CountDigitalInputs = 11,
        CountFrequencyInputs = 12,
        CountAnalogOutputs = 13,

        SizeOfFlashMemory = 14,
        CountCanInterfaces = 15,
        ReservedForAdditionalFields = 16,
    }

    public enum RequestForInfoCommand { Undefined, IcmDataRead, IcmDataWrite }

    internal enum CommandLineOperation { Undefined, None, ProgramApplication, ProgramBootloader, ProgramWififirmware, ProgramWifiluascripts, GetMac };
}
