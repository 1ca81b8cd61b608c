/*
 * Defines the client-to-server request and server-to-client response messages and their wire
 * format. Each side serializes a message to JSON with System.Text.Json and wraps it with its class
 * name as a type tag. It then serializes that wrapper and prefixes the result with a 4-byte
 * length. Deserialization takes the wrapper JSON without that prefix, looks the tag up in a fixed
 * name-to-type table and rebuilds the concrete subclass, so the table and the class names must
 * stay in step. The message classes are plain property bags that inherit a SessionId from their
 * base.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TViewService
{
    /// <summary>
    /// Base of every client request; its static members do the framing for all subclasses, and
    /// SessionId rides in each payload because the payload is serialized as the runtime subclass.
    /// </summary>
    public class TViewClientRequest
    {
        /// <summary>
        /// Maps the type tag written by Serialize, which is the class's simple Name, back to a
        /// class. A request subclass missing here still serializes, but deserializing it throws
        /// "Unknown request type", and renaming a class changes its tag.
        /// </summary>
        private static readonly Dictionary<string, Type> RequestTypes = new()
        {
            { "TViewLogonMessage", typeof(TViewLogonMessage) },
            { "TViewLogoffMessage", typeof(TViewLogoffMessage) },
            { "TViewAddNewTV2IP", typeof(TViewAddNewTV2IP) },
            { "TViewRegisterTV2", typeof(TViewRegisterTV2) },
            { "TViewGetRegisteredTV2s", typeof(TViewGetRegisteredTV2s) },
            { "TViewGetRegisteredTV2sFullInfo", typeof(TViewGetRegisteredTV2sFullInfo) },
            { "TViewGetActiveDevice", typeof(TViewGetActiveDevice) },
            { "TViewGetCurrentReadings", typeof(TViewGetCurrentReadings) },
            { "TViewGetMainStatusDisplay", typeof(TViewGetMainStatusDisplay) },
            { "TViewAddNewUser", typeof(TViewAddNewUser) },
            { "TViewEditUser", typeof(TViewEditUser) },
            { "TViewDeleteUser", typeof(TViewDeleteUser) },
            { "TViewGetAllUsers", typeof(TViewGetAllUsers) },
            { "TViewUpdateDeviceNotificationRequest", typeof(TViewUpdateDeviceNotificationRequest) },
            { "TViewGetDeviceNotification", typeof(TViewGetDeviceNotification) },
            { "TViewAddNotificationContact", typeof(TViewAddNotificationContact) },
            { "TViewEditNotificationContact", typeof(TViewEditNotificationContact) },
            { "TViewRemoveNotificationContact", typeof(TViewRemoveNotificationContact) },
            { "TViewGetFastDownloadStatus", typeof(TViewGetFastDownloadStatus) },
            { "TViewGetDeviceAlarms", typeof(TViewGetDeviceAlarms) },
            { "TViewEditDeviceAlarms", typeof(TViewEditDeviceAlarms) },
            { "TViewServerConfigRequest", typeof(TViewServerConfigRequest) },
            { "TViewServerConfigUpdateRequest", typeof(TViewServerConfigUpdateRequest) },
            { "TViewRefreshData", typeof(TViewRefreshData) },
            { "TViewRequestData", typeof(TViewRequestData) },
            { "TViewDeleteTV2", typeof(TViewDeleteTV2) }
        };

        /// <summary>
        /// Shared by Serialize and Deserialize so both ends use the same settings. A null naming
        /// policy keeps property names exactly as declared, such as deviceSerial next to
        /// SerialNumber. JsonStringEnumConverter writes enum values by name, so renaming a property
        /// or enum member changes the wire format.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

        private static JsonSerializerOptions CreateJsonOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNamingPolicy = null,
                WriteIndented = false,
                Converters = { new JsonStringEnumConverter() }
            };
        }

        /// <summary>
        /// Two-stage encoding: the message is serialized as its runtime type into Payload, which
        /// System.Text.Json writes into the wrapper as a base64 string, then the wrapper itself is
        /// serialized.
        /// </summary>
        public static byte[] Serialize(TViewClientRequest message)
        {
            var wrapper = new RequestWrapper
            {
                Type = message.GetType().Name,
                Payload = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), JsonOptions)
            };
            // The wrapper is serialized as its declared type, giving one JSON object with Type and
            // Payload keys.
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(wrapper, JsonOptions);
            // Frame layout is a 4-byte length followed by the wrapper JSON; for 100 JSON bytes the
            // array is 104 bytes long and its first four bytes hold 100.
            var result = new byte[4 + jsonBytes.Length];
            // BitConverter writes the length in the machine's byte order, so the reader must
            // decode it with the same order.
            BitConverter.GetBytes(jsonBytes.Length).CopyTo(result, 0);
            Array.Copy(jsonBytes, 0, result, 4, jsonBytes.Length);
            return result;
        }

        /// <summary>
        /// Expects the wrapper JSON alone; Serialize's output still starts with the 4-byte length,
        /// so the caller strips it first or uses the offset overload below.
        /// </summary>
        public static TViewClientRequest Deserialize(byte[] byteArray)
        {
            return Deserialize(byteArray, 0, byteArray.Length);
        }

        /// <summary>
        /// offset and count select the JSON inside a larger buffer, e.g. offset 4 with count
        /// length-4 skips a length prefix; a range outside the array throws from the span
        /// constructor.
        /// </summary>
        public static TViewClientRequest Deserialize(byte[] byteArray, int offset, int count)
        {
            var wrapper = JsonSerializer.Deserialize<RequestWrapper>(new ReadOnlySpan<byte>(byteArray, offset, count), JsonOptions);
            // A wrapper with no Type, or JSON that parses to null, is rejected before any lookup.
            if (wrapper == null || wrapper.Type == null) throw new InvalidOperationException("Invalid request: missing type discriminator");
            // The lookup is by exact, case-sensitive key, since the dictionary uses the default
            // string comparer.
            if (!RequestTypes.TryGetValue(wrapper.Type, out var type)) throw new InvalidOperationException($"Unknown request type: {wrapper.Type}");
            // The second pass deserializes the payload as the type found in the table, so the cast
            // yields that subclass with its own properties filled.
            return (TViewClientRequest)JsonSerializer.Deserialize(wrapper.Payload, type, JsonOptions)!;
        }

        public long SessionId { get; set; } = 0;
    }

    // Minimal wrapper for serialization only
    internal class RequestWrapper
    {
        /// <summary>
        /// Type holds the concrete class name used as the tag; Payload holds that class's JSON
        /// bytes, which appear as base64 in the wrapper's JSON.
        /// </summary>
        public string? Type { get; set; }
        public byte[]? Payload { get; set; }
    }

    // Client logon request message
    public class TViewLogonMessage : TViewClientRequest
    {
        public string? UserID { get; set; }
        public string? Password { get; set; }
    }
    // Client logoff message
    public class TViewLogoffMessage : TViewClientRequest
    {
    }
    // Add new TV-2 IP message
    public class TViewAddNewTV2IP : TViewClientRequest
    {
        /// <summary>
        /// The parameterless constructor lets System.Text.Json create instances, since with more
        /// than one constructor and none marked for JSON it needs this one.
        /// </summary>
        public TViewAddNewTV2IP() { }
        public TViewAddNewTV2IP( long id, string ipAddress, uint port)
            { SessionId = id; IPAddress = ipAddress; Port = port; }
        public string? IPAddress { get; set; }
        public uint Port { get; set; }
    }
    // Register new TV-2 message
    public class TViewRegisterTV2 : TViewClientRequest
    {
        public TViewDBDeviceInfo? Device { get; set; }
    }
    // Get TV-2s registered message
    public class TViewGetRegisteredTV2s : TViewClientRequest
    {
        public TViewDBDeviceInfo? Device { get; set; }
    }
    // Get TV-2s registered full Info message
    public class TViewGetRegisteredTV2sFullInfo : TViewClientRequest
    {
    }
    // Get the device for a given serial number
    public class TViewGetActiveDevice : TViewClientRequest
    {
        public string? SerialNumber { get; set; }
    }
    // Get the current readings for a given TV-2 serial number
    public class TViewGetCurrentReadings : TViewClientRequest
    {
        public string? SerialNumber { get; set; }
    }

    // Request for server's main status display
    public class TViewGetMainStatusDisplay : TViewClientRequest
    {
        public string? SerialNumber { get; set; }
    }

    // TV2 User requests
    // Request Add new user
    public class TViewAddNewUser : TViewClientRequest
    {
        public string? UniqueID { get; set; }
        public string? UserId { get; set; }
        public string? Password { get; set; }
        public string? Name { get; set; }
        public string? Location { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
    }
    // Edit user
    public class TViewEditUser : TViewClientRequest
    {
        /// <summary>
        /// Unlike TViewAddNewUser's UniqueID, this property is spelled uniqueID, and with the null
        /// naming policy the JSON key is that exact spelling.
        /// </summary>
        public string? uniqueID { get; set; } // need it also in order to find the users entry
        public string? UserId { get; set; }
        public string? Password { get; set; }
        public string? Name { get; set; }
        public string? Location { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
    }
    // Delete User
    public class TViewDeleteUser : TViewClientRequest
    {
        public string? uniqueID { get; set; }
    }
    // Fetch All Users
    public class TViewGetAllUsers : TViewClientRequest
    {
    }
    // Update device notification request
    public class TViewUpdateDeviceNotificationRequest : TViewClientRequest
    {
        public TViewTV2DeviceNotification? newNotifications { get; set; }
    }

    public class TViewGetDeviceNotification : TViewClientRequest
    {
        public string? deviceSerial { get; set; }
    }

    public class TViewAddNotificationContact : TViewClientRequest
    {
        public TV2ContactNotificationSettings? contactSettings { get; set; }
        public string? deviceSerial { get; set; }
    }
    
    public class TViewEditNotificationContact : TViewClientRequest
    {
        public TV2ContactNotificationSettings? contactSettings { get; set; }
        public string? deviceSerial { get; set; }
    }
    
    public class TViewRemoveNotificationContact : TViewClientRequest
    {
        public string? deviceSerial { get; set; }
        public string? contactSerial { get; set; }
    }
    
    public class TViewGetFastDownloadStatus : TViewClientRequest
    {
        public string? SerialNumber { get; set; }
    }
    
    public class TViewGetDeviceAlarms : TViewClientRequest
    {
        public string? SerialNumber { get; set; }
    }
    
    public class TViewEditDeviceAlarms : TViewClientRequest
    {
        /// <summary>
        /// Each AlarmEditItem is serialized with the same options, so its property names also
        /// travel as declared.
        /// </summary>
        public List<AlarmEditItem>? edits { get; set; }
    }

    public class TViewServerConfigRequest : TViewClientRequest
    {
    }

    public class TViewServerConfigUpdateRequest : TViewClientRequest
    {
        public SMTPEmailConfig? parameters { get; set; }
    }

    public class TViewRefreshData : TViewClientRequest
    {
        public TViewDBDeviceInfo? device { get; set; }
        /// <summary>
        /// Omitted times deserialize as DateTime.MinValue, the default; set times travel as ISO
        /// 8601 strings.
        /// </summary>
        public DateTime startTime { get; set; }
        public DateTime endTime { get; set; }
    }
    
    public class TViewRequestData : TViewClientRequest
    {
        public string? deviceSerial { get; set; }
        public string? sensorSerial { get; set; }
        public DateTime startTime { get; set; }
        public DateTime endTime { get; set; }
    }
    
    public class TViewDeleteTV2 : TViewClientRequest
    {
        public string? deviceSerial { get; set; }
        /// <summary>
        /// removeData is false when absent from the JSON.
        /// </summary>
        public bool removeData { get; set; }
    }

    // -----------------------------------------------------------------
    public class TViewServerResponse
    {
        /// <summary>
        /// Response counterpart of the request table: tags come from the class's Name in Serialize,
        /// and an unlisted or renamed response class cannot be deserialized.
        /// </summary>
        private static readonly Dictionary<string, Type> ResponseTypes = new()
        {
            { "TViewServerUnreachable", typeof(TViewServerUnreachable) },
            { "TViewServerError", typeof(TViewServerError) },
            { "TViewUnknownRequest", typeof(TViewUnknownRequest) },
            { "TViewLogonSuccessful", typeof(TViewLogonSuccessful) },
            { "TViewLogonUnsuccessful", typeof(TViewLogonUnsuccessful) },
            { "TViewAddUserSuccessful", typeof(TViewAddUserSuccessful) },
            { "TViewAddUserUnsuccessful", typeof(TViewAddUserUnsuccessful) },
            { "TViewLogoffAck", typeof(TViewLogoffAck) },
            { "TViewSessionExpired", typeof(TViewSessionExpired) },
            { "TViewIPRegistered", typeof(TViewIPRegistered) },
            { "TViewFastDownload", typeof(TViewFastDownload) },
            { "TViewDeviceInfo", typeof(TViewDeviceInfo) },
            { "TViewDeviceOffline", typeof(TViewDeviceOffline) },
            { "TViewRegisteredTV2s", typeof(TViewRegisteredTV2s) },
            { "TViewRegisteredTV2sFullInfo", typeof(TViewRegisteredTV2sFullInfo) },
            { "TViewCurrentInfo", typeof(TViewCurrentInfo) },
            { "TViewUpdateSuccessful", typeof(TViewUpdateSuccessful) },
            { "TViewUpdateUnsuccessful", typeof(TViewUpdateUnsuccessful) },
            { "TViewUserList", typeof(TViewUserList) },
            { "TViewFastDownloadStatus", typeof(TViewFastDownloadStatus) },
            { "TViewContactAdded", typeof(TViewContactAdded) },
            { "TViewContactEdited", typeof(TViewContactEdited) },
            { "TViewContactRemoved", typeof(TViewContactRemoved) },
            { "TViewDeviceNotificationUpdated", typeof(TViewDeviceNotificationUpdated) },
            { "TViewDeviceNotificationsResponse", typeof(TViewDeviceNotificationsResponse) },
            { "TViewDeviceAlarms", typeof(TViewDeviceAlarms) },
            { "TViewDeviceAlarmsDoNotExist", typeof(TViewDeviceAlarmsDoNotExist) },
            { "TViewDeviceAlarmsEdited", typeof(TViewDeviceAlarmsEdited) },
            { "TViewRequestDataResponse", typeof(TViewRequestDataResponse) },
            { "TViewServerConfigResponse", typeof(TViewServerConfigResponse) },
            { "TViewServerConfigUpdateSuccessful", typeof(TViewServerConfigUpdateSuccessful) },
            { "TViewServerConfigUpdateFailed", typeof(TViewServerConfigUpdateFailed) },
            { "TViewDeviceRemoved", typeof(TViewDeviceRemoved) },
        };

        /// <summary>
        /// Configured the same way as the request options: declared property names and enums
        /// written by name.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

        private static JsonSerializerOptions CreateJsonOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNamingPolicy = null,
                WriteIndented = false,
                Converters = { new JsonStringEnumConverter() }
            };
        }

        /// <summary>
        /// Same framing as the request Serialize: a wrapper with class name and base64 payload,
        /// then a 4-byte length in machine byte order ahead of the wrapper JSON.
        /// </summary>
        public static byte[] Serialize(TViewServerResponse message)
        {
            var wrapper = new ResponseWrapper
            {
                Type = message.GetType().Name,
                Payload = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), JsonOptions)
            };
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(wrapper, JsonOptions);
            var result = new byte[4 + jsonBytes.Length];
            BitConverter.GetBytes(jsonBytes.Length).CopyTo(result, 0);
            Array.Copy(jsonBytes, 0, result, 4, jsonBytes.Length);
            return result;
        }

        /// <summary>
        /// Expects the wrapper JSON without the length prefix, as with the request overload.
        /// </summary>
        public static TViewServerResponse Deserialize(byte[] byteArray)
        {
            return Deserialize(byteArray, 0, byteArray.Length);
        }

        /// <summary>
        /// Like the request version, takes the wrapper JSON without its length prefix.
        /// ResponseWrapper has the same shape as RequestWrapper, so only the table decides which
        /// side a buffer belongs to, and a request tag here fails as unknown.
        /// </summary>
        public static TViewServerResponse Deserialize(byte[] byteArray, int offset, int count)
        {
            var wrapper = JsonSerializer.Deserialize<ResponseWrapper>(new ReadOnlySpan<byte>(byteArray, offset, count), JsonOptions);
            if (wrapper == null || wrapper.Type == null) throw new InvalidOperationException("Invalid response: missing type discriminator");
            if (!ResponseTypes.TryGetValue(wrapper.Type, out var type)) throw new InvalidOperationException($"Unknown response type: {wrapper.Type}");
            return (TViewServerResponse)JsonSerializer.Deserialize(wrapper.Payload, type, JsonOptions)!;
        }

        /// <summary>
        /// Defaults to 0 and is carried in every response payload, as on the request base.
        /// </summary>
        public long SessionId { get; set; } = 0;
    }
    // Minimal wrapper for serialization only
    internal class ResponseWrapper
    {
        public string? Type { get; set; }
        public byte[]? Payload { get; set; }
    }
    public class TViewServerUnreachable : TViewServerResponse
    {
    }
    public class TViewServerError : TViewServerResponse
    {
    }
    public class TViewUnknownRequest : TViewServerResponse
    {
    }
    // Logon is successful
    public class TViewLogonSuccessful : TViewServerResponse
    {
    }
    // Logon is unsuccessful
    public class TViewLogonUnsuccessful : TViewServerResponse
    {
    }
    // Add User successful
    public class TViewAddUserSuccessful : TViewServerResponse
    {
    }
    // Add User is unsuccessful (most likely because user name is already in use)
    public class TViewAddUserUnsuccessful : TViewServerResponse
    {
    }
    // Logoff ack message
    public class TViewLogoffAck : TViewServerResponse
    {
    }
    // Session has timed out, client should logon again
    public class TViewSessionExpired : TViewServerResponse
    {
    }
    // Response to add new TV-2's IP
    public class TViewIPRegistered : TViewServerResponse
    {
    }
    // Response that server entered fast download mode
    public class TViewFastDownload : TViewServerResponse
    {
    }
    // Response with the requested device info
    public class TViewDeviceInfo : TViewServerResponse
    {
        public TViewDBDeviceInfo? Info { get; set; }
    }
    // Response that device in question is offline (response to GetActiveDevice)
    public class TViewDeviceOffline : TViewServerResponse
    {
    }
    // response to device management window, contains a list of ip addresses
    public class TViewRegisteredTV2s : TViewServerResponse
    {
        /// <summary>
        /// Initialized to an empty list, so a response built without entries serializes as []
        /// rather than null, and the list stays empty when the JSON omits the property.
        /// </summary>
        public List<string> TV2s { get; set; } = new List<string>();
    }
    // response to device management window, contains device info list + last config change time
    public class TViewRegisteredTV2sFullInfo : TViewServerResponse
    {
        public DateTime LastConfigChange { get; set; }
        /// <summary>
        /// deviceList starts empty as well; LastConfigChange has no initializer, so it is
        /// DateTime.MinValue unless set.
        /// </summary>
        public List<TViewDBDeviceInfo> deviceList { get; set; } = new List<TViewDBDeviceInfo>();
    }
    // response with device info and its current readings
    public class TViewCurrentInfo : TViewServerResponse
    {
        public TViewDBDeviceInfo? Info { get; set; }
        public TViewTV2CurrentReadings? Readings { get; set; }
    }
    // update device and user messages
    public class TViewUpdateSuccessful : TViewServerResponse
    {
    }
    // update device and user messages
    public class TViewUpdateUnsuccessful : TViewServerResponse
    {
        public string? errorReason { get; set; }
    }
    // user list messages
    public class TViewUserList : TViewServerResponse
    {
        public List<TViewUserEntry>? allUsers { get; set; }
    }
    // response that indicates samples to download and number of samples downloaded so far
    public class TViewFastDownloadStatus : TViewServerResponse
    {
        /// <summary>
        /// Both counts are plain ints, e.g. 500 to download with 125 received so far leaves 375.
        /// </summary>
        public int samplesToDownload { get; set; }
        public int currentSamples { get; set; }
    }

    public class TViewContactAdded : TViewServerResponse
    {
        /// <summary>
        /// Each of these reply classes reports its outcome only through this bool, which is false
        /// when absent from the JSON.
        /// </summary>
        public bool response { get; set; }
    }
    
    public class TViewContactEdited : TViewServerResponse
    {
        public bool response { get; set; }
    }
    
    public class TViewContactRemoved : TViewServerResponse
    {
        public bool response { get; set; }
    }
    
    public class TViewDeviceNotificationUpdated : TViewServerResponse
    {
        public bool response { get; set; }
    }
    
    public class TViewDeviceNotificationsResponse : TViewServerResponse
    {
        public TViewTV2DeviceNotification? Notifications { get; set; }
    }
    
    public class TViewDeviceAlarms : TViewServerResponse
    {
        public TViewDBDeviceAlarmList? deviceAlarms { get; set; }
    }
    
    public class TViewDeviceAlarmsDoNotExist : TViewServerResponse
    {
    }
    
    public class TViewDeviceAlarmsEdited : TViewServerResponse
    {
        public bool response { get; set; }
    }
    
    public class TViewRequestDataResponse : TViewServerResponse
    {
        /// <summary>
        /// Null and an empty list differ on the wire: null serializes as null, an empty list as [].
        /// </summary>
        public List<TViewSample>? samples { get; set; }
    }

    public class TViewServerConfigResponse : TViewServerResponse
    {
        public SMTPEmailConfig? response { get; set; }
    }

    public class TViewServerConfigUpdateSuccessful : TViewServerResponse
    {
    }

    public class TViewServerConfigUpdateFailed : TViewServerResponse
    {
    }

    public class TViewDeviceRemoved : TViewServerResponse
    {
        /// <summary>
        /// Unlike the bool results named response in the contact and alarm replies, this one is
        /// named success, which becomes its JSON key.
        /// </summary>
        public bool success { get; set; }
    }
}
