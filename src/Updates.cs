/*
 * Checks a remote catalog for a newer Windows x64 release and installs it after verifying its size
 * and SHA-256. Watch runs in the background: roughly every six hours it fetches the catalog and
 * records the check time, the newer version and the result in the status key that
 * Diagnostics.OpenStatus opens. Install is the user-driven path. It re-fetches the catalog and
 * reuses or downloads the package. It re-verifies the file, runs it silently, then waits for the
 * service and confirms the registered version. A global mutex keeps two installs from overlapping.
 */
namespace Brivelix.Sync
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Cache;
    using System.ServiceProcess;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    using System.Web.Script.Serialization;
    using Microsoft.Win32;

    internal static class Updates
    {
        internal const string VersionText = "0.1.4";

        private static readonly string Channel = System.Configuration.ConfigurationManager.AppSettings["UpdateChannel"] ?? "https://updates.example/site-assets/downloads/";
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MineRa";
        private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

        internal static Version ParseVersion(string value)
        {
            Version version;
            // Requires exactly three components, each 0 or up to five digits with no leading zero,
            // so "1.02.3" or "1.2" is rejected and every part fits an Int32 before
            // Version.TryParse runs.
            if (!Regex.IsMatch(value ?? "", @"\A(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){2}\z")
                || !Version.TryParse(value, out version))
            {
                throw new InvalidDataException("Versão inválida no catálogo.");
            }
            return version;
        }

        internal static Release Parse(string json)
        {
            var release = new JavaScriptSerializer()
                .Deserialize<Release>(json);
            // Accepts only sizes from 1 byte to 64 MiB (67108864) and a digest of exactly 64
            // lowercase hex characters, matching the output that Matches compares against.
            if (release == null || release.platform != "windows-x64"
                || release.bytes < 1 || release.bytes > 64L * 1024 * 1024
                || !Regex.IsMatch(release.sha256 ?? "", @"\A[0-9a-f]{64}\z"))
            {
                throw new InvalidDataException("Pacote incompatível ou catálogo inválido.");
            }
            // Called only for its exception: a malformed version rejects the whole catalog here
            // instead of later in Watch or Install.
            ParseVersion(release.version);
            return release;
        }

        private static HttpWebResponse Open(string file)
        {
            var request = (HttpWebRequest)WebRequest.Create(Channel + file);
            // With redirects off, any 3xx reply comes back as a response and is refused by the
            // status check below, so downloads never leave the configured channel.
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 30000;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            var response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode == HttpStatusCode.OK) { return response; }
            response.Dispose();
            throw new IOException("Resposta inesperada do canal oficial.");
        }

        private static Release Fetch()
        {
            using (var response = Open("sincronizador-windows-x64.json"))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // One char more than the 8192 allowed: if ReadBlock fills all 8193, the catalog is
                // too long and is refused instead of being parsed truncated.
                var buffer = new char[8193];
                int count = reader.ReadBlock(buffer, 0, buffer.Length);
                if (count == buffer.Length) { throw new InvalidDataException("Catálogo acima do limite."); }
                return Parse(new string(buffer, 0, count));
            }
        }

        internal static bool Due(DateTime now, long last)
        {
            // Due when never checked (0), when the stored time lies ahead of now (clock moved
            // back), or after six hours. Example: a check 5 hours ago returns false, and one 6
            // hours ago returns true.
            return last <= 0 || last > now.Ticks || now.Ticks - last >= Interval.Ticks;
        }

        internal static void Watch(WaitHandle stopping)
        {
            // The body runs once at start, then again each minute until stopping is signalled.
            // Most passes only read the timestamp and find nothing due.
            do
            {
                try
                {
                    // Status is opened for each step, never held across the fetch: Mono's registry
                    // drops the open handles of a key once another handle of it is closed, as the
                    // sync worker's are meanwhile.
                    long last;
                    using (var status = Diagnostics.OpenStatus(false))
                        last = Convert.ToInt64(status.GetValue("UpdateCheckedUtc", 0L));
                    DateTime now = DateTime.UtcNow;
                    if (Due(now, last))
                    {
                        // The time is stored before fetching, so a failing fetch is retried after
                        // the interval, not on every one-minute pass.
                        using (var status = Diagnostics.OpenStatus(true))
                            status.SetValue("UpdateCheckedUtc", now.Ticks, RegistryValueKind.QWord);
                        string available = null, result = "Consulta concluída";
                        try
                        {
                            Release release = Fetch();
                            // An empty string records that the catalog offers nothing newer. A
                            // null left by a failed fetch keeps the previously stored
                            // AvailableRelease.
                            available = ParseVersion(release.version) > ParseVersion(VersionText) ? release.version : "";
                        }
                        catch (Exception exception)
                        {
                            result = "Consulta de versão: " + exception.Message;
                        }
                        using (var status = Diagnostics.OpenStatus(true))
                        {
                            if (available != null) status.SetValue("AvailableRelease", available);
                            status.SetValue("UpdateCheckResult", result);
                        }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            while (!stopping.WaitOne(TimeSpan.FromMinutes(1)));
        }

        internal static string InstalledVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                // Falls back to the compiled version when the uninstall key or its DisplayVersion
                // value is absent.
                return key == null ? VersionText : Convert.ToString(key.GetValue("DisplayVersion", VersionText));
            }
        }

        internal static bool Matches(Stream stream, Release release)
        {
            // The size check avoids hashing a file that cannot match. The rewind lets the freshly
            // written download stream be hashed from its start.
            if (stream.Length != release.bytes) { return false; }
            stream.Position = 0;
            using (var hash = SHA256.Create())
            {
                return Store.Hex(hash.ComputeHash(stream)) == release.sha256;
            }
        }

        internal static void Install(string offered, Action<string> progress)
        {
            using (var mutex = new Mutex(false, @"Global\MineRaUpdate"))
            {
                bool held;
                // Zero timeout: a second install fails at once. An abandoned mutex is still owned
                // by this thread, so it counts as acquired.
                try { held = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { held = true; }
                if (!held) { throw new IOException("Já existe uma atualização em andamento."); }
                try
                {
                    Release release = Fetch();
                    // The offer shown to the user may be stale; the fresh catalog must still name
                    // that version and be newer than what the registry reports.
                    if (release.version != offered || ParseVersion(release.version) <= ParseVersion(InstalledVersion()))
                    {
                        throw new InvalidDataException("Esta atualização já foi instalada ou o catálogo mudou.");
                    }
                    // Under Mono the Program Files folder is "", and an installer on a relative path
                    // cannot be started: the full path keeps it startable.
                    string root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Brivelix", "ProductSync", "Updates"));
                    Directory.CreateDirectory(root);
                    string package = Path.Combine(root, release.FileName);
                    bool verified = false;
                    // A package left from an earlier attempt is reused only if its size and hash
                    // match the current catalog.
                    if (File.Exists(package)) { using (var cached = File.OpenRead(package)) { verified = Matches(cached, release); } }
                    if (!verified) { Download(package, release, progress); }
                    // The file is opened with read sharing only and hashed again, so no writer can
                    // change it between this check and the installer start.
                    using (var stream = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (!Matches(stream, release)) { throw new InvalidDataException("Falha na integridade do instalador."); }
                        progress("Instalando. Aguardando a conclusão da sincronização em curso…");
                        using (var installer = System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(package, "/S") { UseShellExecute = false }))
                        {
                            installer.WaitForExit();
                            if (installer.ExitCode != 0) { throw new IOException("O instalador informou falha (" + installer.ExitCode + ")."); }
                        }
                    }
                    using (var service = new ServiceController("MineRa"))
                    {
                        // Throws if the service is not running within 45 seconds, so the package
                        // is kept and the version is not confirmed.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45));
                    }
                    if (InstalledVersion() != release.version) { throw new IOException("O Windows não confirmou a versão instalada."); }
                    File.Delete(package);
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        private static void Download(string package, Release release, Action<string> progress)
        {
            // Data goes to a side file first, so an interrupted transfer never leaves a partial
            // package under the final name.
            string partial = package + ".part";
            try
            {
                using (var response = Open(release.FileName))
                using (var source = response.GetResponseStream())
                using (var target = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    // ContentLength is -1 when the server sends none. Only an announced length is
                    // compared up front.
                    if (response.ContentLength >= 0 && response.ContentLength != release.bytes)
                    {
                        throw new InvalidDataException("Tamanho do pacote diferente do catálogo.");
                    }
                    var buffer = new byte[65536];
                    int read;
                    int last = -1;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked before writing, so the file never grows past the catalog size
                        // even when the header was missing.
                        if (target.Length + read > release.bytes) { throw new InvalidDataException("Pacote acima do tamanho esperado."); }
                        target.Write(buffer, 0, read);
                        // Example: 65536 of 200000 bytes gives 32. Progress fires only when the
                        // whole percentage changes.
                        int percent = (int)(target.Length * 100 / release.bytes);
                        if (percent != last) { progress("Baixando atualização: " + percent + "%"); }
                        last = percent;
                    }
                    // The target was opened for ReadWrite so Matches can rewind and hash what was
                    // just written.
                    if (!Matches(target, release)) { throw new InvalidDataException("Download incompleto ou integridade inválida."); }
                }
                if (File.Exists(package)) { File.Delete(package); }
                File.Move(partial, package);
            }
            finally { if (File.Exists(partial)) { File.Delete(partial); } }
        }
    }
}
