/*
 * Polls one networked data-logging device and turns its replies into stored samples, alarm events
 * and live channel state. ProcessDownloadLoop runs until cancelled and runs three timed steps on
 * shared local state. A device-info check refreshes the working sensor list and can re-arm
 * catch-up. A five-second readings poll updates connection, reading and alarm state for each
 * channel and feeds RecordLiveGap. A download step requests each sensor's backlog and hands every
 * block to ProcessDataDownload, which stores samples and alarms, advances LastDownload and queues
 * alarms from live gaps for the summary sent by SendMissedAlarmSummary. RedownloadDownloadLoop
 * re-fetches a chosen window through the same decoder, with _resync set so that history is not
 * summarised as missed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using TViewService.Logging;

namespace TViewService
{
    /// <summary>
    /// Each instance serves the one device record given to its constructor. The live loop and the
    /// redownload loop both read and write that record and its sensors. The gap list, the
    /// missed-alarm queue and their counters below are instance state, so they carry over from one
    /// loop iteration to the next for as long as the instance lives.
    /// </summary>
    class TViewDownloadThread
    {
        /// <summary>
        /// One static logger is shared by every instance, so each message passes the device serial
        /// to tell devices apart in the output.
        /// </summary>
        private static readonly ILogger _log = TViewLog.CreateLogger<TViewDownloadThread>();
        /// <summary>
        /// Recomputed from the configured data path on every access rather than cached. Each device
        /// gets a TV2&lt;serial&gt; folder below it, and each sensor gets a Sensor&lt;serial&gt;
        /// folder below that.
        /// </summary>
        private static string downloadPath
        {
            get {
                return Path.Combine(TViewServerConfigurationSys.Instance.dataPath, "Downloads");
            }
        }
        private static readonly string[] months = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
        /// <summary>
        /// The persisted device record. The live loop writes IsOnline, NeedsReboot and
        /// ActiveDownload back to it and persists the changes through
        /// TViewDeviceDatabase.UpdateDatabase. Its sensors supply the LastDownload values that are
        /// copied into the working copy.
        /// </summary>
        private TViewDBDeviceInfo device;
        /// <summary>
        /// Set to true only by RedownloadDownloadLoop and not reset anywhere in this class. While
        /// it is true, CollectMissedAlarms returns at once, so re-fetched history adds nothing to
        /// the missed-alarm queue or to the imported-history count.
        /// </summary>
        private bool _resync;

        // Unreachable-host backoff: after sustained failures the loop waits
        // for a time that grows with the number of consecutive failures. After
        // more than 43 consecutive null responses the device is pinged, and
        // flagged NeedsReboot when it still answers ping, so an operator can
        // reboot it remotely. Reboot is NEVER automatic.
        //
        // Backoff tiers by consecutive failures:
        //   <= 20  ->   30 s
        //   <= 30  ->  120 s
        //   <= 40  ->  300 s
        //   >  40  ->  900 s
        internal static int BackoffForFailures(int consecutiveFailures) {
            // Example: 25 failures fail the first test (25 > 20) and pass the second, giving 120
            // s; 41 passes none of the tests and gets 900 s. ApplyBackoff passes in the current
            // count, which is at least 10 on every path except the general exception handler,
            // where it can be lower and so gets 30 s.
            if (consecutiveFailures <= 20) return 30;
            if (consecutiveFailures <= 30) return 120;
            if (consecutiveFailures <= 40) return 300;
            return 900;
        }

        // Best-effort host reachability probe. Tries ICMP echo at the device
        // IP address with a 1000 ms timeout; returns false on any exception.
        internal static bool ProbeHost(string host) {
            // A null or blank address returns false without creating a Ping, so NeedsReboot is
            // cleared for a device that has no address.
            if (string.IsNullOrWhiteSpace(host)) return false;
            try {
                using var pinger = new Ping();
                // Send blocks the calling thread for up to the 1000 ms timeout. Here it is reached
                // from ApplyBackoff, so the wait adds to an iteration that is already starting a
                // backoff.
                var reply = pinger.Send(host, 1000);
                // Any reply status other than Success, such as a timeout or an unreachable
                // destination, counts as not answering, and NeedsReboot then becomes false.
                return reply != null && reply.Status == IPStatus.Success;
            } catch {
                // Ping can throw on permission issues, name resolution, etc.
                // Report unreachable instead.
                return false;
            }
        }

        /// <summary>
        /// Being private, it keeps outside code from creating an instance without a device record.
        /// The methods below dereference device without checking it for null.
        /// </summary>
        private TViewDownloadThread()
        {
        }
        /// <summary>
        /// Only stores the record and writes a log event. No network traffic happens until one of
        /// the loop methods runs.
        /// </summary>
        public TViewDownloadThread(TViewDBDeviceInfo deviceInfo)
        {
            this.device = deviceInfo;
            // This host:port string is used only in the log event. Each loop builds its own copy
            // from the same two fields.
            string serverName = deviceInfo.IPAddress + ":" + deviceInfo.IPPort.ToString();
            LogService.Instance.LogEvent(0, "Instantiating device download for {0}", serverName);
        }

        /// <summary>
        /// Returns the shortest store period, in seconds, among sensors that are not removed and
        /// have a positive period. Example: active periods of 300 and 60 give 60. When no sensor
        /// qualifies, the Int32.MaxValue starting value is still there at the end, and 600 s (ten
        /// minutes) is returned instead. The live loop uses the result as the wait before the next
        /// regular download.
        /// </summary>
        int GetMinStorePeriod()
		{
		   int minStorePeriod = Int32.MaxValue;
		   foreach (var sensor in this.device.Sensors)
			  if (!sensor.RemovedAt.HasValue && sensor.StorePeriod > 0)
				 minStorePeriod = Math.Min(minStorePeriod, sensor.StorePeriod);
		   return (minStorePeriod == Int32.MaxValue) ? 10 * 60 : minStorePeriod;
		}

		// Returns true when a reading is not a finite number, or lies more than
		// ten measurement spans outside the channel's measurement range. Such
		// values are treated as disconnected.
		internal static bool IsImplausibleReading(TViewDBChannelInfo channel, double value)
		{
		   // NaN and both infinities fail this test first. That includes the NegativeInfinity that
		   // ParseReading returns for unparsable text, so such text is treated as disconnected.
		   if (!double.IsFinite(value))
			  return true;
		   double span = channel.RangeMax - channel.RangeMin;
		   // A channel whose range is unset or inverted has no span to build a margin from, so any
		   // finite value passes as plausible.
		   if (span <= 0)
			  return false;
		   // Example: a range of -40..125 has a span of 165 and a margin of 1650, so only values
		   // above 1775 or below -1690 are implausible. A value of 200 is outside the range but
		   // still passes this test.
		   double margin = span * 10.0;
		   return value > channel.RangeMax + margin || value < channel.RangeMin - margin;
		}

		// Returns true when a sample is not a finite number, or lies outside the
		// channel's measurement range (when it has one).
		internal static bool IsOutOfRange(TViewDBChannelInfo channel, double value)
		{
		   // There is no margin here: with a range of 0..100, a value of 100.1 is out of range.
		   // When RangeMin equals RangeMax no range is known, and only the finite test applies.
		   return !double.IsFinite(value)
			  || (channel.RangeMin != channel.RangeMax && (value < channel.RangeMin || value > channel.RangeMax));
		}

		// The instrument's current reading strings carry a unit suffix
		// (e.g. "78.7%RH"); the numeric part is parsed here and the suffix
		// is kept as display-only metadata.
		static double ParseReading(string raw)
		{
		   // Empty input and text with no parsable numeric prefix both give NegativeInfinity. That
		   // is the same value the loop stores for a channel with no reading, so later code treats
		   // both cases alike.
		   if (string.IsNullOrEmpty(raw))
			  return double.NegativeInfinity;
		   // Example: "78.7%RH" has a numeric end of 4, so "78.7" is parsed. The invariant culture
		   // means a comma decimal separator in the server's locale does not change the result.
		   int end = FindNumericEnd(raw);
		   // NumberStyles.Float accepts a leading sign, a decimal point and an exponent within the
		   // numeric prefix. Anything TryParse rejects falls back to NegativeInfinity.
		   return double.TryParse(raw.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
			  ? value
			  : double.NegativeInfinity;
		}

		static string ExtractUnitSuffix(string raw)
		{
		   // Returns the empty string rather than null. The caller tests the result with
		   // IsNullOrEmpty and keeps the channel's earlier DisplayUnitSuffix when nothing comes
		   // back.
		   if (string.IsNullOrEmpty(raw))
			  return "";
		   int end = FindNumericEnd(raw);
		   // Example: "21.4C" has a numeric end of 4, giving "C". A reading that ends in a digit
		   // gives "", and the channel keeps the suffix it already had.
		   return end < raw.Length ? raw.Substring(end) : "";
		}

		// Index just past the last numeric character of a reading string.
		// "8%RH" -> 1, "21.4C" -> 4, "-12.5F" -> 5.
		static int FindNumericEnd(string raw)
		{
		   // Scans from the right and stops at the first digit, '.' or '-', so only the trailing
		   // run of other characters counts as suffix. A suffix containing such a character ends
		   // the scan early; for example "5C-2" yields no suffix at all. A string with none of
		   // these characters gives 0, an empty prefix that TryParse rejects.
		   int end = raw.Length;
		   while (end > 0)
		   {
			  char c = raw[end - 1];
			  if (char.IsDigit(c) || c == '.' || c == '-')
				 break;
			  end--;
		   }
		   return end;
		}

        /// <summary>
        /// Runs until the token is cancelled, and each pass checks three timers: checkDeviceTime
        /// for a device-info request, readingsTime for the live readings poll, and downloadTime for
        /// fetching stored samples. A failure in any step bumps the shared counters. From 10
        /// failures on, the device is marked offline and backoffUntil is pushed out, and until that
        /// time passes the loop only sleeps in one-second steps. A readings reply that parses
        /// resets both counters.
        /// </summary>
        public void ProcessDownloadLoop(CancellationToken token)
        {
            DateTime currentTime;
            DateTime checkDeviceTime;
            DateTime readingsTime;
            DateTime alarmSettingsTime;
            DateTime downloadTime;

            // Device-clock time between the last two successful readings polls. It is added to the
            // timeInState of every channel whose alarms are evaluated.
            TimeSpan deltaTime = new TimeSpan(0, 0, 0);
            // One flag per port, indexed by PortNumber - 1, so four ports are covered. The first
            // alarm-enabled pass over a port clears its flag and forces that sensor's channels to
            // Initializing, so the device's own alarm code sets the starting state.
            bool[] sensorAlarmStart = {true, true, true, true};
			currentTime = DateTime.Now;
			// A channel with no bits or an empty measurement range has no usable scaling. In that
			// case the first device-info check runs at once instead of 15 s later, so a fresh
			// record replaces the working copy that the download step reads its channels from.
			bool hasZeroScaledChannels = device.Sensors.Any(s =>
				!s.RemovedAt.HasValue &&
				s.Channels.Any(c => c.Bits <= 0 || c.RangeMax == c.RangeMin));
			checkDeviceTime = hasZeroScaledChannels ? currentTime : currentTime + TimeSpan.FromSeconds(15);
			readingsTime = currentTime;
			alarmSettingsTime = currentTime;
			// No download is scheduled at start. downloadTime is first set by the first successful
			// readings poll, by an immediate-download request, or by a catch-up re-arm.
			downloadTime = DateTime.MaxValue;
            // MinValue means there is no backoff, so the first pass runs its steps at once.
            DateTime backoffUntil = DateTime.MinValue;
            int consecutiveFailures = 0;
            // Counts only null replies and socket exceptions, not tokenizer or parse errors.
            // ApplyBackoff compares this count, not consecutiveFailures, with 43 before probing
            // the host.
            int consecutiveNullResponses = 0;
            // Starts as the stored record and is replaced by each successful device-info reply.
            // Readings, alarm state and downloads work on its sensors, while LastDownload for each
            // sensor is copied in from the stored record by serial number.
            TViewDBDeviceInfo tempDevice = device;
            // Becomes true on the first successful readings poll, which is also what schedules the
            // first download.
            bool firstCurrentInfo = false;

            // Captures the loop's locals, so it uses the counter values at the moment it is
            // called. Example: at 12 consecutive failures the next attempt waits 30 s. The host
            // probe runs only once null responses exceed 43, and its result overwrites NeedsReboot
            // on every such call.
            void ApplyBackoff()
            {
                backoffUntil = DateTime.Now.AddSeconds(BackoffForFailures(consecutiveFailures));
                if (consecutiveNullResponses > 43)
                    device.NeedsReboot = ProbeHost(device.IPAddress);
            }

            // Local copy of the persisted catch-up flag; this loop always sets the two together.
            // While it is true, the backlog check in the readings step does not clear recent
            // readings, and downloads repeat without waiting a store period.
            bool activeDownload = device.ActiveDownload;
            // Live gap detection and the monitoring start both begin at the
            // device's last connection time (device clock).
            _lastLivePoll = device.LastConnection;
            // Downloaded alarms dated before this point, less the store-period slack, are counted
            // as imported history rather than as missed during monitoring.
            _monitoringStart = _lastLivePoll;
            // Time the last catch-up finished, or MinValue until one has. It appears only in log
            // messages, where it shows as -1 seconds before the first completion.
            DateTime catchupClearOpen = DateTime.MinValue;
            _log.LogInformation("Device {Serial} download thread start: catchup seed={Seed} (ActiveDownload), sensors={SensorCount}, persisted LastStored/LastDownload per sensor follows",
                device.SerialNumber, activeDownload, device.Sensors?.Count ?? 0);
            // Logs the starting state of each active sensor at debug level. A backlog of -1 marks
            // a sensor with no store period, because SamplesToGet divides by StorePeriod.
            if (device.Sensors != null) {
                foreach (var s in device.Sensors) {
                    if (!s.RemovedAt.HasValue)
                        _log.LogDebug("Device {Serial} seed port {Port} sensor {Sensor}: LastDownload={Ld:o} LastStored={Ls:o} storePeriod={Sp} backlog={N}",
                            device.SerialNumber, s.PortNumber, s.SerialNumber, s.LastDownload, s.LastStored, s.StorePeriod, s.StorePeriod > 0 ? SamplesToGet(s) : -1);
                }
            }

			// The last alarm settings that parsed cleanly. A refresh that fails with a parse error
			// sets this back to null, while a null reply or a tokenizer error keeps the earlier
			// value. While it is null, channel limits and each sensor's AlarmEnabled keep whatever
			// values they already had.
			TViewTV2AlarmSettings? alarmSettings = null;
			// Consecutive failed alarm-settings refreshes; logged when it
			// reaches 5 so persistence is visible even if each failure's
			// reason changes (and so the once-a-minute refresh can't fail
			// invisibly forever).
			int alarmSettingsFailures = 0;
			// Three-valued. It is null until the first reply settles it. It becomes true when the
			// extended reply carried Max, and false when the extended request failed to tokenize
			// or parse on its first attempt, or parsed without Max. It is set only while null, so
			// it never changes after that.
			bool? multipleReadings = null;
			// Starts as null, so the first successful device check logs the firmware unless the
			// reported firmware is itself null.
			string lastFirmware = null;

            while (!token.IsCancellationRequested)
            {
                // All work, including handling an immediate-download request, happens only outside
                // backoff. A request made during backoff waits until the backoff ends.
                if (DateTime.Now >= backoffUntil)
                {
                    string? serverName = device.IPAddress + ":" + device.IPPort.ToString();
                    // The flag lives on the shared device record and is cleared before acting on
                    // it, so several requests made between passes produce a single download.
                    if (device.ImmediateDownloadRequested)
                    {
                        device.ImmediateDownloadRequested = false;
                        downloadTime = DateTime.Now; // fire on the very next loop iteration
                    }

                    // Checked on every pass, so a device folder deleted while the loop runs is
                    // created again before the next download.
                    string deviceDataPath = Path.Combine(downloadPath, "TV2" + device.SerialNumber);
                    if (!Directory.Exists(deviceDataPath))
                        Directory.CreateDirectory(deviceDataPath);

                    try
                    {
                        currentTime = DateTime.Now;
                        // currentTime is read once per pass and compared with all three timers. A
                        // timer that falls due while an earlier step is still running waits for
                        // the next pass.
                        if (currentTime >= checkDeviceTime)
                        {
                            // Waits up to 1000 ms; a null result means no usable reply, and it is
                            // counted as both a failure and a null response.
                            TViewDBDeviceInfo currentDBInfo = TViewTV2CommHandler.Instance.RequestDBDeviceInfo(serverName, 1000);
                            if (currentDBInfo == null)
                            {
                                consecutiveFailures++;
                                consecutiveNullResponses++;
                                // A failed check is retried after one second rather than after the
                                // usual 120 s.
                                checkDeviceTime = DateTime.Now.AddMilliseconds(1000);

                                // At the 10th failure and on every failure after it, the device is
                                // marked offline and backoff is applied again with the higher
                                // count. The admin event is recorded only on the change from
                                // online to offline.
                                if (consecutiveFailures >= 10)
                                {
                                    _log.LogWarning("Device {Serial} ({IP}) DeviceCheck failed {Count} times, marking offline", device.SerialNumber, serverName, consecutiveFailures);
                                    if (device.IsOnline)
                                        Services.AdminEventLog.Instance.Record("device_offline", "warn", $"Device {device.SerialNumber} ({serverName}) marked offline after {consecutiveFailures} consecutive DeviceCheck failures.");
                                    device.IsOnline = false;
                                    ApplyBackoff();
                                }

                                // A failed DeviceCheck does not re-arm catch-up;
                                // a pending backlog is only logged.
                                if (!activeDownload)
                                {
                                    // Uses the sensors of the last good reply (tempDevice),
                                    // because this request returned nothing.
                                    int maxBacklogAtReset = 0;
                                    foreach (TViewDBSensorInfo s in tempDevice.Sensors)
                                    {
                                        if (!s.RemovedAt.HasValue && s.StorePeriod > 0)
                                        {
                                            int thisSensorBacklog = SamplesToGet(s);
                                            if (thisSensorBacklog > maxBacklogAtReset) maxBacklogAtReset = thisSensorBacklog;
                                        }
                                    }
                                    // Uses the same threshold of more than 15 samples that re-arms
                                    // catch-up after a successful check. Here the result is only
                                    // logged.
                                    if (maxBacklogAtReset > 15)
                                    {
                                        _log.LogDebug("Device {Serial} ({IP}) DeviceCheck failed ({Count}/{Threshold}) — catchup re-arm test SKIPPED, backlog {Backlog} samples, recent-readings clear stays armed (window open {OpenSec:F0}s)", device.SerialNumber, serverName, consecutiveFailures, 10, maxBacklogAtReset, catchupClearOpen == DateTime.MinValue ? -1 : (DateTime.Now - catchupClearOpen).TotalSeconds);
                                    }
                                }

                                // Skips the rest of this pass, including the wait at the bottom of
                                // the loop. The next pass starts at once, and the device check is
                                // not due again for a second.
                                continue;
                            }

                            // From here on the fresh reply is the working copy. Its sensors and
                            // channels are used for readings and downloads until the next check,
                            // 120 s later.
                            tempDevice = currentDBInfo;
                            checkDeviceTime = DateTime.Now + TimeSpan.FromSeconds(120);

                            // Logged only on a change, so a steady firmware produces one log line
                            // per run of this loop.
                            if (tempDevice.Firmware != lastFirmware)
                             {
                                 _log.LogInformation("Device {Serial} ({IP}) firmware {Firmware}", device.SerialNumber, serverName, tempDevice.Firmware);
                                 lastFirmware = tempDevice.Firmware;
                             }

                            // A sensor more than 15 samples behind re-arms catch-up.
                            if (!activeDownload)
                            {
                                // Example: a sensor that stores every 60 s, with LastStored 20
                                // minutes past LastDownload, has 20 samples waiting. That exceeds
                                // 15, so catch-up is re-armed and a download is scheduled at once.
                                // The scan stops at the first such sensor.
                                foreach (TViewDBSensorInfo s in tempDevice.Sensors)
                                {
                                    // Removed sensors and those with no store period are skipped,
                                    // as in the other backlog checks.
                                    if (s.RemovedAt.HasValue || s.StorePeriod <= 0) continue;
                                    int thisSBacklog = SamplesToGet(s);
                                    if (thisSBacklog > 15)
                                    {
                                        activeDownload = true;
                                        device.ActiveDownload = true;
                                        downloadTime = DateTime.Now;
                                        _log.LogDebug("Device {Serial} catchup re-armed (port {Port} backlog {N} samples, disarmed for {OpenSec:F0}s)",
                                            device.SerialNumber, s.PortNumber, thisSBacklog, catchupClearOpen == DateTime.MinValue ? -1 : (DateTime.Now - catchupClearOpen).TotalSeconds);
                                        break;
                                    }
                                }
                            }
                        }

                        if (currentTime >= readingsTime)
                        {
                            // Readings are requested with min/max unless the
                            // device has shown that it does not support them.
                            bool wantsMinMax = (multipleReadings != false);
                            // The extended request is used while multipleReadings is null or true.
                            // Only a settled false switches to the basic request.
                            var readingsRequestBytes = wantsMinMax
                                ? TViewTV2CommHandler.Instance.BuildCurrentInfo2Request()
                                : TViewTV2CommHandler.Instance.BuildCurrentInfoRequest();
                            var requestBytes = TViewTV2CommHandler.Instance.BuildHTTPRequest(readingsRequestBytes);
                            // A 1000 ms timeout; a null result counts as a failure and as a null
                            // response, the same as a failed device check.
                            var responseBytes = TViewTV2CommHandler.Instance.SendRecieve(serverName, requestBytes, 1000);
                            if (responseBytes == null)
                            {
                                consecutiveFailures++;
                                consecutiveNullResponses++;
                                // The poll is retried after one second instead of the usual five.
                                readingsTime = DateTime.Now.AddMilliseconds(1000);

                                if (consecutiveFailures >= 10)
                                {
                                    // Unlike the device-check path, this marks the device offline
                                    // without recording an admin event.
                                    _log.LogWarning("Device {Serial} ({IP}) current readings null {Count} times, marking offline", device.SerialNumber, serverName, consecutiveFailures);
                                    device.IsOnline = false;
                                    ApplyBackoff();
                                }

                                continue;
                            }

                            TViewTV2Tokenizer tempToker = new TViewTV2Tokenizer(responseBytes);
                            if (tempToker.HasError)
                            {
                                // On the first attempt only, a tokenizer error on the extended
                                // reply switches to the basic format without counting a failure.
                                // readingsTime has not moved, so the next pass sends the basic
                                // request at once.
                                if (wantsMinMax && !multipleReadings.HasValue)
                                {
                                    // The extended reply failed to tokenize on the
                                    // first try: fall back to the basic request for
                                    // the rest of this thread's life.
                                    multipleReadings = false;
                                    _log.LogInformation("Device {Serial} ({IP}) did not accept extended 't' readings ({Error}); using basic format", device.SerialNumber, serverName, tempToker.ParseError);
                                    continue;
                                }

                                // Once the format is settled, tokenizer errors count toward the
                                // offline threshold but not toward the null-response count that
                                // decides the ping probe.
                                consecutiveFailures++;
                                readingsTime = DateTime.Now.AddMilliseconds(1000);

                                if (consecutiveFailures >= 10)
                                {
                                    _log.LogWarning("Current readings tokenizer error for {Serial} ({IP}): {Error} ({Len} bytes, failure {Count})", device.SerialNumber, serverName, tempToker.ParseError, responseBytes.Length, consecutiveFailures);
                                    device.IsOnline = false;
                                    ApplyBackoff();
                                }

                                continue;
                            }
                            // The readings are parsed from the tokenizer's Stream. A parse error
                            // here gets the same first-attempt fallback and failure counting as a
                            // tokenizer error.
                            TViewTV2CurrentReadings currentReadings = new TViewTV2CurrentReadings(tempToker.Stream);
                            if(currentReadings.HasError)
                            {
                                if (wantsMinMax && !multipleReadings.HasValue)
                                {
                                    multipleReadings = false;
                                    _log.LogInformation("Device {Serial} ({IP}) did not accept extended 't' readings ({Error}); using basic format", device.SerialNumber, serverName, currentReadings.ParseError);
                                    continue;
                                }

                                // Parse errors, like tokenizer errors, do not increase
                                // consecutiveNullResponses.
                                consecutiveFailures++;
                                readingsTime = DateTime.Now.AddMilliseconds(1000);

                                if (consecutiveFailures >= 10)
                                {
                                    _log.LogWarning("Current readings parse error for {Serial} ({IP}): {Error} (failure {Count})", device.SerialNumber, serverName, currentReadings.ParseError, consecutiveFailures);
                                    device.IsOnline = false;
                                    ApplyBackoff();
                                }

                                continue;
                            }

                            if (!multipleReadings.HasValue)
                            {
                                // Min/Max are present only when the device
                                // answered the extended request.
                                multipleReadings = currentReadings.Max != null;
                                // If the extended request tokenized and parsed but Max came back
                                // null, false is recorded here, and every later poll uses the
                                // basic request.
                                _log.LogInformation("Device {Serial} ({IP}) extended readings (min/max) supported: {Supported}", device.SerialNumber, serverName, multipleReadings);
                            }


                            // Worker Alarm Settings Update - limited to once a minute
                            if (currentTime >= alarmSettingsTime)
                            {
                                // Runs only inside a readings poll that parsed, so a device that
                                // keeps failing its readings also stops refreshing alarm settings.
                                // The 60 s timer restarts after every attempt, whether it
                                // succeeded or failed.
                                var alarmSettingsRequestBytes = TViewTV2CommHandler.Instance.BuildAlarmInfoRequest();
                                var alarmSettingsRequest = TViewTV2CommHandler.Instance.BuildHTTPRequest(alarmSettingsRequestBytes);
                                var alarmSettingsResponse = TViewTV2CommHandler.Instance.SendRecieve(serverName, alarmSettingsRequest, 1000);
                                // Holds the reason this attempt failed, or stays null on success.
                                // It drives the failure count below.
                                string alarmSettingsFailure = null;
                                if (alarmSettingsResponse == null)
                                {
                                    alarmSettingsFailure = "null response";
                                }
                                else
                                {
                                    TViewTV2Tokenizer alarmSettingsTok = new TViewTV2Tokenizer(alarmSettingsResponse);
                                    if (alarmSettingsTok.HasError)
                                    {
                                        alarmSettingsFailure = $"tokenizer error: {alarmSettingsTok.ParseError} ({alarmSettingsResponse.Length} bytes)";
                                    }
                                    else
                                    {
                                        // Built from the tokenizer's Lines, whereas the readings
                                        // are built from its Stream.
                                        alarmSettings = new TViewTV2AlarmSettings(alarmSettingsTok.Lines);
                                        if (alarmSettings.HasError)
                                        {
                                            alarmSettingsFailure = "parse error: " + alarmSettings.ParseError;
                                            alarmSettings = null;
                                        }
                                        else
                                        {
                                            // Lenient-parse warnings are logged but
                                            // not counted as failures.
                                            foreach (string warning in alarmSettings.ParseWarnings)
                                                _log.LogWarning("Alarm settings for {Serial} ({IP}): {Warning}", device.SerialNumber, serverName, warning);
                                        }
                                    }
                                }

                                if (alarmSettingsFailure != null)
                                {
                                    alarmSettingsFailures++;
                                    // Logged once at the 5th consecutive failure.
                                    if (alarmSettingsFailures == 5)
                                        _log.LogWarning("Device {Serial} ({IP}) alarm settings failing {Count} cycles in a row ({Reason})", device.SerialNumber, serverName, alarmSettingsFailures, alarmSettingsFailure);
                                }
                                else
                                {
                                    // Any success resets the count, so a later run of failures
                                    // logs again when it reaches its own fifth.
                                    alarmSettingsFailures = 0;
                                }

                                // Measured from now rather than from currentTime, so the time
                                // spent on this request does not shorten the next interval.
                                alarmSettingsTime = DateTime.Now + TimeSpan.FromSeconds(60);
                            }

                            // Reaching this point only needs a readings reply that parsed. That
                            // alone marks the device online and clears NeedsReboot and both
                            // failure counters, even when the alarm-settings refresh failed.
                            device.IsOnline = true;
                            device.NeedsReboot = false;
                            consecutiveFailures = 0;
                            consecutiveNullResponses = 0;
                            if (!firstCurrentInfo)
                            {
                                firstCurrentInfo = true;

                                // The first successful readings poll starts
                                // downloading right away.
                                downloadTime = DateTime.Now;
                            }

                            try
                            {
                                // Without this catch, an exception would reach the general handler
                                // at the end of the loop body, which marks the device offline and
                                // applies backoff.
                                RecordLiveGap(currentReadings.RecordTime);
                            }
                            catch (Exception ex)
                            {
                                _log.LogWarning(ex, "Device {Serial}: recording a live-readings gap failed", device.SerialNumber);
                            }

                            // The instrument's clock feeds the clock drift estimate.
                            Services.DeviceClock.Record(device.SerialNumber, currentReadings.RecordTime);

                            // Measured on the device clock. Example: replies stamped 10:00:00 and
                            // 10:00:05 give 5 s. On the first poll it is measured from the stored
                            // LastConnection, so it can be much larger.
                            deltaTime = currentReadings.RecordTime - tempDevice.LastConnection;
                            tempDevice.LastConnection = currentReadings.RecordTime;

                            // ReadingsPollInterval is 5, so the next poll falls due five seconds
                            // after this one ends.
                            readingsTime = DateTime.Now + TimeSpan.FromSeconds(ReadingsPollInterval);

                            // A change of the instrument's AC adapter state is
                            // reported to the alarm notification service:
                            // 'C' as ACOn, 'D' as ACOff.
                            if (currentReadings.AC != null)
                            {
                                // tempDevice.AC holds the last AC character seen. A reply without
                                // AC sets it to a blank, so the next reply that carries 'C' or 'D'
                                // counts as a change and sends a notification. These notifications
                                // are not stored in the alarm database.
                                if (tempDevice.AC != currentReadings.AC.ToCharArray()[0])
                                {
                                    if (currentReadings.AC.ToCharArray()[0] == 'C')
                                    {
                                        TViewDBDeviceAlarmInstance deviceAlarm = new TViewDBDeviceAlarmInstance
                                        {
                                            alarmType = AlarmType.ACOn, alarmTime = tempDevice.LastConnection,
                                            deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                        };
                                        TViewAlarmNotifificationService.Instance.NotifyAlarm(deviceAlarm);
                                    }
                                    else if (currentReadings.AC.ToCharArray()[0] == 'D')
                                    {
                                        TViewDBDeviceAlarmInstance deviceAlarm = new TViewDBDeviceAlarmInstance
                                        {
                                            alarmType = AlarmType.ACOff, alarmTime = tempDevice.LastConnection,
                                            deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                        };
                                        TViewAlarmNotifificationService.Instance.NotifyAlarm(deviceAlarm);
                                    }
                                }
                                tempDevice.AC = currentReadings.AC.ToCharArray()[0];
                            }
                            else
                            {
                                tempDevice.AC = ' ';
                            }

                            // The battery state is only stored; no notification is raised when it
                            // changes.
                            if (currentReadings.Battery != null)
                                tempDevice.Battery = currentReadings.Battery.ToCharArray()[0];
                            else
                                tempDevice.Battery = ' ';

                            foreach (TViewDBSensorInfo s in tempDevice.Sensors)
                            {
                                if (!s.RemovedAt.HasValue)
                                {
                                    int channelCount = 0;
                                    // Ports are numbered from 1, while the Readings, Alarm and
                                    // Conn arrays and the alarm-settings arrays are indexed from
                                    // 0.
                                    int sensorIndex = s.PortNumber - 1;

                                    // Sensor-level settings are copied before the channels are
                                    // processed, so the AlarmEnabled test further down sees the
                                    // device's current setting.
                                    if (alarmSettings != null)
                                    {
                                        s.AlarmEnabled = alarmSettings.SensorAlarmEnabled[sensorIndex];
                                        s.RelayDuration = alarmSettings.RelayDuration[sensorIndex];
                                    }

                                    if (currentReadings.Conn != null)
                                    {
                                        // Only a change from the stored status is logged. A change
                                        // to "D" also sends a SensorDisconnect notification, which
                                        // is not stored in the alarm database.
                                        if (s.SensorConnectionStatus != currentReadings.Conn[sensorIndex])
                                        {
                                            _log.LogInformation("Device {Serial} ({IP}) sensor {Sensor} (port {Port}) connection '{Old}' -> '{New}'",
                                                device.SerialNumber, serverName, s.SerialNumber, s.PortNumber, s.SensorConnectionStatus, currentReadings.Conn[sensorIndex]);

                                            if (currentReadings.Conn[sensorIndex] == "D")
                                            {
                                                TViewDBSensorAlarmInstance sensorAlarm = new TViewDBSensorAlarmInstance
                                                {
                                                    alarmType = AlarmType.SensorDisconnect, alarmTime = tempDevice.LastConnection,
                                                    deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                    sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                };
                                                TViewAlarmNotifificationService.Instance.NotifyAlarm(sensorAlarm);
                                            }
                                        }
                                        s.SensorConnectionStatus = currentReadings.Conn[sensorIndex];
                                    }
                                    else
                                    {
                                        // A reply without Conn leaves a single blank, so the next
                                        // reply that has one counts as a change.
                                        s.SensorConnectionStatus = " ";
                                    }

                                    foreach (TViewDBChannelInfo c in s.Channels)
                                    {
                                        // Keeps the previous reading before the new one is
                                        // written. The new one is NegativeInfinity whenever the
                                        // channel counts as disconnected.
                                        c.OldReading = c.LastReading;

                                        // An empty entry in this port and channel slot means the
                                        // device gave no reading, and the channel is handled as
                                        // disconnected below.
                                        if (currentReadings.Readings[sensorIndex, channelCount].Length > 0)
                                        {
                                            // Current readings carry a per-channel
                                            // unit suffix; store the numeric part as
                                            // LastReading and remember the display
                                            // suffix for client rendering.
                                            string raw = currentReadings.Readings[sensorIndex, channelCount];
                                            double parsed = ParseReading(raw);
                                            string suffix = ExtractUnitSuffix(raw);
                                            if (!string.IsNullOrEmpty(suffix))
                                                c.DisplayUnitSuffix = suffix;

                                            // Example: with a range of 0..100, a reading of 5000
                                            // exceeds 100 + 1000 and marks the channel
                                            // Disconnected. The log line and admin event are
                                            // written only on entering that state, not on every
                                            // poll.
                                            if (IsImplausibleReading(c, parsed))
                                            {
                                                if (c.channelAlarmState != ChannelAlarmState.Disconnected)
                                                {
                                                    _log.LogInformation("Device {Serial} ({IP}) sensor {Sensor} ch{Ch} ({Type}): implausible reading {Reading} (range {Min}..{Max}); marking Disconnected",
                                                        device.SerialNumber, serverName, s.SerialNumber, channelCount, c.ChannelType, parsed, c.RangeMin, c.RangeMax);
                                                    Services.AdminEventLog.Instance.Record("implausible_reading", "warn", $"Device {device.SerialNumber} sensor {s.SerialNumber} ch{channelCount} ({c.ChannelType}): implausible reading {parsed} outside range [{c.RangeMin}..{c.RangeMax}], treating as disconnected.");
                                                }
                                                c.LastReading = double.NegativeInfinity;
                                                c.channelAlarmState = ChannelAlarmState.Disconnected;
                                                c.ClearRecentReadings();
                                            }
                                            else
                                            {
                                                // A plausible value is stored as it is, even outside
                                                // the alarm limits. A channel that was Disconnected
                                                // resumes through Initializing, so its next alarm
                                                // pass takes the device's alarm code as its starting
                                                // state.
                                                c.LastReading = parsed;
                                                if (c.channelAlarmState == ChannelAlarmState.Disconnected)
                                                {
                                                    _log.LogInformation("Device {Serial} ({IP}) sensor {Sensor} ch{Ch} ({Type}): current reading resumed — Disconnected -> Initializing",
                                                        device.SerialNumber, serverName, s.SerialNumber, channelCount, c.ChannelType);
                                                    c.channelAlarmState = ChannelAlarmState.Initializing;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            bool wasConnected = c.channelAlarmState != ChannelAlarmState.Disconnected;
                                            if (wasConnected)
                                            {
                                                _log.LogInformation("Device {Serial} ({IP}) sensor {Sensor} ch{Ch} ({Type}): no current reading — marking Disconnected, clearing recent readings",
                                                    device.SerialNumber, serverName, s.SerialNumber, channelCount, c.ChannelType);
                                            }
                                            c.LastReading = Double.NegativeInfinity;
                                            c.channelAlarmState = ChannelAlarmState.Disconnected;
                                            // Recent readings are cleared on every poll while no
                                            // reading arrives, not only when the state first
                                            // changes.
                                            c.ClearRecentReadings();

                                            // Channel 0 reports one sensor disconnect
                                            // alarm per transition to Disconnected.
                                            if (wasConnected && channelCount == 0)
                                            {
                                                TViewDBSensorAlarmInstance sensorAlarm = new TViewDBSensorAlarmInstance
                                                {
                                                    alarmType = AlarmType.SensorDisconnect, alarmTime = tempDevice.LastConnection,
                                                    deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                    sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                };
                                                TViewAlarmNotifificationService.Instance.NotifyAlarm(sensorAlarm);
                                                // Unlike the Conn-based disconnect above, this
                                                // disconnect is also stored in the alarm database.
                                                TViewAlarmDatabase.Instance.AddAlarm(sensorAlarm);
                                            }
                                        }

                                        // Keeps the first character of the device's alarm code, or
                                        // a blank when there is none. The alarm states below look
                                        // for 'L', 'H' and 'N' in it.
                                        if (currentReadings.Alarm[sensorIndex, channelCount].Length > 0)
                                            c.AlarmCode = currentReadings.Alarm[sensorIndex, channelCount].ToCharArray()[0];
                                        else
                                            c.AlarmCode = ' ';

                                        if (alarmSettings != null) {

                                            // Called on every successful poll for each channel
                                            // while settings are known. It passes the limits and
                                            // durations for that slot and the sensor's enable
                                            // flag, before those values are copied onto the
                                            // channel.
                                            AlarmSettingsHistoryDatabase.Instance.RecordIfChanged(
                                                device.SerialNumber,
                                                s.SerialNumber,
                                                channelCount,
                                                alarmSettings.MinLevel[sensorIndex, channelCount],
                                                alarmSettings.MaxLevel[sensorIndex, channelCount],
                                                alarmSettings.MinLevelDuration[sensorIndex, channelCount],
                                                alarmSettings.MaxLevelDuration[sensorIndex, channelCount],
                                                alarmSettings.SensorAlarmEnabled[sensorIndex]);
                                            
                                            c.MinAlarm = alarmSettings.MinLevel[sensorIndex, channelCount];
                                            c.MaxAlarm = alarmSettings.MaxLevel[sensorIndex, channelCount];
                                            c.MinLevelDuration = alarmSettings.MinLevelDuration[sensorIndex, channelCount];
                                            c.MaxLevelDuration = alarmSettings.MaxLevelDuration[sensorIndex, channelCount];
                                            s.AlarmEnabled = alarmSettings.SensorAlarmEnabled[sensorIndex];
                                        }

                                        // Both arrays are present only in the extended reply. An
                                        // unparsable entry becomes NegativeInfinity through
                                        // ParseReading.
                                        if (currentReadings.Min != null && currentReadings.Max != null)
                                        {
                                            c.MinMeasurement = ParseReading(currentReadings.Min[sensorIndex, channelCount]);
                                            c.MaxMeasurement = ParseReading(currentReadings.Max[sensorIndex, channelCount]);
                                        }

                                        // Runs only when the sensor's alarms are enabled and the
                                        // channel has a reading. lastAlarmState is the level the
                                        // current value implies against MinAlarm and MaxAlarm,
                                        // with strict comparisons and no hysteresis. Example: with
                                        // MaxAlarm 30, a reading of 30.5 gives HighAlert, while
                                        // exactly 30 is Nominal.
                                        if (s.AlarmEnabled && c.channelAlarmState != ChannelAlarmState.Disconnected)
                                        {
                                            ChannelAlarmState lastAlarmState = ChannelAlarmState.Nominal;
                                            if (c.LastReading > c.MaxAlarm)
                                                lastAlarmState = ChannelAlarmState.HighAlert;
                                            else if (c.LastReading < c.MinAlarm)
                                                lastAlarmState = ChannelAlarmState.LowAlert;

                                              // Accumulates device-clock time in the current
                                              // state. Each transition below sets it back to zero.
                                              c.timeInState += deltaTime;

                                              // True only on the first alarm pass for each port in
                                              // this run. Channel 0 forces itself and channel 1 to
                                              // Initializing, so channel 1 also starts from the
                                              // device's alarm code later in the same pass.
                                              if (sensorAlarmStart[sensorIndex])
                                              {
                                                sensorAlarmStart[sensorIndex] = false;
                                                c.channelAlarmState = ChannelAlarmState.Initializing;
                                                if (s.Channels.Count > 1)
                                                   s.Channels[1].channelAlarmState = ChannelAlarmState.Initializing;

                                              }

                                              switch (c.channelAlarmState)
                                              {
                                                 // The device's code decides the state when it is
                                                 // 'L', 'H' or 'N'. Because Initializing moves
                                                 // straight to LowAlarm or HighAlarm, no AlarmStart
                                                 // event is raised for an alarm already active when
                                                 // monitoring begins.
                                                 case ChannelAlarmState.Initializing:
                                                    {
                                                       if (c.AlarmCode == 'L')
                                                          c.channelAlarmState = ChannelAlarmState.LowAlarm;
                                                       else if(c.AlarmCode=='H')
                                                          c.channelAlarmState = ChannelAlarmState.HighAlarm;
                                                       else if(c.AlarmCode == 'N')
                                                          c.channelAlarmState = ChannelAlarmState.Nominal;
                                                       else
                                                          // OK Unknown alarm transition it isn't indicated
                                                          c.channelAlarmState = lastAlarmState;

                                                        // Cause the alarm to be processed as if time
                                                        // has expired
                                                       c.timeInState=TimeSpan.FromSeconds(1000000);
                                                       break;
                                                    }

                                                 case ChannelAlarmState.LowAlert:
                                                    {
                                                        // An out-of-range state that the value has left
                                                        // resets the timer and follows the value. Switching
                                                        // straight to high raises AlertHigh, which
                                                        // is notified but not stored.
                                                        if (lastAlarmState != ChannelAlarmState.LowAlert)
                                                        {
                                                            c.timeInState = TimeSpan.Zero;
                                                            c.channelAlarmState = lastAlarmState;

                                                            // New Alarm - Device level - Low Cleared
                                                            if (lastAlarmState == ChannelAlarmState.HighAlert)
                                                            {
                                                                TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                {
                                                                    alarmType = AlarmType.AlertHigh, alarmTime = tempDevice.LastConnection,
                                                                    deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                    sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                    channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                    minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                    maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                };
                                                                TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The value is still below MinAlarm. The alert
                                                            // becomes a confirmed alarm only when the device
                                                            // itself reports 'L'. Until then the state stays
                                                            // LowAlert and nothing is stored.
                                                            if (c.AlarmCode == 'L')
                                                            {
                                                                c.timeInState = TimeSpan.Zero;
                                                                c.channelAlarmState = ChannelAlarmState.LowAlarm;

                                                                // Device confirmed the low alarm
                                                                if (channelCount == 0)
                                                                {
                                                                    // Channel 0 uses the AlarmStart0 type and every
                                                                    // other channel uses AlarmStart1. Both are notified
                                                                    // and stored in the alarm database.
                                                                    TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                    {
                                                                        alarmType = AlarmType.AlarmStart0, alarmTime = tempDevice.LastConnection,
                                                                        deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                        sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                        channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                        minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                        maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                    };
                                                                    TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                    TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                }
                                                                else
                                                                {
                                                                    TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                    {
                                                                        alarmType = AlarmType.AlarmStart1, alarmTime = tempDevice.LastConnection,
                                                                        deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                        sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                        channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                        minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                        maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                    };
                                                                    TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                    TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                }
                                                            }
                                                        }

                                                        break;
                                                    }

                                                 // Mirrors LowAlert with the directions swapped. A
                                                 // jump straight to LowAlert notifies AlertLow
                                                 // without storing it, and the device's 'H' code
                                                 // confirms the alarm as AlarmStart0 or AlarmStart1.
                                                 case ChannelAlarmState.HighAlert:
                                                    {
                                                        if (lastAlarmState != ChannelAlarmState.HighAlert)
                                                        {
                                                            c.timeInState = TimeSpan.Zero;
                                                            c.channelAlarmState = lastAlarmState;

                                                            // New Alarm - Device level - High Cleared
                                                            if (lastAlarmState == ChannelAlarmState.LowAlert)
                                                            {
                                                                TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                {
                                                                    alarmType = AlarmType.AlertLow, alarmTime = tempDevice.LastConnection,
                                                                    deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                    sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                    channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                    minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                    maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                };
                                                                TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (c.AlarmCode == 'H')
                                                            {
                                                                c.timeInState = TimeSpan.Zero;
                                                                c.channelAlarmState = ChannelAlarmState.HighAlarm;

                                                                // Device confirmed the high alarm
                                                                if (channelCount == 0)
                                                                {
                                                                    TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                    {
                                                                        alarmType = AlarmType.AlarmStart0, alarmTime = tempDevice.LastConnection,
                                                                        deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                        sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                        channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                        minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                        maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                    };
                                                                    TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                    TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                }
                                                                else
                                                                {
                                                                    TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                    {
                                                                        alarmType = AlarmType.AlarmStart1, alarmTime = tempDevice.LastConnection,
                                                                        deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                        sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                        channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                        minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                        maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                    };
                                                                    TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                    TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                }
                                                            }
                                                        }

                                                        break;
                                                    }

                                                  case ChannelAlarmState.LowAlarm:
                                                    {
                                                        // A confirmed alarm only clears when the device
                                                        // reports 'N'. If the value is still out of range,
                                                        // UserEndedAlarm is recorded and the state
                                                        // goes back to waiting on the limits.
                                                        if (c.AlarmCode == 'N')
                                                        {
                                                            // Any code other than 'N', blank included, leaves
                                                            // the confirmed alarm in place whatever the value
                                                            // does. Example: MinAlarm 2, a reading of 1.5 and
                                                            // code 'N' mean the device ended the alarm while the
                                                            // value was still low. UserEndedAlarm is stored, and
                                                            // the state drops back to LowAlert, where a later
                                                            // 'L' can start a new alarm.
                                                            if (lastAlarmState == ChannelAlarmState.LowAlert)
                                                            {
                                                                TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                {
                                                                    alarmType = AlarmType.UserEndedAlarm, alarmTime = tempDevice.LastConnection,
                                                                    deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                    sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                    channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                    minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                    maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                };
                                                                TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                c.channelAlarmState = lastAlarmState;
                                                                c.timeInState = TimeSpan.Zero;
                                                            }
                                                            else
                                                            {
                                                                // The value is back inside the limits, or past the
                                                                // other limit, and the code is 'N'. AlarmEnd0 for
                                                                // channel 0 or AlarmEnd1 for any other channel
                                                                // closes the alarm, and the state then follows the
                                                                // value.
                                                                if (channelCount == 0)
                                                                {
                                                                    TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                    {
                                                                        alarmType = AlarmType.AlarmEnd0, alarmTime = tempDevice.LastConnection,
                                                                        deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                        sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                        channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                        minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                        maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                    };
                                                                    TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                    TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                }
                                                                else
                                                                {
                                                                    TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                    {
                                                                        alarmType = AlarmType.AlarmEnd1, alarmTime = tempDevice.LastConnection,
                                                                        deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                        sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                        channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                        minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                        maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                    };
                                                                    TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                    TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                }

                                                                c.channelAlarmState = lastAlarmState;
                                                                c.timeInState = TimeSpan.Zero;
                                                            }
                                                        }

                                                        break;
                                                    }

                                                  case ChannelAlarmState.HighAlarm:
                                                    {
                                                        // Same rules as LowAlarm for a confirmed high alarm.
                                                        // 'N' with the value still above MaxAlarm stores
                                                        // UserEndedAlarm; 'N' otherwise stores AlarmEnd0 or
                                                        // AlarmEnd1. Any other code keeps the alarm.
                                                        if (c.AlarmCode == 'N')
                                                        {
                                                            if (lastAlarmState == ChannelAlarmState.HighAlert)
                                                            {
                                                                TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                {
                                                                    alarmType = AlarmType.UserEndedAlarm, alarmTime = tempDevice.LastConnection,
                                                                    deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                    sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                    channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                    minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                    maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                };
                                                                TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                c.channelAlarmState = lastAlarmState;
                                                                c.timeInState = TimeSpan.Zero;
                                                            }
                                                            else
                                                            {
                                                                if (channelCount == 0)
                                                                {
                                                                    TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                    {
                                                                        alarmType = AlarmType.AlarmEnd0, alarmTime = tempDevice.LastConnection,
                                                                        deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                        sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                        channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                        minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                        maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                    };
                                                                    TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                    TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                }
                                                                else
                                                                {
                                                                    TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                    {
                                                                        alarmType = AlarmType.AlarmEnd1, alarmTime = tempDevice.LastConnection,
                                                                        deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                        sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                        channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                        minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                        maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                    };
                                                                   TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                                   TViewAlarmDatabase.Instance.AddAlarm(newAlarm);
                                                                }

                                                                c.channelAlarmState = lastAlarmState;
                                                                c.timeInState = TimeSpan.Zero;
                                                            }
                                                        }

                                                        break;
                                                    }

                                                  case ChannelAlarmState.Nominal:
                                                    {
                                                        // Leaving Nominal moves only to an alert, which is
                                                        // notified as AlertHigh or AlertLow but not stored.
                                                        // It becomes an alarm later, once the device's code
                                                        // agrees.
                                                        if (lastAlarmState != ChannelAlarmState.Nominal)
                                                        {
                                                            c.timeInState = TimeSpan.Zero;
                                                            c.channelAlarmState = lastAlarmState;

                                                            if (lastAlarmState == ChannelAlarmState.HighAlert)
                                                            {
                                                                TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                {
                                                                    alarmType = AlarmType.AlertHigh, alarmTime = tempDevice.LastConnection,
                                                                    deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                    sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                    channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                    minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                    maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                };
                                                                TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                            }
                                                            else if (lastAlarmState == ChannelAlarmState.LowAlert)
                                                            {
                                                                TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                                                                {
                                                                    alarmType = AlarmType.AlertLow, alarmTime = tempDevice.LastConnection,
                                                                    deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                                                                    sensorName = s.SensorName, sensorSerial = s.SerialNumber, portNumber = s.PortNumber,
                                                                    channelNumber = channelCount, channelType = c.ChannelType, sample = c.LastReading,
                                                                    minAlarm = c.MinAlarm, maxAlarm = c.MaxAlarm, minLevelDuration = c.MinLevelDuration,
                                                                    maxLevelDuration = c.MaxLevelDuration, relayDuration = s.RelayDuration,
                                                                };
                                                                TViewAlarmNotifificationService.Instance.NotifyAlarm(newAlarm);
                                                            }
                                                        }

                                                        break;
                                                    }
                                              }
                                           }
                                        else
                                        {
                                            // With alarms disabled the channel is held in the
                                            // normal state unless it is disconnected.
                                            if (c.channelAlarmState != ChannelAlarmState.Disconnected)
                                            {
                                                c.channelAlarmState = ChannelAlarmState.Nominal;
                                            }
                                        } // if (s.AlarmEnabled)

                                        // Checked once per channel, so a sensor with two channels
                                        // clears both channels' recent readings and logs twice
                                        // when its backlog is over 15. During catch-up nothing is
                                        // cleared here.
                                        int sensorSampleCount = SamplesToGet(s);
                                        if (sensorSampleCount > 15 && !activeDownload)
                                        {
                                            _log.LogInformation("Device {Serial} ({IP}) sensor {Sensor} ch{Ch}: download backlog {Samps} samples (>15) — clearing recent readings, FiveMin reset (LastStored={Stored:g}, LastDownload={Down:g}, clearOpenSec={OpenSec:F0}, dcFails={DcFails}, nextDeviceCheckInSec={DcInSec:F0})",
                                                device.SerialNumber, serverName, s.SerialNumber, channelCount, sensorSampleCount, s.LastStored, s.LastDownload,
                                                catchupClearOpen == DateTime.MinValue ? -1 : (DateTime.Now - catchupClearOpen).TotalSeconds, consecutiveFailures, (checkDeviceTime - DateTime.Now).TotalSeconds);
                                            c.ClearRecentReadings();
                                            // The alarm state goes back to Initializing until
                                            // fresh data arrives; a Disconnected channel stays
                                            // Disconnected.
                                            if (c.channelAlarmState != ChannelAlarmState.Disconnected)
                                                c.channelAlarmState = ChannelAlarmState.Initializing;
                                            c.timeInState = TimeSpan.Zero;
                                            c.FiveMinMax = -999.0;
                                            c.FiveMinMin = -999.0;
                                        }

                                        // channelCount must advance in step with s.Channels,
                                        // because it indexes the reply arrays and is reported as
                                        // the channel number.
                                        ++channelCount;
                                    }

                                    // The stored record's sensor with the same serial supplies
                                    // LastDownload to the working copy. A sensor with no match
                                    // keeps the value it already has.
                                    foreach (TViewDBSensorInfo sens in device.Sensors)
                                    {
                                        if (s.SerialNumber == sens.SerialNumber)
                                        {
                                            s.LastDownload = sens.LastDownload;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Persisted once per successful poll, after every sensor and channel
                            // has been updated.
                            TViewDeviceDatabase.Instance.UpdateDatabase();
                        }

                        // Walks each active sensor of the working copy, skipping any with
                        // incomplete scaling, and requests its backlog starting at LastDownload.
                        // The result then sets when the next download runs.
                        if (currentTime >= downloadTime && tempDevice != null)
                        {
                            int downloaded = 0;
                            int totalSamples = 0;
                            bool anyHasData = false;
                            bool deferredForScaling = false;
                            foreach (TViewDBSensorInfo s in tempDevice.Sensors)
                            {
                                if (!s.RemovedAt.HasValue)
                                {
                                    // Uses the same scaling test as at thread start. Deferring
                                    // keeps ProcessDataDownload from storing every sample of the
                                    // block as missing while the scale is unknown, and it keeps
                                    // catch-up armed.
                                    bool hasZeroScaling = s.Channels.Any(c => c.Bits <= 0 || c.RangeMax == c.RangeMin);
                                    if (hasZeroScaling)
                                    {
                                        _log.LogWarning("Device {Serial} sensor {SensorSerial}: deferring download — channel scaling (bits / range) not yet populated", device.SerialNumber, s.SerialNumber);
                                        deferredForScaling = true;
                                        continue;
                                    }

                                    string sensorDataPath = Path.Combine(deviceDataPath, "Sensor" + s.SerialNumber);

                                    if (!Directory.Exists(sensorDataPath))
                                        Directory.CreateDirectory(sensorDataPath);

                                    // Copied again because a device check may have replaced the
                                    // working copy since the readings step.
                                    foreach (TViewDBSensorInfo sens in device.Sensors)
                                    {
                                        if (s.SerialNumber == sens.SerialNumber)
                                        {
                                            s.LastDownload = sens.LastDownload;
                                            break;
                                        }
                                    }
                                    // SamplesToGet caps the request at 5000 samples, so a long
                                    // backlog is fetched over several passes.
                                    int getSamples = SamplesToGet(s);
                                    if (getSamples > 0)
                                       anyHasData = true;
                                    totalSamples += getSamples;
                                    if (activeDownload)
                                        _log.LogDebug("Catchup {Serial} port {Port}: LastDownload={Ld:o} LastStored={Ls:o} SamplesToGet={N}",
                                            device.SerialNumber, s.PortNumber, s.LastDownload, s.LastStored, getSamples);

                                    if (getSamples > 0) {
                                        DateTime downloadBefore = s.LastDownload;
                                        // The request starts at LastDownload and asks for
                                        // getSamples rows, with a 10 s timeout, ten times that of
                                        // the readings poll.
                                        var requestBytes = TViewTV2CommHandler.Instance.BuildDownloadRequest(s.PortNumber, s.LastDownload, getSamples);
                                        var request = TViewTV2CommHandler.Instance.BuildHTTPRequest(requestBytes);
                                        var response = TViewTV2CommHandler.Instance.SendRecieve(serverName, request, 10000);

                                       // A null reply ends the sensor loop for this pass, so the
                                       // remaining sensors wait for the next download pass. The
                                       // database update and the rescheduling below still run.
                                       if (response == null)
                                        {
                                            consecutiveFailures++;
                                            consecutiveNullResponses++;

                                            if (consecutiveFailures >= 10)
                                            {
                                                _log.LogWarning("Device {Serial} ({IP}) download null {Count} times, marking offline", device.SerialNumber, serverName, consecutiveFailures);
                                                device.IsOnline = false;
                                                ApplyBackoff();
                                                break;
                                            }
                                            else
                                            {
                                                _log.LogDebug("Device {Serial} ({IP}) download null ({Count}/{Threshold})", device.SerialNumber, serverName, consecutiveFailures, 10);
                                                break;
                                            }
                                        }

                                        TViewTV2Tokenizer tempToker = new TViewTV2Tokenizer(response);
                                        // A bad or empty block is logged and the sensor keeps its
                                        // LastDownload, so the same range is requested next time.
                                        // The failure counters are not changed.
                                        if(tempToker.HasError || tempToker.Block == null || tempToker.Block.Length == 0)
                                        {
                                            _log.LogWarning("Data download tokenizer error for device {Serial} sensor port {Port}: {Error}",
                                                device.SerialNumber, s.PortNumber, tempToker.ParseError ?? "empty block");
                                        }
                                        else
                                        {
                                            // ProcessDataDownload stores the samples and alarms
                                            // and advances s.LastDownload. downloaded adds the
                                            // number of samples requested, not the number of rows
                                            // actually decoded.
                                            ProcessDataDownload(tempToker.Block, s, activeDownload);
                                            downloaded += getSamples;
                                            if (activeDownload)
                                                _log.LogDebug("Catchup {Serial} port {Port}: requested {N} samples, LastDownload moved {Pre:o} -> {Post:o} (delta {DeltaSec:F0}s)",
                                                    device.SerialNumber, s.PortNumber, getSamples, downloadBefore, s.LastDownload, (s.LastDownload - downloadBefore).TotalSeconds);
                                        }
                                    }
                                }
                            }

                            TViewDeviceDatabase.Instance.UpdateDatabase();

                            // Notify the DeviceMonitorService that this device just got
                            // fresh samples written.
                            if (downloaded > 0)
                                Services.DeviceMonitorService.Current?.NotifySamplesStored(device.SerialNumber);


                            if (activeDownload)
                            {
                                // stillBehind is measured after this pass's downloads, while
                                // anyHasData and totalSamples describe the backlog from before
                                // them.
                                bool stillBehind = tempDevice.Sensors.Any(s => !s.RemovedAt.HasValue && SamplesToGet(s) > 15);
                                _log.LogDebug("Catchup {Serial} cycle: downloaded={D} totalSamplesLeft={T} stillBehind={SB} anySensorHasData={A} deferredForScaling={Def}",
                                    device.SerialNumber, downloaded, totalSamples, stillBehind, anyHasData, deferredForScaling);
                                // Catch-up is done once no sensor is more than 15
                                // samples behind (or nothing is left to download),
                                // unless a sensor was deferred for missing scaling.
                                if ((!stillBehind || !anyHasData) && !deferredForScaling)
                                {
                                    activeDownload = false;
                                    device.ActiveDownload = false;
                                    catchupClearOpen = DateTime.Now;
                                    TViewDeviceDatabase.Instance.UpdateDatabase();
                                    _log.LogInformation("Device {Serial} catchup complete (stillBehind={SB} anySensorHasData={A} totalSamplesLeft={T}) — recent-readings clear re-armed", device.SerialNumber, stillBehind, anyHasData, totalSamples);
                                    // After catch-up, the next regular download waits one store
                                    // period, or 600 s when no sensor has a period.
                                    downloadTime = DateTime.Now + TimeSpan.FromSeconds(GetMinStorePeriod());
                                }
                                else if (deferredForScaling && downloaded == 0)
                                {
                                    // Only deferred sensors and nothing fetched: retry in 5 s, so
                                    // new scaling from a later device check can be picked up
                                    // without retrying on every pass.
                                    downloadTime = DateTime.Now + TimeSpan.FromSeconds(5);
                                }
                                else
                                {
                                    // Still behind, so the download falls due again on the next
                                    // pass, after the short wait at the bottom of the loop.
                                    downloadTime = DateTime.Now;
                                }
                            }
                            else
                            {
                                // Example: with a shortest store period of 60 s, a pass that
                                // fetched samples waits 60 s, and a pass that fetched nothing
                                // retries in 30 s.
                                int minStorePeriod = GetMinStorePeriod();
                                downloadTime = downloaded > 0
                                    ? DateTime.Now + TimeSpan.FromSeconds(minStorePeriod)
                                    : DateTime.Now + TimeSpan.FromSeconds(30);
                            }

                            // The missed-alarm summary is considered only outside catch-up, so
                            // alarms collected during catch-up are held until the backlog is gone.
                            // The pass that completes catch-up does reach it.
                            if (!activeDownload)
                            {
                                try
                                {
                                    SendMissedAlarmSummary();
                                }
                                catch (Exception ex)
                                {
                                    _log.LogWarning(ex, "Device {Serial}: outage alarm summary failed", device.SerialNumber);
                                }
                            }
                        }
                    }
                    catch (SocketException)
                    {
                        // A socket error counts as both a failure and a null response, the same as
                        // a missing reply.
                        consecutiveFailures++;
                        consecutiveNullResponses++;

                        if (consecutiveFailures >= 10)
                        {
                            _log.LogWarning("Device {Serial} ({IP}) socket timeout {Count} times, marking offline", device.SerialNumber, device.IPAddress + ":" + device.IPPort.ToString(), consecutiveFailures);
                            device.IsOnline = false;
                            ApplyBackoff();
                        }
                        else
                        {
                            _log.LogDebug("Device {Serial} ({IP}) socket timeout ({Count}/{Threshold})", device.SerialNumber, device.IPAddress + ":" + device.IPPort.ToString(), consecutiveFailures, 10);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other exception marks the device offline and applies backoff at
                        // once, whatever the failure count. With a count under 10 the wait is 30
                        // s, and the count itself is not increased.
                        LogService.Instance.LogEvent(0, "ProcessLoop: " + ex.ToString());
                        device.IsOnline = false;
                        ApplyBackoff();
                    }

                    // Sleeps until the earliest of the three timers, for at least 100 ms and at
                    // most 5 s, and wakes early on cancellation. Example: readings due in 3.2 s
                    // and a download in 40 s give a 3200 ms wait. A timer already past gives 100
                    // ms.
                    DateTime nextCheck = readingsTime;
                    if (downloadTime < nextCheck) nextCheck = downloadTime;
                    if (checkDeviceTime < nextCheck) nextCheck = checkDeviceTime;
                    int waitMs = Math.Max((int)(nextCheck - DateTime.Now).TotalMilliseconds, 100);
                    waitMs = Math.Min(waitMs, 5000);
                    token.WaitHandle.WaitOne(waitMs);
                }
                else
                {
                    // Backing off after repeated failures.
                    token.WaitHandle.WaitOne(1000);
                }
            }
        }

        // Gaps in the device's live readings timeline (device clock), and the
        // start of the monitoring period.
        private readonly List<(DateTime From, DateTime To)> _liveGaps = new List<(DateTime, DateTime)>();
        /// <summary>
        /// Device-clock time of the last successful readings poll. Because it is seeded from the
        /// stored LastConnection, a gap can be found on the very first poll after a restart.
        /// </summary>
        private DateTime _lastLivePoll;
        private DateTime _monitoringStart;

        // Downloaded alarms that fall inside a live gap, with the gap they fall
        // in; they are sent as one summary email once the sensors have caught up.
        private readonly List<(TViewDBAlarm Alarm, DateTime GapFrom, DateTime GapTo)> _missedAlarms =
            new List<(TViewDBAlarm, DateTime, DateTime)>();
        /// <summary>
        /// Server-clock time the oldest pending missed alarm was queued, or MaxValue when none is
        /// pending. It starts the 30-minute limit in SendMissedAlarmSummary.
        /// </summary>
        private DateTime _firstMissedAt = DateTime.MaxValue;
        /// <summary>
        /// Counts reported-type alarms that fall in no gap and are dated before monitoring began.
        /// SendMissedAlarmSummary writes it to the admin log and resets it.
        /// </summary>
        private int _importedBeforeMonitoring;

        // Seconds between live readings polls.
        private const int ReadingsPollInterval = 5;

        // Records the stretch between consecutive live polls when it's longer
        // than two minutes — i.e. the device didn't just miss a poll, it
        // stopped reporting and then resumed. The boundaries come off the
        // device clock (currentReadings.RecordTime).
        void RecordLiveGap(DateTime pollTime)
        {
            // previousPoll: device clock of the previous live poll — closes a
            // gap at this poll.
            DateTime previousPoll = _lastLivePoll;
            // Updated before the early returns, so a rejected or backward timestamp still becomes
            // the baseline for the next poll.
            _lastLivePoll = pollTime;
            // Zero ticks means no earlier poll is known. A time at or before the previous one, as
            // after the device clock is set back, records no gap.
            if (previousPoll.Ticks == 0 || pollTime <= previousPoll)
                return;
            // Example: polls at 10:00:05 and 10:02:05 are exactly two minutes apart and record
            // nothing. Polls at 10:00:05 and 10:07:00 record the gap from 10:00:05 to 10:07:00.
            if (pollTime - previousPoll <= TimeSpan.FromMinutes(2))
                return; // ordinary missed poll, not a reconnect gap
            // Gaps accumulate until every active sensor has downloaded past their end, and
            // SendMissedAlarmSummary then drops them.
            _liveGaps.Add((previousPoll, pollTime));
            _log.LogInformation("Device {Serial} live readings resumed after a gap from {From:g} to {To:g} (device clock); alarms recovered from that period will be emailed as a summary",
                device.SerialNumber, previousPoll, pollTime);
        }

        /// <summary>
        /// Only these alarm types are summarised when they are missed. Clear-type alarms other than
        /// UserEndedAlarm, sensor connection alarms and minor device alarms are never
        /// emailed as missed.
        /// </summary>
        static bool IsReportedWhenMissed(AlarmType type)
        {
            return type == AlarmType.AlarmStart0
                   || type == AlarmType.AlarmStart1
                   || type == AlarmType.AlarmEnd0
                   || type == AlarmType.AlarmEnd1
                   || type == AlarmType.ACOff
                   || type == AlarmType.ACOn
                   || type == AlarmType.UserEndedAlarm;
        }

        /// <summary>
        /// Called after each block's alarms are inserted, and only with the alarms AddAlarms
        /// returned. A reported-type alarm inside a live gap is queued for the summary. One outside
        /// every gap and dated before monitoring start is counted as imported history. Any other
        /// alarm is left alone.
        /// </summary>
        void CollectMissedAlarms(List<TViewDBAlarm> inserted, TViewDBSensorInfo sensor)
        {
            // During a resync the alarms are re-fetched history, so nothing is queued or counted.
            if (_resync || inserted.Count == 0)
                return;

            // Example: a 300 s store period gives 5 min + 1 min = 6 min of slack. A store period
            // of 0 or less still gives 1 s + 1 min.
            TimeSpan slack = TimeSpan.FromSeconds(Math.Max(sensor.StorePeriod, 1)) + TimeSpan.FromMinutes(1);
            foreach (TViewDBAlarm alarm in inserted)
            {
                if (IsReportedWhenMissed(alarm.alarmType))
                {
                    // Device alarms must fall strictly inside a gap; other
                    // alarms get the store-period slack.
                    TimeSpan alarmSlack = alarm is TViewDBDeviceAlarmInstance ? TimeSpan.Zero : slack;

                    // Gap boundaries are on the device's clock, same as alarmTime.
                    var gap = _liveGaps.FirstOrDefault(g =>
                        alarm.alarmTime > g.From - alarmSlack && alarm.alarmTime <= g.To + alarmSlack);

                    // A default tuple, with both times at MinValue, means no gap matched; when
                    // gaps overlap, the first match wins. Example: for a gap from 10:00 to 10:30
                    // with 6 min of slack, a channel alarm at 9:55 matches, but a device alarm at
                    // 9:55 does not.
                    if (gap != default)
                    {
                        // An alarm already reported live needs no summary.
                        if (TViewAlarmDatabase.Instance.HasLiveCounterpart(alarm, slack))
                            continue;

                        // The gap's own bounds are kept with the alarm, so the summary can report
                        // the whole range it covers.
                        _missedAlarms.Add((alarm, gap.From, gap.To));
                        if (_firstMissedAt == DateTime.MaxValue)
                            _firstMissedAt = DateTime.Now;
                    }
                    else
                    {
                        // An alarm outside every gap but after monitoring began is neither queued
                        // nor counted, because it falls in time that live polls covered. A zero
                        // _monitoringStart counts every such alarm as imported.
                        if (_monitoringStart.Ticks == 0 || alarm.alarmTime < _monitoringStart - slack)
                            _importedBeforeMonitoring++;
                    }
                }
            }
        }

        /// <summary>
        /// Called after download passes outside catch-up. It sends at most one summary per call,
        /// reports and resets the imported-history count, and finally drops every gap that all
        /// active sensors have downloaded past.
        /// </summary>
        void SendMissedAlarmSummary()
        {
            // Coverage is judged on the stored record's sensors and their LastDownload. Removed
            // sensors do not hold the summary back.
            List<TViewDBSensorInfo> active = device.Sensors.Where(s => !s.RemovedAt.HasValue).ToList();

            if (_missedAlarms.Count > 0)
            {
                // The summary goes out once every active sensor has downloaded
                // past the covered range, or after 30 minutes with whatever
                // coverage has arrived.
                DateTime covered = _missedAlarms.Max(m => m.GapTo);
                // Example: gaps ending at 10:30 and 11:10 give a covered time of 11:10. A sensor
                // whose LastDownload is 11:05 holds the summary back until it passes 11:10, or
                // until 30 minutes after the first alarm was queued. With no active sensors, All
                // is true and the summary goes out at once.
                bool allSensorsCovered = active.All(s => s.LastDownload >= covered);
                if (allSensorsCovered || DateTime.Now - _firstMissedAt > TimeSpan.FromMinutes(30))
                {
                    // One email for the whole captured range, so overlapping
                    // gap stretches don't repeat the same alarms.
                    TViewAlarmNotifificationService.Instance.NotifyMissedAlarms(
                        device.SerialNumber,
                        device.DeviceName,
                        _missedAlarms.Min(m => m.GapFrom),
                        covered,
                        _missedAlarms.Select(m => m.Alarm).ToList());
                    // The queue and the timer are reset together, so the next missed alarm starts
                    // a fresh 30 minutes.
                    _missedAlarms.Clear();
                    _firstMissedAt = DateTime.MaxValue;
                }
            }

            if (_importedBeforeMonitoring > 0)
            {
                Services.AdminEventLog.Instance.Record(
                    "alarm_edit", "info",
                    $"Device {device.SerialNumber}: {_importedBeforeMonitoring} alarm(s) from before monitoring began were imported from device history. No email was sent for them.");
                _importedBeforeMonitoring = 0;
            }

            // Gaps that every sensor has downloaded past are dropped.
            _liveGaps.RemoveAll(g => active.All(s => s.LastDownload >= g.To));
        }

        /// <summary>
        /// Re-downloads one time window for every sensor whose first stored sample is at or before
        /// endTime. It first deletes each sensor's log for startTime's month and moves LastDownload
        /// to the window start, aligned to the sensor's sampling grid. It then loops, pulling up to
        /// 5000 samples per sensor on each pass from a per-serial cursor, until the samples counted
        /// since startTime reach the number expected for the window.
        /// </summary>
        public void RedownloadDownloadLoop(DateTime startTime, DateTime endTime, CancellationToken token)
        {
            _resync = true;
            // Zero means the passes run back to back, with each wait only checking for
            // cancellation.
            int loopTime = 0;   // milli seconds
            string serverName = device.IPAddress + ":" + device.IPPort.ToString();

            LogService.Instance.LogEvent(0, "Request device information: {0}", serverName);

            // Marks the device as downloading. This method clears the flag only when the window is
            // complete.
            device.ActiveDownload = true;

            string deviceDataPath = Path.Combine(downloadPath, "TV2" + device.SerialNumber);
            Dictionary<string, DateTime> lastDownload = new Dictionary<string, DateTime>();

            foreach (TViewDBSensorInfo s in device.Sensors)
            {
                string sensorDataPath = Path.Combine(deviceDataPath, "Sensor" + s.SerialNumber);
                // Only the log for startTime's month is deleted. The file name comes from the
                // MMM-yyyy format in the current culture.
                string monthLogFileName = Path.Combine(sensorDataPath, startTime.ToString("MMM-yyyy") + " log.txt");
                File.Delete(monthLogFileName);

                // A sensor whose history starts after endTime gets no cursor, and the loop below
                // skips it too.
                if (s.FirstStored <= endTime)
                {
                    // History starts inside the window, so downloading starts at FirstStored.
                    if (s.FirstStored > startTime)
                    {
                            s.LastDownload = s.FirstStored;
                            lastDownload.Add(s.SerialNumber, s.FirstStored);

                            // make connection offset
                            TimeSpan offset = s.LastDownload - startTime;
                            int periodInMinutes = s.StorePeriod / 60;
                            // Example: FirstStored 25 minutes after startTime with a 10-minute
                            // period gives 25 % 10 = 5, so a LastStored past endTime is pulled
                            // back to endTime + 5 minutes.
                            int offsetInMiutes = (int)offset.TotalMinutes % periodInMinutes;
                            if (s.LastStored > endTime)
                               s.LastStored = endTime.AddMinutes(offsetInMiutes);

                    }
                    else
                    {
                        // History starts before the window. The offset comes from the sensor's
                        // current LastDownload, so the new start keeps the same minute phase as
                        // the samples already downloaded.
                        TimeSpan offset = s.LastDownload - startTime;
                        int periodInMinutes = s.StorePeriod / 60;
                        int offsetInMiutes = (int)offset.TotalMinutes % periodInMinutes;
                        // This lines the start up with the sensor's sampling grid. Example: a
                        // 10-minute period with a 27-minute offset gives 27 % 10 = 7, so the
                        // download starts at startTime + 7 minutes.
                        if (periodInMinutes != 1)
                            s.LastDownload = startTime.AddMinutes(offsetInMiutes);
                        else
                            s.LastDownload = startTime;

                        lastDownload.Add(s.SerialNumber, s.LastDownload);
                        // Capping LastStored bounds the backlog worked out on each pass to the
                        // window, plus the grid offset.
                        if (s.LastStored > endTime)
                            s.LastStored = endTime.AddMinutes(offsetInMiutes);

                    }
                }
            }

            while (!token.IsCancellationRequested)
            {
                int totalSamples = 0;
                int samplesReceived = 0;

                if (!Directory.Exists(deviceDataPath))
                    Directory.CreateDirectory(deviceDataPath);

                try
                {
                    foreach (TViewDBSensorInfo s in device.Sensors)
                    {

                        if (s.FirstStored <= endTime)
                        {
                            string sensorDataPath = Path.Combine(deviceDataPath, "Sensor" + s.SerialNumber);

                            if (!Directory.Exists(sensorDataPath))
                                Directory.CreateDirectory(sensorDataPath);

                            // The backlog is measured from s.LastDownload, while the request
                            // starts at the cursor. Both start equal and move together whenever
                            // ProcessDataDownload stores samples.
                            TimeSpan backlog = s.LastStored - s.LastDownload;
                            // Example: a two-hour backlog at 600 s per sample gives 7200 / 600 =
                            // 12 samples. The 5000 cap keeps each request bounded.
                            int getSamples = (int)backlog.TotalSeconds / s.StorePeriod;

                            if (getSamples > 5000)
                                getSamples = 5000;

                            if (getSamples > 0)
                            {
                                var requestBytes = TViewTV2CommHandler.Instance.BuildDownloadRequest(s.PortNumber, lastDownload[s.SerialNumber], getSamples);
                                var request = TViewTV2CommHandler.Instance.BuildHTTPRequest(requestBytes);
                                var response = TViewTV2CommHandler.Instance.SendRecieve(serverName, request, 10000);

                                TViewTV2Tokenizer tempToker = new TViewTV2Tokenizer(response);
                                if (tempToker.HasError || tempToker.Block == null || tempToker.Block.Length == 0)
                                {
                                    LogService.Instance.LogEvent(0, "RedownloadLoop: tokenizer error for sensor {0}: {1}", s.SerialNumber, tempToker.ParseError ?? "empty block");
                                    // A bad or empty block is logged, and this sensor is skipped
                                    // for the rest of the pass, including its progress counts.
                                    continue;
                                }

                                // The returned time is the row time after the last processed row,
                                // and it becomes the start of this sensor's next request.
                                lastDownload[s.SerialNumber] = ProcessDataDownload(tempToker.Block, s, true);
                            }

                            TimeSpan total = endTime.Subtract(startTime);
                            TimeSpan got = lastDownload[s.SerialNumber].Subtract(startTime);

                            // Progress is counted in store periods from startTime for each sensor.
                            // Example: a 2-hour window at 600 s per sample counts 12 expected
                            // samples, and the redownload ends when the received counts reach the
                            // expected counts.
                            totalSamples += (int)total.TotalSeconds / s.StorePeriod;
                            samplesReceived += (int)got.TotalSeconds / s.StorePeriod;
                        }
                    }

                    // Example: two sensors at 600 s over a two-hour window expect 24 samples. If
                    // one has reached 1 h 30 and the other the end, 9 + 12 = 21 have been received
                    // and 3 remain.
                    int remaining = totalSamples - samplesReceived;

                    if (remaining <= 0)
                    {
                        device.ActiveDownload = false;
                        break;
                    }
                }
                catch( Exception ex)
                {
                    LogService.Instance.LogEvent(0, "RedownloadLoop: " + ex.ToString());
                    // The exception is logged and rethrown, which ends the loop and leaves
                    // device.ActiveDownload set.
                    throw;
                }

                token.WaitHandle.WaitOne(loopTime);
            }
        }

        /// <summary>
        /// Counts whole store periods between LastDownload and LastStored, capped at 5000 and never
        /// negative. Example: 47 minutes at 600 s gives 2820 / 600 = 4. A LastDownload later than
        /// LastStored gives a negative quotient and returns 0. StorePeriod must be positive,
        /// because integer division by zero throws.
        /// </summary>
        private int SamplesToGet(TViewDBSensorInfo sensor)
        {
            TimeSpan afterStore = sensor.LastStored.Subtract(sensor.LastDownload);
            int getSamples = (int)afterStore.TotalSeconds / sensor.StorePeriod;

            if (getSamples > 5000)
                getSamples = 5000;

            if (getSamples > 0)
                return getSamples;

            return 0;
        }

        /// <summary>
        /// Decodes a block of fixed-size rows with one big-endian value per channel, timing rows
        /// from the sensor's LastDownload one store period apart. Marker codes become alarm
        /// records. Missing codes, rows before FirstStored, unscaled channels and implausible
        /// values become missing samples. Other values are scaled into typed samples. Samples are
        /// appended, alarms inserted, logged and checked for the missed summary, and the time after
        /// the last row is returned and, when any sample was stored, saved as LastDownload.
        /// </summary>
        DateTime ProcessDataDownload(byte[] download, TViewDBSensorInfo sensor, bool activeDownload = false)
        {
            List<TViewDataElement> samples = new List<TViewDataElement>();
            List<TViewDataElement> alarms = new List<TViewDataElement>();

            int sampleBits = 0;
            bool signed = false;
            int signedChannel = -1;
            int c = 0;
            double temp = 0.0;
            double rh = 0.0;

            // These two types label alarms and choose the sample type by channel position. Any
            // channel after the first is decoded with channel 1's type.
            TViewDeviceChannelType channel0Type = sensor.Channels[0].ChannelType;
            TViewDeviceChannelType channel1Type = TViewDeviceChannelType.UNKNOWN;
            if (sensor.Channels.Count == 2) channel1Type = sensor.Channels[1].ChannelType;
            
            foreach (TViewDBChannelInfo channel in sensor.Channels)
            {
                sampleBits += channel.Bits;

                // Alarm and missing-sample markers are negative codes, which only a signed channel
                // can carry. A sensor without a signed 16-bit channel gets an exception before any
                // row is read.
                if (channel.Bits == 16 && channel.Signed)
                {
                    signed = true;
                    signedChannel = c;
                }

                c++;
            }

            if (!signed)
                throw new Exception("At least 1 channel must be 16 bit signed!");

            // Bits to bytes per sample row.
            sampleBits = sampleBits / 8;
            // Example: a 16-bit and an 8-bit channel make 24 bits, so each row is 3 bytes.
            byte[] buffer = new byte[sampleBits];
            int value = 0;
            int j = 0;

            int total = 0;

            double rawValue;
            TViewDeviceChannelType valueType;
            int sampleCount = 0;
            // Latest time of a real, non-missing sample, used only in the summary log line. It
            // stays MinValue when there is none.
            DateTime lastLiveSampleTime = DateTime.MinValue;
            int missingSampleCount = 0;
            int histMissingSampleCount = 0;
            DateTime firstMissing = DateTime.MaxValue;
            DateTime lastMissing = DateTime.MinValue;
            int lastMissingCode = 0;
            // Row times start at the sensor's LastDownload, which is the same time the download
            // request started from.
            DateTime lastSampleTime = sensor.LastDownload;
            // Set by any row that holds a marker, a missing value or a rejected value. Such a row
            // does not advance the clock at the end of the row, and the flag is then cleared for
            // the next row.
            bool sendError = false;
            bool moreRows = true;
            // Set when a missing-sample or pre-FirstStored row has already
            // advanced the sample time.
            bool sampleDefinitelyMissing = false;

            while (moreRows)
            {
                int ch = 0;
                // Decoding stops once fewer than 3 + sampleBits bytes are left after j. This means
                // the last few bytes of the block are never read as a row. With 4-byte rows and a
                // 100-byte block, rows are read at j = 0, 4, ..., 88, and decoding stops at j =
                // 92.
                if (j >= download.Length - (3 + sampleBits))
                {
                    moreRows = false;
                    break;
                }

                // Copies one row into buffer; i then walks the buffer channel by channel, reading
                // Bits / 8 bytes for each.
                Array.ConstrainedCopy(download, j, buffer, 0, sampleBits);
                j += sampleBits;

                int i = 0;
                bool skipped = false;
                foreach (TViewDBChannelInfo channel in sensor.Channels)
                {
                    if (skipped)
                    {
                        // The channel after a skipped one carries no value of its own.
                        skipped = false;
                        sendError = true;

                        if (sampleDefinitelyMissing && ch == 0)
                        {
                            lastSampleTime = lastSampleTime.AddSeconds(sensor.StorePeriod);
                            sampleDefinitelyMissing = false;
                        }

                        continue;
                    }

                    value = 0;
                    // Bytes are read most significant first. Example: bytes 0x01 0x2C in a 16-bit
                    // channel give 1 × 256 + 44 = 300.
                    for (int k = 0; k < (channel.Bits / 8); k++)
                    {
                        value = value * 256;
                        total += buffer[i];
                        value += Convert.ToInt32(buffer[i++]);
                    }

                    if (channel.Signed)
                    {
                        // Two's complement: when the top bit is set, 2^Bits is subtracted.
                        // Example: 0xFFFE in a 16-bit channel is 65534 and becomes 65534 - 65536 =
                        // -2.
                        if ((value & (1 << (channel.Bits - 1))) != 0)
                        {
                            value = -(1 << channel.Bits) + value;
                        }
                    }

                    // Codes from -32766 to -32744 are alarm markers rather than samples.
                    if (value > (int)AlarmType.AlarmCodeMin && value < (int)AlarmType.AlarmCodeMax)
                    {
                        // Alarms from the download carry the channel's current limits and
                        // durations, not the ones in force when the alarm happened.
                        TViewDBChannelInfo channel0 = sensor.Channels.Count > 0 ? sensor.Channels[0] : null;
                        TViewDBChannelInfo channel1 = sensor.Channels.Count > 1 ? sensor.Channels[1] : null;

                       // Each matching marker sets skipped, so the next channel of the row is not
                       // decoded. The alarm is timed at the row's time. Its sample is the last
                       // channel 0 value decoded in this block, or 0.0 if none came before it.
                       if (value == (int)AlarmType.AlarmStart0 /* -32766 */ && channel0 != null)
                       {
                          skipped = true;
                          sendError = true;
                          TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                          {
                             alarmType = AlarmType.AlarmStart0, alarmTime = lastSampleTime, fromDownload = true,
                             deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                             sensorName = sensor.SensorName, sensorSerial = sensor.SerialNumber, portNumber = sensor.PortNumber,
                             channelType = channel0Type, channelNumber = 0, sample = temp,
                             minAlarm = channel0.MinAlarm, maxAlarm = channel0.MaxAlarm,
                             minLevelDuration = channel0.MinLevelDuration, maxLevelDuration = channel0.MaxLevelDuration,
                             relayDuration = sensor.RelayDuration,
                          };
                          alarms.Add(newAlarm);
                          // Start markers, SensorDisconnect and LastReview are also pushed to the
                          // sensor's alert list. End markers and AC markers are only stored.
                          sensor.PushAlert(alarms[alarms.Count - 1].ToString());
                       }

                       if (value == (int)AlarmType.AlarmStart1 /* -32765 */ && channel1 != null)
                       {
                          skipped = true;
                          sendError = true;
                          TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                          {
                             alarmType = AlarmType.AlarmStart1, alarmTime = lastSampleTime, fromDownload = true,
                             deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                             sensorName = sensor.SensorName, sensorSerial = sensor.SerialNumber, portNumber = sensor.PortNumber,
                             channelType = channel1Type, channelNumber = 1, sample = rh,
                             minAlarm = channel1.MinAlarm, maxAlarm = channel1.MaxAlarm,
                             minLevelDuration = channel1.MinLevelDuration, maxLevelDuration = channel1.MaxLevelDuration,
                             relayDuration = sensor.RelayDuration,
                          };
                          alarms.Add(newAlarm);
                          sensor.PushAlert(alarms[alarms.Count - 1].ToString());
                       }

                       if (value == (int)AlarmType.AlarmEnd0 /* -32764 */ && channel0 != null)
                       {
                          skipped = true;
                          sendError = true;
                          TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                          {
                             alarmType = AlarmType.AlarmEnd0, alarmTime = lastSampleTime, fromDownload = true,
                             deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                             sensorName = sensor.SensorName, sensorSerial = sensor.SerialNumber, portNumber = sensor.PortNumber,
                             channelType = channel0Type, channelNumber = 0, sample = temp,
                             minAlarm = channel0.MinAlarm, maxAlarm = channel0.MaxAlarm,
                             minLevelDuration = channel0.MinLevelDuration, maxLevelDuration = channel0.MaxLevelDuration,
                             relayDuration = sensor.RelayDuration,
                          };
                          alarms.Add(newAlarm);
                       }

                       if (value == (int)AlarmType.AlarmEnd1 /* -32763 */ && channel1 != null)
                       {
                          skipped = true;
                          sendError = true;
                          TViewDBChannelAlarmInstance newAlarm = new TViewDBChannelAlarmInstance
                          {
                             alarmType = AlarmType.AlarmEnd1, alarmTime = lastSampleTime, fromDownload = true,
                             deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                             sensorName = sensor.SensorName, sensorSerial = sensor.SerialNumber, portNumber = sensor.PortNumber,
                             channelType = channel1Type, channelNumber = 1, sample = rh,
                             minAlarm = channel1.MinAlarm, maxAlarm = channel1.MaxAlarm,
                             minLevelDuration = channel1.MinLevelDuration, maxLevelDuration = channel1.MaxLevelDuration,
                             relayDuration = sensor.RelayDuration,
                          };
                          alarms.Add(newAlarm);
                       }

                       if (value == (int)AlarmType.SensorDisconnect /* -32762 */)
                       {
                          skipped = true;
                          sendError = true;
                          TViewDBSensorAlarmInstance newAlarm = new TViewDBSensorAlarmInstance
                          {
                             alarmType = AlarmType.SensorDisconnect, alarmTime = lastSampleTime, fromDownload = true,
                             deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                             sensorName = sensor.SensorName, sensorSerial = sensor.SerialNumber, portNumber = sensor.PortNumber,
                          };
                          alarms.Add(newAlarm);
                          sensor.PushAlert(alarms[alarms.Count - 1].ToString());
                      }


                        // LastReview sets skipped but not sendError. The row stops the clock only
                        // if a following channel is skipped, which sets the flag.
                        if (value == (int)AlarmType.LastReview /* -32761 */)
                        {
                            skipped = true;
                            TViewDBDeviceAlarmInstance newAlarm = new TViewDBDeviceAlarmInstance
                            {
                               alarmType = AlarmType.LastReview, alarmTime = lastSampleTime, fromDownload = true,
                               deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                            };
                            alarms.Add(newAlarm);
                            sensor.PushAlert(alarms[alarms.Count - 1].ToString());
                        }

                       if (value == (int)AlarmType.ACOff /* -32760 */)
                       {
                          skipped = true;
                          sendError = true;
                          TViewDBDeviceAlarmInstance newAlarm = new TViewDBDeviceAlarmInstance
                          {
                             alarmType = AlarmType.ACOff, alarmTime = lastSampleTime, fromDownload = true,
                             deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                          };
                          alarms.Add(newAlarm);
                       }

                       if (value == (int)AlarmType.ACOn /* -32759 */)
                       {
                          skipped = true;
                          sendError = true;
                          TViewDBDeviceAlarmInstance newAlarm = new TViewDBDeviceAlarmInstance
                          {
                             alarmType = AlarmType.ACOn, alarmTime = lastSampleTime, fromDownload = true,
                             deviceName = device.DeviceName, deviceSerial = device.SerialNumber,
                          };
                          alarms.Add(newAlarm);
                       }
                    }

                    // Missing-sample codes (-32759 to -32730, and -32767) are stored
                    // as missing samples carrying the code, and advance the time.
                    if ((value >= -32759 && value <= -32730) || value == -32767)
                    {
                        // The !skipped guard matters for -32759, which is both ACOn and the low
                        // end of this range. A value already handled as ACOn is not stored as
                        // missing as well.
                        if (!skipped)
                        {
                            skipped = true;
                            sendError = true;
                            sampleDefinitelyMissing = true;
                            missingSampleCount++;
                            // Tracks the earliest and latest row times that carried a missing
                            // code, for the warning after the loop.
                            firstMissing = lastSampleTime < firstMissing ? lastSampleTime : firstMissing;
                            lastMissing = lastSampleTime > lastMissing ? lastSampleTime : lastMissing;
                            lastMissingCode = value;
                            samples.Add(new TViewMissingSample {
                                TViewTimeStamp = lastSampleTime,
                                SampleCode = value,
                            });
                            // A missing row advances the clock here, and sendError stops the
                            // end-of-row step from adding a second period.
                            lastSampleTime = lastSampleTime.AddSeconds(sensor.StorePeriod);
                        }
                    }

					// Checked only after the marker and missing codes, so a marker row before
					// FirstStored is still recorded as an alarm. A FirstStored of zero ticks turns
					// this check off.
					if (!skipped && sensor.FirstStored.Ticks > 0 && lastSampleTime < sensor.FirstStored)
					{
						// Sample times before FirstStored hold no valid data; they
						// are stored as missing samples (code 0).
						skipped = true;
						sendError = true;
						sampleDefinitelyMissing = true;
						histMissingSampleCount++;
						samples.Add(new TViewMissingSample {
							TViewTimeStamp = lastSampleTime,
							SampleCode = 0,
						});
						lastSampleTime = lastSampleTime.AddSeconds(sensor.StorePeriod);
					}

				   if (skipped)
                   {
                        ch += 1;
                        continue;
                   }

                   long channelMin;
                   long channelMax;
                   // A MinCode/MaxCode pair, when set, gives the code range. Otherwise the full
                   // range of the channel's bit width is used. Example: a signed 16-bit channel
                   // without codes spans -32768..32767.
                   if (channel.MinCode != channel.MaxCode)
                   {
                      channelMin = channel.MinCode;
                      channelMax = channel.MaxCode;
                   }
                   else
                   {
                      channelMin = channel.Signed ? (-(1L << (channel.Bits - 1))) : 0L;
                      channelMax = channel.Signed ? ((1L << (channel.Bits - 1)) - 1L) : ((1L << channel.Bits) - 1L);
                   }

                   double codeSpan = channelMax - channelMin;
                   double measSpan = channel.RangeMax - channel.RangeMin;

                   if (channel.Bits <= 0 || measSpan == 0.0 || codeSpan == 0.0)
                   {
                      // Device hasn't populated channel scaling yet — a broken
                      // bits/range pair divides by zero into Infinity/NaN
                      // samples. Store a missing sample instead.
                      samples.Add(new TViewMissingSample
                      {
                         TViewTimeStamp = lastSampleTime,
                         SampleCode = 0
                      });
                      sendError = true;
                      ch += 1;
                      continue;
                   }

                   // Maps the code range linearly onto the measurement range. Example: unsigned
                   // 8-bit codes 0..255 mapped onto 0..100 turn code 51 into 51 / 255 × 100 = 20.
                   rawValue = (value - channelMin) / codeSpan * measSpan + channel.RangeMin;
                   valueType = TViewDeviceChannelType.UNKNOWN;

                   // ch counts positions in the row, skipped ones included, so a value after a
                   // skipped channel keeps its own index.
                   if (ch == 0)
                   {
                      temp = rawValue;
                      valueType = channel0Type;
                   }
                   else
                   {
                      rh = rawValue;
                      valueType = channel1Type;
                   }

                    // Device-reported implausible value — physically out of range
                    // (e.g. from an unpowered probe). Store a missing sample
                    // instead of the bogus number.
                    if (IsImplausibleReading(channel, rawValue))
                    {
                        samples.Add(new TViewMissingSample
                        {
                            TViewTimeStamp = lastSampleTime,
                            SampleCode = 0
                        });
                        sendError = true;
                        ch += 1;
                        continue;
                    }

                    // A type other than temperature, humidity or pressure matches no case and
                    // stores nothing, yet ch still advances.
                    switch (valueType)
                  {
                   case TViewDeviceChannelType.TEMPERATURE /* 0 */:
                      {
                         samples.Add(new TViewTempSample
                         {
                            TViewTimeStamp = lastSampleTime,
                            Sample = rawValue,
                            Channel = ch,
                         });
                         if (lastSampleTime > lastLiveSampleTime) lastLiveSampleTime = lastSampleTime;
                         break;
                      }

                   case TViewDeviceChannelType.HUMIDITY /* 1 */:
                      {
                         samples.Add(new TViewHumiditySample
                         {
                            TViewTimeStamp = lastSampleTime,
                            Sample = rawValue,
                            Channel = ch
                         });
                         if (lastSampleTime > lastLiveSampleTime) lastLiveSampleTime = lastSampleTime;
                         break;
                      }

                   case TViewDeviceChannelType.PRESSURE /* 2 */:
                      {
                         samples.Add(new TViewPressureSample
                         {
                            TViewTimeStamp = lastSampleTime,
                            Sample = rawValue,
                            Channel = ch
                         });
                         if (lastSampleTime > lastLiveSampleTime) lastLiveSampleTime = lastSampleTime;
                         break;
                      }
                  }

                   ++ch;
                }
                // END ForEach Channel - Channel LOOP

                if (sendError)
                    sendError = false;
                else
                    lastSampleTime = lastSampleTime.AddSeconds(sensor.StorePeriod);

                // Counts every row, marker and missing rows included, for the log line after the
                // loop.
                sampleCount++;
            }
            // END WHILE LOOP

            foreach (TViewDBChannelInfo channel in sensor.Channels)
            {
                // Writes one line per channel, all with the same row count and the same latest
                // sample time.
                _log.LogInformation("Device {DeviceSerial} sensor {SensorName} ({SensorSerial}):{ChannelType}, samples: {Samples}, last sample: {LastSample}",
                    device.SerialNumber, sensor.SensorName, sensor.SerialNumber, channel.ChannelType, sampleCount,
                    lastLiveSampleTime == DateTime.MinValue ? "(none)" : (object)lastLiveSampleTime);
            }

            if (histMissingSampleCount > 0)
            {
                _log.LogInformation("Device {DeviceSerial} sensor {SensorName} ({SensorSerial}): suppressed {Count} pre-FirstStored (<{FirstStored:g}) artifact samples",
                    device.SerialNumber, sensor.SensorName, sensor.SerialNumber, histMissingSampleCount, sensor.FirstStored);
            }

            if (missingSampleCount > 0)
            {
                // Names the last missing code when AlarmType defines it, and shows its 16-bit
                // pattern in hex otherwise.
                string alarmName = Enum.IsDefined(typeof(AlarmType), lastMissingCode)
                    ? ((AlarmType) lastMissingCode).ToString()
                    : $"Unknown(0x{((ushort) lastMissingCode):X4})";
                _log.LogWarning("Device {DeviceSerial} sensor {SensorName} ({SensorSerial}): {Count} missed-sample events between {First:g} and {Last:g} (most recent code: {Code})",
                    device.SerialNumber, sensor.SensorName, sensor.SerialNumber, missingSampleCount, firstMissing, lastMissing, alarmName);
            }


            string downloadDataPath = Path.Combine(downloadPath, "TV2" + device.SerialNumber);
            string sensorDataPath = Path.Combine(downloadDataPath, "Sensor" + sensor.SerialNumber);

            // Samples are appended before the alarms are inserted. A block holding only markers
            // stores no samples.
            if (samples.Count > 0)
                Services.SampleStore.Instance.AppendBatch(device.SerialNumber, sensor.SerialNumber, samples);

            // Every decoded alarm is appended to this per-sensor text file, whether or not
            // AddAlarms inserted it.
            string downloadFileName = Path.Combine(sensorDataPath, "DownloadAlarms.txt");

            // Only the alarms AddAlarms reports as inserted go to the missed-alarm check. An error
            // there is logged and does not stop the download.
            List<TViewDBAlarm> inserted = TViewAlarmDatabase.Instance.AddAlarms(alarms);
            try { CollectMissedAlarms(inserted, sensor); }
            catch (Exception ex) { _log.LogWarning(ex, "Device {Serial}: outage alarm summary collection failed", device.SerialNumber); }

            foreach (var alarm in alarms)
            {
                DataLogService.Instance.LogData(downloadFileName, alarm.ToString());
            }

            // LastDownload moves only when samples were stored, so a block of only alarm markers
            // leaves it in place. The return value is always lastSampleTime, which the redownload
            // loop uses as its cursor.
            if (samples.Count > 0)
                sensor.LastDownload = lastSampleTime;  // advance to the time after the last processed row

            return lastSampleTime;
        }
    }
}
