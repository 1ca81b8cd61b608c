using System.Diagnostics;
using Microsoft.Extensions.Hosting;

namespace TViewService.Services
{
    /// <summary>
    /// Restarts the TViewService process.
    ///
    /// - Running under the Windows Service host (<see cref="Environment.UserInteractive"/>
    ///   is false): relaunches via 'Restart-Service', which cleanly stops and re-creates
    ///   the service under the Service Control Manager.
    /// - Running interactively: stops the current application.
    ///
    /// Both paths run after a short delay.
    /// </summary>
    public class ServiceRestartService
    {
        private readonly IHostApplicationLifetime _lifetime;

        public ServiceRestartService(IHostApplicationLifetime lifetime)
        {
            _lifetime = lifetime;
        }

        public void RestartService()
        {
            // Fire-and-forget: the caller returns at once and exceptions inside this task are not
            // observed.
            Task.Run(async () =>
            {
                // The 1.5-second delay lets the current request or UI response finish before the
                // process goes down.
                await Task.Delay(1500);

                // UserInteractive being false is taken to mean the process runs as a Windows
                // service.
                if (!Environment.UserInteractive)
                {
                    // Running under the Windows Service host — hand off to the SCM.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = "-NoProfile -Command \"Restart-Service -Name TViewService -Force\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                else
                {
                    // Interactive runs only stop; nothing here relaunches the process.
                    _lifetime.StopApplication();
                }
            });
        }
    }
}
