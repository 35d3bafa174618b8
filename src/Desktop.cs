/*
 * Acts as the entry point for several roles, chosen by the first command-line argument: running
 * the Windows service, stopping it before an upgrade, creating the registry keys with their access
 * rules, showing the elevated update window, showing the administrator configuration form, or, by
 * default, running the tray icon. The tray polls the Status registry key to show service messages
 * and offered releases. It launches elevated copies of this same executable with /update or
 * /config. The configuration form pairs with the server through Store, saves settings, records the
 * sync ID and fingerprint in Status, and then starts or stops the service to match.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.Versioning;
using System.Net;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;

namespace Brivelix.Sync
{
    internal static class Desktop
    {
        /// <summary>
        /// Returns 0 on every path except an /update window that does not close with OK, which
        /// returns 1. The checks run in order, so only the first matching switch acts. Anything
        /// unmatched, such as /update without a version, falls through to the tray.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Assigning the property replaces the whole protocol set, so requests made through
            // ServicePointManager-based classes in this process use TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // ServiceBase.Run blocks until the service stops, so this return happens only after
            // the service control manager ends it.
            if (args.Length > 0 && args[0] == "/service") { ServiceBase.Run(new SyncService()); return 0; }
            if (args.Length > 0 && args[0] == "/stopForUpgrade") {
                // If the service does not reach Stopped within ten minutes, WaitForStatus throws a
                // System.ServiceProcess.TimeoutException.
                using (var service = new ServiceController("MineRa")) {
                    if (service.Status != ServiceControllerStatus.Stopped) {
                        // A stop that is already pending is not requested again; the code only
                        // waits for it to finish.
                        if (service.Status != ServiceControllerStatus.StopPending) {
                            service.Stop();
                        }
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(10));
                    }
                }
                return 0;
            }
            if (args.Length > 0 && args[0] == "/init") {
                // Config gives the service account read access only and has no entry for users.
                // Status also lets the service account set values and lets local users read, which
                // lets the tray show messages without elevation.
                PrepareKey("Config", System.Security.AccessControl.RegistryRights.ReadKey, false);
                PrepareKey("Status", System.Security.AccessControl.RegistryRights.ReadKey
                         | System.Security.AccessControl.RegistryRights.SetValue, true);
                return 0;
            }
            // Only the windowed roles below reach this call; the service, stop and init paths
            // return before it.
            Application.EnableVisualStyles();
            if (args.Length == 2 && args[0] == "/update") {
                // The exit code reports whether the update window closed with OK. StartUpdate in
                // the tray waits for this process to exit but does not read the code.
                using (var update = new UpdateWindow(args[1])) return update.ShowDialog() == DialogResult.OK ? 0 : 1;
            }
            if (args.Length > 0 && args[0] == "/config") {
                // The Global prefix makes the mutex machine-wide, so at most one configuration
                // window runs across all sessions. WaitOne(0) tests ownership without waiting.
                using (var single = new System.Threading.Mutex(false, @"Global\MineRaConfig")) {
                    if (!single.WaitOne(0)) return 0; // an administrator window is already open
                    using (var form = new ConfigForm()) Application.Run(form);
                }
                return 0;
            }
            // The Local prefix limits the tray mutex to the current session, so each logged-on
            // user can run one tray.
            using (var single = new System.Threading.Mutex(false, @"Local\MineRaTray")) {
                try {
                    // A self-update restarts the tray: give the old copy a moment to release the mutex.
                    bool resume = args.Length == 1 && args[0] == "/resume";
                    // Outside /resume the wait is zero, so a second ordinary launch exits at once
                    // while the first tray owns the mutex. RefreshUpdate starts the staged build
                    // with /resume and then exits, and the new copy waits up to 15000 ms for it.
                    if (!single.WaitOne(resume ? 15000 : 0)) return 0;
                } catch (System.Threading.AbandonedMutexException) { }
                // The mutex stays owned by this thread for as long as Application.Run keeps the
                // tray going.
                using (var tray = new Tray()) Application.Run(tray);
            }
            return 0;
        }

        // Access rights identify local administrators, SYSTEM, the service account and, when asked,
        // local users by SID.
        private static void PrepareKey(string name, System.Security.AccessControl.RegistryRights serviceRights, bool usersRead)
        {
            var acl = new System.Security.AccessControl.RegistrySecurity();
            // With protection on and inherited rules dropped, only the rules added below apply;
            // none come from the parent key.
            acl.SetAccessRuleProtection(true, false);
            Action<System.Security.Principal.WellKnownSidType, System.Security.AccessControl.RegistryRights> add = delegate (System.Security.Principal.WellKnownSidType sid, System.Security.AccessControl.RegistryRights rights) {
                // A null domain SID is accepted because every account used here is built in or
                // well known.
                acl.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(new System.Security.Principal.SecurityIdentifier(sid, null), rights, System.Security.AccessControl.AccessControlType.Allow));
            };
            add.Invoke(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, System.Security.AccessControl.RegistryRights.FullControl);
            add.Invoke(System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.AccessControl.RegistryRights.FullControl);
            // The service account receives the caller's rights: ReadKey for Config, and ReadKey
            // plus SetValue for Status.
            add.Invoke(System.Security.Principal.WellKnownSidType.LocalServiceSid, serviceRights);
            if (usersRead) add.Invoke(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, System.Security.AccessControl.RegistryRights.ReadKey);
            // CreateSubKey applies the ACL only when it creates the key; SetAccessControl also
            // rewrites an existing key, so rerunning /init resets its permissions. Mono's registry
            // keeps no ACLs and throws PlatformNotSupportedException there; the key is made all the
            // same, so /init goes on to the next key.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Brivelix\ProductSync\" + name, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree, acl)) {
                try { key.SetAccessControl(acl); } catch (PlatformNotSupportedException) { }
            }
        }
    }

    /// <summary>
    /// Runs the notification-area icon as the application context, so ExitThread ends
    /// Application.Run and, with it, the tray process.
    /// </summary>
    internal class Tray : ApplicationContext
    {
        private readonly NotifyIcon icon;
        private readonly ContextMenuStrip menu;
        private readonly ToolStripMenuItem status, times;
        private readonly System.Windows.Forms.Timer timer, updateTimer;
        private readonly ToolStripMenuItem update, available;
        /// <summary>
        /// greenIcon marks an offered newer release; normalIcon is the executable's own associated
        /// icon.
        /// </summary>
        private readonly Icon normalIcon, greenIcon;
        private DiagnosticForm diagnostics;
        /// <summary>
        /// Holds the AvailableRelease text from the last poll, which is passed unchanged as the
        /// /update argument.
        /// </summary>
        private string offered;
        /// <summary>
        /// installing suppresses restarts and disables the update item while the helper runs.
        /// restarting stops further polls once a staged build has been launched.
        /// </summary>
        private bool installing, restarting;

        internal Tray()
        {
            menu = new ContextMenuStrip();
            status = new ToolStripMenuItem();
            times = new ToolStripMenuItem();
            // timer refreshes the status lines every 500 ms, but only while the menu is open.
            // updateTimer polls for releases every 5 seconds for the tray's whole life.
            timer = new System.Windows.Forms.Timer { Interval = 500 };
            updateTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            update = new ToolStripMenuItem("Atualizar versão");
            available = new ToolStripMenuItem();
            normalIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            using (Stream asset = typeof(Tray).Assembly.GetManifestResourceStream("Brivelix.UpdateIcon"))
            using (Icon source = new Icon(asset)) greenIcon = (Icon)source.Clone();
            menu.Items.Add("Sincronizador " + Updates.VersionText);
            menu.Items.Add(available);
            menu.Items.Add(update);
            // Exceptions from StartUpdate are caught inside this async handler. Network failures
            // are logged and shown with the text from NetworkReason; any other failure is shown
            // with its own message.
            update.Click += async delegate {
                try { await StartUpdate(); }
                catch (System.Net.WebException ex) { Diagnostics.Log("atualização", Diagnostics.NetworkReason(ex.Status)); UpdateWindow.ShowDetails("Falha de rede", Diagnostics.NetworkReason(ex.Status)); }
                catch (Exception ex) { Diagnostics.Log("atualização", ex.Message); UpdateWindow.ShowDetails("Erro na atualização", ex.Message); }
            };
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Diagnóstico e logs…", null, delegate {
                // A closed form is disposed, so a new diagnostics window is built after the user
                // closes the old one; otherwise the open window is reused.
                if (diagnostics == null || diagnostics.IsDisposed) diagnostics = new DiagnosticForm();
                diagnostics.Show(); diagnostics.Activate();
            });
            menu.Items.Add(status);
            menu.Items.Add(times);
            menu.Items.Add("Configurar…", null, delegate { Configure(); });
            menu.Items.Add("Fechar bandeja", null, delegate { ExitThread(); });
            Action refresh = delegate {
                // When the Status key is missing, the menu shows that it is waiting for the
                // service. Missing values fall back to the defaults passed to GetValue.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brivelix\ProductSync\Status")) {
                    status.Text = key == null ? "Aguardando serviço" : Convert.ToString(key.GetValue("Message", "Aguardando configuração"));
                    times.Text = key == null ? "" : "Tentativa: " + key.GetValue("Attempt", "—") + "   Último sucesso: " + key.GetValue("Success", "—");
                }
            };
            // The refresh runs on Opening so the text is current before the menu appears, then on
            // each tick while the menu stays open.
            menu.Opening += delegate { refresh(); timer.Start(); };
            menu.Closed += delegate { timer.Stop(); };
            timer.Tick += delegate { refresh(); };
            icon = new NotifyIcon {
                Text = "Brivelix · Sincronizador de produtos",
                Icon = normalIcon,
                ContextMenuStrip = menu,
                Visible = true,
            };
            // After the privileged helper stages a version, this watcher restarts into that exact build.
            updateTimer.Tick += delegate { RefreshUpdate(); };
            // Calling RefreshUpdate once here sets the icon and menu straight away, without
            // waiting five seconds for the first tick.
            updateTimer.Start(); RefreshUpdate();
            icon.DoubleClick += delegate { Configure(); };
        }

        private void RefreshUpdate()
        {
            // Once the staged build has been started, polls do nothing while ExitThread winds the
            // tray down.
            if (restarting) return;
            string installed = Updates.InstalledVersion();
            Version newest;
            // Skipped while installing, so the tray never restarts mid-install. Example: installed
            // "0.1.5", newer than the 0.1.4 shown in the menu, looks for MineRa-0.1.5.exe beside
            // this executable.
            if (!installing && Version.TryParse(installed, out newest) && newest > Updates.ParseVersion(Updates.VersionText)) {
                string staged = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MineRa-" + newest.ToString() + ".exe");
                if (File.Exists(staged)) {
                    try {
                        // UseShellExecute false starts the staged file directly with /resume,
                        // which makes the new copy wait for this tray's mutex.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(staged, "/resume") { UseShellExecute = false });
                        // restarting is set only after Process.Start succeeds, so a failed start
                        // leaves polling active.
                        restarting = true; ExitThread(); return;
                    } catch (System.ComponentModel.Win32Exception) { /* Keep the old process and retry on the next poll. */ }
                }
            }
            // A missing Status key counts as no offered release.
            using (var key = Diagnostics.OpenStatus(false)) {
                offered = key == null ? "" : Convert.ToString(key.GetValue("AvailableRelease", ""));
                Version parsed;
                // For example, an AvailableRelease of "0.1.5" against a running 0.1.4 shows the
                // item, enables it unless an install is running, and switches to the green icon.
                // An equal, older or unparsable value hides the item.
                bool newer = Version.TryParse(offered, out parsed) && parsed > Updates.ParseVersion(Updates.VersionText);
                available.Visible = newer;
                // The item text is set even while it is hidden, so it is already current when it
                // appears.
                available.Text = "● Atualização disponível · " + offered;
                available.ForeColor = System.Drawing.Color.DarkGreen;
                update.Enabled = newer && !installing;
                icon.Icon = newer ? greenIcon : normalIcon;
                icon.Text = newer ? "Brivelix · Atualização disponível" : "Brivelix · Sincronizador " + Updates.VersionText;
            }
        }

        // The helper runs as a separate elevated process.
        private async System.Threading.Tasks.Task StartUpdate()
        {
            // Disabling the item before the launch keeps a second click from starting another
            // helper. Restoring the normal icon drops the available-update look while installing.
            installing = true; update.Enabled = false; icon.Icon = normalIcon;
            Diagnostics.Log("atualização", "Transferindo e validando versão " + offered + ".");
            try {
                var helper = new System.Diagnostics.Process {
                    StartInfo = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "/update " + offered) { UseShellExecute = true, Verb = "runas" },
                    EnableRaisingEvents = true,
                };
                // WaitForExit runs on a pool thread so the tray stays responsive. The await
                // resumes on the UI thread, where the menu and icon are then changed.
                using (helper) { helper.Start(); await System.Threading.Tasks.Task.Run(delegate { helper.WaitForExit(); }); }
                // 1223: the administrator declined the elevation prompt, which is no error.
            } catch (System.ComponentModel.Win32Exception ex) { if (ex.NativeErrorCode != 1223) { installing = false; RefreshUpdate(); Diagnostics.Log("atualização", ex.Message); throw; } }
            // This runs after the helper exits or after the prompt is declined. The poll
            // re-enables the item if a release is still offered, and restarts into a staged newer
            // build if one exists.
            installing = false; RefreshUpdate();
        }

        /// <summary>
        /// Each call starts a new elevated /config process; the Global mutex in Main makes any
        /// extra copy exit at once.
        /// </summary>
        private void Configure()
        {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Application.ExecutablePath, "/config") { UseShellExecute = true, Verb = "runas" });
            } catch (System.ComponentModel.Win32Exception ex) {
                // 1223: the administrator declined the elevation prompt.
                if (ex.NativeErrorCode != 1223) MessageBox.Show(ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                // Hiding the icon first removes it from the notification area right away, before
                // the remaining resources are released.
                icon.Visible = false;
                icon.Dispose(); timer.Dispose(); updateTimer.Dispose(); normalIcon.Dispose(); greenIcon.Dispose(); if (diagnostics != null) diagnostics.Dispose(); menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Lets an administrator edit the source files, the polling interval and the pairing codes.
    /// Saving contacts the server first and changes nothing locally if that call fails.
    /// </summary>
    internal class ConfigForm : Form
    {
        private readonly TextBox file, company, activation;
        private readonly NumericUpDown minutes;
        private readonly Label feedback;
        private readonly Button save;
        /// <summary>
        /// Read from Store when the form opens, changed in place, and written back by Store.Save.
        /// </summary>
        private Settings settings;

        internal ConfigForm()
        {
            file = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Height = 96 };
            // The interval is limited to 1 to 1440 minutes. Assigning a stored value outside that
            // range to Value throws ArgumentOutOfRangeException.
            minutes = new NumericUpDown { Minimum = 1, Maximum = 1440 };
            // Both code boxes are masked and start empty; leaving them empty keeps the current
            // pairing.
            company = new TextBox { UseSystemPasswordChar = true };
            activation = new TextBox { UseSystemPasswordChar = true };
            feedback = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(540, 0) };
            save = new Button { Text = "Salvar", AutoSize = true };

            Text = "Brivelix · Sincronizador de produtos";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(650, 445);

            settings = Store.Read();
            file.Lines = settings.Sources();
            minutes.Value = settings.Minutes;
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16), ColumnCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Controls.Add(grid);
            // Each field takes two rows, caption then control, so the fields use rows 0–1, 2–3,
            // 4–5 and 6–7, with the browse button in column 1 of row 1.
            AddField(grid, "Arquivos exportados pelo ERP (um caminho completo por linha)", file, 0);
            var browse = new Button { Text = "Adicionar…" };
            browse.Click += delegate {
                using (var dialog = new OpenFileDialog { Multiselect = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        file.Text = (file.Text.TrimEnd() + Environment.NewLine + string.Join(Environment.NewLine, dialog.FileNames)).Trim();
            };
            grid.Controls.Add(browse, 1, 1);
            AddField(grid, "Intervalo de consulta (minutos)", minutes, 2);
            AddField(grid, "Código da empresa", company, 4);
            AddField(grid, "Código do sincronizador", activation, 6);
            grid.Controls.Add(save, 0, 8);
            grid.Controls.Add(feedback, 0, 9);
            grid.SetColumnSpan(feedback, 2);
            // When the settings are paired but hold no ID, the ID last written to Status is used
            // for display.
            if (settings.Paired && settings.SyncId == 0) {
                using (var status = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brivelix\ProductSync\Status")) {
                    // The stored ID only counts when its installation fingerprint matches this secret.
                    if (status != null && Equals(status.GetValue("SyncInstallation"), Store.InstallationFingerprint(settings.Secret)))
                        settings.SyncId = Convert.ToInt32(status.GetValue("SyncId", 0));
                }
            }
            feedback.Text = settings.Paired
                ? (settings.SyncId > 0 ? "Sincronizador #" + settings.SyncId + "." : "ID disponível após a próxima carga.") + " Deixe os códigos em branco para manter o vínculo."
                : "Informe os dois códigos para parear.";

            save.Click += async delegate { await SaveConfiguration(); };
        }

        private static void AddField(TableLayoutPanel grid, string caption, Control control, int row)
        {
            grid.Controls.Add(new Label { Text = caption, AutoSize = true }, 0, row);
            control.Dock = DockStyle.Top;
            grid.Controls.Add(control, 0, row + 1);
        }

        private async System.Threading.Tasks.Task SaveConfiguration()
        {
            var paths = new System.Collections.Generic.List<string>();
            foreach (string raw in file.Lines) {
                // Surrounding whitespace and double quotes are removed and blank lines are
                // skipped. The first missing file stops the save before anything is contacted or
                // changed.
                string path = raw.Trim().Trim('"');
                if (path.Length == 0) continue;
                if (File.Exists(path)) paths.Add(path);
                else { MessageBox.Show("Arquivo não encontrado:" + Environment.NewLine + path, Text); return; }
            }
            string code = company.Text, activationCode = activation.Text;
            // activating is true when either box has text, so filling in a single box still
            // attempts a new pairing with both values.
            bool retry = settings.Paired, activating = company.Text.Length > 0 || activation.Text.Length > 0;
            // A fresh secret is made on every save but stored only when pairing anew.
            string candidate = Store.NewSecret();
            try {
                save.Enabled = false; Cursor = Cursors.AppStarting; feedback.Text = "Conectando e validando a conexão…";
                await System.Threading.Tasks.Task.Run(() => {
                    // Paired with both code boxes blank keeps the pairing: "contact" checks the
                    // secret in use. A typed code always pairs anew with the candidate.
                    if (retry && !activating) {
                        try {
                            // If contact fails with an IOException, the code falls through to
                            // pair, which then sends the empty codes.
                            settings.SyncId = Convert.ToInt32(Store.Post("contact", new { }, settings.Secret, null)["syncId"]);
                            return;
                        } catch (System.IO.IOException) { }
                    }
                    settings.SyncId = Convert.ToInt32(Store.Post("pair", new { companyCode = code, activationCode, credential = candidate }, null, null)["syncId"]);
                });
            } catch (System.IO.IOException ex) {
                // On an IOException the button is re-enabled and the form stays open, so the
                // administrator can correct the codes and try again.
                MessageBox.Show(ex.Message + Environment.NewLine + "A configuração local não foi alterada.", Text);
                save.Enabled = true; Cursor = Cursors.Default; return;
            }
            // Local changes start only after the server call succeeded.
            settings.SetSources(paths);
            settings.Minutes = (int)minutes.Value;
            // Without new codes, the existing credential is kept.
            if (activating) settings.SetCredential(candidate);
            Store.Save(settings);
            try {
                // The key is opened for writing; when it is missing, the version and ID are not
                // recorded.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brivelix\ProductSync\Status", true)) if (key != null) {
                    key.SetValue("Version", Updates.VersionText, Microsoft.Win32.RegistryValueKind.String);
                    // SyncId and the fingerprint are written together, so a later ConfigForm
                    // accepts the stored ID only while the secret still matches.
                    if (settings.SyncId > 0) { key.SetValue("SyncId", settings.SyncId, Microsoft.Win32.RegistryValueKind.DWord);
                        key.SetValue("SyncInstallation", Store.InstallationFingerprint(settings.Secret), Microsoft.Win32.RegistryValueKind.String); }
                }
                Diagnostics.Log("configuração", "Comunicação validada.");
            } catch (System.IO.IOException ex) { MessageBox.Show(ex.Message + Environment.NewLine + "Configuração salva, mas o serviço ficará stale até iniciar.", Text); }
            try {
                using (var service = new ServiceController("MineRa")) {
                    // The service state follows settings.Enabled. A failure here is reported, but
                    // the saved configuration remains.
                    if (settings.Enabled && service.Status != ServiceControllerStatus.Running) service.Start();
                    else if (!settings.Enabled && service.Status != ServiceControllerStatus.Stopped) service.Stop();
                }
            } catch (Exception ex) { MessageBox.Show("Configuração salva, mas o serviço não foi ajustado: " + ex.Message, Text); }
            // The form closes only on this path; every earlier return leaves it open.
            Close();
        }
    }
}
