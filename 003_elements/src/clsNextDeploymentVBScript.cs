/*
 * Turns a deployment description into two VBScript files, one for install and one for uninstall,
 * and writes them to the package's deploy folder. AddDeploymentFiles calls CreateVBScripts once
 * for each direction, encodes the text as UTF-8 and writes the bytes to disk. CreateVBScripts
 * reads the action rows through ConvertXMLToDataTable. It then writes a fixed script header, one
 * VBScript fragment for each row in row order, an optional AppV sync step, object cleanup and two
 * helper functions. Rows named check… open an If block that a later endcheck row must close.
 * Variables made by setvariable rows are tracked so that later addregkey data can refer to them.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace elements
{
    /// <summary>
    /// Writes the install and uninstall scripts for the current package by reading NextFastPackage.
    /// It passes empty AppV ids, so none of the AppV-specific branches in CreateVBScripts run on
    /// this path.
    /// </summary>
    public class clsNextDeploymentVBScript : clsNextDeployment
    {
        /// <summary>
        /// The install script is built first and then the uninstall script, and both come from the
        /// same deployment XML. Each file is written under DeployPath with a fixed name. Any write
        /// failure, such as a missing folder or a locked file, is swallowed, so this method never
        /// reports an error to its caller.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            writeToLogFile("creating script");
            // "install" picks which action set ConvertXMLToDataTable returns. If that set has no
            // rows, the script text is empty and an empty file is still written.
            String lsScript = CreateVBScripts("install", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, "", "");

            Byte[] lsScriptBytes = Encoding.UTF8.GetBytes(lsScript);

            MemoryStream loMemoryScriptStream = new MemoryStream(lsScriptBytes);
            writeToLogFile("installscript is: " + lsScript);
            loMemoryScriptStream.Seek(0, SeekOrigin.Begin);

            try
            {
                // DeployPath is joined with a literal backslash and no separator check. A
                // DeployPath that already ends in a backslash therefore gives a doubled separator.
                File.WriteAllBytes(NextFastPackage.DeployPath + "\\softwareinstall.vbs", lsScriptBytes);
            }
            catch { }

            writeToLogFile("added softwareinstall.vbs to zip");
            // The same local variables are reused for the uninstall script. The install text has
            // already been written by this point.
            lsScript = CreateVBScripts("uninstall", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, "", "");

            lsScriptBytes = Encoding.UTF8.GetBytes(lsScript);

            MemoryStream loMemoryRemoveScriptStream = new MemoryStream(lsScriptBytes);
            writeToLogFile("installscript is: " + lsScript);
            loMemoryRemoveScriptStream.Seek(0, SeekOrigin.Begin);

            writeToLogFile("removescript is: " + lsScript);

            try
            {
                File.WriteAllBytes(NextFastPackage.DeployPath + "\\softwareremove.vbs", lsScriptBytes);
            }
            catch { }
        }


        /// <summary>
        /// Returns the full VBScript text for the action set lsType, or an empty string when that
        /// set has no rows. Each row's actiontype picks a fragment, and row order is the order of
        /// execution in the script. When lsAppVPackageId is not empty, addfilepermission paths are
        /// redirected for lsType "initialize", addregkey paths containing "/" with data containing
        /// "port%" go under the AppV package's user registry, and a two-way robocopy sync is
        /// appended. Data from rows is inserted into VBScript string literals. Only some fields
        /// have their quotes doubled, so others must not contain a double quote.
        /// </summary>
        public static String CreateVBScripts(String lsType, String lsDeployXML, String lsManufacturer, String lsProduct, String lsVersion, String lsAppVPackageId, String lsAppVVersionId)
        {

            writeToLogFile("createvbscripts");
            writeToLogFile("appvpackageid: " + lsAppVPackageId);
            DataTable laDeploymentTable = ConvertXMLToDataTable(lsType, lsDeployXML, false);

            writeToLogFile("rows: " + laDeploymentTable.Rows.Count);

            StringBuilder loScript = new StringBuilder();
            // An empty action set skips the header, the helper functions and everything else, so
            // the caller gets "" and not a script that does nothing.
            if (laDeploymentTable.Rows.Count > 0)
            {

                loScript.AppendLine("'Manufacturer: " + lsManufacturer);
                loScript.AppendLine("'Product:      " + lsProduct);
                loScript.AppendLine("'Version:      " + lsVersion);
                // The header stamps the generation time from the local clock, so two runs on the
                // same input give different text.
                loScript.AppendLine("'Date:         " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                loScript.AppendLine("");
                // Option Explicit makes every variable the script uses need a Dim. This is why the
                // action branches below write Dim lines for the variables they introduce.
                loScript.AppendLine("Option Explicit");
                loScript.AppendLine("Dim goFSO, goWshShell, goRegistry, goApplication, goWMI, giOSLang");
                loScript.AppendLine("Set goWshShell = CreateObject(\"WScript.Shell\")");
                loScript.AppendLine("Set goApplication = CreateObject(\"Shell.Application\")");
                loScript.AppendLine("Set goFSO      = CreateObject(\"Scripting.FileSystemObject\")");
                // StdRegProv is used by addregkey for SetStringValue and SetMultiStringValue, and
                // by ExpandEnvironmentStringsEx to enumerate Volatile Environment subkeys.
                // Everything else goes through WshShell.RegRead, RegWrite and RegDelete.
                loScript.AppendLine("Set goRegistry = GetObject(\"winmgmts:{impersonationLevel=impersonate}!\\\\.\\root\\default:StdRegProv\")");
                loScript.AppendLine("Set goWMI = GetObject(\"winmgmts:{impersonationLevel=impersonate}!\\\\.\\root\\cimv2\")");
                loScript.AppendLine("");
                loScript.AppendLine("Const HKEY_CURRENT_USER =  &H80000001");
                loScript.AppendLine("Const HKEY_LOCAL_MACHINE = &H80000002");
                loScript.AppendLine("");
                loScript.AppendLine("Dim gsUserSID, gsUser");
                loScript.AppendLine("gsUser = CreateObject(\"WScript.Network\").UserName");
                // GetSIDFromUser is defined at the end of the script. VBScript parses every
                // procedure before it runs the main body, so this call works. The SID is used only
                // by the addregkey AppV path.
                loScript.AppendLine("gsUserSID = GetSIDFromUser(gsUser)");
                loScript.AppendLine("");
                loScript.AppendLine("Dim goOperatingSystems, goOperatingSystem");
                loScript.AppendLine("Set goOperatingSystems = goWMI.ExecQuery(\"Select * from Win32_OperatingSystem\")");
                loScript.AppendLine("For Each goOperatingSystem in goOperatingSystems");
                // OSLanguage is the numeric language code of the running Windows. The
                // checklanguagecode rows compare against it.
                loScript.AppendLine("  giOSLang = goOperatingSystem.OSLanguage");
                loScript.AppendLine("Next");
                loScript.AppendLine("");
                loScript.AppendLine("Dim goFilesInZip");
                loScript.AppendLine("Dim goTextFile, gsTextFile, gsLine");
                loScript.AppendLine("");
                // Moving the working directory to the script's own folder makes relative paths in
                // commands and file actions resolve against the deployment folder and not the
                // launcher's folder.
                loScript.AppendLine("goWshShell.CurrentDirectory = goFSO.GetParentFolderName(WScript.ScriptFullName)");
                loScript.AppendLine("");


                // Holds the names of variables declared by setvariable and getvariablefromregistry
                // rows, stored without the "custom" prefix. addregkey looks for %name% in its data
                // using this table. The value column is always left empty.
                DataTable laVariableTable = new DataTable();
                laVariableTable.Columns.Add("name", typeof(String));
                laVariableTable.Columns.Add("value", typeof(String));



                foreach (DataRow loActionRow in laDeploymentTable.Rows)
                {
                    String lspad = "";
                    // The level column sets indentation only: level 1 gives none, and level 3
                    // gives four spaces (two loop passes of two spaces). A non-numeric level
                    // throws, and the exception leaves CreateVBScripts. The If/End If nesting
                    // comes from check and endcheck rows, not from level.
                    for (int liPtr = 1; liPtr < Convert.ToInt32(loActionRow["level"].ToString()); liPtr++)
                    {
                        lspad = lspad + "  ";
                    }

                    // Matching is case-insensitive on actiontype. Unknown types, and addtext, emit
                    // nothing.
                    switch (loActionRow["actiontype"].ToString().ToLower())
                    {

                        case "launchprocess":
                            // The command is wrapped in doubled quotes so the launched path may
                            // contain spaces. Only param has its quotes doubled. Example: command
                            // C:\a b\setup.exe with param /S gives
                            // ExpandEnvironmentStringsEx("""C:\a b\setup.exe"" /S"), which runs
                            // "C:\a b\setup.exe" /S.
                            String lsCommand = "ExpandEnvironmentStringsEx(\"\"\"" + loActionRow["command"].ToString() + "\"\" " + loActionRow["param"].ToString().Replace("\"", "\"\"") + "\")";
                            if (loActionRow["param"].ToString() == "")
                            {
                                lsCommand = "ExpandEnvironmentStringsEx(\"\"\"" + loActionRow["command"].ToString() + "\"\"\")";
                            }
                            // The second argument of WshShell.Run is the window style. 1 shows the
                            // window normally and 0 hides it. The value 0 is used only when
                            // options is exactly "hidden", in any case.
                            String lsHidden = "1";

                            if (loActionRow["options"].ToString().ToLower() == "hidden")
                            {
                                lsHidden = "0";
                            }

                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // The third argument, true, makes the script wait for the process to
                            // exit. Launch errors are ignored by the surrounding On Error Resume
                            // Next.
                            loScript.AppendLine(lspad + "goWshShell.Run " + lsCommand + ", " + lsHidden + ", true");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;

                        case "launchprocessnowait":
                            String lsCommandNoWait = "ExpandEnvironmentStringsEx(\"\"\"" + loActionRow["command"].ToString() + "\"\" " + loActionRow["param"].ToString().Replace("\"", "\"\"") + "\")";
                            if (loActionRow["param"].ToString() == "")
                            {
                                lsCommandNoWait = "ExpandEnvironmentStringsEx(\"\"\"" + loActionRow["command"].ToString() + "\"\"\")";
                            }
                            String lsHiddenNoWait = "1";

                            if (loActionRow["options"].ToString().ToLower() == "hidden")
                            {
                                lsHiddenNoWait = "0";
                            }

                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // The same as launchprocess except for the third argument, false, so
                            // the script continues right after starting the process.
                            loScript.AppendLine(lspad + "goWshShell.Run " + lsCommandNoWait + ", " + lsHiddenNoWait + ", false");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;

                        case "checkvariable":
                            // Opens an If with no End If. A later endcheck row must close it, or
                            // the script will not parse. The name refers to a custom-prefixed
                            // variable set by an earlier setvariable or getvariablefromregistry
                            // row. Under Option Explicit it must be declared before this line
                            // runs.
                            loScript.AppendLine(lspad + "If custom" + loActionRow["command"].ToString() + "=\"" + loActionRow["param"].ToString() + "\" Then");

                            break;

                        case "checkregistry":
                            // A GUID-based variable name keeps each registry check's Dim unique. A
                            // script-level Dim that repeats a name is a VBScript error.
                            String lsRegRootVar = "var" + Guid.NewGuid().ToString().Replace("-", "").ToLower();
                            String lsRegRootPath = loActionRow["path"].ToString();
                            String lsRegRootName = loActionRow["param"].ToString();
                            String lsRegRootValue = loActionRow["command"].ToString();
                            String lsRegRoot = "HKEY_LOCAL_MACHINE";
                            // Only a four-letter prefix followed by one separator is stripped. For
                            // example, HKLM\SOFTWARE\X becomes SOFTWARE\X. A path with no known
                            // prefix is kept whole and read under HKEY_LOCAL_MACHINE.
                            if (lsRegRootPath.ToUpper().StartsWith("HKLM"))
                            {
                                lsRegRootPath = lsRegRootPath.Substring(5);
                            }
                            if (lsRegRootPath.ToUpper().StartsWith("HKCR"))
                            {
                                lsRegRootPath = lsRegRootPath.Substring(5);
                                lsRegRoot = "HKEY_CLASSES_ROOT";
                            }
                            if (lsRegRootPath.ToUpper().StartsWith("HKCU"))
                            {
                                lsRegRootPath = lsRegRootPath.Substring(5);
                                lsRegRoot = "HKEY_CURRENT_USER";
                            }



                            loScript.AppendLine(lspad + "Dim " + lsRegRootVar);
                            loScript.AppendLine(lspad + lsRegRootVar + "=\"\"");
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // RegRead raises an error when the value is missing. The error is
                            // suppressed and the variable keeps "", so a missing value and an
                            // empty value look the same to the If below.
                            loScript.AppendLine(lspad + lsRegRootVar + " = goWshShell.RegRead(\"" + lsRegRoot + "\\" + lsRegRootPath + "\\" + lsRegRootName + "\")");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            // There are three outcomes. "notexists" passes when the read gave "".
                            // An empty command passes when anything was read. Otherwise the test
                            // passes when the value equals command, compared in lowercase on both
                            // sides. Each outcome opens an If that endcheck must close.
                            if (loActionRow["condition"].ToString() == "notexists")
                            {
                                loScript.AppendLine(lspad + "If lcase(" + lsRegRootVar + ")=\"\" Then");
                            }
                            else
                            {
                                if (lsRegRootValue == "")
                                {
                                    loScript.AppendLine(lspad + "If lcase(" + lsRegRootVar + ")<>\"\" Then");
                                }
                                else
                                {
                                    loScript.AppendLine(lspad + "If lcase(" + lsRegRootVar + ")=\"" + lsRegRootValue.ToLower() + "\" Then");
                                }
                            }

                            break;

                        case "msiexec":
                            // A command of "/i" in any case installs. Any other command, including
                            // an empty one, writes msiexec /x. The process runs hidden and the
                            // script waits for it. Unlike most actions, it has no On Error Resume
                            // Next around it.
                            if (loActionRow["command"].ToString().ToLower() == "/i")
                            {
                                loScript.AppendLine(lspad + "goWshShell.Run ExpandEnvironmentStringsEx(\"msiexec /i " + loActionRow["param"].ToString().Replace("\"", "\"\"") + "\"), 0, true");
                            }
                            else
                            {
                                loScript.AppendLine(lspad + "goWshShell.Run ExpandEnvironmentStringsEx(\"msiexec /x " + loActionRow["param"].ToString().Replace("\"", "\"\"") + "\"), 0, true");
                            }

                            break;

                        case "addtext":
                            break;

                        case "killprocess":
                            String lsProcessName = loActionRow["command"].ToString();
                            // A bare process name gets .exe added, so notepad becomes TASKKILL /F
                            // /IM notepad.exe. The /F flag forces termination, and a missing
                            // process raises no error in the script.
                            if (!lsProcessName.ToLower().EndsWith(".exe"))
                            {
                                lsProcessName = lsProcessName + ".exe";
                            }
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            loScript.AppendLine(lspad + "goWshShell.Run \"TASKKILL /F /IM " + lsProcessName + "\",0, true");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;

                        case "setvariable":
                            // The whole script built so far is searched so that a variable
                            // assigned more than once is declared only once. Assignments after
                            // that just overwrite the value.
                            if (!(loScript.ToString().Contains("Dim custom" + loActionRow["command"].ToString())))
                            {
                                loScript.AppendLine(lspad + "Dim custom" + loActionRow["command"].ToString());
                            }
                            // param is inserted as-is inside a VBScript string literal.
                            loScript.AppendLine(lspad + "custom" + loActionRow["command"].ToString() + "=\"" + loActionRow["param"].ToString() + "\"");

                            if (laVariableTable.Select("name='custom" + loActionRow["command"].ToString() + "'").Length == 0)
                            {
                                DataRow loNewVariableRow = laVariableTable.NewRow();
                                loNewVariableRow["name"] = loActionRow["command"].ToString();
                                loNewVariableRow["value"] = "";
                                laVariableTable.Rows.Add(loNewVariableRow);
                            }
                            break;

                        case "getvariablefromregistry":
                            String lsVarRegPath = "";
                            String lsVarRegRoot = "HKEY_LOCAL_MACHINE";
                            try
                            {
                                // param is expected as "path|valuename". When a part is missing,
                                // the index throws, the exception is swallowed, and that part
                                // stays "".
                                lsVarRegPath = loActionRow["param"].ToString().Split('|')[0];
                            }
                            catch { }
                            String lsVarRegName = "";
                            try
                            {
                                lsVarRegName = loActionRow["param"].ToString().Split('|')[1];
                            }
                            catch { }
                            // Prefix handling is the same as in checkregistry: HKLM, HKCR or HKCU
                            // and one separator are stripped, and HKEY_LOCAL_MACHINE is the
                            // default root.
                            if (lsVarRegPath.ToUpper().StartsWith("HKLM"))
                            {
                                lsVarRegPath = lsVarRegPath.Substring(5);
                            }
                            if (lsVarRegPath.ToUpper().StartsWith("HKCR"))
                            {
                                lsVarRegPath = lsVarRegPath.Substring(5);
                                lsVarRegRoot = "HKEY_CLASSES_ROOT";
                            }
                            if (lsVarRegPath.ToUpper().StartsWith("HKCU"))
                            {
                                lsVarRegPath = lsVarRegPath.Substring(5);
                                lsVarRegRoot = "HKEY_CURRENT_USER";
                            }

                            if (!(loScript.ToString().Contains("Dim custom" + loActionRow["command"].ToString())))
                            {
                                loScript.AppendLine(lspad + "Dim custom" + loActionRow["command"].ToString());
                            }
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // The variable is cleared before the read, so a failed RegRead, which
                            // is suppressed, leaves "" and not an earlier value.
                            loScript.AppendLine(lspad + "custom" + loActionRow["command"].ToString() + " = \"\"");
                            loScript.AppendLine(lspad + "custom" + loActionRow["command"].ToString() + " = goWshShell.RegRead(\"" + lsVarRegRoot + "\\" + lsVarRegPath + "\\" + lsVarRegName + "\")");
                            loScript.AppendLine(lspad + "On Error Goto 0");

                            if (laVariableTable.Select("name='custom" + loActionRow["command"].ToString() + "'").Length == 0)
                            {
                                DataRow loNewRegVariableRow = laVariableTable.NewRow();
                                loNewRegVariableRow["name"] = loActionRow["command"].ToString();
                                loNewRegVariableRow["value"] = "";
                                laVariableTable.Rows.Add(loNewRegVariableRow);
                            }
                            break;

                        case "replacetext":

                            // command names the target file, and param is "search|replace". Both
                            // parts go through ExpandEnvironmentStringsEx at run time.
                            String lsTextSearch = "";
                            try
                            {
                                lsTextSearch = loActionRow["param"].ToString().Split('|')[0];
                            }
                            catch { }

                            // The GUID suffix gives each replacetext block its own line and buffer
                            // variables. Each buffer starts Empty, so text from an earlier block
                            // cannot leak into this one.
                            String lsGUID = Guid.NewGuid().ToString().Replace("-", "");
                            String lsTextReplace = "";

                            try
                            {
                                lsTextReplace = loActionRow["param"].ToString().Split('|')[1];
                            }
                            catch { }
                            loScript.AppendLine(lspad + "Dim gsNextLine" + lsGUID);
                            loScript.AppendLine(lspad + "Dim gsNewFile" + lsGUID);

                            loScript.AppendLine(lspad + "On Error Resume Next");
                            loScript.AppendLine(lspad + "If goFSO.FileExists(goWshShell.ExpandEnvironmentStrings(\"" + loActionRow["command"].ToString() + "\")) Then");
                            loScript.AppendLine(lspad + "Set goTextFile = goFSO.OpenTextFile(goWshShell.ExpandEnvironmentStrings(\"" + loActionRow["command"].ToString() + "\"),1)");
                            // The file is read line by line, and each line has the text replaced
                            // and is appended to the buffer with a CRLF. The file is then reopened
                            // in mode 2 (ForWriting), which truncates it, and the buffer is
                            // written back. WriteLine adds one more line ending after the last
                            // line.
                            loScript.AppendLine(lspad + "Do Until goTextFile.AtEndOfStream");
                            loScript.AppendLine(lspad + "    gsNextLine" + lsGUID + " = goTextFile.Readline");
                            loScript.AppendLine(lspad + "	 gsNextLine" + lsGUID + " = Replace(gsNextLine" + lsGUID + ", ExpandEnvironmentStringsEx(\"" + lsTextSearch + "\"), ExpandEnvironmentStringsEx(\"" + lsTextReplace + "\"))");
                            loScript.AppendLine(lspad + "    gsNewFile" + lsGUID + " = gsNewFile" + lsGUID + " & gsNextLine" + lsGUID + " & vbCrLf");
                            loScript.AppendLine(lspad + "Loop");
                            loScript.AppendLine(lspad + "goTextFile.Close");
                            loScript.AppendLine(lspad + "Set goTextFile = goFSO.OpenTextFile(ExpandEnvironmentStringsEx(\"" + loActionRow["command"].ToString() + "\"), 2)");
                            loScript.AppendLine(lspad + "goTextFile.WriteLine gsNewFile" + lsGUID);
                            loScript.AppendLine(lspad + "goTextFile.Close");
                            loScript.AppendLine(lspad + "Set goTextFile = Nothing");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            loScript.AppendLine(lspad + "End If");

                            break;

                        case "sleep":
                            // param is a number of seconds, and 5 is used when it is not a valid
                            // integer. Appending "000" turns seconds into the milliseconds that
                            // WScript.Sleep expects, so 5 gives WScript.Sleep 5000.
                            int liSeconds = 5;
                            try
                            {
                                liSeconds = Convert.ToInt32(loActionRow["param"].ToString());
                            }
                            catch { }
                            loScript.AppendLine(lspad + "WScript.Sleep " + liSeconds.ToString() + "000");
                            break;

                        case "checklanguagecode":
                            String lsOSLang = loActionRow["command"].ToString();
                            // The code is written as a bare VBScript numeric literal, so the
                            // command must be a plain number to compare with OSLanguage. Like the
                            // other checks, it needs an endcheck.
                            loScript.AppendLine(lspad + "If giOSLang=" + loActionRow["command"].ToString() + " Then");
                            break;

                        case "abort":
                            // Ends the whole script at once with exit code 0. No later rows and no
                            // cleanup lines run.
                            loScript.AppendLine(lspad + "WScript.Quit 0");
                            break;

                        case "copyfile":
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // The third argument, true, lets CopyFile overwrite existing files.
                            // Both the source and the target pass through
                            // ExpandEnvironmentStringsEx.
                            loScript.AppendLine(lspad + "goFSO.CopyFile ExpandEnvironmentStringsEx(\"" + loActionRow["command"].ToString() + "\"), ExpandEnvironmentStringsEx(\"" + loActionRow["param"].ToString() + "\"), true");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;

                        case "removefile":
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // The second argument, true, forces deletion of read-only files.
                            loScript.AppendLine(lspad + "goFSO.DeleteFile ExpandEnvironmentStringsEx(\"" + loActionRow["command"].ToString() + "\"), true");
                            loScript.AppendLine(lspad + "On Error Goto 0");

                            break;

                        case "copyfolder":
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // CreateFolder raises an error when the target already exists. That
                            // error is suppressed, so this only ensures that the destination
                            // exists before CopyFolder copies into it with overwrite on.
                            loScript.AppendLine(lspad + "goFSO.CreateFolder ExpandEnvironmentStringsEx(\"" + loActionRow["param"].ToString() + "\")");
                            loScript.AppendLine(lspad + "goFSO.CopyFolder ExpandEnvironmentStringsEx(\"" + loActionRow["command"].ToString() + "\"), ExpandEnvironmentStringsEx(\"" + loActionRow["param"].ToString() + "\"), true");
                            loScript.AppendLine(lspad + "On Error Goto 0");

                            break;

                        case "removetext":
                            String lsTextToCheck = loActionRow["param"].ToString();
                            // String.Split always returns at least one element, so this branch
                            // always runs. It keeps only the text before the first '|'.
                            if (loActionRow["param"].ToString().Split('|').Length>0)
                            {
                                lsTextToCheck = loActionRow["param"].ToString().Split('|')[0];
                            }
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            loScript.AppendLine(lspad + "gsTextFile = \"\"");
                            // This action reads its file from the path column, not from command.
                            loScript.AppendLine(lspad + "If goFSO.FileExists(goWshShell.ExpandEnvironmentStrings(\"" + loActionRow["path"].ToString() + "\")) Then");
                            loScript.AppendLine(lspad + "Set goTextFile = goFSO.OpenTextFile(goWshShell.ExpandEnvironmentStrings(\"" + loActionRow["path"].ToString() + "\"),1)");
                            loScript.AppendLine(lspad + "gsTextFile = goTextFile.ReadAll");
                            loScript.AppendLine(lspad + "goTextFile.Close");
                            loScript.AppendLine(lspad + "Set goTextFile = goFSO.OpenTextFile(goWshShell.ExpandEnvironmentStrings(\"" + loActionRow["path"].ToString() + "\"),2)");
                            loScript.AppendLine(lspad + "For Each gsLine in Split(gsTextFile,vbcrlf)");
                            // InStr with compare mode 1 is case-insensitive, so a line is dropped
                            // when it contains the text in any case. Every other line is written
                            // back to the file, which was reopened in mode 2 and so truncated.
                            loScript.AppendLine(lspad + "  If Not Instr(1,lcase(gsLine),\"" + lsTextToCheck + "\",1) Then");
                            loScript.AppendLine(lspad + "    goTextFile.WriteLine(gsLine)");
                            loScript.AppendLine(lspad + "  End If");
                            loScript.AppendLine(lspad + "Next");
                            loScript.AppendLine(lspad + "goTextFile.Close");
                            loScript.AppendLine(lspad + "End If");
                            loScript.AppendLine(lspad + "On Error Goto 0");

                            break;

                        case "expandfolder":
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            loScript.AppendLine(lspad + "Set goFilesInZip = goApplication.NameSpace(ExpandEnvironmentStringsEx(\"" + loActionRow["command"].ToString() + "\").Items()");
                            // Shell.Application's NameSpace accepts both folders and zip archives,
                            // so this extracts or copies the items of command into param. Flag 16
                            // answers yes to all overwrite prompts.
                            loScript.AppendLine(lspad + "goApplication.NameSpace(ExpandEnvironmentStringsEx(\"" + loActionRow["param"].ToString() + "\")).CopyHere goFilesInZip, 16");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;

                        case "removefolder":
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // The second argument, true, forces deletion of read-only content.
                            loScript.AppendLine(lspad + "goFSO.DeleteFolder ExpandEnvironmentStringsEx(\"" + loActionRow["command"].ToString() + "\"), true");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;

                        // command is expected as "ROOT\key\path|item". Example:
                        // HKCU\Software\X|Val is cut after the first backslash to Software\X|Val,
                        // and then cut at '|' to Software\X. The root becomes HKEY_CURRENT_USER,
                        // so the script deletes HKEY_CURRENT_USER\Software\X\Val.
                        case "removeregkey":
                            String lsRegRemKey1 = "HKEY_LOCAL_MACHINE";
                            String lsRegRemKeypath = loActionRow["command"].ToString();
                            String lsRemRegKeyItem = "";
                            try
                            {
                                // With no backslash, IndexOf returns -1, so Substring(0) keeps the
                                // whole text.
                                lsRegRemKeypath = lsRegRemKeypath.Substring(lsRegRemKeypath.IndexOf("\\") + 1);
                            }
                            catch (Exception loError)
                            {
                                try
                                {
                                    lsRegRemKeypath = lsRegRemKeypath.Substring(lsRegRemKeypath.IndexOf("\\") + 1);
                                }
                                catch { }

                            }
                            try
                            {
                                // With no '|', IndexOf returns -1 and Substring throws. The
                                // exception is swallowed, the path is kept, and the item stays "".
                                lsRegRemKeypath = lsRegRemKeypath.Substring(0, lsRegRemKeypath.IndexOf(Convert.ToChar("|")));
                            }
                            catch { }
                            try
                            {
                                lsRemRegKeyItem = loActionRow["command"].ToString().Split('|')[1];
                            }
                            catch (Exception loError)
                            {
                                try
                                {
                                    lsRemRegKeyItem = loActionRow["command"].ToString().Split('|')[1];
                                }
                                catch { }

                            }
                            // The root is read from the raw command. Anything that does not start
                            // with HKCU, HKU or HKCR is treated as HKEY_LOCAL_MACHINE.
                            if (loActionRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                            {
                                lsRegRemKey1 = "HKEY_CURRENT_USER";
                            }
                            if (loActionRow["command"].ToString().ToUpper().StartsWith("HKU"))
                            {
                                lsRegRemKey1 = "HKEY_USERS";
                            }
                            if (loActionRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                            {
                                lsRegRemKey1 = "HKEY_CLASSES_ROOT";
                            }

                            // RegDelete treats a name ending in a backslash as a key. The trailing
                            // backslash is therefore needed for whole-key deletion, and it also
                            // serves as the separator before an item name.
                            if (!lsRegRemKeypath.EndsWith("\\"))
                            {
                                lsRegRemKeypath = lsRegRemKeypath + "\\";
                            }

                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // With no item, the key itself is deleted. With an item, only that
                            // value under the key is deleted.
                            if (lsRemRegKeyItem == "")
                            {
                                loScript.AppendLine(lspad + "goWshShell.RegDelete \"" + lsRegRemKey1 + "\\" + lsRegRemKeypath + "\"");
                            }
                            else
                            {
                                loScript.AppendLine(lspad + "goWshShell.RegDelete \"" + lsRegRemKey1 + "\\" + lsRegRemKeypath + lsRemRegKeyItem + "\"");
                            }
                            loScript.AppendLine(lspad + "On Error goto 0");

                            break;

                        case "addfolder":
                            loScript.AppendLine(lspad + "On Error Resume Next");
                            loScript.AppendLine(lspad + "goFSO.CreateFolder ExpandEnvironmentStringsEx(\"" + loActionRow["command"].ToString() + "\")");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;

                        case "addregkey":

                            // command is split like removeregkey, as "ROOT\path|valuename", and
                            // param as "TYPE|data". Missing parts stay "".
                            string lsregroot = "HKEY_LOCAL_MACHINE";
                            string lsregpath = loActionRow["command"].ToString();
                            String lsregvalue = "";
                            String lsregtype = "";
                            string lsregdata = "";

                            try
                            {
                                lsregpath = lsregpath.Substring(lsregpath.IndexOf("\\") + 1);
                            }
                            catch (Exception loError)
                            {
                                try
                                {
                                    lsregpath = lsregpath.Substring(lsregpath.IndexOf("\\") + 1);
                                }
                                catch { }

                            }

                            try
                            {
                                lsregpath = lsregpath.Substring(0, lsregpath.IndexOf(Convert.ToChar("|")));
                            }
                            catch (Exception loError)
                            {
                                try
                                {
                                    lsregpath = lsregpath.Substring(0, lsregpath.IndexOf(Convert.ToChar("|")));
                                }
                                catch { }

                            }

                            try
                            {
                                lsregvalue = loActionRow["command"].ToString().Split('|')[1];
                            }
                            catch (Exception loError)
                            {
                                try
                                {
                                    lsregvalue = loActionRow["command"].ToString().Split('|')[1];
                                }
                                catch { }

                            }

                            if (loActionRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                            {
                                lsregroot = "HKEY_CURRENT_USER";
                            }
                            if (loActionRow["command"].ToString().ToUpper().StartsWith("HKU"))
                            {
                                lsregroot = "HKEY_USERS";
                            }
                            if (loActionRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                            {
                                lsregroot = "HKEY_CLASSES_ROOT";
                            }


                            try
                            {
                                lsregdata = loActionRow["param"].ToString().Split('|')[1];
                            }
                            catch (Exception loError)
                            {
                                try
                                {
                                    lsregdata = loActionRow["param"].ToString().Split('|')[1];
                                }
                                catch { }

                            }

                            try
                            {
                                lsregtype = loActionRow["param"].ToString().Split('|')[0];
                            }
                            catch (Exception loError)
                            {
                                try
                                {
                                    lsregtype = loActionRow["param"].ToString().Split('|')[0];
                                }
                                catch { }

                            }

                            // Each %name% in the data that names a known variable is replaced by a
                            // VBScript concatenation with that variable. Example: data %a%\bin,
                            // where a was set earlier, becomes " & customa & "\bin. Then the
                            // leading " & is dropped to give customa & "\bin, and a closing quote
                            // gives customa & "\bin". The script then stores that variable's
                            // run-time value followed by \bin.
                            Boolean lbSaveCompleted = false;
                            foreach (DataRow loVariableRow in laVariableTable.Rows)
                            {
                                if (lsregdata.Contains("%" + loVariableRow["name"].ToString() + "%"))
                                {
                                    lsregdata = lsregdata.Replace("%" + loVariableRow["name"].ToString() + "%", "\" & custom" + loVariableRow["name"].ToString() + " & \"");
                                    lbSaveCompleted = true;
                                }
                            }

                            // Removing an empty "" & or & "" at either end leaves the expression
                            // starting or ending directly with a variable.
                            if (lsregdata.StartsWith("\" & "))
                            {
                                try
                                {
                                    lsregdata = lsregdata.Substring(4);
                                }
                                catch { }
                            }
                            if (lsregdata.EndsWith(" & \""))
                            {
                                try
                                {
                                    lsregdata = lsregdata.Substring(0, lsregdata.Length - 4);
                                }
                                catch { }
                            }



                            if (lbSaveCompleted)
                            {
                                if (lsregdata.Contains("\" & ") && !lsregdata.StartsWith("\""))
                                {
                                    lsregdata = "\"" + lsregdata;
                                }
                                if (lsregdata.Contains(" & \"") && !lsregdata.EndsWith("\""))
                                {
                                    lsregdata = lsregdata + "\"";
                                }
                            }
                            else
                            {
                                // Data with no variable reference is treated as a plain literal.
                                // Its quotes are doubled and it is wrapped in quotes, so C:\x
                                // becomes "C:\x".
                                lsregdata = lsregdata.Replace("\"", "\"\"");
                                lsregdata = "\"" + lsregdata + "\"";
                            }
                            // Only expressions that start with a literal are wrapped for
                            // environment expansion. The example customa & "\bin" is written
                            // unwrapped.
                            if (lsregdata.StartsWith("\""))
                            {
                                lsregdata = " ExpandEnvironmentStringsEx(" + lsregdata + ")";
                            }

                            loScript.AppendLine(lspad + "On Error Resume Next");

                            writeToLogFile("check lsPath (" + lsregpath + ") for slash ");
                            // A path containing "/" is written through StdRegProv.SetStringValue,
                            // which takes the root as a numeric handle named by lsregroot, not
                            // through WshShell.RegWrite.
                            if (lsregpath.Contains("/"))
                            {
                                lsregtype.ToUpper();
                                // When the data mentions a "port%" variable, the value is
                                // redirected under the AppV client's per-package user registry,
                                // keyed by package id and the user's SID.
                                if (lsregdata.ToLower().Contains("port%"))
                                {
                                    loScript.AppendLine(lspad + "goRegistry.SetStringValue " + lsregroot + ",\"SOFTWARE\\Microsoft\\AppV\\Client\\Packages\\" + lsAppVPackageId + "\\REGISTRY\\USER\\\" + gsUserSID + \"\\" + lsregpath + "\",\"" + lsregvalue + "\", " + lsregdata + "\"");

                                }
                                else
                                {
                                    loScript.AppendLine(lspad + "goRegistry.SetStringValue " + lsregroot + ",\"" + lsregpath + "\",\"" + lsregvalue + "\", " + lsregdata + "\"");
                                }
                            }
                            else
                            {
                                // REG_MULTI_SZ goes through StdRegProv.SetMultiStringValue with a
                                // hex root handle. Only HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE
                                // are mapped, and any other root falls back to HKEY_LOCAL_MACHINE.
                                if (lsregtype.ToUpper() == "REG_MULTI_SZ")
                                {
                                    try
                                    {
                                        String lsrootkey = "&H80000002";
                                        if (lsregroot == "HKEY_CURRENT_USER")
                                        {
                                            lsrootkey = "&H80000001";
                                        }
                                        String lscommaval = "Array(";
                                        // The prepared data is split on '~', with "[~]" treated
                                        // the same as '~'. Each piece becomes one quoted element
                                        // of a VBScript Array(...).
                                        foreach (String lsVal in lsregdata.Replace("[~]", "~").Split(Convert.ToChar("~")))
                                        {
                                            lscommaval = lscommaval + "\"" + lsVal + "\",";
                                        }
                                        if (lscommaval.EndsWith(","))
                                        {
                                            lscommaval = lscommaval.Substring(0, lscommaval.Length - 1);
                                        }
                                        lscommaval = lscommaval + ")";
                                        loScript.AppendLine(lspad + "goRegistry.SetMultiStringValue " + lsrootkey + ", \"" + lsregpath + "\", \"" + lsregvalue + "\", " + lscommaval + "");

                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    if (lsregvalue != "")
                                    {
                                        // A name of (default) writes the key's default value,
                                        // because a RegWrite path that ends in a backslash names
                                        // the key itself.
                                        if (lsregvalue.ToLower() == "(default)")
                                        {
                                            loScript.AppendLine(lspad + "goWshShell.RegWrite \"" + lsregroot + "\\" + lsregpath + "\\\", " + lsregdata + ", \"" + lsregtype + "\"");
                                        }
                                        else
                                        {
                                            loScript.AppendLine(lspad + "goWshShell.RegWrite \"" + lsregroot + "\\" + lsregpath + "\\" + lsregvalue + "\", " + lsregdata + ", \"" + lsregtype + "\"");
                                        }
                                    }
                                    else
                                    {
                                        // With no value name, the path is passed without a
                                        // trailing backslash. RegWrite then takes the last path
                                        // segment as the value name.
                                        loScript.AppendLine(lspad + "goWshShell.RegWrite \"" + lsregroot + "\\" + lsregpath + "\", " + lsregdata + ", \"" + lsregtype + "\"");
                                    }

                                }
                            }

                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;


                        case "addfilepermission":
                            String lsOffregFilePath = "";

                            try
                            {
                                lsOffregFilePath = loActionRow["command"].ToString();
                            }
                            catch { }

                            // This redirection applies only when the caller passes lsType
                            // "initialize" and a non-empty AppV package id. %ProgramData%\ is then
                            // rewritten into the package's per-user VFS folder.
                            if (lsType == "initialize" && lsAppVPackageId != "")
                            {
                                lsOffregFilePath = lsOffregFilePath.Replace("%ProgramData%\\", "%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\Common AppDataS\\");
                            }

                            loScript.AppendLine(lspad + "On Error Resume Next");
                            // icacls /grant:r replaces existing explicit grants for the named
                            // account with Modify. (OI)(CI) passes the grant on to files and
                            // subfolders, /t recurses, /c continues past errors and /q suppresses
                            // success messages.
                            loScript.AppendLine(lspad + "goWshShell.Run ExpandEnvironmentStringsEx(\"\"\"icacls.exe\"\" \"\"" + lsOffregFilePath + "\"\" /grant:r \"\"Jeder\"\":(OI)(CI)M /c /t /q\"), true");
                            loScript.AppendLine(lspad + "goWshShell.Run ExpandEnvironmentStringsEx(\"\"\"icacls.exe\"\" \"\"" + lsOffregFilePath + "\"\" /grant:r \"\"Jeder\"\":(OI)(CI)M /c /t /q\"), true");
                            loScript.AppendLine(lspad + "On Error Goto 0");
                            break;


                        case "checkfile":
                            // Like removetext, this reads the path column. The If it opens must be
                            // closed by endcheck.
                            loScript.AppendLine(lspad + "If goFSO.FileExists(ExpandEnvironmentStringsEx(\"" + loActionRow["path"].ToString() + "\")) Then");
                            break;

                        case "checkarchitecture":
                            // A syswow64 folder exists only on 64-bit Windows. x86 therefore tests
                            // for its absence and x64 for its presence. Any other condition value
                            // writes no If at all.
                            switch (loActionRow["condition"].ToString())
                            {

                                case "x86":
                                    loScript.AppendLine(lspad + "If not goFSO.FolderExists(ExpandEnvironmentStringsEx(\"%windir%\\syswow64\")) Then");
                                    break;

                                case "x64":
                                    loScript.AppendLine(lspad + "If goFSO.FolderExists(ExpandEnvironmentStringsEx(\"%windir%\\syswow64\")) Then");
                                    break;
                            }

                            break;

                        case "endcheck":
                            // Closes the innermost If opened by a check row. Every check row needs
                            // exactly one matching endcheck.
                            loScript.AppendLine(lspad + "End If");
                            break;
                    }



                }

                if (lsAppVPackageId != "")
                {
                    loScript.AppendLine("");
                    // The two robocopy passes copy in opposite directions between the
                    // CommonAppDataS and CommonAppData folders of the package VFS. /E includes
                    // subfolders and /XO skips files older than the target, so newer files on
                    // either side are kept on both sides.
                    loScript.AppendLine("goWshShell.Run \"robocopy \"\"%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\CommonAppDataS\"\" \"\"%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\CommonAppData\"\" /E /XO\",0,true");
                    loScript.AppendLine("goWshShell.Run \"robocopy \"\"%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\CommonAppData\"\" \"\"%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\CommonAppDataS\"\" /E /XO\",0,true");
                    loScript.AppendLine("");


                }
                loScript.AppendLine("");
                // The objects are released only after the main body has run. The helper functions
                // below use goWshShell and goRegistry, and they are called only while the body
                // runs.
                loScript.AppendLine("Set goWMI         = Nothing");
                loScript.AppendLine("Set goFSO         = Nothing");
                loScript.AppendLine("Set goApplication = Nothing");
                loScript.AppendLine("Set goWshShell    = Nothing");
                loScript.AppendLine("Set goRegistry    = Nothing");
                loScript.AppendLine("");

                // The first step is normal environment expansion. Only when that leaves the string
                // unchanged and it starts with '%' does the function look under each subkey of
                // HKCU\Volatile Environment. There it reads the value named by the string with
                // every '%' removed, and the last non-empty match wins. So %FOO% can resolve from
                // a per-session subkey, but C:\%FOO% is returned as it is.
                loScript.AppendLine("Function ExpandEnvironmentStringsEx(lsString)");
                loScript.AppendLine("");
                loScript.AppendLine("   Dim loRegKeys, loRegKey, lsValue, lsReturn");
                loScript.AppendLine("   lsReturn = goWshShell.ExpandEnvironmentStrings(lsString)");
                loScript.AppendLine("   If lsReturn = lsString Then");
                loScript.AppendLine("      If Left(lsReturn,1)=\"%\" Then");
                loScript.AppendLine("         goRegistry.EnumKey HKEY_CURRENT_USER, \"Volatile Environment\", loRegKeys");
                loScript.AppendLine("         If Ubound(loRegKeys)>=0 Then");
                loScript.AppendLine("         For Each loRegKey in loRegKeys");
                loScript.AppendLine("            lsValue = \"\"");
                loScript.AppendLine("            On Error Resume Next");
                loScript.AppendLine("            lsValue = goWshShell.RegRead(\"HKEY_CURRENT_USER\\Volatile Environment\\\" + loRegKey + \"\\\" + Replace(lsString,\"%\",\"\"))");
                loScript.AppendLine("            On Error Goto 0");
                loScript.AppendLine("            If lsValue <> \"\" Then");
                loScript.AppendLine("               lsReturn = lsValue");
                loScript.AppendLine("            End If");
                loScript.AppendLine("         Next");
                loScript.AppendLine("         End If");
                loScript.AppendLine("      End If");
                loScript.AppendLine("   End If");
                loScript.AppendLine("   ExpandEnvironmentStringsEx = lsReturn");
                loScript.AppendLine("");
                loScript.AppendLine("End Function");

                loScript.AppendLine("");

                loScript.AppendLine("Function GetSIDFromUser(UserName)");
                loScript.AppendLine("  Dim DomainName, Result, WMIUser");
                loScript.AppendLine("  If InStr(UserName, \"\\\") > 0 Then");
                loScript.AppendLine("    DomainName = Mid(UserName, 1, InStr(UserName, \"\\\") - 1)");
                loScript.AppendLine("    UserName = Mid(UserName, InStr(UserName, \"\\\") + 1)");
                loScript.AppendLine("  Else");
                loScript.AppendLine("    DomainName = CreateObject(\"WScript.Network\").UserDomain");
                loScript.AppendLine("  End If");
                loScript.AppendLine("  On Error Resume Next");
                loScript.AppendLine("  Set WMIUser = GetObject(\"winmgmts:{impersonationlevel=impersonate}!\" _");
                loScript.AppendLine("    & \"/root/cimv2:Win32_UserAccount.Domain='\" & DomainName & \"'\" _");
                loScript.AppendLine("    & \",Name='\" & UserName & \"'\")");
                loScript.AppendLine("  If Err.Number = 0 Then");
                loScript.AppendLine("    Result = WMIUser.SID");
                loScript.AppendLine("  Else");
                loScript.AppendLine("    Result = \"\"");
                loScript.AppendLine("  End If");
                loScript.AppendLine("  On Error GoTo 0");
                loScript.AppendLine("  GetSIDFromUser = Result");
                loScript.AppendLine("End Function");

            }
            return loScript.ToString();


        }



    }
}
