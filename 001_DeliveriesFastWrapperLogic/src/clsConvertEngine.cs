/*
 * Prefixes the relative file references in a deployment XML string with a subfolder, then builds
 * an INI settings file and an XML metadata document for an installation package. Command lines are
 * split into arguments by the shell's CommandLineToArgvW. CreateCustomScripts00 is the only method
 * that calls another shown here: it runs each msiexec row's parameter text through
 * CommandLineToArgs to pick out the .msi and .mst names. All members are static and share no
 * state, so each call depends only on its arguments and on the helper methods it calls.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;

namespace Deliveries.FastWrapper.Logic
{
    public partial class clsConvertEngine
    {
        /// <summary>
        /// SetLastError lets the Win32Exception thrown on failure pick up the native error code of
        /// this call.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

        /// <summary>
        /// Splits a command line the way Windows does: quoted parts stay together and their quotes
        /// are dropped. For example, /i "a b.msi" TRANSFORMS="c.mst" yields /i, a b.msi and
        /// TRANSFORMS=c.mst. With an empty string the native function returns the current
        /// executable's path as the only argument.
        /// </summary>
        public static string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            var argv = CommandLineToArgvW(commandLine, out argc);
            // A zero pointer means the native call failed; the parameterless Win32Exception reads
            // the last Win32 error recorded for it.
            if (argv == IntPtr.Zero)
                throw new Win32Exception();
            // The finally block releases the native array whether or not reading the strings
            // succeeds.
            try
            {
                var args = new string[argc];
                for (var i = 0; i < args.Length; i++)
                {
                    // The result is a block of argc pointers to UTF-16 strings, so entry i sits at
                    // byte offset i times the pointer size (8 bytes on a 64-bit process).
                    var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(p);
                }

                return args;
            }
            finally
            {
                // Only the one block returned by the native call is freed; the argument strings it
                // points to lie inside that block.
                Marshal.FreeHGlobal(argv);
            }
        }

        #region query preprocessing

        public static string ModifyDeployXMLWithNewSubfolder(string lsDeployXML, string lsNewSubFolder)
        {
            writeToLogFile("modifydeployxmlwithnewsubfolder: start");

            // Counts rounds; the log shows the count before it is incremented, so the first round
            // is logged as round 0.
            int intFound = 0;
            bool bFound;
            // Upper bound on rounds. Because the counter is incremented before the test, at most
            // 1000 rounds run and the 1001st exits through the break with bFound false.
            long maxrounds = 1000;

            do
            {
                writeToLogFile("modifydeployxmlwithnewsubfolder: round " + intFound.ToString());
                intFound++;

                if (intFound > maxrounds)
                {
                    bFound = false;
                    break;
                }

                bFound = false;

                string strTmp = FindBetween(lsDeployXML, "path=\"", "\"");
                // Values that are empty, start with %, or already start with the subfolder are
                // left alone, so a prefixed value is never prefixed twice.
                if (strTmp != "" && strTmp.StartsWith("%") == false && strTmp.StartsWith(lsNewSubFolder) == false)
                {
                    string strNew = lsNewSubFolder + strTmp;
                    // Replacing the whole attribute text, quotes included, rewrites every
                    // identical path attribute in one round without touching the same text in
                    // other attributes or elements.
                    lsDeployXML = lsDeployXML.Replace("path=\"" + strTmp + "\"", "path=\"" + strNew + "\"");
                    bFound = true;
                }

                strTmp = "";
                // The source attribute is only tried when no path attribute changed in this round.
                if (bFound == false)
                {
                    strTmp = "";
                    // Handled the same way as path: empty, %-prefixed and already-prefixed values
                    // are skipped.
                    strTmp = FindBetween(lsDeployXML, "source=\"", "\"");
                    if (strTmp != "" && strTmp.StartsWith("%") == false && strTmp.StartsWith(lsNewSubFolder) == false)
                    {
                        string strNew = lsNewSubFolder + strTmp;
                        lsDeployXML = lsDeployXML.Replace("source=\"" + strTmp + "\"", "source=\"" + strNew + "\"");
                        bFound = true;
                    }
                }

                strTmp = "";
                if (bFound == false)
                {
                    strTmp = "";

                    for (int i = 0; i < lsDeployXML.Length - "<parameter>".Length; i++)
                    {
                        strTmp = "";
                        if (lsDeployXML.Substring(i).StartsWith("<parameter>"))
                        {
                            // Takes the text after the opening tag; the next line cuts it at the
                            // first closing tag, leaving only the element's content.
                            strTmp = lsDeployXML.Substring((i + "<parameter>".Length));
                            strTmp = strTmp.Substring(0, strTmp.IndexOf("</parameter>"));
                            writeToLogFile("modifydeployxmlwithnewsubfolder: <parameter>" + strTmp + "</parameter>");

                            if (strTmp != "")
                            {
                                // The extension test ignores case, so .MSI matches as well as
                                // .msi.
                                if (strTmp.ToLower().Contains(".msi"))
                                {
                                    writeToLogFile("converting msi: " + strTmp);

                                    // Unlike the attribute checks, this tests whether the
                                    // subfolder appears anywhere in the value, not only at its
                                    // start.
                                    if (strTmp.Contains(lsNewSubFolder) == false)
                                    {
                                        // A quoted value has all its quotes removed before the
                                        // prefix is added, and the result is wrapped in one new
                                        // pair: "a.msi" becomes "Files\a.msi".
                                        if (strTmp.StartsWith("\""))
                                        {
                                            lsDeployXML = lsDeployXML.Replace("<parameter>" + strTmp + "</parameter>", "<parameter>\"" + lsNewSubFolder + strTmp.Replace("\"", "") + "\"</parameter>");
                                            bFound = true;
                                            // Breaking out of the scan after one rewrite makes the
                                            // do-while start a fresh scan over the changed XML.
                                            break;
                                        }
                                        else
                                        {
                                            // An unquoted value gets the prefix and a pair of
                                            // quotes: a.msi becomes "Files\a.msi".
                                            lsDeployXML = lsDeployXML.Replace("<parameter>" + strTmp + "</parameter>", "<parameter>\"" + lsNewSubFolder + strTmp + "\"</parameter>");
                                            bFound = true;
                                            break;
                                        }
                                    }
                                }


                                // Reached for .mst values and also for .msi values already holding
                                // the subfolder; the test ignores case, but the TRANSFORMS= checks
                                // below are case-sensitive.
                                if (strTmp.ToLower().Contains(".mst"))
                                {
                                    if (strTmp.Contains(lsNewSubFolder) == false)
                                    {
                                        if (strTmp.Contains("TRANSFORMS="))
                                        {

                                            string lsNew;

                                            // The quoted form TRANSFORMS="x.mst" keeps its quotes
                                            // around the prefixed file: TRANSFORMS="Files\x.mst".
                                            if (strTmp.StartsWith("TRANSFORMS=\""))
                                            {
                                                lsNew = strTmp.Replace("TRANSFORMS=\"", "");
                                                lsNew = lsNew.Replace("\"", "");
                                                lsDeployXML = lsDeployXML.Replace("<parameter>" + strTmp + "</parameter>", "<parameter>TRANSFORMS=\"" + lsNewSubFolder + lsNew + "\"</parameter>");
                                                bFound = true;
                                                break;
                                            }
                                            else
                                            {
                                                // The unquoted form keeps no quotes:
                                                // TRANSFORMS=x.mst becomes TRANSFORMS=Files\x.mst.
                                                lsNew = strTmp.Replace("TRANSFORMS=", "");
                                                lsDeployXML = lsDeployXML.Replace("<parameter>" + strTmp + "</parameter>", "<parameter>TRANSFORMS=" + lsNewSubFolder + lsNew + "</parameter>");
                                                bFound = true;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            bFound = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } while (bFound);

            writeToLogFile("modifydeployxmlwithnewsubfolder: end");

            return lsDeployXML;
        }

        #endregion
        #region query generating

        /// <summary>
        /// Builds the text of an INI settings file. It reads the install rows of the deploy XML,
        /// takes the MSI and transform names from their msiexec parameters, and fills the fixed
        /// template with those names and the caller's product values. Every other setting is a
        /// constant.
        /// </summary>
        public static string CreateCustomScripts00(string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsUninstallKey)
        {
            #region create ini

            System.Text.StringBuilder lsIni = new System.Text.StringBuilder();

            // The rows must have level, actiontype and param columns, which the loop below reads.
            DataTable ldtInstall = ConvertXMLToDataTable("install", lsDeployXML, false);
            DataTable ldtUninstall = ConvertXMLToDataTable("uninstall", lsDeployXML, false);

            string lsFile2execute = "";
            string lsTransforms = "";

            foreach (DataRow ldrRow in ldtInstall.Rows)
            {
                // create indent based on level
                string lsIndent = "";
                // Two spaces per level above 1: level 3 gives four spaces, and level 1 or lower
                // gives an empty indent. A level that is not numeric makes Convert.ToInt32 throw,
                // and that exception is not caught.
                for (int i = 1; i < Convert.ToInt32(ldrRow["level"].ToString()); i++)
                {
                    lsIndent = lsIndent + "  ";
                }

                // The action type is lowercased, so MsiExec and msiexec both reach the msiexec
                // case.
                string strActionType = ldrRow["actiontype"].ToString().ToLower();
                switch (strActionType)
                {
                    // Rows that launch a process add nothing to the INI.
                    case "launchprocess":
                        break;

                    case "msiexec":
                        // iterate parameters
                        // msiexec

                        try
                        {
                            // Splitting with the Windows rules removes the quotes around
                            // arguments, so the tests below see bare file names.
                            string[] lsaParams = clsConvertEngine.CommandLineToArgs(ldrRow["param"].ToString());

                            foreach (string lsParam in lsaParams)
                            {
                                // Any argument containing .msi (case ignored) overwrites the
                                // earlier one, so the last match across all msiexec rows wins.
                                if (lsParam.ToLower().Contains(".msi"))
                                    lsFile2execute = lsParam;

                                if (lsParam.ToLower().Contains(".mst"))
                                {
                                    // As with the MSI, the last .mst argument wins. Its
                                    // TRANSFORMS= or TRANSFORMS = prefix and any quotes are
                                    // removed, so TRANSFORMS="b.mst" ends up as b.mst.
                                    lsTransforms = lsParam;
                                    lsTransforms = lsTransforms.Replace("TRANSFORMS=", "");
                                    lsTransforms = lsTransforms.Replace("TRANSFORMS =", "");
                                    lsTransforms = lsTransforms.Replace("\"", "");
                                }

                                if (lsParam.ToLower().Contains(".msp"))
                                {
                                    lsParam.Replace("\"", "");
                                }
                            }
                        }
                        catch
                        {
                        }
                        // An exception while splitting or reading a row is swallowed, and the
                        // names found in earlier rows are kept.
                        break;
                }
            }

            // The header comments explain the numbered markers; each key further down is preceded
            // by the same number, for example ;0002 before File2Execute.
            lsIni.AppendLine(";------------------------------------------------------------");
            lsIni.AppendLine(";File:		spf_Setup.ini");
            lsIni.AppendLine(";Purpose:	Settings File for Setup_automated.vbs");
            lsIni.AppendLine(";------------------------------------------------------------");
            lsIni.AppendLine(";Author:	Valsarix GmbH");
            // Only the current year is written, so the output changes only when the year changes.
            lsIni.AppendLine(";Date:		" + System.DateTime.Now.Year);
            lsIni.AppendLine(";------------------------------------------------------------");
            lsIni.AppendLine("; NOTE: Lines starting with semicolon(;) will be ignored !");
            lsIni.AppendLine(";------------------------------------------------------------");
            lsIni.AppendLine(";Description:");
            lsIni.AppendLine(";");
            lsIni.AppendLine(";Section 1");
            lsIni.AppendLine(";0001 is the executable an MSI? (Values 'Y' or 'N')");
            lsIni.AppendLine(";0002 Name of the executable");
            lsIni.AppendLine(";0003 Arguments for the executable");
            lsIni.AppendLine(";0004 Filenames of the TRANSFORMS for an .MSI (if you have more than one file you have to separate it via ';')");
            lsIni.AppendLine(";00041 Filenames of patches for an .MSI (if you have more than one file you have to separate it via ';')");
            lsIni.AppendLine(";0005 User Interface Mode for an .MSI. Please refer to the Windows Installer SDK under \"Command Line Options\"");
            lsIni.AppendLine(";0006 Properties to set for an .MSI via Command Line");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 2");
            lsIni.AppendLine(";0007 ProductCode (if it is a .MSI)");
            lsIni.AppendLine(";0008 Product Name");
            lsIni.AppendLine(";0009 Product Version");
            lsIni.AppendLine(";0010 Fabrikam Oder Number, which you can easily refer to an order made");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 3");
            lsIni.AppendLine(";0011 ProductCode's of previous .MSI Packages to uninstall before installing the product");
            lsIni.AppendLine(";0012 Uninstall commands for previous Legacy Installations to uninstall before installing the Product");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 4");
            lsIni.AppendLine(";0013 Should the Inventory Registry Keys be written via the VBSkript? (Value 'Y' or 'N'). If the Value is set to 'N' the Inventory Keys must be written via the installation routine (normally the .MSI)");
            lsIni.AppendLine(";0014 Root Key for the Inventory Keys to be written");
            lsIni.AppendLine(";0015 Key for Inventory in the Registry under the choosen Root Key");
            lsIni.AppendLine(";0016 expectet Return Codes by success of the installation");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 5");
            lsIni.AppendLine(";0017 Path to the Logfile");
            lsIni.AppendLine(";0018 Logging Options for an .MSI. Please refer to the Windows Installer SDK under \"Command Line Options\"");
            lsIni.AppendLine(";0019 Prefix for the installation logfile");
            lsIni.AppendLine(";0020 Prefix for the deinstallation logfile");
            lsIni.AppendLine(";0021 Name of the Logfile");
            lsIni.AppendLine(";0022 Suffix for the installation logfile");
            lsIni.AppendLine(";0023 Suffix for the deinstallation logfile");
            lsIni.AppendLine(";0024 Extension for the logfile");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 6");
            lsIni.AppendLine(";0025 Header of Message that the spf_Setup.ini exists");
            lsIni.AppendLine(";0026 Header of Message that the installation was aborted");
            lsIni.AppendLine(";0027 Header of Message that the Registry Key defined in the .ini already exists");
            lsIni.AppendLine(";0028 Header of Message that the spf_Setup.ini does not exist");
            lsIni.AppendLine(";0029 Header of Message that the Registry Key defined in the .ini does not exist");
            lsIni.AppendLine(";0030 Header of Message that the installation failed");
            lsIni.AppendLine(";0031 Header of Message that a running process was detected an the user cancelled the installation");
            lsIni.AppendLine(";0032 Header of Message that it was successfully uninstalled");
            lsIni.AppendLine(";0033 Header of Message that it was successfully installed");
            lsIni.AppendLine(";0034 Header of Message that it was multiple times tried to install and it failed");
            lsIni.AppendLine(";0035 Header of Message with the ErrorCode");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 1 ------------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("[FileExecution]");
            lsIni.AppendLine(";0001");
            // The INI always declares an MSI installer, whatever the install rows contain.
            lsIni.AppendLine("IsFileAnMSI=Y");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0002");
            // Empty when no msiexec argument contained .msi.
            lsIni.AppendLine("File2Execute=" + lsFile2execute);
            lsIni.AppendLine("");
            lsIni.AppendLine(";0003");
            lsIni.AppendLine("SetupArguments=");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0004");
            lsIni.AppendLine("TRANSFORMS=" + lsTransforms);
            lsIni.AppendLine("");
            lsIni.AppendLine(";00041");
            lsIni.AppendLine("PATCH=");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0005");
            // msiexec basic user interface mode.
            lsIni.AppendLine("UIMode=/qb-!");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0006");
            lsIni.AppendLine("Properties=");
            lsIni.AppendLine(";End Section 1 --------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 2 ------------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("[Product]");
            lsIni.AppendLine(";0007");
            // The uninstall key passed in is written as the product code.
            lsIni.AppendLine("ProductCode=" + lsUninstallKey);
            lsIni.AppendLine("");
            lsIni.AppendLine(";0008");
            // Manufacturer, product and version joined with single spaces; the log file name below
            // uses the same text.
            lsIni.AppendLine("ProductName=" + lsManufacturer + " " + lsProduct + " " + lsVersion);
            lsIni.AppendLine("");
            lsIni.AppendLine(";0009");
            lsIni.AppendLine("ProductVersion=" + lsReleaseName);
            lsIni.AppendLine("");
            lsIni.AppendLine(";0010");
            lsIni.AppendLine("SSPF_Puid=");
            lsIni.AppendLine(";End Section 2 --------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 3 ------------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("[UNINSTALL]");
            lsIni.AppendLine(";0011");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0012");
            lsIni.AppendLine("UninstallCommands=");
            lsIni.AppendLine(";End Section 3 --------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 4 ------------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("[Global]");
            lsIni.AppendLine(";0013");
            lsIni.AppendLine("WriteInventoryKeys=N");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0014");
            lsIni.AppendLine("InventoryKeyRoot=HKEY_LOCAL_MACHINE");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0015");
            lsIni.AppendLine("InventoryKeys=Software\\Valsarix\\InstalledSoftware\\");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0016");
            // 0 and 3010 are the Windows Installer codes for success and for success with a reboot
            // required.
            lsIni.AppendLine("SuccessCodes=0;3010");
            lsIni.AppendLine(";End Section 4 --------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 5 ------------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("[Logging]");
            lsIni.AppendLine(";0017");
            lsIni.AppendLine("Path=C:\\Windows\\Maintenance\\logfiles\\Applications\\");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0018");
            // Verbose logging of all information, in msiexec log option syntax.
            lsIni.AppendLine("Type=*v");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0019");
            lsIni.AppendLine("InstallLogPrefix=");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0020");
            lsIni.AppendLine("UninstLogPrefix=");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0021");
            // Spaces become underscores: Foo Bar 2.0 gives Foo_Bar_2.0.
            lsIni.AppendLine("LogFileName=" + ((lsManufacturer + " " + lsProduct + " " + lsVersion).Replace(" ", "_")));
            lsIni.AppendLine("");
            lsIni.AppendLine(";0022");
            lsIni.AppendLine("InstallLogSuffix=_Inst");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0023");
            lsIni.AppendLine("UninstLogSuffix=_Rem");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0024");
            lsIni.AppendLine("LogExtension=.log");
            lsIni.AppendLine(";End Section 5 --------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine(";Section 6 ------------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("[LogEventMessages]");
            lsIni.AppendLine(";0025");
            // Each message value is wrapped in literal double quotes and begins with a semicolon.
            lsIni.AppendLine("LogEventMsg1=\"; file exists (spf_Setup.ini): \"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0026");
            lsIni.AppendLine("LogEventMsg2=\"; installation aborted!\"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0027");
            lsIni.AppendLine("LogEventMsg3=\"; regkey exists (spf_Setup.ini): \"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0028");
            lsIni.AppendLine("LogEventMsg4=\"; file does NOT exist (spf_Setup.ini): \"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0029");
            lsIni.AppendLine("LogEventMsg5=\"; regkey does NOT exist (spf_Setup.ini): \"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0030");
            lsIni.AppendLine("LogEventMsg6=\"; Failed to install \"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0031");
            lsIni.AppendLine("LogEventMsg7=\"; Running Processes detected (User cancelled) !\"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0032");
            lsIni.AppendLine("LogEventMsg8=\"; Successfully uninstalled \"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0033");
            lsIni.AppendLine("LogEventMsg9=\"; Successfully installed \"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0034");
            lsIni.AppendLine("LogEventMsg10=\"; Failed multiple times to install \"");
            lsIni.AppendLine("");
            lsIni.AppendLine(";0035");
            lsIni.AppendLine("LogEventMsg11=\"; ErrorCode: \"");
            lsIni.AppendLine(";End Section 6 --------------------------------------------------------------------------------------------------------------------------------------");
            lsIni.AppendLine("");
            lsIni.AppendLine("");
            lsIni.AppendLine("");

            #endregion
            #region return content

            return lsIni.ToString();

            #endregion
        }

        /// <summary>
        /// Builds an XML metadata document describing the package. The caller's product values fill
        /// the elements, and the install, uninstall and repair commands and the result codes are
        /// fixed.
        /// </summary>
        public static string CreateCustomScripts02(string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsUninstallKey,
            string lsLanguages, string lsArchitectures, string lsDescription)
        {
            #region create ini

            System.Text.StringBuilder lsAppsWrap = new System.Text.StringBuilder();

            // The document is assembled as text; the values are inserted exactly as given.
            lsAppsWrap.AppendLine("<?xml version=\"1.0\" standalone=\"yes\"?>");
            lsAppsWrap.AppendLine("<metainfo>");
            lsAppsWrap.AppendLine("  <software>");
            lsAppsWrap.AppendLine("    <Product>" + lsProduct + "</Product>");
            lsAppsWrap.AppendLine("    <Manufacturer>" + lsManufacturer + "</Manufacturer>");
            lsAppsWrap.AppendLine("    <Version>" + lsVersion + "</Version>");
            lsAppsWrap.AppendLine("    <Release>" + lsReleaseName + "</Release>");
            // A new GUID is generated on every call, so two calls with the same arguments return
            // different documents.
            lsAppsWrap.AppendLine("    <AssetId>" + System.Guid.NewGuid().ToString() + "</AssetId>");
            // Release and InternalVersion both carry the release name.
            lsAppsWrap.AppendLine("    <InternalVersion>" + lsReleaseName + "</InternalVersion>");
            // Languages and Architectures are fixed texts.
            lsAppsWrap.AppendLine("    <Languages>de;fr</Languages>");
            lsAppsWrap.AppendLine("    <Architectures>x86</Architectures>");
            // The non-greedy pattern removes each tag on its own: <b>Text</b> gives Text. Because
            // . does not match a newline, a tag that spans lines is kept.
            lsAppsWrap.AppendLine("    <Description>" + System.Text.RegularExpressions.Regex.Replace(lsDescription, @"<.*?>", string.Empty) + "</Description>");
            // The three commands differ only in the type flag: i for install, x for uninstall, r
            // for repair.
            lsAppsWrap.AppendLine("    <CommandInstall>deliveries_setup.exe type=i</CommandInstall>");
            lsAppsWrap.AppendLine("    <CommandUninstall>deliveries_setup.exe type=x</CommandUninstall>");
            lsAppsWrap.AppendLine("    <CommandRepair>deliveries_setup.exe type=r</CommandRepair>");
            // The uninstall key is also what the detection entry checks for.
            lsAppsWrap.AppendLine("    <DetectionKey>" + lsUninstallKey + "</DetectionKey>");
            lsAppsWrap.AppendLine("    <SuccessCodes>0;3010</SuccessCodes>");
            lsAppsWrap.AppendLine("    <RetryCodes>1066</RetryCodes>");
            lsAppsWrap.AppendLine("  </software>");
            lsAppsWrap.AppendLine("</metainfo>");

            #endregion
            #region return content

            return lsAppsWrap.ToString();

            #endregion
        }

        #endregion
    }
}
