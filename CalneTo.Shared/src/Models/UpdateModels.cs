using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CalneTo.Launcher.Models {
    [DataContract]
    public sealed class UpdateManifest {
        [DataMember(Order = 1)] public string Channel { get; set; }
        [DataMember(Order = 2)] public string Build { get; set; }
        [DataMember(Order = 3)] public string PublishedUtc { get; set; }
        [DataMember(Order = 4)] public string BaseUrl { get; set; }
        /// <summary>
        /// Absent from the serialized data, this list deserializes as null rather than empty, so
        /// check before iterating.
        /// </summary>
        [DataMember(Order = 5)] public List<string> MpqBaseUrls { get; set; } = new List<string>();
        [DataMember(Order = 6)] public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
    }

    [DataContract]
    public sealed class ManifestFile {
        [DataMember(Order = 1)] public string Path { get; set; }
        [DataMember(Order = 2)] public string Url { get; set; }
        [DataMember(Order = 3)] public long Size { get; set; }
        [DataMember(Order = 4)] public string Sha256 { get; set; }
        [DataMember(Order = 5)] public List<string> Mirrors { get; set; } = new List<string>();
    }

    [DataContract]
    public sealed class LauncherState {
        [DataMember(Order = 1)] public string Build { get; set; }
        /// <summary>
        /// Absent from the serialized data, this list deserializes as null rather than empty.
        /// </summary>
        [DataMember(Order = 2)] public List<LauncherStateFile> Files { get; set; } = new List<LauncherStateFile>();
    }

    [DataContract]
    public sealed class LauncherStateFile {
        [DataMember(Order = 1)] public string Path { get; set; }
        [DataMember(Order = 2)] public long Size { get; set; }
        /// <summary>
        /// DateTime ticks are 100-nanosecond units, so one second is 10,000,000 ticks.
        /// </summary>
        [DataMember(Order = 3)] public long LastWriteUtcTicks { get; set; }
        [DataMember(Order = 4)] public string Sha256 { get; set; }
    }

    /// <summary>
    /// This type has no DataContract, so it is never written with the persisted settings or state.
    /// </summary>
    public sealed class PendingUpdate {
        public ManifestFile ManifestFile { get; set; }
        public string TargetPath { get; set; }
        public string DownloadPath { get; set; }
    }

    public sealed class UpdateCheckResult {
        public UpdateManifest Manifest { get; set; }
        public List<PendingUpdate> Updates { get; set; } = new List<PendingUpdate>();
        public bool UsedCachedManifest { get; set; }
        public string ManifestSource { get; set; }
    }

    public sealed class UpdateProgressInfo {
        public string Stage { get; set; }
        public string CurrentFile { get; set; }
        public long BytesCompleted { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
        public double Percent {
            // Returns 0 while TotalBytes is zero or negative, so an unknown total never divides by
            // zero. The result is not clamped. For example, 512 of 2048 bytes gives 25.
            get { return TotalBytes <= 0 ? 0 : ((double)BytesCompleted / TotalBytes) * 100.0; }
        }
    }
}
