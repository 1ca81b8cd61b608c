namespace TViewService
{
    /// <summary>Series color per measurement type; null where a type has none.</summary>
    public static class MeasurementColors
    {
        public static string For(TViewDeviceChannelType type) => type switch
        {
            TViewDeviceChannelType.TEMPERATURE => "#4caf50",
            TViewDeviceChannelType.HUMIDITY => "#1976d2",
            TViewDeviceChannelType.PRESSURE => "#7b1fa2",
            _ => null,
        };
    }
}
