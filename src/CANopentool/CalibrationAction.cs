namespace CANopentool
{
    /// <summary>
    /// Signature for one calibration of the calibration page; returns whether the unit accepted it.
    /// </summary>
    internal delegate bool CalibrationAction();
}
