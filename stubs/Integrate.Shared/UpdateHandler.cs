// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers.
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Integrate.SharedFunctions
{
    public interface IUpdateHandler
    {
        void InstallTool(string app);
        Task RestoreBackup(string root, string app, string destination);
    }

    /// <summary>
    /// Installs a downloaded tool over its folder, keeping the old one as a backup.
    /// </summary>
    public class UpdateHandler : IUpdateHandler
    {
        private readonly Log _log;

        /// <summary>
        /// The controller is not needed here: callers stop the tool before installing it.
        /// </summary>
        public UpdateHandler(IMivabexServiceController controller, Log log)
        {
            _log = log;
        }

        public void InstallTool(string app)
        {
            var toolFolder = $@"C:\Mivabex\Integrate\Tools\{app}\";
            _log.LogMessage(nameof(UpdateHandler) + " : InstallTool", $"Installing {app}");
            if (Directory.Exists(Paths.Local(toolFolder)))
            {
                CopyFolder(toolFolder, $@"C:\Mivabex\Backups\{app}\");
            }
            CopyFolder($@"C:\Mivabex\Updates\{app}\", toolFolder);
            // A file unpacked from a zip loses its run bit on this machine.
            var executable = Paths.Local($@"{toolFolder}{app}.exe");
            if (Path.DirectorySeparatorChar == '/' && File.Exists(executable))
            {
                Process.Start(new ProcessStartInfo("chmod", $"+x \"{executable}\"") { UseShellExecute = false }).WaitForExit();
            }
        }

        public Task RestoreBackup(string root, string app, string destination)
        {
            return Task.Run(() =>
            {
                _log.LogMessage(nameof(UpdateHandler) + " : RestoreBackup", $"Restoring {app}");
                CopyFolder($@"{root}Backups\{app}\", destination);
            });
        }

        private static void CopyFolder(string source, string destination)
        {
            var from = Paths.Local(source);
            var to = Paths.Local(destination);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
