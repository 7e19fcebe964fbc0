/*
 * Starts the desktop app: it sets up logging, picks free ports for a static web server and an API
 * server, advertises the API over mDNS and listens for other instances, then opens a Photino
 * window on the web app and blocks until it closes. Main wraps RunVCC and, on any exception, shows
 * a crash page filled with the log text. An mDNS answer from another instance during the first
 * second, or from the initial API port, forwards any deep link to that instance and exits this
 * process. Window size and position are saved through one debounced delegate. Cleanup runs on
 * window close, and ProcessExit runs it again only if it has not finished.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using CommandLine;
using Makaretu.Dns;
using Photino.NET;
using SemanticVersioning;

using VCCApp.Analytics;
using VCCApp.Extensions;
using VCCApp.Models;
using VCCApp.Services;
using VRC.CreatorCompanion.Core;
using VRC.CreatorCompanion.Core.Models;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using Serilog;
using Serilog.Sinks.File;
using OperatingSystem = System.OperatingSystem;
using Utilities = VRC.PackageManagement.Core.Utilities;
using Version = SemanticVersioning.Version;
using Path = System.IO.Path;
using File = System.IO.File;

namespace VCCApp
{
    public abstract class Program
    {
        /// <summary>
        /// Replaced in RunVCC before the main window is built, so this first value only reaches the
        /// crash window when RunVCC fails before that point.
        /// </summary>
        internal static string WindowTitle = "Creator Companion";
        internal static int WebApiPort = 5476;
        /// <summary>
        /// Starts at InitialApiServerPort but is replaced by a free port in RunVCC. If another
        /// instance already holds 5477, this one gets a different port, and the answer from 5477
        /// makes it exit.
        /// </summary>
        internal static int ApiServerPort = InitialApiServerPort;
        internal const int InitialApiServerPort = 5477;
        internal static string WebAppStaticURL = string.Empty;
        internal static string ApiServerURL = string.Empty;
        internal static string IconPath = "";
        internal static ServiceDiscovery ServiceDiscovery;
        internal static MulticastService MulticastService;
        
        /// <summary>
        /// Comes from the first positional argument. It is forwarded to an already running
        /// instance, or handled once the frontend connects and then set back to null.
        /// </summary>
        private static string _deepLinkUrl;
        
        /// <summary>
        /// Cancelled in Cleanup. It is passed to Task.Run for CheckForMouseUp, which stops a task
        /// that has not started yet; the polling loop itself does not check it.
        /// </summary>
        private static readonly CancellationTokenSource ResizeToken = new();
        /// <summary>
        /// Stops the background loop that sends an mDNS query every two seconds; Cleanup cancels it
        /// last.
        /// </summary>
        private static readonly CancellationTokenSource DnsRefreshToken = new();
        
        private static readonly Size MinWindowSize = new(975, 600);
        /// <summary>
        /// Ports of other instances seen so far, so each port is logged and checked for exit only
        /// once.
        /// </summary>
        private static readonly List<int> VCCInstances = new();
        /// <summary>
        /// Compared with the time each mDNS answer arrives; an answer within one second of launch
        /// means another instance was already advertising.
        /// </summary>
        private static DateTime _launchTime = DateTime.Now;
        internal static PhotinoWindow MainWindow;
        internal static ApiServer Server;
        
        /// <summary>
        /// Every size and location change goes through this single delegate built by
        /// Helpers.Debounce with 300, rather than calling SaveSizeAndPosition directly.
        /// </summary>
        private static Action _debouncedSaveSizeAndPosition = Helpers.Debounce(SaveSizeAndPosition, 300);
        
        /// <summary>
        /// Set by the Windows size handler and cleared by CheckForMouseUp when the button is
        /// released; while it is set, further size events start no new polling task.
        /// </summary>
        private static bool _isResizing;
        private static bool _devMode;
        /// <summary>
        /// Set in Cleanup's finally block, so ProcessExit skips a second cleanup even when a step
        /// inside Cleanup threw.
        /// </summary>
        private static bool _cleanedUp;

        /// <summary>
        /// Command-line options: -d or --dev-mode, plus an optional positional URL used as the deep
        /// link.
        /// </summary>
        private class Options
        {
            [Option('d', "dev-mode", Required = false, HelpText = "Start in Dev Mode for React.")]
            public bool DevMode { get; set; }
            
            [Value(0, Required = false, MetaName = "urlToOpen")]
            public string Url { get; set; }
        }
        
        /// <summary>
        /// The window runs on Main's thread, which this attribute makes a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Any exception that escapes startup or the window loop lands in the catch below
                // and replaces the app with a crash window.
                RunVCC(args);
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError($"Creator Companion crashed: {e.Message}");
                VRCLibLogger.LogError(e.StackTrace);
                
                // Built directly, without CreateWindow or settings. IconPath is still empty if the
                // failure happened before RunVCC set it.
                var errorWindow = new PhotinoWindow()
                {
                    IconFile = IconPath,
                    Title = WindowTitle,
                    UseOsDefaultSize = true,
                    Resizable = true
                };
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                // Resolved from the base directory, because the failure may have come before
                // RunVCC changed the working directory.
                var crashHtmlFile = Path.Combine(dir, "WebApp", "Dist", "crash.html");
                var crashHtml = File.ReadAllText(crashHtmlFile);
                
                crashHtml = crashHtml.Replace("{{LOG_LOCATION}}", VRCLibLogger.LogPath);
                
                // FileShare.ReadWrite lets the log be read while the shared file sink may still
                // hold it open.
                using (var stream = File.Open(VRCLibLogger.LogPath, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite))
                using (var sr = new StreamReader(stream))
                {
                    var log = sr.ReadToEnd();
                    // The whole log file, not just the exception, fills the {{ERROR}} placeholder.
                    crashHtml = crashHtml.Replace("{{ERROR}}", log);
                    
                    errorWindow.LoadRawString(crashHtml);
                    // Blocks until the user closes the crash window; Main then returns.
                    errorWindow.WaitForClose();
                }
            }
        }

        private static void RunVCC(string[] args)
        {
            var loadTimer = new Stopwatch();
            loadTimer.Start();

            // This first logger only writes to debug output and the log file, because the listener
            // sink added later needs Server to exist. The file limit 1024 * 1024 * 1024 is
            // 1,073,741,824 bytes.
            VRCLibLogger.SetLoggerDirectly(new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Debug()
                .WriteTo.File(VRCLibLogger.LogPath,
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    rollingInterval: RollingInterval.Infinite,
                    shared: true,
                    retainedFileCountLimit: 31,
                    fileSizeLimitBytes: 1024 * 1024 * 1024
                    )
                .Enrich.FromLogContext()
                .CreateLogger());

            // A relative path that resolves against the app folder once the working directory is
            // set below; Windows gets the .ico file and other platforms the .png.
            IconPath = Path.Combine("WebApp", "Dist");
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                IconPath = Path.Combine(IconPath, "favicon.ico");
            else
                IconPath = Path.Combine(IconPath, "icon.png");
            
            VRCLibLogger.LogInfo("VRCLibLogger Writing logs to " + VRCLibLogger.LogPath);
            VRCLibLogger.LogVerbose("Starting Creator Companion");
            // Makes relative paths such as IconPath resolve from the app folder, wherever the
            // process was launched from.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // Hooked so Cleanup also runs when the process ends through Environment.Exit, which
            // several paths here call.
            AppDomain.CurrentDomain.ProcessExit += ProcessExit;
            VRCLibLogger.LogVerbose("Set working directory to " + AppContext.BaseDirectory);
            
            // Get available port for webserver, if not available, get a random one
            WebApiPort = Helpers.GetAvailableTcpPort(WebApiPort);
            ApiServerPort = Helpers.GetAvailableTcpPort(ApiServerPort);

            WebAppStaticURL = $"http://localhost:{WebApiPort}/";
            ApiServerURL = $"http://localhost:{ApiServerPort}/";
            
            VRCLibLogger.LogVerbose($"Launching WebApi @ {WebApiPort} and ApiServer @ {ApiServerPort} at {loadTimer.Elapsed:g}");

            _devMode = false;
            
            var buildInfo = Helpers.GetBuildInfo();
            if (buildInfo != null)
            {
                // The branch is appended in parentheses only when it is not blank; for example,
                // version 2.1.0 on branch "beta" logs "VCC version 2.1.0 (beta)".
                var branchString = String.IsNullOrWhiteSpace(buildInfo.branch) ? "" : $" ({buildInfo.branch})";
                VRCLibLogger.LogInfo($"VCC version {buildInfo.version.Major}.{buildInfo.version.Minor}.{buildInfo.version.Patch}{branchString}");
                VRCLibLogger.LogInfo($"Running on {VRC.CreatorCompanion.Core.Utilities.OperatingSystem.GetOSInformation()}");
            }

            // If parsing fails the callback does not run, so dev mode stays off and no deep link
            // is recorded.
            _ = Parser.Default.ParseArguments<Options>(args)
                .WithParsed(o =>
                {
                    _devMode = o.DevMode;
                    if (!String.IsNullOrWhiteSpace(o.Url))
                    {
                        _deepLinkUrl = o.Url;
                    }
                });
            
            VRCLibLogger.LogVerbose($"Setting up VCC discovery at {loadTimer.Elapsed:g}");
            MulticastService = new();
            // Discovery runs over IPv4 only.
            MulticastService.UseIpv6 = false;

            ServiceDiscovery = new(MulticastService);

            // Each newly discovered network interface triggers an immediate query, rather than
            // waiting for the next loop tick.
            static void NetworkChangedHandler(object sender, NetworkInterfaceEventArgs args) 
                => MulticastService.SendQuery("_vccapi._tcp.local");
            
            MulticastService.IgnoreDuplicateMessages = true;
            MulticastService.AnswerReceived += MDNSAnswerReceived;
            MulticastService.NetworkInterfaceDiscovered += NetworkChangedHandler;
            
            // Started only after the handlers are attached, so the first answers reach
            // MDNSAnswerReceived.
            MulticastService.Start();

            // Sends a query every 2000 ms until DnsRefreshToken is cancelled. Cancelling during
            // the delay ends the loop with an exception inside this discarded task.
            _ = Task.Run(async () =>
            {
                while (!DnsRefreshToken.Token.IsCancellationRequested)
                {
                    MulticastService.SendQuery("_vccapi._tcp.local");
                    await Task.Delay(2000, DnsRefreshToken.Token);
                }
            }, DnsRefreshToken.Token);
            
            // Outside dev mode the built web app is served locally. In dev mode the frontend is
            // expected on port 3000, and WebView2 gets remote debugging enabled through the
            // environment variable instead.
            if (!_devMode)
            {
                VRCLibLogger.LogVerbose($"Starting static server at {WebAppStaticURL} at {loadTimer.Elapsed:g}");
                StaticFileServer.Start(WebAppStaticURL);
            }
            else
            {
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                    "--enable-features=msEdgeDevToolsWdpRemoteDebugging");
            }

            WindowTitle = "WeldaRia Creator Companion";

            VRCLibLogger.LogVerbose($"Starting VCC API Server at {ApiServerURL} at {loadTimer.Elapsed:g}");
            // The API server exists before it is advertised below and before the logger that sends
            // to it is installed.
            Server = new ApiServer(ApiServerURL);

            // The instance name takes the first group of a new GUID; for example, "3f2a9c1e-…"
            // gives "VCCApi-3f2a9c1e". Only the loopback address is advertised, with
            // ApiServerPort.
            var serviceProfile = new ServiceProfile($"VCCApi-{Guid.NewGuid().ToString().Split('-')[0]}","_vccapi._tcp", (ushort)ApiServerPort, new [] { IPAddress.Loopback });

            ServiceDiscovery.Advertise(serviceProfile);
            VRCLibLogger.LogInfo($"Advertising VCC API as {serviceProfile.InstanceName} on port {ApiServerPort} at {loadTimer.Elapsed:g}");

            // Null when loading fails; that case selects the error page below and skips Setup.
            var settings = Settings.Load();
            VRCLibLogger.LogInfo($"Loaded settings at {loadTimer.Elapsed:g}");

            // Replaces the startup logger. Non-verbose events also go to the frontend over the API
            // server's WebSocket, and Wait makes each logging call block until its send finishes.
            // The error-report sink samples half of all events.
            VRCLibLogger.SetLoggerDirectly(new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Debug()
                .WriteTo.LogListener((message, level, timestamp) => {
                    // Verbose events, such as the startup timing messages, stay in the file and
                    // debug output only.
                    if (level == Serilog.Events.LogEventLevel.Verbose) return;
                    Task.Run(async () =>
                    {
                        await Server.SendWSMessage(new WSMessage()
                        {
                            messageType = "log",
                            data = new LogEvent()
                            {
                                Message = message,
                                Level = level,
                                Timestamp = timestamp.DateTime
                            }
                        });
                    }).Wait();
                })
                .WriteTo.File(VRCLibLogger.LogPath,
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    rollingInterval: RollingInterval.Infinite,
                    shared: true,
                    retainedFileCountLimit: 31,
                    fileSizeLimitBytes: 1024 * 1024 * 1024
                    )
                .WriteTo.Sentry(options =>
                {
                    options.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Debug;
                    options.MinimumEventLevel = Serilog.Events.LogEventLevel.Error;
                    options.Dsn = "YOUR_SENTRY_DSN";
                    options.Environment = "dotnet";
                    options.AttachStacktrace = true;
                    options.SampleRate = 0.5f;
                    // Personal data is sent only when settings loaded and allowPii is true; null
                    // settings give false.
                    options.SendDefaultPii = settings?.allowPii ?? false;
                })
                .Enrich.FromLogContext()
                .CreateLogger());
            
            // Dev mode points at the dev server on port 3000, otherwise at the static server; a
            // settings failure swaps the route for the error page.
            var appUrl = _devMode ? "http://localhost:3000/project" : WebAppStaticURL + "project";
            if (settings == null)
            {
                VRCLibLogger.LogError("Failed to load settings at " + Constants.SettingsFilePath);
                appUrl = _devMode ? "http://localhost:3000/error/settingsError" : WebAppStaticURL + "error/settingsError";
            }
            else
            {
                VRCLibLogger.LogVerbose($"Running setup functions at {loadTimer.Elapsed:g}");
                // Template setup and analytics run only when settings loaded.
                Setup();
                VRCLibLogger.LogVerbose($"Finished setup functions at {loadTimer.Elapsed:g}");
                
                Amplitude.Initialize("YOUR_AMPLITUDE_API_KEY");
                Amplitude.Instance.SetBuildVersion(VCCUpdater.GetInstalledVersion());
                Amplitude.Send("VCC_Initialize");
            }

            VRCLibLogger.LogVerbose($"Creating window at {loadTimer.Elapsed:g}");
            MainWindow = CreateWindow(WindowTitle, _devMode);
            VRCLibLogger.LogVerbose($"Window created at {loadTimer.Elapsed:g}");

            // On Windows the first size event of a drag starts one polling task that enforces the
            // minimum after the mouse is released. On other platforms every size event enforces it
            // at once.
            MainWindow.WindowSizeChangedHandler += (_, _) =>
            {
                if (OperatingSystem.IsWindows())
                {
                    if(_isResizing)
                        return;
                    _isResizing = true;
                                
                    _ = Task.Run(CheckForMouseUp, ResizeToken.Token);
                }
                else
                {
                    EnsureMinimumWindowSize();
                }
            };

            // Moves are saved through the same debounced delegate as resizes.
            MainWindow.WindowLocationChangedHandler += (_, _) =>
            {
                _debouncedSaveSizeAndPosition();
            };

            VRCLibLogger.LogVerbose($"Loading app at {loadTimer.Elapsed:g}");
            MainWindow.Load(appUrl);
            // Reloads settings and reapplies the saved location only when x and y are both
            // positive; for example, a saved x of -8 keeps whatever location CreateWindow set.
            MainWindow.WindowCreated += (_, _) => 
            {
                settings = Settings.Load();
                if (settings?.windowSizeData is
                    { x: > 0, y: > 0 })
                {
                    MainWindow.Location = new Point(settings.windowSizeData.x, settings.windowSizeData.y);
                }
            };
            // Applies the minimum before the window is shown; this also queues a debounced save.
            EnsureMinimumWindowSize();
            
            VRCLibLogger.LogVerbose($"Checking for updates at {loadTimer.Elapsed:g}");
            // The update check runs in the background and is not awaited.
            _ = Task.Run(UpdateChecker.CheckForUpdates);
            
            // The deep link is handled only after a frontend connects. It is cleared after the
            // first run, so later connections skip it.
            Server.OnFrontendConnected += (_, _) =>
            {
                if (_deepLinkUrl == null)
                    return;
                
                _ = Task.Run(async () =>
                {
                    await VCCSchemeHandlers.HandleCustomUrl(new Uri(_deepLinkUrl));
                    _deepLinkUrl = null;
                });
            };

            MainWindow.WindowClosing += (_, _) =>
            {
                Cleanup();
                // Returning false lets the close go ahead after cleanup.
                return false;
            };
            
            loadTimer.Stop();
            VRCLibLogger.LogVerbose($"Everything ready, total elapsed time: {loadTimer.Elapsed:g}");
            
            // Blocks until the window closes. Environment.Exit then raises ProcessExit, which
            // skips Cleanup because _cleanedUp is already set.
            MainWindow.WaitForClose();
            Environment.Exit(0);
        }

        /// <summary>
        /// Handles every mDNS answer. It keeps only the _vccapi._tcp answers and takes ports from
        /// the SRV records in the additional section, ignoring its own port and ports already seen.
        /// Example: launched at t, an answer for port 5480 at t+0.4 s exits this process; the same
        /// answer at t+5 s is only recorded; an answer for port 5477 exits it at any time.
        /// </summary>
        private static void MDNSAnswerReceived(object sender, MessageEventArgs evt)
        {
            var response = evt.Message;
            try
            {
                if (response.Answers.Any(record => record.CanonicalName.Contains("_vccapi._tcp")) ==
                    false)
                {
                    return;
                }

                foreach (var record in response.Answers.Where(r => r.CanonicalName.Contains("_vccapi._tcp")))
                {
                    try
                    {
                        // The same SRV records are scanned again for each matching answer;
                        // VCCInstances makes the repeats no-ops.
                        foreach (var s in response.AdditionalRecords.OfType<SRVRecord>())
                        {
                            ushort port = s.Port;

                            if (!VCCInstances.Contains(port) && ApiServerPort != port)
                            {
                                VRCLibLogger.LogVerbose($"Discovered VCC API instance on port {port}");
                                VCCInstances.Add(port);

                                // Either case means another instance came first, so any deep link
                                // is handed to it before this process exits.
                                if ((DateTime.Now - _launchTime).TotalSeconds < 1 || port == InitialApiServerPort)
                                {
                                    // Exits on its own when a deep link is present; otherwise it
                                    // returns and the next line exits.
                                    CheckIfDeepLinking(port);
                                    VRCLibLogger.LogVerbose("VCC is already open, closing this instance");
                                    Environment.Exit(0);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignored
                    }
                }
            }
            catch
            {
                //Ignored
            }
        }

        /// <summary>
        /// Posts the deep link to the other instance's openUrl endpoint, then exits. With no deep
        /// link it returns without doing anything.
        /// </summary>
        private static void CheckIfDeepLinking(int port)
        {
            if (String.IsNullOrWhiteSpace(_deepLinkUrl))
                return;
            
            var httpClient = new HttpClient();
            // The Origin header carries this instance's own API URL.
            httpClient.DefaultRequestHeaders.Add("Origin", ApiServerURL);

            var url = $"http://localhost:{port}/api/commands/openUrl";
            var data = new OpenUrlRequest
            {
                url = _deepLinkUrl
            };

            // Blocks until the post completes. A failed post throws into MDNSAnswerReceived's
            // catch, which swallows it, so this process keeps running.
            httpClient.PostAsJsonAsync(url, data).GetAwaiter().GetResult();
            VRCLibLogger.LogInfo($"Deep link {_deepLinkUrl} opened, closing this instance");
            
            Environment.Exit(0);
        }

        private static void ProcessExit(object sender, EventArgs e)
        {
            // Skips cleanup when the window-close path already ran it.
            if(_cleanedUp)
                return;
            
            Cleanup();
        }

        /// <summary>
        /// Stops the servers, the resize polling, the database, advertising, discovery and the
        /// query loop, in that order. All steps share one try, so the first failure ends cleanup
        /// there, and _cleanedUp is still set.
        /// </summary>
        private static void Cleanup()
        { 
            try
            {
                Server?.Close();
                if (!_devMode) StaticFileServer.Close();
                ResizeToken.Cancel();
                VCCDatabase.Instance.Teardown();
                // Unadvertise runs before Dispose, while the discovery object can still send.
                ServiceDiscovery?.Unadvertise();
                ServiceDiscovery?.Dispose();
                MulticastService?.Stop();
                DnsRefreshToken.Cancel();
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                _cleanedUp = true;
            }
        }
        /// <summary>
        /// Restores the saved size and location when width and height are both positive; otherwise
        /// it uses 1300 by 800, centered. Dev mode turns on dev tools; otherwise the context menu
        /// is turned off.
        /// </summary>
        private static PhotinoWindow CreateWindow(string windowTitle, bool devMode, PhotinoWindow parent = null)
        {
            var window = new PhotinoWindow(parent)
            {
                IconFile = IconPath,
                Title = windowTitle,
                UseOsDefaultSize = false,
                Resizable = true
            };
            
            var settings = Settings.Load();
            if (settings?.windowSizeData is
                { width: > 0, height: > 0 })
            {
                window.Size = new Size(settings.windowSizeData.width, settings.windowSizeData.height);
                window.Location = new Point(settings.windowSizeData.x, settings.windowSizeData.y);
            }
            else
            {
                window.Size = new Size(1300, 800);
                window.Centered = true;
            }

            if (devMode)
            {
                window.SetDevToolsEnabled(true);
            }
            else
            {
                window.SetContextMenuEnabled(false);
            }
            
            return window;
        }

        /// <summary>
        /// Only logs the URL; deep links in this class go through VCCSchemeHandlers.HandleCustomUrl
        /// instead.
        /// </summary>
        public static void HandleCustomUrl(Uri url)
        {
            VRCLibLogger.LogInfo($"HandleCustomUrl called with {url}");
        }

        /// <summary>
        /// Polls the left mouse button every 50 ms during a Windows resize. When it reads 0, the
        /// flag is cleared and the minimum is enforced once, and the loop ends after that delay.
        /// </summary>
        private static async Task CheckForMouseUp()
        {
            while (_isResizing)
            {
                if (VRC.CreatorCompanion.Core.Utilities.GetAsyncKeyState(0x01) == 0) // VK_LBUTTON
                {
                    _isResizing = false;
                    EnsureMinimumWindowSize();
                }

                await Task.Delay(50); // don't spam GetAsyncKeyState
            }
        }
        
        /// <summary>
        /// Raises each dimension that is below 975 by 600 on its own; for example, 900 by 700 only
        /// sets the width to 975. With no window it falls back to MinWindowSize, so nothing is set.
        /// It always queues a save.
        /// </summary>
        private static void EnsureMinimumWindowSize()
        {
            var size = MainWindow?.Size ?? MinWindowSize;
            
            if (size.Width < MinWindowSize.Width)
            {
                MainWindow?.SetWidth(MinWindowSize.Width);
            }
            if (size.Height < MinWindowSize.Height)
            {
                MainWindow?.SetHeight(MinWindowSize.Height);
            }
            
            _debouncedSaveSizeAndPosition();
        }

        /// <summary>
        /// Reloads settings on each save, so other fields are written back as they are on disk, and
        /// skips the save when loading fails. With no window it would store 975 by 600 at 0,0.
        /// </summary>
        private static void SaveSizeAndPosition()
        {
            var settings = Settings.Load();
            if (settings == null)
            {
                return;
            }

            var size = MainWindow?.Size ?? MinWindowSize;
            var location = MainWindow?.Location ?? new Point();
            settings.windowSizeData.width = size.Width;
            settings.windowSizeData.height = size.Height;
            settings.windowSizeData.x = location.X;
            settings.windowSizeData.y = location.Y;
            settings.Save();
        }

        /// <summary>
        /// Bundled templates absent from the user's folder are copied; present ones are replaced
        /// when the installed manifest can't be read or the bundled version is newer.
        /// </summary>
        private static void Setup()
        {
            VRCLibLogger.LogVerbose("Setting up VCC database");
            // The database is initialized before the templates are synced.
            VCCDatabase.Instance.Initialize();
            
            // Bundled and installed templates are matched by folder name, the last segment of each
            // path.
            var bundledTemplateDirs = Directory.GetDirectories(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"));
            var bundledNames = bundledTemplateDirs.Select(t => Path.GetFileName(t)).ToArray();
            // When the user's template folder does not exist yet, the list is empty and every
            // bundled template is copied.
            var existingTemplateDirs = Directory.Exists(Templates.OfficialTemplatePath) ? Directory.GetDirectories(Templates.OfficialTemplatePath) : Array.Empty<string>();
            var existingNames = existingTemplateDirs.Select(t => Path.GetFileName(t)).ToArray();

            for (int i = 0; i < bundledTemplateDirs.Length; i++)
            {
                var templateDir = bundledTemplateDirs[i];
                
                // Install the new template into the users templates folder
                if (Array.IndexOf(existingNames, bundledNames[i]) == -1)
                {
                    VRCLibLogger.LogInfo("Copying new bundled template " + bundledNames[i]);
                    DirectoryCopy(templateDir, bundledNames[i]);
                    continue;
                }
                
                // Check if the template manifest needs updating
                var bundledTemplate = Templates.GetManifestInDir(templateDir);
                var existingTemplate = Templates.GetManifestByName(bundledNames[i]);

                // An installed template whose manifest cannot be read is deleted and copied fresh.
                if (existingTemplate == null)
                {
                    VRCLibLogger.LogInfo("Copying new bundled template " + bundledNames[i]);
                    DirectoryCopy(templateDir, bundledNames[i], true);
                    continue;
                }
                
                // Compared as semantic versions; for example, 1.10.0 beats 1.9.2, which plain
                // string order would reverse. Equal or older versions are left alone, and a
                // version that cannot be parsed throws out of Setup.
                if (Version.Parse(bundledTemplate.version) > Version.Parse(existingTemplate.version))
                {
                    VRCLibLogger.LogInfo("Updating bundled template " + bundledNames[i] + " to " +
                                         bundledTemplate.version);
                    DirectoryCopy(templateDir, bundledNames[i], true);
                }
            }
        }
        
        /// <summary>
        /// Copies a bundled template into OfficialTemplatePath under name. With clean, the existing
        /// folder is deleted recursively first, so files dropped from the bundle do not remain.
        /// Callers pass clean only for names already installed.
        /// </summary>
        internal static void DirectoryCopy(string source, string name, bool clean = false)
        {
            var templatePath = Path.Combine(Templates.OfficialTemplatePath, name);
            
            if (clean)
            {
                Directory.Delete(templatePath, true);
            }
            
            Utilities.DirectoryCopy(source, Path.Combine(Templates.OfficialTemplatePath, name), true);
        }
    }
}
