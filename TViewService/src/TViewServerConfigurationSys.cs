using System.Text.Json;
using System.Text.Json.Serialization;

namespace TViewService
{
    /// <summary>
    /// Server configuration, kept as TViewServerConfig.json in the configuration root. The
    /// settings page changes the instance and calls <see cref="Save"/>.
    /// </summary>
    public class TViewServerConfigurationSys
    {
        private const string FileName = "TViewServerConfig.json";
        private static readonly object _lock = new();
        private static TViewServerConfigurationSys _instance;

        private static readonly JsonSerializerOptions _json = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public static TViewServerConfigurationSys Instance
        {
            get { lock (_lock) return _instance ??= Load(); }
        }

        /// <summary>
        /// Set by the start (--ConfigRoot) or by a test before first use. Without it the
        /// TVIEW_CONFIG_ROOT environment variable, then the machine's common application data
        /// folder on Windows (the user's local one elsewhere) is used.
        /// </summary>
        public static string ConfigRoot { get; set; }

        public static string GetConfigRoot()
        {
            string root = ConfigRoot;
            if (string.IsNullOrEmpty(root))
                root = Environment.GetEnvironmentVariable("TVIEW_CONFIG_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
                    ? Environment.SpecialFolder.CommonApplicationData
                    : Environment.SpecialFolder.LocalApplicationData), "TView");
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>Base folder of the sample stores (its Downloads folder); defaults to the configuration root.</summary>
        public string dataPath { get; set; } = "";
        public bool CsvMirrorEnabled { get; set; } = true;
        public SMTPEmailConfig SMTPEmailConfig { get; set; } = new SMTPEmailConfig();
        /// <summary>Idle sign-out after this many minutes; 0 turns it off.</summary>
        public int IdleTimeoutMinutes { get; set; } = 30;
        public bool AllowAnonymousViewing { get; set; }
        public int LockoutThreshold { get; set; } = 5;
        public int LockoutWindowMinutes { get; set; } = 15;
        public int LockoutDurationMinutes { get; set; } = 15;

        private static TViewServerConfigurationSys Load()
        {
            string path = Path.Combine(GetConfigRoot(), FileName);
            TViewServerConfigurationSys cfg = File.Exists(path)
                ? JsonSerializer.Deserialize<TViewServerConfigurationSys>(File.ReadAllText(path), _json)
                : null;
            cfg ??= new TViewServerConfigurationSys();
            cfg.SMTPEmailConfig ??= new SMTPEmailConfig();
            if (string.IsNullOrEmpty(cfg.dataPath))
                cfg.dataPath = GetConfigRoot();
            if (!File.Exists(path))
                cfg.Save();
            return cfg;
        }

        /// <summary>Writes the settings to the configuration file.</summary>
        public void Save()
        {
            lock (_lock)
            {
                string path = Path.Combine(GetConfigRoot(), FileName);
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, _json));
                File.Move(path + ".tmp", path, true);
            }
        }

        /// <summary>Drops the loaded settings, so the next use reads the file again.</summary>
        public static void Reload()
        {
            lock (_lock) _instance = null;
        }
    }
}
