namespace TViewService
{
    /// <summary>
    /// Stored user record. The constructor gives a new record a fresh UniqueID and its default
    /// preferences.
    /// </summary>
    public class TViewUserEntry {
        public string UniqueID { get; set; }
        public string? UserId { get; set; }
        public string? Password { get; set; }
        public string? Name { get; set; }
        public string? Location { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? SecondaryEmail { get; set; }
        public string Role { get; set; }
        public bool NotificationsEnabled { get; set; }
        public bool NotifyOnACPower { get; set; }
        public bool NotifyOnSensorChange { get; set; }
        /// <summary>
        /// Not set by the constructor, so it is null on a new entry despite being non-nullable.
        /// </summary>
        public string WebPasswordHash { get; set; }
        public long SessionId { get; set; }
        /// <summary>Per-user preference for displaying ALL temperature values.
        /// <see cref="TempUnit.Follow"/> lets each device keep its own native unit.</summary>
        public TempUnit TempUnit { get; set; }
        /// <summary>Per-user preference for displaying ALL pressure values.
        /// <see cref="PressureUnit.Follow"/> lets each device keep its own native unit.</summary>
        public PressureUnit PressureUnit { get; set; }
        /// <summary>When true, a temperature channel and its humidity channel are shown combined.</summary>
        public bool CombineTempRh { get; set; }


        /// <summary>
        /// Deserializers that call this constructor keep these defaults for any field that is
        /// absent from the input.
        /// </summary>
        public TViewUserEntry() {
            // A new GUID on every construction, so every new entry gets its own identifier unless
            // one is assigned afterwards.
            UniqueID = Guid.NewGuid().ToString();
            Role = "Admin";             // default to admin until more granularity is needed
            SessionId = 0;
            TempUnit = TempUnit.F;
            PressureUnit = PressureUnit.inH2O;
            CombineTempRh = true;
            NotificationsEnabled = true;
            NotifyOnACPower = true;
            NotifyOnSensorChange = true;
        }
    }
}
