/*
 * Runs a minimal SMTP server on a loopback port that the operating system chooses, and serves each
 * connection on its own task. Every command other than DATA and QUIT gets a 250 reply, so any
 * client can deliver. Each message body is stored together with the RCPT addresses gathered since
 * the previous message, under a lock on Messages. Configure points the service at Port, and
 * Dispose stops the listener, which ends the accept loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TViewService.Tests;

/// <summary>
/// A minimal SMTP receiver on a free loopback port for the e-mail tests: it accepts every
/// message and keeps its recipients and text.
/// </summary>
internal sealed class SmtpSink : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public List<(List<string> To, string Data)> Messages { get; } = new();
    public int Port { get; }

    public SmtpSink()
    {
        _listener.Start();
        // The real port is only known after Start, because port 0 asks the operating system to
        // pick one.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>Points the service's SMTP settings at this receiver.</summary>
    public void Configure() => TViewServerConfigurationSys.Instance.SMTPEmailConfig = new SMTPEmailConfig
    {
        SMTPClient = "127.0.0.1", EmailPort = Port.ToString(), CredentialEmail = "tview@example.test", EnableTls = false,
    };

    public List<(List<string> To, string Data)> Received
    {
        // This takes a copy under the same lock the serving tasks use, so callers can enumerate it
        // while mail is still arriving.
        get { lock (Messages) return Messages.ToList(); }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            // AcceptTcpClientAsync throws once Dispose stops the listener, and catching that is
            // how the loop ends.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
        using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
        {
            writer.WriteLine("220 sink");
            var to = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
                // The address is the text between the first '<' and the first '>'. For example,
                // "RCPT TO:<x>" records "x".
                if (verb == "RCPT") to.Add(line[(line.IndexOf('<') + 1)..line.IndexOf('>')]);
                if (verb != "DATA") { writer.WriteLine("250 ok"); continue; }
                writer.WriteLine("354 go on");
                var data = new StringBuilder();
                while ((line = reader.ReadLine()) != null && line != ".")
                    data.AppendLine(line);
                lock (Messages) Messages.Add((to, data.ToString()));
                // A new list for each message keeps a second message on the same connection from
                // sharing the first one's recipients.
                to = new List<string>();
                writer.WriteLine("250 queued");
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
