/*
 * Fixes where the app keeps its files under the user's local application data folder, and reads
 * and writes them. VRCLibLogger routes library messages to whatever Serilog logger is handed in,
 * and discards them until then. Settings and template manifests share one set of JSON options that
 * include public fields, which the field-only model classes depend on. VCCDatabase holds one
 * LiteDB file that must be opened with Initialize before use and closed with Teardown.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using LiteDatabase = LiteDB.LiteDatabase;
using Serilog;
using VRC.CreatorCompanion.Core;
using VRC.CreatorCompanion.Core.Models;
using VRC.PackageManagement;

namespace VRC.PackageManagement
{
    public static class VRCLibLogger
    {
        /// <summary>
        /// Logger.None drops every event, so anything logged before SetLoggerDirectly is lost.
        /// </summary>
        private static ILogger _logger = Serilog.Core.Logger.None;

        // One log file per launch.
        public static readonly string LogPath = Path.Combine(Constants.AppDataPath, "Logs",
            $"vcc-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");

        /// <summary>
        /// Static, so the logger applies process-wide to all later calls.
        /// </summary>
        public static void SetLoggerDirectly(ILogger logger) => _logger = logger;

        // Messages are written as they are, not read as templates.
        public static void LogError(string message) => _logger.Error("{Message:l}", message);
        public static void LogInfo(string message) => _logger.Information("{Message:l}", message);
        public static void LogVerbose(string message) => _logger.Verbose("{Message:l}", message);
    }
}

namespace VRC.PackageManagement.Core
{
    public static class Utilities
    {
        /// <summary>
        /// Files already in the destination are overwritten (the true argument), and files that
        /// exist only there are left in place. Subfolders are copied only when copySubDirs is set,
        /// and the recursion always passes true, so the whole tree below is copied.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Creates missing parent folders too, and does nothing when the folder exists.
            Directory.CreateDirectory(destDirName);
            foreach (var file in Directory.GetFiles(sourceDirName))
                File.Copy(file, Path.Combine(destDirName, Path.GetFileName(file)), true);
            if (!copySubDirs)
                return;
            foreach (var dir in Directory.GetDirectories(sourceDirName))
                DirectoryCopy(dir, Path.Combine(destDirName, Path.GetFileName(dir)), true);
        }
    }
}

namespace VRC.CreatorCompanion.Core
{
    public static class Constants
    {
        /// <summary>
        /// With the Create option the folder is made when absent. On Linux, .NET resolves this
        /// folder to $XDG_DATA_HOME, or to ~/.local/share when that variable is unset.
        /// </summary>
        public static readonly string AppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "VCCApp");
        public static readonly string SettingsFilePath = Path.Combine(AppDataPath, "settings.json");
        public static readonly string DatabaseFilePath = Path.Combine(AppDataPath, "vcc.liteDb");
        /// <summary>
        /// IncludeFields is needed because Settings, WindowSizeData and TemplateManifest use public
        /// fields only. Property matching stays case-sensitive, so JSON keys must match the field
        /// names exactly, such as "updateUrl".
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true, WriteIndented = true };
    }

    /// <summary>
    /// Deserialization uses the parameterless constructor, so keys missing from the file keep these
    /// initial values.
    /// </summary>
    public class Settings
    {
        public bool allowPii;
        public WindowSizeData windowSizeData = new();
        // Where the update check asks for the newest version; empty means no check.
        public string updateUrl = "";

        /// <summary>
        /// Defaults when there is no settings file; null when it can't be read or parsed.
        /// </summary>
        public static Settings Load()
        {
            // A missing file yields defaults, but an unreadable one yields null, so callers can
            // tell the two apart.
            if (!File.Exists(Constants.SettingsFilePath))
                return new Settings();
            try
            {
                var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Constants.SettingsFilePath),
                    Constants.JsonOptions);
                // An explicit "windowSizeData": null would otherwise leave the field null.
                settings.windowSizeData ??= new WindowSizeData();
                return settings;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError($"Could not read settings: {e.Message}");
                return null;
            }
        }

        public void Save()
        {
            // WriteAllText does not create folders, so the app data folder must exist first. Each
            // save rewrites the whole file.
            Directory.CreateDirectory(Constants.AppDataPath);
            File.WriteAllText(Constants.SettingsFilePath, JsonSerializer.Serialize(this, Constants.JsonOptions));
        }
    }

    public static class Templates
    {
        public static readonly string OfficialTemplatePath = Path.Combine(Constants.AppDataPath, "Templates");

        /// <summary>
        /// The template's package.json, or null when it is missing or unreadable.
        /// </summary>
        public static TemplateManifest GetManifestInDir(string dir)
        {
            // Any failure, whether a missing file, bad JSON or a missing folder, gives the same
            // null, so callers cannot tell them apart.
            try
            {
                return JsonSerializer.Deserialize<TemplateManifest>(File.ReadAllText(Path.Combine(dir, "package.json")),
                    Constants.JsonOptions);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The name is a subfolder of OfficialTemplatePath: "Blank" reads
        /// Templates/Blank/package.json.
        /// </summary>
        public static TemplateManifest GetManifestByName(string name) =>
            GetManifestInDir(Path.Combine(OfficialTemplatePath, name));
    }

    public class VCCDatabase
    {
        /// <summary>
        /// One shared instance. Initialize must run before the database is used.
        /// </summary>
        public static readonly VCCDatabase Instance = new();
        private LiteDatabase _database;

        public void Initialize()
        {
            Directory.CreateDirectory(Constants.AppDataPath);
            // LiteDB creates the file when it does not exist.
            _database = new LiteDatabase(Constants.DatabaseFilePath);
        }

        /// <summary>
        /// Because of the null check, calling this before Initialize, or a second time, does
        /// nothing.
        /// </summary>
        public void Teardown()
        {
            _database?.Dispose();
            _database = null;
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// user32.dll exists only on Windows. P/Invoke binds on first call, so elsewhere the call
        /// throws rather than loading.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        public static class OperatingSystem
        {
            public static string GetOSInformation() =>
                $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";
        }
    }
}

namespace VRC.CreatorCompanion.Core.Models
{
    public class WindowSizeData
    {
        public int x;
        public int y;
        public int width;
        public int height;
    }

    /// <summary>
    /// Version is kept as text and not checked here. Other keys in package.json are ignored on
    /// read.
    /// </summary>
    public class TemplateManifest
    {
        public string name;
        public string version;
    }
}
