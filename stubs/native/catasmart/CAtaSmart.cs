// Stand-in for the ATA S.M.A.R.T. reader class of the native disk-health code: only its disk
// status values are named by the managed code.
namespace CAtaSmart
{
    /// <summary>Overall health of a disk as the S.M.A.R.T. reader rates it.</summary>
    public enum DISK_STATUS
    {
        UNKNOWN = 0,
        GOOD,
        CAUTION,
        BAD,
    }
}
