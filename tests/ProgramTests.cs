/*
 * End-to-end tests that run whole copies of the program through Copy, each with a fresh HOME. They
 * check it from outside only: lines the window prints, files under app data, the log file, and
 * messages on the web app's websocket. Each test covers one user-visible behaviour, such as
 * startup setup, handing links between copies, window placement, crash and settings error pages,
 * update checks, origin checks and shutdown.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace VCCApp.Tests;

// Copies of the program find each other over mDNS, so the tests run one after another.
public class ProgramTests
{
    private const string Link = "https://example.com/open?id=1";

    /// <summary>
    /// The version is inserted as raw text, so "no version" yields a manifest whose version is not
    /// valid semver.
    /// </summary>
    private static string TemplateManifest(string version) =>
        $"{{\"name\": \"blank-template\", \"version\": \"{version}\"}}";

    [Fact]
    public void Start_LoadsTheWebAppFromItsOwnServerAndSetsUp()
    {
        using var app = new Copy(Copy.NewHome());
        // Reading ApiUrl first waits for the window's load line, then fetches the page.
        Assert.Matches(@"^http://localhost:\d+/$", app.ApiUrl);
        using (app.Connect())
            app.WaitFor("^shown");
        Assert.True(File.Exists(Path.Combine(app.AppData, "vcc.liteDb")));
        Assert.True(File.Exists(Path.Combine(app.AppData, "Templates/Blank/package.json")));
        // An exit code of 0 after closing shows a normal shutdown.
        Assert.Equal(0, app.Close());
    }

    [Fact]
    public void LogEntries_ReachTheWebApp()
    {
        using var app = new Copy(Copy.NewHome());
        using var web = app.Connect();
        app.Post(Link);
        // The log entry written while the link is handled is forwarded to the web app.
        var log = web.WaitFor("log", d => d.GetProperty("Message").GetString() == "Opening link " + Link);
        // 2 is Information in Serilog's LogEventLevel, where Verbose is 0 and Debug is 1.
        Assert.Equal(2, log.GetProperty("Level").GetInt32());
    }

    [Fact]
    public void SecondCopy_FindsTheFirstAndExits()
    {
        using var first = new Copy(Copy.NewHome());
        // Waiting for the window of the first copy ensures it is fully started before the second
        // looks for it.
        first.WaitFor("^shown");
        // A different HOME, so the second copy cannot find the first through shared files.
        using var second = new Copy(Copy.NewHome());
        Assert.Equal(0, second.WaitForExit());
        Assert.Contains("VCC is already open, closing this instance", second.Log);
        Assert.Equal(0, first.Close());
    }

    [Fact]
    public void SecondCopyWithALink_HandsItToTheFirst()
    {
        using var first = new Copy(Copy.NewHome());
        using var web = first.Connect();
        // The link is passed as a command-line argument.
        using var second = new Copy(Copy.NewHome(), Link);
        Assert.Equal(0, second.WaitForExit());
        Assert.Equal(Link, web.WaitFor("openUrl").GetString());
        Assert.Contains($"Deep link {Link} opened, closing this instance", second.Log);
    }

    [Fact]
    public void LinkAtStart_IsSentOnceTheWebAppConnects_AndNotOnAReconnect()
    {
        using var app = new Copy(Copy.NewHome(), Link);
        using (var web = app.Connect())
            Assert.Equal(Link, web.WaitFor("openUrl").GetString());
        using var again = app.Connect();
        app.Post("https://example.com/later");
        Assert.Equal("https://example.com/later", again.WaitFor("openUrl").GetString());
    }

    [Fact]
    public void UnreadableSettings_OpenTheSettingsErrorPage_AndSkipSetup()
    {
        // Malformed JSON makes settings unreadable, unlike a missing file.
        using var app = new Copy(Copy.NewHome(("settings.json", "{not json")));
        app.WaitFor(@"^load http://localhost:\d+/error/settingsError$");
        // No Templates folder means template setup never ran.
        Assert.False(Directory.Exists(Path.Combine(app.AppData, "Templates")));
        Assert.Equal(0, app.Close());
    }

    [Fact]
    public void BundledTemplate_ReplacesAnInstalledOneWithoutManifestOrOlder_AndLeavesANewerOne()
    {
        foreach (var (manifest, replaced) in new[] { ("", true), (TemplateManifest("0.9.0"), true),
                     (TemplateManifest("2.0.0"), false) })
        {
            // stale.txt survives any copy over the folder, so its absence shows the folder was
            // cleared before the bundled template went in.
            var files = new List<(string, string)> { ("Templates/Blank/stale.txt", "old") };
            if (manifest != "")
                files.Add(("Templates/Blank/package.json", manifest));
            using var app = new Copy(Copy.NewHome(files.ToArray()));
            app.WaitFor("^shown");
            var installed = Path.Combine(app.AppData, "Templates/Blank");
            Assert.Equal(replaced, !File.Exists(Path.Combine(installed, "stale.txt")));
            Assert.Equal(replaced ? "1.0.0" : "2.0.0",
                JsonNode.Parse(File.ReadAllText(Path.Combine(installed, "package.json")))!["version"]!.ToString());
            Assert.Equal(0, app.Close());
        }
    }

    [Fact]
    public void Window_OpensCentred_KeepsItsMinimumSize_AndReopensWhereItWasLeft()
    {
        var home = Copy.NewHome();
        using (var app = new Copy(home))
        {
            // 1300x800 centred on 1920x1080 gives (1920-1300)/2 = 310 and (1080-800)/2 = 140.
            app.WaitFor(@"^shown '.*' 1300x800 at 310,140$");
            app.Send("size 500 400");
            // A request for 500x400 is held at the minimum of 975x600, which is 75% of 1300x800.
            app.WaitFor("^size 975x600$");
            app.Send("move 40 30");
            // The settings file may be written some time after the move, so the test polls. The
            // key order follows the field order of WindowSizeData.
            Copy.Until(() => JsonNode.Parse(File.ReadAllText(Path.Combine(app.AppData, "settings.json")))!
                    ["windowSizeData"]!.ToJsonString() == "{\"x\":40,\"y\":30,\"width\":975,\"height\":600}",
                "the size and position in settings.json");
            Assert.Equal(0, app.Close());
        }
        using var reopened = new Copy(home);
        // The same HOME, so the saved position and size are used instead of centring.
        reopened.WaitFor(@"^shown '.*' 975x600 at 40,30$");
    }

    [Fact]
    public void ExceptionAtStart_ShowsTheCrashPageWithTheLog()
    {
        using var app = new Copy(Copy.NewHome(("Templates/Blank/package.json", TemplateManifest("no version"))));
        // The crash page reaches the output through the window's html line and names the log file.
        var logPath = app.WaitFor("The log is at (.+)</p>").Groups[1].Value;
        Assert.StartsWith(Path.Combine(app.AppData, "Logs"), logPath);
        app.WaitFor("<pre>.*Writing logs to " + logPath);
        // The exception text from parsing the invalid template version.
        app.WaitFor("crashed: Invalid version string: no version");
        // The window still opens after the crash.
        app.WaitFor("^shown");
        Assert.Equal(0, app.Close());
    }

    [Fact]
    public void UpdateCheck_TellsTheWebAppOfANewerVersionOnly()
    {
        // 9.9.9 must be announced; 1.0.0 is not newer than the installed version and must not be.
        foreach (var (version, told) in new[] { ("9.9.9", true), ("1.0.0", false) })
        {
            // Port 0 gives a free port, and this listener acts as a minimal hand-written update
            // feed.
            var feed = new TcpListener(IPAddress.Loopback, 0);
            feed.Start();
            var home = Copy.NewHome(("settings.json", $"{{\"updateUrl\": \"http://127.0.0.1:{((IPEndPoint)feed.LocalEndpoint).Port}/\"}}"));
            using var app = new Copy(home);
            using var web = app.Connect();
            // The feed answers once the web app is connected, and waits until the program hangs up.
            using (var client = feed.AcceptTcpClient())
            {
                client.ReceiveTimeout = 10000;
                var stream = client.GetStream();
                // Reads only the first 16 bytes, to know the request has arrived.
                stream.ReadExactly(new byte[16]);
                var body = $"{{\"version\": \"{version}\"}}";
                // Content-Length counts characters, which equals bytes because the body is ASCII.
                stream.Write(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\n\r\n{body}"));
                // Read returns 0 when the program closes the connection. ReceiveTimeout turns a
                // hang into a failure after 10 s.
                while (stream.Read(new byte[4096]) > 0)
                {
                }
            }
            feed.Stop();
            // Waiting for this link's openUrl message gives the program time, after the feed is
            // closed, before Got is checked.
            app.Post("https://example.com/after");
            web.WaitFor("openUrl");
            Assert.Equal(told, web.Got("updateAvailable"));
            if (told)
                Assert.Equal(version, web.WaitFor("updateAvailable").GetString());
        }
    }

    [Fact]
    public void UpdateFeedThatCannotBeReached_IsLogged()
    {
        var feed = new TcpListener(IPAddress.Loopback, 0);
        feed.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)feed.LocalEndpoint).Port}/";
        // Stopping frees the port, so the update request meets a closed port.
        feed.Stop();
        using var app = new Copy(Copy.NewHome(("settings.json", $"{{\"updateUrl\": \"{url}\"}}")));
        // [ERR] marks an error-level entry in the log file's format.
        Copy.Until(() => app.Log.Contains("[ERR] Could not check for updates"), "the failed update check in the log");
        Assert.Equal(0, app.Close());
    }

    [Fact]
    public void Close_StopsTheServersAndExits()
    {
        using var app = new Copy(Copy.NewHome());
        using var web = app.Connect();
        // A "close" line through the window's input, as a person closing the window.
        app.Send("close");
        app.WaitFor("^closed$");
        Assert.Equal(0, app.WaitForExit());
        // The websocket ends once the program stops its servers.
        Copy.Until(() => web.State != WebSocketState.Open, "the websocket to close");
    }

    [Fact]
    public void DevMode_LoadsTheDevServer_WithDevToolsAndNoStaticServer()
    {
        using var app = new Copy(Copy.NewHome(), "-d");
        app.WaitFor("^load http://localhost:3000/project$");
        app.WaitFor("^dev tools on$");
        // The API port comes from the log. A request for the page there must fail, because no
        // static server runs on it in this mode.
        var port = System.Text.RegularExpressions.Regex.Match(app.Log, @"Launching WebApi @ (\d+)").Groups[1].Value;
        Assert.ThrowsAny<Exception>(() => new HttpClient().GetStringAsync($"http://localhost:{port}/project").Result);
        Assert.Equal(0, app.Close());
    }

    [Fact]
    public void ApiServer_RefusesOriginsThatAreNotLocal()
    {
        using var app = new Copy(Copy.NewHome());
        // Without an Origin header, the origin cannot be parsed as a URI, so the API answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, app.Post(Link, origin: null).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, app.Post(Link, origin: "https://example.com").StatusCode);
        // A foreign origin is refused at the handshake, so ConnectAsync throws.
        Assert.ThrowsAny<Exception>(() => app.Connect(origin: "https://example.com"));
        // The static server's own localhost address is a loopback origin and is let through.
        Assert.Equal(HttpStatusCode.OK, app.Post(Link).StatusCode);
    }
}
