// Stand-in for the ZetaLongPaths library (long-path file helpers, not served on NuGet here).
// Only the members that 003_elements calls, each handed on to System.IO.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ZetaLongPaths
{
    public class ZlpFileInfo
    {
        private readonly FileInfo fi;
        public ZlpFileInfo(string path) { fi = new FileInfo(path); }
        public string FullName => fi.FullName;
        public string Name => fi.Name;
        public string Extension => fi.Extension;
        public string NameWithoutExtension => Path.GetFileNameWithoutExtension(fi.Name);
        public long Length => fi.Length;
        public bool Exists => fi.Exists;
        public DateTime LastWriteTime => fi.LastWriteTime;
        public void CopyTo(string destination, bool overwrite) { fi.CopyTo(destination, overwrite); }
        public void CopyTo(ZlpFileInfo destination, bool overwrite) { fi.CopyTo(destination.FullName, overwrite); }
        public override string ToString() => FullName;
    }

    public class ZlpDirectoryInfo
    {
        private readonly DirectoryInfo di;
        public ZlpDirectoryInfo(string path) { di = new DirectoryInfo(path); }
        public string FullName => di.FullName;
        public string Name => di.Name;
        public bool Exists => Directory.Exists(di.FullName);
        public void Create() { di.Create(); }
        public ZlpFileInfo[] GetFiles() => ZlpIOHelper.GetFiles(FullName);
        public ZlpFileInfo[] GetFiles(string pattern) => ZlpIOHelper.GetFiles(FullName, pattern);
        public ZlpFileInfo[] GetFiles(string pattern, SearchOption option) => ZlpIOHelper.GetFiles(FullName, pattern, option);
        public ZlpFileInfo[] GetFiles(SearchOption option) => ZlpIOHelper.GetFiles(FullName, option);
        public ZlpDirectoryInfo[] GetDirectories() => ZlpIOHelper.GetDirectories(FullName, "*");
        public ZlpDirectoryInfo[] GetDirectories(SearchOption option) => ZlpIOHelper.GetDirectories(FullName, option);
        public ZlpDirectoryInfo[] GetDirectories(string pattern, SearchOption option) => ZlpIOHelper.GetDirectories(FullName, pattern, option);
        public override string ToString() => FullName;
    }

    public static class ZlpIOHelper
    {
        public static ZlpFileInfo[] GetFiles(string path) => GetFiles(path, "*", SearchOption.TopDirectoryOnly);
        public static ZlpFileInfo[] GetFiles(string path, string pattern) => GetFiles(path, pattern, SearchOption.TopDirectoryOnly);
        public static ZlpFileInfo[] GetFiles(string path, SearchOption option) => GetFiles(path, "*", option);
        // As in the library, a missing folder lists nothing (no exception).
        public static ZlpFileInfo[] GetFiles(string path, string pattern, SearchOption option) =>
            Directory.Exists(path) ? Directory.GetFiles(path, pattern, option).Select(f => new ZlpFileInfo(f)).ToArray() : new ZlpFileInfo[0];
        public static ZlpDirectoryInfo[] GetDirectories(string path, string pattern) => GetDirectories(path, pattern, SearchOption.TopDirectoryOnly);
        public static ZlpDirectoryInfo[] GetDirectories(string path, SearchOption option) => GetDirectories(path, "*", option);
        public static ZlpDirectoryInfo[] GetDirectories(string path, string pattern, SearchOption option) =>
            Directory.Exists(path) ? Directory.GetDirectories(path, pattern, option).Select(d => new ZlpDirectoryInfo(d)).ToArray() : new ZlpDirectoryInfo[0];
        public static void CreateDirectory(string path) { Directory.CreateDirectory(path); }
        public static bool DirectoryExists(string path) => Directory.Exists(path);
        public static bool FileExists(string path) => File.Exists(path);
        public static void DeleteFile(string path) { if (File.Exists(path)) File.Delete(path); }
        public static void DeleteDirectory(string path, bool recursive) { if (Directory.Exists(path)) Directory.Delete(path, recursive); }
        public static void CopyFile(string source, string destination, bool overwrite) { File.Copy(source, destination, overwrite); }
        public static void MoveFile(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }
        public static void MoveDirectory(string source, string destination, bool overwrite)
        {
            if (overwrite && Directory.Exists(destination)) Directory.Delete(destination, true);
            Directory.Move(source, destination);
        }
        public static void WriteAllText(string path, string text, Encoding encoding) { File.WriteAllText(path, text, encoding); }
        public static void WriteAllBytes(string path, byte[] bytes) { File.WriteAllBytes(path, bytes); }
    }

    public static class ZlpPathHelper
    {
        public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
        public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
        public static string GetFileNameFromFilePath(string path) => Path.GetFileName(path);
        public static string GetDirectoryPathNameFromFilePath(string path) => Path.GetDirectoryName(path);
        public static string GetDirectory(string path) => Path.GetDirectoryName(path);
    }

    public static class ZlpExtensions
    {
        /// <summary>Replaces every occurrence of oldValue, compared as the comparison says.</summary>
        public static string Replace(string text, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldValue)) return text;
            var sb = new StringBuilder();
            int start = 0, at;
            while ((at = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                sb.Append(text, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return sb.Append(text, start, text.Length - start).ToString();
        }
    }
}
