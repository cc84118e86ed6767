/*
 * Writes the plug-in's small save-side files so that a crash mid-write leaves either the old file
 * or the new one, never a half-written file: the lines go to a temporary file beside the target,
 * which then replaces it.
 */
using System.Collections.Generic;
using System.IO;

namespace MelvoDex
{
    internal static class SaveDataFile
    {
        internal static void WriteAllLinesAtomic(string path, IEnumerable<string> lines)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string temporary = path + ".tmp";
            File.WriteAllLines(temporary, lines);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
