/*
 * Builds an AppLocker package: a deploy.xml that only registers and removes an Uninstall detection
 * key, plus snapshot files and an applocker.xml placed in FinalZipPath. The testingitem row in
 * FastWrapperParameterTable names the test run. ReadAllMetaDataFromInstallerFile copies that run's
 * .xmlsnapshot file from SnapshotPath, and SaveToFile turns its .xmlsnapshotenhanced file into
 * applocker.xml through clsTestResult.getAppLockerXML. CopyAllFilesFromUploadedToFinalZip unpacks
 * the setup archive at DeliveriesSetupPath into the same folder, leaving out deploy.xml.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Ionic.Zip;
using System.Security.Principal;
using System.Linq;
using System.Xml;
using System.Net.Http;
using System.Security.Permissions;
using ZetaLongPaths;

using Newtonsoft.Json.Linq;


using System.Net.Http.Headers;
using System.Web.UI;
using System.Drawing.Imaging;

namespace elements
{
    public class clsNextFastPackageAppLocker : clsNextFastPackage
    {
        /// <summary>
        /// Used for both element text and the double-quoted attribute values below, since
        /// SecurityElement.Escape also encodes quote characters.
        /// </summary>
        private static string EscapeXml(string lsValue)
        {
            return System.Security.SecurityElement.Escape(lsValue ?? "");
        }

        /// <summary>
        /// All content is generated from properties. The install tasks write four values under
        /// Uninstall\&lt;UninstallKey&gt;, uninstall removes that key, and a fixed repair section
        /// aborts with exit code 0. A LoadXml failure is ignored, leaving Deploy as a new empty
        /// document.
        /// </summary>
        public override void CreateDeployXML()
        {
            StringBuilder lsb = new StringBuilder();

            lsb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            lsb.AppendLine(@"<?xml-stylesheet type=""text/xsl"" href=""deploy.xsl""?>");
            lsb.AppendLine(@"<deploy xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""deploy.xsd"">");
            lsb.AppendLine(@"<metadata>");
            lsb.AppendLine(@" <productname>" + EscapeXml(this.Product) + "</productname>");
            lsb.AppendLine(@" <productversion>" + EscapeXml(this.Version) + "</productversion>");
            lsb.AppendLine(@" <productcode>" + EscapeXml(this.UninstallKey) + "</productcode>");
            lsb.AppendLine(@" <manufacturer>" + EscapeXml(this.Manufacturer) + "</manufacturer>");

            lsb.AppendLine(@" <packager>fentatia</packager>");
            lsb.AppendLine(@" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            lsb.AppendLine(@" <type>applocker</type>");
            lsb.AppendLine(@" <releaseversion>" + EscapeXml(this.ReleaseName) + "</releaseversion>");



            if (this.Languages != "") lsb.AppendLine(@"    <languages>" + EscapeXml(this.Languages) + "</languages>");
            lsb.AppendLine(@" <architecture>" + EscapeXml(this.ArchitectureAsString) + "</architecture>");

            if (this.MainInstallFolderx86 != "") lsb.AppendLine(@"    <maininstallfolderx86>" + EscapeXml(this.MainInstallFolderx86) + "</maininstallfolderx86>");
            if (this.MainInstallFolderx64 != "") lsb.AppendLine(@"    <maininstallfolderx64>" + EscapeXml(this.MainInstallFolderx64) + "</maininstallfolderx64>");
            if (this.MainInstallExe != "") lsb.AppendLine(@"    <maininstallexe>" + EscapeXml(this.MainInstallExe) + "</maininstallexe>");

            lsb.AppendLine(@"</metadata>");
            lsb.AppendLine(@"  <install>");
            lsb.AppendLine(@"    <tasks>");
            // DisplayName joins manufacturer and product with one space, e.g. Maker and Tool give
            // "Maker Tool"; with an empty manufacturer it begins with a space.
            lsb.AppendLine(@"<addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + EscapeXml(UninstallKey) + @""" name=""DisplayName"" value=""" + EscapeXml(Manufacturer) + " " + EscapeXml(Product) + @""" type=""REG_SZ"" />");
            lsb.AppendLine(@"<addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + EscapeXml(UninstallKey) + @""" name=""DisplayVersion"" value=""" + EscapeXml(ReleaseName) + @""" type=""REG_SZ"" />");
            lsb.AppendLine(@"<addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + EscapeXml(UninstallKey) + @""" name=""Publisher"" value=""" + EscapeXml(this.Manufacturer) + @""" type=""REG_SZ"" />");
            // SystemComponent is written as REG_DWORD 1, unlike the string values above.
            lsb.AppendLine(@"<addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + EscapeXml(UninstallKey) + @""" name=""SystemComponent"" value=""1"" type=""REG_DWORD"" />");
            lsb.AppendLine(@"    </tasks>");
            
            
            lsb.AppendLine(@"  </install>");
            lsb.AppendLine(@"  <uninstall>");
            lsb.AppendLine(@"    <tasks>");
            // The verbatim string ends the path with a backslash after the key, so the value reads
            // ...\Uninstall\<key>\ .
            lsb.AppendLine(@"<removeregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + EscapeXml(UninstallKey) + @"\"" />");
            lsb.AppendLine(@"    </tasks>");
            
            lsb.AppendLine(@"  </uninstall>");
            
            lsb.AppendLine(@"<repair>");
            lsb.AppendLine(@"<tasks>");
            lsb.AppendLine(@"<abort exitcode=""0"" />");
            lsb.AppendLine(@"</tasks>");
            lsb.AppendLine(@"</repair>");
            lsb.AppendLine(@"</deploy>");
            clsNextFastPackage.writeToLogFile("writing applocker " + lsb.ToString()); 
            try
            {
                this.Deploy = new XmlDocument();
                this.Deploy.LoadXml(lsb.ToString());
            }
            catch { }
        }
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            // ZipFile.Read opens the archive, and the using block disposes it after all entries
            // are processed.
            using (ZipFile zip = ZipFile.Read(DeliveriesSetupPath))
            {
                

                foreach (ZipEntry ineandei in zip)
                {
                    // The test is a case-insensitive substring match on the full entry path, so
                    // any entry whose path contains deploy.xml is skipped, e.g. sub/Deploy.XML or
                    // deploy.xml.bak.
                    if (!ineandei.FileName.ToLower().Contains("deploy.xml"))
                    {
                        try
                        {
                            clsNextFastPackage.writeToLogFile("adding file " + Path.GetFileName(ineandei.FileName));



                            // Each entry is extracted into memory and written to FinalZipPath
                            // under its bare file name. Folder structure is therefore flattened,
                            // and a later entry with the same name overwrites an earlier one
                            // through FileMode.Create. Entries that fail, such as folder entries
                            // with an empty file name, are skipped by the catch.
                            MemoryStream fileStream = new MemoryStream();
                            ineandei.Extract(fileStream); //write into the memorystream
                            fileStream.Seek(0, SeekOrigin.Begin); //reset the stream

                            using (var file = new FileStream(FinalZipPath + "\\" + Path.GetFileName(ineandei.FileName), FileMode.Create, FileAccess.Write))
                                fileStream.CopyTo(file); //write to the hard disk
                        }
                        catch { }

                    }
                }
            }



        }

        public override void ReadAllMetaDataFromInstallerFile()
        {
       
            clsNextFastPackage.writeToLogFile("applocker readallmetadatafrominstallerfile");
            string lsRowCount = "applocker parametertable has ";
            int liRowCount = FastWrapperParameterTable.Rows.Count;
            clsNextFastPackage.writeToLogFile(lsRowCount + liRowCount.ToString());
            foreach (DataRow lrParameter in FastWrapperParameterTable.Rows)
            {
                foreach (DataColumn lcParameter in FastWrapperParameterTable.Columns)
                    clsNextFastPackage.writeToLogFile("applocker parameter: " + lcParameter.ColumnName + "=" + lrParameter[lcParameter.ColumnName].ToString());
            }



            string lsTestingItem = "";

            // Select filters rows with a DataTable expression. If several rows match, the last
            // parameter0 wins; with none, lsTestingItem stays empty.
            foreach (DataRow lrResult in FastWrapperParameterTable.Select("type='wizfastmeta' and name='testingitem'"))
            {
                lsTestingItem = lrResult["parameter0"].ToString();
            }


            string lsTestingSnapshot = "";
            foreach (ZlpFileInfo lzUploadFile in ZlpIOHelper.GetFiles(this.SnapshotPath, "*.*"))
            {
                // Matching is by substring on the lowercased name, and the last hit wins. A name
                // ending in .xmlsnapshotenhanced also contains .xmlsnapshot, so which of the two
                // is copied depends on enumeration order. With an empty testing item, any snapshot
                // file matches.
                if (lzUploadFile.Name.ToLower().Contains(lsTestingItem.ToLower() + ".xmlsnapshot"))
                {
                    lsTestingSnapshot = lzUploadFile.FullName;
                }
            }
            clsNextFastPackage.writeToLogFile("testingitem is " + lsTestingItem);
            clsNextFastPackage.writeToLogFile("lsTestingSnapshot is " + lsTestingSnapshot);

            try
            {
                // Overwrites an existing copy. If no snapshot was found, the empty source path
                // makes File.Copy throw, and the catch skips the copy.
                File.Copy(lsTestingSnapshot, FinalZipPath + "\\" + ZlpPathHelper.GetFileNameFromFilePath(lsTestingSnapshot), true);
            }
            catch { }


            

        }

        /// <summary>
        /// Logs the parameter table, finds the same testing item as
        /// ReadAllMetaDataFromInstallerFile and writes applocker.xml into FinalZipPath. It returns
        /// true whenever it completes; exceptions from getAppLockerXML or the write are not caught
        /// here.
        /// </summary>
        public override bool SaveToFile(string lsTargetFile, DataTable loParameterTable)
        {

            foreach (DataRow lrParameter in this.FastWrapperParameterTable.Rows)
            {
                foreach (DataColumn lcParameter in this.FastWrapperParameterTable.Columns)
                    clsNextFastPackage.writeToLogFile("create applocker parameter: " + lcParameter.ColumnName + "=" + lrParameter[lcParameter.ColumnName].ToString() );
            }


            string lsTestingItem = "";

            foreach (DataRow lrResult in this.FastWrapperParameterTable.Select("type='wizfastmeta' and name='testingitem'"))
            {
                lsTestingItem = lrResult["parameter0"].ToString();
            }


            string lsTestingSnapshot = "";
            foreach (ZlpFileInfo lzUploadFile in ZlpIOHelper.GetFiles(this.SnapshotPath, "*.*"))
            {
                if (lzUploadFile.Name.ToLower().Contains(lsTestingItem.ToLower() + ".xmlsnapshot"))
                {
                    lsTestingSnapshot = lzUploadFile.FullName;
                }
            }

            string lsTestingSnapshotEnhanced = "";
            foreach (ZlpFileInfo lzUploadFile in ZlpIOHelper.GetFiles(this.SnapshotPath, "*.*"))
            {
                // Only the .xmlsnapshotenhanced file is passed on; with an empty testing item, the
                // last enhanced file in the folder is used.
                if (lzUploadFile.Name.ToLower().Contains(lsTestingItem.ToLower() + ".xmlsnapshotenhanced"))
                {
                    lsTestingSnapshotEnhanced = lzUploadFile.FullName;
                }
            }



            clsNextFastPackage.writeToLogFile("testingsnapshot is " + lsTestingSnapshot);
            clsNextFastPackage.writeToLogFile("testingsnapshotenhanced is " + lsTestingSnapshotEnhanced);

          
            string lsApplocker = clsTestResult.getAppLockerXML(lsTestingSnapshotEnhanced, this.Manufacturer + " " + this.Product + " " + this.ReleaseName);
            File.WriteAllText(this.FinalZipPath + "\\applocker.xml", lsApplocker);


        return true;

         

        }

    }
}
