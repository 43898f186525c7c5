/*
 * Queues error reports and shows each one in a modal error form on a background STA thread, so the
 * reporting caller does not wait for the user. ReportError goes through the static ErrorOut facade
 * into one private ErrorSingleton, whose list is a first-in, first-out queue guarded by a lock on
 * the singleton. Pushing an entry starts a worker thread when none is running; the worker pops and
 * shows entries one after another, reusing a single form, and when the queue is empty it clears
 * the thread reference under the same lock and ends, so the next push starts a fresh thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace ErrorOutNamespace
{
    public static class ErrorOut
    {
        static private ErrorSingleton m_singleton = new ErrorSingleton();
        /// <summary>
        /// Private and assigned only in the getter below, so the flag resolves to true on first
        /// read and ReportError never skips a report.
        /// </summary>
        private static bool? m_usingExtendedErrorOutput;
        public static bool UsingExtendedErrorOutput
        {
            get
            {
                if (!m_usingExtendedErrorOutput.HasValue)
                {
                    m_usingExtendedErrorOutput = true ;
                }
                return m_usingExtendedErrorOutput.Value;
            }
        } // UsingExtendedErrorOutput


        /// <summary>
        /// Blocks while the singleton's self test runs and drains its queue, then queues one final
        /// EndOfTest report.
        /// </summary>
        public static void TestIt()
        {
            m_singleton.TestIt();

            string shortInfo;
            string bulkInfo;
            shortInfo = "EndOfTest";
            bulkInfo = "EndOfTestBulkInfo";
            ReportError(shortInfo, bulkInfo);
        } // TestIt

        /// <summary>
        /// All CAN initialisation failures share this short text; the detail comes in bulkInfo.
        /// </summary>
        public static void ReportErrorCanInitError(string bulkInfo)
        {
            string shortInfo;
            shortInfo = "Could not initialize CAN";
            ReportError(shortInfo, bulkInfo);
        } // ReportErrorCanInitError

        public static void ReportError(string shortInfo, string bulkInfo)
        {
            if (!UsingExtendedErrorOutput) return;
            m_singleton.ReportError(shortInfo, bulkInfo);
        } // ReportError



        /////////////////////////////////////////////////////////
        // PRIVATE CLASS ErrorSingleton
        /////////////////////////////////////////////////////////
        private class ErrorSingleton
        {



            ///////////////////////////////////////////
            // PRIVATE MEMBERS
            private List<string[]> m_listOfPendingInfo = new List<string[]>();
            /// <summary>
            /// Cached, so the same delegate instance is used for every thread created.
            /// </summary>
            private ParameterizedThreadStart m_threadBodyMethod;
            private ParameterizedThreadStart ThreadBodyMethod
            {
                get
                {
                    if (m_threadBodyMethod == null)
                    {
                        m_threadBodyMethod = ThreadBody;
                    }
                    return m_threadBodyMethod;
                }
            } // ThreadBodyMethod
            private Thread m_thread;

            /// <summary>
            /// Created on demand and marked STA, as Windows Forms dialogs need a single-threaded
            /// apartment; it is not started here.
            /// </summary>
            private Thread Thread
            {
                get
                {
                    if (m_thread == null)
                    {
                        m_thread = new Thread(ThreadBodyMethod);
                        m_thread.TrySetApartmentState(ApartmentState.STA);
                    }
                    return m_thread;
                }
            } // Thread

            /// <summary>
            /// parameter carries the first pushed entry, but that entry is also in the queue and is
            /// read from there. Each pass blocks in ShowDialogTopMost until the user closes the
            /// form, so reports appear one at a time in arrival order; the loop ends on the first
            /// empty pop, and the form is disposed on the thread that created it.
            /// </summary>
            private void ThreadBody(object parameter)
            {
                string[] info = parameter as string[];
                ErrorReportForm form = null;
                while (true)
                {
                    string[] infoToReport = PopPendingInfo();
                    if (infoToReport != null)
                    {
                        if (form == null)
                        {
                            form = new ErrorReportForm();
                        }
                        form.TitleInfo = "CrossFire IX Tool";
                        form.BriefInfo = GetInfoStr(infoToReport, 0);
                        form.BulkInfo = GetInfoStr(infoToReport, 1);
                        form.ShowDialogTopMost();
                    }
                    else
                    {
                        break;
                    }
                } // while (pendingInfo != null)
                if (form != null)
                {
                    form.Dispose();
                    form = null;
                }
            } // ThreadBody
            /// <summary>
            /// Turns every line break into CRLF: "a\nb" becomes "a\r\nb", and "a\r\nb" is first
            /// collapsed to "a\nb" so it does not end up as "a\r\r\nb".
            /// </summary>
            private static string GetInfoStr(string[] info, int index)
            {
                string str = GetInfoStrBase(info, index);
                int newLineIndex = str.IndexOf('\n');
                if (newLineIndex != (-1))
                {
                    str = str.Replace("\r\n", "\n");
                    str = str.Replace("\n", "\r\n");
                }
                return str;
            }
            /// <summary>
            /// A null array, a negative index or one past the end gives an empty string instead of
            /// throwing.
            /// </summary>
            private static string GetInfoStrBase(string[] info, int index)
            {
                int infoItemCount = (info == null) ? 0 : info.Length;
                if (index < 0)
                {
                    return string.Empty;
                }
                else if (index >= infoItemCount)
                {
                    return string.Empty;
                }
                else
                {
                    return info[index];
                }
            }
            /// <summary>
            /// The count drops when the worker pops an entry, so this turns false while the last
            /// dialog may still be open.
            /// </summary>
            public bool AnyPendingInfo
            {
                get
                {
                    bool retVal;
                    lock (this)
                    {
                        retVal = m_listOfPendingInfo.Count > 0;
                    }
                    return retVal;
                }
            } // AnyPendingInfo
            /// <summary>
            /// Removes from the front, giving first-in, first-out order. Clearing m_thread inside
            /// the same lock that PushInfo takes means an entry pushed after this empty check finds
            /// m_thread null and starts a new worker, so it is not left waiting.
            /// </summary>
            private string[] PopPendingInfo()
            {
                string[] retVal = null;
                lock (this)
                {
                    int lastIndex = m_listOfPendingInfo.Count - 1;
                    if (lastIndex == -1)
                    {
                        m_thread = null;
                        return null;
                    }
                    retVal = m_listOfPendingInfo[0];
                    m_listOfPendingInfo.RemoveAt(0);
                    return retVal;
                }
            } // PopPendingInfo
            /// <summary>
            /// Empty short text becomes "???" and null bulk text becomes string.Empty, so the form
            /// never receives null.
            /// </summary>
            private void PushInfo(string shortInfo, string bulkInfo)
            {
                if (string.IsNullOrEmpty(shortInfo)) shortInfo = "???";
                if (string.IsNullOrEmpty(bulkInfo)) bulkInfo = string.Empty;
                string[] itemToPush = new string[] { shortInfo, bulkInfo }; ;
                lock (this)
                {
                    m_listOfPendingInfo.Add(itemToPush);
                    if (this.m_thread == null)
                    {
                        Thread thread = Thread;
                        // Started while the lock is still held; the worker's first pop waits for
                        // that lock, so it sees the entry just added.
                        thread.Start(itemToPush);
                    }
                }
            } // PushInfo
            public void ReportError(string shortInfo, string bulkInfo)
            {
                PushInfo(shortInfo, bulkInfo);
            }
            /// <summary>
            /// Queues two reports, then polls every 600 ms: the first time the queue is found empty
            /// it queues Error3, the second time it stops. Three reports are shown, and the method
            /// returns once the third has been taken off the queue.
            /// </summary>
            public void TestIt()
            {
                string testException = GetTestExceptionText();
                string testException2 = GetTestExceptionText();
                ReportError("Error1\nMulti line", testException);
                ReportError("Error2", testException2);
                int emptyQueueCount = 0;
                while (true)
                {
                    if (!AnyPendingInfo)
                    {
                        emptyQueueCount += 1;
                        if (emptyQueueCount > 1)
                        {
                            break;
                        }
                        ReportError("Error3", testException);
                    } // if (!AnyPendingInfo)
                    const int timeInterval = 600;
                    Thread.Sleep(timeInterval);
                } // while (true)
            } // TestIt


            /// <summary>
            /// Reading Length on the null str throws before string.Format runs, so the catch branch
            /// supplies the text. The first call stores the exception text; each later call wraps
            /// the stored text in one more "EXCEPTION info: " prefix and stores that, so the second
            /// call returns one prefix and the third two.
            /// </summary>
            private static string GetTestExceptionText()
            {
                string str = null;
                try
                {
                    str = string.Format("{0}}", str.Length);
                }
                catch (Exception exc)
                {
                    if (m_testExceptionText == null)
                    {
                        str = exc.ToString();
                        m_testExceptionText = str;
                    }
                    else
                    {
                        str = string.Format("EXCEPTION info: {0}", m_testExceptionText);
                        m_testExceptionText = str;
                    }
                }
                return str;
            } // GetTestExceptionText


            /// <summary>
            /// Kept between calls of GetTestExceptionText, so each call builds on the previous
            /// result.
            /// </summary>
            private static string m_testExceptionText = null;
        } // PRIVATE CLASS ErrorSingleton

    } // class ErrorOut
} // namespace ErrorOutNamespace
