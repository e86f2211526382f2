/*
 * Reads product metadata from the first executable found in ExtractedPath and prepares an empty
 * output folder. ReadAllMetaDataFromInstallerFile reads the file's version resource fields. A
 * dotted number in the file name can override the version, and the name or the executable header
 * can mark the package x64. Non-empty values are then copied onto the inherited properties, and
 * Version is derived from ReleaseName last. SaveToFile only resets FinalPath. UninstallKey holds a
 * braced, upper-case GUID created for each instance.
 */
using System;

namespace elements
{
    public class clsNextFastPackageBasic : clsNextFastPackage
    {
        /// <summary>
        /// Starts as a fresh GUID per instance, braced and upper-case. The getter only regenerates
        /// it when it was set to an empty string, so setting null leaves it null.
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
        public override string UninstallKey
        {
            get
            {
                if (this.csUninstallKey == "")
                {
                    this.csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }

                return this.csUninstallKey;
            }
            set
            {
                this.csUninstallKey = value;
            }
        }

        public override void ReadAllMetaDataFromInstallerFile()
        {
            clsString zcl = new clsString();
            // Only *.exe files lying directly in ExtractedPath are listed. With none, the loop
            // body never runs and no property changes.
            string[] lsaFiles = System.IO.Directory.GetFiles(ExtractedPath, "*.exe");
            foreach (string lsFile in lsaFiles)
            {
                string lsProduct = "";
                string lsManufacturer = "";
                string lsVersion = "";
                string lsCopyright = "";
                string lsDescription = "";
                string lsArchitecture = "";
                try
                {
                    try
                    {
                        // Each field is read in its own try, so a null field that throws on
                        // ToString only leaves that one value empty instead of losing the others.
                        System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(lsFile);


                        try { lsProduct = clsString.FlattenProduct(myFileVersionInfo.ProductName.ToString().Trim()); } catch { }
                        try { lsManufacturer = clsString.FlattenManufacturer(myFileVersionInfo.CompanyName.ToString().Trim()); } catch { }
                        try
                        {
                            lsVersion = myFileVersionInfo.ProductVersion.ToString().Trim();
                            lsVersion = lsVersion.Replace(",", ".");
                            lsVersion = lsVersion.Replace(" ", "");

                        }
                        catch { }


                        try { lsCopyright = myFileVersionInfo.LegalCopyright.ToString().Trim(); } catch { }
                        try { lsDescription = myFileVersionInfo.FileDescription.ToString().Trim(); } catch { }
                    }
                    catch
                    {

                    }
                }
                catch { }


                try
                {
                    string pattern = @"\d+(\.\d+)+";
                    // Takes the first run of dotted numbers in the file name; for example
                    // "setup_2.5.1_x64" gives "2.5.1", which wins over ProductVersion. With no
                    // match, indexing [0] throws and the catch keeps the resource version.
                    string result = System.Text.RegularExpressions.Regex.Matches(System.IO.Path.GetFileNameWithoutExtension(lsFile), pattern)[0].Value;
                    if (result != "")
                    {
                        lsVersion = result;
                    }
                }
                catch { }

                // Any "64" in the name counts, so "tool_v1.64" is also marked x64. The header
                // check from GetArchitectureFromExe can add x64 but never clears it.
                if (System.IO.Path.GetFileNameWithoutExtension(lsFile).Contains("64")) lsArchitecture = "x64";
                if (clsNextFastPackage.GetArchitectureFromExe(lsFile) == "x64") lsArchitecture = "x64";

                // Empty values leave whatever the inherited property held before.
                if (lsProduct != "")
                {
                    this.OriginalProduct = lsProduct;
                    this.Product = clsString.FlattenProduct(lsProduct);
                }

                if (lsManufacturer != "")
                {
                    this.OriginalManufacturer = lsManufacturer;
                    this.Manufacturer = clsString.FlattenManufacturer(lsManufacturer);
                }

                if (lsVersion != "")
                {
                    this.OriginalVersion = lsVersion;
                    this.ReleaseName = lsVersion;

                }

                if (lsDescription != "")
                {
                    this.OriginalDescription = lsDescription;
                }

                if (lsCopyright != "")
                {

                    this.OriginalCopyright = lsCopyright;
                }

                if (lsArchitecture != "")
                {
                    this.ArchitectureAsString = lsArchitecture;
                }
                // Runs even when no version was found, so it works on whatever ReleaseName already
                // held.
                this.Version = zcl.GetMajorFromVersion(this.ReleaseName).ToString();
                // Ends the method after the first file, so with several executables only the first
                // one returned by GetFiles is read.
                return;
            }
        }




        public override bool SaveToFile(string lsTargetFile, System.Data.DataTable loParamterTable)
        {
            #region setup or cleanup src folder

            // Removes earlier output by deleting FinalPath with its contents and recreating it.
            // Failures are swallowed and true is returned either way.
            try { System.IO.Directory.Delete(FinalPath, true); } catch { }
            try { System.IO.Directory.CreateDirectory(FinalPath); } catch { }
            return true;

            #endregion
        }
        




    }
}
