/*
 * Callback signature that passes an id, two error counts, the last current and the last error
 * code.
 */
namespace CANopentool
{
    public delegate void UpdateLampTestErrorList(uint id, uint errors, uint currentErrors, uint lastCurrent, uint lastErrorCode);
}
