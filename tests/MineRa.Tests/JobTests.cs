using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace Brivelix.Sync.Tests
{
    /// <summary>
    /// The jobs of MineRa.exe run as the program runs them, against the stand-in server.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void InitCreatesBothKeysAndCanRunAgain()
        {
            // The false argument lets the delete pass quietly when the tree is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Brivelix", false);
            Assert.Equal(0, Machine.Run("MineRa.exe", "/init"));
            // A second /init over keys that already exist must also exit with 0.
            Assert.Equal(0, Machine.Run("MineRa.exe", "/init"));
            using (RegistryKey config = Registry.LocalMachine.OpenSubKey(Store.Root + @"\Config"))
            using (RegistryKey status = Registry.LocalMachine.OpenSubKey(Store.Root + @"\Status"))
            {
                Assert.NotNull(config);
                Assert.NotNull(status);
            }
        }

        [Fact]
        public void ServiceUploadsTheProductFileAndFindsTheNewerRelease()
        {
            Machine.Clear();
            string secret = Store.NewSecret();
            Store.Post("pair", new { companyCode = Machine.Company, activationCode = Machine.Activation, credential = secret }, null);
            Settings settings = Store.Read();
            settings.SetSources(new List<string> { Machine.ProductFile("1;Arroz", "", "2;Feijão", "3;Café") });
            settings.SetCredential(secret);
            Store.Save(settings);

            string lockFile = Path.Combine(Machine.Root, "service.lock");
            // With --no-daemon the service stays in the started process, so Kill in the finally
            // block ends it.
            using (Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " MineRa.exe /service")
                       { UseShellExecute = false, WorkingDirectory = Machine.Bin }))
            {
                try
                {
                    // Until polls every 250 ms for up to 60 seconds.
                    Machine.Until(() => { using (RegistryKey status = Machine.Status())
                        return Convert.ToString(status.GetValue("Message")).EndsWith(" · Carga concluída. 3 produtos."); }, "A carga não foi informada.");
                    Machine.Until(() => { using (RegistryKey status = Machine.Status())
                        return Equals(status.GetValue("UpdateCheckResult"), "Consulta concluída"); }, "O canal não foi consultado.");
                    // The channel stages only 0.2.0, so that is the release the check must report.
                    using (RegistryKey status = Machine.Status()) Assert.Equal(Machine.Staged, status.GetValue("AvailableRelease"));
                }
                finally { service.Kill(); File.Delete(lockFile); }
            }
        }

        [Fact]
        public void UpdateDownloadsVerifiesAndRunsTheInstaller()
        {
            Machine.Clear();
            var progress = new List<string>();
            // The channel catalog names only the staged version, so asking for 0.3.0 is expected
            // to fail before anything is installed.
            Assert.Throws<InvalidDataException>(() => Updates.Install("0.3.0", progress.Add));
            // Waiting for the service needs the Service Control Manager, which Mono lacks.
            Assert.Throws<NotImplementedException>(() => Updates.Install(Machine.Staged, progress.Add));
            Assert.Contains("Baixando atualização: 100%", progress);
            Assert.Equal(Machine.Staged, Updates.InstalledVersion());
            // Once the staged version is installed, installing it again is expected to be refused.
            Assert.Throws<InvalidDataException>(() => Updates.Install(Machine.Staged, progress.Add));
        }
    }
}
