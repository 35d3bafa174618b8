using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivelix.Sync.Tests
{
    /// <summary>
    /// This test run's machine: its own registry folder, made by /init, and the stand-in server of
    /// stubs/ on the address that MineRa.exe.config names, with release 0.2.0 staged in its channel.
    /// </summary>
    static class Machine
    {
        internal const string Company = "1234", Activation = "ABCD", Staged = "0.2.0";
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, Root;
        static readonly Process server;
        static readonly BlockingCollection<Action> windowWork = new BlockingCollection<Action>();

        static Machine()
        {
            Root = Path.Combine(Path.GetTempPath(), "minera-tests-" + Guid.NewGuid().ToString("N"));
            // Set before the first registry access; the child processes inherit it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Root, "registry")).FullName);
            // Updates.Install keeps its download under the Program Files folder, which is "" under Mono.
            Environment.CurrentDirectory = Root;
            string channel = Directory.CreateDirectory(Path.Combine(Root, "channel")).FullName;
            File.Copy(Path.Combine(Bin, "Installer.exe"), Path.Combine(channel, "Brivelix-Sincronizador-" + Staged + "-x64.exe"));
            server = Start("SyncServer.exe", "http://127.0.0.1:3002/ " + Company + " " + Activation + " " + channel);
            AppDomain.CurrentDomain.DomainUnload += delegate { server.Kill(); };
            for (int tries = 0; ; tries++)
            {
                try { using (new TcpClient("127.0.0.1", 3002)) break; }
                catch (SocketException) { if (tries == 100) throw; Thread.Sleep(100); }
            }
            Clear();
            var windows = new Thread(delegate() { foreach (Action work in windowWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            windows.SetApartmentState(ApartmentState.STA);
            windows.Start();
        }

        internal static Process Start(string program, string arguments)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + arguments)
                { UseShellExecute = false, WorkingDirectory = Bin });
        }

        internal static int Run(string program, string arguments)
        {
            using (Process process = Start(program, arguments))
            {
                Assert.True(process.WaitForExit(60000), program + " " + arguments + " não terminou.");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// A machine as the installer leaves it: no settings, no status, no update installed.
        /// </summary>
        internal static void Clear()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Brivelix", false);
            Registry.LocalMachine.DeleteSubKeyTree(Updates.UninstallKey, false);
            Assert.Equal(0, Run("MineRa.exe", "/init"));
        }

        internal static RegistryKey Status() { return Registry.LocalMachine.OpenSubKey(Store.Root + @"\Status", true); }

        /// <summary>
        /// A product file with the given lines, written long enough ago that the service takes it.
        /// </summary>
        internal static string ProductFile(params string[] lines)
        {
            string path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
            return path;
        }

        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Runs the action on the one window thread of the test run: Mono's Windows Forms hands
        /// an await back to the first thread that showed a window.
        /// </summary>
        internal static void OnWindowThread(Action action)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                windowWork.Add(delegate { try { action(); } catch (Exception error) { failure = error; } done.Set(); });
                done.Wait();
            }
            if (failure != null) throw new AggregateException(failure);
        }

        /// <summary>
        /// Starts the task and pumps messages until it ends, closing each message box that it shows.
        /// </summary>
        internal static void Await(Func<Task> start)
        {
            using (var closer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                closer.Tick += delegate {
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                        if (open.Modal) open.Close();
                };
                closer.Start();
                Task task = start();
                while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(20); }
                task.GetAwaiter().GetResult();
            }
        }

        internal static void Until(Func<bool> condition, string what)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(60); !condition(); Thread.Sleep(250))
                Assert.True(DateTime.UtcNow < end, what);
        }
    }
}
