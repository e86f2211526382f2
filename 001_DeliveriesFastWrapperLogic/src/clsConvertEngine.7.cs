/*
 * Turns a deployment description in XML into the text of a VBScript that carries out the described
 * actions on a Windows machine. ConvertXMLToDataTable yields one row per action, and each row is
 * read in order by its actiontype, command, param, path, condition, options and level columns.
 * Each row emits a block of script. A fixed header sets up the shell, file system, WMI registry
 * provider and WMI objects, reads the OS language and resolves the current user's SID. Row order
 * matters: check rows open an If that a later endcheck row must close, and variables made by
 * setvariable or getvariablefromregistry must come before rows that use them.
 */
using System;
using System.Text;
using System.Data;
using System.Web;

namespace Deliveries.FastWrapper.Logic
{
    public partial class clsConvertEngine
    {
        /// <summary>
        /// Returns the script text, or an empty string when the XML gives no rows. lsType goes to
        /// ConvertXMLToDataTable and also switches on the AppV path rewrite in addfilepermission
        /// when it equals "initialize". The manufacturer, product and version only appear in the
        /// header comment lines. A non-empty lsAppVPackageId turns on the AppV-specific paths in
        /// addfilepermission and addregkey, and the robocopy sync at the end.
        /// </summary>
        public static string CreateVBScripts(string lsType, string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion,string lsAppVPackageId, string lsAppVVersionId)
        {
            writeToLogFile("createvbscripts");
            writeToLogFile("appvpackageid: " + lsAppVPackageId);

            // Every column read below (level, actiontype, command, param, options, condition,
            // path) must exist in this table, or the DataRow indexer throws when that row is
            // reached.
            DataTable loTable = ConvertXMLToDataTable(lsType, lsDeployXML, false);
            writeToLogFile("rows: "+ loTable.Rows.Count);
            StringBuilder loStringBuilder = new StringBuilder();

            // With no rows nothing is appended, not even the header or the helper functions, so
            // the caller gets an empty string.
            if (loTable.Rows.Count > 0)
            {
                // Leading apostrophes make these lines VBScript comments. The timestamp is the
                // local time at generation, not at run time.
                loStringBuilder.AppendLine("'Manufacturer: " + lsManufacturer);
                loStringBuilder.AppendLine("'Product:      " + lsProduct);
                loStringBuilder.AppendLine("'Version:      " + lsVersion);
                loStringBuilder.AppendLine("'Date:         " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                loStringBuilder.AppendLine("");
                // Option Explicit makes every variable in the generated script need a Dim. That is
                // why the actions below emit their own Dim lines and give per-action variables
                // unique GUID suffixes, since declaring the same name twice in one scope is also
                // an error.
                loStringBuilder.AppendLine("Option Explicit");
                loStringBuilder.AppendLine("Dim goFSO, goWshShell, goRegistry, goApplication, goWMI, giOSLang");
                loStringBuilder.AppendLine("Set goWshShell = CreateObject(\"WScript.Shell\")");
                loStringBuilder.AppendLine("Set goApplication = CreateObject(\"Shell.Application\")");
                loStringBuilder.AppendLine("Set goFSO      = CreateObject(\"Scripting.FileSystemObject\")");
                // The StdRegProv object is used by addregkey for SetStringValue and
                // SetMultiStringValue, and by ExpandEnvironmentStringsEx for EnumKey. The path
                // \\.\ addresses the local machine.
                loStringBuilder.AppendLine("Set goRegistry = GetObject(\"winmgmts:{impersonationLevel=impersonate}!\\\\.\\root\\default:StdRegProv\")");
                // The cimv2 namespace is only queried for Win32_OperatingSystem just below.
                loStringBuilder.AppendLine("Set goWMI = GetObject(\"winmgmts:{impersonationLevel=impersonate}!\\\\.\\root\\cimv2\")");
                loStringBuilder.AppendLine("");
                // These are the hive handles StdRegProv expects. ExpandEnvironmentStringsEx uses
                // HKEY_CURRENT_USER by name, while the REG_MULTI_SZ branch of addregkey writes the
                // same hex literals directly.
                loStringBuilder.AppendLine("Const HKEY_CURRENT_USER =  &H80000001");
                loStringBuilder.AppendLine("Const HKEY_LOCAL_MACHINE = &H80000002");
                loStringBuilder.AppendLine("");
                loStringBuilder.AppendLine("Dim gsUserSID, gsUser");
                // gsUserSID is filled by GetSIDFromUser, which is appended after the main body.
                // VBScript lets a script call a function defined later in the same file. The SID
                // is only used in the AppV registry path of addregkey.
                loStringBuilder.AppendLine("gsUser = CreateObject(\"WScript.Network\").UserName");
                loStringBuilder.AppendLine("gsUserSID = GetSIDFromUser(gsUser)");
                loStringBuilder.AppendLine("");
                loStringBuilder.AppendLine("Dim goOperatingSystems, goOperatingSystem");
                // The loop keeps the OSLanguage of the last instance returned. checklanguagecode
                // rows compare against giOSLang.
                loStringBuilder.AppendLine("Set goOperatingSystems = goWMI.ExecQuery(\"Select * from Win32_OperatingSystem\")");
                loStringBuilder.AppendLine("For Each goOperatingSystem in goOperatingSystems");
                loStringBuilder.AppendLine("  giOSLang = goOperatingSystem.OSLanguage");
                loStringBuilder.AppendLine("Next");
                loStringBuilder.AppendLine("");
                // Declared once as globals because Option Explicit needs them. goFilesInZip is
                // used by expandfolder; goTextFile, gsTextFile and gsLine are shared by every
                // replacetext and removetext block.
                loStringBuilder.AppendLine("Dim goFilesInZip");
                loStringBuilder.AppendLine("Dim goTextFile, gsTextFile, gsLine");
                loStringBuilder.AppendLine("");
                // Makes the script's own folder the working directory, so relative paths in
                // commands resolve next to the script rather than wherever it was started from.
                loStringBuilder.AppendLine("goWshShell.CurrentDirectory = goFSO.GetParentFolderName(WScript.ScriptFullName)");

                loStringBuilder.AppendLine("");

                // Collects the bare names of custom variables defined by setvariable and
                // getvariablefromregistry rows. addregkey later swaps %name% tokens in registry
                // data for the matching customname script variable. Only rows processed earlier
                // are known, so definitions must precede their use.
                DataTable loVariables = new DataTable();
                loVariables.Columns.Add("name", typeof(String));
                loVariables.Columns.Add("value", typeof(String));                
                foreach (DataRow loRow in loTable.Rows)
                {
                    string lsIndent    = "";
                    // Indentation comes from the level column, with two spaces per level above 1.
                    // Level 3 runs the loop for i=1 and i=2, giving four spaces, and level 1 or
                    // less gives none. A level that is not an integer throws FormatException and
                    // aborts generation.
                    for (int i = 1; Convert.ToInt32(loRow["level"].ToString()) > i; i++)
                    {
                        lsIndent += "  ";
                    }

                    // The action type is lowercased, so matching ignores case. Action types not
                    // listed here emit nothing.
                    switch (loRow["actiontype"].ToString().ToLower())
                    {
                        case "launchprocess":
                            // The command is wrapped in doubled quotes, and the quotes in param
                            // are doubled, to form a VBScript string literal. For example, command
                            // C:\Tools\setup.exe with param /s "a b" gives
                            // ExpandEnvironmentStringsEx("""C:\Tools\setup.exe"" /s ""a b"""),
                            // which at run time is "C:\Tools\setup.exe" /s "a b".
                            string lsExecPath = "ExpandEnvironmentStringsEx(\"\"\"" + loRow["command"].ToString() + "\"\" " + loRow["param"].ToString().Replace("\"", "\"\"") + "\")";  //add " to path for quoted path such as this for Dell containing a space: "%ALLUSERSPROFILE%\Dell\Registry Editor\DellReg.V6.exe"
                            // With no parameters the trailing space is left out, giving
                            // ExpandEnvironmentStringsEx("""C:\x.exe""").
                            if (loRow["param"].ToString() == "")
                            {
                                lsExecPath = "ExpandEnvironmentStringsEx(\"\"\"" + loRow["command"].ToString() + "\"\"\")";  //add " to path for quoted path such as this for Dell containing a space: "%ALLUSERSPROFILE%\Dell\Registry Editor\DellReg.V6.exe"
                            }
                            // This is the WshShell.Run window style: 1 shows a normal window and 0
                            // hides it. Any option other than "hidden" (in any case) leaves the
                            // window visible.
                            string lsHidden = "1";
                            if (loRow["options"].ToString().ToLower() == "hidden")
                            {
                                lsHidden = "0";
                            }
                            // Errors are suppressed only around the Run call, so a missing
                            // executable does not stop the script. On Error Goto 0 then restores
                            // normal error handling for the following actions.
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // The third Run argument true makes the script wait for the process to
                            // exit before the next action.
                            loStringBuilder.AppendLine(lsIndent + "goWshShell.Run " + lsExecPath + ", " + lsHidden + ", true");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        // Identical to launchprocess except that Run gets false as its last
                        // argument, so the script goes on without waiting for the process.
                        case "launchprocessnowait":
                            string lsExecPath2 = "ExpandEnvironmentStringsEx(\"\"\"" + loRow["command"].ToString() + "\"\" " + loRow["param"].ToString().Replace("\"", "\"\"") + "\")";  //add " to path for quoted path such as this for Dell containing a space: "%ALLUSERSPROFILE%\Dell\Registry Editor\DellReg.V6.exe"
                            if (loRow["param"].ToString() == "")
                            {
                                lsExecPath2 = "ExpandEnvironmentStringsEx(\"\"\"" + loRow["command"].ToString() + "\"\"\")";  //add " to path for quoted path such as this for Dell containing a space: "%ALLUSERSPROFILE%\Dell\Registry Editor\DellReg.V6.exe"
                            }

                            string lsHidden2 = "1";
                            if (loRow["options"].ToString().ToLower() == "hidden")
                            {
                                lsHidden2 = "0";
                            }
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            loStringBuilder.AppendLine(lsIndent + "goWshShell.Run " + lsExecPath2 + ", " + lsHidden2 + ", false");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        case "msiexec":
                            // Only a command of "/i" (any case) installs. Any other value,
                            // including empty, produces an msiexec /x uninstall. Both run hidden
                            // and wait.
                            if (loRow["command"].ToString().ToLower()=="/i")
                            {
                                // Unlike most actions this is not wrapped in On Error Resume Next,
                                // so a run-time error raised by Run here ends the generated
                                // script.
                                loStringBuilder.AppendLine(lsIndent + "goWshShell.Run ExpandEnvironmentStringsEx(\"msiexec /i " + loRow["param"].ToString().Replace("\"", "\"\"") + "\"), 0, true");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(lsIndent + "goWshShell.Run ExpandEnvironmentStringsEx(\"msiexec /x " + loRow["param"].ToString().Replace("\"", "\"\"") + "\"), 0, true");
                            }
                            break;

                        // Produces no script output.
                        case "addtext":
                            break;

                        case "sleep":
                            // The param is in seconds, and 5 is used when it is not an integer,
                            // for example empty or text. Appending "000" converts seconds to the
                            // milliseconds WScript.Sleep takes: param 7 gives WScript.Sleep 7000,
                            // and param 0 gives WScript.Sleep 0000, which is zero.
                            int liSleep = 5;
                            try
                            {
                                liSleep = Convert.ToInt32(loRow["param"].ToString());
                            }
                            catch
                            {
                            }
                            loStringBuilder.AppendLine(lsIndent + "WScript.Sleep " + liSleep.ToString() + "000");
                            break;

                        case "killprocess":
                            string lsProcessName = loRow["command"].ToString();
                            // The suffix check ignores case, so "notepad" becomes notepad.exe
                            // while "App.EXE" is kept as is. TASKKILL /IM then matches by image
                            // name and /F forces termination.
                            if (!lsProcessName.ToLower().EndsWith(".exe"))
                            {
                                lsProcessName += ".exe";
                            }
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            loStringBuilder.AppendLine(lsIndent + "goWshShell.Run \"TASKKILL /F /IM " + lsProcessName + "\",0, true");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        // The command is the shortcut file path. The param holds pipe-separated
                        // fields: field 0 is the target, 1 the working directory, 4 the
                        // description and 5 the arguments. Fields 2 and 3 are not read.
                        case "addshortcut":
                            string lsShortcutPath = "";
                            lsShortcutPath = loRow["command"].ToString();
                            string lsShortcutTarget         = "";
                            try
                            {
                                // A param with fewer fields throws IndexOutOfRangeException on
                                // Split(...)[n]. The empty catch leaves the default empty string,
                                // so any missing field simply stays empty.
                                lsShortcutTarget = loRow["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch
                            {
                            }
                            string lsShortcutWorkingDirectory = "";
                            try
                            {
                                lsShortcutWorkingDirectory = loRow["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch
                            {
                            }
                            string lsShortcutDescription    = "";
                            try
                            {
                                lsShortcutDescription = loRow["param"].ToString().Split(Convert.ToChar("|"))[4];

                            }
                            catch
                            {
                            }
                            string lsShortcutArguments      = "";
                            try
                            {
                                lsShortcutArguments = loRow["param"].ToString().Split(Convert.ToChar("|"))[5];
                            }
                            catch
                            {
                            }
                            // A GUID without dashes is 32 hex characters. Suffixing the variable
                            // with it lets several shortcuts in one script each get their own Dim
                            // without a duplicate declaration under Option Explicit.
                            string lsShortcutGuid           = Guid.NewGuid().ToString().Replace("-", "");
                            loStringBuilder.AppendLine(lsIndent + "Dim goShortcut" + lsShortcutGuid);
                            // CreateShortcut only builds the shortcut object in memory; nothing is
                            // written to disk until the Save call below.
                            loStringBuilder.AppendLine(lsIndent + "Set goShortcut" + lsShortcutGuid + " = goWshShell.CreateShortcut(ExpandEnvironmentStringsEx(\"" + lsShortcutPath + "\"))");
                            loStringBuilder.AppendLine(lsIndent + "   goShortcut" + lsShortcutGuid + ".TargetPath = ExpandEnvironmentStringsEx(\"" + lsShortcutTarget + "\")");
                            // The arguments, description and working directory are only set when
                            // their fields are non-empty, so missing fields leave the shortcut's
                            // defaults.
                            if (lsShortcutArguments != "")
                            {
                                loStringBuilder.AppendLine(lsIndent + "   goShortcut" + lsShortcutGuid + ".Arguments = \"" + lsShortcutArguments+ "\"");
                            }
                            if (lsShortcutDescription != "")
                            {
                                loStringBuilder.AppendLine(lsIndent + "   goShortcut" + lsShortcutGuid + ".Description = \"" + lsShortcutDescription + "\"");
                            }
                            // These two lines are emitted with a leading apostrophe, so the icon
                            // and window style are written into the script as comments and are not
                            // applied.
                            loStringBuilder.AppendLine(lsIndent + "   '  goShortcut" + lsShortcutGuid + ".IconLocation = \"%SystemRoot%\\SystemResources\\shell32.dll.mun, 94\"");
                            loStringBuilder.AppendLine(lsIndent + "   '  goShortcut" + lsShortcutGuid + ".WindowStyle = \"1\"");
                            if (lsShortcutWorkingDirectory !="")
                            {
                                loStringBuilder.AppendLine(lsIndent + "   goShortcut" + lsShortcutGuid + ".WorkingDirectory = ExpandEnvironmentStringsEx(\"" + lsShortcutWorkingDirectory + "\")");
                            }
                            // Save writes the .lnk file, and setting the variable to Nothing then
                            // releases the object.
                            loStringBuilder.AppendLine(lsIndent + "   goShortcut" + lsShortcutGuid + ".Save");
                            loStringBuilder.AppendLine(lsIndent + "   Set goShortcut" + lsShortcutGuid + " = Nothing");

                            // Both lines are VBScript comments and have no effect when the script
                            // runs.
                            loStringBuilder.AppendLine(lsIndent + "' addshortcut ");
                            loStringBuilder.AppendLine(lsIndent + "' goWshShell.Run ExpandEnvironmentStringsEx(\"msiexec /x " + loRow["param"].ToString().Replace("\"", "\"\"") + "\"), 0, true");
                            break;

                        // Declares customNAME only if that Dim text does not already appear
                        // anywhere in the script built so far. This lets the same variable be set
                        // several times without redeclaring it.
                        case "setvariable":
                            if (!loStringBuilder.ToString().Contains("Dim custom" + loRow["command"].ToString()))
                            {
                                loStringBuilder.AppendLine(lsIndent + "Dim custom" + loRow["command"].ToString());
                            }
                            // Assigns the param as a string literal. For example, command Port
                            // with param 8080 emits customPort="8080".
                            loStringBuilder.AppendLine(lsIndent + "custom" + loRow["command"].ToString() + "=\"" + loRow["param"].ToString() + "\"");
                            // When the Select finds no match, the bare name from command (without
                            // the custom prefix) is added to loVariables for addregkey to
                            // substitute.
                            if (loVariables.Select("name='custom" + loRow["command"].ToString() + "'").Length == 0)
                            {
                                DataRow loVariableRow = loVariables.NewRow();
                                loVariableRow["name"] = loRow["command"].ToString();
                                loVariableRow["value"] = "";
                                loVariables.Rows.Add(loVariableRow);
                            }
                            break;

                        // The param holds "keypath|valuename". The key path may start with HKLM,
                        // HKCR or HKCU, and a path without one of these prefixes is read from
                        // HKEY_LOCAL_MACHINE.
                        case "getvariablefromregistry":
                            string lsGetVarPath = "";
                            string lsGetVarRoot = "HKEY_LOCAL_MACHINE";
                            try
                            {
                                lsGetVarPath = loRow["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch
                            {
                            }
                            string lsGetVarValue = "";
                            try
                            {
                                lsGetVarValue = loRow["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch
                            {
                            }
                            // Substring(5) drops the four-letter prefix plus its backslash. For
                            // example, "HKCU\Software\X|Port" gives root HKEY_CURRENT_USER, path
                            // Software\X and value Port, which read as
                            // RegRead("HKEY_CURRENT_USER\Software\X\Port"). HKU is not recognised
                            // here.
                            if (lsGetVarPath.ToUpper().StartsWith("HKLM"))
                            {
                                lsGetVarPath = lsGetVarPath.Substring(5);
                            }
                            if (lsGetVarPath.ToUpper().StartsWith("HKCR"))
                            {
                                lsGetVarPath = lsGetVarPath.Substring(5);
                                lsGetVarRoot = "HKEY_CLASSES_ROOT";
                            }
                            if (lsGetVarPath.ToUpper().StartsWith("HKCU"))
                            {
                                lsGetVarPath = lsGetVarPath.Substring(5);
                                lsGetVarRoot = "HKEY_CURRENT_USER";
                            }
                            if (!loStringBuilder.ToString().Contains("Dim custom" + loRow["command"].ToString()))
                            {
                                loStringBuilder.AppendLine(lsIndent + "Dim custom" + loRow["command"].ToString());
                            }
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // The variable is cleared first so that when RegRead fails under On
                            // Error Resume Next, for example because the value is missing, it
                            // holds "" rather than an earlier value.
                            loStringBuilder.AppendLine(lsIndent + "custom" + loRow["command"].ToString() + " = \"\"");
                            loStringBuilder.AppendLine(lsIndent + "custom" + loRow["command"].ToString() + " = goWshShell.RegRead(\"" + lsGetVarRoot + "\\" + lsGetVarPath + "\\" + lsGetVarValue + "\")");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            if (loVariables.Select("name='custom" + loRow["command"].ToString() + "'").Length == 0)
                            {
                                DataRow loVariableRow = loVariables.NewRow();
                                loVariableRow["name"] = loRow["command"].ToString();
                                loVariableRow["value"] = "";
                                loVariables.Rows.Add(loVariableRow);
                            }

                            break;

                        // The command names the text file, and the param is "old|new". The emitted
                        // block reads the file line by line, replaces old with new in each line,
                        // rebuilds the content with a vbCrLf after every line, and then rewrites
                        // the file.
                        case "replacetext":
                            // The GUID suffix keeps the line and content variables distinct per
                            // replacetext row, since the content variable accumulates and must
                            // start empty for each file.
                            string lsReplaceGuid = Guid.NewGuid().ToString().Replace("-", "");
                            string lsOldValue = "";
                            string lsNewValue = "";
                            try
                            {
                                lsOldValue = loRow["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch
                            {
                            }
                            try
                            {
                                lsNewValue =loRow["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch
                            {
                            }

                            loStringBuilder.AppendLine(lsIndent + "Dim gsNextLine" + lsReplaceGuid);
                            loStringBuilder.AppendLine(lsIndent + "Dim gsNewFile" + lsReplaceGuid);
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // The whole read and rewrite runs only when the file exists, and
                            // errors inside it are suppressed.
                            loStringBuilder.AppendLine(lsIndent+"If goFSO.FileExists(goWshShell.ExpandEnvironmentStrings(\"" + loRow["command"].ToString() + "\")) Then");
                            // Mode 1 opens the file for reading. The later open with mode 2 is for
                            // writing, which truncates the file before gsNewFile is written back.
                            loStringBuilder.AppendLine(lsIndent + "Set goTextFile = goFSO.OpenTextFile(goWshShell.ExpandEnvironmentStrings(\"" + loRow["command"].ToString() + "\"),1)");
                            loStringBuilder.AppendLine(lsIndent + "Do Until goTextFile.AtEndOfStream");
                            loStringBuilder.AppendLine(lsIndent + "    gsNextLine" + lsReplaceGuid + " = goTextFile.Readline");
                            // Both search and replacement text pass through
                            // ExpandEnvironmentStringsEx, so %VAR% tokens in either are expanded
                            // at run time before replacing.
                            loStringBuilder.AppendLine(lsIndent + "\t gsNextLine" + lsReplaceGuid + " = Replace(gsNextLine" + lsReplaceGuid + ", ExpandEnvironmentStringsEx(\"" + lsOldValue + "\"), ExpandEnvironmentStringsEx(\"" + lsNewValue + "\"))");
                            loStringBuilder.AppendLine(lsIndent + "    gsNewFile" + lsReplaceGuid + " = gsNewFile" + lsReplaceGuid + " & gsNextLine" + lsReplaceGuid + " & vbCrLf");
                            loStringBuilder.AppendLine(lsIndent + "Loop");
                            loStringBuilder.AppendLine(lsIndent + "goTextFile.Close");
                            loStringBuilder.AppendLine(lsIndent + "Set goTextFile = goFSO.OpenTextFile(ExpandEnvironmentStringsEx(\"" + loRow["command"].ToString() + "\"), 2)");
                            loStringBuilder.AppendLine(lsIndent + "goTextFile.WriteLine gsNewFile" + lsReplaceGuid);
                            loStringBuilder.AppendLine(lsIndent + "goTextFile.Close");
                            loStringBuilder.AppendLine(lsIndent + "Set goTextFile = Nothing");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            loStringBuilder.AppendLine(lsIndent + "End If");
                            break;

                        // Opens an If that compares the OS language read in the header with the
                        // command as a numeric literal. For example, command 1031 emits If
                        // giOSLang=1031 Then. Like every check action, it needs a later endcheck
                        // row to emit the matching End If.
                        case "checklanguagecode":
                            loStringBuilder.AppendLine(lsIndent + "If giOSLang=" + loRow["command"].ToString() + " Then");
                            break;

                        case "checkvariable":
                            // Compares a custom variable with the param as a string, for example
                            // If customPort="8080" Then. Under Option Explicit the variable must
                            // already have been declared by an earlier setvariable or
                            // getvariablefromregistry row.
                            loStringBuilder.AppendLine(lsIndent + "If custom" + loRow["command"].ToString() + "=\"" + loRow["param"].ToString() + "\" Then");
                            break;

                        case "checkarchitecture":
                            // The condition must be exactly "x86" or "x64", with case sensitive.
                            // The test is whether %windir%\syswow64 exists: x64 opens the If when
                            // the folder is present and x86 when it is absent.
                            switch (loRow["condition"].ToString())
                            {
                                case "x86":
                                    loStringBuilder.AppendLine(lsIndent + "If not goFSO.FolderExists(ExpandEnvironmentStringsEx(\"%windir%\\syswow64\")) Then");
                                    break;

                                case "x64":
                                    loStringBuilder.AppendLine(lsIndent + "If goFSO.FolderExists(ExpandEnvironmentStringsEx(\"%windir%\\syswow64\")) Then");
                                    break;
                            }
                            break;

                        case "checkfile":
                            // This action reads its file path from the path column, not from
                            // command.
                            loStringBuilder.AppendLine(lsIndent + "If goFSO.FileExists(ExpandEnvironmentStringsEx(\"" + loRow["path"].ToString() + "\")) Then");
                            break;

                        // The path column holds the key with an optional HKLM, HKCR or HKCU
                        // prefix, the param holds the value name, and the command holds the
                        // expected data. The result is read into a variable named "var" plus 32
                        // lowercase hex characters, unique per check.
                        case "checkregistry":
                            string lsVarGuid = "var";
                            lsVarGuid = lsVarGuid + Guid.NewGuid().ToString().Replace("-", "").ToLower();
                            string lsRegPath = loRow["path"].ToString();
                            string lsRegParam = loRow["param"].ToString();
                            string lsRegValue = loRow["command"].ToString();
                            string lsRegRoot = "HKEY_LOCAL_MACHINE";
                            if (lsRegPath.ToUpper().StartsWith("HKLM"))
                            {
                                lsRegPath = lsRegPath.Substring(5);
                            }
                            if (lsRegPath.ToUpper().StartsWith("HKCR"))
                            {
                                lsRegPath = lsRegPath.Substring(5);
                                lsRegRoot = "HKEY_CLASSES_ROOT";
                            }
                            if (lsRegPath.ToUpper().StartsWith("HKCU"))
                            {
                                lsRegPath = lsRegPath.Substring(5);
                                lsRegRoot = "HKEY_CURRENT_USER";
                            }

                            loStringBuilder.AppendLine(lsIndent + "Dim " + lsVarGuid);
                            // The variable is cleared before the suppressed RegRead, so a missing
                            // value leaves "" and that is what the notexists test relies on.
                            loStringBuilder.AppendLine(lsIndent + "" + lsVarGuid + "=\"\"");
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            loStringBuilder.AppendLine(lsIndent + "" + lsVarGuid+" = goWshShell.RegRead(\"" + lsRegRoot + "\\" + lsRegPath + "\\" + lsRegParam + "\")");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            // With condition "notexists" the If passes when nothing was read.
                            // Otherwise, an empty command passes on any non-empty data, and a
                            // non-empty command compares case-insensitively. For example, path
                            // HKLM\Software\X, param Version and command 2.0 emit If
                            // lcase(var...)="2.0" Then.
                            if (loRow["condition"].ToString() == "notexists")
                            {
                                loStringBuilder.AppendLine(lsIndent + "If lcase(" + lsVarGuid + ")=\"\" Then");
                            }
                            else
                            {
                                if (lsRegValue=="")
                                {
                                    loStringBuilder.AppendLine(lsIndent + "If lcase(" + lsVarGuid + ")<>\"\" Then");
                                }
                                else
                                {
                                    loStringBuilder.AppendLine(lsIndent + "If lcase(" + lsVarGuid + ")=\"" + lsRegValue.ToLower() + "\" Then");
                                }
                            }
                            break;

                        case "addfilepermission":
                            String lsPermissionPath = "";
                            try
                            {
                                // The command is the file or folder path that gets permissions.
                                lsPermissionPath = loRow["command"].ToString();
                            }
                            catch
                            {
                            }

                        // Only for the "initialize" script with an AppV package: the ordinal,
                        // case-sensitive Replace redirects "%ProgramData%\" into the user's AppV
                        // VFS folder. For example, %ProgramData%\App with package id abc becomes
                        // %LOCALAPPDATA%\Microsoft\AppV\Client\VFS\abc\Common AppDataS\App.
                        if (lsType == "initialize" && lsAppVPackageId != "")
                        {
                                string lsReplaceString = "%ProgramData%\\";
                                lsPermissionPath = lsPermissionPath.Replace(lsReplaceString, "%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\Common AppDataS\\");
                              }

                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // icacls /grant:r replaces the account's explicit grant with Modify,
                            // inherited by files (OI) and subfolders (CI). /t recurses, /c
                            // continues past errors and /q suppresses success messages.
                            loStringBuilder.AppendLine(lsIndent + "goWshShell.Run ExpandEnvironmentStringsEx(\"\"\"icacls.exe\"\" \"\"" + lsPermissionPath + "\"\" /grant:r \"\"Jeder\"\":(OI)(CI)M /c /t /q\"), true");
                            loStringBuilder.AppendLine(lsIndent + "goWshShell.Run ExpandEnvironmentStringsEx(\"\"\"icacls.exe\"\" \"\"" + lsPermissionPath + "\"\" /grant:r \"\"Jeder\"\":(OI)(CI)M /c /t /q\"), true");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;                       
                            

                        case "addfolder":
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // FileSystemObject.CreateFolder creates only the last folder level and
                            // raises an error when the folder already exists or its parent is
                            // missing. On Error Resume Next turns both cases into no-ops.
                            loStringBuilder.AppendLine(lsIndent + "goFSO.CreateFolder ExpandEnvironmentStringsEx(\"" + loRow["command"].ToString() + "\")");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        case "removefolder":
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // The second argument true forces deletion of read-only content too. A
                            // missing folder raises an error that is suppressed.
                            loStringBuilder.AppendLine(lsIndent + "goFSO.DeleteFolder ExpandEnvironmentStringsEx(\"" + loRow["command"].ToString() + "\"), true");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");

                            break;

                        case "copyfile":
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // The command is the source, the param the destination, and true
                            // allows overwriting an existing file.
                            loStringBuilder.AppendLine(lsIndent + "goFSO.CopyFile ExpandEnvironmentStringsEx(\"" + loRow["command"].ToString() + "\"), ExpandEnvironmentStringsEx(\"" + loRow["param"].ToString() + "\"), true");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        case "copyfolder":
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // The destination folder is created first (any error suppressed)
                            // before CopyFolder copies the source into it with overwrite allowed.
                            loStringBuilder.AppendLine(lsIndent + "goFSO.CreateFolder ExpandEnvironmentStringsEx(\"" + loRow["param"].ToString() + "\")");
                            loStringBuilder.AppendLine(lsIndent + "goFSO.CopyFolder ExpandEnvironmentStringsEx(\"" + loRow["command"].ToString() + "\"), ExpandEnvironmentStringsEx(\"" + loRow["param"].ToString() + "\"), true");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        case "removefile":
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // Forced delete of the file named in command, including read-only
                            // files, with errors suppressed.
                            loStringBuilder.AppendLine(lsIndent + "goFSO.DeleteFile ExpandEnvironmentStringsEx(\"" + loRow["command"].ToString() + "\"), true");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        case "removetext":
                            // The file comes from the path column and the text to look for from
                            // the first pipe field of param. Split always returns at least one
                            // element, so the condition is always true, and a param without a pipe
                            // is used whole.
                            string lsRemoveTextValue = loRow["param"].ToString();
                            if (loRow["param"].ToString().Split(Convert.ToChar("|")).Length> 0)
                            {
                                lsRemoveTextValue = loRow["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // gsTextFile is shared across all removetext blocks, so it is reset
                            // before each use.
                            loStringBuilder.AppendLine(lsIndent + "gsTextFile = \"\"");                            
                            loStringBuilder.AppendLine(lsIndent + "If goFSO.FileExists(goWshShell.ExpandEnvironmentStrings(\"" + loRow["path"].ToString() + "\")) Then");
                            loStringBuilder.AppendLine(lsIndent + "Set goTextFile = goFSO.OpenTextFile(goWshShell.ExpandEnvironmentStrings(\"" + loRow["path"].ToString() + "\"),1)");
                            // The file is read completely and closed, then reopened with mode 2,
                            // which truncates it. The lines from the Split on vbcrlf are then
                            // written back one by one through the InStr test, each with WriteLine
                            // adding its own line ending.
                            loStringBuilder.AppendLine(lsIndent + "gsTextFile = goTextFile.ReadAll");
                            loStringBuilder.AppendLine(lsIndent + "goTextFile.Close");
                            loStringBuilder.AppendLine(lsIndent + "Set goTextFile = goFSO.OpenTextFile(goWshShell.ExpandEnvironmentStrings(\"" + loRow["path"].ToString() + "\"),2)");
                            loStringBuilder.AppendLine(lsIndent + "For Each gsLine in Split(gsTextFile,vbcrlf)");
                            loStringBuilder.AppendLine(lsIndent + "  If Not Instr(1,lcase(gsLine),\"" + lsRemoveTextValue + "\",1) Then");
                            loStringBuilder.AppendLine(lsIndent + "    goTextFile.WriteLine(gsLine)");
                            loStringBuilder.AppendLine(lsIndent + "  End If");
                            loStringBuilder.AppendLine(lsIndent + "Next");
                            loStringBuilder.AppendLine(lsIndent + "goTextFile.Close");
                            loStringBuilder.AppendLine(lsIndent + "End If");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        case "expandfolder":
                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            // Shell.Application NameSpace opens the command path (a folder or
                            // archive) and takes its items, and CopyHere copies them into the
                            // param folder. Flag 16 answers yes to all prompts. The target folder
                            // must exist, otherwise NameSpace returns Nothing and the error is
                            // suppressed.
                            loStringBuilder.AppendLine(lsIndent + "Set goFilesInZip = goApplication.NameSpace(ExpandEnvironmentStringsEx(\"" + loRow["command"].ToString() + "\")).Items()");
                            loStringBuilder.AppendLine(lsIndent + "goApplication.NameSpace(ExpandEnvironmentStringsEx(\"" + loRow["param"].ToString() + "\")).CopyHere goFilesInZip, 16");
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        // The command holds "HIVE\key\path|valuename" and the param holds
                        // "TYPE|data". For example, command "HKCU\Software\X|Port" with param
                        // "REG_SZ|%Port%" gives root HKEY_CURRENT_USER, key Software\X, value
                        // Port, type REG_SZ and data %Port%.
                        case "addregkey":
                            String lsKeyRoot = "HKEY_LOCAL_MACHINE";
                            String lsKeyPath = loRow["command"].ToString();
                            String lsKeyValue = "";
                            String lsKeyType = "";
                            String lsKeyData = "";
                            try
                            {
                                // Everything up to the first backslash is dropped whatever it
                                // says, so the command must start with a hive segment or the first
                                // key level is lost. Without any backslash, IndexOf returns -1 and
                                // the whole string is kept.
                                lsKeyPath = lsKeyPath.Substring(lsKeyPath.IndexOf("\\")+1);
                            }
                            catch
                            {
                            }
                            try
                            {
                                // This cuts off the "|valuename" part. With no pipe, IndexOf
                                // returns -1, Substring throws, and the catch leaves the path
                                // unchanged.
                                lsKeyPath = lsKeyPath.Substring(0, lsKeyPath.IndexOf(Convert.ToChar("|")));
                            }
                            catch
                            {
                            }

                            try
                            {
                                lsKeyValue = loRow["command"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch
                            {
                            }
                            // The root defaults to HKEY_LOCAL_MACHINE. "HKCU" does not start with
                            // "HKU", so these tests cannot both match.
                            if (loRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                            {
                                lsKeyRoot = "HKEY_CURRENT_USER";
                            }
                            if (loRow["command"].ToString().ToUpper().StartsWith("HKU"))
                            {
                                lsKeyRoot = "HKEY_USERS";
                            }
                            if (loRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                            {
                                lsKeyRoot = "HKEY_CLASSES_ROOT";
                            }
                            try
                            {
                                lsKeyData = loRow["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch
                            {
                            }
                            try
                            {
                                lsKeyType = loRow["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch
                            {
                            }

                            //replace all occurrences of custom variables
                            Boolean lbReplace = false;
                            foreach (DataRow dr in loVariables.Rows)
                            {
                                if (lsKeyData.Contains("%" + dr["name"].ToString() + "%"))
                                {
                                    lsKeyData = lsKeyData.Replace("%" + dr["name"].ToString() + "%", "\" & custom" + dr["name"].ToString() + " & \"");
                                    lbReplace = true;
                                }
                            }
                            // When the data began or ended with a token, the dangling
                            // quote-and-ampersand pieces are trimmed. For example, %Port% becomes
                            // " & customPort & ", and after both trims it is just customPort.
                            if (lsKeyData.StartsWith("\" & "))
                            {
                                try
                                {
                                    lsKeyData = lsKeyData.Substring(4);
                                }
                                catch { }
                            }
                            if (lsKeyData.EndsWith(" & \""))
                            {
                                try
                                {
                                    lsKeyData = lsKeyData.Substring(0, lsKeyData.Length - 4);
                                }
                                catch { }
                            }
                            if (lbReplace)
                            {
                                if (lsKeyData.Contains("\" & ") && lsKeyData.StartsWith("\"") == false)
                                {
                                    lsKeyData = "\"" + lsKeyData;
                                }
                                if (lsKeyData.Contains(" & \"") && lsKeyData.EndsWith("\"") == false)
                                {
                                    lsKeyData = lsKeyData + "\"";
                                }
                            }
                            else
                            {
                                // Without substitution, the data becomes a plain VBScript literal:
                                // inner quotes are doubled and the whole is wrapped in quotes, so
                                // C:\a becomes "C:\a".
                                lsKeyData = lsKeyData.Replace("\"", "\"\"");
                                lsKeyData = "\"" + lsKeyData + "\"";
                            }                            
                            // Only data that starts as a literal gets run-time environment
                            // expansion. A bare variable such as customPort is passed through
                            // unchanged.
                            if (lsKeyData.StartsWith("\""))
                            {
                                lsKeyData = " ExpandEnvironmentStringsEx(" + lsKeyData + ")";
                            }

                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            writeToLogFile("check lsPath (" + lsKeyPath + ") for slash ");
                            // A slash in the key path switches to StdRegProv SetStringValue. The
                            // branch taken when the data contains "port%" writes under the AppV
                            // package's REGISTRY\USER\<SID> subtree, built from lsAppVPackageId
                            // and the gsUserSID read in the header.
                            if (lsKeyPath.Contains("/"))
                            {
                                if (lsKeyData.ToLower().Contains("port%"))
                                {
                                    loStringBuilder.AppendLine(lsIndent + "goRegistry.SetStringValue " + lsKeyRoot + ",\"SOFTWARE\\Microsoft\\AppV\\Client\\Packages\\" + lsAppVPackageId + "\\REGISTRY\\USER\\\" + gsUserSID + \"\\" + lsKeyPath + "\",\"" + lsKeyValue + "\", " + lsKeyData + "\"");
                                }
                                else
                                {
                                    loStringBuilder.AppendLine(lsIndent + "goRegistry.SetStringValue " + lsKeyRoot + ",\"" + lsKeyPath + "\",\"" + lsKeyValue + "\", " + lsKeyData + "\"");
                                }
                            }
                            else
                            {
                                // REG_MULTI_SZ goes through StdRegProv. The handle is &H80000001
                                // only for HKEY_CURRENT_USER, and every other root uses
                                // &H80000002.
                                if (lsKeyType.ToUpper() == "REG_MULTI_SZ")
                                {
                                    try
                                    {
                                        string lsHkey = "&H80000002";
                                        if (lsKeyRoot == "HKEY_CURRENT_USER")
                                        {
                                            lsHkey = "&H80000001";
                                        }
                                        string lsKeyData2 = "Array(";
                                        // The current data text is split on ~ (with [~] first
                                        // reduced to ~), and each piece is quoted into a VBScript
                                        // Array(...) literal, with the trailing comma removed
                                        // before the closing parenthesis.
                                        foreach (string lsValue in lsKeyData.Replace("[~]","~").Split(Convert.ToChar("~")))
                                        {
                                            lsKeyData2 = lsKeyData2 + "\"" + lsValue + "\",";
                                        }
                                        if (lsKeyData2.EndsWith(","))
                                        {
                                            lsKeyData2 = lsKeyData2.Substring(0, lsKeyData2.Length - 1);
                                        }
                                        lsKeyData2 = lsKeyData2 + ")";

                                        loStringBuilder.AppendLine(lsIndent + "goRegistry.SetMultiStringValue " + lsHkey +", \"" + lsKeyPath + "\", \"" + lsKeyValue + "\", " + lsKeyData2);
                                    }
                                    catch
                                    {
                                    }
                                }
                                else if (lsKeyValue != "")
                                {
                                    // A value name of "(default)", in any case, is written with a
                                    // trailing backslash after the key, which RegWrite treats as
                                    // the key's default value.
                                    if (lsKeyValue.ToLower()=="(default)")
                                    {
                                        loStringBuilder.AppendLine(lsIndent + "goWshShell.RegWrite \"" + lsKeyRoot + "\\" + lsKeyPath + "\\\", " + lsKeyData + ", \"" + lsKeyType + "\"");

                                    }
                                    else
                                    {
                                        loStringBuilder.AppendLine(lsIndent + "goWshShell.RegWrite \"" + lsKeyRoot + "\\" + lsKeyPath + "\\" + lsKeyValue + "\", " + lsKeyData + ", \"" + lsKeyType + "\"");
                                    }

                                }
                                else
                                {
                                    // With no value name, the last segment of the key path is what
                                    // RegWrite treats as the value name, because the path has no
                                    // trailing backslash.
                                    loStringBuilder.AppendLine(lsIndent + "goWshShell.RegWrite \"" + lsKeyRoot + "\\" + lsKeyPath + "\", " + lsKeyData + ", \"" + lsKeyType + "\"");
                                }
                            }
                            loStringBuilder.AppendLine(lsIndent + "On Error Goto 0");
                            break;

                        // The command is parsed like in addregkey: the first segment is dropped as
                        // the hive, the text after the pipe is the value name, and the prefix
                        // selects the root.
                        case "removeregkey":
                            String lsRemovekeyRoot = "HKEY_LOCAL_MACHINE";
                            String lsRemoveKeyPath = loRow["command"].ToString();
                            String lsRemoveKeyValue = "";
                            try
                            {
                                lsRemoveKeyPath = lsRemoveKeyPath.Substring(lsRemoveKeyPath.IndexOf("\\") + 1);
                            }
                            catch
                            {
                            }

                            try
                            {
                                lsRemoveKeyPath = lsRemoveKeyPath.Substring(0, lsRemoveKeyPath.IndexOf(Convert.ToChar("|")));
                            }
                            catch
                            {
                            }
                            try
                            {
                                lsRemoveKeyValue = loRow["command"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch
                            {
                            }
                            if (loRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                            {
                                lsRemovekeyRoot = "HKEY_CURRENT_USER";
                            }
                            if (loRow["command"].ToString().ToUpper().StartsWith("HKU"))
                            {
                                lsRemovekeyRoot = "HKEY_USERS";
                            }
                            if (loRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                            {
                                lsRemovekeyRoot = "HKEY_CLASSES_ROOT";
                            }
                            // The key path is given a trailing backslash so that, when no value
                            // name follows, RegDelete treats the target as a key and removes it
                            // rather than a value.
                            if (lsRemoveKeyPath.EndsWith("\\")==false)
                            {
                                lsRemoveKeyPath = lsRemoveKeyPath+"\\";
                            }

                            loStringBuilder.AppendLine(lsIndent + "On Error Resume Next");
                            if (lsRemoveKeyValue == "")
                            {
                                loStringBuilder.AppendLine(lsIndent + "goWshShell.RegDelete \"" + lsRemovekeyRoot + "\\" + lsRemoveKeyPath + "\"");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(lsIndent + "goWshShell.RegDelete \"" + lsRemovekeyRoot + "\\" + lsRemoveKeyPath + "\\" + lsRemoveKeyValue + "\"");
                            }
                            loStringBuilder.AppendLine(lsIndent + "On Error goto 0");
                            break;

                        case "endcheck":
                            // Closes the most recent If opened by a check row. Nesting depends
                            // only on the row order in the XML.
                            loStringBuilder.AppendLine(lsIndent + "End If");
                        break;

                        case "abort":
                            // Ends the script right here with exit code 0, skipping all later
                            // actions, the AppV sync and the cleanup. Inside a check block this
                            // happens only when the check passes.
                            loStringBuilder.AppendLine(lsIndent + "WScript.Quit 0");
                            break;


                    }

                }

                // After all actions, the two AppV VFS folders are synced both ways with robocopy:
                // /E includes subfolders, including empty ones, and /XO skips files older than the
                // destination, so the newer copy of each file ends up in both. Both run hidden and
                // wait.
                if (lsAppVPackageId!="")
                {
                    loStringBuilder.AppendLine("");
                    loStringBuilder.AppendLine("goWshShell.Run \"robocopy \"\"%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\CommonAppDataS\"\" \"\"%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\CommonAppData\"\" /E /XO\",0,true");
                    loStringBuilder.AppendLine("goWshShell.Run \"robocopy \"\"%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\CommonAppData\"\" \"\"%LOCALAPPDATA%\\Microsoft\\AppV\\Client\\VFS\\" + lsAppVPackageId + "\\CommonAppDataS\"\" /E /XO\",0,true");

                    loStringBuilder.AppendLine("");
                }

                loStringBuilder.AppendLine("");
                // Releases the shared objects once the main body is done. The helper functions
                // below are only definitions and run only when called by the code above.
                loStringBuilder.AppendLine("Set goWMI         = Nothing");
                loStringBuilder.AppendLine("Set goFSO         = Nothing");
                loStringBuilder.AppendLine("Set goApplication = Nothing");
                loStringBuilder.AppendLine("Set goWshShell    = Nothing");
                loStringBuilder.AppendLine("Set goRegistry    = Nothing");
                loStringBuilder.AppendLine("");

                // ExpandEnvironmentStringsEx first expands normally. If nothing changed and the
                // string starts with %, it looks through the subkeys of HKCU\Volatile Environment
                // for a value named like the string with every % removed, and the last non-empty
                // match wins. For example, an unresolved %Foo% is read from HKCU\Volatile
                // Environment\<subkey>\Foo.
                loStringBuilder.AppendLine("Function ExpandEnvironmentStringsEx(lsString)");
                loStringBuilder.AppendLine("");
                loStringBuilder.AppendLine("   Dim loRegKeys, loRegKey, lsValue, lsReturn");
                loStringBuilder.AppendLine("   lsReturn = goWshShell.ExpandEnvironmentStrings(lsString)");
                loStringBuilder.AppendLine("   If lsReturn = lsString Then");
                loStringBuilder.AppendLine("      If Left(lsReturn,1)=\"%\" Then");
                loStringBuilder.AppendLine("         goRegistry.EnumKey HKEY_CURRENT_USER, \"Volatile Environment\", loRegKeys");
                loStringBuilder.AppendLine("         If Ubound(loRegKeys)>=0 Then");
                loStringBuilder.AppendLine("         For Each loRegKey in loRegKeys");
                loStringBuilder.AppendLine("            lsValue = \"\"");
                loStringBuilder.AppendLine("            On Error Resume Next");
                loStringBuilder.AppendLine("            lsValue = goWshShell.RegRead(\"HKEY_CURRENT_USER\\Volatile Environment\\\" + loRegKey + \"\\\" + Replace(lsString,\"%\",\"\"))");
                loStringBuilder.AppendLine("            On Error Goto 0");
                loStringBuilder.AppendLine("            If lsValue <> \"\" Then");
                loStringBuilder.AppendLine("               lsReturn = lsValue");
                loStringBuilder.AppendLine("            End If");
                loStringBuilder.AppendLine("         Next");
                loStringBuilder.AppendLine("         End If");
                loStringBuilder.AppendLine("      End If");
                loStringBuilder.AppendLine("   End If");
                loStringBuilder.AppendLine("   ExpandEnvironmentStringsEx = lsReturn");
                loStringBuilder.AppendLine("");
                loStringBuilder.AppendLine("End Function");
                loStringBuilder.AppendLine("");

                loStringBuilder.AppendLine("Function GetSIDFromUser(UserName)");
                loStringBuilder.AppendLine("  Dim DomainName, Result, WMIUser");
                loStringBuilder.AppendLine("  If InStr(UserName, \"\\\") > 0 Then");
                loStringBuilder.AppendLine("    DomainName = Mid(UserName, 1, InStr(UserName, \"\\\") - 1)");
                loStringBuilder.AppendLine("    UserName = Mid(UserName, InStr(UserName, \"\\\") + 1)");
                loStringBuilder.AppendLine("  Else");
                loStringBuilder.AppendLine("    DomainName = CreateObject(\"WScript.Network\").UserDomain");
                loStringBuilder.AppendLine("  End If");
                loStringBuilder.AppendLine("  On Error Resume Next");
                loStringBuilder.AppendLine("  Set WMIUser = GetObject(\"winmgmts:{impersonationlevel=impersonate}!\" _");
                loStringBuilder.AppendLine("    & \"/root/cimv2:Win32_UserAccount.Domain='\" & DomainName & \"'\" _");
                loStringBuilder.AppendLine("    & \",Name='\" & UserName & \"'\")");
                loStringBuilder.AppendLine("  If Err.Number = 0 Then");
                loStringBuilder.AppendLine("    Result = WMIUser.SID");
                loStringBuilder.AppendLine("  Else");
                loStringBuilder.AppendLine("    Result = \"\"");
                loStringBuilder.AppendLine("  End If");
                loStringBuilder.AppendLine("  On Error GoTo 0");
                loStringBuilder.AppendLine("  GetSIDFromUser = Result");
                loStringBuilder.AppendLine("End Function");

            }
            // The header, actions, optional AppV sync, cleanup and both helper functions come back
            // as one string with CRLF line endings from AppendLine on Windows.
            return loStringBuilder.ToString();
        }

    }
}
