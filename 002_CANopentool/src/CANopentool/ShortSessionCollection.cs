using System;
using System.Collections.Generic;

namespace CANopentool
{
    internal class ShortSessionCollection
    {
        /// <summary>
        /// Concession that allocation of VCI4Driver normally ocurs on startup. I.E.,
        /// there is no need to 'defer' startup of the the real driver in order
        /// to properly synchronize the realDriver object with the global blocker
        /// object. 
        /// </summary>
        public static bool HasSharingRxBeenStarted;

        /// <summary>
        /// Concession that allocation of VCI4Driver normally ocurs on startup. I.E.,
        /// there is no need to 'defer' startup of the the real driver in order
        /// to properly synchronize the realDriver object with the global blocker
        /// object. 
        /// </summary>
        public static bool BlockSharingRxBeenStarted;

        /// <summary>
        /// Concession that allocation of VCI4Driver normally ocurs on startup. I.E.,
        /// there is no need to 'defer' startup of the the real driver in order
        /// to properly synchronize the realDriver object with the global blocker
        /// object. 
        /// </summary>
        public static void ProcessSharingRxNotBeenStarted()
        {
            // Once HasSharingRxBeenStarted is set, it is never cleared here.
            // BlockSharingRxBeenStarted only matters before the first call.
            if (HasSharingRxBeenStarted)
                return;

            if (!BlockSharingRxBeenStarted)
                HasSharingRxBeenStarted = true;
        }

        // PURPOSE: holder for multiple short terms sessions for diagnostic and trouble-shooting.

        private List<ShortSessionCanInterface> m_shortSessions = new List<ShortSessionCanInterface>();

        public bool HaveAnyShortSessions
        {
            // Count is read without taking the lock.
            get 
            {
                if (m_shortSessions.Count > 0)
                    return true;
                return false;
            }
        }

        public CanDriverInterface Add(CanDriverInterface realCanInterface)
        {
            var shortSession = new ShortSessionCanInterface(realCanInterface);
            // Changes to the list are locked because sessions can be added or removed while the
            // receive path forwards frames.
            lock (this.m_shortSessions)
            {
                m_shortSessions.Add(shortSession);
            }

            return shortSession as CanDriverInterface;
        }
        public void ForwardRxMsgToShortSessions(StdCanMessage msg)
        {
            // Concession that will reduce some memory allocation, possibly:
            if (!HasSharingRxBeenStarted)
            {
                return;
            }

            lock (this.m_shortSessions)
            { 
                int n = m_shortSessions.Count;
                // The count is read under the same lock, so the list cannot change during the
                // loop.
                for (int i = 0; i < n; ++i)
                {
                    ShortSessionCanInterface canInterface = m_shortSessions[i];
                    canInterface.PushMessageToShortSessionQueue(msg);
                }
            }            
        }

        public bool HasTemporaryInterfaceBeenInUseSince(CanDriverInterface canInterface, UInt32 millisecondTimeInterval)
        {
            if (canInterface == null)
                return false;

            ShortSessionCanInterface obj = canInterface as ShortSessionCanInterface;
            if (obj == null)
                return false;

            // Is this instance stored in our collection?
            int index = -1; // 'Not Found'
            lock (this.m_shortSessions)
            {
                int n = m_shortSessions.Count;
                for (int i = 0; i < n; ++i)
                {                    
                    // Sessions are matched by reference, so only the exact object returned by Add
                    // is found.
                    if (m_shortSessions[i] == obj)
                    {
                        index = i;
                        break;
                    }
                }
            }

            // If not found, return false:
            if (index == -1)
                return false;

            // Is it in use since [millisecondTimeInterval]
            UInt32 elapsed = obj.ElapsedTimeSinceGet;
            // An elapsed time equal to the interval still counts as in use.
            if (elapsed > millisecondTimeInterval)
                return false;
            
            return true;
        }
    
        public void Remove(CanDriverInterface canInterface)
        {
            // Null, foreign or already-removed interfaces are ignored without error.
            if (canInterface == null)
                return;

            ShortSessionCanInterface obj = canInterface as ShortSessionCanInterface;
            if (obj == null)
                return;

            lock (this.m_shortSessions)
            {
                int n = m_shortSessions.Count;
                int index = -1;
                for (int i = 0; i < n; ++i)
                {                    
                    if (m_shortSessions[i] == obj)
                    {
                        index = i;
                        break;
                    }
                }
                if (index != -1)
                {
                    // Only the first matching entry is removed. Add never stores the same session
                    // twice.
                    m_shortSessions.RemoveAt(index);
                }
            }
                
        }
    }
}
