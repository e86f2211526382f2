/*
 * Turns a deployment description into the text of a PowerShell script and returns it as one
 * string. CreatePSScripts first has ConvertXMLToDataTable flatten the XML into rows, then writes a
 * header. It then writes a helper function that expands %NAME% tokens and a block that sets
 * $oslanguage. After that it walks the rows in order and appends a fragment for each row's action
 * type. Check actions open an if block that a later endcheck row must close. Setvariable rows
 * record names in a local table that later addregkey rows read when they build registry values.
 */
using System;
using System.Data;
using System.IO;
using System.Xml.XPath;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Deliveries.FastWrapper.Logic {
    public partial class clsConvertEngine {

        /// <summary>
        /// Parameter order is type, deployment XML, then the manufacturer, product and version text
        /// that is written only into the comment header. The returned script has its steps in the
        /// same order as the catalog rows.
        /// </summary>
        public static string CreatePSScripts(string lsType, string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion) {
            // Holds the names collected from setvariable rows, with each value left empty.
            // Addregkey uses the names to turn %name% placeholders into references to the script's
            // $custom variables.
            DataTable varTable = new DataTable();
            varTable.Columns.Add("name", typeof(System.String));
            varTable.Columns.Add("value", typeof(System.String));

            // Each row is read through the columns actiontype, command, param, level, path and
            // condition. Which columns an action uses differs by case below.
            DataTable dtCatalog = ConvertXMLToDataTable(lsType, lsDeployXML, false);
            StringBuilder sReturn = new StringBuilder();
            sReturn.AppendLine("# Manufacturer: " + lsManufacturer);
            sReturn.AppendLine("# Product:      " + lsProduct);
            sReturn.AppendLine("# Version:      " + lsVersion);
            // The stamp uses the local clock of the machine that generates the script, not the
            // machine that runs it.
            sReturn.AppendLine("# Date:         " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sReturn.AppendLine("");

            // add expandenvironmentstrings function
            sReturn.AppendLine("function ExpandEnvironmentStrings {");
            sReturn.AppendLine("param(");
            sReturn.AppendLine("[string]$Path");
            sReturn.AppendLine(")");
            sReturn.AppendLine("$result = $Path");
            sReturn.AppendLine("foreach ($envVar in Get-ChildItem env:) {");
            sReturn.AppendLine("$token = \"%$($envVar.Name)%\"");
            sReturn.AppendLine("if ($result -like \"*$token*\") {");
            sReturn.AppendLine("    $result = $result.Replace($token, $envVar.Value)");
            sReturn.AppendLine("}");
            sReturn.AppendLine("}");
            sReturn.AppendLine("$result");
            sReturn.AppendLine("}");

            // language
            sReturn.AppendLine("$oslanguage = \"1033\"");
            sReturn.AppendLine("$prefereduilanguage = \"en-US\"");
            sReturn.AppendLine("try {");
            sReturn.AppendLine("$prefereduilanguage = get-systempreferreduilanguage");
            sReturn.AppendLine("} catch { }");
            sReturn.AppendLine("$prefereduilanguage = $prefereduilanguage.ToLower()");
            sReturn.AppendLine("if($prefereduilanguage.StartsWith(\"en-\"))");
            sReturn.AppendLine("{");
            sReturn.AppendLine("$oslanguage = \"1033\"");
            sReturn.AppendLine("}");
            sReturn.AppendLine("if($prefereduilanguage.StartsWith(\"de-\"))");
            sReturn.AppendLine("{");
            sReturn.AppendLine("$oslanguage = \"1031\"");
            sReturn.AppendLine("}");
            sReturn.AppendLine("if($prefereduilanguage.StartsWith(\"fr-\"))");
            sReturn.AppendLine("{");
            sReturn.AppendLine("$oslanguage = \"1036\"");
            sReturn.AppendLine("}");
            sReturn.AppendLine("if($prefereduilanguage.StartsWith(\"es-\"))");
            sReturn.AppendLine("{");
            sReturn.AppendLine("$oslanguage = \"1034\"");
            sReturn.AppendLine("}");
            sReturn.AppendLine("if($prefereduilanguage.StartsWith(\"it-\"))");
            sReturn.AppendLine("{");
            sReturn.AppendLine("$oslanguage = \"1040\"");
            sReturn.AppendLine("}");
   
            // Rows are emitted strictly in table order. An action type that matches no case is
            // logged but adds nothing to the script.
            foreach (DataRow dr in dtCatalog.Rows)
            {
                // Logs every row before it is converted, including rows whose action type produces
                // no output.
                writeToLogFile("createpsscript " + dr["actiontype"].ToString() + ":" + dr["param"].ToString());
                string spacer = "";

                // Builds two spaces of indent per level above 1: level 1 gives no indent, level 3
                // gives four spaces. The level must parse as an integer, or Convert.ToInt32 throws
                // out of the method. Only the setvariable and endcheck lines use this indent.
                for (int level = 1; level < Convert.ToInt32(dr["level"].ToString()); level++)
                {
                    spacer = spacer + "  ";
                }

                switch (dr["actiontype"].ToString().ToLower())
                {
                    // Runs the command with its arguments, waits for it to exit and reads its
                    // standard output into $Out. Any error is swallowed by the empty catch, so the
                    // script continues with the next step.
                    case "launchprocess":
                        sReturn.AppendLine("try {");
                        sReturn.AppendLine("$ps = new-object System.Diagnostics.Process");
                        sReturn.AppendLine("$ps.StartInfo.Filename = ExpandEnvironmentStrings(\"" + dr["command"].ToString() + "\")");
                        sReturn.AppendLine("$ps.StartInfo.Arguments = ExpandEnvironmentStrings(\"" + dr["param"].ToString() + "\")");
                        sReturn.AppendLine("$ps.StartInfo.RedirectStandardOutput = $True");
                        sReturn.AppendLine("$ps.StartInfo.UseShellExecute = $false");
                        sReturn.AppendLine("$ps.start()  | Out-Null");
                        sReturn.AppendLine("$ps.WaitForExit()");
                        sReturn.AppendLine("[string] $Out = $ps.StandardOutput.ReadToEnd();");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        break;
                    case "msiexec":
                        // Only a command of "/i" (any case) gives an install. Any other command
                        // value, including empty, gives an uninstall with /x.
                        if (dr["command"].ToString().ToLower() == "/i")
                        {
                            sReturn.AppendLine("try {");
                            sReturn.AppendLine("$ps = new-object System.Diagnostics.Process");
                            sReturn.AppendLine("$ps.StartInfo.Filename = ExpandEnvironmentStrings(\"msiexec.exe\")");
                            // Double quotes in the package argument are turned into single quotes
                            // because the whole argument sits inside a double-quoted PowerShell
                            // string.
                            sReturn.AppendLine("$ps.StartInfo.Arguments = \"/i " + dr["param"].ToString().Replace("\"", "'") + "\"");
                            sReturn.AppendLine("$ps.StartInfo.RedirectStandardOutput = $True");
                            sReturn.AppendLine("$ps.StartInfo.UseShellExecute = $false");
                            sReturn.AppendLine("$ps.start() | Out-Null");
                            sReturn.AppendLine("$ps.WaitForExit()");
                            sReturn.AppendLine("[string] $Out = $ps.StandardOutput.ReadToEnd();");
                            sReturn.AppendLine("}");
                            sReturn.AppendLine("catch { }");
                        }
                        else
                        {
                            sReturn.AppendLine("try {");
                            sReturn.AppendLine("$ps = new-object System.Diagnostics.Process");
                            sReturn.AppendLine("$ps.StartInfo.Filename = ExpandEnvironmentStrings(\"msiexec.exe\")");
                            sReturn.AppendLine("$ps.StartInfo.Arguments = \"/x " + dr["param"].ToString().Replace("\"", "'") + "\"");
                            sReturn.AppendLine("$ps.StartInfo.RedirectStandardOutput = $True");
                            sReturn.AppendLine("$ps.StartInfo.UseShellExecute = $false");
                            sReturn.AppendLine("$ps.start() | Out-Null");
                            sReturn.AppendLine("$ps.WaitForExit()");
                            sReturn.AppendLine("[string] $Out = $ps.StandardOutput.ReadToEnd();");
                            sReturn.AppendLine("}");
                            sReturn.AppendLine("catch { }");
                        }
                        break;
                    // Unlike launchprocess, there is no WaitForExit and no output redirection. The
                    // script moves on while the started process is still running.
                    case "launchprocessnowait":
                        sReturn.AppendLine("try {");
                        sReturn.AppendLine("$ps = new-object System.Diagnostics.Process");
                        sReturn.AppendLine("$ps.StartInfo.Filename = ExpandEnvironmentStrings(\"" + dr["command"].ToString() + "\")");
                        sReturn.AppendLine("$ps.StartInfo.Arguments = ExpandEnvironmentStrings(\"" + dr["param"].ToString().Replace("\"", "'") + "\")");
                        sReturn.AppendLine("$ps.StartInfo.RedirectStandardOutput = $false");
                        sReturn.AppendLine("$ps.StartInfo.UseShellExecute = $false");
                        sReturn.AppendLine("$ps.start() | Out-Null");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        break;
                    case "sleep":
                        // Falls back to 5 seconds when param does not parse as an integer: "30"
                        // gives Start-Sleep -s 30, while "abc" or empty gives Start-Sleep -s 5.
                        int liWaitTime = 5;
                        try
                        {
                            liWaitTime = Convert.ToInt32(dr["param"].ToString());
                        }
                        catch { }
                        sReturn.AppendLine("Start-Sleep -s " + liWaitTime.ToString());
                        break;
                    case "killprocess":
                        sReturn.AppendLine("try {");
                        // Command holds a process name as Stop-Process -name expects it, not a
                        // path. A missing process is absorbed by the try/catch.
                        sReturn.AppendLine("stop-process -name '" + dr["command"].ToString() + "' -Force");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        break;
                    case "checkvariable":
                        sReturn.AppendLine("# checkvariable command " + dr["command"].ToString() + "  param " + dr["param"].ToString());
                        // Opens an if block that stays open until a matching endcheck row writes
                        // the closing brace. Command names the variable without its $custom
                        // prefix, set earlier in the script by a setvariable row.
                        sReturn.AppendLine("if ($custom" + dr["command"].ToString() + " -eq '" + dr["param"].ToString() + "') {");
                        break;
                    case "setvariable":
                        sReturn.AppendLine("# setvariable command " + dr["command"].ToString() + "  param " + dr["param"].ToString());
                        // Writes $custom followed by the command text, assigned the param text in
                        // double quotes, so PowerShell expands $ expressions inside the value at
                        // run time.
                        sReturn.AppendLine(spacer + "$custom" + dr["command"].ToString() + "=\"" + dr["param"].ToString() + "\"");

                        // Registers the variable name so a later addregkey row can replace %name%
                        // in its value with this variable.
                        if (varTable.Select("name='custom" + dr["command"].ToString() + "'").Length == 0)
                        {
                            DataRow drNew = varTable.NewRow();
                            drNew["name"] = dr["command"].ToString();
                            drNew["value"] = "";
                            varTable.Rows.Add(drNew);
                        }

                        break;
                    case "copyfolder":
                        sReturn.AppendLine("try {");
                        // Path.GetDirectoryName runs here at generation time on the unexpanded
                        // destination. For "%ProgramData%\App\Data" the parent "%ProgramData%\App"
                        // is created first and only then expanded.
                        sReturn.AppendLine("$path = ExpandEnvironmentStrings(\"" + Path.GetDirectoryName(dr["param"].ToString()) + "\")");
                        sReturn.AppendLine("New-Item -ItemType directory -Path $path -ErrorAction SilentlyContinue");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        sReturn.AppendLine("try {");
                        sReturn.AppendLine("$source = ExpandEnvironmentStrings(\"" + dr["command"].ToString() + "\")");
                        sReturn.AppendLine("$destination = ExpandEnvironmentStrings(\"" + dr["param"].ToString() + "\")");
                        sReturn.AppendLine("New-Item -ItemType Directory -Path $destination -Force -ErrorAction SilentlyContinue | Out-Null");
                        // Copies the contents of the source folder, through source\*, recursively
                        // into the destination instead of nesting the source folder itself.
                        sReturn.AppendLine("Copy-Item -Path(Join-Path $source '*') -Destination $destination -Recurse -Force -ErrorAction SilentlyContinue");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        break;
                    case "copyfile":
                        sReturn.AppendLine("try {");
                        // Same parent-folder step as copyfolder, so Copy-Item has an existing
                        // target directory.
                        sReturn.AppendLine("$path=ExpandEnvironmentStrings(\"" + Path.GetDirectoryName(dr["param"].ToString()) + "\")");
                        sReturn.AppendLine("New-Item -ItemType directory -Path $path -ErrorAction SilentlyContinue");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        sReturn.AppendLine("try {");
                        sReturn.AppendLine("$source=ExpandEnvironmentStrings(\"" + dr["command"].ToString() + "\")");
                        sReturn.AppendLine("$destination=ExpandEnvironmentStrings(\"" + dr["param"].ToString() + "\")");
                        sReturn.AppendLine("Copy-Item $source -Destination $destination -force  -ErrorAction SilentlyContinue");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        break;
                    case "addfolder":
                        sReturn.AppendLine("try {");
                        sReturn.AppendLine("$path=ExpandEnvironmentStrings(\"" + dr["command"].ToString() + "\")");
                        sReturn.AppendLine("New-Item -ItemType directory -Path $path  -ErrorAction SilentlyContinue");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        break;
                    case "removefile":
                        sReturn.AppendLine("try {");
                        sReturn.AppendLine("$path=ExpandEnvironmentStrings(\"" + dr["command"].ToString() + "\")");
                        sReturn.AppendLine("Remove-Item -Path $path -Force  -ErrorAction SilentlyContinue");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        break;
                    case "removefolder":
                        sReturn.AppendLine("try {");
                        // Appends \* so Remove-Item targets the entries inside the folder.
                        sReturn.AppendLine("$path=ExpandEnvironmentStrings(\"" + dr["command"].ToString() + "\\*\")");
                        sReturn.AppendLine("Remove-Item -Path $path -recurse -Force  -ErrorAction SilentlyContinue");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");
                        break;
                    case "checkregistry":
                        // Only path is used to build the test. The hive prefix is stripped by
                        // dropping five characters, for example "HKLM\Software\Demo" becomes
                        // "Software\Demo".
                        string lsPath = dr["path"].ToString();
                        string lsKey = dr["command"].ToString();

                        // A path with no recognised prefix is kept whole and tested under HKLM.
                        string lsRoot = "HKLM";

                        if (lsPath.ToUpper().StartsWith("HKLM")) lsPath = lsPath.Substring(5);
                        if (lsPath.ToUpper().StartsWith("HKCR")) { lsPath = lsPath.Substring(5); lsRoot = "HKCR"; }
                        if (lsPath.ToUpper().StartsWith("HKCU")) { lsPath = lsPath.Substring(5); lsRoot = "HKCU"; }
                        // Opens an if block closed by a later endcheck row, for example if
                        // (Test-Path 'HKCU:\Software\Demo') {.
                        sReturn.AppendLine("if (Test-Path '" + lsRoot + ":\\" + lsPath + "')");
                        sReturn.AppendLine("{");
                        break;
                    case "addregkey":
                        string lsHive = "HKLM";

                        // Command has the form hive\path|valueName and param has the form
                        // type|value. For example, command "HKCU\Software\Demo|Mode" with param
                        // "REG_DWORD|1" yields hive HKCU, path Software\Demo, name Mode, type
                        // DWord and value 1.
                        string lsPathA = dr["command"].ToString();
                        string lsKeyA = "";
                        string lsRegType = "";
                        string lsValue = "";

                        try
                        {
                            // Drops everything up to the first backslash, which is the hive. With
                            // no backslash IndexOf returns -1, so the start index is 0 and the
                            // string stays whole.
                            lsPathA = lsPathA.Substring(lsPathA.IndexOf("\\")+1);
                        }
                        catch (Exception) { }

                        try
                        {
                            // Cuts off the |valueName part. Without a '|' the Substring call
                            // throws, the catch absorbs it, and the path is kept as is.
                            lsPathA = lsPathA.Substring(0, lsPathA.IndexOf(Convert.ToChar("|")));
                        }
                        catch (Exception) { }

                        try
                        {
                            // Each Split(...)[n] below throws when the '|' part is missing. The
                            // catch then leaves the field empty instead of failing the whole
                            // script.
                            lsKeyA = dr["command"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch (Exception) { }
                        // Hive defaults to HKLM. Only the short prefixes HKCU, HKU and HKCR are
                        // recognised here.
                        if (dr["command"].ToString().ToUpper().StartsWith("HKCU")) lsHive = "HKCU";
                        if (dr["command"].ToString().ToUpper().StartsWith("HKU")) lsHive = "HKU";
                        if (dr["command"].ToString().ToUpper().StartsWith("HKCR")) lsHive = "HKCR";

                        try
                        {
                            lsValue = dr["param"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch (Exception) { }

                        try
                        {
                            lsRegType = dr["param"].ToString().Split(Convert.ToChar("|"))[0];
                        }
                        catch (Exception) { }

                        // Maps the catalog's REG_* names to Set-ItemProperty -Type names. An
                        // unlisted type passes through unchanged.
                        switch (lsRegType.ToLower())
                        {
                            case "reg_sz":
                                lsRegType = "String";
                                break;
                            case "reg_expand_sz":
                                lsRegType = "ExpandString";
                                break;
                            case "reg_dword":
                                lsRegType = "DWord";
                                break;
                            case "reg_binary":
                                lsRegType = "Binary";
                                break;
                            case "reg_multi_sz":
                                lsRegType = "MultiString";
                                break;
                        }

                        foreach (DataRow drCustom in varTable.Rows)
                        {
                            if (lsValue.Contains("%" + drCustom["name"].ToString() + "%"))
                            {
                                // Swaps %name% for a closing quote, + $customname +, and a
                                // reopening quote. Inside the double-quoted literal written below,
                                // "C:\%dir%\x" therefore becomes "C:\" + $customdir + "\x" and
                                // joins the value to the variable at run time.
                                lsValue = lsValue.Replace("%" + drCustom["name"].ToString() + "%", "\" + $custom" + drCustom["name"].ToString() + " + \"");
                            }
                        }

                        sReturn.AppendLine("try {");
                        sReturn.AppendLine("$RegKey = \"" + lsHive + ":\\" + lsPathA + "\"");
                        // String values are expanded for %VAR% tokens at run time. Other types are
                        // kept as literal text: single-quoted when the value contains a double
                        // quote, otherwise double-quoted.
                        if (lsRegType == "String")
                        {
                            if (lsValue.Contains("\""))
                            {
                                sReturn.AppendLine("$RegValue = ExpandEnvironmentStrings(\"" + lsValue + "\")");
                            }
                            else
                            {
                                sReturn.AppendLine("$RegValue = ExpandEnvironmentStrings(\"" + lsValue + "\")");
                            }
                        }
                        else
                        {
                            if (lsValue.Contains("\""))
                            {
                                sReturn.AppendLine("$RegValue = '" + lsValue + "'");
                            }
                            else
                            {
                                sReturn.AppendLine("$RegValue = \"" + lsValue + "\"");
                            }
                        }

                        sReturn.AppendLine("if (-Not(Test-Path \"$RegKey\")) {");
                        // Creates the key when it is missing by splitting $RegKey at its last
                        // backslash into parent path and leaf name. Set-ItemProperty then has a
                        // key to write to.
                        sReturn.AppendLine("New-Item -Path \"$($RegKey.TrimEnd($RegKey.Split('\\')[-1]))\" -Name \"$($RegKey.Split('\\')[-1])\" -Force | Out-Null");
                        sReturn.AppendLine("}");

                        sReturn.AppendLine("Set-ItemProperty -Path \"$RegKey\" -Name \"" + lsKeyA + "\" -Type " + lsRegType + " -Value \"$RegValue\"");
                        sReturn.AppendLine("}");
                        sReturn.AppendLine("catch { }");

                        break;
                    case "removeregkey":
                        string lsHiveB = "HKLM";

                        // Uses the same hive\path|valueName layout as addregkey, but also accepts
                        // the long HKEY_* hive names.
                        string lsPathB = dr["command"].ToString();
                        string lsKeyB = "";

                        try
                        {
                            lsPathB = lsPathB.Substring(lsPathB.IndexOf("\\")+1);
                        }
                        catch (Exception) { }

                        try
                        {
                            lsPathB = lsPathB.Substring(0, lsPathB.IndexOf(Convert.ToChar("|")));
                        }
                        catch (Exception) { }

                        try
                        {
                            lsKeyB = dr["command"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch (Exception) { }

                        // The long-name checks run before the short ones. Both can only set HKCU,
                        // HKU or HKCR, and HKLM is kept otherwise; for example
                        // "HKEY_USERS\.DEFAULT\Demo" gives hive HKU and path ".DEFAULT\Demo".
                        if (dr["command"].ToString().ToUpper().StartsWith("HKEY_CURRENT_USER")) lsHiveB = "HKCU";
                        if (dr["command"].ToString().ToUpper().StartsWith("HKEY_USERS")) lsHiveB = "HKU";
                        if (dr["command"].ToString().ToUpper().StartsWith("HKEY_CLASSES_ROOT")) lsHiveB = "HKCR";

                        if (dr["command"].ToString().ToUpper().StartsWith("HKCU")) lsHiveB = "HKCU";
                        if (dr["command"].ToString().ToUpper().StartsWith("HKU")) lsHiveB = "HKU";
                        if (dr["command"].ToString().ToUpper().StartsWith("HKCR")) lsHiveB = "HKCR";

                        // Removes one trailing backslash so the generated provider path ends at
                        // the key name.
                        if (lsPathB.EndsWith("\\")) { try { lsPathB = lsPathB.Substring(0, lsPathB.Length - 1); } catch { } }

  
                        sReturn.AppendLine("# command is [" + dr["command"].ToString() + "]");
                        // With a value name after '|', only that value is removed. Without one,
                        // the whole key and its subkeys are deleted.
                        if (lsKeyB != "")
                        {
                            sReturn.AppendLine("Remove-ItemProperty -Path '" + lsHiveB + ":\\" + lsPathB + "' -Name '" + lsKeyB + "'  -ErrorAction SilentlyContinue");
                        }
                        else
                        {
                            sReturn.AppendLine("Remove-Item -Path '" + lsHiveB + ":\\" + lsPathB + "' -Recurse -Force  -ErrorAction SilentlyContinue");
                        }
                        break;
                    case "checklanguagecode":
                        // Compares against $oslanguage from the header block, so command should
                        // hold a numeric code such as 1031. The opened block needs a later
                        // endcheck row.
                        sReturn.AppendLine("if ($oslanguage -eq '" + dr["command"].ToString() + "')");
                        sReturn.AppendLine("{");
                        break;
                    case "checkfile":
                        // The path column is expanded for %VAR% tokens at run time before testing.
                        // The block is closed by endcheck.
                        sReturn.AppendLine("$testpath=ExpandEnvironmentStrings(\"" + dr["path"].ToString() + "\")");
                        sReturn.AppendLine("if (Test-Path $testpath)");
                        sReturn.AppendLine("{");
                        break;
                    case "checkarchitecture":
                        // $os_type is true when the reported system type contains "x64".
                        sReturn.AppendLine("$os_type = (Get-WmiObject -Class Win32_ComputerSystem).SystemType -match '(x64)'");
                        // Only the condition values "x86" and "x64" write an if line. Any other
                        // value writes just the $os_type assignment, so no block is opened.
                        switch (dr["condition"].ToString())
                        {
                            case "x86":
                                sReturn.AppendLine("if ($os_type -eq $false) {");
                                break;
                            case "x64":
                                sReturn.AppendLine("if ($os_type -eq $true) {");
                                break;
                        }
                        break;
                    case "endcheck":
                        // Closes the block opened by the most recent check row. The level indent
                        // only affects how the script looks.
                        sReturn.AppendLine(spacer + "}");
                        break;
                    case "replacetext":
                        string lsSearch = "";
                        try
                        {
                            // Param holds replacement|search: "bar|foo" replaces foo with bar. A
                            // missing half stays empty.
                            lsSearch = dr["param"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch (Exception) { }

                        string lsReplace = "";
                        try
                        {
                            lsReplace = dr["param"].ToString().Split(Convert.ToChar("|"))[0];
                        }
                        catch (Exception) { }

                        sReturn.AppendLine("$filename = ExpandEnvironmentStrings(\"" + dr["command"].ToString() + "\")");
                        // Search and replacement are placed inside single-quoted PowerShell
                        // strings, so no $ expansion happens in them. The command column names the
                        // file, which is read whole and written back.
                        sReturn.AppendLine("(Get-Content $filename).replace('" + lsSearch + "', '" + lsReplace + "') | Set-Content $filename");
                        break;
                }

            }

            sReturn.AppendLine("");
            // The returned text is the complete script. The caller decides where it is saved.
            return sReturn.ToString();
        }

    }
}
