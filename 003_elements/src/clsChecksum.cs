using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace elements
{
    /// <summary>
    /// Checksums of files, folders, zip contents and strings, and the Authenticode signer of a
    /// file. Hashes are upper-case hex: SHA256 for file contents, MD5 for strings (so that a
    /// string checksum also gives a GUID).
    /// </summary>
    public class clsChecksum
    {
        /// <summary>
        /// One row per file of the folder (with subfolders when lbRecursive): filename (path
        /// relative to the folder) and hash.
        /// </summary>
        public static DataTable GetDataTableFromFolder(string lsFolder, bool lbRecursive)
        {
            DataTable loTable = new DataTable("checksum");
            loTable.Columns.Add("filename", typeof(string));
            loTable.Columns.Add("hash", typeof(string));

            string lsRoot = lsFolder.TrimEnd('\\', '/');
            foreach (string lsFile in Directory.GetFiles(lsRoot, "*", lbRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                DataRow loRow = loTable.NewRow();
                loRow["filename"] = lsFile.Substring(lsRoot.Length + 1).Replace("/", "\\");
                using (FileStream loStream = File.OpenRead(lsFile))
                {
                    loRow["hash"] = CreateChecksumFromStream(loStream);
                }
                loTable.Rows.Add(loRow);
            }
            return loTable;
        }

        /// <summary>
        /// Writes the checksums of all files in the zip beside it, as &lt;zip name&gt;.checksum (a
        /// DataSet XML with one table: filename, hash).
        /// </summary>
        public static void CreateChecksumFileFromZip(string lsZipPath)
        {
            DataTable loTable = new DataTable("checksum");
            loTable.Columns.Add("filename", typeof(string));
            loTable.Columns.Add("hash", typeof(string));

            using (Ionic.Zip.ZipFile loZip = Ionic.Zip.ZipFile.Read(lsZipPath))
            {
                foreach (Ionic.Zip.ZipEntry loEntry in loZip)
                {
                    if (loEntry.IsDirectory)
                    {
                        continue;
                    }
                    DataRow loRow = loTable.NewRow();
                    loRow["filename"] = loEntry.FileName.Replace("/", "\\");
                    using (Stream loStream = loEntry.OpenReader())
                    {
                        loRow["hash"] = CreateChecksumFromStream(loStream);
                    }
                    loTable.Rows.Add(loRow);
                }
            }

            DataSet loSet = new DataSet("checksums");
            loSet.Tables.Add(loTable);
            loSet.WriteXml(Path.ChangeExtension(lsZipPath, ".checksum"));
        }

        public static string CreateChecksumFromStream(Stream loStream)
        {
            using (SHA256 loSha = SHA256.Create())
            {
                return BitConverter.ToString(loSha.ComputeHash(loStream)).Replace("-", "");
            }
        }

        /// <summary>MD5 of the UTF-8 text, 32 hex characters.</summary>
        public static string CreateChecksumFromString(string lsValue)
        {
            using (MD5 loMd5 = MD5.Create())
            {
                return BitConverter.ToString(loMd5.ComputeHash(Encoding.UTF8.GetBytes(lsValue))).Replace("-", "");
            }
        }

        /// <summary>The first 32 hex characters of a checksum in GUID form (8-4-4-4-12).</summary>
        public static string CreateGuidFromChecksum(string lsChecksum)
        {
            return new Guid(lsChecksum.Substring(0, 32)).ToString();
        }

        /// <summary>
        /// Reads the Authenticode certificate of a signed file: thumbprint, subject (lsSignature)
        /// and its common name (lsSignatureName). lbSigned is false when the file carries no
        /// signature.
        /// </summary>
        public static void GetSignature(string lsFile, ref string lsThumbprint, ref string lsSignature, ref string lsSignatureName, ref bool lbSigned)
        {
            lbSigned = false;
            X509Certificate2 loCertificate;
            try
            {
                loCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(lsFile));
            }
            catch
            {
                return;
            }
            lsThumbprint = loCertificate.Thumbprint;
            lsSignature = loCertificate.Subject;
            lsSignatureName = loCertificate.GetNameInfo(X509NameType.SimpleName, false);
            lbSigned = true;
        }
    }
}
