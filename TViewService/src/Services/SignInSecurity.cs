using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService.Services
{
    /// <summary>
    /// Sign-in lockout, kept in memory per typed user id (case-insensitive; ids with no account are
    /// tracked too): LockoutThreshold failures within the last LockoutWindowMinutes lock the id for
    /// LockoutDurationMinutes. The settings are read at each call, so a change applies at once.
    /// </summary>
    public class SignInSecurity
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<SignInSecurity>();

        public static SignInSecurity Instance { get; } = new SignInSecurity(TimeProvider.System);

        /// <summary>The password rule: setup enforces it, and sign-in records whether a password still meets it.</summary>
        public const int MinPasswordLength = 8;

        private readonly TimeProvider _clock;
        private readonly object _lock = new();
        private readonly Dictionary<string, Attempts> _attempts = new(StringComparer.OrdinalIgnoreCase);
        // UniqueID -> whether the password last used to sign in meets the rule.
        private readonly Dictionary<string, bool> _passwordCompliant = new();

        private class Attempts
        {
            public List<DateTime> Failures { get; } = new();
            public DateTime LockedUntil { get; set; }
        }

        internal SignInSecurity(TimeProvider clock)
        {
            _clock = clock;
        }

        private DateTime Now => _clock.GetUtcNow().UtcDateTime;

        public static bool MeetsPasswordRule(string password) => (password ?? "").Length >= MinPasswordLength;

        /// <summary>True while the id is locked; remaining is the time left (zero when not locked).</summary>
        public bool IsLockedOut(string userId, out TimeSpan remaining)
        {
            lock (_lock)
            {
                remaining = _attempts.TryGetValue(userId ?? "", out var a) && a.LockedUntil > Now
                    ? a.LockedUntil - Now
                    : TimeSpan.Zero;
                return remaining > TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Counts a failed sign-in. Returns true exactly when this failure starts a lockout.
        /// </summary>
        public bool RecordFailure(string userId)
        {
            var cfg = TViewServerConfigurationSys.Instance;
            lock (_lock)
            {
                userId ??= "";
                if (!_attempts.TryGetValue(userId, out var a))
                    _attempts[userId] = a = new Attempts();
                DateTime now = Now;
                a.Failures.RemoveAll(t => t <= now.AddMinutes(-cfg.LockoutWindowMinutes));
                a.Failures.Add(now);
                if (cfg.LockoutThreshold <= 0 || a.Failures.Count < cfg.LockoutThreshold)
                    return false;
                a.Failures.Clear();
                a.LockedUntil = now.AddMinutes(cfg.LockoutDurationMinutes);
            }
            _log.LogWarning("Sign-in locked for {UserId} for {Minutes} min", userId, cfg.LockoutDurationMinutes);
            return true;
        }

        /// <summary>A successful sign-in clears the id's failures.</summary>
        public void RecordSuccess(string userId)
        {
            lock (_lock) _attempts.Remove(userId ?? "");
        }

        /// <summary>Lifts the id's lockout and forgets its failures (an administrator's password reset).</summary>
        public void ResetLockout(string userId)
        {
            lock (_lock) _attempts.Remove(userId ?? "");
        }

        /// <summary>Notes whether the password a user just signed in with meets the current rule.</summary>
        public void RecordPasswordCompliance(string uniqueId, string password)
        {
            lock (_lock) _passwordCompliant[uniqueId] = MeetsPasswordRule(password);
        }
    }
}
