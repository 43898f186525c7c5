using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CANopentool
{
    /// <summary>
    /// The calibration page of the main windows: its jobs on the unit and its log. Calibrations
    /// take seconds: they run in order on a task, with the page disabled until the last one ends.
    /// </summary>
    internal class CalibrationPage
    {
        /// <summary>
        /// Calibration references at the full scale of each range: 10 V and 32 V in mV, 20 mA in uA.
        /// </summary>
        private const ushort CalibrationRef10V = 10000;
        private const ushort CalibrationRef32V = 32000;
        private const ushort CalibrationRefCurrent = 20000;

        /// <summary>
        /// The analog mode the page sets on inputs 1-8 (0-32 V), and the digital mode it sets on
        /// digital inputs 1-4 (0-24 V, nominal value 22 V).
        /// </summary>
        private const int CalibrationAnalogMode = 7;
        private const int CalibrationDigitalMode = 2;

        private Control m_page;
        private RichTextBox m_log;
        private CanOpenHandler m_canOpenHandler;
        private AnAction m_beginTestCanVisit;
        private AnAction m_endTestCanVisit;

        /// <summary>
        /// The window's page, its log and handler, and the window's start and end of a request
        /// that needs test CAN.
        /// </summary>
        public CalibrationPage(Control page, RichTextBox log, CanOpenHandler canOpenHandler, AnAction beginTestCanVisit, AnAction endTestCanVisit)
        {
            this.m_page = page;
            this.m_log = log;
            this.m_canOpenHandler = canOpenHandler;
            this.m_beginTestCanVisit = beginTestCanVisit;
            this.m_endTestCanVisit = endTestCanVisit;
        }

        public void Calibrate10V()
        {
            this.RunCalibrations(Calibration("Calibration 0-10 V", () => this.m_canOpenHandler.Calibrate10V(CalibrationRef10V)));
        }

        public void Calibrate32V()
        {
            this.RunCalibrations(Calibration("Calibration 0-32 V", () => this.m_canOpenHandler.Calibrate32V(CalibrationRef32V)));
        }

        public void CalibrateCurrent(int firstInput, int lastInput)
        {
            List<KeyValuePair<string, CalibrationAction>> calibrations = new List<KeyValuePair<string, CalibrationAction>>();
            for (int input = firstInput; input <= lastInput; input++)
            {
                int calibratedInput = input;
                calibrations.Add(Calibration("Current calibration input " + input, () => this.m_canOpenHandler.CalibrateCurr(CalibrationRefCurrent, calibratedInput)));
            }
            this.RunCalibrations(calibrations.ToArray());
        }

        public void SetAnalogMode()
        {
            for (int input = 1; input <= 8; input++)
            {
                this.m_canOpenHandler.SetAnalogMode(input, CalibrationAnalogMode);
            }
            this.AddCalibrationText("Analog inputs 1-8 set to 0-32 V");
        }

        public void SetDigitalMode()
        {
            for (int input = 1; input <= 4; input++)
            {
                this.m_canOpenHandler.SetDigitalMode(input, CalibrationDigitalMode);
            }
            this.AddCalibrationText("Digital inputs 1-4 set to 0-24 V");
        }

        /// <summary>
        /// The log keeps its latest line in view.
        /// </summary>
        public void ShowLatestLine()
        {
            this.m_log.SelectionStart = this.m_log.TextLength;
            this.m_log.ScrollToCaret();
        }

        private static KeyValuePair<string, CalibrationAction> Calibration(string name, CalibrationAction calibrate)
        {
            return new KeyValuePair<string, CalibrationAction>(name, calibrate);
        }

        /// <summary>
        /// Each result goes to the log.
        /// </summary>
        private void RunCalibrations(params KeyValuePair<string, CalibrationAction>[] calibrations)
        {
            this.m_page.Enabled = false;
            Task task = new Task(() =>
            {
                this.m_page.Invoke(this.m_beginTestCanVisit);
                foreach (KeyValuePair<string, CalibrationAction> calibration in calibrations)
                {
                    // A fresh temporary interface holds only readings sent after this
                    // calibration's reference, not those queued during the one before.
                    this.m_canOpenHandler.TerminateCanTemp();
                    bool ok = calibration.Value();
                    this.m_page.BeginInvoke(new Action<string>(this.AddCalibrationText), calibration.Key + (ok ? ": OK" : ": FAILED"));
                }
                this.m_page.Invoke(this.m_endTestCanVisit);
                this.m_page.BeginInvoke(new AnAction(this.CalibrationsDone));
            });
            task.Start();
        }

        private void CalibrationsDone()
        {
            this.m_page.Enabled = true;
        }

        private void AddCalibrationText(string text)
        {
            this.m_log.AppendText(text + "\r\n");
        }
    }
}
