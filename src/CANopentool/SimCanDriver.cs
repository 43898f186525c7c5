using System;
using System.Collections.Generic;
using Maximatecc.SimTecc;

/******************************************************
*         CANopenDriver for SimCan (SimTecc)          *
 ******************************************************/
namespace CANopentool
{
    /// <summary>
    /// CAN driver and session manager for the SimTecc SimCAN COPYTOOL 
    /// interface. It provides a common interface for different CAN drivers.
    /// </summary>
    public class SimCanDriver : CanDriverInterface
    {
        private Int32 hInterface;
        private ShortSessionCollection m_shortSessionCollection = new ShortSessionCollection();

        /// <summary>
        /// Constructor: Calls SimCAN functions CanInit.
        /// </summary>
        public SimCanDriver()
        {
            SimCan.CanInit();
        }

        /// <summary>
        /// Creates a temporary CAN driver session for short sessions (e.g. to
        /// update the firmware), that will produce a short lived CAN transfers.
        /// </summary>
        /// <returns>
        /// Temporary CAN driver interface. Null, if not accepted.
        /// </returns>
        public CanDriverInterface CreateTemporaryInterface()
        {
            // The collection always returns a new session, so this never returns null as written.
            return m_shortSessionCollection.Add(this);
        }

        /// <summary>
        /// Deletes a temporary CAN driver session for short sessions (e.g. to
        /// update the firmware), that will produce a short lived CAN transfers.
        /// </summary>
        /// <param name="temporaryInterface">Temporary CAN driver session interface</param>
        public void DisconnectTemporaryInterface(CanDriverInterface temporaryInterface)
        {
            // A null argument, a foreign driver, or a session that was already removed is ignored.
            m_shortSessionCollection.Remove(temporaryInterface);
        }

        public bool HasTemporaryInterfaceBeenInUseSince(
            CanDriverInterface temporaryInterface, uint millisecondTimeInterval)
        {
            return m_shortSessionCollection.HasTemporaryInterfaceBeenInUseSince(
                temporaryInterface, millisecondTimeInterval );
        }

        /// <summary>
        /// Not used by this driver.
        /// </summary>
        /// <param name="canRxId">CAN RX ID.</param>
        public void AddRxId(uint canRxId)
        {
        }

        /// <summary>
        /// Initialize SimCAN interface: Calls SimCAN function CanOpen.
        /// </summary>
        /// <param name="baudrate">bitrate id (not used by this driver)</param>
        /// <param name="net">CAN Net number, range 1-2.</param>
        /// <returns>True, if successful.</returns>
        public bool Init(int baudrate, uint net)
        {
            // Any net other than 1 or 2, like a failed CanOpen, leaves the handle 0 and fails.
            hInterface = 0;
            if (net == 1) hInterface = SimCan.CanOpen("CAN1");
            if (net == 2) hInterface = SimCan.CanOpen("CAN2");

            return hInterface != 0;
        }

        /// <summary>
        /// Close SimCAN interface: Calls SimCan functionCanShutDown.
        /// </summary>
        /// <returns>True, if successful.</returns>
        public bool Close()
        {
            // This shuts down SimCAN as a whole, not only the handle opened by Init.
            SimCan.CanShutDown();
            return true;
        }

        /// <summary>
        /// Sending CAN message, if CAN FiFo is not full
        /// </summary>
        /// <param name="msg">pointer to a msg structure of type tCanMessages</param>
        /// <returns>true, if successful</returns>
        public bool SendMessage(StdCanMessage msg)
        {
            CanMsg simMsg = new CanMsg();
            // Casting through uint first means the id is widened to long without sign extension.
            // For example, an id of -1 becomes 4294967295, not -1.
            simMsg.id = (long)(uint)msg.id;
            // Only the frame's own bytes: a short frame's data array may hold fewer than eight.
            for (int i = 0; i < msg.length && i < msg.data.Length; ++i)
                simMsg.data[i] = msg.data[i];
            simMsg.rmr = msg.rtr;
            // A nonzero result from CanSend is treated as success.
            return (SimCan.CanSend(hInterface, ref simMsg, (uint)msg.length, 0) != 0);
        }

        /// <summary>
        /// Retrieving CAN message, if message(s) in the message FIFO are available.
        /// </summary>
        /// <param name="msg">pointer to a msg structure of type StdCanMessage</param>
        /// <param name="timeout">timeout in milliseconds</param>
        /// <returns>true, if message was received</returns>
        public bool GetMessage(out StdCanMessage msg, uint timeout)
        {
            // The first GetMessage on the real driver turns sharing on, unless a short session is
            // currently reading through this driver with BlockSharingRxBeenStarted set. Until
            // sharing is on, no received frame is copied into any short session queue.
            if (!ShortSessionCollection.HasSharingRxBeenStarted)
            {
                ShortSessionCollection.ProcessSharingRxNotBeenStarted();
            }

            CanMsg simMsg = new CanMsg();
            msg = new StdCanMessage();
            uint dlc = 0;
            IntPtr tstamp = System.IntPtr.Zero;
            uint rmr = 0;
            Int32 res = 0;

            res = SimCan.CanReceive(hInterface, ref simMsg, ref dlc, null, FrameType.Cc2_0, ref rmr, timeout);

            if (res == 0)
            {
                // command failed
                return false;
            }

            // copy element
            msg.id = (Int16)simMsg.id;
            // The id and dlc are narrowed to Int16 without an overflow check.
            msg.length = (Int16)dlc;
            msg.data[0] = simMsg.data[0];
            msg.data[1] = simMsg.data[1];
            msg.data[2] = simMsg.data[2];
            msg.data[3] = simMsg.data[3];
            msg.data[4] = simMsg.data[4];
            msg.data[5] = simMsg.data[5];
            msg.data[6] = simMsg.data[6];
            msg.data[7] = simMsg.data[7];
            msg.rtr = (rmr != 0);

            // The frame is still returned to this caller whether or not it is forwarded. Every
            // short session receives its own copy reference, filtered by that session's ID list.
            if (m_shortSessionCollection.HaveAnyShortSessions)
            {
                m_shortSessionCollection.ForwardRxMsgToShortSessions(msg);
            }
            return true;
        }

        /// <summary>
        /// Functions with no use for this class.
        /// </summary>
        public void Reset()
        {
        }
    }

    /// <summary>
    /// Collection for multi-threaded accesses to the record of each active
    /// temporary short sessions, that may send CAN messages on the CAN interface.
    /// </summary>
    class ShortSessionCollection
    {
        /// <summary>
        /// This is a one-way switch. It only ever sets HasSharingRxBeenStarted to true, and it does
        /// nothing while BlockSharingRxBeenStarted is set. Both flags are static, so they are
        /// shared by every driver and collection in the process.
        /// </summary>
        public static void ProcessSharingRxNotBeenStarted()
        {
            if (HasSharingRxBeenStarted)
            {
                return;
            }
            if (BlockSharingRxBeenStarted)
            {
                return;
            }
            HasSharingRxBeenStarted = true;
        }
        /// <summary>
        /// Enumeration of whether shortsessions have any temporary
        /// drivers to process incoming CAN messages? 
        /// </summary>
        public bool HaveAnyShortSessions
        {
            get
            {
                return (m_shortSessions.Count > 0);
            }
        }
        /// <summary>
        /// Allocates a temporary short session CAN driver.
        /// </summary>
        /// <param name="realCanInterface">The real CAN driver interface.</param>
        /// <returns>A short session temporary CAN driver.</returns>
        public CanDriverInterface Add(CanDriverInterface realCanInterface)
        {
            // Each call creates a new session with its own queue and filter. Adding the same
            // driver twice creates two independent sessions.
            ShortSessionCanInterface shortSessionCanInterface =
                new ShortSessionCanInterface(realCanInterface);
            lock (m_shortSessions)
            {
                m_shortSessions.Add(shortSessionCanInterface);
            }
            return shortSessionCanInterface;
        }

        /// <summary>
        /// Forward Rx CAN message to all temporary short session interface's, 
        /// so they may process CAN messages on their own,
        /// by checking to see if the incoming CAN message's Rx-ID is within
        /// the short session interface's Rx-ID window.
        /// </summary>
        /// <param name="msg">Incoming CAN message.</param>
        public void ForwardRxMsgToShortSessions(StdCanMessage msg)
        {
            if (!HasSharingRxBeenStarted)
            {
                return;
            }
            // Pushing happens inside the collection lock, so Add and Remove wait while a frame is
            // being delivered. Each push may block for up to about 20 ms per session when that
            // session's queue is full.
            lock (m_shortSessions)
            {
                int shortSessionCount = m_shortSessions.Count;
                for (int i = 0; i < shortSessionCount; i++)
                {
                    ShortSessionCanInterface shortSessionCanDriver = m_shortSessions[i];
                    shortSessionCanDriver.PushMessageToShortSessionQueue(msg);
                }
            }
        }

        /// <summary>
        /// Checks to see whether a temporary session is in use by enumerating.
        /// </summary>
        /// <param name="canInterface">Temporary session CAN interface</param>
        /// <returns></returns>
        public bool HasTemporaryInterfaceBeenInUseSince(CanDriverInterface canInterface,
            uint millisecondTimeInterval)
        {
            if (canInterface == null)
            {
                return false;
            }
            ShortSessionCanInterface shortSession = canInterface as ShortSessionCanInterface;
            if (shortSession == null)
            {
                return false;
            }
            int matchIndex = -1;
            lock (m_shortSessions)
            {
                int shortSessionCount = m_shortSessions.Count;
                for (int i = 0; i < shortSessionCount; i++)
                {
                    if (m_shortSessions[i] == shortSession)
                    {
                        matchIndex = i;
                        break;
                    }
                }
            }
            if (matchIndex == -1)
            {
                return false;
            }
            // Only sessions still in the collection count. This compares the time since the
            // session last entered its queued GetMessage against the interval. For example, 150 ms
            // elapsed against an interval of 100 returns false.
            uint elapsedTimeSinceGet = shortSession.ElapsedTimeSinceGet;
            if (elapsedTimeSinceGet > millisecondTimeInterval)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes a temporary short session CAN interface,
        /// because it is no longer needed.
        /// </summary>
        /// <param name="canInterface">Temporary session CAN interface</param>
        public void Remove(CanDriverInterface canInterface)
        {
            // Null arguments and objects that are not short sessions are ignored. Only the first
            // match found by reference is removed.
            if (canInterface == null)
            {
                return;
            }
            ShortSessionCanInterface shortSession =
                canInterface as ShortSessionCanInterface;
            if (shortSession == null)
            {
                return;
            }
            lock (m_shortSessions)
            {
                int shortSessionCount = m_shortSessions.Count;
                int matchIndex = -1;
                for (int i = 0; i < shortSessionCount; i++)
                {
                    if (m_shortSessions[i] == shortSession)
                    {
                        matchIndex = i;
                        break;
                    }
                }
                if (matchIndex != -1)
                {
                    m_shortSessions.RemoveAt(matchIndex);
                }
            }
        }

        private List<ShortSessionCanInterface> m_shortSessions =
            new List<ShortSessionCanInterface>();

        public static bool HasSharingRxBeenStarted = false;
        public static bool BlockSharingRxBeenStarted = false;
    }

    /// <summary>
    /// The handle for a SimCAN driven access to an existing CAN interface
    /// </summary>
    class ShortSessionCanInterface : CanDriverInterface
    {
        /// <summary>
        /// Maximum number of queued CAN messages.
        /// </summary>
        private const int m_maxQueue = 500;
        public CanDriverInterface RealInterface;

        /// <summary>
        /// The elapsed time counts again from zero.
        /// </summary>
        void RestartPutStopwatch()
        {
            m_rxPutStopwatch.Stop();
            m_rxPutStopwatch.Reset();
            m_rxPutStopwatch.Start();
        }
        void RestartGetStopwatch()
        {
            m_rxGetStopwatch.Stop();
            m_rxGetStopwatch.Reset();
            m_rxGetStopwatch.Start();
        }

        /// <summary>
        /// The time in milliseconds since last message put.
        /// </summary>
        public uint ElapsedTimeSincePut
        {
            get
            {
                return ToUInt(m_rxPutStopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// The time in milliseconds since last message get.
        /// </summary>
        public uint ElapsedTimeSinceGet
        {
            get
            {
                return ToUInt(m_rxGetStopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Clamps to the uint range. For example, 5000000000 ms becomes 4294967295, and a negative
        /// value becomes 0.
        /// </summary>
        private uint ToUInt(long value)
        {
            if (value > ((Int64)UInt32.MaxValue))
            {
                value = (Int64)UInt32.MaxValue;
            }
            if (value < 0)
            {
                value = 0;
            }
            return (uint)value;
        }

        public Queue<StdCanMessage> m_receiveQueue = new Queue<StdCanMessage>();
        /// <summary>
        /// Semaphore which has 500 tickets used for putting messages.
        /// When m_receiveQueue is full, Put operation will
        /// throw away messages, instead of blocking.
        /// </summary>
        public System.Threading.Semaphore m_rxPutSemaphore =
            new System.Threading.Semaphore(m_maxQueue, m_maxQueue);
        public System.Threading.Semaphore m_rxGetSemaphore =
            new System.Threading.Semaphore(0, m_maxQueue);
        public System.Diagnostics.Stopwatch m_rxPutStopwatch =
            new System.Diagnostics.Stopwatch();
        public System.Diagnostics.Stopwatch m_rxGetStopwatch =
            new System.Diagnostics.Stopwatch();

        public Dictionary<uint, uint> m_idFilter =
            new Dictionary<uint, uint>();

        /// <summary>
        /// Both stopwatches start at construction, so a new session counts as recently used until
        /// its first get or put.
        /// </summary>
        public ShortSessionCanInterface(CanDriverInterface realInterface)
        {
            RealInterface = realInterface;
            m_rxPutStopwatch.Start();
            m_rxGetStopwatch.Start();
        }

        CanDriverInterface CanDriverInterface.CreateTemporaryInterface()
        {
            if (RealInterface == null)
            {
                return null;
            }
            return RealInterface.CreateTemporaryInterface();
        }

        /// <summary>
        /// Adds a CAN RX ID to the list of RX-IDs that the shortSession is
        /// allowed to receive CAN messages of. 
        /// </summary>
        /// <param name="canRxId">CAN RX ID.</param>
        public void AddRxId(uint canRxId)
        {
            lock (m_idFilter)
            {
                // Dictionary.Add throws ArgumentException if the same ID is added twice.
                m_idFilter.Add(canRxId, canRxId);
            }
        }

        void CanDriverInterface.DisconnectTemporaryInterface(
            CanDriverInterface temporaryInterface)
        {
            if(RealInterface == null)
            {
                return;
            }
            RealInterface.DisconnectTemporaryInterface(temporaryInterface);
        }

        public bool HasTemporaryInterfaceBeenInUseSince(
            CanDriverInterface temporaryInterface, uint millisecondTimeInterval)
        {
            if (RealInterface == null)
            {
                return false;
            }
            return RealInterface.HasTemporaryInterfaceBeenInUseSince(temporaryInterface,
                    millisecondTimeInterval);
        }


        bool CanDriverInterface.Init(
            Int32 Baudrate,
            uint net)
        {
            return RealInterface.Init(Baudrate, net);

        }
        /// <summary>
        /// Closing a session does nothing. It is detached only through
        /// DisconnectTemporaryInterface.
        /// </summary>
        bool CanDriverInterface.Close()
        {
            return true;
        }
        bool CanDriverInterface.SendMessage(StdCanMessage msg)
        {
            return RealInterface.SendMessage(msg);
        }

        public void PushMessageToShortSessionQueue(StdCanMessage msg)
        {
            int iTimeout = 10;
            RestartPutStopwatch();
            int retrySpinCount = 0;
        unchecked
            {
                uint   elapsedTimeToPut = 0;
                bool   hasTicketGranted = false;
                // Frames with a negative id, for example ids cast to Int16 from values of 0x8000
                // or above, are never queued.
                if (msg.id < 0)
                {
                    return;
                }
                uint rxId = (uint)msg.id;
                lock (m_idFilter)
                {
                    // An empty filter accepts every ID. Once one ID has been added, only the
                    // listed IDs are queued.
                    if (m_idFilter.Count > 0)
                    {
                        if (!m_idFilter.ContainsKey(rxId))
                        {
                            // Rx-Id not in list.
                            return;
                        }
                    }
                }
                // The wait runs in 10 ms slices against the put stopwatch, which was restarted on
                // entry. Once a slice fails after more than 20 ms, the session's whole queue is
                // drained and this message is dropped, so a stalled reader can never block the
                // receive thread for long.
                do
                {
                    // Wait a little bit (e.g. 10 [ms]) to put non-atomicly 
                    // a new CAN message on the end-of-the-queue (FIFO).
                    hasTicketGranted = m_rxPutSemaphore.WaitOne(iTimeout);
                    elapsedTimeToPut = ElapsedTimeSincePut;
                    if (!hasTicketGranted)
                    {
                        retrySpinCount++;
                        if (elapsedTimeToPut > 20)
                        {
                            // GetMessage on a session that is not yet sharing reads from the real
                            // driver. Push is only reached after sharing has started, though, so
                            // this drains the local queue, releasing one put ticket for each frame
                            // removed.
                            GetAllMessagesAndThrowAway();
                            if (TraceOn)
                            {
                                Console.WriteLine("ShortSessionCanInterface.PushMessageToShortSessionQueue() "+
                                    "FAILED retrySpinCount={0}, elapsedTimeToPut={1}",
                                    retrySpinCount, elapsedTimeToPut);
                            }
                            return;
                        }
                    }
                } while (!hasTicketGranted);
                lock (m_receiveQueue)
                {
                    m_receiveQueue.Enqueue(msg);
                }
                // The get ticket is released only after the Enqueue, so a reader that wins the
                // ticket always finds the message already in the queue.
                Int32 getSemaphoreCountDummy = m_rxGetSemaphore.Release();
            }
        }

        /// <summary>
        /// Before sharing has started, this reads straight from the real driver and sets
        /// BlockSharingRxBeenStarted while doing so. That stops the real driver's GetMessage from
        /// switching sharing on during this read, so frames are not forwarded to session queues
        /// that nobody is reading yet.
        /// </summary>
        bool CanDriverInterface.GetMessage(out StdCanMessage msg, uint timeout)
        {
            // Check whether the Short Session needs to default to getting
            // messages directly from the Real CAN device for certain messages
            // at (NMT) boot-up (Such as the EMCY).
            if (!ShortSessionCollection.HasSharingRxBeenStarted)
            {
                CanDriverInterface rxDriverInterface = RealInterface;
                ShortSessionCollection.BlockSharingRxBeenStarted = true;
                bool rxIsOK = rxDriverInterface.GetMessage(out msg, timeout);
                ShortSessionCollection.BlockSharingRxBeenStarted = false;
                return rxIsOK;
            }

            msg = null;
            int iTimeout = 100;
            int retrySpinCount = 0;
            RestartGetStopwatch();
        unchecked
            {
                uint elapsedTimeToGet = 0;
                bool hasTicketGranted = false;
                do
                {
                    // Wait a little bit (e.g. 100 [ms]) to get a CAN message
                    // from the front of the queue (FIFO).
                    hasTicketGranted = m_rxGetSemaphore.WaitOne(iTimeout);
                    elapsedTimeToGet = ElapsedTimeSinceGet;
                    if (!hasTicketGranted)
                    {
                        retrySpinCount++;
                        if (elapsedTimeToGet > timeout)
                        {
                            if (TraceOn)
                            {
                                Console.WriteLine("ShortSessionCanInterface.GetMessage() " +
                                    "FAILED retrySpinCount={0}, elapsedTimeToGet={1}",
                                    retrySpinCount, elapsedTimeToGet);
                            }
                            return false;
                        }
                    }
                } while (!hasTicketGranted);
                StdCanMessage localMsg;
                lock (m_receiveQueue)
                {
                    localMsg = m_receiveQueue.Dequeue();
                }
                // Returning the put ticket only after the Dequeue keeps the queue at no more than
                // 500 entries: 500 put tickets minus the frames held equals the free slots.
                Int32 putSemaphoreCountDummy = m_rxPutSemaphore.Release();
                msg = localMsg;
                return true;
            }
        }

        /// <summary>
        /// Gets all messages from queue and throw them away.
        /// </summary>
        void GetAllMessagesAndThrowAway()
        {
            CanDriverInterface that = this;
            StdCanMessage msg;
            uint millisecondTimeOut = 0;
            for (; ; )
            {
                bool hasMessage = that.GetMessage(out msg, millisecondTimeOut);
                if (!hasMessage)
                {
                    break;
                }
                bool msgDummy = true;
            }
        }

        void CanDriverInterface.Reset()
        {
            RealInterface.Reset();
        }

        private static bool TraceOn = false;
    }
}
