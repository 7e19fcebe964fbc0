/*
 * Shared helpers and data shapes for the app. Debounce wraps an action so that only the last call
 * in a burst runs. GetAvailableTcpPort probes a loopback port and falls back to one the system
 * assigns. GetBuildInfo turns the assembly's informational version into a semantic version.
 * LogListenerSink hands each rendered Serilog event to a callback. The Models namespace holds the
 * plain objects that travel as JSON: websocket messages, log entries, link requests and build
 * info.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using VCCApp.Models;
using Version = SemanticVersioning.Version;

namespace VCCApp
{
    public static class Helpers
    {
        /// <summary>
        /// The action runs once calls have stopped for the given time.
        /// </summary>
        public static Action Debounce(Action action, int milliseconds)
        {
            // Captured by the returned closure, so every call of one debounced action shares it
            // and each call cancels the delay started by the one before.
            CancellationTokenSource last = null;
            return () =>
            {
                last?.Cancel();
                last = new CancellationTokenSource();
                // A cancelled delay does not run to completion, so its continuation is skipped.
                // With 300 ms, calls at 0 and 100 ms run the action once, at about 400 ms, on a
                // thread-pool thread.
                Task.Delay(milliseconds, last.Token).ContinueWith(_ => action(), TaskContinuationOptions.OnlyOnRanToCompletion);
            };
        }

        /// <summary>
        /// The given port when it is free, else one that the system picks.
        /// </summary>
        public static int GetAvailableTcpPort(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                // Start throws SocketException when the port is already bound.
                listener.Start();
            }
            catch (SocketException)
            {
                // Port 0 asks the system to choose any free port.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
            }
            // Read before Stop; with port 0 this is the number the system actually assigned.
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static BuildInfo GetBuildInfo()
        {
            var informationalVersion = typeof(Helpers).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // An informational version that the semantic-version parser rejects gives null instead
            // of an exception.
            if (!Version.TryParse(informationalVersion, out var version))
                return null;
            // Build is the build-metadata part of the version, the text after '+', so "1.2.3+main"
            // gives branch "main".
            return new BuildInfo { version = version, branch = version.Build };
        }
    }
}

namespace VCCApp.Extensions
{
    public static class LogListenerExtensions
    {
        /// <summary>
        /// Returns the LoggerConfiguration so the call can be chained like any other sink.
        /// </summary>
        public static LoggerConfiguration LogListener(this LoggerSinkConfiguration sinkConfiguration,
            Action<string, LogEventLevel, DateTimeOffset> listener) => sinkConfiguration.Sink(new LogListenerSink(listener));
    }

    public class LogListenerSink(Action<string, LogEventLevel, DateTimeOffset> listener) : ILogEventSink
    {
        /// <summary>
        /// RenderMessage fills the template's properties into plain text before it reaches the
        /// listener.
        /// </summary>
        public void Emit(Serilog.Events.LogEvent logEvent) =>
            listener(logEvent.RenderMessage(), logEvent.Level, logEvent.Timestamp);
    }
}

namespace VCCApp.Models
{
    /// <summary>
    /// The lower-case names are kept as written by the default JSON serializer, so the web app
    /// reads "messageType" and "data".
    /// </summary>
    public class WSMessage
    {
        public string messageType { get; set; }
        public object data { get; set; }
    }

    /// <summary>
    /// Level serializes as its number, so Information arrives as 2.
    /// </summary>
    public class LogEvent
    {
        public string Message { get; set; }
        public LogEventLevel Level { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class OpenUrlRequest
    {
        public string url { get; set; }
    }

    public class BuildInfo
    {
        public Version version;
        public string branch;
    }
}
