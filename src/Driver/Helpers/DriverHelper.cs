namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper
{
    /// <summary>
    /// Keys of values held for the driver application
    /// </summary>
    public enum DriverAppKey
    {
        RequestObject = 0,
    }

    /// <summary>
    /// Exit codes and states of a driver operation
    /// </summary>
    public enum DriverExitCode
    {
        Pending = 0,
        Succeeded = 1,
        Running = 2,
        ExitedWithErrors = 3,
        Failed = 4,
        RebootingSystem = 5,
        WaitingForReboot = 6,
        RequiresReboot = 7,
        NotApplicable = 8,
        MissingDependency = 9,
        FileNotFound = 10,
        InvalidDigitalSignature = 11,
        InvalidChecksum = 12,
        PowerAdapterRequired = 13,
        BitLockerAndTpmInUse = 14,
        Cancelled = 15,
        PendingSelfUpdate = 16,
        Suppressed = 17,
        Downloading = 18,
        Downloaded = 19,
        Error = 20,
        Installing = 21,
        Installed = 22,
        InstallError = 23,
        Done = 24,
        Complete = 25,
        Cancelling = 26,
        RestartRequired = 27,
        IncorrectBIOSPassword = 28,
        ERROR = 29,
        SUCCESSFUL = 30,
        UNSUCCESSFUL = 31,
        REBOOT_REQUIRED = 32,
        DEP_SOFT_ERROR = 33,
        DEP_HARD_ERROR = 34,
        ERROR_INSTALL_PLATFORM_UNSUPPORTED = 35,
        REBOOTING_SYSTEM = 36,
        PASSWORD_REQUIRED = 37,
        NO_DOWNGRADE = 38,
        REBOOT_UPDATE_PENDING = 39,
        NOT_APPLICABLE = 100,
        UNKNOWN_OPTION = 1608,
        APPLICATION_EXIT = 1073807364,
        UnknownCode = 1073807365,
        None = 1073807366,
    }

    /// <summary>
    /// Whether a driver operation is new or an update of an existing one
    /// </summary>
    public enum DriverOperationStatus
    {
        NewOperation = 0,
        UpdateOperation = 1,
    }
}
