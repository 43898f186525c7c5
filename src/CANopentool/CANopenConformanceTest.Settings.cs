namespace CANopentool
{
    internal partial class CANopenConformanceTest
    {
        /// <summary>
        /// Which of the TestIt self-tests runs; 0 runs none, as the program's other self-tests
        /// stay off.
        /// </summary>
        private static int TestSelected = 0;

        private static bool TraceAny = false;

        /// <summary>
        /// The raw conformance test script text. It is not part of the sources, so it stays empty
        /// and the parsed list of test items is empty.
        /// </summary>
        private static string m_confTestRawData = string.Empty;
    }
}
