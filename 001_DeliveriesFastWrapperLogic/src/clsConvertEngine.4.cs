/*
 * Turns installer step data into PowerShell script text in two independent static builders.
 * GetMyPowershellScript sorts the rows of a DataTable by their order column and appends one
 * "$Setup += @{ ... }" hashtable per supported action type to the caller's StringBuilder. It uses
 * install or uninstall field names depending on the table type. Two locals carried across rows,
 * the last command and the last GUID, suppress repeated entries and pair the braces opened by
 * check rows. A final pass removes empty brace pairs. GetMSIXScript returns a standalone script
 * that finds an .msix package beside the script and either provisions it or reads its identity
 * from the manifest and removes it.
 */
namespace Deliveries.FastWrapper.Logic
{
    using System.Data;
    using System;

    /// <summary>
    /// includes the engines for the different file types
    /// </summary>
    public partial class clsConvertEngine
    {
        /// <summary>
        /// converts a datatable to a powershell file
        /// </summary>
        /// <param name="lsTableType">install or uninstall</param>
        /// <param name="loStringBuilder">stringbuilder</param>
        /// <param name="loTable">datatable</param>
        /// <param name="lsUninstallKey">used when the registry uninstall option is choosen</param>
        public static void GetMyPowershellScript(ref System.Text.StringBuilder loStringBuilder, ref DataTable loTable, string lsTableType, string lsUninstallKey)
        {
            // Holds every row of the table; DataTable.Select with an empty filter applies no
            // filtering, so only the sort expression matters.
            DataRow[] loRows;

            // Install runs steps in ascending order. Any other table type, including "uninstall",
            // runs them in descending order, so the last install step is undone first.
            if (lsTableType == "install")
                loRows = loTable.Select("", "order asc");
            else
                loRows = loTable.Select("", "order desc");

            // Shared across rows. It holds the command or MSI file name of the previous
            // launchprocess or msiexec row, so an identical consecutive install step is written
            // once. It also holds the markers "checkregistry" and "endcheck" so repeated check
            // rows emit only one brace. Most other handled actions reset it to "", which breaks
            // the chain of repeats.
            string lsLastCommand = "";
            // Remembers the last GUID actually written into an msi block. A later MSI row with the
            // same parsed GUID is then skipped even if its file name differs.
            string lsLastguid = "";

            // Each row is handled independently, except for the two locals above. A row with an
            // unhandled action type is skipped by the outer default branch and leaves both locals
            // unchanged.
            foreach (var loRow in loRows)
            {
                string lsIntendation = "";

                for (int i = 1; i < Convert.ToInt32(loRow["level"].ToString()); i++)
                {
                    lsIntendation += @"  ";
                }

                // Lower-casing makes the action match case-insensitive. The values compared
                // against it and the command values are still matched exactly, after their own
                // lower-casing where that is applied.
                string lsActionType = loRow["actiontype"].ToString().ToLower();
                string lsCommand;
                string lsLaunchProcessCommandLower;

                switch (lsActionType)
                {
                    // For launchprocess, the lower-cased command selects the entry shape. Only the
                    // exact commands cmd/cmd.exe, powershell, taskkill and checkupdate.vbs are
                    // special; anything else, such as a full path to a setup program, falls to the
                    // inner default.
                    case "launchprocess":
                    {
                        lsCommand = loRow["command"].ToString();
                        lsLaunchProcessCommandLower = lsCommand.ToLower();

                        switch (lsLaunchProcessCommandLower)
                        {
                            case "cmd.exe":
                            case "cmd":
                            {
                                string lsFileNameCmd = "";

                                try
                                {
                                    // For a plain "cmd" or "cmd.exe" command this yields the same
                                    // text. The try/catch leaves the name empty if the path
                                    // contains characters Path rejects.
                                    lsFileNameCmd = System.IO.Path.GetFileName(lsCommand);
                                }
                                catch
                                {
                                }

                                // Both branches write a "directexe" entry. They differ only in the
                                // key names: UninstallName/UninstallParameters versus
                                // Name/Parameters.
                                if (lsTableType == "uninstall")
                                {
                                    loStringBuilder.AppendLine("# direct uninstall");
                                    loStringBuilder.AppendLine("$Setup += @{");
                                    loStringBuilder.AppendLine("\tType = \"directexe\";");
                                    loStringBuilder.AppendLine("\tUninstallName = \"" + lsFileNameCmd + "\";");
                                    loStringBuilder.AppendLine("\tUninstallParameters = @(");
                                    // The whole param column becomes a single PowerShell string.
                                    // Inner double quotes are doubled because "" is a literal
                                    // quote inside a double-quoted PowerShell string. For example,
                                    // /c "a b" becomes "/c ""a b""".
                                    loStringBuilder.AppendLine("\t\"" + loRow["param"].ToString().Replace("\"", "\"\"") + "\");");
                                    loStringBuilder.AppendLine("}");
                                }
                                else
                                {
                                    loStringBuilder.AppendLine("# direct install");
                                    loStringBuilder.AppendLine("$Setup += @{");
                                    loStringBuilder.AppendLine("\tType = \"directexe\";");
                                    loStringBuilder.AppendLine("\tName = \"" + lsFileNameCmd + "\";");
                                    loStringBuilder.AppendLine("\tParameters = @(");
                                    loStringBuilder.AppendLine("\t\"" + loRow["param"].ToString().Replace("\"", "\"\"") + "\");");
                                    loStringBuilder.AppendLine("}");
                                }
                            }

                                break;

                            // A command of exactly "powershell" is written as a fixed
                            // installappv.cmd or uninstallappv.cmd entry. The row's param column
                            // is not used here.
                            case "powershell":
                            {
                                // appv modules we want to install...
                                // detect it..

                                if (lsTableType == "uninstall")
                                {
                                    loStringBuilder.AppendLine("# App-V deinstallieren");
                                    loStringBuilder.AppendLine("$Setup += @{");
                                    loStringBuilder.AppendLine("\tType = \"exe\";");
                                    loStringBuilder.AppendLine("\tUninstallName = \"uninstallappv.cmd\";");
                                    loStringBuilder.AppendLine("}");
                                }
                                else
                                {
                                    loStringBuilder.AppendLine("# App-V installieren");
                                    loStringBuilder.AppendLine("$Setup += @{");
                                    loStringBuilder.AppendLine("\tType = \"exe\";");
                                    loStringBuilder.AppendLine("\tName = \"installappv.cmd\";");
                                    loStringBuilder.AppendLine("}");
                                }
                            }

                                break;

                            // Any other command is treated as an executable path. Uninstall
                            // entries split it into file and folder, while install entries pass
                            // the full command as Name.
                            default:
                            {
                                // Every other app...

                                if (lsTableType == "uninstall")
                                {
                                    string lsFileNameAppsConfigurator = "";

                                    try
                                    {
                                        lsFileNameAppsConfigurator = System.IO.Path.GetFileName(lsCommand);
                                    }
                                    catch
                                    {
                                    }

                                    string lsPathAppsConfigurator = "";
                                    try
                                    {
                                        // For example, C:\App\setup.exe gives UninstallName
                                        // "setup.exe" and UninstallPath "C:\App". A bare file name
                                        // gives an empty directory.
                                        lsPathAppsConfigurator = System.IO.Path.GetDirectoryName(lsCommand);
                                    }
                                    catch
                                    {
                                    }

                                    loStringBuilder.AppendLine("# Software deinstallieren");
                                    // The uninstall entry is added inside an if (Test-Path ...)
                                    // block, so it is only registered when the executable exists
                                    // when the generated script runs. This branch does not compare
                                    // against the last command.
                                    loStringBuilder.AppendLine(@"if (Test-Path (""" + lsCommand + @""")) {");
                                    loStringBuilder.AppendLine("$Setup += @{");
                                    loStringBuilder.AppendLine("\tType = \"exe\";");
                                    loStringBuilder.AppendLine("\tUninstallName = \"" + lsFileNameAppsConfigurator + "\";");
                                    loStringBuilder.AppendLine("\tUninstallPath = \"" + lsPathAppsConfigurator + "\";");
                                    loStringBuilder.AppendLine("\tUninstallParameters = @(");
                                    loStringBuilder.AppendLine("\t\"" + loRow["param"].ToString().Replace("\"", "\"\"") + "\");");
                                    loStringBuilder.AppendLine("}");
                                    loStringBuilder.AppendLine("}");
                                }
                                else
                                {
                                    writeToLogFile("chkecking if lslastcommand: " + lsCommand + " -> " + lsLastCommand);
                                    // Install rows whose command equals the previous launchprocess
                                    // or msiexec command are skipped. The comparison is
                                    // case-sensitive and uses the unmodified command text.
                                    if (lsCommand != lsLastCommand)
                                    {
                                        loStringBuilder.AppendLine("# Software installieren");
                                        loStringBuilder.AppendLine("$Setup += @{");
                                        loStringBuilder.AppendLine("\tType = \"exe\";");
                                        loStringBuilder.AppendLine("\tName = \"" + lsCommand + "\";");
                                        loStringBuilder.AppendLine("\tParameters = @(");
                                        loStringBuilder.AppendLine("\t\"" + loRow["param"].ToString().Replace("\"", "\"\"") + "\");");
                                        loStringBuilder.AppendLine("}");
                                    }
                                }
                            }

                                break;

                            // taskkill and checkupdate.vbs commands produce no output, but they
                            // still fall through to the update of the last command below.
                            case "taskkill":
                                break;
                            case "checkupdate.vbs":
                                break;
                        }

                        // Runs for every launchprocess row regardless of the inner case. It stores
                        // the raw command, which the next launchprocess or msiexec row compares
                        // against.
                        lsLastCommand = loRow["command"].ToString();
                        writeToLogFile("settings lastcommand to: " + lsLastCommand);
                        break;
                    }

                    // For msiexec, the param column is parsed for package, patch, transform,
                    // product code and public properties.
                    case "msiexec":
                    {
                        // Non-install tables skip msiexec rows completely. In that case neither
                        // the last command nor the last GUID is updated.
                        if (lsTableType != "install")
                            continue;

                        string lsMSIFileName = "";
                        string lsMSTFileName = "";
                        string lsMSPFileName = "";
                        string lsMSIProperties = "";
                        string lsMSIGUID = "";

                        try
                        {
                            // Tokens are checked in sequence, and a later matching token
                            // overwrites an earlier one. If anything throws, the values gathered
                            // so far are kept and output still follows.
                            foreach (string lStr in CommandLineToArgs(loRow["param"].ToString()))
                            {
                                bool   lbIsMSIParameter = false;

                                // A substring test, so any token containing ".msi", for example
                                // "/i" joined to a path or a quoted path, is taken as the package.
                                // Such a token is also excluded from properties.
                                if (lStr.ToLower().Contains(".msi"))
                                { lsMSIFileName = lStr; lbIsMSIParameter = true; }

                                if (lStr.ToLower().Contains(".msp"))
                                { lsMSPFileName = lStr; lbIsMSIParameter = true; }

                                // A token containing both braces is taken as the product code and
                                // trimmed to the span from the first "{" to the first "}". For
                                // example, PRODUCTCODE={1234-AB} becomes {1234-AB}.
                                if (lStr.Contains("{") && lStr.Contains("}"))
                                {
                                    lsMSIGUID = lStr;

                                    try
                                    {
                                        // If the token contains "{" but does not start with it,
                                        // everything before the brace is dropped.
                                        if (!(lsMSIGUID.StartsWith("{")))
                                            lsMSIGUID = lsMSIGUID.Substring(lsMSIGUID.IndexOf("{"));
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        // If the token does not end with "}", everything after the
                                        // first closing brace is cut off.
                                        if (!(lsMSIGUID.EndsWith("}")))
                                            lsMSIGUID = lsMSIGUID.Substring(0, lsMSIGUID.IndexOf("}") + 1);
                                    }
                                    catch
                                    {
                                    }

                                    lbIsMSIParameter = true;
                                }

                                // Transform tokens lose a TRANSFORMS= or TRANSFORMS = prefix and
                                // all double quotes. For example, TRANSFORMS="site.mst" becomes
                                // site.mst. Only the upper-case prefix is removed.
                                if (lStr.ToLower().Contains(".mst"))
                                {
                                    lsMSTFileName = lStr;
                                    lsMSTFileName = lsMSTFileName.Replace("TRANSFORMS=", "");
                                    lsMSTFileName = lsMSTFileName.Replace("TRANSFORMS =", "");
                                    lsMSTFileName = lsMSTFileName.Replace("\"", "");
                                    lbIsMSIParameter = true;
                                }

                                // Any remaining token with "=" that was not claimed above is a
                                // candidate public property.
                                if ((lbIsMSIParameter == false) && (lStr.Contains("=")))
                                {
                                    // msi property found...
                                    bool lbAddToProperties = true;

                                    // Tokens mentioning REBOOT, ALLUSERS or ROOTDRIVE, tokens
                                    // starting with MSI, and tokens with an empty value after "="
                                    // are left out of the Properties list.
                                    if (lStr.Contains("REBOOT"))
                                        lbAddToProperties = false;
                                    if (lStr.StartsWith("MSI"))
                                        lbAddToProperties = false;
                                    if (lStr.Contains("ALLUSERS"))
                                        lbAddToProperties = false;
                                    if (lStr.Contains("ROOTDRIVE"))
                                        lbAddToProperties = false;
                                    if (lStr.Trim().EndsWith("="))
                                        lbAddToProperties = false;

                                    // Each kept token is appended as ", "TOKEN"". For example,
                                    // INSTALLDIR=C:\x and LANG=1031 build ", "INSTALLDIR=C:\x",
                                    // "LANG=1031"" before the leading separator is trimmed.
                                    if (lbAddToProperties)
                                        lsMSIProperties = lsMSIProperties + @", """ + lStr + @"""";
                                }
                            }
                        }
                        catch
                        {
                            // no msi directly listed in GUID Setting
                        }

                        // Removes only the first separator, leaving a list that can be placed
                        // directly inside @( ... ).
                        if (lsMSIProperties.StartsWith(", "))
                            lsMSIProperties = lsMSIProperties.Substring(2);

                        writeToLogFile("chkecking if lslastcommand: " + lsMSIFileName + " -> " + lsLastCommand);

                        // An msiexec row is written only when its package name differs from the
                        // previous command. This suppresses a repeat of the same MSI, or of a
                        // launchprocess row with identical text.
                        if (lsMSIFileName != lsLastCommand)
                        {
                            // we have em MSI to install who is not identical with the last one...
                            if (lsMSPFileName != "")
                            {
                                // When a patch token was found, a single "msp" entry is written.
                                // Package, transform, properties and GUID are ignored for that
                                // row.
                                loStringBuilder.AppendLine("# Patch installieren");
                                loStringBuilder.AppendLine("$Setup += @{");
                                loStringBuilder.AppendLine("\tType = \"msp\";");
                                loStringBuilder.AppendLine("\tName = \"" + lsMSPFileName + "\";");
                                loStringBuilder.AppendLine("}");
                            }
                            else
                            {
                                // The msi entry is skipped only when the parsed GUID equals the
                                // last written GUID. When the GUID is empty this test always
                                // passes, because either the last GUID is also empty or it differs
                                // from "".
                                if ((lsLastguid == "") || (lsLastguid != lsMSIGUID))
                                {
                                    loStringBuilder.AppendLine("# Software installieren");
                                    loStringBuilder.AppendLine("$Setup += @{");
                                    loStringBuilder.AppendLine("\tType = \"msi\";");
                                    loStringBuilder.AppendLine("\tName = \"" + lsMSIFileName + "\";");

                                    // The Transforms and Properties keys are only added when
                                    // parsing produced a value.
                                    if (lsMSTFileName != "")
                                        loStringBuilder.AppendLine("\tTransforms = \"" + lsMSTFileName + "\";");

                                    if (lsMSIProperties != "")
                                        loStringBuilder.AppendLine("\tProperties = @(" + lsMSIProperties + ");");

                                    // A parsed product code is written and remembered. Otherwise
                                    // the caller's uninstall key is written as the GUID and the
                                    // last GUID stays unchanged.
                                    if (lsMSIGUID != "")
                                    {
                                        lsLastguid = lsMSIGUID;
                                        loStringBuilder.AppendLine("\tGUID = \"" + lsMSIGUID + "\";");
                                    }
                                    else
                                        loStringBuilder.AppendLine("\tGUID = \"" + lsUninstallKey + "\";");

                                    loStringBuilder.AppendLine("");
                                    loStringBuilder.AppendLine("}");
                                }
                            }
                        }

                        // The package name, possibly empty, becomes the comparison value for the
                        // next launchprocess or msiexec row. Patch rows and skipped rows update it
                        // the same way.
                        lsLastCommand = lsMSIFileName;
                        break;
                    }

                    // The file and folder actions write a "ps" entry that runs a cmdlet. The
                    // install and uninstall forms differ only in the key names: Name, Parameters,
                    // AcceptExitCodes versus their Uninstall-prefixed counterparts.
                    case "removefile":
                        if (lsTableType == "uninstall")
                        {
                            loStringBuilder.AppendLine("# Dateien loeschen ");
                            loStringBuilder.AppendLine("    $Setup += @{ ");
                            loStringBuilder.AppendLine("            Type = \"ps\"; ");
                            loStringBuilder.AppendLine("            UninstallName = \"Remove-Item\"; ");
                            loStringBuilder.AppendLine("            UninstallParameters = @( ");
                            // The path is placed in single quotes inside the double-quoted string,
                            // so the cmdlet receives it as a literal PowerShell string.
                            loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Force\" ");
                            loStringBuilder.AppendLine("            ); ");
                            // Exit code 1 is listed as accepted for these cmdlet entries.
                            loStringBuilder.AppendLine("               UninstallAcceptExitCodes = @(1); ");
                            loStringBuilder.AppendLine("    } ");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("# Dateien loeschen ");
                            loStringBuilder.AppendLine("    $Setup += @{ ");
                            loStringBuilder.AppendLine("            Type = \"ps\"; ");
                            loStringBuilder.AppendLine("            Name = \"Remove-Item\"; ");
                            loStringBuilder.AppendLine("            Parameters = @( ");
                            loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Force\" ");
                            loStringBuilder.AppendLine("            ); ");
                            loStringBuilder.AppendLine("               AcceptExitCodes = @(1); ");
                            loStringBuilder.AppendLine("    } ");
                        }

                        // Resetting the last command means a following launchprocess or msiexec
                        // row is never treated as a repeat across this step.
                        lsLastCommand = "";
                        break;

                    // The command column is the source and the param column the destination, both
                    // inserted unescaped.
                    case "copyfile":
                        if (lsTableType == "uninstall")
                        {
                            loStringBuilder.AppendLine("# Dateien kopieren ");
                            loStringBuilder.AppendLine("    $Setup += @{ ");
                            loStringBuilder.AppendLine("            Type = \"ps\"; ");
                            loStringBuilder.AppendLine("            UninstallName = \"Copy-Item\"; ");
                            loStringBuilder.AppendLine("            UninstallParameters = @( ");
                            loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Destination\", (\"'" + loRow["param"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Force\" ");
                            loStringBuilder.AppendLine("            ); ");
                            loStringBuilder.AppendLine("               UninstallAcceptExitCodes = @(1); ");
                            loStringBuilder.AppendLine("    } ");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("# Dateien kopieren ");
                            loStringBuilder.AppendLine("    $Setup += @{ ");
                            loStringBuilder.AppendLine("            Type = \"ps\"; ");
                            loStringBuilder.AppendLine("            Name = \"Copy-Item\"; ");
                            loStringBuilder.AppendLine("            Parameters = @( ");
                            loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Destination\", (\"'" + loRow["param"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Force\" ");
                            loStringBuilder.AppendLine("            ); ");
                            loStringBuilder.AppendLine("               AcceptExitCodes = @(1); ");
                            loStringBuilder.AppendLine("    } ");
                        }

                        lsLastCommand = "";
                        break;

                    // Identical to copyfile except that -Recurse is added, so folder contents are
                    // copied too.
                    case "copyfolder":
                        if (lsTableType == "uninstall")
                        {
                            loStringBuilder.AppendLine("# Folder kopieren ");
                            loStringBuilder.AppendLine("    $Setup += @{ ");
                            loStringBuilder.AppendLine("            Type = \"ps\"; ");
                            loStringBuilder.AppendLine("            UninstallName = \"Copy-Item\"; ");
                            loStringBuilder.AppendLine("            UninstallParameters = @( ");
                            loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Destination\", (\"'" + loRow["param"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Recurse\", ");
                            loStringBuilder.AppendLine("                \"-Force\" ");
                            loStringBuilder.AppendLine("            ); ");
                            loStringBuilder.AppendLine("               UninstallAcceptExitCodes = @(1); ");
                            loStringBuilder.AppendLine("    } ");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("# Folder kopieren ");
                            loStringBuilder.AppendLine("    $Setup += @{ ");
                            loStringBuilder.AppendLine("            Type = \"ps\"; ");
                            loStringBuilder.AppendLine("            Name = \"Copy-Item\"; ");
                            loStringBuilder.AppendLine("            Parameters = @( ");
                            loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Destination\", (\"'" + loRow["param"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Recurse\", ");
                            loStringBuilder.AppendLine("                \"-Force\" ");
                            loStringBuilder.AppendLine("            ); ");
                            loStringBuilder.AppendLine("               AcceptExitCodes = @(1); ");
                            loStringBuilder.AppendLine("    } ");
                        }

                        lsLastCommand = "";
                        break;

                    // The command column is the folder path, deleted with -Recurse and -Force.
                    case "removefolder":
                        if (lsTableType == "uninstall")
                        {
                            loStringBuilder.AppendLine("# Verzeichnisse loeschen ");
                            loStringBuilder.AppendLine("    $Setup += @{ ");
                            loStringBuilder.AppendLine("            Type = \"ps\"; ");
                            loStringBuilder.AppendLine("            UninstallName = \"Remove-Item\"; ");
                            loStringBuilder.AppendLine("            UninstallParameters = @( ");
                            loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Recurse\" ");
                            loStringBuilder.AppendLine("                \"-Force\" ");
                            loStringBuilder.AppendLine("            ); ");
                            loStringBuilder.AppendLine("               UninstallAcceptExitCodes = @(1); ");
                            loStringBuilder.AppendLine("    } ");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("# Verzeichnisse loeschen ");
                            loStringBuilder.AppendLine("    $Setup += @{ ");
                            loStringBuilder.AppendLine("            Type = \"ps\"; ");
                            loStringBuilder.AppendLine("            Name = \"Remove-Item\"; ");
                            loStringBuilder.AppendLine("            Parameters = @( ");
                            loStringBuilder.AppendLine("                \"-Path\", (\"'" + loRow["command"] + "'\"), ");
                            loStringBuilder.AppendLine("                \"-Recurse\" ");
                            loStringBuilder.AppendLine("                \"-Force\" ");
                            loStringBuilder.AppendLine("            ); ");
                            loStringBuilder.AppendLine("               AcceptExitCodes = @(1); ");
                            loStringBuilder.AppendLine("    } ");
                        }

                        lsLastCommand = "";
                        break;

                    // Expects the command as HIVE\key\path|ValueName and the param as first|Data.
                    // For example, command HKCU\Software\Vendor|Setting with param x|1 gives Path
                    // "HKCU:\Software\Vendor", Value "Setting" and Data "1".
                    case "addregkey":
                    {
                        // HKLM is used unless the command starts with HKCU, HKU or HKCR, compared
                        // case-insensitively.
                        string lsRegKeyType = "HKLM";

                        string lsRegKey = loRow["command"].ToString();
                        string lsRegKeyName = "";
                        string lsRegValueName = "";
                        string lsRegValueData = "";

                        try
                        {
                            // Drops the hive and the first backslash. With no backslash, IndexOf
                            // returns -1, so Substring(0) keeps the whole string.
                            lsRegKey = lsRegKey.Substring(lsRegKey.IndexOf("\\") + 1);
                        }
                        catch
                        {
                        }

                        try
                        {
                            // Cuts off the "|name" part. With no "|", Substring(0, -1) throws and
                            // the key path is kept as is.
                            lsRegKey = lsRegKey.Substring(0, lsRegKey.IndexOf(Convert.ToChar("|")));
                        }
                        catch
                        {
                        }

                        try
                        {
                            // The value name is the segment after the first "|" in the command. It
                            // stays empty when there is none.
                            lsRegKeyName = loRow["command"].ToString().Split(Convert.ToChar("|"))[1].ToString();
                        }
                        catch
                        {
                        }

                        if (loRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                            lsRegKeyType = "HKCU";

                        if (loRow["command"].ToString().ToUpper().StartsWith("HKU"))
                            lsRegKeyType = "HKU";

                        if (loRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                            lsRegKeyType = "HKCR";

                        try
                        {
                            // Data is the param segment after the first "|", and the first segment
                            // is read next. A missing segment throws and leaves the string empty.
                            lsRegValueData = loRow["param"].ToString().Split(Convert.ToChar("|"))[1].ToString();
                        }
                        catch
                        {
                        }

                        try
                        {
                            lsRegValueName = loRow["param"].ToString().Split(Convert.ToChar("|"))[0].ToString();
                        }
                        catch
                        {
                        }

                        // The entry is written only when the param's first segment is not empty.
                        // The Value key itself comes from the command, and the ValueType is always
                        // String.
                        if (lsRegValueName != "")
                        {
                            loStringBuilder.AppendLine("$Setup += @{");
                            loStringBuilder.AppendLine("\tType = \"reg\";");
                            // Produces PowerShell registry drive syntax, hive followed by ":\" and
                            // the key path.
                            loStringBuilder.AppendLine("\tPath = \"" + lsRegKeyType + @":\" + lsRegKey + "\";");
                            loStringBuilder.AppendLine("\tValue = \"" + lsRegKeyName + "\";");
                            loStringBuilder.AppendLine("\tData = \"" + lsRegValueData + "\";");
                            loStringBuilder.AppendLine("\tValueType = \"String\";");
                            loStringBuilder.AppendLine("}");
                        }

                        lsLastCommand = "";
                        break;
                    }

                    // A shortcut is written only when the param contains "|". The target is the
                    // part before it.
                    case "addshortcut":
                        if ((loRow["param"].ToString()).Contains("|"))
                        {
                            string lsShortcutParam = "";
                            try
                            {
                                lsShortcutParam = loRow["param"].ToString().Split(Convert.ToChar("|"))[0].ToString();
                            }
                            catch
                            {
                            }

                            string lsShortcutName = "";
                            try
                            {
                                // The command column is the full .lnk path. For example,
                                // C:\Users\Public\Desktop\App.lnk gives Name "App.lnk" and Path
                                // "C:\Users\Public\Desktop".
                                lsShortcutName = System.IO.Path.GetFileName(loRow["command"].ToString());
                            }
                            catch
                            {
                            }

                            string lsShortcutPath = "";

                            try
                            {
                                lsShortcutPath = System.IO.Path.GetDirectoryName(loRow["command"].ToString());
                            }
                            catch
                            {
                            }

                            loStringBuilder.AppendLine(@"# * PowerShell example to create shortcut:");
                            loStringBuilder.AppendLine("$Setup += @{");
                            loStringBuilder.AppendLine("\tType = \"ps\";");
                            loStringBuilder.AppendLine("\tName = \"Create-Shortcut\";");
                            loStringBuilder.AppendLine("\tParameters = @(");
                            // Each value is wrapped in backtick-escaped quotes, so the string
                            // passed on contains literal double quotes around the path. The same
                            // install-form entry is written for both table types.
                            loStringBuilder.AppendLine("\t\t" + "\"-Path\",\t\t\t\t\"`\"" + lsShortcutPath + "`\"\",\t# directory path to the shortcut (mandatory)");
                            loStringBuilder.AppendLine("\t\t" + "\"-Name\",\t\t\t\t\"`\"" + lsShortcutName + "`\"\",\t\t\t\t\t\t# filename of the shortcut (mandatory)");
                            loStringBuilder.AppendLine("\t\t" + "\"-Target\",\t\t\t\t\"`\"" + lsShortcutParam + "`\"\"\t# target of the shortcut (mandatory)");
                            loStringBuilder.AppendLine("\t);");
                            loStringBuilder.AppendLine("}");
                        }

                        lsLastCommand = "";
                        break;

                    // Produces no script text, but still breaks the repeat chain.
                    case "expandfolder":
                        // case not yet supported
                        lsLastCommand = "";
                        break;

                    case "checkarchitecture":
                        // The generated line sets $os_type to whether the machine's SystemType
                        // text matches "x64".
                        loStringBuilder.AppendLine(@"$os_type = (Get-WmiObject -Class Win32_ComputerSystem).SystemType -match '(x64)'");

                        lsLaunchProcessCommandLower = loRow["command"].ToString().ToLower();

                        // x86 opens a block that runs when the match is false, and x64 one that
                        // runs when it is true. Any other command writes only the $os_type line
                        // and opens no block. Each opened block relies on a later endcheck row for
                        // its closing brace.
                        switch (lsLaunchProcessCommandLower)
                        {
                            case "x86":
                                loStringBuilder.AppendLine(@"if($os_type -eq $false) {");
                                break;

                            case "x64":
                                loStringBuilder.AppendLine(@"if($os_type -eq $true) {");
                                break;
                        }

                        lsLastCommand = "";
                        break;

                    case "checkregistry":

                        // we can not use the checkregistry token in the powershell script

                        if (lsLastCommand != "checkregistry")
                            loStringBuilder.AppendLine(@"{");
                        // Consecutive checkregistry rows open just one bare brace, because the
                        // marker left here is checked by the next row.
                        lsLastCommand = "checkregistry";
                        break;

                    // Closes a brace opened by checkarchitecture or checkregistry. Consecutive
                    // endcheck rows close only once.
                    case "endcheck":
                        if (lsLastCommand != "endcheck")
                            loStringBuilder.AppendLine(@"}");

                        lsLastCommand = "endcheck";
                        break;

                    case "killprocess":
                        if (lsTableType == "uninstall")
                        {
                            loStringBuilder.AppendLine(@"# * Kill process:");
                            loStringBuilder.AppendLine("$Setup += @{");
                            loStringBuilder.AppendLine("\tType = \"ps\";");
                            loStringBuilder.AppendLine("\tUninstallName = \"Stop-Process\";");
                            loStringBuilder.AppendLine("\tUninstallParameters = @(");
                            // The process name from the command is passed inside backtick-escaped
                            // quotes.
                            loStringBuilder.AppendLine("\t\t" + "\"-Name\",\t\t\"`\"" + loRow["command"] + "`\"\",");
                            loStringBuilder.AppendLine("      " + @""" -Force""");
                            loStringBuilder.AppendLine("\t);");
                            // Exit codes 0 and 1 are both accepted for the Stop-Process entry.
                            loStringBuilder.AppendLine("   UninstallAcceptExitCodes = @(0, 1);");
                            loStringBuilder.AppendLine("}");
                        }
                        else
                        {
                            loStringBuilder.AppendLine(@"# * Kill process:");
                            loStringBuilder.AppendLine("$Setup += @{");
                            loStringBuilder.AppendLine("\tType = \"ps\";");
                            loStringBuilder.AppendLine("\tName = \"Stop-Process\";");
                            loStringBuilder.AppendLine("\tParameters = @(");
                            loStringBuilder.AppendLine("\t\t" + "\"-Name\",\t\t\"`\"" + loRow["command"] + "`\"\",");
                            loStringBuilder.AppendLine("      " + @""" -Force""");
                            loStringBuilder.AppendLine("\t);");
                            loStringBuilder.AppendLine("   AcceptExitCodes = @(0, 1);");
                            loStringBuilder.AppendLine("}");
                        }

                        lsLastCommand = "";
                        break;

                    // Unknown action types skip to the next row without changing the last command,
                    // so rows on either side of them can still be treated as repeats.
                    default:
                        continue;
                }
            }

            // Removes every "{" directly followed by a line break and "}". For example, a
            // checkregistry row immediately followed by an endcheck row leaves no text.
            // StringBuilder.Replace changes the caller's builder in place and returns it.
            loStringBuilder = loStringBuilder.Replace("{" + Environment.NewLine + "}", "");
        }

        /// <summary>
        /// returns a powershell script to uninstall/installl MSIX
        /// </summary>
        /// <param name="lsType">install or uninstall</param>
        /// <returns></returns>
        public static string GetMSIXScript(string lsType)
        {
            // Builds the whole script in a fresh builder. The caller receives the finished text.
            System.Text.StringBuilder ScriptStringBuilder = new System.Text.StringBuilder();
            ScriptStringBuilder.AppendLine(@"$rootpath = $PSScriptRoot");
            // Looks only for .msix files directly in the folder the generated script runs from.
            ScriptStringBuilder.AppendLine(@"$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.msix','TopDirectoryOnly')");
            ScriptStringBuilder.AppendLine(@"$mainpackage = ''");
            ScriptStringBuilder.AppendLine(@"");
            // With one package it is used directly. With two or more, only the first two paths are
            // compared and the longer one becomes the main package. With none, $mainpackage stays
            // an empty string.
            ScriptStringBuilder.AppendLine(@"if($arr.Count -eq 1)");
            ScriptStringBuilder.AppendLine(@"{");
            ScriptStringBuilder.AppendLine(@" $mainpackage = $arr[0]");
            ScriptStringBuilder.AppendLine(@"}");
            ScriptStringBuilder.AppendLine(@"if($arr.Count -gt 1)");
            ScriptStringBuilder.AppendLine(@"{");
            ScriptStringBuilder.AppendLine(@" if($arr[0].Length -gt $arr[1].Length)");
            ScriptStringBuilder.AppendLine(@" {");
            ScriptStringBuilder.AppendLine(@" $mainpackage = $arr[0]");
            ScriptStringBuilder.AppendLine(@" }");
            ScriptStringBuilder.AppendLine(@" else");
            ScriptStringBuilder.AppendLine(@" {");
            ScriptStringBuilder.AppendLine(@" $mainpackage = $arr[1]");
            ScriptStringBuilder.AppendLine(@" }");
            ScriptStringBuilder.AppendLine(@"}");

            // Uninstall reads the package identity from the .msix, because
            // Remove-AppxProvisionedPackage takes a package name rather than a file path.
            if (lsType == "uninstall")
            {

                ScriptStringBuilder.AppendLine(@"$packagename = ''");
                ScriptStringBuilder.AppendLine(@"");

                // When the main package path is empty or missing, the block is skipped and
                // $packagename stays empty.
                ScriptStringBuilder.AppendLine(@"if ([System.IO.File]::Exists($mainpackage))");
                ScriptStringBuilder.AppendLine(@"{");
                ScriptStringBuilder.AppendLine(@"try");
                ScriptStringBuilder.AppendLine(@"{");
                // Loads the compression assembly so the .msix can be opened with ZipFile.OpenRead.
                ScriptStringBuilder.AppendLine("\t[Reflection.Assembly]::LoadWithPartialName('System.IO.Compression.FileSystem')");
                ScriptStringBuilder.AppendLine("\t$zipstream = [System.IO.Compression.ZipFile]::OpenRead($mainpackage)");
                ScriptStringBuilder.AppendLine(@"");
                ScriptStringBuilder.AppendLine(@"    foreach($zippedfile in $zipstream.Entries)");
                ScriptStringBuilder.AppendLine(@"    {");
                // The manifest entry is matched by name without regard to case. The loop stops
                // after the first match.
                ScriptStringBuilder.AppendLine(@"        if($zippedfile.Name.ToLower() -eq 'appxmanifest.xml')");
                ScriptStringBuilder.AppendLine(@"        {");
                ScriptStringBuilder.AppendLine(@"            $memorystream = New-Object System.IO.MemoryStream");
                ScriptStringBuilder.AppendLine(@"            $file = $zippedfile.Open()");
                ScriptStringBuilder.AppendLine(@"            $file.CopyTo($memorystream)");
                ScriptStringBuilder.AppendLine(@"            $file.Close");
                ScriptStringBuilder.AppendLine(@"            $memorystream.Position=0;");
                ScriptStringBuilder.AppendLine(@"            $streamread = New-Object System.IO.StreamReader($memorystream)");
                ScriptStringBuilder.AppendLine(@"            $stringstream = $streamread.ReadToEnd()");
                // Takes the text after the first 'Identity Name="' up to the next double quote.
                // For example, <Identity Name="Sample.App" Version=...> yields Sample.App. The C#
                // verbatim "" renders as a single quote character in the script.
                ScriptStringBuilder.AppendLine(@"            $packagename=$stringstream.Substring($stringstream.IndexOf('Identity Name=""') + 'Identity Name=""'.Length)");
                ScriptStringBuilder.AppendLine(@"            $packagename=$packagename.Substring(0,$packagename.IndexOf('""'))");
                ScriptStringBuilder.AppendLine(@"            break;");
                ScriptStringBuilder.AppendLine(@"        }");
                ScriptStringBuilder.AppendLine(@"    }");
                ScriptStringBuilder.AppendLine(@"}");
                // Any failure while reading the archive is swallowed, so the package name remains
                // empty and nothing is removed.
                ScriptStringBuilder.AppendLine(@"catch { }");
                ScriptStringBuilder.AppendLine(@"}");
                // Removal runs only when a name was extracted. It removes the provisioned package
                // for all users of the running system.
                ScriptStringBuilder.AppendLine(@"if ($packagename.Length -gt 0) {");
                ScriptStringBuilder.AppendLine(@"        Remove-AppxProvisionedPackage -Online -PackageName $packagename -AllUsers");
                ScriptStringBuilder.AppendLine(@"}");

            }
            else
            {
                // Install provisions the selected package into the running Windows image.
                ScriptStringBuilder.AppendLine(@"        Add-AppxProvisionedPackage -Online -PackagePath $mainpackage");
            }

            // The script text is returned in full; nothing is written to disk here.
            return ScriptStringBuilder.ToString();
        }
    }
}
