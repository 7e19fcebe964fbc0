// Stand-in for the analytics service, which can't be reached here: it sends nothing and logs each event
// verbosely with the build version.
using VRC.PackageManagement;

namespace VCCApp.Analytics
{
    public class Amplitude
    {
        public static Amplitude Instance { get; private set; }
        private string _buildVersion;

        public static void Initialize(string apiKey) => Instance = new Amplitude();

        public void SetBuildVersion(string version) => _buildVersion = version;

        public static void Send(string eventName) =>
            VRCLibLogger.LogVerbose($"Analytics event {eventName} (build {Instance?._buildVersion})");
    }
}
