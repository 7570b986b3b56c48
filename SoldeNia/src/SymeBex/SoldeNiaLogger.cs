using System;
using System.IO;
using System.Threading.Tasks;
using SymeBex.Interfaces;

namespace SymeBex
{
    /// <summary>
    /// The program's shared log: each call appends one line to a text file, by default
    /// ./log/SoldeNia.log. Writes are taken one at a time, so lines from several threads do not
    /// mix.
    /// </summary>
    public class SoldeNiaLogger : ILogger
    {
        private static readonly Lazy<SoldeNiaLogger> instance = new(() => new SoldeNiaLogger());
        private static readonly FileInfo DefaultFile = new FileInfo(Path.Combine(".", "log", "SoldeNia.log"));
        private readonly object sync = new();

        public static SoldeNiaLogger Instance => instance.Value;

        public Task LogAsync(string data) => LogAsync(data, DefaultFile);

        public Task LogAsync(string data, FileInfo file)
        {
            Append(data, file.FullName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Appends the line to the file of that name in the directory, which is made when missing.
        /// </summary>
        public void Write(string data, string fileName, string directory)
        {
            Append(data, Path.Combine(directory, fileName));
        }

        private void Append(string data, string path)
        {
            lock (sync)
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.AppendAllText(path, data + Environment.NewLine);
            }
        }
    }
}
