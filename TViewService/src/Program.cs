using Microsoft.Extensions.Hosting.WindowsServices;
using TViewService;
using TViewService.Auth;
using TViewService.Components;
using TViewService.Logging;
using TViewService.Services;

// As a Windows service the working folder is System32, so the content (wwwroot) is taken from
// the program's own folder.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : default,
});
builder.Host.UseWindowsService(options => options.ServiceName = "TViewService");
// Serves the framework's script from the build folder too, when started unpublished.
builder.WebHost.UseStaticWebAssets();

// --ConfigRoot (or ConfigRoot in any configuration source) points the configuration and data at a folder.
string configRoot = builder.Configuration["ConfigRoot"];
if (!string.IsNullOrEmpty(configRoot))
    TViewServerConfigurationSys.ConfigRoot = configRoot;

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddTViewAuth();
builder.Services.AddTViewServices();
builder.Services.AddHostedService<TViewWorkerService>();
builder.Services.AddHostedService<CsvMirrorExporter>();

var app = builder.Build();

TViewLog.Initialize(app.Services.GetRequiredService<ILoggerFactory>());
CrashLogger.Initialize(Path.Combine(TViewServerConfigurationSys.GetConfigRoot(), "Logs", "crash.log"));
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
    CrashLogger.LogCrash(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()), "AppDomain.UnhandledException");
TaskScheduler.UnobservedTaskException += (_, e) => CrashLogger.LogCrash(e.Exception, "TaskScheduler.UnobservedTaskException");

LogService.Instance.LogEvent(0, "TViewService starting, configuration in {0}", TViewServerConfigurationSys.GetConfigRoot());
_ = TViewServerConfigurationSys.Instance;
using (SqliteDatabase.Instance.GetConnection()) { }
// The limits history compares each reading with the newest stored limits, not with none.
AlarmSettingsHistoryDatabase.Instance.Instantiate();

// A sample store that failed its nightly integrity check is set aside and rebuilt before the
// download threads start.
foreach (var device in TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo())
    if (!SampleDatabase.Instance.IntegrityCheck(device.SerialNumber))
        SampleDatabase.Instance.RecoverOrRecreate(device.SerialNumber);

app.Services.GetRequiredService<DeviceMonitorService>();
DataFolderReport.Start();

app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.MapTViewAuthEndpoints();

app.Run();

public partial class Program { }
