/*
 * Writes the files a VI client package expects in the deploy path: six small cmd scripts, two .vii
 * profile files and an allfiles.vip listing. It then deletes size-suffixed PNG images from the
 * Files folder. AddDeploymentFiles starts from the package's own fields, lets non-empty parameter
 * rows override them, and passes the results to createinstallbat for each script. Each output is
 * first deleted with errors ignored and then written without a try, so a write failure ends the
 * method with an exception. The listing is taken after the other files are written, so it includes
 * them.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace elements
{
    public class clsNextDeploymentVIClient : clsNextDeployment
    {
        public override void AddDeploymentFiles(System.Data.DataTable loParameterTable)
        {
            StringBuilder sb = new StringBuilder();

            //Auspacken der Parameter
            string lsManufacturer = NextFastPackage.Manufacturer;
            string lsProduct = NextFastPackage.Product;
            string lsArchitecture = NextFastPackage.ArchitectureAsString;
            string lsReleaseName = NextFastPackage.ReleaseName;
            // PRGID becomes the section name of profile.vii. Unlike the other parameters, an empty
            // value here still replaces the default.
            string lsPRGID = "1234";
            // Names are matched exactly, case included, and the last matching row wins. Empty
            // values for the other names keep the package's own values.
            foreach (System.Data.DataRow line in loParameterTable.Rows)
            {
                switch (line["name"].ToString())
                {
                    case "Hersteller":
                        if (line["value"].ToString() != "")
                        {
                            lsManufacturer = line["value"].ToString();
                        }
                        break;
                    case "Produkt-Name":
                        if (line["value"].ToString() != "")
                        {
                            lsProduct = line["value"].ToString();
                        }
                        break;
                    case "Architektur":
                        if (line["value"].ToString() != "")
                        {
                            lsArchitecture = line["value"].ToString();
                        }
                        break;
                    case "Sprache":
                        if (line["value"].ToString() != "")
                        {
                            string lsLanguage = line["value"].ToString();
                        }
                        break;
                    case "Version":
                        if (line["value"].ToString() != "")
                        {
                            lsReleaseName = line["value"].ToString();
                        }
                        break;
                    case "PRGID":
                        lsPRGID = line["value"].ToString();
                        break;
                }
            }
            string lsFilesPath = NextFastPackage.DeployPath + "\\Files";

            // CreateDirectory does nothing if the folder exists; any failure is swallowed, and a
            // missing folder then makes the GetFiles call on "\Files" throw.
            try
            {
                System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\Files");
            }
            catch { }

            #region macpost
            try
            {
                // File names ending in # hold the uninstall variant of each pair; the generated
                // post scripts look for this character in their own file name.
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\macpost#.cmd");
            }
            catch { }

            // UTF8Encoding(false) keeps a byte order mark out of the output, so the first bytes
            // cmd.exe reads are the @echo off line.
            byte[] lsText = new UTF8Encoding(false).GetBytes(createinstallbat("postuninstall", lsManufacturer, lsProduct, lsReleaseName));
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\macpost#.cmd", lsText);


            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\macpost.cmd");
            }
            catch { }
            lsText = new UTF8Encoding(false).GetBytes(createinstallbat("postinstall", lsManufacturer, lsProduct, lsReleaseName));
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\macpost.cmd", lsText);
            #endregion macpost

            #region usrpost
            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\usrpost.cmd");
            }
            catch { }
            // The usrpost and usrpre pairs get only @echo off and a REM line from
            // createinstallbat; only the macpost pair carries commands.
            lsText = new UTF8Encoding(false).GetBytes(createinstallbat("userinstall", lsManufacturer, lsProduct, lsReleaseName));
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\usrpost.cmd", lsText);
            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\usrpost#.cmd");
            }
            catch { }

            lsText = new UTF8Encoding(false).GetBytes(createinstallbat("useruninstall", lsManufacturer, lsProduct, lsReleaseName));
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\usrpost#.cmd", lsText);

            #endregion usrpost
            #region usrpre

            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\usrpre.cmd");
            }
            catch { }
            lsText = new UTF8Encoding(false).GetBytes(createinstallbat("userpreinstall", lsManufacturer, lsProduct, lsReleaseName));
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\usrpre.cmd", lsText);

            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\usrpre#.cmd");
            }
            catch { }

            lsText = new UTF8Encoding(false).GetBytes(createinstallbat("userpreuninstall", lsManufacturer, lsProduct, lsReleaseName));
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\usrpre#.cmd", lsText);


            #endregion usrpre
            #region profiledescription
            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\profiledescription.vii");
            }
            catch { }

            sb = new StringBuilder();
            // This is a single line with no line break, because Append is used here instead of
            // AppendLine. The language, OS and site texts are fixed.
            sb.Append(lsManufacturer + " " + lsProduct + " - Deutsch (Schweiz) - " + lsReleaseName + " - W10D1803 - ClientBased (LU_INT)");
            lsText = new UTF8Encoding(false).GetBytes(sb.ToString());
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\profiledescription.vii", lsText);
            #endregion profiledescription
            #region profile
            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\profile.vii");
            }
            catch { }
            // profile.vii is an INI-style section keyed by PRGID. Only the section name and the
            // Bezeichnung text depend on the inputs; every other key is written with a fixed
            // value.
            sb = new StringBuilder();
            sb.AppendLine("[" + lsPRGID + "]");
            sb.AppendLine("AnzahlEintraege=0");
            sb.AppendLine("BetriebssystemBitBreite=64");
            sb.AppendLine("Bezeichnung=" + lsManufacturer + " " + lsProduct + " - Deutsch(Schweiz) - " + lsReleaseName + " - W10D1803 - ClientBased(LU_INT)");
            sb.AppendLine("ChgNr=3");
            sb.AppendLine("LokaleZwischenspeicherbarkeit=USE_GENERAL_SETTING");
            sb.AppendLine("OrdnungsNr=133813.00000");
            sb.AppendLine("OSMode=AUTO");
            sb.AppendLine("ProfileHash=-1357645255");
            sb.AppendLine("ProfileType=L64");
            sb.AppendLine("Speicherbedarf=C:0");
            sb.AppendLine("TempLink=\\%APPSSERVER%,%DomRoot%,Y:");
            sb.AppendLine("VerarbeitungHkcuBeimDeinstallieren=FALSE");
            lsText = new UTF8Encoding(false).GetBytes(sb.ToString());
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\profile.vii", lsText);
            #endregion profile
            #region allfiles
            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\allfiles.vip");
            }
            catch { }
            sb = new StringBuilder();

            // Lists every file below DeployPath, subfolders included, in the order GetFiles
            // returns them.
            string[] lsAllFiles = System.IO.Directory.GetFiles(NextFastPackage.DeployPath, "*.*", SearchOption.AllDirectories);
            foreach (string tFile in lsAllFiles)
            {
                // Skips the listing file itself. The test is a case-insensitive substring match,
                // so an allfiles.vip in any subfolder is skipped too.
                if (!tFile.ToLower().Contains("\\allfiles.vip"))
                {
                    FileInfo fast = new FileInfo(tFile);
                    DateTime dt = fast.LastWriteTime;
                    long ll = fast.Length;
                    // Writes one line per file: relative path, size in bytes and local last-write
                    // time, separated by |. The +1 skips the backslash after DeployPath, so
                    // DeployPath must not end in one. Example: DeployPath "D:\pkg" and a 1024-byte
                    // "D:\pkg\Files\setup.exe" give "Files\setup.exe|1024|" followed by a 14-digit
                    // timestamp.
                    sb.AppendLine(tFile.Substring(NextFastPackage.DeployPath.Length + 1) + "|" + ll.ToString() + "|" + dt.ToString("yyyyMMddHHmmss"));
                }
            }
            lsText = new UTF8Encoding(false).GetBytes(sb.ToString());
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\allfiles.vip", lsText);
            #endregion allfiles

            // Only the top level of Files is scanned. EndsWith is case-sensitive, so "_256.PNG" is
            // kept, and names ending in _128.png match none of the tests below and stay.
            string[] fileEntries = System.IO.Directory.GetFiles(NextFastPackage.DeployPath + "\\Files");

            foreach (string fileEntry in fileEntries)
            {
                // Each delete has its own empty catch, so a locked file is left in place and the
                // loop goes on.
                if (fileEntry.EndsWith("_main.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_256.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_64.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_48.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_32.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_16.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
            }
        }

        private string createinstallbat(string lsType, string lsManufacturer, string lsProduct, string lsReleaseName)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("@echo off");

            switch (lsType)
            {
                case "userinstall":
                    sb.AppendLine("REM leere Datei \\\\deployserver.example\\LU_INT_T\\net\\apps\\W10\\" + (lsManufacturer + lsProduct).ToString().Replace(" ", "") + "\\" + lsReleaseName + "\\usrpost.cmd");
                    break;
                case "useruninstall":
                    sb.AppendLine("REM leere Datei \\\\deployserver.example\\LU_INT_T\\net\\apps\\W10\\" + (lsManufacturer + lsProduct).ToString().Replace(" ", "") + "\\" + lsReleaseName + "\\usrpost#.cmd");
                    break;
                case "userpreinstall":
                    sb.AppendLine("REM leere Datei \\\\deployserver.example\\LU_INT_T\\net\\apps\\W10\\" + (lsManufacturer + lsProduct).ToString().Replace(" ", "") + "\\" + lsReleaseName + "\\usrpre.cmd");
                    break;
                case "userpreuninstall":
                    sb.AppendLine("REM leere Datei \\\\deployserver.example\\LU_INT_T\\net\\apps\\W10\\" + (lsManufacturer + lsProduct).ToString().Replace(" ", "") + "\\" + lsReleaseName + "\\usrpre#.cmd");
                    break;
                case "postinstall":
                    sb.AppendLine("REM leere Datei \\\\deployserver.example\\LU_INT_T\\net\\apps\\W10\\" + (lsManufacturer + lsProduct).ToString().Replace(" ", "") + "\\" + lsReleaseName + "\\macpost.cmd");
                    break;
                case "postuninstall":
                    sb.AppendLine("REM leere Datei \\\\deployserver.example\\LU_INT_T\\net\\apps\\W10\\" + (lsManufacturer + lsProduct).ToString().Replace(" ", "") + "\\" + lsReleaseName + "\\macpost#.cmd");
                    break;
            }


            // Only the two machine post scripts get the body below. It is the same for both apart
            // from the final setup call.
            if (lsType == "postinstall" || lsType == "postuninstall")
            {
                sb.AppendLine("");
                sb.AppendLine(@"SET OSBITS=64");
                // A sysnative folder is visible only to 32-bit processes on 64-bit Windows, so
                // OSBITS becomes 32 when the script runs as such a process.
                sb.AppendLine(@"IF EXIST ""%windir%\sysnative\"" SET OSBITS=32");
                sb.AppendLine("");
                sb.AppendLine(@"SET AppPath =%~dp0");
                sb.AppendLine(@"SET BATCHFILENAME =%~n0");
                sb.AppendLine("");
                sb.AppendLine("SET LOGDIR = TEST_MANUELL");
                // The log folder under c:\VI\LOG is named after viClientProfileName when that
                // environment variable is set.
                sb.AppendLine("IF DEFINED viClientProfileName SET LOGDIR=%viClientProfileName%");
                sb.AppendLine(@"SET LOGPATH=c:\VI\LOG\%LOGDIR%");
                sb.AppendLine(@"IF NOT EXIST ""%LOGPATH%"" MD ""%LOGPATH%""");
                sb.AppendLine(@"SET BATCHLOGFILE =%~nx0.LOG");
                sb.AppendLine(@"SET BATCHLOGDEVICE =%LOGPATH%\%BATCHLOGFILE%");
                sb.AppendLine("");
                sb.AppendLine("REM wird das Zeichen # im Namen gefunden ist es eine Deinstallation");
                sb.AppendLine("SET INSTALLTYPE=INSTALL");
                sb.AppendLine("SET INSTALLSIGN = I");
                // This emitted line compares the log file name with the same name stripped of
                // every #; a difference marks an uninstall.
                sb.AppendLine(@"IF /I ""%BATCHLOGFILE%"" NEQ ""%BATCHLOGFILE:#=%"" SET INSTALLTYPE = DEINSTALL");
                sb.AppendLine(@"IF /I ""%INSTALLTYPE%""  EQU ""DEINSTALL"" SET INSTALLSIGN = X");
                sb.AppendLine("");
                sb.AppendLine(@"REM ECHO %DATE%-%TIME% -INSTALLTYPE[%INSTALLTYPE%] mit INSTALLSIGN[%INSTALLSIGN%] wurde fuer USER[%USERNAME%] erkannt >>%BATCHLOGDEVICE%");
                sb.AppendLine("");
                // Colons in the time become dots and all spaces are dropped, giving one token with
                // no colons or spaces.
                sb.AppendLine("SET DATETIME=%Date%-%Time::=.%");
                sb.AppendLine("SET DATETIME=%DATETIME: =%");
                sb.AppendLine("");
                sb.AppendLine("REM SET COMMAND =<DATEINAME>.<ENDUNG>");
                sb.AppendLine("");
                sb.AppendLine("SET FILE=%AppPath%PSHelperMethods\\PSUASCommand.ps1");
                sb.AppendLine("SET ACTION=%BATCHFILENAME%");
                sb.AppendLine("");
                sb.AppendLine("ECHO File=%FILE%");
                sb.AppendLine("ECHO Action=%Action%");
                sb.AppendLine("");
                sb.AppendLine(@"REM IF EXIST ""%FILE%"" Echo %Date%-%Time% STARTE JOB: POWERSHELL[%File%] mit Action[%Action%]>>""%BATCHLOGDEVICE%""");
                // The PowerShell helper lines are written as REM, so the script only echoes FILE
                // and ACTION and never starts the helper.
                sb.AppendLine(@"REM IF EXIST ""%FILE%"" ""C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe"" -NoProfile -File ""%FILE%"" -Action ""%ACTION%""");
                sb.AppendLine(@"REM IF EXIST ""%FILE%"" Echo %Date%-%Time% BEENDE JOB: POWERSHELL[%File%] mit Action[%Action%]>>""%BATCHLOGDEVICE%""");
                sb.AppendLine("");
                sb.AppendLine("");

                if (lsType == "postuninstall")
                {
                    sb.AppendLine("Echo %Date%-%Time% STARTE JOB: " + lsManufacturer + " " + lsProduct + " DeInstallation>>\"%BATCHLOGDEVICE%\"");
                    sb.AppendLine("start /wait \"uninstall\" \"%AppPath%Files\\Deliveries_Setup.exe\" TYPE=X");
                    sb.AppendLine("Echo %Date%-%Time% BEENDE JOB: " + lsManufacturer + " " + lsProduct + " DeInstallation>>\"%BATCHLOGDEVICE%\"");
                }
                else
                {
                    sb.AppendLine("Echo %Date%-%Time% STARTE JOB: " + lsManufacturer + " " + lsProduct + " Installation>>\"%BATCHLOGDEVICE%\"");
                    sb.AppendLine("start /wait \"install\" \"%AppPath%Files\\Deliveries_Setup.exe\" TYPE=I");
                    sb.AppendLine("Echo %Date%-%Time% BEENDE JOB: " + lsManufacturer + " " + lsProduct + " Installation>>\"%BATCHLOGDEVICE%\"");
                }
                sb.AppendLine("Echo.>>\"%BATCHLOGDEVICE%\"");
            }
            return sb.ToString();
        }

    }
}
