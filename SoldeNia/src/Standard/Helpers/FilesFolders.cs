using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SoldeNia.Standard.Helpers
{
    public static class FilesFolders
    {
        /// <summary>
        /// The file called name (with extension, which starts with its dot) in directory. When
        /// numbered is false the plain name is used if no such file exists yet; otherwise, or when
        /// it exists, the first of name_1, name_2 … that does not exist.
        /// </summary>
        public static FileInfo FileWithSeqNum(string name, string directory, string extension, bool numbered)
        {
            var file = new FileInfo(Path.Combine(directory, name + extension));
            if (!numbered && !file.Exists)
            {
                return file;
            }

            for (int i = 1; ; i++)
            {
                file = new FileInfo(Path.Combine(directory, $"{name}_{i}{extension}"));
                if (!file.Exists)
                {
                    return file;
                }
            }
        }

        /// <summary>
        /// Fills the date and time fields of a file name template, as the program writes them:
        /// ${yyyy}, ${MM}, ${dd}, ${HH}, ${mm}, ${ss}, ${fff} become the present time in that
        /// format. Other fields stay as they are.
        /// </summary>
        public static string ParseFilename(string template)
        {
            var now = DateTime.Now;
            return Regex.Replace(template, @"\$\{([yMdHhmsf]+)\}", m => now.ToString(m.Groups[1].Value.Length == 1 ? "%" + m.Groups[1].Value : m.Groups[1].Value));
        }

        /// <summary>
        /// The full paths of every folder below directory, at any depth.
        /// </summary>
        public static IEnumerable<string> GetAllDirectories(string directory)
        {
            return Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories);
        }
    }
}
