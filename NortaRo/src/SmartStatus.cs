namespace NortaRo
{
    /// <summary>
    /// Health of a disk, of one of its S.M.A.R.T. attributes, of its temperature or of an SSD's
    /// wear. The host names the same states in several ways; those are aliases of the four.
    /// </summary>
    public enum SmartStatus
    {
        Unknown = 0,
        Good = 1,
        Caution = 2,
        Bad = 3,

        Warning = Caution,
        Critical = Bad,
        SmartStatusUndefined = Unknown,
        SmartStatusWarning = Caution,
        SmartStatusDanger = Bad
    }
}
