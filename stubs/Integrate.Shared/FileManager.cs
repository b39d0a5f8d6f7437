// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers.
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace Integrate.SharedFunctions
{
    public interface IFileManager
    {
        bool DoesFileExist(string path);
        bool DoesDirectoryExist(string path);
        void DeleteFile(string path);
        void DeleteDirectory(string path, bool recursive);
        Task DownloadFilesAsync(string url, bool overwrite, string folder);
        void UnzipFiles(string archive, string folder);
    }

    /// <summary>
    /// File, download and archive work on Windows paths, mapped to this machine's.
    /// </summary>
    public class FileManager : IFileManager
    {
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly Log _log;

        public FileManager(Log log)
        {
            _log = log;
        }

        public bool DoesFileExist(string path)
        {
            return File.Exists(Paths.Local(path));
        }

        public bool DoesDirectoryExist(string path)
        {
            return Directory.Exists(Paths.Local(path));
        }

        public void DeleteFile(string path)
        {
            File.Delete(Paths.Local(path));
        }

        public void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(Paths.Local(path), recursive);
        }

        /// <summary>
        /// Saves the body of a GET in the folder, under the URL's last segment.
        /// </summary>
        public async Task DownloadFilesAsync(string url, bool overwrite, string folder)
        {
            var localFolder = Paths.Local(folder);
            Directory.CreateDirectory(localFolder);
            var target = Path.Combine(localFolder, Path.GetFileName(new Uri(url).LocalPath));
            _log.DebugLogMessage(nameof(FileManager) + " : DownloadFilesAsync", $"Downloading {url} to {target}");
            using (var response = await _httpClient.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                using (var file = new FileStream(target, overwrite ? FileMode.Create : FileMode.CreateNew))
                {
                    await response.Content.CopyToAsync(file);
                }
            }
        }

        /// <summary>
        /// Extracts every entry into the folder, replacing files that are there.
        /// </summary>
        public void UnzipFiles(string archive, string folder)
        {
            var localFolder = Paths.Local(folder);
            using (var zip = ZipFile.OpenRead(Paths.Local(archive)))
            {
                foreach (var entry in zip.Entries)
                {
                    var target = Path.Combine(localFolder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name.Length > 0)
                    {
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }
    }
}
