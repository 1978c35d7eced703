using System;
using System.Collections.Generic;
using System.Linq;

namespace ErrorOutNamespace
{
    /// <summary>
    /// For error logging
    /// </summary>
    public static class ErrorOut
    {
        /// <summary>
        /// Single object containing the error boxes
        /// </summary>
        private static ErrorSingleton m_singleton = new ErrorSingleton();

        /// <summary>
        /// Cached value of the UsingExtendedErrorOutput property
        /// </summary>
        private static bool? m_usingExtendedErrorOutput;
        /// <summary>
        /// Whether errors are shown in the error dialog
        /// </summary>
        public static bool UsingExtendedErrorOutput
        {
            get
            {
                // The value is always set to true, so ReportError never returns early as things
                // stand.
                if (!m_usingExtendedErrorOutput.HasValue)
                {
                    m_usingExtendedErrorOutput = true;
                }

                return m_usingExtendedErrorOutput.Value;
            }
        }

        /// <summary>
        /// Runs a test of the error output
        /// </summary>
        public static void TestIt()
        {
            // The test runs on the calling thread and blocks it until every queued box has been
            // closed.
            m_singleton.TestIt();

            ErrorOut.ReportError("EndOfTest", "EndOfTestBulkInfo");
        }

        /// <summary>
        /// Reports a CAN bus error
        /// </summary>
        /// <param name="bulkInfo"></param>
        public static void ReportErrorCanInitError(string bulkInfo)
        {
            ReportError("Could not initialize CAN", bulkInfo);
        }

        /// <summary>
        /// Report an error that occured with some brief info and bulk info (some details)
        /// </summary>
        /// <param name="shortInfo">Breif info, such as "Could not write to EEPROM"</param>
        /// <param name="bulkInfo">Extra information</param>
        public static void ReportError(string shortInfo, string bulkInfo)
        {
            // Errors are dropped here without a trace whenever extended output is turned off.
            if (!UsingExtendedErrorOutput)
            {
                return;
            }

            m_singleton.ReportError(shortInfo, bulkInfo);
        }

        /// <summary>
        /// Singleton containing multiple error boxes
        /// </summary>
        private class ErrorSingleton
        {
            /// <summary>
            /// The form that shows the error info
            /// </summary>
            private ErrorReportForm m_form;

            /// <summary>
            /// The method that the thread will run
            /// </summary>
            private System.Threading.ParameterizedThreadStart m_threadBodyMethod;

            /// <summary>
            /// The main thread containing the code that runs the errors
            /// </summary>
            private System.Threading.Thread m_thread;
            /// <summary>
            /// Exception text kept from the previous test run
            /// </summary>
            private static string m_testExceptionText;
            /// <summary>
            /// Gets the ThreadBodyMethod property.
            /// </summary>
            private System.Threading.ParameterizedThreadStart ThreadBodyMethod
            {
                get
                {
                    // If the ThreadBodyMethod has not yet been initialized, then do that now.
                    if (m_threadBodyMethod == null)
                    {
                        m_threadBodyMethod = this.ThreadBody;
                    }

                    return m_threadBodyMethod;
                }
            }
            /// <summary>
            /// Gets the Thread property.
            /// </summary>
            private System.Threading.Thread Thread
            {
                get
                {
                    // If the Thread has not yet been initialized, then do that now.
                    if (m_thread == null)
                    {
                        // One STA thread shows the dialogs, because WinForms modal dialogs need a
                        // single-threaded apartment.
                        m_thread = new System.Threading.Thread(this.ThreadBodyMethod);
                        m_thread.TrySetApartmentState(System.Threading.ApartmentState.STA);
                    }

                    return m_thread;
                }
            }
            /// <summary>
            /// The method that forms the main thread
            /// </summary>
            /// <param name="parameter">The error messages</param>
            private void ThreadBody(object parameter)
            {
                // Loop until all of the pending info has been handled.
                string[] pendingInfo;
                // Shows the queued errors one by one as modal dialogs, in the order they arrived.
                // The loop exits once PopPendingInfo finds the queue empty, and that call also
                // disposes the form and clears m_thread. The start parameter is not used, because
                // items are taken from the queue instead.
                do
                {
                    // Get the next pending info. If none, then the PopPendingInfo call will end this thread.
                    pendingInfo = this.PopPendingInfo();
                    if (pendingInfo != null)
                    {
                        // If the form has not yet been created, then do so now.
                        if (m_form == null)
                        {
                            m_form = new ErrorReportForm();
                        }

                        // Set the form properties and show it.
                        m_form.TitleInfo = "SX Config Tool";
                        m_form.BriefInfo = GetInfoStr(pendingInfo, 0);
                        m_form.BulkInfo = GetInfoStr(pendingInfo, 1);
                        // ShowDialog blocks until the box is closed, so later errors wait their
                        // turn in the queue.
                        m_form.ShowDialog();
                    }
                }
                while (pendingInfo != null);
            }
            /// <summary>
            /// Gets an item of the info with normalized line breaks
            /// </summary>
            /// <param name="info">The info</param>
            /// <param name="index">The index</param>
            /// <returns>The item text</returns>
            private static string GetInfoStr(string[] info, int index)
            {
                // Get the specified item base string. If none, then the calling function will handle this case.
                string itemStrBase = GetInfoStrBase(info, index);

                // Normalize the line breaks.
                if (itemStrBase.IndexOf('\n') != -1)
                {
                    // Bare \n line breaks become \r\n, which the multiline TextBox needs to show
                    // them. Existing \r\n breaks are first folded to \n so they are not doubled.
                    // For example, "a\nb\r\nc" becomes "a\r\nb\r\nc".
                    itemStrBase = itemStrBase.Replace("\r\n", "\n");
                    itemStrBase = itemStrBase.Replace("\n", "\r\n");
                }

                return itemStrBase;
            }
            /// <summary>
            /// Gets an item of the info, or an empty string if there is none
            /// </summary>
            /// <param name="info">The info</param>
            /// <param name="index">The index</param>
            /// <returns>The string</returns>
            private static string GetInfoStrBase(string[] info, int index)
            {
                // A null array, or an index out of range, gives an empty string rather than
                // throwing.
                int itemCount = info == null ? 0 : info.Length;

                if (index < 0)
                {
                    return string.Empty;
                }
                else if (index >= itemCount)
                {
                    return string.Empty;
                }

                return info[index];
            }
            /// <summary>
            /// List of errors that need seeing
            /// </summary>
            private List<string[]> m_listOfPendingInfo = new List<string[]>();

            /// <summary>
            /// Initializes a new instance of the ErrorSingleton class
            /// </summary>
            public ErrorSingleton()
            {

            }

            /// <summary>
            /// Any errors that need to be looked at still?
            /// </summary>
            public bool AnyPendingInfo
            {
                get
                {
                    // Lock the m_listOfPendingInfo vector.
                    bool val;
                    lock (this)
                    {
                        val = m_listOfPendingInfo.Count > 0;
                    }

                    return val;
                }
            }

            /// <summary>
            /// Removes one pending item of info and returns it.
            /// </summary>
            /// <returns>The error</returns>
            private string[] PopPendingInfo()
            {
                // Lock this object so that other threads that call push cannot interfere.
                lock (this)
                {
                    // Get the next pending info. If none, then reset the thread object and return.
                    // Clearing m_thread inside the lock means the next PushInfo starts a new
                    // thread, since a thread cannot be restarted once it has run. The thread then
                    // ends after this call. Its form is disposed first, under the same lock, so
                    // that the new thread creates a form of its own.
                    if (m_listOfPendingInfo.Count == 0)
                    {
                        // Clean up.
                        if (m_form != null)
                        {
                            m_form.Dispose();
                            m_form = null;
                        }
                        m_thread = null;
                        return null;
                    }

                    // Get the next string in the list.
                    string[] result = m_listOfPendingInfo[0];

                    // Remove the result from the list of pending info.
                    m_listOfPendingInfo.RemoveAt(0);

                    // Return the result.
                    return result;
                }
            }

            /// <summary>
            /// Gets a string containing information about the exception
            /// </summary>
            /// <returns></returns>
            private static string GetTestExceptionText()
            {
                // Forcing an exception so that the processing for it can be tested.
                string s = null;

                try
                {
                    // The string s is null, so s.Length throws on purpose to produce real
                    // exception text.
                    s = string.Format("{0}}", s.Length);
                }
                catch (Exception ex)
                {
                    if (m_testExceptionText == null)
                    {
                        s = ex.ToString();
                        m_testExceptionText = s;
                    }
                    else
                    {
                        // Each later call wraps the previous text again, so the second call
                        // returns "EXCEPTION info: " followed by the first text.
                        s = string.Format("EXCEPTION info: {0}", m_testExceptionText);
                        m_testExceptionText = s;
                    }
                }

                return s;
            }
            /// <summary>
            /// Pushes another info item into the stack of items to handle.
            /// </summary>
            /// <param name="shortInfo">Short error string</param>
            /// <param name="bulkInfo">Longer error string</param>
            private void PushInfo(string shortInfo, string bulkInfo)
            {
                // Form the pending message.
                if (string.IsNullOrEmpty(shortInfo))
                {
                    // A missing summary shows as "???" so the box never has an empty title line.
                    shortInfo = "???";
                }
                if (string.IsNullOrEmpty(bulkInfo))
                {
                    bulkInfo = string.Empty;
                }

                string[] newItem = new string[] { shortInfo, bulkInfo };

                // Lock this object so that other threads that call PopPendingInfo cannot interfere.
                lock (this)
                {
                    // Save the new info.
                    m_listOfPendingInfo.Add(newItem);

                    // If there is no active thread, then create one.
                    if (m_thread == null)
                    {
                        m_thread = Thread;
                        m_thread.Start(newItem);
                    }
                }
            }
            /// <summary>
            /// Report an error that occured with some brief info and bulk info (some details
            /// </summary>
            /// <param name="shortInfo">Breif info, such as "Could not write to EEPROM".</param>
            /// <param name="bulkInfo">Extra information.</param>
            public void ReportError(string shortInfo, string bulkInfo)
            {
                PushInfo(shortInfo, bulkInfo);
            }

            /// <summary>
            /// Does the test and shows error boxes one after another
            /// </summary>
            public void TestIt()
            {
                // Force an exception and get the associated exception text.
                string exceptionText1 = GetTestExceptionText();
                string exceptionText2 = GetTestExceptionText();


                ErrorOut.ReportError("Error1\nMulti line", exceptionText1);
                ErrorOut.ReportError("Error2", exceptionText2);

                int count = 0;
                // Waits until the queue is empty, posts Error3 once, then waits for it to empty
                // again. The queue is checked every 600 ms.
                while (true)
                {
                    if (!this.AnyPendingInfo)
                    {
                        ++count;

                        if (count > 1)
                        {
                            break;
                        }

                        ErrorOut.ReportError("Error3", exceptionText1);
                    }
                    System.Threading.Thread.Sleep(600);
                }
            }
        }
    }
}
