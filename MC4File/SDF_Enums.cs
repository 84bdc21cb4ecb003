/*
 * Enumerations shared by the file model: target-check results, group record categories (cast to a
 * byte and stored as RecordCategory, with Configuration as 0), and where the current file came
 * from.
 */
namespace MC4File
{
    public enum FileTargetCheckResult
    {
        FileIsNull,
        MajorVersionMismatch,
        TargetSupported,
        TargetNotSupported,
        TargetMatched,
        TargetNotMatched
    }

    public enum GroupRecordCategory
    {
        Configuration,
        History,
        Event,
        RTdata,
        TCR,
        RUNdata,
        FactoryCal,
        Internal
    }

    public enum SDFFileSource
    {
        None,
        NewFileUnsaved,
        NewFile,
        ExistingFile,
        DeviceFile
    }
}
