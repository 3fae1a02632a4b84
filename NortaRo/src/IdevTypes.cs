using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// What an IdevMaster reads from: nothing yet, a connected device, or a backup folder.
    /// </summary>
    public enum IdevMode
    {
        None,
        Device,
        Backup
    }

    /// <summary>
    /// The stages of IdevMaster.Process in their running order; a stage already passed is skipped
    /// when Process runs again.
    /// </summary>
    public enum IdevStage
    {
        Preparing,
        Download,
        Afc,
        HouseArrest,
        Decrypt,
        Files,
        Contacts,
        Calendar,
        Keychain,
        Notes,
        Chats,
        Calls,
        Bookmarks,
        VoiceMemos,
        VoiceMails,
        PhotosLibrary,
        Wallet,
        Journal,
        Done
    }

    /// <summary>
    /// Codes that IdevException carries in its HResult.
    /// </summary>
    public enum IdevErrorCode
    {
        Unknown = 1,
        NoManifest,
        BadManifest,
        PasswordRequired,
        WrongPassword,
        DeviceGone,
        DeviceLocked,
        Cancelled
    }

    /// <summary>
    /// Raised when a device is attached: its UDID, its details and the native device reference.
    /// </summary>
    public delegate void IdevAttachDevice(string udid, NSDictionary info, nint amDevice);

    /// <summary>
    /// Raised when the device with this UDID is detached.
    /// </summary>
    public delegate void IdevDetachDevice(string udid);
}
