// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers.
using System;
using System.IO;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Maps a Windows path to this machine's: unchanged on Windows, elsewhere the drive letter is
    /// dropped and backslashes turned, as Mono does when it starts a program.
    /// </summary>
    public static class Paths
    {
        public static string Local(string path)
        {
            if (Path.DirectorySeparatorChar == '\\' || string.IsNullOrEmpty(path))
            {
                return path;
            }
            if (path.Length > 1 && path[1] == ':')
            {
                path = path.Substring(2);
            }
            return path.Replace('\\', '/');
        }
    }

    /// <summary>
    /// Appends one line per call to C:\Mivabex\Logs\{serviceName}.log.
    /// </summary>
    public class Log
    {
        private static readonly object _fileLock = new object();
        private readonly string _serviceName;
        private readonly string _version;
        private readonly string _path;
        private bool _debug;

        public Log(string serviceName, string version)
        {
            _serviceName = serviceName;
            _version = version;
            _path = Paths.Local($@"C:\Mivabex\Logs\{serviceName}.log");
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public void LogMessage(string source, string message)
        {
            Write("INFO", source, message);
        }

        public void LogError(string source, string message)
        {
            Write("ERROR", source, message);
        }

        /// <summary>
        /// Written only while debug is on.
        /// </summary>
        public void DebugLogMessage(string source, string message)
        {
            if (_debug)
            {
                Write("DEBUG", source, message);
            }
        }

        private void Write(string level, string source, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {_serviceName} {_version} {source}: {message}{Environment.NewLine}";
            lock (_fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.AppendAllText(_path, line);
            }
        }
    }
}

namespace Integrate.SharedFunctions.Exceptions
{
    public class MivabexException : Exception
    {
        public MivabexException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class MivabexServiceException : MivabexException
    {
        public MivabexServiceException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
