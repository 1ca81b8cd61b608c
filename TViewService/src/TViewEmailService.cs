/*
 * Sends alarm and test emails over SMTP with MailKit, reading server, port, TLS flag and
 * credentials from the shared server configuration. Callers reach one lazily created instance;
 * IsConfigured gates alarm sending, and SendAlarmEmail turns recipient strings into mailboxes
 * before handing delivery to a background task that opens one connection and sends a separate
 * message to each mailbox. ConnectAsync chooses the port and security mode and logs in, and is
 * shared by the alarm path and by SendTestEmail through SendMessage. Outcomes go to the log, and
 * alarms that reach only some recipients are also recorded in the admin event log.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using TViewService.Logging;

namespace TViewService
{
    /// <summary>
    /// Email notification service for TView alarm alerts.
    /// </summary>
    public class TViewEmailService
    {
        private static readonly ILogger _log =
            TViewLog.CreateLogger<TViewEmailService>();

        /// <summary>
        /// Created on the first read of Instance and reused by every later read.
        /// </summary>
        private static TViewEmailService _instance;
        public static TViewEmailService Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new TViewEmailService();
                return _instance;
            }
        }

        /// <summary>
        /// Whether SMTP email is configured. Returns false if no SMTP server or sender is set.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                var cfg = TViewServerConfigurationSys.Instance.SMTPEmailConfig;
                // Port and password are not checked, so a config with only a server and a sender
                // counts as configured.
                return cfg != null &&
                       !string.IsNullOrWhiteSpace(cfg.SMTPClient) &&
                       !string.IsNullOrWhiteSpace(cfg.CredentialEmail);
            }
        }

        /// <summary>
        /// Returns true if the address has a plausible email shape (one @, a domain with a dot).
        /// </summary>
        public static bool IsValidEmail(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return false;

            address = address.Trim();
            if (address.Any(char.IsWhiteSpace))
                return false;

            int at = address.IndexOf('@');
            // at <= 0 rejects a missing @ (IndexOf gives -1) or one in first position, and a
            // second @ anywhere after the first also rejects.
            if (at <= 0 || address.IndexOf('@', at + 1) != -1)
                return false;

            string domain = address.Substring(at + 1);
            return domain.Length >= 3 && domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
        }

        /// <summary>
        /// Sends an alarm notification to each recipient in the background.
        /// </summary>
        public void SendAlarmEmail(string subject, string body, List<string> recipients)
        {
            // Returns without logging anything when SMTP is unconfigured or there is nothing to
            // send to.
            if (!IsConfigured || recipients == null || recipients.Count == 0)
                return;

            var cfg = TViewServerConfigurationSys.Instance.SMTPEmailConfig;
            var mailboxes = new List<MailboxAddress>();
            foreach (var addr in recipients)
            {
                if (string.IsNullOrWhiteSpace(addr))
                    continue;

                // Blank entries were skipped silently above; entries that MailKit can't parse are
                // skipped with a warning and don't stop the rest.
                if (MailboxAddress.TryParse(addr.Trim(), out var mailbox))
                    mailboxes.Add(mailbox);
                else
                    _log.LogWarning("Skipping invalid recipient address in alarm notification: '{Address}'", addr);
            }

            if (mailboxes.Count == 0)
            {
                _log.LogWarning("Alarm email not sent — no valid recipient addresses: {Subject}", subject);
                return;
            }

            // The task is not awaited, so this method returns before any mail goes out and callers
            // never see send errors; every result is reported only through logging.
            Task.Run(async () =>
            {
                int sent = 0;
                int failed = 0;
                try
                {
                    using var client = new SmtpClient();
                    await ConnectAsync(client, cfg);

                    // A modest pause between sends keeps a big fan-out alarm under the
                    // relay's per-message rate limits. Skipped for small lists.
                    bool throttle = mailboxes.Count > 3;

                    // Each mailbox gets its own message, so a rejected send is counted and logged
                    // while the loop moves on to the next recipient.
                    for (int i = 0; i < mailboxes.Count; i++)
                    {
                        var to = mailboxes[i];
                        try
                        {
                            var message = new MimeMessage();
                            message.From.Add(new MailboxAddress("TView Alerts", cfg.CredentialEmail));
                            message.To.Add(to);
                            message.Subject = subject;
                            message.Body = new TextPart("plain") { Text = body };

                            await client.SendAsync(message);
                            sent++;
                        }
                        catch (Exception exSend)
                        {
                            failed++;
                            _log.LogWarning(exSend,
                                "Alarm email send failed for {Address}: {Subject}", to.Address, subject);
                        }

                        // With five recipients this makes four 250 ms pauses, none after the last
                        // one.
                        if (throttle && i < mailboxes.Count - 1)
                            await Task.Delay(250);
                    }

                    // If this throws after the loop, the catch below still yields the right count,
                    // because failed is recomputed from sent.
                    await client.DisconnectAsync(true);
                }
                catch (Exception ex)
                {
                    // A connect or login failure lands here; every recipient not yet sent to
                    // counts as failed.
                    failed = mailboxes.Count - sent;
                    _log.LogWarning(ex, "Failed to send alarm email batch: {Subject}", subject);
                }

                // Example: ten recipients with seven sent logs 7 ok, 3 failed of 10, and the admin
                // log records 3 of 10 undelivered.
                if (failed == 0)
                    _log.LogInformation("Alarm email sent to {Count} recipients: {Subject}", sent, subject);
                else
                {
                    _log.LogWarning("Alarm email partial send: {Sent} ok, {Failed} failed of {Total}: {Subject}",
                        sent, failed, sent + failed, subject);
                    Services.AdminEventLog.Instance.Record("email", "error",
                        $"Alarm email not delivered to {failed} of {sent + failed} recipients: {subject}");
                }
            });
        }

        private async Task ConnectAsync(SmtpClient client, SMTPEmailConfig cfg)
        {
            // Defaults to 587, also when EmailPort holds text that isn't a number.
            int port = 587;
            if (!string.IsNullOrWhiteSpace(cfg.EmailPort) && int.TryParse(cfg.EmailPort, out int configured))
                port = configured;

            // TLS on gives SslOnConnect on port 465 and StartTls on any other port; TLS off gives
            // Auto on every port, leaving MailKit to decide from the port and the server.
            var secureOption = cfg.EnableTls ? SecureSocketOptions.StartTls : SecureSocketOptions.Auto;
            if (port == 465) // SSL/TLS
                secureOption = cfg.EnableTls ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.Auto;

            await client.ConnectAsync(cfg.SMTPClient, port, secureOption);

            // Logs in only when both sender and password are non-blank; otherwise the connection
            // stays unauthenticated.
            if (!string.IsNullOrWhiteSpace(cfg.CredentialEmail) && !string.IsNullOrWhiteSpace(cfg.CredentialPassword))
                await client.AuthenticateAsync(cfg.CredentialEmail, cfg.CredentialPassword);
        }

        /// <summary>
        /// Sends a test email using the supplied SMTP config (or the active one if null).
        /// Returns (true, null) on success or (false, detail) on failure.
        /// </summary>
        public async Task<(bool Success, string Error)> SendTestEmail(string toAddress, SMTPEmailConfig cfg = null)
        {
            // A supplied config takes precedence over the active one, and only its server name is
            // checked here, not the sender as IsConfigured does.
            var activeCfg = cfg ?? TViewServerConfigurationSys.Instance.SMTPEmailConfig;
            if (activeCfg == null || string.IsNullOrWhiteSpace(activeCfg.SMTPClient))
                return (false, "SMTP server not configured");

            try
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress("TView Alerts", activeCfg.CredentialEmail));
                // The address isn't run through IsValidEmail; a null toAddress throws inside the
                // try and comes back as a failure result.
                message.To.Add(new MailboxAddress("", toAddress.Trim()));
                message.Subject = "TView SMTP Test";
                // Plain text only.
                message.Body = new TextPart("plain")
                {
                    Text = "This is a test email from TView.\n\n" +
                           $"SMTP server: {activeCfg.SMTPClient}:{activeCfg.EmailPort}\n" +
                           $"Sent at: {DateTime.Now:g}\n\n" +
                           "If you received this, your SMTP settings are configured correctly."
                };

                await SendMessage(message, activeCfg);
                _log.LogInformation("Test email sent to {Address}", toAddress);
                return (true, null);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Test email failed to {Address}", toAddress);
                // The caller gets only the exception message, while the full exception goes to the
                // log.
                return (false, ex.Message);
            }
        }

        private async Task SendMessage(MimeMessage message, SMTPEmailConfig cfg)
        {
            // Each call opens a fresh connection; if connecting or sending throws, DisconnectAsync
            // is skipped and the using disposes the client instead.
            using var client = new SmtpClient();
            await ConnectAsync(client, cfg);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }
    }
}
