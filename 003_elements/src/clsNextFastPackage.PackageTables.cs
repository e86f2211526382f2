using System;
using System.Data;
using System.IO;
using System.IO.Compression;

namespace elements
{
    // The package tables that clsTestResultY.GetResultTableX compares with the library: the files
    // and the registry of an MSIX or App-V package, and the registry of a systrace file.
    public partial class clsNextFastPackage
    {
        /// <summary>
        /// One row per file in the package (path, size, modifydate). Entry names are unescaped,
        /// the Root\ and VFS\ folders are dropped and the VFS folder tokens become the real
        /// folders, e.g. VFS/ProgramFilesX64/My%20App/app.exe gives %ProgramFiles%\My App\app.exe.
        /// </summary>
        public static DataTable ReadFileTableFromMSIX(string lsPackageFile)
        {
            DataTable loFiles = new DataTable();
            loFiles.Columns.Add("path", typeof(string));
            loFiles.Columns.Add("size", typeof(string));
            loFiles.Columns.Add("modifydate", typeof(string));

            using (ZipArchive archive = ZipFile.OpenRead(lsPackageFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.FullName.EndsWith("/")) { continue; }
                    string lsPath = Uri.UnescapeDataString(entry.FullName).Replace('/', '\\');
                    if (lsPath.StartsWith(@"Root\", StringComparison.OrdinalIgnoreCase)) { lsPath = lsPath.Substring(5); }
                    if (lsPath.StartsWith(@"VFS\", StringComparison.OrdinalIgnoreCase)) { lsPath = lsPath.Substring(4); }

                    DataRow loRow = loFiles.NewRow();
                    loRow["path"] = ConvertUnformattedInternalVirtualPathToRealPath(lsPath, "x64");
                    loRow["size"] = entry.Length.ToString();
                    loRow["modifydate"] = entry.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                    loFiles.Rows.Add(loRow);
                }
            }
            return loFiles;
        }

        /// <summary>
        /// The Registry.dat of an MSIX or App-V package as rows of path, name, value and type
        /// (readregistryfile). The hive roots MACHINE and USER\&lt;sid&gt; (with or without a
        /// leading REGISTRY\) become HKLM and HKCU. A package without Registry.dat gives no rows.
        /// </summary>
        public static DataTable ReadBinaryRegistryFile(string lsPackageFile)
        {
            string lsHiveFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".dat");
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(lsPackageFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.FullName.Equals("Registry.dat", StringComparison.OrdinalIgnoreCase)) { entry.ExtractToFile(lsHiveFile); }
                    }
                }
                if (!File.Exists(lsHiveFile))
                {
                    DataTable loEmpty = new DataTable();
                    foreach (string lsColumn in new[] { "path", "name", "value", "type" }) { loEmpty.Columns.Add(lsColumn, typeof(string)); }
                    return loEmpty;
                }

                DataTable loRegistry = readregistryfile(lsHiveFile);
                foreach (DataRow loRow in loRegistry.Rows)
                {
                    string lsPath = loRow["path"].ToString();
                    if (lsPath.StartsWith(@"REGISTRY\", StringComparison.OrdinalIgnoreCase)) { lsPath = lsPath.Substring(9); }
                    if (lsPath.Equals("MACHINE", StringComparison.OrdinalIgnoreCase) || lsPath.StartsWith(@"MACHINE\", StringComparison.OrdinalIgnoreCase))
                    {
                        lsPath = "HKLM" + lsPath.Substring(7);
                    }
                    else if (lsPath.StartsWith(@"USER\", StringComparison.OrdinalIgnoreCase))
                    {
                        int liSid = lsPath.IndexOf('\\', 5);
                        lsPath = "HKCU" + (liSid < 0 ? "" : lsPath.Substring(liSid));
                    }
                    loRow["path"] = lsPath;
                }
                return loRegistry;
            }
            finally
            {
                try { File.Delete(lsHiveFile); } catch { }
            }
        }

        /// <summary>
        /// The registry tables of a systrace file (ReadFileTableFromSystrace), whose "name" holds
        /// the key and the value name in one, split into path, name and value, e.g.
        /// HKEY_LOCAL_MACHINE\SOFTWARE\...\Uninstall\App\DisplayVersion gives the path ...\App
        /// and the name DisplayVersion.
        /// </summary>
        public static DataTable ReadRegistryTableFromSystrace(string lsSystraceFile)
        {
            DataTable loRegistry = new DataTable();
            loRegistry.Columns.Add("path", typeof(string));
            loRegistry.Columns.Add("name", typeof(string));
            loRegistry.Columns.Add("value", typeof(string));

            foreach (DataTable loTable in ReadFileTableFromSystrace(lsSystraceFile).Tables)
            {
                if (!loTable.TableName.ToLower().Contains("registry")) { continue; }
                foreach (DataRow loRow in loTable.Rows)
                {
                    string lsName = loRow["name"].ToString();
                    int liCut = lsName.LastIndexOf('\\');
                    DataRow loNewRow = loRegistry.NewRow();
                    loNewRow["path"] = liCut < 0 ? "" : lsName.Substring(0, liCut);
                    loNewRow["name"] = lsName.Substring(liCut + 1);
                    loNewRow["value"] = loTable.Columns.Contains("value") ? loRow["value"].ToString() : "";
                    loRegistry.Rows.Add(loNewRow);
                }
            }
            return loRegistry;
        }
    }
}
