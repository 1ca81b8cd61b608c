/*
 * Declares enumerations for channel kinds, display units, alarm codes, per-channel alarm states
 * and notification modes; they carry no logic and serve as field and parameter types elsewhere.
 */
namespace TViewService
{
    /// <summary>
    /// Values are implicit, 0 for TEMPERATURE through 3 for UNKNOWN, so reordering members changes
    /// their numbers.
    /// </summary>
    public enum TViewDeviceChannelType : int
    {
        TEMPERATURE,        //°C or °F temperature
        HUMIDITY,           //%rH relative humidity
        PRESSURE,           //Ps differential pressure 
        UNKNOWN             //Untyped sensor data
    };
    /// <summary>
    /// Follow defers to the device's own unit when resolved through UnitConversion.
    /// </summary>
    public enum TempUnit { C, F, Follow }
    public enum PressureUnit { inH2O, hPa, Follow }

    public enum TViewTemperatureType : byte { C = 0, F = 1 }//Degrees Farenheit = 1, Degrees Celsius = 0

    /// <summary>
    /// Alarm type codes delivered by the TView-2 analyzer.
    /// </summary>
    public enum AlarmType
    {
        AlarmStart0 = -32766, //0x8002
        AlarmStart1 = -32765, //0x8003
        AlarmEnd0 = -32764,   //0x8004
        AlarmEnd1 = -32763,   //0x8005
        SensorDisconnect = -32762,
        LastReview = -32761,
        ACOn = -32759,
        ACOff = -32760,
        MinMaxReset = -32758,
        SensorNoNewSample = -32757,
        WirelessInvalidReqPort = -32756,
        WirelessInvalidRecPort = -32755,
        WirelessSensorTimeout  = -32754,
        WirelessSensorDataLoss = -32753,
        WirelessErrorUnknown   = -32752,
        WiredSampleNotValid    = -32751,
        WiredSamplingSystemError = -32750,
        WiredSamplingError     = -32749,
        WiredSampleOverRange   = -32748,
        WiredSampleUnderRange  = -32747,
        WiredSensorNotPresent  = -32746,
        SampleMissedError1     = -32745,
        SampleMissedError2     = -32744,
        MissingSample          = 0,
        /// <summary>
        /// AlarmCodeMin (-32767) and AlarmCodeMax (-32743) sit one below AlarmStart0 and one above
        /// SampleMissedError2, bracketing the device codes; MissingSample and the codes 1 to 3 fall
        /// outside that range.
        /// </summary>
        AlarmCodeMax           = -32743,
        AlarmCodeMin           = -32767,
        AlertLow  = 1,
        AlertHigh = 2,
        UserEndedAlarm = 3,
    };
    /// <summary>
    /// Per-channel threshold/alarm state.
    /// </summary>
    public enum ChannelAlarmState
    {
        Nominal = 0,
        HighAlert = 1,
        LowAlert = 2,
        HighAlarm = 3,
        LowAlarm = 4,
        Disconnected = 5,
        Initializing = 6,
        NoAlarmSet = 7,
    };

    public enum NotificationMode
    {
        All = 0,
        /// <summary>
        /// Default is implicitly 1 and Off is 3, so 2 is not a member.
        /// </summary>
        Default,
        Off = 3
    }
}
