/*
 * Holds the status flags that the window reads while an update runs, plus Stop and SendTraceData,
 * which the window and the trace listener call without knowing the concrete updater.
 */
namespace vStripsStart
{
    abstract class UpdaterBase
    {
        public string UserGroup { get; set; }
        public bool ManifestRequested { get; set; }
        public bool ManifestReceived { get; set; }
        public bool ManifestProcessed { get; set; }
        public int NumberOfFilesToGet { get; set; }
        public bool ElevationRequired { get; set; }
        public bool RestartRequired { get; set; }
        public bool UpdateCancelled { get; set; }
        public string FailedFileName { get; set; }

        public abstract void Stop();

        public abstract void SendTraceData(string traceId, string traceData);
    }
}
