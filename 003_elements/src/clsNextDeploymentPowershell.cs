/*
 * Turns a deployment description into PowerShell install and uninstall scripts and writes them
 * next to the package. AddDeploymentFiles asks CreatePSScripts twice, once per script type, and
 * writes each result as UTF-8 bytes under NextFastPackage.DeployPath. CreatePSScripts gets a table
 * of action rows from ConvertXMLToDataTable. It appends one PowerShell fragment per row, in row
 * order. The check actions open a block that a later "endcheck" row has to close, so the order of
 * the rows decides how the steps nest.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace elements
{
    public class clsNextDeploymentPowershell : clsNextDeployment
    {

        /// <summary>
        /// Builds softwareinstall.ps1 from the "install" actions and softwareremove.ps1 from the
        /// "uninstall" actions, both read from NextFastPackage.DeployAsString. The full script text
        /// goes to the log before each write.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            writeToLogFile("creating script", false);
            // The manufacturer, product and version are passed only to fill the comment header at
            // the top of the generated script.
            string scriptText = CreatePSScripts("install", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version);
            byte[] data = Encoding.UTF8.GetBytes(scriptText);
            MemoryStream wir = new MemoryStream(data);

            writeToLogFile("installscript is: " + scriptText, false);
            wir.Seek(0, SeekOrigin.Begin);
            try
            {
                // A failed write is swallowed by the empty catch, so the method goes on to
                // generate the removal script whether or not this file exists.
                File.WriteAllBytes(NextFastPackage.DeployPath + @"\softwareinstall.ps1", data);
            }
            catch
            {
            }
            writeToLogFile("added softwareinstall.vbs to zip", false);

            // The same builder is called again with "uninstall", so the removal script comes from
            // a different set of rows in the same deployment XML.
            scriptText = CreatePSScripts("uninstall", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version);
            data = Encoding.UTF8.GetBytes(scriptText);
            MemoryStream wir2 = new MemoryStream(data);

            writeToLogFile("installscript is: " + scriptText, false);
            wir2.Seek(0, SeekOrigin.Begin);
            writeToLogFile("removescript is: " + scriptText, false);
            try
            {
                // An existing file of this name is overwritten, as WriteAllBytes replaces the
                // whole file.
                File.WriteAllBytes(NextFastPackage.DeployPath + @"\softwareremove.ps1", data);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Returns the whole script as one string: a four-line comment header, then one fragment
        /// per row whose lower-cased "actiontype" matches a case below. Rows with any other type
        /// add nothing.
        /// </summary>
        public static string CreatePSScripts(string lsType, string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion)
        {

            // lsType picks which action list is read from the XML, for example "install" or
            // "uninstall". Each row is expected to carry the columns level, actiontype, command,
            // param, path and condition.
            DataTable idtSoftwareProfilesInstallList = ConvertXMLToDataTable(lsType, lsDeployXML, false);

            StringBuilder lsScript = new StringBuilder();
            lsScript.AppendLine("# Manufacturer: " + lsManufacturer);
            lsScript.AppendLine("# Product:      " + lsProduct);
            lsScript.AppendLine("# Version:      " + lsVersion);
            // The date stamp uses the local clock at generation time, so two runs on the same
            // input give different text.
            lsScript.AppendLine("# Date:         " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            lsScript.AppendLine("");

            foreach (DataRow row in idtSoftwareProfilesInstallList.Rows)
            {
                // Indentation is only used for the closing brace of "endcheck". Level 1 gives no
                // indent and level 3 gives four spaces (ii = 1 and 2). A level that is not an
                // integer makes Convert.ToInt32 throw out of the method, since nothing here
                // catches it.
                string levelLeading = "";
                for (int ii = 1; ii < Convert.ToInt32(row["level"].ToString()); ii++)
                {
                    levelLeading += "  ";
                }
                switch (row["actiontype"].ToString().ToLower())
                {
                    // Starts the command, waits for it to exit, then reads its captured standard
                    // output. Every fragment is wrapped in an empty PowerShell catch, so a failing
                    // step does not end the script.
                    case "launchprocess":
                        lsScript.AppendLine("try {");
                        lsScript.AppendLine("$ps = new-object System.Diagnostics.Process");
                        lsScript.AppendLine("$ps.StartInfo.Filename = [System.Environment]::ExpandEnvironmentVariables(\"" + row["command"].ToString() + "\")");
                        // The arguments go inside a single-quoted PowerShell string, so PowerShell
                        // does not expand $ in them. Only %VAR% style variables are expanded, by
                        // ExpandEnvironmentVariables.
                        lsScript.AppendLine("$ps.StartInfo.Arguments = [System.Environment]::ExpandEnvironmentVariables('" + row["param"].ToString() + "')");
                        lsScript.AppendLine("$ps.StartInfo.RedirectStandardOutput = $True");
                        lsScript.AppendLine("$ps.StartInfo.UseShellExecute = $false");
                        lsScript.AppendLine("$ps.start()");
                        lsScript.AppendLine("$ps.WaitForExit()");
                        lsScript.AppendLine("[string] $Out = $ps.StandardOutput.ReadToEnd();");
                        lsScript.AppendLine("}");
                        lsScript.AppendLine("catch { }");
                        break;
                    case "msiexec":
                        // A command of "/i" installs. Any other command value, including an empty
                        // one, produces the "/x" removal call.
                        if (row["command"].ToString().ToLower() == "/i")
                        {
                            lsScript.AppendLine("try {");
                            lsScript.AppendLine("$ps = new-object System.Diagnostics.Process");
                            lsScript.AppendLine("$ps.StartInfo.Filename = [System.Environment]::ExpandEnvironmentVariables(\"msiexec.exe\")");
                            // The arguments are put inside a double-quoted PowerShell string, so
                            // double quotes in the parameter become single quotes to keep that
                            // string closed.
                            lsScript.AppendLine("$ps.StartInfo.Arguments = \"/i " + row["param"].ToString().Replace("\"", "'") + "\"");
                            lsScript.AppendLine("$ps.StartInfo.RedirectStandardOutput = $True");
                            lsScript.AppendLine("$ps.StartInfo.UseShellExecute = $false");
                            lsScript.AppendLine("$ps.start()");
                            lsScript.AppendLine("$ps.WaitForExit()");
                            lsScript.AppendLine("[string] $Out = $ps.StandardOutput.ReadToEnd();");
                            lsScript.AppendLine("}");
                            lsScript.AppendLine("catch { }");
                        }
                        else
                        {
                            lsScript.AppendLine("try {");
                            lsScript.AppendLine("$ps = new-object System.Diagnostics.Process");
                            lsScript.AppendLine("$ps.StartInfo.Filename = [System.Environment]::ExpandEnvironmentVariables(\"msiexec.exe\")");
                            lsScript.AppendLine("$ps.StartInfo.Arguments = \"/x " + row["param"].ToString().Replace("\"", "'") + "\"");
                            lsScript.AppendLine("$ps.StartInfo.RedirectStandardOutput = $True");
                            lsScript.AppendLine("$ps.StartInfo.UseShellExecute = $false");
                            lsScript.AppendLine("$ps.start()");
                            lsScript.AppendLine("$ps.WaitForExit()");
                            lsScript.AppendLine("[string] $Out = $ps.StandardOutput.ReadToEnd();");
                            lsScript.AppendLine("}");
                            lsScript.AppendLine("catch { }");
                        }
                        break;
                    // Fire-and-forget version of launchprocess: no WaitForExit and no output
                    // redirection, so the script moves on right away.
                    case "launchprocessnowait":
                        lsScript.AppendLine("try {");
                        lsScript.AppendLine("$ps = new-object System.Diagnostics.Process");
                        lsScript.AppendLine("$ps.StartInfo.Filename = [System.Environment]::ExpandEnvironmentVariables(\"" + row["command"].ToString() + "\")");
                        lsScript.AppendLine("$ps.StartInfo.Arguments = [System.Environment]::ExpandEnvironmentVariables(\"" + row["param"].ToString().Replace("\"", "'") + "\")");
                        lsScript.AppendLine("$ps.StartInfo.RedirectStandardOutput = $false");
                        lsScript.AppendLine("$ps.StartInfo.UseShellExecute = $false");
                        lsScript.AppendLine("$ps.start()");
                        lsScript.AppendLine("}");
                        lsScript.AppendLine("catch { }");
                        break;
                    case "sleep":
                        {
                            // Five seconds is the fallback when "param" is empty or not an
                            // integer. The conversion error is caught and the default stays.
                            int lvSleep = 5;
                            try
                            {
                                lvSleep = Convert.ToInt32(row["param"].ToString());
                            }
                            catch { }

                            lsScript.AppendLine("Start-Sleep -s " + lvSleep.ToString());
                        }
                        break;
                    case "killprocess":
                        lsScript.AppendLine("try {");
                        // The name is used as given, as a process name for stop-process.
                        lsScript.AppendLine("stop-process -name '" + row["command"].ToString() + "' -Force");
                        lsScript.AppendLine("}");
                        lsScript.AppendLine("catch { }");
                        break;
                    case "copyfile":
                        lsScript.AppendLine("try {");
                        // The target folder is worked out now, in C#, from the destination path.
                        // For example, "%ProgramData%\App\a.cfg" gives "%ProgramData%\App". It is
                        // created first so the copy has somewhere to go.
                        lsScript.AppendLine("$path=[System.Environment]::ExpandEnvironmentVariables('" + Path.GetDirectoryName(row["param"].ToString()) + "')");
                        lsScript.AppendLine("New-Item -ItemType directory -Path $path");
                        lsScript.AppendLine("}");
                        lsScript.AppendLine("catch { }");
                        lsScript.AppendLine("try {");
                        // "command" is the source and "param" the destination. Both are expanded
                        // on the target machine when the script runs.
                        lsScript.AppendLine("$source=[System.Environment]::ExpandEnvironmentVariables(\"" + row["command"].ToString() + "\")");
                        lsScript.AppendLine("$destination=[System.Environment]::ExpandEnvironmentVariables(\"" + row["param"].ToString() + "\")");
                        lsScript.AppendLine("Copy-Item $source -Destination $destination -force");
                        lsScript.AppendLine("}");
                        lsScript.AppendLine("catch { }");
                        break;
                    case "addfolder":
                        lsScript.AppendLine("try {");
                        lsScript.AppendLine("$path=[System.Environment]::ExpandEnvironmentVariables('" + row["command"].ToString() + "')");
                        lsScript.AppendLine("New-Item -ItemType directory -Path $path");
                        lsScript.AppendLine("}");
                        lsScript.AppendLine("catch { }");
                        break;
                    case "removefile":
                        lsScript.AppendLine("try {");
                        lsScript.AppendLine("$path=[System.Environment]::ExpandEnvironmentVariables('" + row["command"].ToString() + "')");
                        lsScript.AppendLine("Remove-Item -Path $path -Force");
                        lsScript.AppendLine("}");
                        lsScript.AppendLine("catch { }");
                        break;
                    case "removefolder":
                        lsScript.AppendLine("try {");
                        // Appending \* removes the folder's contents but not the folder itself.
                        lsScript.AppendLine("$path=[System.Environment]::ExpandEnvironmentVariables('" + row["command"].ToString() + "\\*')");
                        lsScript.AppendLine("Remove-Item -Path $path -recurse -Force");
                        lsScript.AppendLine("}");
                        lsScript.AppendLine("catch { }");
                        break;
                    // Opens an if block with no closing brace. A later "endcheck" row has to
                    // supply it, and the rows in between run only when the key exists.
                    case "checkregistry":
                        {
                            string lsRegistryKey = row["path"].ToString();
                            string lsRegistryValue = row["command"].ToString();
                            // Keys with no recognised prefix are tested under HKLM, with their
                            // path used unchanged.
                            string powerShellRegistryRoot = "HKLM";
                            if (lsRegistryKey.ToUpper().StartsWith("HKLM"))
                            {
                                // Substring(5) drops the four-letter hive name and the separator
                                // after it. For example, "HKCU\Software\App" becomes
                                // "Software\App" with root HKCU, which is tested as
                                // HKCU:\Software\App. Each later prefix test looks at the
                                // already-trimmed string.
                                lsRegistryKey = lsRegistryKey.Substring(5);
                            }
                            if (lsRegistryKey.ToUpper().StartsWith("HKCR"))
                            {
                                lsRegistryKey = lsRegistryKey.Substring(5);
                                powerShellRegistryRoot = "HKCR";
                            }
                            if (lsRegistryKey.ToUpper().StartsWith("HKCU"))
                            {
                                lsRegistryKey = lsRegistryKey.Substring(5);
                                powerShellRegistryRoot = "HKCU";
                            }
                            lsScript.AppendLine("if (Test-Path '" + powerShellRegistryRoot + ":\\" + lsRegistryKey + "')");
                            lsScript.AppendLine("{");
                        }
                        break;
                    case "addregkey":
                        {
                            // "command" is read as "HIVE\key path|value name" and "param" as
                            // "type|value". Each part that is missing leaves its default, because
                            // the failed Substring or Split indexing is caught.
                            string powerShellRegistryRoot = "HKLM";
                            string psPath = row["command"].ToString();
                            string psValueKey = "";
                            string psValue = "";
                            try
                            {
                                // Drops everything up to the first backslash, that is, the hive.
                                // With no backslash, IndexOf gives -1, the start becomes 0, and
                                // the string is left whole.
                                psPath = psPath.Substring(psPath.IndexOf("\\") + 1);
                            }
                            catch { }
                            try
                            {
                                // Cuts the path at the "|". For "HKCU\Software\App|Mode", the path
                                // is now "Software\App". Without a "|", Substring(0, -1) throws
                                // and the path stays as it was.
                                psPath = psPath.Substring(0, psPath.IndexOf(Convert.ToChar("|")));
                            }
                            catch { }
                            try
                            {
                                psValueKey = row["command"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch { }
                            // The hive is chosen from the untrimmed command and defaults to HKLM.
                            // "HKCU" does not start with "HKU", so these tests do not overlap.
                            if (row["command"].ToString().ToUpper().StartsWith("HKCU"))
                            {
                                powerShellRegistryRoot = "HKCU";
                            }
                            if (row["command"].ToString().ToUpper().StartsWith("HKU"))
                            {
                                powerShellRegistryRoot = "HKU";
                            }
                            if (row["command"].ToString().ToUpper().StartsWith("HKCR"))
                            {
                                powerShellRegistryRoot = "HKCR";
                            }
                            try
                            {
                                psValue = row["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch { }
                            string psType = "";
                            try
                            {
                                // For example, a param of "String|1" gives type String and value
                                // 1. The type string is passed straight to Set-ItemProperty -Type.
                                psType = row["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsScript.AppendLine("try {");
                            lsScript.AppendLine("$RegKey = \"" + powerShellRegistryRoot + ":\\" + psPath + "\"");
                            // If the key is missing, the generated code creates it under its
                            // parent, using the last backslash segment as the new key name. It
                            // then writes the value.
                            lsScript.AppendLine("if (-Not(Test-Path \"$RegKey\")) {");
                            lsScript.AppendLine("New-Item -Path \"$($RegKey.TrimEnd($RegKey.Split('\\')[-1]))\" -Name \"$($RegKey.Split('\\')[-1])\" -Force | Out-Null");
                            lsScript.AppendLine("}");
                            lsScript.AppendLine("Set-ItemProperty -Path \"$RegKey\" -Name \"" + psValueKey + "\" -Type " + psType + " -Value \"" + psValue + "\"");
                            lsScript.AppendLine("}");
                            lsScript.AppendLine("catch { }");

                        }
                        break;
                    case "checkfile":
                        // Like checkregistry, this opens an if block that a later "endcheck" row
                        // must close. The path comes from the "path" column.
                        lsScript.AppendLine("$testpath=[System.Environment]::ExpandEnvironmentVariables('" + row["path"].ToString() + "')");
                        lsScript.AppendLine("if (Test-Path $testpath)");
                        lsScript.AppendLine("{");
                        break;
                    case "checkarchitecture":
                        // $os_type is true when the machine's SystemType text contains "x64".
                        lsScript.AppendLine("$os_type = (Get-WmiObject -Class Win32_ComputerSystem).SystemType -match '(x64)'");
                        // Only "x86" and "x64" open a block. Any other condition emits just the
                        // $os_type assignment, with no if.
                        switch (row["condition"].ToString())
                        {
                            case "x86":
                                lsScript.AppendLine("if ($os_type -eq $false) {");
                                break;
                            case "x64":
                                lsScript.AppendLine("if ($os_type -eq $true) {");
                                break;
                        }
                        break;
                    case "endcheck":
                        // Closes the most recent open check block, indented two spaces per level
                        // above 1.
                        lsScript.AppendLine(levelLeading + "}");
                        break;
                    case "replacetext":
                        {
                            string lsFindText = "";
                            try
                            {
                                // The parts of param run in reverse: "new|old" replaces 'old' with
                                // 'new'. If there is no "|", the search text stays empty.
                                lsFindText = row["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch { }
                            string lsReplaceText = "";
                            try
                            {
                                lsReplaceText = row["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsScript.AppendLine("$filename = [System.Environment]::ExpandEnvironmentVariables('" + row["command"].ToString() + "')");
                            // Get-Content yields lines, and .replace is a case-sensitive string
                            // replace on each line before the file is rewritten in place.
                            lsScript.AppendLine("(Get-Content $filename).replace('" + lsFindText + "', '" + lsReplaceText + "') | Set-Content $filename");
                        }
                        break;
                }
            }
            lsScript.AppendLine("");
            return lsScript.ToString();
        }


    }
}
