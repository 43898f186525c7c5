/*
 * Kinds of PDO parameter entries; None is the zero default value.
 */
namespace CANopentool
{
    internal enum PdoParameterCategory
    {
        None,
        MapCount,
        MapPar,
        CobId,
        TransmissionType,
        InhibitTime,
        EventTimer
    }
}
