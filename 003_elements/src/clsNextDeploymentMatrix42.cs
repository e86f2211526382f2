/*
 * Builds the on-disk deployment package that a software-distribution tool consumes: a braced
 * package folder holding a setup.inf script, a package-description XML, an icon, a logo bitmap and
 * a PDF manual. AddDeploymentFiles drives the whole run. It reads name/value rows, creates the
 * folder tree, then asks CreateMatrix42ScriptsPlus and CreateMatrix42Description for the two text
 * files and writes them. Both generators re-read the same parameter and configuration tables and
 * pad the release name through GetMatrixVersionFromReleasename and AddZeroes, so their versions
 * agree. Everything reads shared state from NextFastPackage, and the script generator can also
 * write UploadedMainFile back into it.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace elements
{
    /// <summary>
    /// Deployment variant for the distribution tool's package layout; AddDeploymentFiles is the one
    /// member shown overriding the base class, and the other members are helpers it calls.
    /// </summary>
    public class clsNextDeploymentMatrix42 : clsNextDeployment
    {
        /// <summary>
        /// Expects loParameterTable rows with 'name' and 'value' columns; names are matched
        /// case-insensitively and a later row with the same name overwrites an earlier one. Most
        /// file-system steps swallow their exceptions, so a missing template or locked file only
        /// skips that artifact. Writing setup.inf, writing the XML, writing the manual's HTML pages
        /// and starting the PDF converter are not guarded, and a failure in any of them ends the
        /// method.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {

            // Holds the 'deliveriesplus' value; it starts as 'disabled', so a table without that
            // row takes the else branch below.
            String disable = "disabled";
            // Every other setting defaults to empty; deployid names the output folder, so an empty
            // deployid yields a folder literally named '{}'.
            string deployid = "";
            string client = "";
            string releaseid = "";
            string matrix42foldernname = "";
            // Call timeout in seconds as text; it is copied into setup.inf's CallTimeOut line
            // without checking that it is a number.
            string matrix42Timeout = "";
            // Wait used by the AskKillProcesses lines; left empty here, CreateMatrix42ScriptsPlus
            // turns an empty value into 600.
            string matrix42UserTimeout = "";
            // Passed through unchanged; only the exact text 'disabled' turns the uninstall-old
            // prompt off in setup.inf.
            string askuninstallold = "";

            

                foreach (DataRow dr in loParameterTable.Rows)
                {
                    // Each row is logged before matching, so the log shows every parameter name
                    // and value, including ones this method ignores.
                    clsNextDeployment.writeToLogFile("name " + dr["name"].ToString() + "=" + dr["value"].ToString(),false);
                    // ToLower makes the match case-insensitive; names not listed fall through and
                    // are ignored.
                    switch (dr["name"].ToString().ToLower())
                    {
                        case "deployid":
                            deployid = dr["value"].ToString();
                            break;
                        case "deliveriesplus":
                            disable = dr["value"].ToString();
                            break;
                        case "shopmatrix42folderstructure":
                            matrix42foldernname = dr["value"].ToString();
                            break;
                        // The software title row is matched but not stored here; both generators
                        // read it themselves from the same table.
                        case "shopmatrix42softwaretitle":
                            break;
                        
                        case "clientid":
                            client = dr["value"].ToString();
                            break;
                        case "releaseid":
                            releaseid = dr["value"].ToString();
                            break;
                        case "shopmatrix42timeout":
                            matrix42Timeout = dr["value"].ToString();
                            break;
                        case "shopmatrix42usertimeout":
                            matrix42UserTimeout = dr["value"].ToString();
                            break;
                        case "shopmatrix42askuninstallold":
                            askuninstallold = dr["value"].ToString();
                            break;
                        
                    }
                }

                if (matrix42foldernname == "")
                {
                    matrix42foldernname = "0.000.000.000";
                }
                // Only the call timeout gets a default here; the user timeout stays empty and is
                // defaulted inside CreateMatrix42ScriptsPlus.
                if (matrix42Timeout == "")
                {
                    matrix42Timeout = "3600";
                }

            // Directory.CreateDirectory creates missing parents and returns normally when the
            // folder exists, so these calls can be repeated. A failure, such as invalid path
            // characters in deployid, is swallowed here and surfaces later when a file write into
            // the folder throws.
            try
            {
                // The folder name is the deploy id upper-cased and wrapped in braces, e.g. 'ab12'
                // becomes '{AB12}'; every later path in this method is built the same way and must
                // stay identical.
                Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}");
            }
            catch
            {

            }
            try
            {
                // Data holds six subfolders, and the generated setup.inf refers to each one:
                // Install through SetupInfDir and the other five through its VM_* directory
                // variables.
                Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data");
            }
            catch
            {

            }
            try
            {
                Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data\\Custom");
            }
            catch
            {

            }
            try
            {
                // Files matches VM_SourceDir, the folder from which the install, user-install and
                // repair commands in setup.inf call Deliveries_Setup.exe.
                Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data\\Files");
            }
            catch
            {

            }
            try
            {
                // Install receives setup.inf, Setup.ico and Logo.bmp; Windows paths ignore case,
                // so the lowercase 'install' spelling used below reaches this same folder.
                Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data\\Install");
            }
            catch
            {

            }
            try
            {
                // Manual receives Manual.pdf at the end of this method.
                Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data\\Manual");
            }
            catch
            {

            }
            try
            {
                Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data\\Patches");
            }
            catch
            {

            }
            try
            {
                Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data\\Tools");
            }
            catch
            {

            
            }




            // Display product name, e.g. Product 'Tool', architecture 'x64' and languages 'EN'
            // give 'Tool (x64) EN'. It is passed to both generators as their product argument and
            // reused in the marker file name.
            string setupuserdn = NextFastPackage.Product + " (" + NextFastPackage.ArchitectureAsString + ") " + NextFastPackage.RealLanguages3;

            // and write setup.inf

            if (disable == "enabled")
            {
                string msInf = CreateMatrix42ScriptsPlus("install",
                NextFastPackage.DeployAsString,
                NextFastPackage.Manufacturer,
                setupuserdn,
                NextFastPackage.Version,
                GetMatrixVersionFromReleasename(NextFastPackage.ReleaseName, matrix42foldernname),
                NextFastPackage.UninstallKey,
                deployid,
                matrix42UserTimeout,
                matrix42Timeout,
                askuninstallold,
                loParameterTable,
                NextFastPackage.ConfigurationTable);

                // The text is turned into bytes with Encoding.Default and written as-is, so the
                // file gets whatever encoding that property yields on the running framework, with
                // no byte-order mark.
                Byte[] mbuffer = Encoding.Default.GetBytes(msInf);
                // File.WriteAllBytes replaces any setup.inf left from an earlier run.
                File.WriteAllBytes(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data" + "\\install\\setup.inf", mbuffer);

            }
            else
            {
                string msInf = CreateMatrix42ScriptsPlus("install",
                NextFastPackage.DeployAsString,
                NextFastPackage.Manufacturer,
                setupuserdn,
                NextFastPackage.Version,
                GetMatrixVersionFromReleasename(NextFastPackage.ReleaseName, matrix42foldernname),
                NextFastPackage.UninstallKey,
                deployid,
                matrix42UserTimeout,
                matrix42Timeout,
                askuninstallold,
                loParameterTable,
                NextFastPackage.ConfigurationTable);

                Byte[] mbuffer = Encoding.Default.GetBytes(msInf);
                File.WriteAllBytes(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data" + "\\install\\Setup.inf", mbuffer);
                
            }



            // and write empirumpackagedata.xml


            
            string msXML = CreateMatrix42Description(NextFastPackage.DeployPath + "\\EmpirumPackageData.xml",
                deployid,
                 setupuserdn, 
                 loParameterTable,
                NextFastPackage.ConfigurationTable);
            Byte[] mbufferXML = Encoding.UTF8.GetBytes(msXML);
            string msXMLUTF = Encoding.UTF8.GetString(mbufferXML);
            // The description XML is written to the root of the {DEPLOYID} folder, beside Data
            // rather than inside it, and replaces any existing file.
            File.WriteAllText(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\EmpirumPackageData.xml", msXMLUTF);

            //and write the install manual and logo and eventally missing more

            // Dateiname-Abschnit
            try
            {
                File.WriteAllText(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\_" + NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " (" + NextFastPackage.ArchitectureAsString + ") " + NextFastPackage.RealLanguages3 + " " + GetMatrixVersionFromReleasename(NextFastPackage.ReleaseName, matrix42foldernname) + "_", "");
            }
            catch (Exception ex)
            {
            }

            // Package Image

            writeToLogFile("imagelogopath is " + NextFastPackage.ImageLogoPath,false);
            // An empty ImageLogoPath skips the icon step entirely, and Setup.ico is then absent
            // from Data\Install.
            if (NextFastPackage.ImageLogoPath != "")
            {
                try
                {
                        MemoryStream ms = new MemoryStream();
                        // The source image is opened read-only and handed to
                        // PngIconConverter.Convert with size 256; any failure, including a missing
                        // file, lands in the outer catch and skips the icon.
                        FileStream file = new FileStream(NextFastPackage.ImageLogoPath, FileMode.Open, FileAccess.Read);




                        // Create subfolder if it does not exist

                        try
                        {
                            // Recreating Install is harmless here because the folder was already
                            // created above, and CreateDirectory returns normally for an existing
                            // folder.
                            Directory.CreateDirectory(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data" + "\\install");
                        }
                        catch
                        {

                        }


                        writeToLogFile("writing imagelogo to " + NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data" + "\\install" + "\\Setup.ico",false);
                        // Setup.ico is the name that the XML's Icon element and setup.inf's
                        // UninstallDisplayIcon both point at, so renaming it means changing both
                        // generators as well.
                        File.WriteAllBytes(NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data" + "\\install" + "\\Setup.ico", PngIconConverter.Convert(file, 256, false));
                        ms.Dispose();

                }
                catch
                {

                }
            }
            // Logo

            writeToLogFile("templatepath is " + NextFastPackage.deployTemplatePath, false);
            try
            {
                writeToLogFile("copy " + DeploymentTemplatePath + "\\matrix42" + "\\Logo.bmp to " + NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data" + "\\install" + "\\Logo.bmp",false);
                // File.Copy without overwrite throws when Logo.bmp already exists or the template
                // file is missing; either case is swallowed, and the existing or absent logo is
                // left as is.
                File.Copy(DeploymentTemplatePath + "\\matrix42" + "\\Logo.bmp", NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data" + "\\install" + "\\Logo.bmp");
            }
            catch
            {

            }

            //Manual

            //Create temp folder if it does not exist
            try
            {
                // ExtractedPath is the working folder where the HTML pages, the stylesheet and the
                // rendered PDF are built before the PDF is copied into the package.
                Directory.CreateDirectory(NextFastPackage.ExtractedPath);
            }
            catch
            {


            }

            //we need to differentiate here to make the pdfs different in the filesystem

            string msFn = Guid.NewGuid().ToString();
            // Becomes both the PDF document title passed on the converter command line and the
            // heading given to pdfGetContent, e.g. 'Vendor Tool 5.12.3'.
            string msTitle = NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.ReleaseName;
            // Image file name handed to pdfGetHeader together with DeliveriesServer for the page
            // header.
            string msLogo = "evbetix.png";

                try
                {
                    // default.html, the name without the GUID suffix, is deleted so that the
                    // existence check below can succeed. Deleting a file that does not exist does
                    // not throw, and any other error is ignored.
                    File.Delete(NextFastPackage.ExtractedPath + "\\default.html");
                }
                catch
                {
                }

                // The suffixed files are new for each run because msFn was just generated, so
                // these deletes normally find nothing.
                try
                { File.Delete(NextFastPackage.ExtractedPath + "\\default" + msFn + ".html"); }
                catch
                { }

                try
                { File.Delete(NextFastPackage.ExtractedPath + "\\header" + msFn + ".html"); }
                catch
                { }

                try
                {File.Delete(NextFastPackage.ExtractedPath + "\\footer" + msFn + ".html");}
                catch
                {}

                // Because default.html was deleted above, this branch runs unless that delete
                // failed and the file is still there. Skipping it leaves no suffixed HTML, so the
                // converter has no input and no Manual.pdf gets copied.
                if (!File.Exists(NextFastPackage.ExtractedPath + "\\" + "default.html"))
                {

                    // Default manual logo:
                    // "<server>/FentatiaData/clients/<client>/pesetup/packages/<releaseid>_main.png".
                    // With an empty client or releaseid the URL has an empty segment.
                    string logoUrl = DeliveriesServer +
                    "/FentatiaData/clients/" +
                    client +
                    "/pesetup/packages/" +
                    releaseid +
                    "_main.png";

                    // A non-empty FastWrapperId replaces the per-release image with the wrapper's
                    // logo.png under the same client folder.
                    if (FastWrapperId != "")
                    {
                        logoUrl = DeliveriesServer +
                    "/FentatiaData/clients/" +
                    client +
                    "/fastwrapper/" +
                    FastWrapperId +
                    "/logo.png";


                    }

                    writeToLogFile("inside default.html " + NextFastPackage.ExtractedPath, false);

                    // The page body starts with a non-breaking space and a line break, followed by
                    // the package-info header and the prerequisites section; clsWebElements
                    // renders both from base-class tables for the current Language.
                    string sSection = "&nbsp;<br />";
                    sSection += clsWebElements.packageinfoGetHTMLHeader(PackageInfoTable, Language, ApplicationPath, MapPath);
                    sSection += clsWebElements.documentationGetHTMLPrereqs(PrereqTable, Language, ApplicationPath, MapPath);
                    


                    writeToLogFile("now writing " + NextFastPackage.ExtractedPath + "\\" + "default" + msFn + ".html",false);
                    // The content, header and footer pages all carry the same msFn suffix because
                    // the converter arguments below refer to exactly these three file names.
                    File.WriteAllText(NextFastPackage.ExtractedPath + "\\" + "default" + msFn + ".html", clsWebElements.pdfGetContent(sSection, msTitle, logoUrl));

                    writeToLogFile("now writing " + NextFastPackage.ExtractedPath + "\\" + "header" + msFn + ".html", false);
                    // The header page is built from DeliveriesServer and the logo file name; the
                    // content page carries its own logo through logoUrl.
                    File.WriteAllText(NextFastPackage.ExtractedPath + "\\" + "header" + msFn + ".html", clsWebElements.pdfGetHeader(DeliveriesServer, msLogo));

                    writeToLogFile("now writing " + NextFastPackage.ExtractedPath + "\\" + "footer" + msFn + ".html", false);
                    File.WriteAllText(NextFastPackage.ExtractedPath + "\\" + "footer" + msFn + ".html", clsWebElements.pdfGetFooter());
                }

                // CSS file
                try
                {
                // Overwrite is true, so a stylesheet left by an earlier run is replaced; a missing
                // source file is ignored.
                File.Copy(ToolsDir + "\\screenRecorder.css", NextFastPackage.ExtractedPath + "\\screenRecorder.css",true);

                }
                catch
                {


                }
                writeToLogFile("running pdf convert", false);

                // The HTML-to-PDF executable in ToolsDir renders default<msFn>.html, together with
                // the header and footer pages, into output<msFn>.pdf inside ExtractedPath.
                Process process = new Process();

                // Configure the process using the StartInfo properties.
                process.StartInfo.FileName = ToolsDir + "\\wkhtmltopdf.exe";
                // Every path is wrapped in double quotes so that spaces survive. A double quote
                // inside the title gets a backslash before it so it stays inside one argument. -B
                // 20mm and -T 30mm set the bottom and top page margins around the footer and
                // header.
                process.StartInfo.Arguments = "--title \"" + msTitle.Replace("\"", "\\\"") + "\" -B 20mm --footer-html \"" + NextFastPackage.ExtractedPath + "\\" + "footer" + msFn + ".html\"  -T 30mm --header-html \"" + NextFastPackage.ExtractedPath + "\\" + "header" + msFn + ".html\" \"" + NextFastPackage.ExtractedPath + "\\" + "default" + msFn + ".html\" \"" + NextFastPackage.ExtractedPath + "\\output" + msFn + ".pdf" + "\"";

                // With UseShellExecute false the executable is started directly, which is also
                // what lets CreateNoWindow suppress a console window.
                process.StartInfo.UseShellExecute = false;

                process.StartInfo.CreateNoWindow = true;
                // Start throws when the executable cannot be found; that exception is not caught
                // here and ends AddDeploymentFiles.
                process.Start();

                // WaitForExit has no timeout, so the method blocks until the converter finishes.
                // Its exit code is not read, and success shows only in whether the PDF copy below
                // works.
                process.WaitForExit();

                        try
                        {

                            // File.Copy without overwrite fails when Manual.pdf already exists or
                            // when the converter produced nothing; both cases are swallowed,
                            // leaving the manual absent or from an earlier run.
                            File.Copy(NextFastPackage.ExtractedPath + "\\output" + msFn + ".pdf", NextFastPackage.DeployPath + "\\{" + deployid.ToUpper() + "}\\Data" + "\\Manual\\Manual.pdf");
                        }
                        catch
                        {
                        }

        }

        private string GetMatrixVersionFromReleasename(string lsReleaseName, string lsMatrix42FolderStructure)
        {
            int liReleaseNameMajor = 0;
            int liReleaseNameMinor = 0;
            int liReleaseNameBuild = 0;
            int liReleaseNameRevision = 0;
            try
            {
                // Each part is parsed in its own try, so a failure leaves only that part at 0;
                // because the same string is parsed every time, all four normally succeed or fail
                // together.
                liReleaseNameMajor = new Version(lsReleaseName).Major;
            }
            catch
            {        
            }
            try
            {
                liReleaseNameMinor = new Version(lsReleaseName).Minor;
            }
            catch
            {

            }
            try
            {
                // Version reports -1 for a missing build or revision, e.g. '5.12' has Build -1.
                // Math.Max turns that into 0, which pads to '000'; the raw -1 would pad to '0-1'.
                liReleaseNameBuild = Math.Max(0, new Version(lsReleaseName).Build);
            }
            catch
            {

            }
            try
            {
                liReleaseNameRevision = Math.Max(0, new Version(lsReleaseName).Revision);
            }
            catch
            {

            }

            string lsMatrixMajorLength = "0";
            string lsMatrixMinorLength = "0";
            string lsMatrixBuildLength = "0";
            string lsMatrixRevisionLength = "0";
            try
            {
                // An index past the last part throws IndexOutOfRangeException and a null pattern
                // throws NullReferenceException; both leave the default. An empty pattern splits
                // into one empty part of length 0, so the major number stays unpadded.
                lsMatrixMajorLength = lsMatrix42FolderStructure.Split(Convert.ToChar("."))[0];
            }
            catch
            {

            }
            try
            {
                lsMatrixMinorLength = lsMatrix42FolderStructure.Split(Convert.ToChar("."))[1];
            }
            catch
            {

            }
            try
            {
                lsMatrixBuildLength = lsMatrix42FolderStructure.Split(Convert.ToChar("."))[2];
            }
            catch
            {

            }
            try
            {
                lsMatrixRevisionLength = lsMatrix42FolderStructure.Split(Convert.ToChar("."))[3];
            }
            catch
            {

            }

            // Padding never truncates: a number already longer than its pattern part, such as 1234
            // against '000', is kept in full.
            string liMajorZeroes = AddZeroes(liReleaseNameMajor, lsMatrixMajorLength.Length);
            string liMinorZeroes = AddZeroes(liReleaseNameMinor, lsMatrixMinorLength.Length);
            string liBuildZeroes = AddZeroes(liReleaseNameBuild, lsMatrixBuildLength.Length);
            string liRevisionZeroes = AddZeroes(liReleaseNameRevision, lsMatrixRevisionLength.Length);
            // The result always has four dot-separated parts, whatever the shape of the input.
            return liMajorZeroes + "." + liMinorZeroes + "." + liBuildZeroes + "." + liRevisionZeroes;


        }

        /// <summary>
        /// Left-pads the decimal form of liNumber with '0' until it is liAmountOfZeroes characters
        /// long, e.g. (7, 3) gives '007' and (42, 1) gives '42'. The loop runs at most 10 times, so
        /// at most 10 zeros are added: (0, 15) yields an 11-character string. A minus sign counts
        /// toward the length, e.g. (-1, 3) gives '0-1'.
        /// </summary>
        private string AddZeroes(int liNumber, int liAmountOfZeroes)
        {
            string lsNumber = liNumber.ToString();
            for (int li = 0; li < 10; li++)
            {

                if (lsNumber.Length >= liAmountOfZeroes)
                {
                    break;
                }
                else
                {
                    if (lsNumber.Length < liAmountOfZeroes)
                    {
                        lsNumber = "0" + lsNumber;
                    }
                }
            }

            return lsNumber;
        }


        /// <summary>
        /// Builds the package-description XML from the parameter and configuration tables plus
        /// NextFastPackage and returns it as a string for the caller to write. lsProduct is the
        /// display name built by the caller, e.g. 'Tool (x64) EN'. The XML is built by plain string
        /// concatenation; many name and path values go through WebUtility.HtmlEncode, which escapes
        /// &amp;, &lt;, &gt; and quotes.
        /// </summary>
        public String CreateMatrix42Description(String lsFileName,
         String lsDeployId,
         String lsProduct,
         DataTable loParameterTable,
         DataTable loConfigurationTable)
        {
            // Clone copies the columns but no rows. The loop then copies each row whose
            // 'custompackage' value is 'true' in any letter case, so the table must have that
            // column or the row indexer throws. These rows become the PackageVariables entries
            // below.
            DataTable customparameter = loParameterTable.Clone();

            foreach (DataRow customrow in loParameterTable.Rows)
            {
                if (customrow["custompackage"].ToString().ToLower() == "true")
                {
                    DataRow newrow = customparameter.NewRow();
                    foreach (DataColumn column in customparameter.Columns)
                    {
                        newrow[column.ColumnName] = customrow[column.ColumnName];
                    }
                    customparameter.Rows.Add(newrow);

                }

            }

            string lsFolder = "";
            string msTitle = "";
            string msPatchedSoftware = "";

            // Same case-insensitive name matching as in AddDeploymentFiles; when a name repeats,
            // the last matching row wins.
            foreach (DataRow dr in loParameterTable.Rows)
            {

                switch (dr["name"].ToString().ToLower())
                {


                    case "shopmatrix42folderstructure":
                        lsFolder = dr["value"].ToString();
                        break;
                    case "shopmatrix42softwaretitle":
                        msTitle = dr["value"].ToString();
                        break;
                    // Backslash-separated 'Manufacturer\Version' or 'Manufacturer\Product\Version'
                    // value; when it parses, it replaces the version and the manufacturer/product
                    // path used in the XML.
                    case "patchempirumfolder":
                        msPatchedSoftware = dr["value"].ToString();
                        break;

                }
            }

            // Set when any configuration row's name is exactly 'noUninstall' (case-sensitive); in
            // this method it only switches AllowUninstallation to false further down.
            bool blNeedsSourceForUninstall = false;

            writeToLogFile("configurationtable has " + loConfigurationTable.Rows.Count.ToString(),false);
            foreach (DataRow dr2 in loConfigurationTable.Rows)
            {
                if (dr2["name"].ToString() == "noUninstall")
                {
                    blNeedsSourceForUninstall= true;
                }
            }


            string lsPatchEmpirumManufacturer = "";
            string lsPatchEmpirumProduct = "";
            string lsPatchEmpirumVersion = "";

            // PatchEmpirum
            if (msPatchedSoftware.Split(Convert.ToChar("\\")).Length == 2)
            {
                try
                {
                    lsPatchEmpirumVersion = Version.Parse(msPatchedSoftware.Split(Convert.ToChar("\\"))[1]).ToString();
                    writeToLogFile("patchempirumversion is " + lsPatchEmpirumVersion, false);
                }
                catch
                {

                }
                if (lsPatchEmpirumVersion != "")
                {
                    try
                    {
                        lsPatchEmpirumManufacturer = msPatchedSoftware.Split(Convert.ToChar("\\"))[0];
                    }
                    catch
                    {

                    }
                }
            }
            // Three parts: the third is the version and, when it parses, the manufacturer ends up
            // as part 0 and the product as part 1, e.g. 'Vendor\Tool\2.0' gives Vendor, Tool and
            // 2.0. Four or more parts match neither branch.
            if (msPatchedSoftware.Split(Convert.ToChar("\\")).Length == 3)
            {
                try
                {
                    lsPatchEmpirumVersion = Version.Parse(msPatchedSoftware.Split(Convert.ToChar("\\"))[2]).ToString();
                    writeToLogFile("patchempirumversion is " + lsPatchEmpirumVersion, false);
                }
                catch
                {

                }
                if (lsPatchEmpirumVersion != "")
                {
                    try
                    {
                        lsPatchEmpirumProduct = msPatchedSoftware.Split(Convert.ToChar("\\"))[0];
                    }
                    catch
                    {

                    }
                }
                if (lsPatchEmpirumVersion != "")
                {
                    try
                    {
                        lsPatchEmpirumManufacturer = msPatchedSoftware.Split(Convert.ToChar("\\"))[0];
                    }
                    catch
                    {

                    }
                    try
                    {
                        lsPatchEmpirumProduct = msPatchedSoftware.Split(Convert.ToChar("\\"))[1];
                    }
                    catch
                    {

                    }
                }
            }

            writeToLogFile("patchempirumfolder is " + msPatchedSoftware, false);
            writeToLogFile("lsPatchEmpirumManufacturer is " + lsPatchEmpirumManufacturer, false);
            writeToLogFile("lsPatchEmpirumProduct is " + lsPatchEmpirumProduct, false);
            writeToLogFile("lsPatchEmpirumVersion is " + lsPatchEmpirumVersion, false);

            // Uses the same default pattern as AddDeploymentFiles, so lsRelease here equals the
            // padded version that went into setup.inf.
            if (lsFolder == "")
            {
                lsFolder = "0.000.000.000";
            }
            string lsRelease = GetMatrixVersionFromReleasename(NextFastPackage.ReleaseName, lsFolder);
            string lsSoftwareTitle = "";

            string lsDisplayName = "";
            string liManufacturerForHierarchy = "";
            string liProductForHierarchy = "";
            // Goes into both Description elements; it joins manufacturer, product, version and the
            // raw release name with spaces.
            string lsSingleSoftwareTitle = NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.Version + " " + NextFastPackage.ReleaseName;
            if (msTitle == "")
            {
                lsSoftwareTitle = NextFastPackage.Manufacturer + " " + lsProduct + " " + lsRelease;
                liManufacturerForHierarchy = NextFastPackage.Manufacturer;
                liProductForHierarchy = lsProduct;
            }
            else
            {

                lsSoftwareTitle = NextFastPackage.ResolveApplicationName(msTitle);
                liManufacturerForHierarchy = NextFastPackage.Manufacturer;
                liProductForHierarchy = NextFastPackage.Product;
            }

            string xml =
            "";



            // The root UUID and the SoftwareID below both use the deploy id upper-cased in braces,
            // matching the folder AddDeploymentFiles creates and setup.inf's PackageGUID.
            xml += "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n";
            xml += "<EmpirumPackage UUID=\"{" + lsDeployId.ToUpper() + "}\" Name=\"" + System.Net.WebUtility.HtmlEncode(lsSoftwareTitle) + "\" Type=\"SwPackage\" Version=\"1.1\">\n";

            //empirum package information
            if (lsPatchEmpirumManufacturer != "")
            {
                // With a patch manufacturer, the raw ReleaseName rather than the padded lsRelease
                // serves as version and last path part. The product comes from the patch folder
                // when it had three parts and from the hierarchy product otherwise.
                xml += "  <VersionInformation Version=\"" + NextFastPackage.ReleaseName + "\" Revision=\"0\"/>\n";
                if (lsPatchEmpirumProduct != "")
                {
                    xml += "  <TargetPath>" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumProduct) + "\\" + NextFastPackage.ReleaseName + "</TargetPath>\n";
                }
                else
                {
                    xml += "  <TargetPath>" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "\\" + NextFastPackage.ReleaseName + "</TargetPath>\n";

                }
            }
            else
            {
                xml += "  <VersionInformation Version=\"" + lsRelease + "\" Revision=\"0\"/>\n";
                xml += "  <TargetPath>" + System.Net.WebUtility.HtmlEncode(liManufacturerForHierarchy) + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "\\" + lsRelease + "</TargetPath>\n";

            }
            xml += "  <Description>" + System.Net.WebUtility.HtmlEncode(lsSingleSoftwareTitle) + "</Description>\n";

            xml += "  <DatabaseSettings>\n";
            xml += "    <Software>\n";
            // The version and target path are repeated inside DatabaseSettings/Software, built by
            // the same conditions as the copies above; when either changes, both have to be kept
            // identical.
            xml += "      <SoftwareID>{" + lsDeployId.ToUpper() + "}</SoftwareID>\n";
            xml += "      <Type>App</Type>\n";
            xml += "      <SubType></SubType>\n";
            xml += "      <Name>" + System.Net.WebUtility.HtmlEncode(lsSoftwareTitle) + "</Name>\n";

            // the metadata ...repeat from above
            //empirum package information
            if (lsPatchEmpirumManufacturer != "")
            {
                xml += "      <Version>" + NextFastPackage.ReleaseName + "</Version>\n";
                xml += "      <Revision>0</Revision>\n";
                if (lsPatchEmpirumProduct != "")
                {
                    xml += "      <TargetPath>" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumProduct) + "\\" + NextFastPackage.ReleaseName + "</TargetPath>\n";
                }
                else
                {
                    xml += "      <TargetPath>" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "\\" + NextFastPackage.ReleaseName + "</TargetPath>\n";

                }
            }
            else
            {
                xml += "      <Version>" + lsRelease + "</Version>\n";
                xml += "      <Revision>0</Revision>\n";
                xml += "      <TargetPath>" + System.Net.WebUtility.HtmlEncode(liManufacturerForHierarchy) + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "\\" + lsRelease + "</TargetPath>\n";

            }
            xml += "      <Description>" + System.Net.WebUtility.HtmlEncode(lsSingleSoftwareTitle) + "</Description>\n";


          

            //empirum package information
            if (lsPatchEmpirumManufacturer != "")
            {
                if (lsPatchEmpirumProduct != "")
                {
                    // %Packages%, %Version% and %PackageID% are written literally; this code does
                    // not expand them but leaves them for whatever reads the XML.
                    xml += "      <DocuFileName>%Packages%\\" + lsPatchEmpirumManufacturer + "\\" + lsPatchEmpirumProduct + "\\%Version%\\Manual\\Manual.pdf</DocuFileName>\n";
                    xml += "      <InfoFile></InfoFile>\n";
                    xml += "      <Icon>%Packages%\\" + lsPatchEmpirumManufacturer + "\\" + lsPatchEmpirumProduct + "\\%Version%\\Install\\Setup.ico</Icon>\n";
                }
                else
                {
                    xml += "      <DocuFileName>%Packages%\\" + lsPatchEmpirumManufacturer + "\\%Version%\\Manual\\Manual.pdf</DocuFileName>\n";
                    xml += "      <InfoFile></InfoFile>\n";
                    xml += "      <Icon>%Packages%\\" + lsPatchEmpirumManufacturer + "\\%Version%\\Install\\Setup.ico</Icon>\n";
                }

            }
            else
            {
                // Without a patch folder, the manual and icon are addressed relative to
                // %PackageID%, using the same Manual\Manual.pdf and Install\Setup.ico names that
                // AddDeploymentFiles writes under Data.
                xml += "      <DocuFileName>%Packages%\\%PackageID%\\Manual\\Manual.pdf</DocuFileName>\n";
                xml += "      <InfoFile></InfoFile>\n";
                xml += "      <Icon>%Packages%\\%PackageID%\\Install\\Setup.ico</Icon>\n";

            }

            xml += "      <VersionFile></VersionFile>\n";

            //empirum package information
            if (lsPatchEmpirumManufacturer != "")
            {
                if (lsPatchEmpirumProduct != "")
                {
                    // CheckFile and Script both name Install\Setup.inf, the script file
                    // AddDeploymentFiles writes with CreateMatrix42ScriptsPlus.
                    xml += "      <CheckFile>%Packages%\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumProduct) + "\\%Version%\\Install\\Setup.inf</CheckFile>\n";
                    xml += "      <Script>%Packages%\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumProduct) + "\\%Version%\\Install\\Setup.inf</Script>\n";
                    xml += "      <Directory>%Packages%\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumProduct) + "\\%Version%\\</Directory>\n";

                }
                else
                {
                    xml += "      <CheckFile>%Packages%\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\%Version%\\Install\\Setup.inf</CheckFile>\n";
                    xml += "      <Script>%Packages%\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\%Version%\\Install\\Setup.inf</Script>\n";
                    xml += "      <Directory>%Packages%\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\%Version%\\</Directory>\n";

                }


            }
            else
            {
                xml += "      <CheckFile>%Packages%\\" + System.Net.WebUtility.HtmlEncode(liManufacturerForHierarchy) + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "\\%Version%\\Install\\Setup.inf</CheckFile>\n";
                xml += "      <Script>%Packages%\\" + System.Net.WebUtility.HtmlEncode(liManufacturerForHierarchy) + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "\\%Version%\\Install\\Setup.inf</Script>\n";
                xml += "      <Directory>%Packages%\\" + System.Net.WebUtility.HtmlEncode(liManufacturerForHierarchy) + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "\\%Version%\\</Directory>\n";
            }
            xml += "      <Tested>Win10 (x64), Win11 (x64)</Tested>\n";
            xml += "      <InfoDep></InfoDep>\n";
            xml += "      <InfoCmdLine>/S2</InfoCmdLine>\n";
            xml += "      <Dependencies></Dependencies>\n";
            xml += "      <Requirements></Requirements>\n";
            // CmdLine passes the script path to %Setup% with /S2, the same switch listed in
            // InfoCmdLine and in setup.inf's 'Command line options' line.
            xml += "      <CmdLine>\"%Setup%\" %SetupParms% \"%Script%\" /S2</CmdLine>\n";
            xml += "      <CheckReg></CheckReg>\n";

            //empirum package information
            if (lsPatchEmpirumManufacturer != "")
            {
                if (lsPatchEmpirumProduct != "")
                {


                    xml += "      <ProductKey>$Matrix42Packages$\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumProduct) + "</ProductKey>\n";
                    xml += "      <MachineKeyName>$Matrix42Packages$\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumProduct) + "\\" + NextFastPackage.ReleaseName + "</MachineKeyName>\n";
                }
                else
                {
                    xml += "      <ProductKey>$Matrix42Packages$\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "</ProductKey>\n";
                    xml += "      <MachineKeyName>$Matrix42Packages$\\" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumManufacturer) + "\\" + NextFastPackage.ReleaseName + "\\" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy) + "</MachineKeyName>\n";

                }


            }
            else
            {
                // ProductKey and MachineKeyName use the same registry-style root and
                // manufacturer/product order as the UserKeyName and MachineKeyName lines of
                // setup.inf, so renaming one side means changing the other.
                xml += "      <ProductKey>$Matrix42Packages$\\" + System.Net.WebUtility.HtmlEncode(liManufacturerForHierarchy) + "\\" + liProductForHierarchy + "</ProductKey>\n";
                xml += "      <MachineKeyName>$Matrix42Packages$\\" + System.Net.WebUtility.HtmlEncode(liManufacturerForHierarchy) + "\\" + lsProduct + "\\" + lsRelease + "</MachineKeyName>\n";

            }
            xml += "      <ProductFile></ProductFile>\n";
            xml += "      <InventoryID></InventoryID>\n";
            xml += "      <Author>Evbetix</Author>\n";
            // CreationDate and LastChange are both today's local date in day.month.year form, so
            // regenerating a package updates both.
            xml += "      <CreationDate>" + System.DateTime.Now.ToString("dd.MM.yyyy") + "</CreationDate>\n";
            xml += "      <Method>Unattended</Method>\n";
            xml += "      <LastChange>" + System.DateTime.Now.ToString("dd.MM.yyyy") + "</LastChange>\n";
            xml += "      <Build>0</Build>\n";
            xml += "      <PackageEditorPath></PackageEditorPath>\n";
            xml += "      <ADGroup></ADGroup>\n";
            xml += "      <Category>Allgemein</Category>\n";
            xml += "      <OSSystems>101089280</OSSystems>\n";
            xml += "      <OSList>Win8x, Win10, Win11, Win2022, Win2019, Win2016, Win2012R2, Win2008R2, Win7</OSList>\n";
            xml += "      <OSCapabilities>x64</OSCapabilities>\n";
            xml += "      <SEQUENCE>1</SEQUENCE>\n";
            xml += "      <ExternalSetup>false</ExternalSetup>\n";
            xml += "      <CallAsynchronous>false</CallAsynchronous>\n";
            xml += "      <Distribution>false</Distribution>\n";
            // The noUninstall flag found above is the only input that changes this element.
            if (blNeedsSourceForUninstall) {
                xml += "      <AllowUninstallation>false</AllowUninstallation>\n";
            } else
            {
                xml += "      <AllowUninstallation>true</AllowUninstallation>\n";
            }
            xml += "      <Discontinue>false</Discontinue>\n";
            xml += "      <bInstallReady>true</bInstallReady>\n";
            xml += "      <Duration>1</Duration>\n";
            xml += "      <Licences>-1</Licences>\n";
            xml += "      <ProcessorSpeed>-1</ProcessorSpeed>\n";
            xml += "      <Licences>-1</Licences>\n";
            xml += "      <DiskFreeApplication>-1</DiskFreeApplication>\n";
            xml += "      <DiskFreeSystem>-1</DiskFreeSystem>\n";
            xml += "      <RAM>-1</RAM>\n";
            xml += "      <MinBandwidth>0</MinBandwidth>\n";
            xml += "      <InstallContext>0</InstallContext>\n";
            xml += "      <TokenId></TokenId>\n";
            xml += "      <TokenTtl>0</TokenTtl>\n";
            xml += "      <RegisterName>Evbetix Package Cloud</RegisterName>\n";
            xml += "      <RegisterText>Evbetix Package Cloud</RegisterText>\n";
            xml += "      <RegisterOSList>Win8x, Win10, Win11</RegisterOSList>\n";
            xml += "      <RegisterOSCapabilities>x64</RegisterOSCapabilities>\n";

            xml += "    </Software>\n";
            xml += "    <SwDependencies/>\n";
            xml += "    <SWAUTFiles/>\n";
            xml += "    <SWSequences/>\n";

            // With no custom rows, an empty PackageVariables element is written. Otherwise each
            // row with a non-empty name becomes a Variable numbered from 1 in the order emitted,
            // e.g. rows 'A', '' and 'B' get numbers 1 and 2.
            if (customparameter.Rows.Count == 0)
            {
                xml += "    <PackageVariables/>\n";

            }
            else
            {
                int liCount = 0;
                xml += "    <PackageVariables>\n";
                foreach (DataRow customrow in customparameter.Rows)
                {
                    if (customrow["name"].ToString() != "")
                    {
                        liCount++;
                        xml += "    <Variable Number=\"" + liCount.ToString() + "\">\n";
                        // Name and value are inserted without encoding, so they must not contain
                        // XML markup characters such as '<' or '&'.
                        xml += "            <VariableName>" + customrow["name"].ToString() + "</VariableName>\n";
                        xml += "            <VariableType>0</VariableType>\n";
                        xml += "            <Description>" + customrow["name"].ToString() + "</Description>\n";
                        xml += "            <ComboType>0</ComboType>\n";
                        xml += "            <LowerValue></LowerValue>\n";
                        xml += "            <UpperValue></UpperValue>\n";
                        xml += "            <DefaultValue>" + customrow["value"].ToString() + "</DefaultValue>\n";
                        xml += "            <AllowNull>1</AllowNull>\n";
                        xml += "            <ShowFlag>0</ShowFlag>\n";
                        xml += "            <Collection>0</Collection>\n";
                        xml += "    </Variable>\n";
                    }
                }

                xml += "    </PackageVariables>\n";

            }


            xml += "  </DatabaseSettings>\n";
            xml += "</EmpirumPackage>\n";



            return xml;
        }

        /// <summary>
        /// Builds the text of setup.inf. lsDeployXML is the deployment XML text: it is parsed for
        /// maininstallexe metadata, scanned for killprocess and addshortcut entries and checked for
        /// an msstore type. lsReleaseName is expected already padded by
        /// GetMatrixVersionFromReleasename. lsManufacturer and lsVersion appear only in the
        /// ErrorLogMsg lines; the headers use NextFastPackage values.
        /// </summary>
        public string CreateMatrix42ScriptsPlus(
            string lsType,
            string lsDeployXML,
            string lsManufacturer,
            string lsProduct,
            string lsVersion,
            string lsReleaseName,
            string lsUninstallKey,
            string lsDeployId,
            string lsUserTimeout,
            string lsTimeout,
            string lsAskUninstallOld,

        DataTable loParameterTable,DataTable loConfigurationTable)
        {
            // Same filter as in CreateMatrix42Description, keeping rows whose custompackage is
            // 'true' in any case; here they become [VarDefInfo] lines.
            DataTable customparameter = loParameterTable.Clone();

            foreach (DataRow customrow in loParameterTable.Rows)
            {
                if (customrow["custompackage"].ToString().ToLower() == "true")
                {
                    DataRow newrow = customparameter.NewRow();
                    foreach (DataColumn column in customparameter.Columns)
                    {
                        newrow[column.ColumnName] = customrow[column.ColumnName];
                    }
                    customparameter.Rows.Add(newrow);

                }

            }

            // Set by a configuration row named exactly 'needsSourceForUninstall'; it switches the
            // [Installer] section from a fixed file list to every file found in FinalZipPath.
            bool blNeedsSourceForUninstall = false;

            writeToLogFile("configurationtable has " + loConfigurationTable.Rows.Count.ToString(), false);
            foreach (DataRow dr2 in loConfigurationTable.Rows)
            {
                if (dr2["name"].ToString() == "needsSourceForUninstall")
                {
                    blNeedsSourceForUninstall = true;
                }
            }

                string lsFolder = "";
            string msTitle = "";
            string msPatchedSoftware  = "";
            
            foreach (DataRow dr in loParameterTable.Rows)
            {

                switch (dr["name"].ToString().ToLower())
                {


                    case "shopmatrix42folderstructure":
                        lsFolder = dr["value"].ToString();
                        break;
                    case "shopmatrix42softwaretitle":
                        msTitle = dr["value"].ToString();
                        break;
                    case "patchempirumfolder":
                        msPatchedSoftware = dr["value"].ToString();
                        break;

                }
            }


            // The patch-folder parsing below follows the same rules as in
            // CreateMatrix42Description, so both files derive the same manufacturer, product and
            // version from one parameter.
            string lsPatchEmpirumManufacturer = "";
            string lsPatchEmpirumProduct = "";
            string lsPatchEmpirumVersion = "";

            // PatchEmpirum
            if (msPatchedSoftware.Split(Convert.ToChar("\\")).Length == 2)
            {
                try
                {
                    lsPatchEmpirumVersion = Version.Parse(msPatchedSoftware.Split(Convert.ToChar("\\"))[1]).ToString();
                    writeToLogFile("patchempirumversion is " + lsPatchEmpirumVersion, false);
                }
                catch
                {

                }
                if (lsPatchEmpirumVersion != "")
                {
                    try
                    {
                        lsPatchEmpirumManufacturer = msPatchedSoftware.Split(Convert.ToChar("\\"))[0];
                    }
                    catch
                    {

                    }
                }
            }
            if (msPatchedSoftware.Split(Convert.ToChar("\\")).Length == 3)
            {
                try
                {
                    lsPatchEmpirumVersion = Version.Parse(msPatchedSoftware.Split(Convert.ToChar("\\"))[2]).ToString();
                    writeToLogFile("patchempirumversion is " + lsPatchEmpirumVersion,false);
                }
                catch
                {

                }
                if (lsPatchEmpirumVersion != "")
                {
                    try
                    {
                        lsPatchEmpirumProduct = msPatchedSoftware.Split(Convert.ToChar("\\"))[0];
                    }
                    catch
                    {

                    }
                }
                if (lsPatchEmpirumVersion != "")
                {
                    try
                    {
                        lsPatchEmpirumManufacturer = msPatchedSoftware.Split(Convert.ToChar("\\"))[0];
                    }
                    catch
                    {

                    }
                    try
                    {
                        lsPatchEmpirumProduct = msPatchedSoftware.Split(Convert.ToChar("\\"))[1];
                    }
                    catch
                    {

                    }
                }
            }

            writeToLogFile("patchempirumfolder is " + msPatchedSoftware,false);
            writeToLogFile("lsPatchEmpirumManufacturer is " + lsPatchEmpirumManufacturer,false);
            writeToLogFile("lsPatchEmpirumProduct is " + lsPatchEmpirumProduct,false);
            writeToLogFile("lsPatchEmpirumVersion is " + lsPatchEmpirumVersion, false);


            writeToLogFile("creatematirx42scriptsplus", false);

            string lsSetupExe = "";

                string xmlWithoutNamespace = "";

                    try
                    {
                        // This first document is only re-serialized with OuterXml, and the string
                        // scans below work on that text. If parsing fails it stays empty, and no
                        // processes, shortcuts or msstore type are found.
                        System.Xml.XmlDocument xmlDocumentWithoutNs = new System.Xml.XmlDocument();
                        // A null XmlResolver keeps LoadXml from resolving external DTDs or
                        // entities referenced by the deployment XML.
                        xmlDocumentWithoutNs.XmlResolver = null;
                        xmlDocumentWithoutNs.LoadXml(lsDeployXML);
                        xmlWithoutNamespace = xmlDocumentWithoutNs.OuterXml;





                        System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                        xmlDocument.XmlResolver = null;
                        xmlDocument.LoadXml(lsDeployXML);
                        // Only direct children of the root named exactly 'metadata' are searched,
                        // and within them 'maininstallexe' elements; the last one found wins, and
                        // every metadata entry is logged.
                        System.Xml.XmlNodeList software = xmlDocument.DocumentElement.ChildNodes;
                        foreach (System.Xml.XmlNode childNode in software)
                        {
                            if (childNode.Name == "metadata")
                            {
                                foreach (System.Xml.XmlNode metadata in childNode.ChildNodes)
                                {
                                    writeToLogFile("metadata " + metadata.Name + ":" + metadata.InnerText, false);
                                    if (metadata.Name == "maininstallexe")
                                    {
                                        lsSetupExe = metadata.InnerText;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }




                writeToLogFile("formatted" ,false);
                writeToLogFile(xmlWithoutNamespace,false);



                // Collects executable file names as a comma-separated list that carries a trailing
                // comma while collecting, e.g. 'app.exe,tool.exe,'. A name is added only if
                // 'name,' is not already in the list.
                string lsTerminate = "";

                    try
                    {
                        string[] allprocesses = xmlWithoutNamespace.Split(new string[] { "killprocess name=\"" }, StringSplitOptions.None);

                        for (int liProcesses = 0; liProcesses < allprocesses.Length; liProcesses++)
                        {
                            string line = allprocesses[liProcesses];
                            string lsLine = line.Substring(0, line.IndexOf("\""));
                            if (lsLine.Contains("<")) break;
                            lsLine = lsLine + ".exe";
                            if (!lsTerminate.Contains(Path.GetFileName(lsLine) + ","))
                            {


                                lsTerminate += Path.GetFileName(lsLine) + ",";
                            }
                            writeToLogFile("killing " + lsLine,false);
                            break;
                        }





                    }
                    catch
                    {
                    }

                    try
                    {
                        // Each piece after a split on 'addshortcut ' is cut at its first '>', so
                        // only that element's attributes are searched for destination="..."; the
                        // file name of that destination is added. A piece without '>' makes
                        // Substring throw, and the outer catch then ends the whole shortcut scan.
                        string[] allshortcuts = xmlWithoutNamespace.Split(new string[] { "addshortcut " }, StringSplitOptions.None);

                        foreach (string shortcut in allshortcuts)
                        {
                            string lsLine = shortcut;
                            lsLine = lsLine.Substring(0, lsLine.IndexOf(">"));

                            if (lsLine.Contains("destination"))
                            {
                                try
                                {
                                    lsLine = lsLine.Substring(lsLine.IndexOf("destination=\"") + "destination=\"".Length);
                                    lsLine = lsLine.Substring(0, lsLine.IndexOf("\""));
                                    writeToLogFile("matrix42: lsLine " + lsLine,false);
                                    // This duplicate check ignores case, unlike the other two
                                    // collectors.
                                    if (!lsTerminate.ToLower().Contains(Path.GetFileName(lsLine).ToLower() + ","))
                                    {
                                        lsTerminate += Path.GetFileName(lsLine) + ",";
                                    }
                                }
                                catch
                                {


                                }
                                }

                        }
                    

                    }
                    catch
                    {
                    }

                    try
                    {
                       
                        // Each path in NextFastPackage.PublicExeTable contributes its file name,
                        // e.g. 'C:\App\app.exe' adds 'app.exe'. A table without a 'path' column
                        // throws, and the catch drops the rest.
                        foreach (DataRow dr in NextFastPackage.PublicExeTable.Rows)
                        {

                            if (!lsTerminate.Contains(Path.GetFileName(dr["path"].ToString()) + ","))
                            {
                                lsTerminate += Path.GetFileName(dr["path"].ToString()) + ",";
                            }

                        }



                    }
                    catch
                    {
                    }

                // Dropping the trailing comma gives the final list, e.g. 'app.exe,tool.exe'. An
                // empty list stays empty and suppresses both the [Processes] entry and every
                // AskKillProcesses line.
                if (lsTerminate.EndsWith(","))
                {
                    lsTerminate = lsTerminate.Substring(0, (lsTerminate.Length - 1));
                }
            // 600 becomes the AskKillProcesses wait and 3600 the CallTimeOut; both are copied into
            // the script as text.
            if (lsUserTimeout == "")
            {
                lsUserTimeout = "600";
            }
            if (lsTimeout == "")
            {
                lsTimeout = "3600";
            }
            bool lblmsstore = false;
            string msUploadedMainFilename = "";

            // The msstore check is a plain, case-sensitive substring test on the re-serialized
            // XML.
            if (xmlWithoutNamespace.Contains("<type>msstore</type>"))
            {
                lblmsstore = true;

                try
                {
                    writeToLogFile("temppath is " + NextFastPackage.TempPath,false);
                    // A separate clsNextFastPackage is loaded from the REST cache in the same
                    // TempPath only to read its UploadedMainFile. A failure leaves the name empty,
                    // and the Add-AppxPackage and Remove-AppxPackage lines are then written with
                    // an empty package name.
                    clsNextFastPackage cache = new clsNextFastPackage { TempPath = NextFastPackage.TempPath };
                    cache.LoadFromRestCache();
                    msUploadedMainFilename = cache.UploadedMainFile;
                }
                catch
                {

                }
            }

            writeToLogFile("now uploadedmainfile is " + msUploadedMainFilename,false);
            // The shared NextFastPackage keeps an UploadedMainFile it already has; only an empty
            // one is filled in, which changes shared state that stays visible after this call.
            if (NextFastPackage.UploadedMainFile == "")
                {
                    NextFastPackage.UploadedMainFile = msUploadedMainFilename;
                }


            string lsSoftwareTitle = "";
            string lsDisplayName = "";
            string liManufacturerForHierarchy = "";
            string liProductForHierarchy = "";
            string lsSingleSoftwareTitle = NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.Version + " " + NextFastPackage.ReleaseName;
            // Same title and hierarchy rules as in CreateMatrix42Description, except that the
            // fallback uses the lsReleaseName passed in, which AddDeploymentFiles supplies already
            // padded.
            if (msTitle == "")
            {
                lsSoftwareTitle = NextFastPackage.Manufacturer + " " + lsProduct + " " + lsReleaseName;
                liManufacturerForHierarchy = NextFastPackage.Manufacturer;
                liProductForHierarchy = lsProduct;
            }
            else
            {

                lsSoftwareTitle = NextFastPackage.ResolveApplicationName(msTitle);
                liManufacturerForHierarchy = NextFastPackage.Manufacturer;
                liProductForHierarchy = NextFastPackage.Product;
            }


                StringBuilder content = new StringBuilder();


                // [SetupInfo] holds descriptive header data; PackageGUID uses the same braced
                // upper-case deploy id as the package folder and the XML's UUID.
                content.AppendLine("[SetupInfo]");
                content.AppendLine("Author                  = Evbetix");
                content.AppendLine("CreationDate            = " + System.DateTime.Now.ToString("dd.MM.yyyy"));
                content.AppendLine("InventoryID             = ");
                content.AppendLine("PackageGUID             = {" + lsDeployId.ToUpper() + "}");
                content.AppendLine("Description             = " + lsSingleSoftwareTitle);
                content.AppendLine("Method                  = Unattended");
                content.AppendLine("Tested on               = Win10 (x64), Win11 (x64)");
                content.AppendLine("Dependencies            = ");
                content.AppendLine("Command line options    = /S2");
                content.AppendLine("Last Change             = " + System.DateTime.Now.ToString("dd.MM.yyyy"));
                content.AppendLine("Build                   = 0");
                content.AppendLine("");

                content.AppendLine("[VarDefInfo]");

            // Each custom row becomes 'name, 0, 1', which by the format comment written in the
            // empty case means a computer variable that allows empty values. Rows with an empty
            // name are emitted here too.
            if (customparameter.Rows.Count == 0)
            {
                content.AppendLine("; <Variable>, <Type: 0=Computer 1=User>, <Allow NULL values: 0=No 1=Yes>");

            }
            else
            {

                foreach (DataRow customrow in customparameter.Rows)
                {
                    content.AppendLine(customrow["name"].ToString() + ", 0, 1");
                }
            }

            content.AppendLine("");

                // Setup 
                content.AppendLine("[Setup]");
                content.AppendLine("Version=14.2");
                content.AppendLine("ShowCaption =1");
                content.AppendLine("BlockInput=0");
                content.AppendLine("Platform =*");
                content.AppendLine("");

                // Requirements
                content.AppendLine("[Requirements]");
                content.AppendLine("");

                // Application
                content.AppendLine("[Application]");

            // PE

            if (lsPatchEmpirumManufacturer != "")
            {
                // ProductName comes from the patch folder's product or else from the hierarchy
                // product. %ProductName%, %DeveloperName% and %Version% defined in this section
                // feed the captions, registry keys and ApplicationDir below.
                if (lsPatchEmpirumProduct != "")
                {
                    content.AppendLine("ProductName=" + System.Net.WebUtility.HtmlEncode(lsPatchEmpirumProduct));
                }
                else

                {
                    content.AppendLine("ProductName=" + System.Net.WebUtility.HtmlEncode(liProductForHierarchy));
                    
                }
            }
            else
            {
                content.AppendLine("ProductName=" + liProductForHierarchy);
            }

            if (lsPatchEmpirumManufacturer != "")
            {

                content.AppendLine("DeveloperName=" + lsPatchEmpirumManufacturer);

                // In the patch case Version is the raw ReleaseName, the same value the XML uses in
                // that case.
                content.AppendLine("Version=" + NextFastPackage.ReleaseName);
            }
            else
            {
                content.AppendLine("DeveloperName=" + liManufacturerForHierarchy);
                content.AppendLine("Version=" + lsReleaseName);

            }
            content.AppendLine("Revision=0");
                content.AppendLine("SetupName=%ProductName% %Version% %SetupWizard%");
                content.AppendLine("Text1=\"%ProductName% %Version%\",         Arial,           30, , 2170F3, 4,    , LEFT BOLD ITALIC");
                content.AppendLine("Text2=\"%DeveloperName%\", Arial,           24, , 2170F3, 4,    , LEFT BOLD ITALIC");
                content.AppendLine("Text8=\"%Company%\", Arial,           18, , 2170F3, 4,  10, RIGHT BOLD ITALIC");
                content.AppendLine("Text9=\"%InstallationFor% %WindowsUser%\", Arial,           16, , 2170F3, 4, -18, BOTTOM ITALIC LEFT");
                content.AppendLine("BackgroundColor=EFEFEF,000000");
                content.AppendLine("CopyDialogRect=0%, 0%, 100%, 100%, HCENTER VCENTER");
                content.AppendLine("");
                content.AppendLine("; Register all installations in common registry key");
                content.AppendLine("UserKeyName=$Matrix42Packages$\\%DeveloperName%\\%ProductName%");
                content.AppendLine("MachineKeyName=$Matrix42Packages$\\%DeveloperName%\\%ProductName%\\%Version%");
                content.AppendLine("UninstallKeyName=Matrix42 - %DeveloperName% %ProductName% %Version%");
                content.AppendLine("UninstallDisplayName=Matrix42 - %DeveloperName% %ProductName% %Version%");
                // UninstallString reuses ReinstallString with /U appended; ReinstallString runs
                // the shared Setup.exe from %CommonSetupDir% on this package's installed
                // Setup.inf.
                content.AppendLine("UninstallString=%ReinstallString% /U");
                content.AppendLine("ReinstallString=\"%CommonSetupDir%\\Setup.exe\" \"%App%\\%SetupInfDir%\\Setup.inf\"");
                content.AppendLine("UninstallDisplayIcon=\"%ApplicationDir%\\%SetupInfDir%\\Setup.ico\",0");
                content.AppendLine("UninstallOptions=NOREMOVE NOREPAIR NOMODIFY");
                content.AppendLine("ReinstallMode=1");
                content.AppendLine("SrcDir=..");
                content.AppendLine("; Matrix42 Scripts are copied in a common scripts directory");
                // ApplicationDir is where the [Installer] section copies the setup files and where
                // [Set:Uninstall] calls Deliveries_Setup.exe from, so uninstalling does not need
                // the original source.
                content.AppendLine("ApplicationDir=%CommonAppData%\\$Matrix42Scripts$\\%DeveloperName%\\%ProductName%\\%Version%");
                content.AppendLine("");

                content.AppendLine("SetupInfDir=Install");
                content.AppendLine("DataDir=%Personal%");
                // Only the exact value 'disabled' gives AskUninstallOld=0; empty or any other text
                // gives 1.
                if (lsAskUninstallOld == "disabled")
                {
                    content.AppendLine("AskUninstallOld=0");
                }
                else
                {
                    content.AppendLine("AskUninstallOld=1");
                }

                content.AppendLine("ShellLinks=1");
                content.AppendLine("CommonShellLinks=1");
                content.AppendLine("CreateUnresolvableShellLinks=1");
                // UseStringSection selects [Strings:09], the English block below, as the source of
                // %EndMessageDesc%, %InstallationFor% and the other captions; the other language
                // blocks are written but not selected by this line.
                content.AppendLine("UseStringSection=Strings:09");
                content.AppendLine("UseSysStringSection =SysStrings:09");
                content.AppendLine("DateWarning=1");
                content.AppendLine("SizeWarning=0");
                content.AppendLine("Reboot=0");
                content.AppendLine("PreventExternalReboot=1");
                content.AppendLine("StartServicesOnReboot=1");
                // CallTimeOut takes the call timeout, 3600 by default, and AbortAfterCallTimeOut=1
                // follows it.
                content.AppendLine("CallTimeOut=" + lsTimeout);
                content.AppendLine("AbortAfterCallTimeOut=1");
                content.AppendLine("DisableCancelButton=1");
                content.AppendLine("ShowEndMessage=1");
                content.AppendLine("EndMessage=%EndMessageDesc%");
            content.AppendLine("");

                // Strings
                content.AppendLine("[Strings:07]");
            // Each [Strings:xx] block defines the same ten keys in one language; a key added to
            // one block belongs in all of them so the blocks stay interchangeable.
            content.AppendLine("Disk1=Installationsmedium 1");
                content.AppendLine("EndMessageDesc=Die Installation wurde erfolgreich abgeschlossen!");
                content.AppendLine("ErrorLogMessage=Die Installation/Deinstallation wurde mit einer Fehlermeldung abgebrochen!");
                content.AppendLine("InstallationFor=Installation für:");
                content.AppendLine("InstallerDesc=Dienstprogramm zum Installieren einzelner Komponenten.");
                content.AppendLine("InstallerName=Installationsprogramm");
                content.AppendLine("SetupWizard=Installations - Assistent");
                content.AppendLine("Uninstallation=deinstallieren");
            content.AppendLine("ErrorText=Fehler");
            content.AppendLine("CallingText=beim Aufruf von");
            content.AppendLine("");

            content.AppendLine("[Strings:09]");
            content.AppendLine("Disk1 = Installation media 1");
            content.AppendLine("EndMessageDesc=Installation was completed successfully!");
            content.AppendLine("ErrorLogMessage=The installation/uninstallation aborted with an error message!");
            content.AppendLine("InstallationFor=Installation for:");
            content.AppendLine("InstallerDesc=Service program to install single components.");
            content.AppendLine("InstallerName=Setup program");
            content.AppendLine("SetupWizard=Installation Wizard");
            content.AppendLine("Uninstallation=Uninstallation");
            content.AppendLine("ErrorText=Error");
            content.AppendLine("CallingText=launching");
            content.AppendLine("");

            content.AppendLine("[Strings:0c]");
            content.AppendLine("Disk1 = Support d'installation 1");
            content.AppendLine("EndMessageDesc=L'installation s'est déroulée avec succès!");
            content.AppendLine("ErrorLogMessage=L'installation/désinstallation a été interrompue par un message d'erreur!");
            content.AppendLine("InstallationFor=Installation pour:");
            content.AppendLine("InstallerDesc=Programme de service pour l'installation de composants individuels.");
            content.AppendLine("InstallerName=Programme d'installation");
            content.AppendLine("SetupWizard=Assistant d'installation");
            content.AppendLine("Uninstallation=Désinstallation");
            content.AppendLine("ErrorText=Erreur");
            content.AppendLine("CallingText=lancement");
            content.AppendLine("");

            content.AppendLine("[Strings:10]");
            content.AppendLine("Disk1 = Supporti di installazione 1");
            content.AppendLine("EndMessageDesc=L'installazione è stata completata con successo!");
            content.AppendLine("ErrorLogMessage=L'installazione/disinstallazione è stata interrotta con un messaggio di errore!");
            content.AppendLine("InstallationFor=Installazione per:");
            content.AppendLine("InstallerDesc=Utilità per l'installazione di singoli componenti.");
            content.AppendLine("InstallerName=Programma di installazione");
            content.AppendLine("SetupWizard=Installazione guidata");
            content.AppendLine("Uninstallation=Disinstallazione");
            content.AppendLine("ErrorText=Errore");
            content.AppendLine("CallingText=lancio");
            content.AppendLine("");

            content.AppendLine("[Strings:0a]");
            content.AppendLine("Disk1 = Soportes de instalación 1");
            content.AppendLine("EndMessageDesc=La instalación se ha realizado correctamente.");
            content.AppendLine("ErrorLogMessage=La instalación/desinstalación se ha interrumpido con un mensaje de error.");
            content.AppendLine("InstallationFor=Instalación para:");
            content.AppendLine("InstallerDesc=Programa de servicio para instalar componentes individuales.");
            content.AppendLine("InstallerName=Programa de instalación");
            content.AppendLine("SetupWizard=Asistente de instalación");
            content.AppendLine("Uninstallation=Desinstalación");
            content.AppendLine("ErrorText=Error");
            content.AppendLine("CallingText=lanzamiento de");
            content.AppendLine("");

            // The [SysStrings:xx] blocks supply the word for users in each language;
            // UseSysStringSection above points at the 09 one.
            content.AppendLine("[SysStrings: 07]");
            content.AppendLine("Users=Benutzer");
            content.AppendLine("");

            content.AppendLine("[SysStrings: 09]");
            content.AppendLine("Users=Users");
            content.AppendLine("");

            content.AppendLine("[SysStrings: 0c]");
            content.AppendLine("Users=Utilisateurs");
            content.AppendLine("");

            content.AppendLine("[SysStrings: 10]");
            content.AppendLine("Users=Utenti");
            content.AppendLine("");

            content.AppendLine("[SysStrings: 0a]");
            content.AppendLine("Users=Usuarios");
            content.AppendLine("");

            content.AppendLine("[Environment]");
            content.AppendLine(";Directory-Definitions");
            // These directory names match the subfolders AddDeploymentFiles creates under Data:
            // Files, Custom, Tools, Manual and Patches.
            content.AppendLine("VM_SourceDir=Files");
            content.AppendLine("VM_CustomDir=Custom");
            content.AppendLine("VM_ToolsDir=Tools");
            content.AppendLine("VM_ManualDir=Manual");
            content.AppendLine("VM_PatchDir=Patches");
            content.AppendLine("CommonSetupDir=%CommonFilesDir%\\Setup%SetupBits%");
            content.AppendLine("V_MachineValuesPath=\\\\%EmpirumServer%\\Values$\\MachineValues\\%DomainName%");
            content.AppendLine("V_UserValuesPath=%HKLM,\"Software\\matrix42\\Software Depot\",\"HomeServer\"%\\Values$\\UserValues\\%UserDomain%");
            content.AppendLine("");
            content.AppendLine("; Maschinenabhängige Variablen");
            content.AppendLine("; machine dependent variables");
            // The per-machine and per-user variable templates are written as ';' comment lines, so
            // they have no effect until someone edits the script.
            content.AppendLine(";VM_<Variable>=%%%V_MachineValuesPath%\\%ComputerName%.ini,%ComputerName%,<Variable>%%");
            content.AppendLine("");
            content.AppendLine("; Userabhängige Variablen");
            content.AppendLine("; user dependent variables");
            content.AppendLine(";VU_<Variable>=%%%V_UserValuesPath%\\%WindowsUser%.ini,%WindowsUser%,<Variable>%%");
            content.AppendLine("");
            content.AppendLine("; !!! Setzen der entsprechenden ReplaceEnv Befehle für die Variablen im Abschnitt[Product] nicht vergessen!!!");
            content.AppendLine("; !!! Don't forget to set the appropriate ReplaceEnv instructions for the variables in the section [Product]!!!");
            content.AppendLine("");

            // Encryption
            content.AppendLine("[Encryption]");
            content.AppendLine("");

            // Disks
            content.AppendLine("[Disks]");
            content.AppendLine("1=%Disk1%");
            content.AppendLine("");

            // Options
            content.AppendLine("[Options]");
            content.AppendLine("Installer = %InstallerName%, COPYALWAYS, Installer, \"%InstallerDesc%\"");
            content.AppendLine("Product   = %ProductName%,   COPYALWAYS, Product,   \"%ProductDesc%\"");
            content.AppendLine("");

            // Processes
            content.AppendLine("[Processes]");

            if (lsTerminate != "")
            {

                // The entry key is the product name with spaces removed, e.g. 'My Tool' becomes
                // 'MyTool', giving 'MyTool=app.exe,tool.exe,MyTool, KILLPROCESS ABORT'. The
                // AskKillProcesses lines in the install, uninstall and repair sets name the same
                // key, so both must be built the same way.
                content.AppendLine(NextFastPackage.Product.Replace(" ", "") + "=" + lsTerminate + "," + NextFastPackage.Product.Replace(" ", "") + ", KILLPROCESS ABORT");
                content.AppendLine("");
            }
            // Installer
            content.AppendLine("[Installer]");
            // Setup.exe and its help files come from four levels above the package folder and are
            // installed into %CommonSetupDir%, the folder ReinstallString runs Setup.exe from.
            content.AppendLine("1:..\\..\\..\\..\\User\\Setup.exe,          %CommonSetupDir%, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
            content.AppendLine("1:..\\..\\..\\..\\User\\SetupDeu.chm,       %CommonSetupDir%, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
            content.AppendLine("1:..\\..\\..\\..\\User\\SetupEnu.chm,       %CommonSetupDir%, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
            content.AppendLine("1:%SetupInfDir%\\Setup.inf,                             , NORMAL,                                             0");
            content.AppendLine("1:%Temp%\\Setup64.exe,                  %CommonSetupDir%\\Setup.exe,   ALWAYS NOSIZEWARNING SETUP WINDOWS64,   0");
            content.AppendLine("; 1:%SetupInfDir%\\Setup.ico,                             , NORMAL,                                           0");
            content.AppendLine("; 1:%SetupInfDir%\\Logo.bmp,                              , NORMAL,                                           0");

            if (blNeedsSourceForUninstall)
            {
                // GetFiles lists only the top level of FinalZipPath and throws if that folder is
                // missing; the exception is not caught and leaves this method and
                // AddDeploymentFiles. Each file name becomes a line copying %Src%\Files\<name>
                // into %ApplicationDir%\Install.
                string[] lsPackages = System.IO.Directory.GetFiles(NextFastPackage.FinalZipPath, "*.*", System.IO.SearchOption.TopDirectoryOnly);
                foreach (string lsPackage in lsPackages)
                {

                    content.AppendLine("1:%Src%\\%VM_SourceDir%\\" + Path.GetFileName(lsPackage) + ", %ApplicationDir%\\Install, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
                }

            }
            else
            {

                // Without that flag, a fixed set of five files is copied to
                // %ApplicationDir%\Install, where [Set:Uninstall] calls Deliveries_Setup.exe
                // TYPE=X after installation.
                content.AppendLine("1:%Src%\\%VM_SourceDir%\\Deliveries_Setup.exe, %ApplicationDir%\\Install, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
                content.AppendLine("1:%Src%\\%VM_SourceDir%\\Deliveries_Setup.exe.config, %ApplicationDir%\\Install, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
                content.AppendLine("1:%Src%\\%VM_SourceDir%\\Deploy.xml, %ApplicationDir%\\Install, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
                content.AppendLine("1:%Src%\\%VM_SourceDir%\\Deploy.xsd, %ApplicationDir%\\Install, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
                content.AppendLine("1:%Src%\\%VM_SourceDir%\\Deploy.xsl, %ApplicationDir%\\Install, OPTIONAL USEFILENAME DIRECTORY NOSIZEWARNING SETUP, 0");
            }
           
            // Product
            if (lblmsstore == true)
            {
                // For a store package, the payload is copied from %SRC%\Files to C:\Temp\UP and
                // then into %AppData%\UP, where Add-AppxPackage registers it. Uninstall calls
                // Remove-AppxPackage with the uploaded file name minus its extension, e.g.
                // 'App_1.0.msix' gives 'App_1.0'.
                content.AppendLine("[Product]");
                content.AppendLine(";ReplaceEnv <Variable>");
                content.AppendLine("#Set:Product");
                content.AppendLine("#Set:Installation,CLIENT DONTDELETE");
                content.AppendLine("#Set:Deinstallation, DELETE");
                content.AppendLine("#Reg:OnUninstallProduct, DELETE");
                content.AppendLine("#Reg:Product");
                content.AppendLine("#Ini:Product");
                content.AppendLine("#Security:Product");
                content.AppendLine("");
                content.AppendLine("[Set:Product]");
                content.AppendLine("MkDir \"C:\\Temp\\UP\"");
                content.AppendLine("Sleep 300");
                content.AppendLine("CallHidden xcopy \"%SRC%\\Files\\*\" \"C:\\Temp\\UP\" /E /Y");
                content.AppendLine("Sleep 5000");
                content.AppendLine("");
                content.AppendLine("[Set:Installation]");
                content.AppendLine("AddMeter -1");
                content.AppendLine("MkDir \"%AppData%\\UP\"");
                content.AppendLine("Sleep 300");
                content.AppendLine("CallHidden xcopy \"C:\\Temp\\UP\\*\" \"%AppData%\\UP\\\" /E /Y");
                content.AppendLine("Sleep 300");
                // Path.GetFileName strips any folder part from the cached upload name, so only the
                // file name is appended to %AppData%\UP.
                content.AppendLine("Callhidden cmd.exe /c powershell.exe -ExecutionPolicy bypass -command \"& Add-AppxPackage -Path \"%AppData%\\UP\\" + Path.GetFileName(msUploadedMainFilename) + "\"");
                content.AppendLine("If \"%ErrorLevel%\" <> \"0\" Then \"SET:InstallationError\" EndIf");
                content.AppendLine("");
                content.AppendLine("[Set:Deinstallation]");
                content.AppendLine("If \"%ErrorLevel%\" <> \"0\" Then \"SET:DeInstallationError\" EndIf");
                content.AppendLine("-Callhidden cmd.exe /c powershell.exe -ExecutionPolicy bypass -command \"& Remove-AppxPackage -Package \"" + Path.GetFileNameWithoutExtension(msUploadedMainFilename) + "\"");
                content.AppendLine("-AddMeter -1");

            }
            else
            {
                content.AppendLine("[Product]");
                content.AppendLine("; ReplaceEnv<Variable>");
                content.AppendLine("");
                content.AppendLine("#Set:Product");
                content.AppendLine("#Set:Install, DONTDELETE");
                content.AppendLine("#Set:UserInstall, CLIENT DONTDELETE");
                content.AppendLine("#Set:Uninstall, DELETE");
                content.AppendLine("#Set:Repair, DONTDELETE");
                content.AppendLine("#Reg:OnUninstallProduct, DELETE");
                content.AppendLine("#Reg:Product");
                content.AppendLine("#Ini:Product");
                content.AppendLine("#Security:Product");
                content.AppendLine("");
                content.AppendLine("[Set:Product]");
                content.AppendLine("");
                content.AppendLine("[Set:Install]");
                content.AppendLine("AddMeter -1");
                // AskKillProcesses is written only when a [Processes] entry exists for it to refer
                // to, and it uses the user timeout as its wait.
                if (lsTerminate != "")
                {

                    content.AppendLine("; Prompt to the User if the application is running ? Close the program after timeout");
                    content.AppendLine("AskKillProcesses " + lsUserTimeout + ", " + NextFastPackage.Product.Replace(" ", ""));
                }
                content.AppendLine("Call \"%Src%\\%VM_SourceDir%\\Deliveries_Setup.exe\" TYPE=I");
                content.AppendLine("If \"%ErrorLevel%\" <> \"0\" Then \"SET:InstallationError\" EndIf");
                content.AppendLine("");
                content.AppendLine("[Set:UserInstall]");
                content.AppendLine("Call \"%Src%\\%VM_SourceDir%\\Deliveries_Setup.exe\" TYPE=IU");
                content.AppendLine("");
                content.AppendLine("[Set:Uninstall]");
                content.AppendLine("If \"%ErrorLevel%\" <> \"0\" Then \"SET:DeInstallationError\" EndIf");
                // Uninstall calls the copy under %ApplicationDir%\Install rather than %Src%, so it
                // depends on the [Installer] lines above having copied the file there.
                content.AppendLine("-Call \"%ApplicationDir%\\Install\\Deliveries_Setup.exe\" TYPE=X");
                if (lsTerminate != "")
                {

                    content.AppendLine("; Prompt to the User if the application is running ? Close the program after timeout");
                    content.AppendLine("-AskKillProcesses " + lsUserTimeout + ", " + NextFastPackage.Product.Replace(" ", ""));
                }
                content.AppendLine("-AddMeter -1");
                content.AppendLine("");
                content.AppendLine("[Set:Repair]");
                content.AppendLine("AddMeter -1");
                if (lsTerminate != "")
                {

                    content.AppendLine("; Prompt to the User if the application is running ? Close the program after timeout");
                    content.AppendLine("AskKillProcesses " + lsUserTimeout + ", " + NextFastPackage.Product.Replace(" ", ""));
                }
                content.AppendLine("Call \"%Src%\\%VM_SourceDir%\\Deliveries_Setup.exe\" TYPE=R");
                content.AppendLine("If \"%ErrorLevel%\" <> \"0\" Then \"SET:RepairError\" EndIf");
                content.AppendLine("");
                content.AppendLine("[Reg:OnUninstallProduct]");
                content.AppendLine("");
                content.AppendLine("[Reg:Product]");
                content.AppendLine("");
                content.AppendLine("[Ini:Product]");
                content.AppendLine("");
                content.AppendLine("[Security:Product]");
                content.AppendLine("");
                content.AppendLine("[Shell:Product]");
                content.AppendLine("");
                content.AppendLine("[Set:InstallationError]");
                // The error messages use the caller-supplied manufacturer, product and version;
                // from AddDeploymentFiles these are e.g. 'Vendor', 'Tool (x64) EN' and the package
                // version.
                content.AppendLine("ErrorLogMsg %ErrorText% %ErrorLevel% %CallingText% " + lsManufacturer + " " + lsProduct + " " + lsVersion);
                content.AppendLine("Abort");
                content.AppendLine("");
                content.AppendLine("[Set:DeInstallationError]");
                content.AppendLine("-Abort");
                content.AppendLine("-ErrorLogMsg %ErrorText% %ErrorLevel% %CallingText% " + lsManufacturer + " " + lsProduct + " " + lsVersion);
                content.AppendLine("");
                content.AppendLine("[Set:RepairError]");
                content.AppendLine("ErrorLogMsg %ErrorText% %ErrorLevel% %CallingText% " + lsManufacturer + " " + lsProduct + " " + lsVersion);
                content.AppendLine("Abort");
                content.AppendLine("");
                content.AppendLine("");
                
            }

            writeToLogFile("creatematirx42scriptsplus done", false);
            // AppendLine ends each line with Environment.NewLine; the caller turns the returned
            // text into bytes and writes setup.inf.
            return content.ToString();
            }
    }
}
