namespace TViewService
{
    /// <summary>
    /// Preview of who would receive an alarm email and why.
    /// </summary>
    public class NotificationPreview
    {
        /// <summary>
        /// Serial of the device whose alarm this preview describes.
        /// </summary>
        public string DeviceSerial { get; set; }
        public string SensorSerial { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Users who would receive the alarm, each with the reason they qualify.
        /// </summary>
        public List<NotificationPreviewUser> Included { get; set; }
        /// <summary>
        /// Users who would not receive it, each with the reason they are left out.
        /// </summary>
        public List<NotificationPreviewUser> Excluded { get; set; }
        /// <summary>
        /// Final set of addresses the alarm would go to.
        /// </summary>
        public List<string> Addresses { get; set; }
        /// <summary>
        /// Plain-English summary of why nobody would be notified, when that's the case.
        /// </summary>
        public string OverallReason { get; set; }
    }

    /// <summary>
    /// A single user who would NOT be notified, with a category reason and a finer detail.
    /// </summary>
    public class SilentUserFinding
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// High-level reason category.
        /// </summary>
        public string Reason { get; set; }
        /// <summary>
        /// Finer detail of the reason.
        /// </summary>
        public string Detail { get; set; }
        /// <summary>
        /// Ranks how serious this finding is; the scale is set by whoever fills it in.
        /// </summary>
        public int Severity { get; set; }
    }

    /// <summary>
    /// A user in a notification preview, with the reason for their inclusion or exclusion.
    /// </summary>
    public class NotificationPreviewUser
    {
        public string UserId { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Second address for the same user, kept apart from the main one.
        /// </summary>
        public string SecondaryEmail { get; set; }
        public string Reason { get; set; }
    }
}
