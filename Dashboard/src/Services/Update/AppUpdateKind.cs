namespace Dashboard.Services.Update
{
    /// <summary>Result of an <see cref="AppUpdateService"/> check.</summary>
    public enum AppUpdateKind
    {
        /// <summary>
        /// Unknown comes first, so a default value means no result yet.
        /// </summary>
        Unknown,
        UpToDate,
        UpdateAvailable,
    }
}
