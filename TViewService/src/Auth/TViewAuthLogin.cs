using System.Security.Cryptography;

namespace TViewService.Auth
{
    /// <summary>
    /// Hands a checked sign-in from the Login page (on its circuit, which cannot set a cookie) to
    /// the /api/auth/login endpoint (a full page load, which can): a random, URL-safe token, kept in
    /// memory, that may be redeemed once within TokenLifetime.
    /// </summary>
    public static class TViewAuthLogin
    {
        public static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(1);

        internal static TimeProvider Clock { get; set; } = TimeProvider.System;

        private record Ticket(string UserId, string Role, DateTimeOffset Expires);

        private static readonly Dictionary<string, Ticket> _tickets = new();

        public static string CreateToken(string userId, string role)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var now = Clock.GetUtcNow();
            lock (_tickets)
            {
                // Tokens nobody redeemed are dropped here, so the table stays small.
                foreach (var stale in _tickets.Where(t => t.Value.Expires <= now).Select(t => t.Key).ToList())
                    _tickets.Remove(stale);
                _tickets[token] = new Ticket(userId, role, now + TokenLifetime);
            }
            return token;
        }

        /// <summary>
        /// Takes the token out of the table; true with its user and role when it existed and had not
        /// expired.
        /// </summary>
        public static bool TryRedeem(string? token, out string userId, out string role)
        {
            userId = role = "";
            Ticket ticket;
            lock (_tickets)
            {
                if (string.IsNullOrEmpty(token) || !_tickets.Remove(token, out ticket))
                    return false;
            }
            if (ticket.Expires <= Clock.GetUtcNow())
                return false;
            userId = ticket.UserId;
            role = ticket.Role;
            return true;
        }
    }
}
