/*
 * Builds the real diagnostic form, tray and configuration form on the one window thread of
 * Machine.OnWindowThread, and reads their controls by type or their private fields by reflection.
 * Each test first resets the registry with Machine.Clear, then writes the Status values or product
 * files that the window should show. The configuration tests fill ConfigForm's fields, await its
 * private SaveConfiguration through Machine.Await, which closes any modal message box, and then
 * read back the settings that Store.Read returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Brivelix.Sync.Tests
{
    /// <summary>
    /// The windows through their own classes, under the X display of the test run.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void DiagnosticsWindowShowsWhatTheServiceWrote()
        {
            Machine.Clear();
            using (RegistryKey status = Machine.Status())
            {
                // These Status values are what the summary is expected to show.
                status.SetValue("SyncId", "7");
                status.SetValue("Message", "produtos.txt · Carga concluída. 3 produtos.");
            }
            Diagnostics.Log("Envio", "produtos.txt");
            Machine.OnWindowThread(delegate {
                using (var form = new DiagnosticForm())
                {
                    form.Show();
                    Application.DoEvents();
                    // The form must hold exactly one TextBox, or Single throws.
                    string summary = form.Controls.OfType<TextBox>().Single().Text;
                    Assert.Contains("Sincronizador #7", summary);
                    Assert.Contains("Estado: produtos.txt · Carga concluída. 3 produtos.", summary);
                    // Item 0 is the newest log entry, the one written just above.
                    Assert.EndsWith(" | Envio · produtos.txt", (string)form.Controls.OfType<ListBox>().Single().Items[0]);
                }
            });
        }

        [Fact]
        public void TrayOffersOnlyANewerRelease()
        {
            Machine.Clear();
            // 0.2.0 must be offered and 0.1.4 must not, so 0.1.4 counts as no newer than the
            // running version.
            foreach (var offer in new Dictionary<string, bool> { { "0.2.0", true }, { "0.1.4", false } })
            {
                using (RegistryKey status = Machine.Status()) status.SetValue("AvailableRelease", offer.Key);
                Machine.OnWindowThread(delegate {
                    using (var tray = new Tray())
                    {
                        // Available hides the menu item, and Enabled greys out the update item.
                        Assert.Equal(offer.Value, Machine.Field<ToolStripMenuItem>(tray, "available").Available);
                        Assert.Equal(offer.Value, Machine.Field<ToolStripMenuItem>(tray, "update").Enabled);
                    }
                });
            }
        }

        /// <summary>
        /// Company and activation default to empty, which saves without a new pairing.
        /// </summary>
        static void Save(string paths, int minutes, string company = "", string activation = "")
        {
            Machine.OnWindowThread(delegate {
                using (var form = new ConfigForm())
                {
                    form.Show();
                    Machine.Field<TextBox>(form, "file").Text = paths;
                    Machine.Field<NumericUpDown>(form, "minutes").Value = minutes;
                    Machine.Field<TextBox>(form, "company").Text = company;
                    Machine.Field<TextBox>(form, "activation").Text = activation;
                    // SaveConfiguration is private and returns a Task, so it is invoked by
                    // reflection and pumped by Machine.Await until it ends.
                    Machine.Await(() => (Task)typeof(ConfigForm).GetMethod("SaveConfiguration", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null));
                }
            });
        }

        [Fact]
        public void ConfigurationPairsThenKeepsOrRenewsThePairing()
        {
            Machine.Clear();
            string product = Machine.ProductFile("1;Arroz");
            Save(product, 7, Machine.Company, Machine.Activation);
            Settings paired = Store.Read();
            Assert.True(paired.Paired);
            Assert.Equal(new[] { product }, paired.FilePaths);
            Assert.Equal(7, paired.Minutes);
            using (RegistryKey status = Machine.Status())
            {
                Assert.Equal(paired.SyncId, status.GetValue("SyncId"));
                // Status holds a fingerprint of the secret, not the secret itself.
                Assert.Equal(Store.InstallationFingerprint(paired.Secret), status.GetValue("SyncInstallation"));
            }

            // With blank codes the pairing and its secret are kept, and only the interval changes.
            Save(product, 9);
            Settings kept = Store.Read();
            Assert.Equal(paired.Secret, kept.Secret);
            Assert.Equal(9, kept.Minutes);

            // Entering the codes again pairs anew with a new secret.
            Save(product, 9, Machine.Company, Machine.Activation);
            Settings renewed = Store.Read();
            Assert.NotEqual(paired.Secret, renewed.Secret);
            // The new secret must be known to the server, or Post throws an ApiError.
            Store.Post("contact", new { }, renewed.Secret);
        }

        [Fact]
        public void ConfigurationWithAMissingFileOrAWrongCodeSavesNothing()
        {
            Machine.Clear();
            // Two paths on separate lines, the second one missing; the missing path must block the
            // save.
            Save(Machine.ProductFile("1;Arroz") + Environment.NewLine + "/nao/existe.txt", 7, Machine.Company, Machine.Activation);
            Save(Machine.ProductFile("1;Arroz"), 7, Machine.Company, "errado");
            // Neither save may write the Settings value.
            using (RegistryKey config = Registry.LocalMachine.OpenSubKey(Store.Root + @"\Config"))
                Assert.Null(config.GetValue("Settings"));
        }
    }
}
