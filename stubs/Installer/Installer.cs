// Stand-in for the product's installer, which is not part of this code. Staged in the update
// channel as "Brivelix-Sincronizador-<version>-x64.exe" and run with "/S", it only records the
// version in its own file name as the installed one, as the real installer's uninstall entry does.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Brivelix.Sync.Stubs
{
    static class Installer
    {
        static int Main(string[] args)
        {
            Match name = Regex.Match(Path.GetFileName(typeof(Installer).Assembly.Location), @"-([0-9.]+)-x64\.exe$");
            if (args.Length != 1 || args[0] != "/S" || !name.Success) return 2;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MineRa"))
                key.SetValue("DisplayVersion", name.Groups[1].Value);
            return 0;
        }
    }
}
