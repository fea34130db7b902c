/*
 * Fault codes a supply reports, and the log categories Comms writes under, each category being
 * one of Logger's log numbers.
 */
namespace MiriTra
{
    public enum FltCode : byte
    {
        NoFaults = 0,
        OverVoltage,
        OverCurrent,
        CriticallyHot
    }

    public enum LogEntryCategories
    {
        Error = Logger.ErrLog
    }
}
