namespace Dashboard.Services.Firmware
{
    /// <summary>Result of comparing a connected device's firmware against available releases.</summary>
    public enum FirmwareCheckKind
    {
        /// <summary>
        /// Unknown comes first, so a default value means no result yet.
        /// </summary>
        Unknown,
        UpToDate,
        UpdateAvailable,
    }
}
