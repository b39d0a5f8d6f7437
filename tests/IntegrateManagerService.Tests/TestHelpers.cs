/*
 * Gives every test class the same socket client, polling wait, process check, file cleanup and the
 * copying of the updater and service executables. Paths are written in Windows form and passed
 * through Paths.Local before use. The assembly attribute turns off xUnit's parallel runs, as the
 * classes share files, process names and the PATH variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Integrate.SharedFunctions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegrateManagerService.Tests
{
    /// <summary>
    /// Socket client, waits and paths shared by the tests; everything lives under /Mivabex here.
    /// </summary>
    static class TestHelpers
    {
        public const string SettingsFolder = @"C:\Mivabex\Integrate\Settings\";
        /// <summary>
        /// One log shared by every test.
        /// </summary>
        public static readonly Log Log = new Log("IntegrateManagerService.Tests", "test");
        /// <summary>
        /// Found once, at type initialization, by walking up from the test binaries.
        /// </summary>
        public static readonly string Stubs = FindStubs();

        /// <summary>
        /// Sends one message and returns the reply, or null when none comes.
        /// </summary>
        public static string Send(int port, string message)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                // ASCII both ways: any non-ASCII character in a message or reply becomes a
                // question mark.
                var bytes = Encoding.ASCII.GetBytes(message);
                stream.Write(bytes, 0, bytes.Length);
                // Set before the read: with no reply in 5 seconds the read throws IOException,
                // which gives null below.
                stream.ReadTimeout = 5000;
                // Only the bytes of a single Read are returned, at most 65536.
                var buffer = new byte[65536];
                try
                {
                    // A server that closes without writing gives zero bytes and so an empty
                    // string, not null.
                    return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                }
                catch (IOException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Polls the condition; a refused connection counts as not yet.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            // Tried before the first sleep, so a condition already true returns at once; with the
            // default ten seconds and 100 ms sleeps that is about 100 tries before false.
            while (!Try(condition))
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private static bool Try(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (SocketException)
            {
                // Only SocketException counts as not yet; any other exception from the condition
                // propagates.
                return false;
            }
        }

        public static bool IsRunning(string name)
        {
            // Matches by process name, so any process of that name on the machine counts.
            return Process.GetProcessesByName(name).Length > 0;
        }

        /// <summary>
        /// Puts the stand-in services first on PATH, where the controller looks for them.
        /// </summary>
        public static void UseStandInServices()
        {
            var services = Path.Combine(Stubs, "services");
            var path = Environment.GetEnvironmentVariable("PATH");
            // Checked so the repeated calls from each test instance add the folder only once.
            if (!path.StartsWith(services))
            {
                Environment.SetEnvironmentVariable("PATH", services + Path.PathSeparator + path);
            }
        }

        /// <summary>
        /// Installs the stand-in updater where the code starts it.
        /// </summary>
        public static void InstallUpdater()
        {
            var target = Paths.Local(@"C:\Mivabex\Integrate\Tools\ManagerUpdater\ManagerUpdater.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Overwrites a copy left from an earlier test.
            File.Copy(Path.Combine(Stubs, "ManagerUpdater.exe"), target, true);
        }

        public static string ReadUpdaterLog()
        {
            var path = Paths.Local(@"C:\Mivabex\Logs\ManagerUpdater.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void Delete(params string[] windowsPaths)
        {
            foreach (var windowsPath in windowsPaths)
            {
                var path = Paths.Local(windowsPath);
                // Folders are removed recursively; File.Delete then runs on the same path as well.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                File.Delete(path);
            }
        }

        private static string FindStubs()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // The stubs/services folder must exist at or above the binaries' folder; otherwise
            // Parent reaches null at the root and FullName throws.
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "services")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "stubs");
        }
    }
}
