namespace Dashboard.Services.Firmware
{
    /// <summary>
    /// Hardware target for firmware flashing.
    /// </summary>
    public enum FlashDeviceType
    {
        /// <summary>
        /// Unknown is 0, so an unset value means no known target.
        /// </summary>
        Unknown  = 0,
        SAM_E70  = 1,
        STM32    = 2,
    }
}
