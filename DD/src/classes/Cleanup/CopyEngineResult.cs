namespace DD.classes.Cleanup
{
    /// <summary>
    /// The HRESULTs a clean-up removal reports: the shell copy engine's COPYENGINE_E_* codes and
    /// the Win32 errors of a file operation.
    /// </summary>
    public enum CopyEngineResult : uint
    {
        UserCancelled = 0x80270000,
        Cancelled = 0x80270001,
        RequiresElevation = 0x80270002,
        SameFile = 0x80270003,
        DiffFs = 0x80270004,
        AlreadyExistsNormal = 0x80270005,
        AlreadyExistsReadonly = 0x80270006,
        AlreadyExistsSystem = 0x80270007,
        AlreadyExistsFolder = 0x80270008,
        DiskFull = 0x8027000E,
        RecycleUnknownError = 0x80270011,
        FileNotFound = 0x80070002,
        PathNotFound = 0x80070003,
        AccessDenied = 0x80070005,
        SharingViolation = 0x80070020,
        LockViolation = 0x80070021,
        NotEnoughSpace = 0x80070070,
        DirNotEmpty = 0x80070091,
        FilenameTooLong = 0x800700CE,
        Fail = 0x80004005
    }
}
