/*
 * Runs as a Windows service whose worker thread rereads the encrypted settings in a loop and, once
 * paired, uploads each configured product file when its contents change. Run schedules the cycles,
 * Cycle walks the sources, and CheckSource snapshots a file and loads the durable checkpoint from
 * the Status key. ProcessFile then compares SHA-256 digests to decide whether to skip, resume or
 * start an upload. The checkpoint is persisted before and after each load request, so after a
 * restart the service can reconcile with the server through the contact route. A second thread
 * runs the update checks, and both threads share the stopping event.
 */
using System;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Brivelix.Sync
{
    class SyncService : ServiceBase
    {
        /// <summary>
        /// Set by OnStop to end both the worker and the update thread; OnStart resets it so the
        /// service can start again after a stop.
        /// </summary>
        readonly ManualResetEvent stopping = new ManualResetEvent(false);
        Thread worker;

        internal SyncService()
        {
            this.ServiceName = "MineRa";
        }

        protected override void OnStart(string[] args)
        {
            stopping.Reset();
            worker = new Thread(Run);
            worker.IsBackground = true;
            worker.Start();
            // Updates run independently of the sync worker so a slow upload
            // cannot postpone the update checks.
            new Thread(() => Updates.Watch(stopping)) { IsBackground = true }.Start();
        }

        protected override void OnStop()
        {
            // Joins in one-second slices and asks the Service Control Manager for five more
            // seconds each time, so a stop is not treated as hung while a cycle finishes; only the
            // worker is awaited.
            stopping.Set();
            while (worker != null && !worker.Join(1000)) RequestAdditionalTime(5000);
        }

        static void Status(string message, string success)
        {
            // Messages are cut to 900 characters before they are stored.
            message = message.Length > 900 ? message.Substring(0, 900) : message;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Store.Root + @"\Status",
                       RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.QueryValues | RegistryRights.SetValue))
            {
                // A repeated failure message is skipped so Attempt is not rewritten on every pass;
                // any non-null success always writes, and an empty success updates Attempt without
                // touching Success.
                if (success == null && Object.Equals(key.GetValue("Message"), message)) return;
                key.SetValue("Attempt", DateTime.Now.ToString("g"));
                key.SetValue("Message", message);
                if (!String.IsNullOrEmpty(success)) key.SetValue("Success", success);
            }
        }

        /// <summary>
        /// Reads the whole file only if it is not empty, is at most 10 MB, was last written at
        /// least 3 seconds ago, and its size and write time match between FileInfo and the open
        /// stream. A file written one second ago fails with "arquivo em gravação" and is retried on
        /// a later cycle. FileShare.Read refuses to open a file another process holds for writing,
        /// and that sharing error is mapped in CheckSource.
        /// </summary>
        static byte[] Snapshot(string path)
        {
            FileInfo info = new FileInfo(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (info.Length == 0) throw new IOException("arquivo vazio");
                if (info.Length > 10 * 1024 * 1024) throw new IOException("arquivo acima de 10 MB");
                if ((DateTime.UtcNow - info.LastWriteTimeUtc).TotalSeconds < 3) throw new IOException("arquivo em gravação");
                if (stream.Length != info.Length || File.GetLastWriteTimeUtc(path) != info.LastWriteTimeUtc) throw new IOException("arquivo em gravação");
                // The 10 MB check above keeps the length within an int.
                using (BinaryReader reader = new BinaryReader(stream)) return reader.ReadBytes((int)stream.Length);
            }
        }

        // Seam for automated tests: every branch can exercise the product file,
        // its durable checkpoint and per-file responses without installing the
        // service, requiring HTTPS or connecting to the production endpoint.
        internal static void ProcessFile(byte[] bytes, Checkpoint state, Action persist,
                                         Func<string, object, Dictionary<string, object>> post,
                                         Action<string, string> report, string filename = null,
                                         Action<bool> skipped = null, string path = "legacy")
        {
            // Production sync state predates the supervised file collection. Give
            // that older checkpoint a stable virtual slot without changing its
            // payload, so an upgrade does not erase the confirmed checkpoint.
            state.Migrate(path);
            // Paths are upper-cased so spellings that differ only in case share one slot, as in
            // Migrate.
            string source = path.ToUpperInvariant();
            FileResult tracked = state.For(source);
            string digest;
            using (SHA256 sha256 = SHA256.Create()) digest = Store.Hex(sha256.ComputeHash(bytes));
            // Resumed means an upload of this same source was left pending by an earlier pass or
            // process.
            bool resumed = state.Pending != null && state.PendingSource == source;
            if (!resumed)
            {
                // Unchanged content is skipped. A digest already confirmed calls skipped(false); a
                // digest the server rejected calls skipped(true), which CheckSource reports as
                // waiting for correction.
                if (digest == tracked.Confirmed || digest == tracked.Rejected)
                {
                    if (skipped != null) skipped(digest == tracked.Rejected);
                    return;
                }
            }

            bool sameUpload = resumed && state.Pending == digest;
            // A process restart between load and its HTTP response must resume the
            // exact logical upload. A swap while the request was in flight is a new
            // file version, so it gets a fresh operation without repeating current.
            if (state.Pending != null)
            {
                // Any pending upload, even one for another source, is first checked against the
                // server's current digest from the contact route.
                Dictionary<string, object> current = post("contact", new { });
                // Resuming also requires the server to still hold the digest known before the
                // interrupted load; if another load landed in between, the retry becomes a new
                // operation.
                sameUpload = sameUpload && state.Confirmed == current["digest"] as string;
                state.Confirmed = current["digest"] as string;
                // The server already holds the pending digest, so the interrupted load took effect
                // and its source is marked confirmed.
                if (state.Confirmed == state.Pending)
                {
                    state.For(state.PendingSource).Confirmed = state.Pending;
                    state.For(state.PendingSource).Rejected = null;
                }
                // Only a true resume (same content, server unchanged, load not yet landed) keeps
                // Pending and reuses the operation. For example, after a restart with Pending D,
                // the file still D and the server at the old digest C, the same operation id is
                // sent again.
                if (!sameUpload || state.Confirmed == state.Pending) { state.Pending = null; state.PendingSource = null; persist(); }
                // The resumed load had landed, so success is reported from the server's count and
                // its last success time.
                if (resumed && tracked.Confirmed == digest)
                    report("Carga concluída. " + current["count"] + " produtos.", Convert.ToString(current["lastSuccess"]));
            }
            // Reconciliation may have just confirmed this digest, so the skip test is repeated.
            if (digest == tracked.Confirmed || digest == tracked.Rejected)
            {
                if (skipped != null) skipped(digest == tracked.Rejected);
                return;
            }
            // A new operation id is used unless this is an exact resume that already has one.
            if (!sameUpload || String.IsNullOrEmpty(state.Operation)) state.Operation = Guid.NewGuid().ToString();
            state.PendingSource = source;
            state.Pending = digest;
            tracked.Rejected = null;
            // Pending is stored before sending, so a crash during the request leaves a record to
            // reconcile through contact.
            persist();
            Dictionary<string, object> response;
            try
            {
                response = post("load", new { file = Convert.ToBase64String(bytes), expected = state.Confirmed,
                                              filename = filename, operation = state.Operation });
            }
            catch (ApiError error)
            {
                // Only INVALID_PRODUCT_FILE marks the digest rejected and clears Pending. Any
                // other error keeps Pending, so the next pass reconciles through contact.
                if (error.Reason == "INVALID_PRODUCT_FILE")
                {
                    tracked.Rejected = digest;
                    state.PendingSource = null;
                    state.Pending = null;
                    persist();
                    report(error.Message, null);
                    return;
                }
                throw;
            }
            string acknowledged = Convert.ToString(response["digest"]);
            // The server must echo the digest that was sent; a mismatch throws and keeps Pending
            // for reconciliation.
            if (acknowledged != digest) throw new IOException("Confirmação da carga inválida.");
            tracked.Confirmed = digest;
            state.PendingSource = null;
            state.Confirmed = digest;
            state.Pending = null;
            persist();
            report("Carga concluída. " + response["count"] + " produtos.", DateTime.Now.ToString("g"));
        }

        /// <summary>
        /// Returns an issue line or null; confirmed is true only when ProcessFile reported a
        /// success.
        /// </summary>
        static string CheckSource(Settings settings, string path, out bool confirmed)
        {
            confirmed = false;
            byte[] bytes;
            try { bytes = Snapshot(path); }
            catch (Exception error)
            {
                string reason;
                // Low words 32 and 33 are the Win32 sharing and lock violation codes.
                if (error is FileNotFoundException || error is DirectoryNotFoundException) reason = "Arquivo ou pasta não encontrados.";
                else if (error is UnauthorizedAccessException) reason = "A conta do serviço não tem permissão de leitura.";
                else if ((error.HResult & 0xffff) == 32 || (error.HResult & 0xffff) == 33) reason = "Arquivo bloqueado por outro processo.";
                else if (error is IOException) reason = error.Message;
                else reason = "Caminho inválido ou inacessível (" + error.GetType().Name + ").";
                Diagnostics.Log("Leitura local", path + " · " + reason);
                return path + " · " + reason;
            }

            // The checkpoint is tied to the secret, so a checkpoint stored under another secret is
            // replaced with an empty one and every file uploads again.
            string installation = Store.InstallationFingerprint(settings.Secret);
            // Mono's registry drops the open handles of a key once another handle of it with the
            // same rights is closed, as the callbacks below do: this handle only reads, and each
            // write opens Status for itself.
            using (RegistryKey key = Diagnostics.OpenStatus(false))
            {
                string stored = key.GetValue("Checkpoint") as string;
                Checkpoint state = stored == null ? null : Store.Json.Deserialize<Checkpoint>(stored);
                if (state == null || state.Installation != installation) state = new Checkpoint { Installation = installation };
                // Migrates with the old single FilePath; the later Migrate inside ProcessFile then
                // finds Files set and does nothing.
                state.Migrate(settings.FilePath);
                string issue = null;
                bool successReported = false;
                ProcessFile(bytes, state, delegate {
                        using (RegistryKey status = Diagnostics.OpenStatus(true)) status.SetValue("Checkpoint", Store.Json.Serialize(state));
                    }, delegate(string route, object body) {
                        // Isolate HTTP from the file-processing algorithm and preserve
                        // the server’s explicit rejection instead of reporting it as a
                        // network failure.
                        Diagnostics.Log(route == "load" ? "Envio" : "Confirmação", Path.GetFileName(path));
                        // Upload progress goes to Status only for the load route.
                        Action<string> report = delegate(string message) { Status(Path.GetFileName(path) + " · " + message, null); };
                        Dictionary<string, object> response;
                        try { response = Store.Post(route, body, settings.Secret, route == "load" ? report : null); }
                        catch (ApiError error) {
                            Diagnostics.Log("Resposta do Brivelix", "HTTP " + error.Code + " · " + error.Message);
                            throw; }
                        catch (Exception error) {
                            Diagnostics.Log("Comunicação com Brivelix", error.Message);
                            throw; }
                        // A syncId in the response is stored with the installation fingerprint it
                        // belongs to.
                        if (response.ContainsKey("syncId"))
                        using (RegistryKey status = Diagnostics.OpenStatus(true))
                        {
                            status.SetValue("SyncId", Convert.ToString(response["syncId"]));
                            status.SetValue("SyncInstallation", installation);
                        }
                        return response;
                    }, delegate(string message, string success) {
                        // A report without a success time is a rejection or failure and becomes
                        // this file's issue.
                        if (success == null) issue = path + " · " + message;
                        Status(Path.GetFileName(path) + " · " + message, success);
                        if (success != null) { successReported = true; Diagnostics.Log("Carga confirmada", path + " · " + message); }
                    }, Path.GetFileName(path), delegate(bool rejected) {
                        if (rejected) issue = path + " · Arquivo recusado. Aguardando correção.";
                    }, path);
                confirmed = successReported;
                return issue;
            }
        }

        void Cycle(Settings settings)
        {
            // Several exports may produce snapshots. Process every ready file in
            // the configured order; a slow or changing file must not starve the
            // rest of the set for the interval.
            List<string> issues = new List<string>();
            bool anyConfirmed = false, transient = false;
            foreach (string path in settings.Sources())
            {
                // A stop request is honoured between files, not in the middle of one.
                if (stopping.WaitOne(0)) return;
                // Status 401, 403 and 429 abort the cycle; other API errors are collected and mark
                // the cycle transient. Any other exception, such as a network IOException, leaves
                // the loop at once and reaches Run.
                try { bool confirmed; string issue = CheckSource(settings, path, out confirmed); anyConfirmed |= confirmed; if (issue != null) issues.Add(issue); }
                catch (ApiError error) { if (error.Code == 401 || error.Code == 403 || error.Code == 429) throw; issues.Add(path + " · " + error.Message); transient = true; }
            }
            // Throwing lets Run count a failure and back off, with every collected issue in the
            // message.
            if (transient) throw new IOException(String.Join(Environment.NewLine, issues.ToArray()));
            if (issues.Count == 0 && !anyConfirmed) Status("Verificação local: arquivos sem alterações.", null);
            if (issues.Count > 0) Status(String.Join(Environment.NewLine, issues.ToArray()), null);
        }

        void Run()
        {
            // MinValue makes the first cycle run at once.
            DateTime next = DateTime.MinValue;
            string lastConfig = null;
            int failures = 0;
            while (!stopping.WaitOne(0))
            {
                try
                {
                    Settings settings = Store.Read();
                    // The serialized settings act as a signature; any change, such as a new
                    // secret, resets failures and schedules an immediate cycle.
                    string configSignature = Store.Json.Serialize(settings);
                    if (lastConfig != configSignature)
                    {
                        using (RegistryKey key = Diagnostics.OpenStatus(true))
                        {
                            key.SetValue("SourceName", String.Join(", ", Array.ConvertAll(settings.Sources(), Path.GetFileName)));
                            key.SetValue("IntervalMinutes", settings.Minutes);
                            if (settings.SyncId > 0) key.SetValue("SyncId", settings.SyncId.ToString());
                        }
                        Diagnostics.Log("Configuração local", settings.Paired
                            ? "Monitorando " + settings.Sources().Length + " arquivo(s)." : "Aguardando pareamento.");
                        failures = 0; next = DateTime.MinValue; lastConfig = configSignature;
                    }
                    // Unpaired settings never start a cycle but are still reread every 5 seconds.
                    if (settings.Paired && DateTime.UtcNow >= next)
                    {
                        try { Cycle(settings); failures = 0; }
                        catch { failures = Math.Min(failures + 1, 7); throw; }
                        finally
                        {
                            // Successful cycles follow the configured interval;
                            // failures use a bounded exponential backoff.
                            int backoff = failures == 0 ? 1 : Math.Min(60, 1 << failures);
                            next = DateTime.UtcNow.AddMinutes(Math.Max(settings.Minutes, backoff));
                        }
                    }
                }
                catch (Exception error)
                {
                    // Keep the service alive. A temporary network or registry fault
                    // must not create a crash loop or lose the encrypted settings.
                    try {
                        // A failed cycle has just moved next forward in the finally block, so its
                        // error goes only to Status; errors raised while no cycle is scheduled in
                        // the future are also logged.
                        if (DateTime.UtcNow >= next) Diagnostics.Log("Configuração ou serviço local", error.Message);
                        Status(error.Message, null); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // Use a bounded wait even with a one-hour interval, otherwise
                // Service Control Manager stop is delayed by up to that period.
                stopping.WaitOne(5000);
            }
        }
    }
}
