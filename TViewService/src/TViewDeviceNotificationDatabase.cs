/*
 * Runs as one shared instance that reads the JSON file once, on first use, and keeps the list in
 * memory; every public method takes _lock, finds the device entry by serial, changes the list and
 * then rewrites the whole file through Save. A call that changes nothing returns without writing.
 * A failed write is only logged, so the in-memory list can be ahead of the file until the next
 * successful save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService
{
    /// <summary>
    /// The devices whose alarms are e-mailed, each with its notification contacts, kept in
    /// TViewDeviceNotifications.json in the configuration root.
    /// </summary>
    public class TViewDeviceNotificationDatabase
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<TViewDeviceNotificationDatabase>();
        private static readonly object _instanceLock = new();
        private static TViewDeviceNotificationDatabase _instance;

        public static TViewDeviceNotificationDatabase Instance
        {
            // If the constructor throws, for example on an unreadable or malformed file, _instance
            // stays null and the next access tries again.
            get { lock (_instanceLock) return _instance ??= new TViewDeviceNotificationDatabase(); }
        }

        private const string FileName = "TViewDeviceNotifications.json";

        /// <summary>
        /// The settings classes keep their state in public fields, and a contact is built with
        /// its id, so both are taught to the serializer here.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new()
        {
            WriteIndented = true,
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        // Each contact read back is first built with an empty id, and the stored
                        // fields are then set over it.
                        if (info.Type == typeof(TV2ContactNotificationSettings))
                            info.CreateObject = () => new TV2ContactNotificationSettings("");
                    },
                },
            },
        };

        private readonly object _lock = new();
        private readonly List<TViewTV2DeviceNotification> _entries;

        private TViewDeviceNotificationDatabase()
        {
            string path = FilePath;
            // A missing file, or one holding a JSON null, starts an empty list.
            _entries = File.Exists(path)
                ? JsonSerializer.Deserialize<List<TViewTV2DeviceNotification>>(File.ReadAllText(path), _json) ?? new()
                : new();
        }

        private static string FilePath => Path.Combine(TViewServerConfigurationSys.GetConfigRoot(), FileName);

        /// <summary>Caller holds _lock.</summary>
        private void Save()
        {
            try
            {
                // Writing to a .tmp file and then moving it over the real one with overwrite means
                // a write that stops partway leaves the earlier file in place rather than a
                // truncated one.
                File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(_entries, _json));
                File.Move(FilePath + ".tmp", FilePath, true);
            }
            catch (Exception ex)
            {
                // Errors are not thrown, so the caller's change stands in memory even though the
                // file keeps its old content.
                _log.LogWarning(ex, "Could not write {File}", FilePath);
            }
        }

        /// <summary>
        /// Caller holds _lock. The serial is matched ignoring case, so "ab12" finds an entry stored
        /// as "AB12", and the first match wins.
        /// </summary>
        private TViewTV2DeviceNotification Find(string serial)
            => _entries.FirstOrDefault(e => string.Equals(e.serialNumber, serial, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds the device to the list; a device already on it keeps its contacts.</summary>
        public void RegisterDevice(TViewDBDeviceInfo device)
        {
            lock (_lock)
            {
                // A device already on the list is left as it is and nothing is written.
                if (Find(device.SerialNumber) != null) return;
                _entries.Add(new TViewTV2DeviceNotification { serialNumber = device.SerialNumber });
                Save();
            }
        }

        public void RemoveDeviceFromList(string serial)
        {
            lock (_lock)
            {
                if (_entries.RemoveAll(e => string.Equals(e.serialNumber, serial, StringComparison.OrdinalIgnoreCase)) > 0)
                    Save();
            }
        }

        /// <summary>
        /// Returns the live entry, not a copy, so a change made through it is not saved by itself
        /// and reaches the file only with a later write.
        /// </summary>
        public TViewTV2DeviceNotification? GetEntryBySerial(string serial)
        {
            lock (_lock)
                return Find(serial);
        }

        /// <summary>False when the device is not on the list or already has a contact with that id.</summary>
        public bool AddContact(string deviceSerial, TV2ContactNotificationSettings contact)
        {
            lock (_lock)
            {
                var entry = Find(deviceSerial);
                // Contact ids are compared with ordinal, case-sensitive ==, unlike device serials.
                if (entry == null || entry.contactList.Any(c => c.contactSerialNumber == contact.contactSerialNumber))
                    return false;
                entry.contactList.Add(contact);
                Save();
                return true;
            }
        }

        /// <summary>Replaces the contact with the same id; false when there is none.</summary>
        public bool EditContact(string deviceSerial, TV2ContactNotificationSettings contact)
        {
            lock (_lock)
            {
                var entry = Find(deviceSerial);
                // A missing device turns into -1 through ??, so the single check covers both a
                // missing device and a missing contact, and i >= 0 guarantees that entry is not
                // null below.
                int i = entry?.contactList.FindIndex(c => c.contactSerialNumber == contact.contactSerialNumber) ?? -1;
                if (i < 0) return false;
                entry!.contactList[i] = contact;
                Save();
                return true;
            }
        }

        public bool DeleteContact(string deviceSerial, string contactSerial)
        {
            lock (_lock)
            {
                var entry = Find(deviceSerial);
                // RemoveAll drops every contact with that id at once, and removing none returns
                // false without a write.
                if (entry == null || entry.contactList.RemoveAll(c => c.contactSerialNumber == contactSerial) == 0)
                    return false;
                Save();
                return true;
            }
        }
    }
}
