/*
 * Defines the data the service persists and exchanges: the encrypted Settings, the
 * per-installation Checkpoint with per-file results, an API error carrying the HTTP status and the
 * server's reason code, and the release description used for updates. Settings and Checkpoint are
 * serialized as JSON by their public properties. Their internal helpers derive the file list and
 * move an older single-file checkpoint into the per-file dictionary.
 */
using System;
using System.Collections.Generic;

namespace Brivelix.Sync
{
    public class Settings
    {
        public string FilePath { get; set; }
        public string[] FilePaths { get; set; }
        /// <summary>
        /// A non-null FilePaths wins even when it is empty; otherwise FilePath alone gives a
        /// one-element array, and with neither set the result is empty.
        /// </summary>
        internal string[] Sources() { return FilePaths ?? (String.IsNullOrEmpty(FilePath) ? new string[0] : new[] { FilePath }); }
        public int Minutes { get; set; }
        public string Secret { get; set; }
        public string PendingSecret { get; set; }
        public string PendingActivation { get; set; }
        public int SyncId { get; set; }
        public bool Paired { get; set; }
        /// <summary>
        /// Paired and naming at least one file. Internal, so it is not serialized.
        /// </summary>
        internal bool Enabled { get { return Paired && Sources().Length > 0; } }

        /// <summary>
        /// The list is copied into a new array, so later changes to the list do not reach the
        /// settings.
        /// </summary>
        internal void SetSources(List<string> paths) { FilePaths = paths.ToArray(); }

        // The new secret is the one in use from now on, and only pairing sets Paired.
        internal void SetCredential(string secret) { Secret = secret; Paired = true; }
    }

    class ApiError : System.IO.IOException
    {
        /// <summary>
        /// HTTP status of the failed response; Reason holds the server's "code" field, or null when
        /// the body had none.
        /// </summary>
        internal readonly int Code;
        internal readonly string Reason;
        internal ApiError(int code, string message, string reason) : base(message) { Code = code; Reason = reason; }
    }

    class FileResult
    {
        public string Confirmed { get; set; }
        public string Rejected { get; set; }
    }

    class Checkpoint
    {
        public string Installation { get; set; }
        public string Confirmed { get; set; }
        public string Operation { get; set; }
        public string Pending { get; set; }
        public string Rejected { get; set; }
        public Dictionary<string, FileResult> Files { get; set; }
        public string PendingSource { get; set; }

        /// <summary>
        /// Creates and stores an empty result on first use, so callers can assign through the
        /// returned object; Files must already be set, which Migrate ensures.
        /// </summary>
        internal FileResult For(string source)
        {
            FileResult state;
            if (!Files.TryGetValue(source, out state)) Files[source] = state = new FileResult();
            return state;
        }

        /// <summary>
        /// Runs once, since a non-null Files means the checkpoint is already migrated. The
        /// top-level digests are copied under the upper-cased path, or under "LEGACY" when no path
        /// is given. For example, "c:\export\a.csv" becomes key "C:\EXPORT\A.CSV", which matches
        /// ProcessFile's lookup. With neither a path nor a pending upload, the dictionary stays
        /// empty.
        /// </summary>
        internal void Migrate(string legacyPath)
        {
            if (Files != null) return;
            Files = new Dictionary<string, FileResult>();
            if (String.IsNullOrEmpty(legacyPath) && Pending == null) return;
            string key = (String.IsNullOrEmpty(legacyPath) ? "legacy" : legacyPath).ToUpperInvariant();
            For(key).Confirmed = Confirmed;
            For(key).Rejected = Rejected;
            if (Pending != null) PendingSource = key;
        }
    }

    class Release
    {
        /// <summary>
        /// The lower-case property names map directly onto the JSON field names.
        /// </summary>
        public string version { get; set; }
        public string platform { get; set; }
        public string sha256 { get; set; }
        public int bytes { get; set; }
        /// <summary>
        /// For example, version "1.2.0" gives "Brivelix-Sincronizador-1.2.0-x64.exe".
        /// </summary>
        internal string FileName { get { return "Brivelix-Sincronizador-" + version + "-x64.exe"; } }
    }
}
