/*
 * Test harness that runs the built program as a separate dotnet process with its own HOME and
 * redirected standard streams. Standard output and error lines land in one queue, and tests wait
 * on them by regex. The static server's address comes from the window's "load" line. The API
 * address is then read from the page that server returns, and both are used to post links and to
 * open a websocket as the web app would. WebApp receives JSON messages on a background task. Every
 * wait polls through Until, every 50 ms for up to 15 s.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace VCCApp.Tests;

/// <summary>
/// A copy of the program started as a user would: the stand-in window on standard input and
/// output, its own HOME.
/// </summary>
public sealed class Copy : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder, then into the program's Debug build for net10.0.
    /// The program must be built before the tests run.
    /// </summary>
    private static readonly string Dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin/Debug/net10.0/Program.dll"));

    private readonly Process _process;
    /// <summary>
    /// Concurrent because output events arrive on other threads while tests read the queue.
    /// </summary>
    private readonly ConcurrentQueue<string> _output = new();
    public readonly string AppData;

    public Copy(string home, params string[] args)
    {
        AppData = Path.Combine(home, ".local/share/VCCApp");
        // The program's dll comes first, followed by the test's arguments.
        var start = new ProcessStartInfo("dotnet", [Dll, .. args])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.Environment["HOME"] = home;
        start.Environment.Remove("XDG_DATA_HOME");
        _process = Process.Start(start)!;
        // Data is null at the end of the stream; it is kept as an empty line.
        _process.OutputDataReceived += (_, e) => _output.Enqueue(e.Data ?? "");
        _process.ErrorDataReceived += (_, e) => _output.Enqueue(e.Data ?? "");
        // Asynchronous reading keeps the pipes drained, so the program never blocks on a full
        // output buffer.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>A new HOME whose app data folder holds the given files.</summary>
    public static string NewHome(params (string Path, string Text)[] files)
    {
        // A fresh temporary folder per call, so separate copies never share settings, logs or
        // templates.
        var home = Directory.CreateTempSubdirectory().FullName;
        foreach (var (path, text) in files)
        {
            var file = Path.Combine(home, ".local/share/VCCApp", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
        }
        return home;
    }

    /// <summary>
    /// An exception from the condition counts as "not yet". After 15 s, a TimeoutException carries
    /// the description passed in.
    /// </summary>
    public static void Until(Func<bool> condition, string what)
    {
        for (var deadline = DateTime.Now.AddSeconds(15); DateTime.Now < deadline; Thread.Sleep(50))
        {
            try
            {
                if (condition())
                    return;
            }
            catch (Exception)
            {
                // Not there yet, such as a file being written.
            }
        }
        throw new TimeoutException("Waited in vain for " + what);
    }

    /// <summary>The first line that the program printed like the pattern.</summary>
    public Match WaitFor(string pattern)
    {
        Match found = null;
        // The whole output is rescanned on each poll and lines are never removed, so a line
        // printed earlier satisfies the wait, and repeated calls with one pattern return the same
        // line.
        Until(() => (found = _output.Select(l => Regex.Match(l, pattern)).FirstOrDefault(m => m.Success)) != null,
            $"{pattern} in:\n{string.Join("\n", _output)}");
        return found;
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    public int WaitForExit()
    {
        // Waits up to 10 s, and the failure message includes everything printed so far.
        Assert.True(_process.WaitForExit(10000), "The program did not exit:\n" + string.Join("\n", _output));
        return _process.ExitCode;
    }

    /// <summary>Ends the input, which closes the window.</summary>
    public int Close()
    {
        // The window's input loop reads the end of input as a close that handlers cannot cancel.
        _process.StandardInput.Close();
        return WaitForExit();
    }

    public string Log
    {
        get
        {
            // Single requires exactly one log file. FileShare.ReadWrite lets the file be read
            // while the running program still writes to it.
            using var stream = File.Open(Directory.GetFiles(Path.Combine(AppData, "Logs")).Single(), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    /// <summary>
    /// Group 1 is the base address with its trailing slash, taken from the window loading the
    /// "project" page.
    /// </summary>
    public string StaticUrl => WaitFor(@"^load (http://localhost:\d+/)project$").Groups[1].Value;

    // Read once from the page that the static server fills in.
    private string _apiUrl;
    /// <summary>
    /// The static server replaces the page's placeholder with the API address, and the regex picks
    /// it out of the script. The result is cached after the first read.
    /// </summary>
    public string ApiUrl => _apiUrl ??= Regex.Match(Get("project"), "let api = \"(http://localhost:\\d+/)\"").Groups[1].Value;

    public string Get(string path) => new HttpClient().GetStringAsync(StaticUrl + path).Result;

    /// <summary>Sends a link to the API server as another copy would, with the web app's origin.</summary>
    public HttpResponseMessage Post(string url, string origin = "")
    {
        // The body {"url": ...} matches the shape the API's openUrl endpoint binds to.
        var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl + "api/commands/openUrl")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { url }), Encoding.UTF8, "application/json")
        };
        // null sends no Origin header, "" sends the static server's own address, and any other
        // value is sent as given.
        if (origin != null)
            request.Headers.Add("Origin", origin == "" ? StaticUrl : origin);
        return new HttpClient().SendAsync(request).Result;
    }

    /// <summary>
    /// The same origin rule as Post: "" uses the static server's address.
    /// </summary>
    public WebApp Connect(string origin = "") => new(ApiUrl, origin == "" ? StaticUrl : origin);

    public void Dispose()
    {
        // Only a copy that is still running is killed, so a test that closed it normally is left
        // alone.
        if (!_process.HasExited)
            _process.Kill();
    }
}

/// <summary>The web app's end of the websocket: it keeps every message it receives.</summary>
public sealed class WebApp : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly ConcurrentQueue<JsonElement> _messages = new();

    public WebApp(string apiUrl, string origin)
    {
        _socket.Options.SetRequestHeader("Origin", origin);
        _socket.ConnectAsync(new Uri(apiUrl.Replace("http", "ws") + "ws"), CancellationToken.None).Wait();
        Task.Run(async () =>
        {
            // The buffer holds up to 1 MiB per receive, and each receive is parsed as one JSON
            // document.
            var buffer = new byte[1 << 20];
            while (true)
            {
                var result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                _messages.Enqueue(JsonDocument.Parse(buffer[..result.Count]).RootElement);
            }
        });
    }

    public WebSocketState State => _socket.State;

    /// <summary>The data of the first message of that type that fits.</summary>
    public JsonElement WaitFor(string messageType, Func<JsonElement, bool> fits = null)
    {
        // The predicate assigns each candidate's data to found, and Any stops at the first
        // candidate that fits, so found ends as that message's data. Without fits, it is the first
        // message of the type.
        JsonElement found = default;
        Copy.Until(() => _messages.Any(m => m.GetProperty("messageType").GetString() == messageType &&
                                             (fits ?? (_ => true))(found = m.GetProperty("data"))),
            $"a {messageType} message among {string.Join("\n", _messages)}");
        return found;
    }

    /// <summary>
    /// Checks only the messages received so far, without waiting.
    /// </summary>
    public bool Got(string messageType) => _messages.Any(m => m.GetProperty("messageType").GetString() == messageType);

    public void Dispose() => _socket.Dispose();
}
