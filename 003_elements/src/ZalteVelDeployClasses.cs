/*
 * Builds deployment artefacts for several targets from package metadata and a name/value parameter
 * table. For clsNextDeploymentSecunia, CreateSecuniaScripts emits a package-content XML. Its
 * embedded JScript extracts the carried files into a temp folder, unpacks the download with 7z and
 * runs the setup. AddDeploymentFiles then fills the empty packageFiles placeholder with file URLs
 * and writes package_content.xml. For clsNextDeploymentUEV, callers fill the DataTable properties
 * first; AddDeploymentFiles then resolves a file name and saves the XML that GetUEVFile assembles
 * from those tables. FindBetween is a standalone string helper on the SCCM partial class.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Data;
using System.Windows.Forms;
using Ionic.Zip;
using System.Xml;

namespace elements
{
    public partial class clsNextDeploymentSCCM : clsNextDeployment
    {
        /// <summary>
        /// Returns the text between the first occurrence of lsStart and the next following lsEnd,
        /// or an empty string when lsLine is empty or no pair is found. It walks one character at a
        /// time: it first matches the start marker, then jumps past it and tests each later
        /// position for the end marker. Example: "a[bc]d" with "[" and "]" finds the start at 1 and
        /// the end at 4, and returns "bc".
        /// </summary>
        public static string FindBetween(string lsLine, string lsStart, string lsEnd)
        {
            int liPos;
            int liAltPos;
            string lsResult;
            bool lbFound;
            liPos = 0;
            liAltPos = 0;
            lsResult = "";
            lbFound = false;
            // An empty line skips the loop, so the result stays "".
            if (lsLine.Length > 0)
                do
                {
                    // Once a start has been found, lbFound blocks further start matches, so the
                    // earliest start marker is the one kept.
                    if (lsLine.Substring(liPos, lsStart.Length) == lsStart && !lbFound)
                    {
                        liAltPos = liPos;
                        lbFound = true;
                        // Stepping past the start marker means the end test on the same pass looks
                        // just after it, so an end marker equal to the start is not matched
                        // against itself.
                        liPos = liPos + lsStart.Length;
                    }

                    if (lsLine.Substring(liPos, lsEnd.Length) == lsEnd)
                    {
                        if (lbFound)
                        {
                            // The slice begins right after the start marker and stops just before
                            // the position where the end marker matched.
                            lsResult = lsLine.Substring(liAltPos + lsStart.Length, liPos - liAltPos - lsStart.Length);
                            break;
                        }
                        else
                            lbFound = false;
                    }
                    liPos = liPos + 1;
                }
                while (liPos < lsLine.Length - lsStart.Length);
            return lsResult;
        }
    }
    /// <summary>
    /// Produces a custom package definition for this target: an XML carrying an install script,
    /// plus the list of files the package must carry.
    /// </summary>
    public class clsNextDeploymentSecunia : clsNextDeployment
    {
        /// <summary>
        /// Reads releaseid and deployid from the parameter table, where the last matching row wins.
        /// It builds the package XML through CreateSecuniaScripts, swaps its empty packageFiles
        /// placeholder for the download list and writes the result as package_content.xml into the
        /// FinalZipPath folder.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            string lsReleaseId = "";
            string lsDeployId = "";
            foreach (DataRow lrRow in loParameterTable.Select("name='releaseid'"))                
                    lsReleaseId = lrRow["value"].ToString();
            foreach (DataRow lrRow in loParameterTable.Select("name='deployid'"))
                lsDeployId = lrRow["value"].ToString();

            writeToLogFile("creating script",false); 
            // The XML returned here still contains the literal "<packageFiles></packageFiles>"
            // emitted by CreateSecuniaScripts; the Replace further down depends on that exact
            // text.
            var lsDeployXML = CreateSecuniaScripts(NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product,
                NextFastPackage.Version,  NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.UninstallKey,
                 lsReleaseId, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, loParameterTable);


            var lsPackageFiles = new StringBuilder();

            // The generated script extracts embedded files 1 to 5 into its temp folder and later
            // calls 7z.exe and packagedownload.aspx there by name, so these helper files and the
            // download entry below are what it looks for.
            lsPackageFiles.AppendLine("<packageFile><![CDATA[" + "https://productive.fentatia.ch/fragments2/Content/packagetemplate/secunia/7z.exe" + "]]></packageFile>");
            lsPackageFiles.AppendLine("<packageFile><![CDATA[" + "https://productive.fentatia.ch/fragments2/Content/packagetemplate/secunia/7z.sfx" + "]]></packageFile>");
            lsPackageFiles.AppendLine("<packageFile><![CDATA[" + "https://productive.fentatia.ch/fragments2/Content/packagetemplate/secunia/7z.dll" + "]]></packageFile>");
            lsPackageFiles.AppendLine("<packageFile><![CDATA[" + "https://productive.fentatia.ch/fragments2/Content/packagetemplate/secunia/7zCon.sfx" + "]]></packageFile>");

            // Collects every parameter whose name starts with "shop" into a query string. It
            // leaves out shopdeployment and any value containing a backslash, an apostrophe or an
            // asterisk. Example: shoplang=de and shoppath=C:\x give "&shoplang=de".
            var lsRegularString = "";
            foreach (DataRow lrRow in loParameterTable.Rows)
            {
                if (lrRow["name"].ToString().StartsWith("shop"))
                {
                    var lbValid = true;
                    if (lrRow["name"].ToString().Contains("shopdeployment"))
                        lbValid = false;
                    if (lrRow["value"].ToString().Contains("\\"))
                        lbValid = false;
                    if (lrRow["value"].ToString().Contains("\'"))
                        lbValid = false;
                    if (lrRow["value"].ToString().Contains("*"))
                        lbValid = false;

                    if (lbValid)
                        lsRegularString = lsRegularString + "&" + lrRow["name"].ToString() + "=" + lrRow["value"].ToString();

                }
            }

            // The deploy id opens the query string and the shop pairs follow. Any "&amp;" turns
            // back into "&" and spaces become %20, so "shopname=My App" is sent as
            // "shopname=My%20App".
            lsPackageFiles.AppendLine("<packageFile>"+@"<![CDATA[" + "https://productive.fentatia.ch/fragments2/AspWebForms/Shared/Interface/packagedownload.aspx?deployid=" + lsDeployId + lsRegularString.Replace("&amp;", "&").Replace(" ", "%20") + "]]>" + "</packageFile>");
            // If the placeholder text is absent, Replace changes nothing and the package carries
            // no file entries.
            lsDeployXML = lsDeployXML.Replace("<packageFiles></packageFiles>", "<packageFiles>" + lsPackageFiles.ToString() + "</packageFiles>");

            var UTF8Encoding = System.Text.Encoding.UTF8;
            // Encoding.GetBytes emits no byte-order mark, so the file starts directly with the XML
            // declaration.
            var lbInstallScript = UTF8Encoding.GetBytes(lsDeployXML);
            
                writeToLogFile("installscript is: " + lsDeployXML,false);
                // Any write failure is caught and discarded, so the method returns normally
                // whether or not the file was written.
                try
                {
                    File.WriteAllBytes(NextFastPackage.FinalZipPath + @"\package_content.xml", lbInstallScript);
                }
                catch
                {
                }
        }
        /// <summary>
        /// Returns the full package-content XML as a string. Header fields and the execute script
        /// come from the product values. An empty packageFiles element is left for the caller to
        /// fill, and the applicability section depends on the architecture and install folders. Two
        /// parameter rows, shopsecuniaalwaysinstallable and shopsecuniaadditionallog, change the
        /// output; their values are compared in lower case.
        /// </summary>
        public static string CreateSecuniaScripts(string lsDeployXML, string lsManufacturer, string lsProduct, 
            string lsVersion, string lsReleaseName, string lsArchitectures, string lsUninstallKey, string lsReleaseId, 
            string lsMainInstallFolderx86, string lsMainInstallFolderx64, string lsMainExeFile, DataTable loParameterTable)
        {
            var lsResult = new StringBuilder();
            
            // These defaults apply when the parameter rows are missing: not always installable,
            // logging on.
            string lsAlwaysInstallable = "disabled";
            string lsLogging = "enabled";
            foreach (DataRow lrRow in loParameterTable.Rows)
            {
                if (lrRow["name"].ToString() == "shopsecuniaalwaysinstallable")
                    lsAlwaysInstallable = lrRow["value"].ToString().ToLower();
                if (lrRow["name"].ToString() == "shopsecuniaadditionallog")
                    lsLogging = lrRow["value"].ToString().ToLower();
            }
            
            // Only "enabled" (after lowering, so "Enabled" works too) yields "true"; any other
            // value, including empty, yields "false".
            var lsAlwaysInstall = "true";
            if (lsAlwaysInstallable != "enabled")
                lsAlwaysInstall = "false";

            lsResult.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
            lsResult.AppendLine("");
            lsResult.AppendLine("<packageContent>");
            lsResult.AppendLine("");
            lsResult.AppendLine("	<csiVersion><![CDATA[7.5.0.9]]></csiVersion>");
            lsResult.AppendLine("	<packageName><![CDATA[Flexera Package - " + lsProduct + " " + lsReleaseName + " " + lsArchitectures + "]]></packageName>");
            lsResult.AppendLine("	<description><![CDATA[This is a custom Flexera package for " + lsProduct + " " + lsReleaseName + " " + lsArchitectures + ", applied for all hosts running versions " + lsVersion + ".0.0.0 to "+lsReleaseName+" of the product.]]></description>");
            lsResult.AppendLine("	<reference><![CDATA[]]></reference>");
            lsResult.AppendLine("	<execute><![CDATA[var Title = \"Flexera Package - " + lsProduct+" "+ lsReleaseName + " " +  lsArchitectures + "\";");
            // The release id is lowercased here and again in the GUID element, so both carry the
            // same value; the script's main returns 1 if it is empty.
            lsResult.AppendLine("var GUID = \""+lsReleaseId.ToLower()+"\";");
            lsResult.AppendLine("var optionalParams = \"\";");
            lsResult.AppendLine("");
            lsResult.AppendLine("");
            lsResult.AppendLine("var exampleVariable = \"\";");

            lsResult.AppendLine("");
            lsResult.AppendLine("function main() {");
            lsResult.AppendLine("");
            lsResult.AppendLine("  writelog( \" *** Initializing Patch Installation *** \" );");
            lsResult.AppendLine("  if ( !GUID ) {");
            lsResult.AppendLine("    server.logMessage( \"No GUID supplied for package \" + Title );");
            lsResult.AppendLine("    return 1;");
            lsResult.AppendLine("  }");
            lsResult.AppendLine("");
            lsResult.AppendLine("  writelog( \"Running package \" + Title );");
            lsResult.AppendLine("  server.logMessage( \"Running package \" + Title );");
            lsResult.AppendLine("  writelog( \"GUID : \" + GUID );");
            lsResult.AppendLine("  server.logMessage( \"GUID : \" + GUID );");
            lsResult.AppendLine("");
            lsResult.AppendLine("  var numFiles = server.numberOfFiles;");
            // The script needs at least two embedded files before it goes on.
            lsResult.AppendLine("  if ( numFiles < 2 ) {");
            lsResult.AppendLine("    server.logMessage( \"No embedded files. Aborting.\" );" );
            lsResult.AppendLine("    writelog( \"No embedded files. Aborting.\" );" );
            lsResult.AppendLine("    return 1;");
            lsResult.AppendLine("  }");
            lsResult.AppendLine("");
            lsResult.AppendLine("  try {");
            lsResult.AppendLine("");
            lsResult.AppendLine("    var filename = server.getFilename( 1 );");
            lsResult.AppendLine("    if ( !filename ) {");
            lsResult.AppendLine("      writelog( \"Cannot read filename: \" + filename + \"  from file. Corrupted file.\" );");
            lsResult.AppendLine("      server.logMessage( \"Cannot read filename: \" + filename + \"  from file. Corrupted file.\" );" );
            lsResult.AppendLine("      return 1;");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("");
            lsResult.AppendLine("    var shell = new ActiveXObject( \"WScript.Shell\" );");
            lsResult.AppendLine("    var temp = shell.ExpandEnvironmentStrings( \"%TEMP%\" );");
            lsResult.AppendLine("");
            lsResult.AppendLine("    var sys = new ActiveXObject( \"Scripting.FileSystemObject\" );");
            lsResult.AppendLine("    var outdir;");
            // Each release unpacks into its own %TEMP%\<GUID> folder, reusing the folder if it
            // already exists.
            lsResult.AppendLine("    var tempPath = temp + \"\\\\\" + GUID;");
            lsResult.AppendLine("    try {");
            lsResult.AppendLine("      if ( sys.FolderExists( tempPath ) ) {");
            lsResult.AppendLine("        outdir = sys.GetFolder( tempPath );" );
            lsResult.AppendLine("      } else {");
            lsResult.AppendLine("        outdir = sys.CreateFolder( tempPath );" );
            lsResult.AppendLine("      }");
            lsResult.AppendLine("    } catch ( ex ) {");
            lsResult.AppendLine("      server.logMessage( \"Exception with get/create temporary directory \" + ex.number + \" : \" + ex.message );" );
            lsResult.AppendLine("      writelog( \"Exception with get/create temporary directory \" + ex.number + \" : \" + ex.message );" );
            lsResult.AppendLine("      return 1;");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("    var tempFileWithPath = outdir.Path + \"\\\\\" + filename;");
            lsResult.AppendLine("");
            // Only file 1 is checked against its stored SHA-1 sum; a mismatch stops the install
            // with exit code 1.
            lsResult.AppendLine("    var sha1Sum = server.getSHA1Sum(1); // file at index 1");
            lsResult.AppendLine("    if ( !sha1Sum ) {" );
            lsResult.AppendLine("      server.logMessage( \"Cannot read SHA1SUM from file. Corrupted file.\" );");
            lsResult.AppendLine("      writelog( \"Cannot read SHA1SUM from file. Corrupted file.\" );");
            lsResult.AppendLine("      return 1;");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("");
            lsResult.AppendLine("    try {");
            lsResult.AppendLine("      writelog( \"Extracting file 1 to \" + tempFileWithPath + \".\" );");
            lsResult.AppendLine("      server.extractFile(1, tempFileWithPath); // file at index 1");
            lsResult.AppendLine("    } catch ( ex ) {");
            // An extraction error is only logged and the script carries on, as the file may
            // already be present from an earlier run.
            lsResult.AppendLine("      server.logMessage( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("      writelog( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("    var sha1SumCalc = server.getSHA1Sum( tempFileWithPath );");
            lsResult.AppendLine("    if ( sha1SumCalc !== sha1Sum ) {");
            lsResult.AppendLine("      server.logMessage( \"Wrong SHA1SUM. Corrupted file.\" );");
            lsResult.AppendLine("      writelog( \"Wrong SHA1SUM. Corrupted file.\" );");
            lsResult.AppendLine("      return 1;");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("");
            lsResult.AppendLine("    filename = server.getFilename( 2 )");
            lsResult.AppendLine("    tempFileWithPath = outdir.Path + \"\\\\\" + filename;");
            lsResult.AppendLine("    try {");
            lsResult.AppendLine("      writelog( \"Extracting file 2 to \" + tempFileWithPath + \".\" );");
            lsResult.AppendLine("      server.extractFile(2, tempFileWithPath); // file at index 2");
            lsResult.AppendLine("    } catch ( ex ) {");
            lsResult.AppendLine("      server.logMessage( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("      writelog( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("");


            lsResult.AppendLine("    filename = server.getFilename( 3 )");
            lsResult.AppendLine("    tempFileWithPath = outdir.Path + \"\\\\\" + filename;");
            lsResult.AppendLine("    try {");
            lsResult.AppendLine("      writelog( \"Extracting file 3 to \" + tempFileWithPath + \".\" );");
            lsResult.AppendLine("      server.extractFile(3, tempFileWithPath); // file at index 3");
            lsResult.AppendLine("    } catch ( ex ) {");
            lsResult.AppendLine("      server.logMessage( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("      writelog( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("");

            lsResult.AppendLine("    filename = server.getFilename( 4 )");
            lsResult.AppendLine("    tempFileWithPath = outdir.Path + \"\\\\\" + filename;");
            lsResult.AppendLine("    try {");
            lsResult.AppendLine("      writelog( \"Extracting file 4 to \" + tempFileWithPath + \".\" );");
            lsResult.AppendLine("      server.extractFile(4, tempFileWithPath); // file at index 4");
            lsResult.AppendLine("    } catch ( ex ) {");
            lsResult.AppendLine("      server.logMessage( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("      writelog( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("");

            lsResult.AppendLine("    filename = server.getFilename( 5 )");
            lsResult.AppendLine("    tempFileWithPath = outdir.Path + \"\\\\\" + filename;");
            lsResult.AppendLine("    try {");
            lsResult.AppendLine("      writelog( \"Extracting file 5 to \" + tempFileWithPath + \".\" );");
            lsResult.AppendLine("      server.extractFile(5, tempFileWithPath); // file at index 5");
            lsResult.AppendLine("    } catch ( ex ) {");
            lsResult.AppendLine("      server.logMessage( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("      writelog( \"Error when extracting file \" + ex.number + \" : \" + ex.message + \"File may already exist.\" );");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("");

            lsResult.AppendLine("    // File is ok - construct a command line argument string as needed.");
            lsResult.AppendLine("    var userSpecficParams = \"\";");
            
            lsResult.AppendLine("    var commandLine = tempFileWithPath + \" \" + userSpecficParams  + \" \" + optionalParams;");
            lsResult.AppendLine("");
            // The download is unpacked with the bundled 7z.exe into the same temp folder, which is
            // where deliveries_setup.exe is then run from.
            lsResult.AppendLine("    writelog(outdir.Path + \"\\\\7z.exe x packagedownload.aspx -o\\\"\" + outdir.Path + \"\\\"\");");
            lsResult.AppendLine(@"    var unzipexec = shell.Exec(outdir.Path + ""\\7z.exe x "" + outdir.Path + ""\\packagedownload.aspx -o\"""" + outdir.Path + ""\"""");");
            // 3 * 3600 * 1000 is 10,800,000 milliseconds, a three-hour limit for the unpack step.
            lsResult.AppendLine("    wait(unzipexec, 3 * 3600 * 1000);");
            lsResult.AppendLine("");
            lsResult.AppendLine("    writelog(\"running \" + outdir.Path + \"\\\\deliveries_setup.exe\");");
            lsResult.AppendLine("    var exec = shell.Exec(outdir.Path + \"\\\\deliveries_setup.exe\");");
            lsResult.AppendLine("");
            lsResult.AppendLine("    wait(exec, 3 * 3600 * 1000 ); // timeout in 3 hours");
            lsResult.AppendLine("");
            // Exec.Status stays 0 while the process runs, so a zero here means the three-hour wait
            // ran out. The process is then terminated and given five minutes to stop, the temp
            // folder is removed and 1 is returned.
            lsResult.AppendLine("    if ( !exec.Status ) {");
            lsResult.AppendLine("      server.logMessage( \"Executed command, but failed to complete. Abandoning.\" );");
            lsResult.AppendLine("	     exec.Terminate();");
            lsResult.AppendLine("	     wait( exec, 300 * 1000 ); // timeout in 5 mins ");
            lsResult.AppendLine("	     sys.DeleteFolder( outdir.Path );");
            lsResult.AppendLine("	     return 1;");
            lsResult.AppendLine("    } else {");
            lsResult.AppendLine("      server.logMessage( \"Executed command, return status is \" + exec.ExitCode );");
            // On completion, a registry key named after the GUID is written with the package title
            // as its default value, whatever exit code the setup returned. The temp folder is
            // removed in both branches.
            lsResult.AppendLine("      shell.RegWrite( \"HKLM\\\\Software\\\\Secunia\\\\Updates\\\\Installed\\\\\" + GUID + \"\\\\\", Title );");
            lsResult.AppendLine("	     sys.DeleteFolder( outdir.Path );");
            lsResult.AppendLine("    }");
            lsResult.AppendLine("");
            lsResult.AppendLine("    server.logMessage( \"Finished running package \" + Title );");
            lsResult.AppendLine("  writelog( \" *** Finished Patch Installation *** \" );");
            lsResult.AppendLine("");
            // The setup's exit code becomes main's return value, which the last lines of the
            // script pass to server.setExitCode.
            lsResult.AppendLine("    return exec.ExitCode;");
            lsResult.AppendLine("");
            lsResult.AppendLine("  } catch ( ex ) {");
            lsResult.AppendLine("    server.logMessage( \"Exception \" + ex.number + \" : \" + ex.message );");
            // Any uncaught script exception is logged, and its error number is used as the exit
            // code.
            lsResult.AppendLine("    return ex.number;");
            lsResult.AppendLine("  }");
            lsResult.AppendLine("}");
            lsResult.AppendLine("");
            lsResult.AppendLine("");
            lsResult.AppendLine("// The function waits for the command to complete its execution or times out");
            // Polls once per second until the process leaves the running state or the timeout in
            // milliseconds has passed; it never terminates the process itself.
            lsResult.AppendLine("function wait( execObject, timeout ) {");
            lsResult.AppendLine("  var start = (new Date()).valueOf();");
            lsResult.AppendLine("  while ( 0 === execObject.Status && (new Date()).valueOf()-start < timeout ) {");
            lsResult.AppendLine("    server.sleep(1000);");
            lsResult.AppendLine("  }");
            lsResult.AppendLine("}");
            lsResult.AppendLine("");


            lsResult.AppendLine("function writelog (myline)");
            lsResult.AppendLine("{");
            lsResult.AppendLine("");
            lsResult.AppendLine("try");
            lsResult.AppendLine("{");
            lsResult.AppendLine("   var logshell = new ActiveXObject( \"WScript.Shell\" );");
            lsResult.AppendLine("	var logfso = new ActiveXObject(\"Scripting.FileSystemObject\");");
            // With additional logging set to "disabled", writelog only creates the two ActiveX
            // objects and writes nothing. Any other value appends a timestamped line to
            // %TEMP%\secuniapatch.log.
            if (lsLogging != "disabled")
            {
                // OpenTextFile mode 8 appends, and the true argument creates the file if it does
                // not exist.
                lsResult.AppendLine("	var logfile = logfso.OpenTextFile(logshell.ExpandEnvironmentStrings(\"%TEMP%\\\\secuniapatch.log\"),8,true);");
                lsResult.AppendLine("	var date = new Date()");
                lsResult.AppendLine("	var strdate = date.getFullYear() + \"-\" + (date.getMonth() + 1) + \"-\" + date.getDate() + \" \" +  date.getHours() + \":\" + date.getMinutes() + \":\" + date.getSeconds();");
                lsResult.AppendLine("	logfile.WriteLine(strdate + \" \" + myline);");
                lsResult.AppendLine("	logfile.close();");
            }

            lsResult.AppendLine("}");
            // Logging errors are swallowed inside the script so they cannot abort the install.
            lsResult.AppendLine("catch (e) { }");
            lsResult.AppendLine("");
            lsResult.AppendLine("}");
            lsResult.AppendLine("");
            // These top-level lines run main after the functions are defined and hand its result
            // to the host as the exit code.
            lsResult.AppendLine("var exitCode = main();");
            lsResult.AppendLine("server.setExitCode( exitCode );");
            lsResult.AppendLine("server.logMessage( \"Returning \" + server.getExitCode() );");
            lsResult.AppendLine("");
            lsResult.AppendLine("");
            lsResult.AppendLine("]]></execute>");
            lsResult.AppendLine(@"	<source><![CDATA[js]]></source>");
            // Left empty on purpose; AddDeploymentFiles replaces this exact element with the list
            // of package files.
            lsResult.AppendLine("	<packageFiles></packageFiles>");
            lsResult.AppendLine("");
            
            // Records whether an applicability path was written; if none was, a bare
            // applicabilityPaths block holding only alwaysInstallable is emitted below.
            var lrPathAdded = false;
            // For x64 packages only the x64 install folder is used; if that folder is empty, the
            // bare block is written instead.
            if (lsArchitectures == "x64")
            {
                if (lsMainInstallFolderx64 != "")
                {
                    lrPathAdded = true;
                    lsResult.AppendLine("	<applicabilityPaths>");
                    lsResult.AppendLine("       <applicabilityPath><![CDATA[" + lsMainInstallFolderx64 + @"\" + lsMainExeFile + "]]></applicabilityPath>");
                    lsResult.AppendLine(@"       <applicabilityPathOptions><![CDATA[]]></applicabilityPathOptions>");
                    lsResult.AppendLine("		<alwaysInstallable><![CDATA[" + lsAlwaysInstall + "]]></alwaysInstallable>");
                    lsResult.AppendLine("	</applicabilityPaths>");
                }
            }
            else
            {
                // Any architecture other than "x64" starts from the x86 folder and also lists the
                // x64 folder when it is set and differs. Example: x86 "C:\Program Files
                // (x86)\App", x64 "C:\Program Files\App" and exe "app.exe" give two paths, one per
                // folder.
                if (lsMainInstallFolderx86 != "")
                {
                    lrPathAdded = true;
                    lsResult.AppendLine("	<applicabilityPaths>");
                    lsResult.AppendLine("       <applicabilityPath><![CDATA[" + lsMainInstallFolderx86 + @"\" + lsMainExeFile + "]]></applicabilityPath>");
                    lsResult.AppendLine(@"       <applicabilityPathOptions><![CDATA[]]></applicabilityPathOptions>");
                    if ((lsMainInstallFolderx64 != lsMainInstallFolderx86) && (lsMainInstallFolderx64 != ""))
                    {
                        lsResult.AppendLine("       <applicabilityPath><![CDATA[" + lsMainInstallFolderx64 + @"\" + lsMainExeFile + "]]></applicabilityPath>");
                        lsResult.AppendLine(@"       <applicabilityPathOptions><![CDATA[]]></applicabilityPathOptions>");
                    }
                    lsResult.AppendLine("		<alwaysInstallable><![CDATA[" + lsAlwaysInstall + "]]></alwaysInstallable>");
                    lsResult.AppendLine("	</applicabilityPaths>");
                }

            }
            // Reached when the main folder chosen for the architecture is empty.
            if (lrPathAdded == false)
            {
                lsResult.AppendLine("	<applicabilityPaths>");
                lsResult.AppendLine("		<alwaysInstallable><![CDATA[" + lsAlwaysInstall + "]]></alwaysInstallable>");
                lsResult.AppendLine("	</applicabilityPaths>");
            }

            lsResult.AppendLine("");
            lsResult.AppendLine("	<updatePackageArchitecture><![CDATA[21]]></updatePackageArchitecture>");
            // The architecture string sets system applicability: "x64" means 64-bit only, anything
            // else both 32- and 64-bit.
            if (lsArchitectures == "x64")
                lsResult.AppendLine("	<systemApplicability><![CDATA[only64]]></systemApplicability>");
            else
                lsResult.AppendLine("	<systemApplicability><![CDATA[both32and64]]></systemApplicability>");
            lsResult.AppendLine("	<rebootRequired><![CDATA[false]]></rebootRequired>");
            lsResult.AppendLine("	<onlyLanguages><![CDATA[false]]></onlyLanguages>");
            lsResult.AppendLine("	<doNotIncludePaths><![CDATA[false]]></doNotIncludePaths>");
            lsResult.AppendLine("	<doNotIncludeBinary><![CDATA[false]]></doNotIncludeBinary>");
            lsResult.AppendLine("	<GUID><![CDATA[" + lsReleaseId.ToLower() + "]]></GUID>");
            lsResult.AppendLine("	<packageType><![CDATA[Custom]]></packageType>");
            lsResult.AppendLine("	<productName><![CDATA[" + lsProduct + " " + lsReleaseName + " " + lsArchitectures + "]]></productName>");
            lsResult.AppendLine("	<vendor><![CDATA["+lsManufacturer+"]]></vendor>");
            lsResult.AppendLine("	<secureVersion><![CDATA[" + lsReleaseName + "]]></secureVersion>");
            lsResult.AppendLine("	<patchedVersion><![CDATA[" + lsReleaseName + "]]></patchedVersion>");
            lsResult.AppendLine("	<minVersion><![CDATA[" + lsVersion+".0.0.0" + "]]></minVersion>");
            lsResult.AppendLine("	<vulnCriticality><![CDATA[]]></vulnCriticality>");
            lsResult.AppendLine("");
            lsResult.AppendLine("<packageBinaries>");
            lsResult.AppendLine("</packageBinaries>");
            lsResult.AppendLine("</packageContent>");


            return lsResult.ToString();
            }


        }
        /// <summary>
        /// Builds a settings location template XML for one application from six DataTables, which
        /// callers fill before calling AddDeploymentFiles; no files are copied for this target.
        /// </summary>
        public class clsNextDeploymentUEV : clsNextDeployment
        {
            /// <summary>
            /// Each table starts empty and without columns, so callers must assign or fill them
            /// with the columns GetUEVFile reads before it runs.
            /// </summary>
            private DataTable coFamilyTable = new DataTable();

            public DataTable FamilyTable
            {
                get { return coFamilyTable; }
                set { coFamilyTable = value; }
            }
            private DataTable coSoftwareTable = new DataTable();

            public DataTable SoftwareTable
            {
                get { return coSoftwareTable; }
                set { coSoftwareTable = value; }
            }

            private DataTable coUEVApplicationTable = new DataTable();

            public DataTable UEVApplicationTable
            {
                get { return coUEVApplicationTable; }
                set { coUEVApplicationTable = value; }
            }
            private DataTable coUEVRegistryTable = new DataTable();

            public DataTable UEVRegistryTable
            {
                get { return coUEVRegistryTable; }
                set { coUEVRegistryTable = value; }
            }
            private DataTable coUEVRegistryNamesTable = new DataTable();

            public DataTable UEVRegistryNamesTable
            {
                get { return coUEVRegistryNamesTable; }
                set { coUEVRegistryNamesTable = value; }
            }
            private DataTable coUEVFileTable = new DataTable();

            public DataTable UEVFileTable
            {
                get { return coUEVFileTable; }
                set { coUEVFileTable = value; }
            }

            /// <summary>
            /// Does nothing for this target; the XML written by AddDeploymentFiles is the only
            /// output.
            /// </summary>
            public override void CopyDeploymentFiles(DataTable loParameterTable)
            {
                //empty for uev    
            }
            /// <summary>
            /// Assembles the template text, reparses it with XmlDocument and returns it
            /// re-serialized with indentation. Column values are concatenated without escaping, so
            /// a value containing markup characters such as &amp; or &lt; makes LoadXml throw.
            /// </summary>
            public string GetUEVFile()
            {
                var lsScriptData = new StringBuilder();

                var lsFamily = "";
                var lsFamilyGuid = "";
                var lsApplicationId = "";


                // Only the last software row counts, because each pass overwrites the name and the
                // ID. Example: "Big Soft", "Text Tool", "2.0" gives the name "Big Soft Text Tool
                // 2.0" and the ID "Big-Soft-Text-Tool-2.0", with spaces turned into hyphens.
                foreach (DataRow lrRow in SoftwareTable.Rows)
                {
                    lsFamily = lrRow["ManufacturerTitle"].ToString() + " " + lrRow["Product"].ToString() + " " + lrRow["Version"].ToString();
                    lsFamilyGuid = lrRow["ManufacturerTitle"].ToString().Replace(" ", "-") + "-" + lrRow["Product"].ToString().Replace(" ", "-") + "-" + lrRow["Version"].ToString().Replace(" ", "-");
                }
                lsScriptData.AppendLine(@"<?xml version=""1.0""?>");
                lsScriptData.AppendLine(@"<SettingsLocationTemplate xmlns=""http://schemas.microsoft.com/UserExperienceVirtualization/2013A/SettingsLocationTemplate"">");
                lsScriptData.AppendLine(@"<Name>" + lsFamily + "</Name>");
                lsScriptData.AppendLine(@"<ID>" + lsFamilyGuid + "</ID>");
                lsScriptData.AppendLine(@"<Version>1</Version>");
                lsScriptData.AppendLine(@"  <Author>");
                lsScriptData.AppendLine(@"   <Name>Fentatia</Name>");
                lsScriptData.AppendLine(@"   <Email>info@fentatia.ch</Email>");
                lsScriptData.AppendLine(@" </Author>");
                lsScriptData.AppendLine(@"<Processes>");

                // Every application row adds a Process element. lsApplicationId, however, ends up
                // holding the last row's id, and only that id selects the registry and file
                // settings below.
                foreach (DataRow lrRow in coUEVApplicationTable.Rows)
                {
                    lsApplicationId = lrRow["id"].ToString();
                    lsScriptData.AppendLine(@" <Process>");
                    lsScriptData.AppendLine(@"      <Filename>" + lrRow["process"].ToString() + @"</Filename>");
                    // A major maximum of "0" leaves the process without version bounds; otherwise
                    // both product and file major ranges are written.
                    if (lrRow["productversionmajormax"].ToString() != "0")
                    {
                        lsScriptData.AppendLine(@" <ProductVersion>");
                        lsScriptData.AppendLine(@" <Major Minimum=""" + lrRow["productversionmajormin"].ToString() + @""" Maximum=""" + lrRow["productversionmajormax"].ToString() + @""" />");
                        lsScriptData.AppendLine("</ProductVersion>");
                        lsScriptData.AppendLine("<FileVersion>");
                        lsScriptData.AppendLine(@" <Major Minimum=""" + lrRow["fileversionmajormin"].ToString() + @""" Maximum=""" + lrRow["fileversionmajormax"].ToString() + @""" />");
                        lsScriptData.AppendLine("</FileVersion>");
                    }
                    lsScriptData.AppendLine(@" </Process>");
                }
                lsScriptData.AppendLine(@" </Processes>");
                lsScriptData.AppendLine(@"<Settings>");
                // The id is concatenated inside single quotes into a DataTable.Select filter
                // expression.
                var lrRegistryRow = UEVRegistryTable.Select("ApplicationId='" + lsApplicationId + @"'");
                foreach (DataRow lrRow in lrRegistryRow)
                {
                    lsScriptData.AppendLine(@"<Registry>");
                    // A "recursive" option, in any case, takes the whole key recursively and
                    // ignores individual value names.
                    if (lrRow["options"].ToString().ToLower().Contains("recursive"))
                    {
                        lsScriptData.AppendLine(@"<Path Recursive=""true"">" + lrRow["path"].ToString() + @"</Path>");
                    }
                    else
                    {
                        // Value names for this key come back sorted by Name. Each is written as
                        // its own Path/Name pair under the same Registry element, and a key with
                        // no names is written as a bare Path.
                        var lrRegistryNames = UEVRegistryNamesTable.Select("RegistryId='" + lrRow["id"].ToString()+@"'", @"[Name] ASC");
                        if (lrRegistryNames.Length == 0)
                        {
                            lsScriptData.AppendLine(@"<Path>" + lrRow["path"].ToString() + @"</Path>");
                        }
                        else
                        {
                            foreach (DataRow lrSubRow in lrRegistryNames)
                            {
                                lsScriptData.AppendLine(@"<Path>" + lrRow["path"].ToString() + @"</Path>");
                                lsScriptData.AppendLine(@"<Name>" + lrSubRow["name"].ToString() + @"</Name>");
                            }
                        }
                        
                    }
                lsScriptData.AppendLine(@"</Registry>");
                }
                // File settings use the same application id. Each row becomes a File element
                // rooted at an environment variable, with the same recursive rule as registry
                // keys.
                var lrFileRow = coUEVFileTable.Select("ApplicationId='" + lsApplicationId + "'");
                foreach (DataRow lrRow in lrFileRow)
                {
                    lsScriptData.AppendLine(@"<File>");
                    lsScriptData.AppendLine(@"    <Root>");
                    lsScriptData.AppendLine(@"       <EnvironmentVariable>" + lrRow["RootEnvironmentVariable"].ToString() + @"</EnvironmentVariable>");
                    lsScriptData.AppendLine(@"    </Root>");
                    if (lrRow["options"].ToString().ToLower().Contains("recursive"))
                    {
                        lsScriptData.AppendLine(@"    <Path Recursive=""true"">" + lrRow["Path"].ToString() + @"</Path>");   
                    }
                    else
                    {
                        lsScriptData.AppendLine(@"    <Path>" + lrRow["Path"].ToString() + @"</Path>");
                    }

                    lsScriptData.AppendLine(@"</File>");
                }
                lsScriptData.AppendLine(@"</Settings>");
                lsScriptData.AppendLine(@"</SettingsLocationTemplate>");

                // Reparsing checks that the assembled text is well-formed and lets XmlTextWriter
                // reformat it with indentation.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(lsScriptData.ToString());

                System.IO.StringWriter stringWriter = new System.IO.StringWriter();
                XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
                xmlTextWriter.Formatting = Formatting.Indented;
                doc.WriteTo(xmlTextWriter);
                return (stringWriter.ToString());
            }
            /// <summary>
            /// Reads shopdeployment, shopdownloadname and releasecomment from the parameter table;
            /// names are matched case-insensitively and the last row wins. It resolves the output
            /// file name through NextFastPackage.ResolveDownloadName and writes the GetUEVFile
            /// result as UTF-8 to DeployPath\&lt;name&gt;.xml.
            /// </summary>
            public override void AddDeploymentFiles(DataTable loParameterTable)
            {

                writeToLogFile("adddeploymentfiles for uev",false);

                string lsShopDeployment = "";
                string lsDownloadName = "";
                string lsReleaseComment = "";

                foreach (DataRow lrRow in loParameterTable.Rows)
                {
                    switch (lrRow["name"].ToString().ToLower())
                    {

                        case "shopdeployment":
                            lsShopDeployment = lrRow["value"].ToString();
                            break;
                        case "shopdownloadname":
                            lsDownloadName = lrRow["value"].ToString();
                            break;
                        case "releasecomment":
                            lsReleaseComment = lrRow["value"].ToString();
                            break;
                    }
                }

                var lsDownLoadName = "";
                lsDownLoadName = NextFastPackage.ResolveDownloadName(lsDownloadName, "", lsReleaseComment, true, lsShopDeployment, loParameterTable);
                writeToLogFile("getting uev-file",false);

                // The DataTable properties must be filled before this point, because GetUEVFile
                // reads them directly.
                var lsUevFile = GetUEVFile();

                
                // The whole generated XML goes into the log.
                writeToLogFile("res2 " + lsUevFile,false);
                
                writeToLogFile("saving to " + NextFastPackage.DeployPath + @"\" + lsDownLoadName + ".xml",false);
                var UTF8Encoding = System.Text.Encoding.UTF8;
                var lbInstallScript = UTF8Encoding.GetBytes(lsUevFile);
                // Write errors are caught and discarded, so a failed save leaves no file and
                // raises nothing.
                try
                {
                    File.WriteAllBytes(NextFastPackage.DeployPath + @"\" + lsDownLoadName + ".xml", lbInstallScript);
                }
                catch
                {
                }
            }


        }
}
