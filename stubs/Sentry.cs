// Stand-in for the Sentry sink of Serilog, which is not served here; the error-reporting service can't be
// reached either. It sends nothing: each event at or above MinimumEventLevel is written to standard error.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public class SentrySerilogOptions
    {
        public LogEventLevel MinimumBreadcrumbLevel { get; set; }
        public LogEventLevel MinimumEventLevel { get; set; }
        public string Dsn { get; set; }
        public string Environment { get; set; }
        public bool AttachStacktrace { get; set; }
        public float? SampleRate { get; set; }
        public bool SendDefaultPii { get; set; }
    }

    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration,
            Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            return sinkConfiguration.Sink(new SentrySink(), options.MinimumEventLevel);
        }
    }

    internal class SentrySink : ILogEventSink
    {
        public void Emit(LogEvent logEvent) =>
            Console.Error.WriteLine($"error report (not sent): {logEvent.Level} {logEvent.RenderMessage()}");
    }
}
