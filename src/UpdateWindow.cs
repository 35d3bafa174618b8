/*
 * Shows a progress window that runs Updates.Install for the offered version on a background task
 * and mirrors its progress messages in a label. The user cannot close the window while the install
 * runs. On completion the dialog result is OK, or Cancel after an error message box, and the
 * window then closes itself.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Brivelix.Sync
{
    internal class UpdateWindow : Form
    {
        readonly Label text;
        bool busy;

        internal UpdateWindow(string offered)
        {
            text = new Label { Dock = DockStyle.Fill, Padding = new Padding(16), Text = "Verificando o pacote oficial…" };
            busy = true;
            this.Text = "Brivelix · Atualização " + offered;
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(430, 90);
            this.Controls.Add(text);
            this.FormClosing += delegate(object s, FormClosingEventArgs e) {
                // Close called from code also arrives as UserClosing, so busy must be false before
                // the handler below closes the form.
                if (busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
            this.Shown += async delegate(object s, EventArgs e) {
                // The Progress object is created on the UI thread and posts each Report back to
                // it, so the label changes on that thread while Install runs on a pool thread.
                var progress = new Progress<string>(delegate(string message) { text.Text = message; });
                try {
                    await System.Threading.Tasks.Task.Run(delegate { Updates.Install(offered, ((IProgress<string>)progress).Report); });
                    busy = false; this.DialogResult = DialogResult.OK; }
                catch (Exception error) {
                    busy = false;
                    MessageBox.Show(this, error.Message, "Falha ao atualizar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.DialogResult = DialogResult.Cancel; }
                this.Close(); };
        }

        // Used by the tray when an update cannot even start.
        internal static void ShowDetails(string title, string message)
        {
            // The message box is shown with no owner window.
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
