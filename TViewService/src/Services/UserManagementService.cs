using System.Text.Json;

namespace TViewService.Services
{
    /// <summary>
    /// The pages' view of the user database. GetAllUsers returns copies, so a page can keep the
    /// previous values (for the audit diff) while an edit goes to the stored entry.
    /// </summary>
    public class UserManagementService
    {
        public List<TViewUserEntry> GetAllUsers() =>
            TViewUserDatabase.Instance.GetAllUsers()
                .Select(u => JsonSerializer.Deserialize<TViewUserEntry>(JsonSerializer.Serialize(u)))
                .ToList();

        /// <summary>Changes a user's e-mail notification settings and saves; false when there is no such user.</summary>
        public bool EditUserNotifications(string uniqueId, string secondaryEmail, bool notificationsEnabled,
                                          bool notifyOnACPower, bool notifyOnSensorChange)
        {
            var db = TViewUserDatabase.Instance;
            var entry = db.GetAllUsers().FirstOrDefault(u => u.UniqueID == uniqueId);
            if (entry == null)
                return false;
            entry.SecondaryEmail = string.IsNullOrWhiteSpace(secondaryEmail) ? null : secondaryEmail.Trim();
            entry.NotificationsEnabled = notificationsEnabled;
            entry.NotifyOnACPower = notifyOnACPower;
            entry.NotifyOnSensorChange = notifyOnSensorChange;
            db.SaveDatabase();
            return true;
        }
    }
}
