/*
 * Kinds of information request command; Undefined is the zero default value.
 */
namespace CANopentool
{
    public enum RequestForInfoCommand
    {
        Undefined,

        IcmDataRead,

        IcmDataWrite,

        IxNodeIdBaudrateCommit,
    }
}
