/*
 * Shows a read-only window that polls the Status registry key every two seconds, with a text
 * summary of the sync settings and state above a list of the stored log lines. The constructor
 * builds the controls and wires the timer, which starts only once the form is shown. RefreshStatus
 * reads each value through Diagnostics.OpenStatus(false) and puts placeholder text in place of any
 * value that is missing. Dispose releases the timer with the form.
 */
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;

namespace Brivelix.Sync
{
    internal class DiagnosticForm : Form
    {
        readonly TextBox summary;
        readonly ListBox log;
        readonly Timer timer;
        string lastLog;

        internal DiagnosticForm()
        {
            summary = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Top, Height = 130 };
            log = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
            timer = new Timer();
            timer.Interval = 2000;
            timer.Tick += delegate { RefreshStatus(); };
            this.Text = "Brivelix · Diagnóstico do sincronizador";
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(760, 410);
            // The Fill list is added before the Top summary so the summary claims its 130 pixels
            // first and the list takes the remaining area; adding them the other way round puts
            // the list under the summary.
            this.Controls.Add(log);
            this.Controls.Add(summary);
            this.Shown += delegate { RefreshStatus(); timer.Start(); };
        }

        void RefreshStatus()
        {
            using (RegistryKey key = Diagnostics.OpenStatus(false))
            {
                // With no Status key, only the summary text changes, and the list keeps the last
                // log it showed.
                if (key == null) { summary.Text = "Aguardando instalação do serviço."; return; }
                summary.Text = "Versão " + Updates.VersionText + "   ·   Sincronizador #" + key.GetValue("SyncId", "—") + "\r\n" +
                    "Arquivo: " + key.GetValue("SourceName", "—") + "   ·   Intervalo: " + key.GetValue("IntervalMinutes", "—") + " min\r\n" +
                    "Estado: " + key.GetValue("Message", "Aguardando configuração") + "\r\n" +
                    "Última tentativa: " + key.GetValue("Attempt", "—") + "   ·   Último sucesso: " + key.GetValue("Success", "—") + "\r\n" +
                    "Canal de atualização: " + key.GetValue("UpdateCheckResult", "Aguardando consulta.");
                // Log is read as a multi-string value; a missing value or a value of another type
                // gives an empty list.
                var entries = key.GetValue("Log") as string[] ?? new string[0];
                string signature = string.Join("\n", entries);
                // Joining the entries into one signature lets the list be rebuilt only when the
                // log really changes, so its scroll position is kept between ticks.
                if (lastLog == signature) return;
                lastLog = signature;
                log.BeginUpdate();
                log.Items.Clear();
                log.Items.AddRange(entries);
                log.EndUpdate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
