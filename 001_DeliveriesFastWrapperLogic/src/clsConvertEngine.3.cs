/*
 * Turns an ordered table of recorded setup actions into deployment-script text, which it appends
 * to a StringBuilder supplied by the caller. The one method sorts the rows by their "order" column
 * and dispatches on each row's "actiontype". Most actions become Description/Execution line pairs:
 * processes, MSI installs, patches and uninstalls, and file, folder, registry, shortcut and kill
 * steps. Copy actions and architecture checks are written as raw PowerShell instead. A running
 * lslastcommand value carries state from row to row so that consecutive repeats of a process or
 * MSI are written once, and many other actions reset it so that a later repeat is written again.
 * Parsing failures are swallowed step by step, which leaves a field empty rather than stopping the
 * run.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Deliveries.FastWrapper.Logic
{
    public partial class clsConvertEngine
    {
        /// <summary>
        /// Reads the columns order, level, actiontype, command and param from each row of loTable.
        /// lsTableType must be "install" for msiexec rows to produce output. lsShopProcess must be
        /// "kill" for killprocess rows to produce output.
        /// </summary>
        public static void GetMyAppDeploymentScript(ref StringBuilder loStringBuilder, ref DataTable loTable, string lsTableType, string lsUninstallKey, string lsShopProcess)
        {
            // An empty filter selects every row, sorted by "order" ascending. The sort matters
            // because the duplicate check compares each row with the row processed just before it.
            DataRow[] loProcessList = loTable.Select("", "order asc");

            #region Creating commands

            // Holds the last launched command or MSI path, the marker "checkregistry" or
            // "endcheck", or "" after a reset. Later rows compare against it to suppress
            // consecutive duplicates.
            string lslastcommand = "";
            string lastmsiproductcode = "";

            foreach (DataRow loRow in loProcessList)
            {
                string lsTab = "";
                // "level" must parse as an integer; a non-numeric value throws here, outside any
                // try, and ends the whole method.
                for (int liPar = 1; liPar < Convert.ToInt32(loRow["level"].ToString()); liPar++)
                {
                    lsTab = lsTab + "  ";
                }

                // Action types are matched case-insensitively. An unknown type writes nothing and
                // leaves lslastcommand unchanged.
                switch (loRow["actiontype"].ToString().ToLower())
                {
                    case "launchprocess":
                    case "launchprocessnowait":
                        string lsCommandLine = loRow["command"].ToString();
                        // The whole command text is matched, so only a bare "taskkill" is filtered
                        // here; a full path such as C:\Windows\System32\taskkill.exe falls through
                        // to default.
                        switch (lsCommandLine.ToLower())
                        {
                            // These commands write no lines, but they still become lslastcommand
                            // through the assignment after the switch.
                            case "taskkill":
                            case "checkupdate.vbs":
                                // do not include line
                                break;
                            // A bare cmd or cmd.exe command also writes nothing; only
                            // lslastcommand is updated below.
                            case "cmd.exe":
                            case "cmd":
                                try
                                {
                                    string filename = Path.GetFileName(lsCommandLine);

                                }
                                catch (Exception) { }

                                break;
                            default:
                                // A command equal to the previous row's command is skipped. For
                                // example, setup.exe launched twice in a row with different params
                                // yields one line. If a removefile row sits between the two
                                // launches, it resets lslastcommand and the second launch is
                                // written too.
                                if (lsCommandLine != lslastcommand)
                                {
                                    loStringBuilder.AppendLine("	<Description>Running " + lsCommandLine + "</Description>");
                                    if (loRow["actiontype"].ToString().ToLower() == "launchprocessnowait")
                                    {
                                        // Both path and parameters are wrapped in single quotes,
                                        // and double quotes inside param are doubled, e.g. a "b"
                                        // becomes a ""b"". The NoWait variant only adds -NoWait.
                                        loStringBuilder.AppendLine("	<Execution>Execute-Process -Path '" + lsCommandLine + "' -Parameters '" + loRow["param"].ToString().Replace("\"", "\"\"") + "' -NoWait -ContinueOnError</Execution>");
                                    }
                                    else
                                    {
                                        loStringBuilder.AppendLine("	<Execution>Execute-Process -Path '" + lsCommandLine + "' -Parameters '" + loRow["param"].ToString().Replace("\"", "\"\"") + "' -ContinueOnError</Execution>");
                                    }
                                }

                                lslastcommand = lsCommandLine;
                                break;
                        }

                        // Runs for every launch row, skipped or not, so a filtered taskkill row
                        // also becomes the reference for the next comparison.
                        lslastcommand = loRow["command"].ToString();
                        writeToLogFile("settings lastcommand to: " + lslastcommand);

                        break;

                    case "msiexec":
                        // Rows of any other table type write nothing and keep lslastcommand as it
                        // was.
                        if (lsTableType == "install")
                        {
                            string lsMSI = "";
                            string lsMST = "";
                            string lsMSP = "";
                            string lsOtherParameters = "";
                            string lsUninstallProductCode = "";
                            // Stays true until an argument starting with /x is seen; after that
                            // the row is treated as an uninstall.
                            Boolean lbOnlyInstall = true;

                            try
                            {
                                // The param text is split into separate arguments, and each one is
                                // classified below. An exception anywhere in this loop abandons
                                // the remaining arguments but keeps whatever was already
                                // collected.
                                string[] loArguments = CommandLineToArgs(loRow["param"].ToString());
                                foreach (string lsArgument in loArguments)
                                {
                                    // Marks arguments consumed as the package, patch, product code
                                    // or transform, so they are not copied into the extra
                                    // properties.
                                    Boolean lbIgnoreLine = false;

                                    // is line a /x line? if so, this is a removeline
                                    if (lsArgument.ToLower().StartsWith("/x"))
                                    {
                                        lbOnlyInstall = false;
                                    }

                                    // does line contains a msi file
                                    if (lsArgument.ToLower().Contains(".msi"))
                                    {
                                        lsMSI = lsArgument;
                                        lbIgnoreLine = true;
                                    }

                                    // does line contains a msp file
                                    if (lsArgument.ToLower().Contains(".msp"))
                                    {
                                        lsMSP = lsArgument;
                                        lbIgnoreLine = true;
                                    }

                                    // is line containing a uninstallcode (and so is a removefile)
                                    try
                                    {
                                        // Any argument holding braces is taken as the product
                                        // code, including a property such as KEY={...}, which is
                                        // then left out of the extra parameters. The trimming
                                        // works like this: "/x{ABC}" becomes "{ABC}" and
                                        // "P={ABC}x" becomes "{ABC}".
                                        if (lsArgument.Contains("{") && lsArgument.Contains("}"))
                                        {
                                            lsUninstallProductCode = lsArgument;
                                            try
                                            {
                                                if (!lsUninstallProductCode.StartsWith("{"))
                                                {
                                                    lsUninstallProductCode = lsUninstallProductCode.Substring(lsUninstallProductCode.IndexOf("{"));
                                                }
                                            }
                                            catch (Exception) { }
                                            try
                                            {
                                                if (!lsUninstallProductCode.EndsWith("}"))
                                                {
                                                    // Cuts just after the first closing brace, so any
                                                    // text following it is dropped.
                                                    lsUninstallProductCode = lsUninstallProductCode.Substring(0, lsUninstallProductCode.IndexOf("}") + 1);
                                                }
                                            }
                                            catch (Exception) { }
                                            lbIgnoreLine = true;
                                        }

                                    }
                                    catch (Exception) { }

                                    // does line contains a transform
                                    if (lsArgument.ToLower().Contains(".mst"))
                                    {
                                        lsMST = lsArgument;
                                        lsMST = lsMST.Replace("TRANSFORMS=", "");
                                        lsMST = lsMST.Replace("TRANSFORMS =", "");
                                        lsMST = lsMST.Replace("\"", "");
                                        lbIgnoreLine = true;
                                    }

                                    // Only public properties (arguments with "=") pass through.
                                    // Switches such as /qn or /norestart are dropped, and /QN is
                                    // always written in the output instead.
                                    if ((!lbIgnoreLine) && (lsArgument.Contains("=")))
                                    {
                                        Boolean lbWriteLine = true;
                                        // These filters are case-sensitive. They drop any argument
                                        // containing REBOOT, ALLUSERS or ROOTDRIVE, any argument
                                        // starting with MSI (e.g. MSIFASTINSTALL=7), and any
                                        // property with an empty value such as INSTALLDIR=.
                                        if (lsArgument.Contains("REBOOT"))
                                        {
                                            lbWriteLine = false;
                                        }
                                        if (lsArgument.StartsWith("MSI"))
                                        {
                                            lbWriteLine = false;
                                        }
                                        if (lsArgument.Contains("ALLUSERS"))
                                        {
                                            lbWriteLine = false;
                                        }
                                        if (lsArgument.Contains("ROOTDRIVE"))
                                        {
                                            lbWriteLine = false;
                                        }
                                        if (lsArgument.Trim().EndsWith("="))
                                        {
                                            lbWriteLine = false;
                                        }
                                        if (lbWriteLine)
                                        {
                                            // Builds a list of quoted, comma-separated entries.
                                            // For example, INSTALLDIR=C:\App followed by LANG=1031
                                            // gives , "INSTALLDIR=C:\App", "LANG=1031", and the
                                            // leading ", " is stripped below.
                                            lsOtherParameters = lsOtherParameters + ", \"" + lsArgument + "\"";
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }

                            if (lsOtherParameters.StartsWith(", "))
                            {
                                lsOtherParameters = lsOtherParameters.Substring(2);
                            }

                            writeToLogFile("chkecking if lslastcommand: " + lsMSI + " -> " + lslastcommand);

                            // Uninstall takes priority whenever /x was present, even if an .msi
                            // was also named, and it is written regardless of lslastcommand.
                            if (!lbOnlyInstall)
                            {
                                loStringBuilder.AppendLine("	<Description>Removing " + lsUninstallProductCode + "</Description>");
                                loStringBuilder.AppendLine("	<Execution>Execute-MSI -Action 'Uninstall' -Path '" + lsUninstallProductCode + "'</Execution>");
                            }
                            else if (lsMSI != lslastcommand)
                            {
                                // Reached only when this row's MSI path differs from the previous
                                // row's. When an .msp is present, a Patch action is written, and
                                // any transform or properties that were collected are not used.
                                if (lsMSP != "")
                                {
                                    loStringBuilder.AppendLine("	<Description>Patching " + lsMSI + "</Description>");
                                    loStringBuilder.AppendLine("	<Execution>Execute-MSI -Action 'Patch' -Path '" + lsMSI + "' -Path '" + lsMSP + "'</Execution>");
                                }
                                else
                                {
                                    if ((lastmsiproductcode == "") || (lastmsiproductcode != lsUninstallProductCode))
                                    {
                                        // The leading space separates the properties from /QN,
                                        // giving e.g. -Parameters '/QN "INSTALLDIR=C:\App"'.
                                        if (lsOtherParameters != "")
                                        {
                                            lsOtherParameters = " " + lsOtherParameters;
                                        }
                                        loStringBuilder.AppendLine("	<Description>Installing " + lsMSI + "</Description>");
                                        // The -Transform argument is added only when an .mst
                                        // argument was found.
                                        if (lsMST != "")
                                        {
                                            loStringBuilder.AppendLine("	<Execution>Execute-MSI -Action 'Install' -Path '" + lsMSI + "' -Transform '" + lsMST + "' -Parameters '/QN" + lsOtherParameters + "'</Execution>");
                                        }
                                        else
                                        {
                                            loStringBuilder.AppendLine("	<Execution>Execute-MSI -Action 'Install' -Path '" + lsMSI + "' -Parameters '/QN" + lsOtherParameters + "'</Execution>");
                                        }
                                    }
                                }
                            }

                            // Set even for uninstall rows, where lsMSI may be "", and in that case
                            // the next MSI row is always written.
                            lslastcommand = lsMSI;
                        }
                        break;

                    case "removefile":
                        // The command text is used directly as the path, and lslastcommand is
                        // reset so that a following repeat of a launch or MSI is written again.
                        loStringBuilder.AppendLine("	<Description>Removing file " + loRow["command"].ToString() + "</Description>");
                        loStringBuilder.AppendLine("	<Execution>Remove-File -Path '" + loRow["command"].ToString() + "' -ContinueOnError</Execution>");
                        lslastcommand = "";
                        break;

                    case "removeregkey":
                        // The command has the form HIVE\path|valuename. For example,
                        // "HKCU\Software\App|Setting" gives key Software\App, name Setting and
                        // hive HKEY_CURRENT_USER. Prefixes other than HKCU, HKU and HKCR,
                        // including HKLM, fall back to HKEY_LOCAL_MACHINE.
                        string lsHive = "HKEY_LOCAL_MACHINE";
                        string lsKey1 = loRow["command"].ToString();
                        string lsKeyName1 = "";

                        try
                        {
                            // Drops the hive prefix. With no backslash, IndexOf returns -1 and
                            // Substring(0) keeps the whole text.
                            lsKey1 = lsKey1.Substring(lsKey1.IndexOf("\\") + 1);
                        }
                        catch (Exception) { }

                        try
                        {
                            // Cuts at the pipe. With no pipe, Substring(0, -1) throws, the
                            // exception is caught, and the key stays unchanged.
                            lsKey1 = lsKey1.Substring(0, lsKey1.IndexOf(Convert.ToChar("|")));
                        }
                        catch (Exception) { }

                        try
                        {
                            // Removes the WOW6432Node segment in both casings, so the key is
                            // written as its plain path.
                            lsKey1 = lsKey1.Replace("WOW6432Node\\", "");
                            lsKey1 = lsKey1.Replace("Wow6432Node\\", "");
                        }
                        catch (Exception) { }

                        try
                        {
                            // With no pipe, index 1 is out of range and the name stays "".
                            lsKeyName1 = loRow["command"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch (Exception) { }

                        if (loRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                        {
                            lsHive = "HKEY_CURRENT_USER";
                        }
                        if (loRow["command"].ToString().ToUpper().StartsWith("HKU"))
                        {
                            lsHive = "HKEY_USERS";
                        }
                        if (loRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                        {
                            lsHive = "HKEY_CLASSES_ROOT";
                        }

                        if (lsHive != "")
                        {
                            loStringBuilder.AppendLine("	<Description>Removing registry key</Description>");
                            switch (lsKeyName1)
                            {
                                // An empty or "(default)" name removes the whole key; any other
                                // name removes only that value.
                                case "(default)":
                                case "":
                                    loStringBuilder.AppendLine("	<Execution>Remove-RegistryKey -Key '" + lsHive + "\\" + lsKey1 + "' -ContinueOnError</Execution>");
                                    break;
                                default:
                                    loStringBuilder.AppendLine("	<Execution>Remove-RegistryKey -Key '" + lsHive + "\\" + lsKey1 + "' -Name '" + lsKeyName1 + "' -ContinueOnError</Execution>");
                                    break;
                            }
                        }
                        break;

                    case "copyfile":
                        // Unlike the other actions, this writes a PowerShell hashtable appended to
                        // $Setup. It runs Copy-Item from the command path to the param destination
                        // with -Force and accepts exit code 1.
                        loStringBuilder.AppendLine("# Dateien kopieren ");
                        loStringBuilder.AppendLine("    $Setup += @{ ");
                        loStringBuilder.AppendLine("            Type = \"ps\"; ");
                        loStringBuilder.AppendLine("            Name = \"Copy-Item\"; ");
                        loStringBuilder.AppendLine("            Parameters = @( ");
                        loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"].ToString() + "'\"), ");
                        loStringBuilder.AppendLine("                \"-Destination\", (\"'" + loRow["param"].ToString() + "'\"), ");
                        loStringBuilder.AppendLine("                \"-Force\" ");
                        loStringBuilder.AppendLine("            ); ");
                        loStringBuilder.AppendLine("               AcceptExitCodes = @(1); ");
                        loStringBuilder.AppendLine("    } ");

                        // killing process needed, so restart needed
                        // this distorts killprocess -> copyfile -> killprocess -> copyfile -> ... detection
                        lslastcommand = "";
                        break;

                    case "copyfolder":
                        // Same shape as the file copy, with -Recurse added so that the folder
                        // contents are copied.
                        loStringBuilder.AppendLine("# Folder kopieren ");
                        loStringBuilder.AppendLine("    $Setup += @{ ");
                        loStringBuilder.AppendLine("            Type = \"ps\"; ");
                        loStringBuilder.AppendLine("            Name = \"Copy-Item\"; ");
                        loStringBuilder.AppendLine("            Parameters = @( ");
                        loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"].ToString() + "'\"), ");
                        loStringBuilder.AppendLine("                \"-Destination\", (\"'" + loRow["param"].ToString() + "'\"), ");
                        loStringBuilder.AppendLine("                \"-Recurse\", ");
                        loStringBuilder.AppendLine("                \"-Force\" ");
                        loStringBuilder.AppendLine("            ); ");
                        loStringBuilder.AppendLine("               AcceptExitCodes = @(1); ");
                        loStringBuilder.AppendLine("    } ");

                        // killing process needed, so restart needed
                        // this distorts killprocess -> copyfile -> killprocess -> copyfile -> ... detection
                        lslastcommand = "";
                        break;

                    case "removefolder":
                        // The folder path is the raw command text; lslastcommand is reset as for
                        // file removal.
                        loStringBuilder.AppendLine("	<Description>Removing folder</Description>");
                        loStringBuilder.AppendLine("	<Execution>Remove-Folder -Path '" + loRow["command"].ToString() + "' -ContinueOnError</Execution>");
                        lslastcommand = "";
                        break;

                    case "addregkey":
                        // Here the hive is kept in short form, and WOW6432Node segments are not
                        // stripped. The param has the form TYPE|VALUE. For example, command
                        // "HKLM\Software\App|Version" with param "String|1.0" writes -Key
                        // 'HKLM\Software\App' -Name 'Version' -Value '1.0' -Type 'String'.
                        string lsHive0 = "HKLM";
                        string lsKey = loRow["command"].ToString();
                        string lsKeyName = "";
                        string lsKeyType = "";
                        string lsValue = "";

                        try
                        {
                            lsKey = lsKey.Substring(lsKey.IndexOf("\\") + 1);
                        }
                        catch (Exception) { }

                        try
                        {
                            lsKey = lsKey.Substring(0, lsKey.IndexOf(Convert.ToChar("|")));
                        }
                        catch (Exception) { }

                        try
                        {
                            lsKeyName = loRow["command"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch (Exception) { }

                        if (loRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                        {
                            lsHive0 = "HKCU";
                        }
                        if (loRow["command"].ToString().ToUpper().StartsWith("HKU"))
                        {
                            lsHive0 = "HKU";
                        }
                        if (loRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                        {
                            lsHive0 = "HKCR";
                        }

                        try
                        {
                            lsValue = loRow["param"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch (Exception) { }

                        try
                        {
                            lsKeyType = loRow["param"].ToString().Split(Convert.ToChar("|"))[0];
                        }
                        catch (Exception) { }

                        // A param without a pipe becomes the type with an empty value, and an
                        // empty param leaves the type "" so that nothing is written.
                        if (lsKeyType != "")
                        {
                            loStringBuilder.AppendLine("	<Description>Adding registry key</Description>");
                            loStringBuilder.AppendLine("	<Execution>Set-RegistryKey -Key '" + lsHive0 + "\\" + lsKey + "' -Name '" + lsKeyName + "' -Value '" + lsValue + "' -Type '" + lsKeyType + "' -ContinueOnError</Execution>");
                        }

                        lslastcommand = "";
                        break;

                    case "addshortcut":
                        // Rows whose param has no pipe write nothing. Otherwise the param is split
                        // into target|icon|icon index|arguments|description, and missing trailing
                        // fields stay "".
                        if (loRow["param"].ToString().Contains("|"))
                        {
                            string targetpath = "";
                            string iconfile = "";
                            string iconsubscript = "";
                            string lsArguments = "";
                            string lsDescriptio = "";

                            try
                            {
                                targetpath = loRow["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch (Exception) { }

                            try
                            {
                                iconfile = loRow["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch (Exception) { }

                            try
                            {
                                iconsubscript = loRow["param"].ToString().Split(Convert.ToChar("|"))[2];
                            }
                            catch (Exception) { }

                            try
                            {
                                lsArguments = loRow["param"].ToString().Split(Convert.ToChar("|"))[3];
                            }
                            catch (Exception) { }

                            try
                            {
                                lsDescriptio = loRow["param"].ToString().Split(Convert.ToChar("|"))[4];
                            }
                            catch (Exception) { }

                            string sc_filename = "";
                            string sc_folder = "";

                            try
                            {
                                // The command is the shortcut location without its extension. For
                                // example, C:\Users\Public\Desktop\App becomes
                                // 'C:\Users\Public\Desktop\App.lnk'.
                                sc_filename = Path.GetFileName(loRow["command"].ToString());
                            }
                            catch (Exception) { }

                            try
                            {
                                sc_folder = Path.GetDirectoryName(loRow["command"].ToString());
                            }
                            catch (Exception) { }

                            loStringBuilder.AppendLine("	<Description>Adding Shortcut</Description>");
                            loStringBuilder.AppendLine("	<Execution>New-Shortcut -Path '" + sc_folder + "\\" + sc_filename + ".lnk' -TargetPath '" + targetpath + "' -ContinueOnError</Execution>");
                        }
                        lslastcommand = "";
                        break;

                    // Writes nothing; it only resets lslastcommand.
                    case "expandfolder":
                        lslastcommand = "";
                        break;

                    case "killprocess":
                        // Reset happens whether or not a line is written, so a process relaunched
                        // after a kill is written again.
                        lslastcommand = "";

                        if (lsShopProcess == "kill")
                        {
                            // The command text is passed as the name to
                            // Stop-ServiceAndDependencies.
                            loStringBuilder.AppendLine("	<Description>Killing " + loRow["command"].ToString() + "</Description>");
                            loStringBuilder.AppendLine("	<Execution>Stop-ServiceAndDependencies -Name '" + loRow["command"].ToString() + "' -ContinueOnError</Execution>");
                        }

                        break;

                    case "checkarchitecture":
                        // Sets $os_type from the WMI system type. For x86 or x64 it also opens an
                        // if block, and no closing brace is written here. Any other command value
                        // leaves only the detection line.
                        loStringBuilder.AppendLine("$os_type = (Get-WmiObject -Class Win32_ComputerSystem).SystemType -match '(x64)'");
                        switch (loRow["command"].ToString().ToLower())
                        {
                            case "x86":
                                loStringBuilder.AppendLine("if($os_type -eq $false) {");
                                break;
                            case "x64":
                                loStringBuilder.AppendLine("if($os_type -eq $true) {");
                                break;
                        }

                        lslastcommand = "";
                        break;

                    case "checkregistry":
                        // A run of consecutive checkregistry rows opens only one brace, because
                        // the marker is still set on the second row.
                        if (lslastcommand != "checkregistry")
                        {
                            loStringBuilder.AppendLine("{");
                        }
                        lslastcommand = "checkregistry";
                        break;

                    case "endcheck":
                        // Writes nothing, but it replaces the checkregistry marker so that the
                        // next checkregistry row opens a new brace.
                        lslastcommand = "endcheck";
                        break;
                }
            }

            #endregion Creating commands
        }
    }
}
