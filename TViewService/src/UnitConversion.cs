using System.Linq;

namespace TViewService
{
    /// <summary>
    /// Shared unit-conversion + channel-info helpers.
    /// Gives every client the same per-user unit preference handling.
    /// </summary>
    public static class UnitConversion
    {
        // --- Raw conversions (no truncation, for calculation) -------------------

        public static double CToFRaw(double celsius)
        {
            // Example: 25 °C gives 25 × 9 / 5 + 32 = 77 °F.
            return (celsius * 9.0 / 5.0) + 32.0;
        }

        // --- Display conversions (truncated, for UI) ----------------------------

        public static double CToF(double celsius, int decimalPlaces = 1)
        {
            double result = CToFRaw(celsius);
            double scale = Math.Pow(10, decimalPlaces);
            // Truncates toward zero rather than rounding. Example: 36.67 °C gives 98.006 °F, shown
            // as 98.0; -0.06 gives -0.0 and not -0.1.
            return Math.Truncate(result * scale) / scale;
        }

        public static double FToC(double fahrenheit, int decimalPlaces = 1)
        {
            double result = (fahrenheit - 32.0) * 5.0 / 9.0;
            double scale = Math.Pow(10, decimalPlaces);
            // Example: 100 °F gives 37.777…, shown as 37.7 and not 37.8.
            return Math.Truncate(result * scale) / scale;
        }

        // --- Channel display helpers --------------------------------------------

        /// <summary>
        /// Converts a differential-pressure reading in inH2O into the per-user display unit.
        /// hPa = inH2O × 2.49089 (1 inH2O = 249.089 Pa).
        /// </summary>
        public static double ConvertPressure(double inH2O, PressureUnit pu)
        {
            // Any value other than hPa, including Follow, returns the input unchanged. Resolve
            // Follow first. Example: 1.5 inH2O gives 3.736 hPa.
            return (pu == PressureUnit.hPa) ? inH2O * 2.49089 : inH2O;
        }

        /// <summary>Unit suffix appended after a pressure number (inH2O uses &quot;).</summary>
        public static string GetPressureUnitLabel(PressureUnit pu)
        {
            // Follow also maps to the inch mark.
            return (pu == PressureUnit.hPa) ? "hPa" : "\"";
        }

        /// <summary>Format string for a displayed pressure number, independent of the unit.</summary>
        public static string GetPressureFormatString(PressureUnit pu)
        {
            return (pu == PressureUnit.hPa) ? "{0:0.000}" : "{0:0.000}";
        }

        public static string GetTempUnitLabel(TempUnit tu)
        {
            // Follow maps to °F here, so it should be resolved before labelling.
            return tu == TempUnit.C ? "°C" : "°F";
        }

        public static string GetChannelUnitLabel(TViewDeviceChannelType type, bool fahrenheit)
        {
            return type switch
            {
                TViewDeviceChannelType.TEMPERATURE => fahrenheit ? "°F" : "°C",
                TViewDeviceChannelType.HUMIDITY  => "%",
                TViewDeviceChannelType.PRESSURE  => "\"",
                _ => "",
            };
        }

        /// <summary>Resolve the per-user temperature unit against a device's native unit.
        /// When the user preference is <see cref="TempUnit.Follow"/> the channel's
        /// <see cref="TViewDBChannelInfo.DisplayUnitSuffix"/> decides.</summary>
        public static TempUnit ResolveTempUnit(TempUnit userPref, TViewDBChannelInfo? channel)
            => ResolveTempUnit(userPref, channel?.DisplayUnitSuffix);

        /// <summary>Overload that works straight off a device's unit string.
        /// Shared with client-side code (clients include TViewCommon) so clients and server-side widgets classify a unit the same way.</summary>
        public static TempUnit ResolveTempUnit(TempUnit userPref, string? displayUnitSuffix)
        {
            if (userPref != TempUnit.Follow) return userPref;
            // A missing suffix gives F, the same as the user entry's default.
            if (string.IsNullOrEmpty(displayUnitSuffix)) return TempUnit.F; // safe fallback
            // The suffix is e.g. "C" or "°F" — first char is the scale.
            char first = displayUnitSuffix.Trim().TrimStart('°').FirstOrDefault();
            // Only a leading C or c selects Celsius. An unrecognized suffix, or one that is only
            // "°", gives F.
            return (first == 'C' || first == 'c') ? TempUnit.C : TempUnit.F;
        }

        /// <summary>Resolve the per-user pressure unit against a device's native unit.
        /// When the user preference is <see cref="PressureUnit.Follow"/> the channel's
        /// <see cref="TViewDBChannelInfo.DisplayUnitSuffix"/> decides.</summary>
        public static PressureUnit ResolvePressureUnit(PressureUnit userPref, TViewDBChannelInfo? channel)
            => ResolvePressureUnit(userPref, channel?.DisplayUnitSuffix);

        /// <summary>Overload that works straight off a device's unit string.
        /// Shared with client-side code (clients include TViewCommon) so clients and
        /// server-side widgets classify a unit the same way.</summary>
        public static PressureUnit ResolvePressureUnit(PressureUnit userPref, string? displayUnitSuffix)
        {
            if (userPref != PressureUnit.Follow) return userPref;
            // A missing suffix gives inH2O, the unit ConvertPressure treats as native.
            if (string.IsNullOrEmpty(displayUnitSuffix)) return PressureUnit.inH2O; // safe fallback
            // hPa-based devices have a "hP…" suffix; everything else is inH2O.
            return displayUnitSuffix.Trim().StartsWith("hP", StringComparison.OrdinalIgnoreCase)
                ? PressureUnit.hPa
                : PressureUnit.inH2O;
        }

        /// <summary>
        /// temperatureDecimals must be at least 0, because new string throws on a negative count.
        /// With 0 the format is "{0:0.}", which prints no decimals.
        /// </summary>
        public static string GetChannelFormat(TViewDeviceChannelType type, int temperatureDecimals = 1)
        {
            return type switch
            {
                TViewDeviceChannelType.TEMPERATURE => "{0:0." + new string('0', temperatureDecimals) + "}",
                TViewDeviceChannelType.HUMIDITY    => "{0:0}",
                TViewDeviceChannelType.PRESSURE    => "{0:0.000}",
                _ => "{0}",
            };
        }
    }
}
