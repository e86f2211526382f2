/*
 * Builds the full text of a PowerShell deployment script for one software package and returns it
 * as one string. A single method appends the script line by line to a StringBuilder. First come a
 * header and configuration functions filled from the manufacturer, product, release and
 * architecture arguments. Next comes a setup-job list made from the install and uninstall sections
 * of the deployment XML, with fixed shortcut and registry jobs around them. Last comes a fixed
 * runtime that checks, installs, removes, describes or exports the package. Everything appended
 * between the opening of Get-SetupJobs and its closing braces lands inside that function's else
 * block, including whatever the helper adds.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using System.Web;

namespace Deliveries.FastWrapper.Logic
{
    public partial class clsConvertEngine
    {
        #region --- Methods ---

        /// <summary>
        /// Produces the script for one package without running anything. lsManufacturer and
        /// lsProduct appear in the header and, with spaces removed, as the Vendor and Product keys.
        /// lsReleaseName becomes the Version key that feeds the package ID, while lsVersion only
        /// shows in the header comment. lsArchitectures goes into a commented-out line.
        /// lsUninstallKey is passed to the helper for both the install pass and the uninstall pass.
        /// </summary>
        public static string CreateCustomScripts01(string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsUninstallKey, string lsArchitectures, DataTable loParameterTable)
        {
            //---------------------------------------------------------------------------
            // initialization:
            //---------------------------------------------------------------------------
            StringBuilder lsVbpCode = new StringBuilder();

            #region Header
            // The comment header names the package and stamps both creation and change date with
            // today's local date as yyyy-MM-dd. Two builds on different days therefore differ in
            // these lines even when every input is the same.
            lsVbpCode.AppendLine("# * Fabrikam Holding");
            lsVbpCode.AppendLine("# *");
            // Worked example: manufacturer "My Vendor", product "Text Editor" and version "10.2"
            // give the header line "# * My Vendor Text Editor 10.2.x". The spaces are kept here,
            // unlike in the Package hash below.
            lsVbpCode.AppendLine("# * " + lsManufacturer + " " + lsProduct + " " + lsVersion + ".x");
            lsVbpCode.AppendLine("# *");
            lsVbpCode.AppendLine("# *		");
            lsVbpCode.AppendLine("# * Author:			Package Shop");
            lsVbpCode.AppendLine("# * Creation date:	" + DateTime.Now.ToString("yyyy-MM-dd"));
            lsVbpCode.AppendLine("# * Changed by:\t\tExample Packaging Ltd Jane Doe");
            lsVbpCode.AppendLine("# * Change date:	" + DateTime.Now.ToString("yyyy-MM-dd"));
            lsVbpCode.AppendLine("# * Change reason:	unknown");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * Usage:");
            lsVbpCode.AppendLine("# * _FABRIKAM_Setup_Package.ps1 { install | remove | check | reinstall* | repair* } [-f]* [-l LogFile]*");
            lsVbpCode.AppendLine("# * _FABRIKAM_Setup_Package.ps1 { info | summary* | help }");
            lsVbpCode.AppendLine("# * _FABRIKAM_Setup_Package.ps1 exportxml Output-Filename");
            lsVbpCode.AppendLine("# * (* not implemented yet)");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            // $VERSION is the version of the generated script template, not of the packaged
            // software. The runtime prints it in the start banner and in the info output.
            lsVbpCode.AppendLine("$VERSION = '0.20120808+.0' # version of this script");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * package settings:");
            // Get-PackageConfiguration takes the whole Package hash from an imported XML
            // configuration when one exists, and then ignores the inline defaults entirely. The
            // emitted "}}}" closes the hash literal, the else branch and the function, so the
            // three opening braces must stay matched if lines are added.
            lsVbpCode.AppendLine("function Get-PackageConfiguration {");
            lsVbpCode.AppendLine("if ($global:ExternalConfiguration.Package) { $global:Package = $global:ExternalConfiguration.Package } else {");
            lsVbpCode.AppendLine("$global:Package = @{");
            // Spaces are stripped from vendor and product before they go into the script, so "My
            // Vendor" becomes "MyVendor". The runtime strips whitespace again when it builds the
            // ID, which leaves values already free of spaces unchanged.
            lsVbpCode.AppendLine("	Vendor =		\"" + lsManufacturer.Replace(" ","") + "\";			# e.g. \"Adobe\" (mandatory)");
            lsVbpCode.AppendLine("	Product =		\"" + lsProduct.Replace(" ", "") + "\";				# e.g. \"Reader\" (mandatory)");
            // The Version key comes from the release name, not from lsVersion. For example,
            // release name "10" makes Version "10", and that value becomes the third segment of
            // the package ID.
            lsVbpCode.AppendLine("	Version =		\"" + lsReleaseName + "\";		# e.g. \"10\" (mandatory)");
            // This line is emitted with a leading '#', so the architecture argument appears only
            // as a comment. $Package then has no Architecture key: the package ID gets no
            // architecture segment, and the result messages print an empty architecture unless
            // someone edits the script.
            lsVbpCode.AppendLine("	#Architecture =	\"" + lsArchitectures + "\";	# \"x86\" or \"x64\" (optional)");
            // Release is fixed to "001" for every generated script and forms the last segment of
            // the package ID.
            lsVbpCode.AppendLine("	Release =		\"001\";				# e.g. \"001\" (mandatory)");
            lsVbpCode.AppendLine("	#LogFile =		\"<LogFile>\";		# alternative LogFile - this will override $OS[\"LogFile\"];");
            lsVbpCode.AppendLine("\t\t\t\t\t\t\t\t\t\t#  but parameter -L will override this again (optional)");
            lsVbpCode.AppendLine("	#IDOverride =	\"<SpecialID>\";		# overrides the autogenerated ID (Vendor_Product_Version[_Architecture]_Release)");
            lsVbpCode.AppendLine("\t\t\t\t\t\t\t\t\t\t#  (optional)");
            lsVbpCode.AppendLine("	#Reboot = 		$true				# Enforce reboot after installation process");
            lsVbpCode.AppendLine("\t\t\t\t\t\t\t\t\t\t#  (in real this script does never do a reboot -");
            lsVbpCode.AppendLine("\t\t\t\t\t\t\t\t\t\t#   instead it returns the errorcode 3010 at its end)");
            lsVbpCode.AppendLine("}}}");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * organization settings:");
            // Get-OrganizationConfiguration follows the same override pattern as the package
            // function. Name is printed in the start banner, and the other keys are referenced by
            // the ARP examples for help link and telephone.
            lsVbpCode.AppendLine("function Get-OrganizationConfiguration {");
            lsVbpCode.AppendLine("if ($global:ExternalConfiguration.Organization) { $global:Organization = $global:ExternalConfiguration.Organization } else {");
            lsVbpCode.AppendLine("$global:Organization = @{");
            lsVbpCode.AppendLine("\tName = 'FABRIKAM';\t\t\t\t\t\t\t# the name of your organization (mandatory)");
            lsVbpCode.AppendLine("\tMail = 'servicedesk@fabrikam.example';\t# servicedesk/hotline email adress of your organization (mandatory for ARP)");
            lsVbpCode.AppendLine("\tServiceTelephone = '5555';\t\t\t\t# servicedesk/hotline telephon number of your organization (mandatory for ARP)");
            lsVbpCode.AppendLine("\tTag = 'FABRIKAM';\t\t\t\t\t\t\t# a short tag of your organization name (mandatory)");
            lsVbpCode.AppendLine("}}}");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * operating system presets");
            // Get-OSConfiguration evaluates its LogFile expression when the function is called.
            // That expression reads $Package["ID"], so the main flow must call this function only
            // after the ID has been generated. With ID "MyVendor_TextEditor_10_001" the default
            // log becomes "<LocalLogPath>\MyVendor_TextEditor_10_001.log".
            lsVbpCode.AppendLine("function Get-OSConfiguration {");
            lsVbpCode.AppendLine("if ($global:ExternalConfiguration.OS) { $global:OS = $global:ExternalConfiguration.OS } else {");
            lsVbpCode.AppendLine("$global:OS = @{");
            lsVbpCode.AppendLine("\tLogFile = \"${env:LocalLogPath}\\\" + $Package[\"ID\"] + \".log\"\t# global definition for LogFile; but parameter -L will override this");
            // The three msiexec switches are kept as an array. The install and uninstall code
            // casts it with [String], which joins the elements with spaces into one argument "/qn
            // REBOOT=ReallySuppress ALLUSERS=1".
            lsVbpCode.AppendLine("\tMSIExecDefaultParameters = @(\"/qn\", \"REBOOT=ReallySuppress\", \"ALLUSERS=1\")\t# default arguments for msiexec");
            lsVbpCode.AppendLine("}}}");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * setup definition");
            // Get-SetupJobs opens the function and its else branch, then starts an empty local
            // $Setup array. Every setup block appended below is added to it with "+=". When an
            // imported configuration carries a Setup list, none of these blocks is evaluated.
            lsVbpCode.AppendLine("function Get-SetupJobs {");
            lsVbpCode.AppendLine("if ($global:ExternalConfiguration.Setup) { $global:Setup = $global:ExternalConfiguration.Setup } else {");
            lsVbpCode.AppendLine("$Setup = @(); # do not touch this!");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");

            // The deployment XML is read twice, once per section name, and both tables are ready
            // before any job text is written. Each table is later handed to the job helper along
            // with the matching section name.
            DataTable loGetMyInstallScript = ConvertXMLToDataTable("install", lsDeployXML, false);
            DataTable loGetMyUninstallScript = ConvertXMLToDataTable("uninstall", lsDeployXML, false);


            #region Install?
            // This first job runs the shortcut tool with action=capture before any package job. It
            // has no Path, so Run-Install resolves it to "$SourcePath\MoveShortcuts.exe", and the
            // tool must sit next to the script. It has no UninstallName, so Run-Uninstall skips
            // it.
            lsVbpCode.AppendLine("# CaptureShortcuts");
            lsVbpCode.AppendLine("$Setup += @{");
            lsVbpCode.AppendLine("	Type = \"exe\";");
            lsVbpCode.AppendLine("	Name = \"MoveShortcuts.exe\";");
            lsVbpCode.AppendLine("	Parameters = @(");
            lsVbpCode.AppendLine("	\"action=capture\");" );
            lsVbpCode.AppendLine("}" );
            
            // The install-section jobs are placed between the capture job and the move job. This
            // ordering lets the shortcut tool see the Start menu state both before and after the
            // package's own installers run.
            GetMyPowershellScript(ref lsVbpCode, ref loGetMyInstallScript, "install", lsUninstallKey);

            lsVbpCode.AppendLine("# MoveShortcuts");
            // $StartMenuPath is assigned when Get-SetupJobs runs and is concatenated into the
            // parameter at once, so the block stores the finished text, e.g. action=moveshortcuts
            // target="C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Applications". Single
            // quotes in the emitted code keep the inner double quotes literal, so the target stays
            // quoted as one argument.
            lsVbpCode.AppendLine("$StartMenuPath=\"${env:ProgramData}\\Microsoft\\Windows\\Start Menu\\Programs\\Applications\"");
            lsVbpCode.AppendLine("$Setup += @{");
            lsVbpCode.AppendLine("	Type = \"exe\";");
            lsVbpCode.AppendLine("	Name = \"MoveShortcuts.exe\";");
            lsVbpCode.AppendLine("	Parameters = @(");
            lsVbpCode.AppendLine("	'action=moveshortcuts target=\"' + $StartMenuPath + '\"');");
            lsVbpCode.AppendLine("}");
            // The cleanup block has only UninstallName and UninstallParameters. Run-Install skips
            // it because Name is empty. In Run-Uninstall's reversed order it runs after the
            // uninstall-section jobs that are appended further down.
            lsVbpCode.AppendLine("# RemoveShortcuts");
            lsVbpCode.AppendLine("$Setup += @{");
            lsVbpCode.AppendLine("	Type = \"exe\";");
            lsVbpCode.AppendLine("	UninstallName = \"MoveShortcuts.exe\";");
            lsVbpCode.AppendLine("	UninstallParameters = @(");
            lsVbpCode.AppendLine("	\"action=cleanup\");" );
            lsVbpCode.AppendLine("}");

            #endregion

            #region Uninstall
            // The uninstall jobs are appended after all install-related blocks. Because
            // Run-Uninstall reverses the list, removal runs in this order: the InstallDate
            // registry block first, then these jobs from last to first, then the cleanup action.
            // The move block, the install-section blocks and the capture block are skipped at
            // removal when they carry no uninstall settings.
            GetMyPowershellScript(ref lsVbpCode, ref loGetMyUninstallScript, "uninstall", lsUninstallKey);



            #endregion

            // The final block writes the InstallDate value under HKLM:\Software\_SW-Delivery\<ID>.
            // At install it is reached only when no earlier job broke the loop, so the value marks
            // a completed run. At removal it is processed first, and the value and then the empty
            // key are deleted.
            lsVbpCode.AppendLine("# Last action: register installation:");
            lsVbpCode.AppendLine("$Setup += @{");
            lsVbpCode.AppendLine("	Type = \"reg\";" );
            lsVbpCode.AppendLine("	Path = \"HKLM:\\Software\\_SW-Delivery\\\" + $Package[\"ID\"];");
            lsVbpCode.AppendLine("	Value = \"InstallDate\";" );
            // Data is a PowerShell expression, so the timestamp is taken when Get-SetupJobs runs
            // at script start, not when this C# code builds the text. The "zz" part appends the
            // UTC offset in hours.
            lsVbpCode.AppendLine("	Data = (get-date -Format \"yyyy-MM-dd HH:mm:ss zz\").ToString();" );
            lsVbpCode.AppendLine("	ValueType = \"String\";");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");

            // The examples are emitted with every line commented out, so they add no jobs. They
            // document the keys that Run-Install, Run-Uninstall and Test-Setup actually read.
            lsVbpCode.AppendLine("# --------------------------------------------------------------------------------------------------");
            lsVbpCode.AppendLine("# * Examples and documentation for setup definition");
            lsVbpCode.AppendLine("# * please only copy from examples instead of modifying them - so later revisitors have a chance to get them...");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * single setup block with all possible options:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("# * generic:");
            lsVbpCode.AppendLine("#	Type = \"<TYPE>\";				# type \"msi\", \"msp\", \"msu\", \"exe\", \"ps\" or \"reg\" (mandatory)");
            lsVbpCode.AppendLine("#	Architecture = \"<Architecture>\";# defines the architecture for which only this block have to proceed");
            lsVbpCode.AppendLine("#									#  (optional: Standard is unset, valid values: x86, x64)");
            lsVbpCode.AppendLine("#	Features = @(\"Feature1\", ...);	# list of msi-features to be installed/removed (only msi, optional)");
            lsVbpCode.AppendLine("#	GUID = \"<GUID>\";				# msi-ProductCode (only msi, mandatory)");
            lsVbpCode.AppendLine("#	LogFile = \"${env:LocalLogPath}\\\" + $Package[\"ID\"] + \".setup.log\";");
            lsVbpCode.AppendLine("#									# log file for directly supported setup types (msi/msp/msu, optional)");
            lsVbpCode.AppendLine("#	Properties = @(\"PROP1=x\", ...);	# list of additional msi-properties (only msi, optional)");
            lsVbpCode.AppendLine("#	WindowStyle = \"<Style>\";		# state of the windows used for the process");
            lsVbpCode.AppendLine("#									# (only msi/msp/exe, optional: Standard \"Normal\",");
            lsVbpCode.AppendLine("#									#  valid values: Normal, Hidden, Minimized, Maximized)");
            lsVbpCode.AppendLine("#");
            lsVbpCode.AppendLine("# * installation:");
            lsVbpCode.AppendLine("#	Name = \"<SETUP>\";				# msi, msp, msu, executable or ps-command");
            lsVbpCode.AppendLine("#									#  (only msi/msp/msu/exe/ps, optional: installation action will be skipped if not set)");
            lsVbpCode.AppendLine("#	Parameters = @(\"<PAR1>\", ...);	# parameters for executable or ps-command (only exe/ps, optional)");
            lsVbpCode.AppendLine("#\tPath = \"<PATH>\";\t\t\t\t# installation source path (only msi/msp/exe, optional: Standard $SourcePath) or");
            lsVbpCode.AppendLine("#									#  path to registry key (only reg, mandatory)");
            lsVbpCode.AppendLine("#	Transforms = \"<MST>\";			# msi-transforms file relative to Path (only msi/msp, optional)");
            lsVbpCode.AppendLine("#	AcceptExitCodes = @(0, 5, ...);	# list of accepted return codes at installation (optional)");
            lsVbpCode.AppendLine("#");
            lsVbpCode.AppendLine("# * uninstallation:");
            lsVbpCode.AppendLine("#	UninstallName = \"<SETUP>\";					# executable or ps-command");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t\t\t\t\t#  (only exe/ps, optional: uninstallation action will be skipped if not set)");
            lsVbpCode.AppendLine("#	UninstallParameters = @(\"<PAR1>\", ...);		# parameters to executable or ps-command (only exe/ps, optional)");
            lsVbpCode.AppendLine("#	UninstallPath = \"<PATH>\";					# uninstallation source path (only exe, optional: Standard $SourcePath)");
            lsVbpCode.AppendLine("#	UninstallAcceptExitCodes = @(0, 5, ...);	# list of accepted return codes at uninstallation (optional)");
            lsVbpCode.AppendLine("#");
            lsVbpCode.AppendLine("# * ARP:");
            lsVbpCode.AppendLine("#\tARPID = \"<Uninstall-ID in Registry>\";\t# key name of registry uninstall entry");
            lsVbpCode.AppendLine("#											#  (optional; but mandatory if any ARP setting is used)");
            lsVbpCode.AppendLine("#\tARPWow6432Node = $false;\t\t\t\t# ARP entry below Wow6432Node? (optional, default $false, only on x64 OS)");
            lsVbpCode.AppendLine("#	ARPName = [String]$Package[\"Product\",\"Version\",\"Architecture\"];		# ProductName (optional)");
            lsVbpCode.AppendLine("#	ARPPublisher = $Package[\"Vendor\"];		# ProductVendor/ProductPublisher (optional)");
            lsVbpCode.AppendLine("#	ARPVersion = $Package[\"Version\"];		# ProductVersion (optional)");
            lsVbpCode.AppendLine("#	ARPIcon = \"${env:ProgramFiles}\\Vendor\\Product\\program.exe,0\";	# ARPPRODUCTICON (optional)");
            lsVbpCode.AppendLine("#\tARPUninstallString = \"${env:ProgramFiles}\\V\\P\\uninstall.exe\";\t# sets the uninstall command;");
            lsVbpCode.AppendLine("#											# if its neither given nor existent in registry, a messagebox command will be");
            lsVbpCode.AppendLine("#											# placed and all ARPNo* will be set to true (optional)");
            lsVbpCode.AppendLine("#\tARPContact = \"IT-Servicedesk\";\t\t\t# ARPCONTACT (optional)");
            lsVbpCode.AppendLine("#	ARPComments = \"Repackaging/Customization for \" + $Organization[\"Name\"];		# ARPCOMMENTS (optional)");
            lsVbpCode.AppendLine("#	ARPHelpLink = \"mailto:\" + $Organization[\"Mail\"];		# ARPHELPLINK (optional)");
            lsVbpCode.AppendLine("#	ARPHelpTelephone = $Organization[\"ServiceTelephone\"];	# ARPHELPTELEPHONE (optional)");
            lsVbpCode.AppendLine("#\tARPNoModify = $true;\t\t\t\t\t# ARPNOMODIFY (optional)");
            lsVbpCode.AppendLine("#\tARPNoRemove = $false;\t\t\t\t\t# ARPNOREMOVE (optional)");
            lsVbpCode.AppendLine("#\tARPNoRepair = $true;\t\t\t\t\t# ARPNOREPAIR (optional)");
            lsVbpCode.AppendLine("#\tARPSystemComponent = $false;\t\t\t# ARPSYSTEMCOMPONENT (optional)");
            lsVbpCode.AppendLine("#\tRemoveARPURLUpdateInfo = $true;\t\t\t# remove ARPURLUPDATEINFO  (optional)");
            lsVbpCode.AppendLine("#\tUninstallARP = $false;\t\t\t\t\t# remove whole ARP key at uninstallation (optional)");
            lsVbpCode.AppendLine("#");
            lsVbpCode.AppendLine("# * registry:");
            lsVbpCode.AppendLine("#\tValue = \"ProductName\";\t\t# registry value (only reg, mandatory)");
            lsVbpCode.AppendLine("#\tData = [String]$Package[\"Product\",\"Version\",\"Architecture\"];\t# registry data (only reg, mandatory)");
            lsVbpCode.AppendLine("#\tValueType = \"String\";\t\t# registry data type (only reg, optional: Standard \"String\",");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#  valid values: String, ExpandString, DWord, MultiString, QWord, Binary)");
            lsVbpCode.AppendLine("#");
            lsVbpCode.AppendLine("# * check installation:");
            // These check keys are what Test-Setup evaluates. A check runs only when the block
            // also has a Name, so uninstall-only blocks are never checked.
            lsVbpCode.AppendLine("#\tCheckType = \"<Type>\"\t\t# type of check: \"file\", \"registry\", \"uninstall\", or \"execute\" (optional)");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#  description:");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   execute: test a exitcode of an script or binary");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   file: test a file existence, size, version or date");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   registry: test a registry key/value existence or data");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   uninstall: test a ARP entry existence or version");
            lsVbpCode.AppendLine("#\tCheckCondition = \"<COND>\"\t# condition for check (mandatory if CheckType is set)");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#  description:");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   equals: equals CheckPaths data with CheckValue? (only for registry)");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   exitcode_{eq|lt|le|gt|ge}: is exitcode eq/lt/le/gt/ge CheckValue? (only for execute)");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   {c|m|a}date_{eq|lt|le|gt|ge}: is files creation/modification/access date eq/lt/le/gt/ge CheckValue? (only for file)");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   exists: does file/registry key/registry value/ARP entry in CheckPath exists? (only for file, registry and uninstall)");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   size_{eq|lt|le|gt|ge}: is file size eq/lt/le/gt/ge CheckValue? (only for file)");
            lsVbpCode.AppendLine("#\t\t\t\t\t\t\t\t#   version_{eq|lt|le|gt|ge}: is file version/ARP entry version eq/lt/le/gt/ge CheckValue? (only for file and uninstall)");
            lsVbpCode.AppendLine("#\tCheckPath = \"<OBJECT>\"\t\t# object of the test: file path, registry key or value, executable path or ARP DisplayName");
            lsVbpCode.AppendLine("#\tCheckValue = \"<DATA>\"\t\t# data to test for: registry data, exitcode, date in ISO8601, size in bytes or version number");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * MSI example with TRANSFORMS:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"msi\";");
            lsVbpCode.AppendLine("#	Name = \"setupA.msi\";");
            lsVbpCode.AppendLine("#	Transforms = \"setupA.mst\";");
            lsVbpCode.AppendLine("#	GUID = \"{11111111-1111-1111-1111-111111111111}\";");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * MSI example without TRANSFORMS:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"msi\";");
            lsVbpCode.AppendLine("#	Name = \"setupB.msi\";");
            lsVbpCode.AppendLine("#	GUID = \"{00000000-0000-0000-0000-000000000000}\";");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * MSP example:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"msp\";");
            lsVbpCode.AppendLine("#	Name = \"update.msp\";");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * MSU example:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"msu\";");
            lsVbpCode.AppendLine("#	Name = \"update.msu\";");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * Executable setup example with uninstallation from source directory:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"exe\";");
            lsVbpCode.AppendLine("#	Name = \"setupC.exe\";");
            lsVbpCode.AppendLine("#	Parameters = @(\"/SILENT\");");
            lsVbpCode.AppendLine("#	UninstallName = \"setupC.exe\";");
            lsVbpCode.AppendLine("#	UninstallParameters = @(\"/SILENT\", \"/REMOVE\");");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * Executable setup example with uninstallation from target directory:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"exe\";");
            lsVbpCode.AppendLine("#	Name = \"setupD.exe\";");
            lsVbpCode.AppendLine("#	Parameters = @(\"/S\", \"/Q\");");
            lsVbpCode.AppendLine("#	UninstallName = \"uninstall.exe\";");
            lsVbpCode.AppendLine("#	UninstallParameters = @(\"/S\", \"/Q\", \"/R\");");
            lsVbpCode.AppendLine("#	UninstallPath = \"${env:ProgramFiles(x86)}\\Vendor\\Product\";");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * PowerShell example:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"ps\";");
            lsVbpCode.AppendLine("#	Name = \"Copy-Item\";");
            lsVbpCode.AppendLine("#	Parameters = @(");
            lsVbpCode.AppendLine("#		\"-Path\",		\"`\"${SourcePath}\\CustomConfiguration`\"\",");
            lsVbpCode.AppendLine("#		\"-Destination\",	\"`\"${env:ProgramData}\\Vendor\\Product\\Configuration`\"\",");
            lsVbpCode.AppendLine("#		\"-Force\",");
            lsVbpCode.AppendLine("#		\"-Recurse\"");
            lsVbpCode.AppendLine("#	);");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * PowerShell example to create shortcut:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"ps\";");
            lsVbpCode.AppendLine("#	Name = \"Create-Shortcut\";");
            lsVbpCode.AppendLine("#	Parameters = @(");
            lsVbpCode.AppendLine("#\t\t\"-Path\",\t\t\t\t\"`\"\" + $CommonDirs[\"Programs\"] + \"\\Notepad`\"\",\t# directory path to the shortcut (mandatory)");
            lsVbpCode.AppendLine("#\t\t\"-Name\",\t\t\t\t\"`\"Notepad Editor.lnk`\"\",\t\t\t\t\t\t# filename of the shortcut (mandatory)");
            lsVbpCode.AppendLine("#\t\t\"-Target\",\t\t\t\t\"`\"\" + $CommonDirs[\"SystemRoot\"] + \"\\notepad.exe`\"\",\t# target of the shortcut (mandatory)");
            lsVbpCode.AppendLine("#\t\t\"-Arguments\",\t\t\t\"`\"N:\\my.txt`\"\",\t\t\t\t\t\t\t\t# arguments to the target (optional)");
            lsVbpCode.AppendLine("#\t\t\"-Icon\",\t\t\t\t\"`\"\" + $CommonDirs[\"System32_Current\"] + \"\\shell32.dll,152`\"\",\t# icon (optional)");
            lsVbpCode.AppendLine("#\t\t\"-WorkingDirectory\",\t\"`\"N:\\`\"\",\t\t\t\t\t\t\t\t\t\t# working directory of target (optional)");
            lsVbpCode.AppendLine("#\t\t\"-Description\",\t\t\t\"`\"A test shortcut.`\"\",\t\t\t\t\t\t\t# description (optional)");
            lsVbpCode.AppendLine("#\t\t\"-HotKey\",\t\t\t\t\"`\"CTRL+ALT+N`\"\"\t\t\t\t\t\t\t\t# hot key (optional)");
            lsVbpCode.AppendLine("#	);");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * PowerShell example to remove empty directory or registry paths:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"ps\";");
            lsVbpCode.AppendLine("#	Name = \"Remove-Item-IfEmpty\";");
            lsVbpCode.AppendLine("#	Parameters = @(");
            lsVbpCode.AppendLine("#		\"-Path\", \"`\"${env:ProgramData}\\Vendor`\"\"");
            lsVbpCode.AppendLine("#	);");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * Registry example:");
            lsVbpCode.AppendLine("#$Setup += @{");
            lsVbpCode.AppendLine("#	Type = \"reg\";");
            lsVbpCode.AppendLine("#	Path = \"HKLM:\\Software\\Classes\\Installer\\Products\\aaaabbbbccccddddeeeeffff00001111\";");
            lsVbpCode.AppendLine("#	Value = \"ProductName\";");
            lsVbpCode.AppendLine("#	Data = [String]$Package[\"Product\",\"Version\",\"Architecture\"];");
            lsVbpCode.AppendLine("#	ValueType = \"String\";");
            lsVbpCode.AppendLine("#}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * End of examples.");
            lsVbpCode.AppendLine("# --------------------------------------------------------------------------------------------------");
            lsVbpCode.AppendLine("");
            // The "}}" closes the else branch and the function. The assignment to $global:Setup
            // sits inside the else branch, because the external-configuration path above already
            // sets $global:Setup directly.
            lsVbpCode.AppendLine("$global:Setup = $Setup }}	# do not touch this!");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * do not touch anything below!");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            // From here on the emitted text contains no C# values. The version guard exits with
            // code 1 before any function is defined or any configuration is read, so older hosts
            // never reach the runtime.
            lsVbpCode.AppendLine("if ($PSVersionTable.PSVersion.Major -lt 2) {");
            lsVbpCode.AppendLine("	\"ERROR: This Script requires at least version 2.0 of the PowerShell!\"");
            lsVbpCode.AppendLine("	\"For more information and download visit: http://www.microsoft.com/powershell\"");
            lsVbpCode.AppendLine("	exit 1");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("# * generic functions:");
            // Create-Shortcut creates the target folder first; -force means an existing folder
            // raises no error. It then uses the WScript.Shell COM object to build the .lnk file.
            // Optional properties are set only when their argument is non-empty, and Save writes
            // the file.
            lsVbpCode.AppendLine("function Create-Shortcut {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Path,");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Name,");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Target,");
            lsVbpCode.AppendLine("		[String]$Arguments,");
            lsVbpCode.AppendLine("		[String]$Icon,");
            lsVbpCode.AppendLine("		[String]$WorkingDirectory,");
            lsVbpCode.AppendLine("		[String]$Description,");
            lsVbpCode.AppendLine("		[String]$HotKey");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	New-Item -type directory -path $Path -force | Out-Null");
            lsVbpCode.AppendLine("	$WShell = New-Object -comObject WScript.Shell");
            lsVbpCode.AppendLine("	$Shortcut = $WShell.CreateShortcut(\"$Path\\$Name\")");
            lsVbpCode.AppendLine("	$Shortcut.TargetPath = $Target");
            lsVbpCode.AppendLine("\tif ($Arguments)\t\t\t{ $Shortcut.Arguments = $Arguments }");
            lsVbpCode.AppendLine("\tif ($Icon)\t\t\t\t{ $Shortcut.IconLocation = $Icon }");
            lsVbpCode.AppendLine("\tif ($WorkingDirectory)\t{ $Shortcut.WorkingDirectory = $WorkingDirectory }");
            lsVbpCode.AppendLine("\tif ($Description)\t\t{ $Shortcut.Description = $Description }");
            lsVbpCode.AppendLine("\tif ($HotKey)\t\t\t{ $Shortcut.HotKey = $HotKey }");
            lsVbpCode.AppendLine("	$Shortcut.Save()");
            lsVbpCode.AppendLine("}");
            // Get-CommonShellFolder reads a machine-wide value from the Explorer "Shell Folders"
            // registry key and is used to fill $CommonDirs. A missing value yields no output,
            // because Get-RegistryValue silences its errors.
            lsVbpCode.AppendLine("function Get-CommonShellFolder {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Identifier");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	Get-RegistryValue -Path \"hklm:\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders\" -Value \"$Identifier\"");
            lsVbpCode.AppendLine("}");
            // When -Value is omitted, Get-RegistryValue treats the last path segment as the value
            // name. For example, "HKLM:\Software\V\DisplayVersion" becomes path "HKLM:\Software\V"
            // and value "DisplayVersion". A missing key or value produces no output, which callers
            // read as false.
            lsVbpCode.AppendLine("function Get-RegistryValue {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Path,");
            lsVbpCode.AppendLine("		[String]$Value");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	if (-not $Value) {");
            lsVbpCode.AppendLine("		$Value = split-Path -leaf $Path;");
            lsVbpCode.AppendLine("		$Path = split-Path -parent $Path;");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	Get-ItemProperty -Path \"$Path\" -name \"$Value\" -ErrorAction SilentlyContinue `");
            lsVbpCode.AppendLine("		| Select-Object -ExpandProperty \"$Value\" -ErrorAction SilentlyContinue");
            lsVbpCode.AppendLine("}");
            // hr prints a separator of dashes one shorter than the console's maximum width. A
            // width of 120 gives 119 dashes, which avoids wrapping onto a second line.
            lsVbpCode.AppendLine("function hr { \"-\" * ($Host.UI.RawUI.MaxWindowSize.Width - 1) }");
            // Is-MSI-Installed enumerates installed MSI products through WMI. It compares the
            // lowercased IdentifyingNumber with the lowercased product code, so differences in
            // letter case inside the GUID do not matter.
            lsVbpCode.AppendLine("function Is-MSI-Installed {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$ProductCode");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	Get-WmiObject -class \"Win32_Product\" | ForEach-Object {");
            lsVbpCode.AppendLine("		if ( $_.IdentifyingNumber.ToLower() -eq $ProductCode.ToLower() ) { return $true }");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	return $false");
            lsVbpCode.AppendLine("}");
            // title prints the separator, a ">>> Title:" line and a blank line. Each top-level
            // action starts its output with it.
            lsVbpCode.AppendLine("function title {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Title");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	hr; \">>> \" + $Title + \":\"; \"\"");
            lsVbpCode.AppendLine("}");
            // Remove-Item-IfEmpty deletes the path only when it exists and has no children.
            // Otherwise it prints why it left the path in place. It goes through the generic item
            // cmdlets, so both file-system folders and registry keys can be passed.
            lsVbpCode.AppendLine("function Remove-Item-IfEmpty {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Path");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	if (Test-Path \"$Path\") {");
            lsVbpCode.AppendLine("		if ( -not (get-childitem \"$Path\" -ErrorAction SilentlyContinue)) { Remove-Item \"$Path\" -Force }");
            lsVbpCode.AppendLine("		else { \"Path `\"$Path`\" not empty - removing ignored.\" }");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	else { \"Path `\"$Path`\" not found - removing ignored.\"	}");
            lsVbpCode.AppendLine("}");
            // Remove-RegistryValue uses the same leaf-splitting rule as Get-RegistryValue. A value
            // that does not exist is ignored silently, so removal can be repeated without error.
            lsVbpCode.AppendLine("function Remove-RegistryValue {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Path,");
            lsVbpCode.AppendLine("		[String]$Value");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	if (-not $Value) {");
            lsVbpCode.AppendLine("		$Value = split-Path -leaf $Path;");
            lsVbpCode.AppendLine("		$Path = split-Path -parent $Path;");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	Remove-ItemProperty -Path \"$Path\" -Name \"$Value\" `");
            lsVbpCode.AppendLine("		-Force -ErrorAction SilentlyContinue | Out-Null");
            lsVbpCode.AppendLine("}");
            // Set-RegistryValue splits the leaf when no value name is given and defaults the type
            // to String. It creates the key with -force when the key is missing. New-ItemProperty
            // -Force then overwrites an existing value, so repeated installs do not fail on values
            // already present.
            lsVbpCode.AppendLine("function Set-RegistryValue {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Path,");
            lsVbpCode.AppendLine("		[String]$Value,");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Data,");
            lsVbpCode.AppendLine("		[String]$Type");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	if (-not $Value) {");
            lsVbpCode.AppendLine("		$Value = split-Path -leaf $Path;");
            lsVbpCode.AppendLine("		$Path = split-Path -parent $Path;");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	if (-not $Type) { $Type = 'String' }");
            lsVbpCode.AppendLine("	if ( -not (Test-Path \"$Path\") ) { New-Item -Path \"$Path\" -type directory -force | Out-Null }");
            lsVbpCode.AppendLine("	New-ItemProperty -Path \"$Path\" -Name \"$Value\" -Value \"$Data\" -Type $Type -Force | Out-Null");
            lsVbpCode.AppendLine("}");
            // Test-Setup returns $true when a block passes, $false when it fails, and 1024 when a
            // CheckType or CheckCondition is not recognized. When Name, CheckType, CheckCondition
            // or CheckPath is empty, no check branch runs. An msi or msp block can still return
            // $false from the GUID test that runs first.
            lsVbpCode.AppendLine("function Test-Setup {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)]$SetupDefinition");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("");
            // For msi and msp blocks with a GUID, the product must be registered as installed
            // before any custom check is looked at. A missing product returns $false at once.
            lsVbpCode.AppendLine("	if ( (\"msi\", \"msp\" -contains $SetupDefinition.Type.ToLower()) -and $SetupDefinition.GUID ) {");
            lsVbpCode.AppendLine("		if ( -not (Is-MSI-Installed -ProductCode $SetupDefinition.GUID) ) { return $false }");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	if ( $SetupDefinition.Name -and $SetupDefinition.CheckType -and $SetupDefinition.CheckCondition -and $SetupDefinition.CheckPath ) {");
            lsVbpCode.AppendLine("		switch ( $SetupDefinition.CheckType.ToLower() ) {");
            lsVbpCode.AppendLine("			\"file\" {");
            lsVbpCode.AppendLine("				if ( (Test-Path $SetupDefinition.CheckPath) ) {");
            // A file that does not exist fails every file condition, including exists, because the
            // else branch returns $false before the condition is read.
            lsVbpCode.AppendLine("					switch -regex ( $SetupDefinition.CheckCondition.ToLower() ) {");
            lsVbpCode.AppendLine("						\"^exists$\" {}");
            // The first letter picks the creation, modification or access time. Both that time and
            // CheckValue are converted with -UFormat %s to seconds, and the text after the
            // underscore becomes the operator. For example, "mdate_ge" evaluates "$filedate -ge
            // $checkvalue" through Invoke-Expression.
            lsVbpCode.AppendLine("						\"^(c|m|a)date_(eq|lt|le|gt|ge)$\" {");
            lsVbpCode.AppendLine("							switch ( $SetupDefinition.CheckCondition.ToLower().Substring(0,1) ) {");
            lsVbpCode.AppendLine("								\"c\" { $filedate = Get-Date -UFormat %s -Date (Get-Item $SetupDefinition.CheckPath).CreationTime }");
            lsVbpCode.AppendLine("								\"m\" { $filedate = Get-Date -UFormat %s -Date (Get-Item $SetupDefinition.CheckPath).LastWriteTime }");
            lsVbpCode.AppendLine("								\"a\" { $filedate = Get-Date -UFormat %s -Date (Get-Item $SetupDefinition.CheckPath).LastAccessTime }");
            lsVbpCode.AppendLine("							}");
            lsVbpCode.AppendLine("							$condition = [String]$SetupDefinition.CheckCondition.ToLower().Split(\"_\")[1]");
            lsVbpCode.AppendLine("							$checkvalue = Get-Date -UFormat %s -Date $SetupDefinition.CheckValue");
            lsVbpCode.AppendLine("							Invoke-Expression -Command \"if ( -not ($filedate -$condition $checkvalue) ) { return $false }\"");
            lsVbpCode.AppendLine("						}");
            // Size compares the file length in bytes with CheckValue. For example, "size_gt" with
            // CheckValue "2048" passes only for files larger than 2048 bytes.
            lsVbpCode.AppendLine("						\"^size_(eq|lt|le|gt|ge)$\" {");
            lsVbpCode.AppendLine("							$filesize = (Get-Item $SetupDefinition.CheckPath).Length");
            lsVbpCode.AppendLine("							$condition = [String]$SetupDefinition.CheckCondition.ToLower().Split(\"_\")[1]");
            lsVbpCode.AppendLine("							$checkvalue = $SetupDefinition.CheckValue");
            lsVbpCode.AppendLine("							Invoke-Expression -Command \"if ( -not ($filesize -$condition $checkvalue) ) { return $false }\"");
            lsVbpCode.AppendLine("						}");
            // Both versions are cast to [Version], so they compare part by part. "10.0.9" -lt
            // "10.0.10" is true here, although a plain string comparison would order them the
            // other way.
            lsVbpCode.AppendLine("						\"^version_(eq|lt|le|gt|ge)$\" {");
            lsVbpCode.AppendLine("							$fileversion = (Get-Item $SetupDefinition.CheckPath).VersionInfo.FileVersion");
            lsVbpCode.AppendLine("							$condition = [String]$SetupDefinition.CheckCondition.ToLower().Split(\"_\")[1]");
            lsVbpCode.AppendLine("							$checkvalue = $SetupDefinition.CheckValue");
            lsVbpCode.AppendLine("							Invoke-Expression -Command \"if ( -not ([Version]$fileversion -$condition [Version]$checkvalue) ) { return $false }\"");
            lsVbpCode.AppendLine("						}");
            // Any file condition outside the regex alternatives returns 1024, which Run-Check
            // reports as a configuration error.
            lsVbpCode.AppendLine("						default { return 1024 }");
            lsVbpCode.AppendLine("					}");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("				else { return $false }");
            lsVbpCode.AppendLine("			} # end of switch:file");
            lsVbpCode.AppendLine("			\"registry\" {");
            // "exists" first treats CheckPath as a key and tests whether it yields properties. If
            // not, the last segment is taken as a value name under its parent key. A key that
            // exists but holds no values therefore falls through to the value test.
            lsVbpCode.AppendLine("				switch ( $SetupDefinition.CheckCondition.ToLower() ) {");
            lsVbpCode.AppendLine("					\"exists\" {");
            lsVbpCode.AppendLine("						$Path = $SetupDefinition.CheckPath");
            lsVbpCode.AppendLine("						if ( -not (Get-ItemProperty -Path $Path -ErrorAction SilentlyContinue)) {");
            lsVbpCode.AppendLine("							$Value = split-Path -leaf $Path");
            lsVbpCode.AppendLine("							$Path = split-Path -parent $Path");
            lsVbpCode.AppendLine("							if ( -not (Get-ItemProperty -Path $Path -Name $Value -ErrorAction SilentlyContinue) ) { return $false }");
            lsVbpCode.AppendLine("						}");
            lsVbpCode.AppendLine("					}");
            // "equals" reads the value by splitting off the leaf and compares it with CheckValue
            // using PowerShell's -eq, which is case-insensitive for strings.
            lsVbpCode.AppendLine("					\"equals\" {");
            lsVbpCode.AppendLine("						if ( -not ((Get-RegistryValue -Path $SetupDefinition.CheckPath) -eq $SetupDefinition.CheckValue) ) { return $false }");
            lsVbpCode.AppendLine("					}");
            lsVbpCode.AppendLine("					default { return 1024 }");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			} # end of switch:registry");
            // The uninstall "exists" check scans the native uninstall key and the Wow6432Node
            // uninstall key. It passes when any entry's DisplayName equals CheckPath; subkeys that
            // cannot be listed are skipped silently.
            lsVbpCode.AppendLine("			\"uninstall\" {");
            lsVbpCode.AppendLine("				switch -regex ( $SetupDefinition.CheckCondition.ToLower() ) {");
            lsVbpCode.AppendLine("					\"^exists$\" {");
            lsVbpCode.AppendLine("						$found = $false");
            lsVbpCode.AppendLine("						ForEach ($SearchRegkey in @(");
            lsVbpCode.AppendLine("								\"HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\",");
            lsVbpCode.AppendLine("								\"HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\")");
            lsVbpCode.AppendLine("								) {");
            lsVbpCode.AppendLine("							ForEach ($SearchPath in (Get-ChildItem -Path $SearchRegkey -ErrorAction SilentlyContinue)) {");
            lsVbpCode.AppendLine("								if ((Get-RegistryValue -Path $SearchPath.PSPath -Value \"DisplayName\") -eq $SetupDefinition.CheckPath) {");
            lsVbpCode.AppendLine("									$found = $true");
            lsVbpCode.AppendLine("								}");
            lsVbpCode.AppendLine("							}");
            lsVbpCode.AppendLine("						}");
            lsVbpCode.AppendLine("						if ($found -eq $false) { return $false }");
            lsVbpCode.AppendLine("					}");
            // The uninstall version check visits every entry in both uninstall keys. It casts each
            // DisplayVersion to [Version] and compares it with CheckValue using the operator from
            // the condition suffix. The backtick-escaped $found stays unexpanded until
            // Invoke-Expression runs, and because that runs in the current scope the assignment
            // sets this loop's flag.
            lsVbpCode.AppendLine("					\"^version_(eq|lt|le|gt|ge)$\" {");
            lsVbpCode.AppendLine("						$found = $false");
            lsVbpCode.AppendLine("						$condition = [String]$SetupDefinition.CheckCondition.ToLower().Split(\"_\")[1]");
            lsVbpCode.AppendLine("						$checkvalue = $SetupDefinition.CheckValue");
            lsVbpCode.AppendLine("						ForEach ($SearchRegkey in @(");
            lsVbpCode.AppendLine("								\"HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\",");
            lsVbpCode.AppendLine("								\"HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\")");
            lsVbpCode.AppendLine("								) {");
            lsVbpCode.AppendLine("							ForEach ($SearchPath in (Get-ChildItem -Path $SearchRegkey -ErrorAction SilentlyContinue)) {");
            lsVbpCode.AppendLine("								$foundversion = Get-RegistryValue -Path $SearchPath.PSPath -Value \"DisplayVersion\"");
            lsVbpCode.AppendLine("								Invoke-Expression -Command \"if ( [Version]$foundversion -$condition [Version]$checkvalue ) {`$found = `$true}\"");
            lsVbpCode.AppendLine("							}");
            lsVbpCode.AppendLine("						}");
            lsVbpCode.AppendLine("						if ($found -eq $false) { return $false }");
            lsVbpCode.AppendLine("					}");
            lsVbpCode.AppendLine("					default { return 1024 }");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			} # end of switch:uninstall");
            // The execute check starts CheckPath hidden, waits for it to end and compares its exit
            // code. For example, "exitcode_eq" with CheckValue 0 passes only when the program
            // returns 0.
            lsVbpCode.AppendLine("			\"execute\" {");
            lsVbpCode.AppendLine("				switch -regex ( $SetupDefinition.CheckCondition.ToLower() ) {");
            lsVbpCode.AppendLine("					\"^exitcode_(eq|lt|le|gt|ge)$\" {");
            lsVbpCode.AppendLine("						$executable = $SetupDefinition.CheckPath");
            lsVbpCode.AppendLine("						$condition = [String]$SetupDefinition.CheckCondition.ToLower().Split(\"_\")[1]");
            lsVbpCode.AppendLine("						$checkvalue = $SetupDefinition.CheckValue");
            lsVbpCode.AppendLine("						$exitcode = (Start-Process -Wait -WindowStyle \"Hidden\" -Passthru -FilePath \"$executable\").ExitCode");
            lsVbpCode.AppendLine("						Invoke-Expression -Command \"if ( -not ($exitcode -$condition $checkvalue) ) { return $false }\"");
            lsVbpCode.AppendLine("					}");
            lsVbpCode.AppendLine("					default { return 1024 }");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			} # end of switch:execute");
            lsVbpCode.AppendLine("			default { return 1024}");
            lsVbpCode.AppendLine("		} # end of switch");
            // $true is reached only when no branch above returned $false or 1024 for a block that
            // had all four check keys.
            lsVbpCode.AppendLine("		return $true");
            lsVbpCode.AppendLine("	} # end of if");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * presets and other constants:");
            // ConfirmPreference 'None' suppresses confirmation prompts during unattended runs.
            // ErrorActionPreference 'Stop' turns every non-silenced error into a terminating one,
            // which is why so many calls pass -ErrorAction SilentlyContinue explicitly.
            lsVbpCode.AppendLine("$global:ConfirmPreference = 'None'");
            lsVbpCode.AppendLine("$global:ErrorActionPreference = 'Stop'");
            // These variable names are removed at the top of every loop pass in the check, install
            // and uninstall functions. Without that, a block that sets no command, such as a reg
            // block following an exe block, would still see the previous $Command and run it a
            // second time.
            lsVbpCode.AppendLine("$SetupLoopVariables = @(");
            lsVbpCode.AppendLine("	\"Command\", \"Parameters\", \"GUID\", \"MSI\", \"MSU\", \"Path\",");
            lsVbpCode.AppendLine("	\"Value\", \"Data\", \"ValueType\", \"ARPRegPath\",");
            lsVbpCode.AppendLine("	\"CurrentExitCode\", \"CurrentExitMessage\")");
            // $SourcePath is the folder holding the running script. It is the default Path and
            // UninstallPath for exe, msi and msu jobs, and later the working directory.
            lsVbpCode.AppendLine("$SourcePath = split-Path -parent $MyInvocation.MyCommand.Definition");
            lsVbpCode.AppendLine("$ScriptName = split-Path -Leaf $MyInvocation.MyCommand.Definition");
            // The external configuration file has the script's base name with ".xml" in the same
            // folder. "Setup.ps1" looks for "<SourcePath>\Setup.xml", which is what exportxml
            // produces when it is given that name.
            lsVbpCode.AppendLine("$ScriptConfigurationXML = $SourcePath + \"\\\" + [System.IO.Path]::GetFileNameWithoutExtension($ScriptName) + \".xml\"");
            // A global ExternalConfiguration left over from an earlier run in the same session is
            // removed first, so only a file present now can override the inline defaults.
            lsVbpCode.AppendLine("Remove-Variable -Name ExternalConfiguration -Scope global -ErrorAction SilentlyContinue");
            lsVbpCode.AppendLine("if ( Test-Path -Path $ScriptConfigurationXML ) {");
            lsVbpCode.AppendLine("	$global:ExternalConfiguration = Import-Clixml -Path $ScriptConfigurationXML");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("");
            // Organization and Package must load before the ID is generated. OS loads after the ID
            // because its LogFile expression uses it.
            lsVbpCode.AppendLine("Get-OrganizationConfiguration");
            lsVbpCode.AppendLine("Get-PackageConfiguration");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * generating Package-ID:");
            // IDOverride wins when set. Otherwise the ID is
            // Vendor_Product_Version_[Architecture_]Release with whitespace removed from vendor
            // and product. Trace: MyVendor, TextEditor, 10, no Architecture and 001 give
            // "MyVendor_TextEditor_10_001".
            lsVbpCode.AppendLine("if ( $Package[\"IDOverride\"] ) {	$global:Package[\"ID\"] = $Package[\"IDOverride\"]; }");
            lsVbpCode.AppendLine("else {");
            lsVbpCode.AppendLine("	$global:Package[\"ID\"] = `");
            lsVbpCode.AppendLine("		( $Package[\"Vendor\"] -replace \"\\s\",\"\" ) + \"_\" + `");
            lsVbpCode.AppendLine("		( $Package[\"Product\"] -replace \"\\s\",\"\" ) + \"_\" + `");
            lsVbpCode.AppendLine("		$Package[\"Version\"] + \"_\";");
            lsVbpCode.AppendLine("	if ( $Package[\"Architecture\"] ) { $global:Package[\"ID\"] += $Package[\"Architecture\"] + \"_\"; }");
            lsVbpCode.AppendLine("	$global:Package[\"ID\"] += $Package[\"Release\"];");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("Get-OSConfiguration");
            lsVbpCode.AppendLine("");
            // A LogFile in the Package hash overrides the OS default. The parent folder is created
            // when missing, and Start-Transcript -Append keeps earlier runs in the same file
            // instead of replacing it.
            lsVbpCode.AppendLine("if ($OS[\"LogFile\"]) { $LogFile = $OS[\"LogFile\"] }");
            lsVbpCode.AppendLine("if ($Package[\"LogFile\"]) { $LogFile = $Package[\"LogFile\"] }");
            lsVbpCode.AppendLine("if ( $LogFile ) {");
            lsVbpCode.AppendLine("	if ( -not (Test-Path (split-path -parent \"$LogFile\")) ) {");
            lsVbpCode.AppendLine("		New-Item -Path (split-path -parent \"$LogFile\") -type directory -force | Out-Null");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	Start-Transcript -Path \"$LogFile\" -Append -Force");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * refining $OS:");
            // The OS hash is extended with WMI values. Each key queries Win32_OperatingSystem
            // separately, and errors are silenced, so a failed query leaves that key empty instead
            // of stopping the script.
            lsVbpCode.AppendLine("$global:OS += @{");
            lsVbpCode.AppendLine("	Architecture = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).OSArchitecture;");
            lsVbpCode.AppendLine("		#FIXME: this won't work with <NT6 - see: http://msdn.microsoft.com/en-us/library/aa394239.aspx");
            lsVbpCode.AppendLine("	BuildVersion = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).BuildNumber;");
            lsVbpCode.AppendLine("	CompleteVersion = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).Version;");
            lsVbpCode.AppendLine("	CurrentUser = ${env:UserName};");
            lsVbpCode.AppendLine("	CurrentDomain = ${env:UserDNSDomain};");
            lsVbpCode.AppendLine("	Hostname = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).CSName;");
            lsVbpCode.AppendLine("	LCID = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).OSLanguage;");
            // Major and minor version are the first two dot-separated parts of the OS version
            // string. "6.1.7601" gives 6 and 1, and the combined OS Version below becomes "6.1".
            lsVbpCode.AppendLine("	MajorVersion = [Int32]((Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).Version `");
            lsVbpCode.AppendLine("					| %{$_.split('.')[0]});");
            lsVbpCode.AppendLine("	MinorVersion = [Int32]((Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).Version `");
            lsVbpCode.AppendLine("					| %{$_.split('.')[1]});");
            lsVbpCode.AppendLine("	Name = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).Caption;");
            lsVbpCode.AppendLine("	PSVersion = [String]$PSVersionTable.PSVersion.Major + \".\" + [String]$PSVersionTable.PSVersion.Minor;");
            lsVbpCode.AppendLine("	RegisteredOrganization = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).Organization;");
            lsVbpCode.AppendLine("	RegisteredUser = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).RegisteredUser;");
            lsVbpCode.AppendLine("	SPMajorVersion = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).ServicePackMajorVersion;");
            lsVbpCode.AppendLine("	SPMinorVersion = (Get-WmiObject -Class Win32_OperatingSystem -ErrorAction SilentlyContinue).ServicePackMinorVersion;");
            lsVbpCode.AppendLine("}");
            // Architecture maps "64-bit" to x64 and anything else, including an empty WMI result,
            // to x86. ArchitectureEnvironment follows the pointer size of the running PowerShell
            // process: 4 bytes means x86 even on a 64-bit system, so the two keys can differ.
            lsVbpCode.AppendLine("if ( $OS[\"Architecture\"] -eq '64-bit' ) { $global:OS[\"Architecture\"] = 'x64' }");
            lsVbpCode.AppendLine("else { $global:OS[\"Architecture\"] = 'x86' }");
            lsVbpCode.AppendLine("if ([System.IntPtr]::Size -eq 4) { $global:OS[\"ArchitectureEnvironment\"] = 'x86' }");
            lsVbpCode.AppendLine("else { $global:OS[\"ArchitectureEnvironment\"] = 'x64' }");
            lsVbpCode.AppendLine("$global:OS[\"Version\"] = [String]$OS[\"MajorVersion\"] + '.' + [String]$OS[\"MinorVersion\"];");
            // The architecture tag is appended to the OS name, e.g. "[x64]". A service pack number
            // and its description are added only when the major or minor service pack number is
            // above zero.
            lsVbpCode.AppendLine("$global:OS[\"Name\"] += '[' + $OS[\"Architecture\"] + ']';");
            lsVbpCode.AppendLine("if ( $OS[\"SPMajorVersion\"] -gt 0 -or $OS[\"SPMinorVersion\"] -gt 0 ) {");
            lsVbpCode.AppendLine("	$global:OS[\"SPVersion\"] = [String]$OS[\"SPMajorVersion\"] + '.' + [String]$OS[\"SPMinorVersion\"];");
            lsVbpCode.AppendLine("	$global:OS[\"Name\"] += ' (' + (Get-WmiObject -Class Win32_OperatingSystem).CSDVersion + ')';");
            lsVbpCode.AppendLine("}");
            // When the DNS domain variable is empty, as for local accounts, CurrentDomain falls
            // back to the NetBIOS user domain.
            lsVbpCode.AppendLine("if ( -not $OS[\"CurrentDomain\"] ) { $global:OS[\"CurrentDomain\"] = ${env:UserDomain} }");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# * refining $CommonDirs:");
            // $CommonDirs gathers shared shell folders and system paths. It is defined before the
            // main flow calls Get-SetupJobs, so setup blocks can refer to it, for example in a
            // Create-Shortcut path.
            lsVbpCode.AppendLine("$CommonDirs = @{");
            lsVbpCode.AppendLine("	AdministrativeTools =	(Get-CommonShellFolder \"Common Administrative Tools\");");
            lsVbpCode.AppendLine("	AppData =				(Get-CommonShellFolder \"Common AppData\");");
            lsVbpCode.AppendLine("	Desktop =				(Get-CommonShellFolder \"Common Desktop\");");
            lsVbpCode.AppendLine("	Documents =				(Get-CommonShellFolder \"Common Documents\");");
            lsVbpCode.AppendLine("	Music =					(Get-CommonShellFolder \"CommonMusic\");");
            lsVbpCode.AppendLine("	Pictures =				(Get-CommonShellFolder \"CommonPictures\");");
            lsVbpCode.AppendLine("	Programs =				(Get-CommonShellFolder \"Common Programs\");");
            lsVbpCode.AppendLine("	StartMenu =				(Get-CommonShellFolder \"Common Start Menu\");");
            lsVbpCode.AppendLine("	Startup =				(Get-CommonShellFolder \"Common Startup\");");
            lsVbpCode.AppendLine("	Templates =				(Get-CommonShellFolder \"Common Templates\");");
            lsVbpCode.AppendLine("	Video =					(Get-CommonShellFolder \"CommonVideo\");");
            lsVbpCode.AppendLine("	SystemDrive =			${env:SystemDrive};");
            lsVbpCode.AppendLine("	SystemRoot =			${env:SystemRoot};");
            lsVbpCode.AppendLine("	System32_Current =		${env:SystemRoot} + \"\\system32\";");
            lsVbpCode.AppendLine("	HKLMSoftware_Current =	\"hklm:\\Software\";");
            lsVbpCode.AppendLine("}");
            // In a 64-bit process the "32" keys point at the 32-bit locations: Program Files
            // (x86), SysWOW64 and Wow6432Node. The "64" keys point at the native ones. In a 32-bit
            // process only the "32" keys are set, and the "64" keys stay absent.
            lsVbpCode.AppendLine("if ( $OS[\"ArchitectureEnvironment\"] -eq 'x64' ) {");
            lsVbpCode.AppendLine("	$CommonDirs[\"ProgramFiles32\"] = ${env:ProgramFiles(x86)}");
            lsVbpCode.AppendLine("	$CommonDirs[\"ProgramFiles64\"] = ${env:ProgramFiles}");
            lsVbpCode.AppendLine("	$CommonDirs[\"System32\"] = ${env:SystemRoot} + \"\\SysWOW64\"");
            lsVbpCode.AppendLine("	$CommonDirs[\"System64\"] = ${env:SystemRoot} + \"\\System32\"");
            lsVbpCode.AppendLine("	$CommonDirs[\"HKLMSoftware32\"] = \"hklm:\\Software\\Wow6432Node\"");
            lsVbpCode.AppendLine("	$CommonDirs[\"HKLMSoftware64\"] = \"hklm:\\Software\"");
            lsVbpCode.AppendLine("} else {");
            lsVbpCode.AppendLine("	$CommonDirs[\"ProgramFiles32\"] = ${env:ProgramFiles}");
            lsVbpCode.AppendLine("	$CommonDirs[\"System32\"] = ${env:SystemRoot} + \"\\System32\"");
            lsVbpCode.AppendLine("	$CommonDirs[\"HKLMSoftware32\"] = \"hklm:\\Software\"");
            lsVbpCode.AppendLine("}");
            // Two subfolders of the common Programs menu are derived here. If the registry lookup
            // for Programs returned nothing, these become just "\Applications" and "\Utilities".
            lsVbpCode.AppendLine("$CommonDirs[\"ProgramsApplications\"] = $CommonDirs[\"Programs\"] + \"\\Applications\"");
            lsVbpCode.AppendLine("$CommonDirs[\"ProgramsUtilities\"] = $CommonDirs[\"Programs\"] + \"\\Utilities\"");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * job functions:");
            // niy marks an action as unavailable and sets return code 1, so reinstall, repair and
            // summary end as failures.
            lsVbpCode.AppendLine("function niy { \"Not implemented yet!\"; $global:returncode = 1 }");

            // Run-Check walks the blocks in definition order and skips blocks meant for another
            // architecture. It counts failed checks, and that count becomes the exit code. For
            // example, five blocks of which two return $false end with code 2. CheckLoop counts
            // only the blocks considered, and the configuration error message uses it to name a
            // block's position.
            lsVbpCode.AppendLine("function Run-Check {");
            lsVbpCode.AppendLine("	title \"Check\"");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("	$CheckResult = 0");
            lsVbpCode.AppendLine("	$CheckLoop = 0");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("	:checkloop foreach ($CurrentSetup in $Setup) {");
            lsVbpCode.AppendLine("		foreach ( $v in $SetupLoopVariables ) { Remove-Variable $v -ErrorAction SilentlyContinue }");
            lsVbpCode.AppendLine("		if ( $CurrentSetup.Architecture ) { if ( $CurrentSetup.Architecture -ne $OS[\"Architecture\"] ) { continue checkloop } }");
            lsVbpCode.AppendLine("		$CheckLoop++");
            // A block without a complete check definition makes Test-Setup emit nothing, so it
            // adds to neither the pass count nor the failure count.
            lsVbpCode.AppendLine("		switch ( Test-Setup -SetupDefinition $CurrentSetup ) {");
            lsVbpCode.AppendLine("			$true {}");
            lsVbpCode.AppendLine("			$false { $CheckResult++ }");
            lsVbpCode.AppendLine("			1024 {");
            lsVbpCode.AppendLine("				$global:errormessage = \"Unknown check configuration at setup block no. ${CheckLoop}!\"");
            lsVbpCode.AppendLine("				$global:returncode = 1024");
            lsVbpCode.AppendLine("				break checkloop");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			default {}");
            lsVbpCode.AppendLine("		}");
            lsVbpCode.AppendLine("	} # end of :checkloop");
            lsVbpCode.AppendLine("	$global:returncode = $CheckResult");
            lsVbpCode.AppendLine("	\"RESULT: $CheckResult check(s) are failed.\"");
            lsVbpCode.AppendLine("	\"\"");
            lsVbpCode.AppendLine("}");

            // Run-Install processes the blocks in definition order. For each block it drops blocks
            // meant for another architecture, builds $Command and $Parameters from Type, runs
            // them, interprets the exit code and finally writes any ARP entry.
            lsVbpCode.AppendLine("function Run-Install {");
            lsVbpCode.AppendLine("	title \"Installation\"");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("	:installloop foreach ($CurrentSetup in $Setup) {");
            lsVbpCode.AppendLine("		foreach ( $v in $SetupLoopVariables ) { Remove-Variable $v -ErrorAction SilentlyContinue }");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("		if ( $CurrentSetup.Architecture ) { if ( $CurrentSetup.Architecture -ne $OS[\"Architecture\"] ) { continue installloop } }");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("		# prepare setup");
            // msi and msp blocks without a Name are skipped, and Path defaults to $SourcePath.
            // Trace for Name "setupA.msi": command msiexec.exe with arguments /package
            // "<SourcePath>\setupA.msi" "/qn REBOOT=ReallySuppress ALLUSERS=1", followed by
            // optional transforms, log, properties and features.
            lsVbpCode.AppendLine("		if ( \"msi\", \"msp\" -contains $CurrentSetup.Type.ToLower() ) {");
            lsVbpCode.AppendLine("			# MSI/MSP setup");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Name ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Path ) { $CurrentSetup.Path = $SourcePath; }");
            lsVbpCode.AppendLine("			$Command = $CommonDirs[\"System32_Current\"] + \"\\msiexec.exe\"");
            lsVbpCode.AppendLine("			$MSI = \"`\"\" + $CurrentSetup.Path + \"\\\" + $CurrentSetup.Name + \"`\"\"");
            lsVbpCode.AppendLine("			switch ($CurrentSetup.Type.ToLower()) {");
            lsVbpCode.AppendLine("				\"msi\" { $Parameters = @(\"/package\") }");
            lsVbpCode.AppendLine("				\"msp\" { $Parameters = @(\"/update\") }");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			$Parameters += @($MSI, [String]$OS[\"MSIExecDefaultParameters\"])");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.Transforms ) {");
            lsVbpCode.AppendLine("				$Parameters += \"TRANSFORMS=\" + \"`\"\" + $CurrentSetup.Path + \"\\\" + $CurrentSetup.Transforms + \"`\"\"");
            lsVbpCode.AppendLine("			}");
            // A block that uses the older MSILogfile key has it copied into LogFile, so the log
            // handling below only needs one key.
            lsVbpCode.AppendLine("			if ( $CurrentSetup.MSILogfile ) {");
            lsVbpCode.AppendLine("				# for compatibility");
            lsVbpCode.AppendLine("				$CurrentSetup.LogFile = $CurrentSetup.MSILogfile");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.LogFile ) {");
            lsVbpCode.AppendLine("				$Parameters += \"/l*v \" + \"`\"\" + $CurrentSetup.LogFile + \"`\"\"");
            lsVbpCode.AppendLine("				if ( -not (Test-Path (split-path -parent $CurrentSetup.LogFile)) ) {");
            lsVbpCode.AppendLine("					New-Item -Path (split-path -parent $CurrentSetup.LogFile) -type directory -force | Out-Null");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.Properties ) {");
            lsVbpCode.AppendLine("				$Parameters += $CurrentSetup.Properties");
            lsVbpCode.AppendLine("			}");
            // Features are joined by temporarily setting $OFS to a comma: @("A","B") gives
            // "ADDLOCAL=A,B". Restoring $OFS afterwards keeps the later "$Parameters" expansion
            // space-separated.
            lsVbpCode.AppendLine("			if ( $CurrentSetup.Features ) {");
            lsVbpCode.AppendLine("				$OFSbak = $OFS");
            lsVbpCode.AppendLine("				$OFS = \",\"");
            lsVbpCode.AppendLine("				$Parameters += \"ADDLOCAL=\" + $CurrentSetup.Features");
            lsVbpCode.AppendLine("				$OFS = $OFSbak");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("		}");
            // msu blocks run wusa.exe with the quoted package path plus /quiet and /norestart. A
            // log switch is added only when LogFile is set, and its folder is created first.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"msu\" ) {");
            lsVbpCode.AppendLine("			# MSU update");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Name ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Path ) { $CurrentSetup.Path = $SourcePath; }");
            lsVbpCode.AppendLine("			$Command = $CommonDirs[\"System32_Current\"] + \"\\wusa.exe\"");
            lsVbpCode.AppendLine("			$MSU = \"`\"\" + $CurrentSetup.Path + \"\\\" + $CurrentSetup.Name + \"`\"\"");
            lsVbpCode.AppendLine("			$Parameters = @($MSU, \"/quiet\", \"/norestart\")");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.LogFile ) {");
            lsVbpCode.AppendLine("				$Parameters += \"/log:\" + \"`\"\" + $CurrentSetup.LogFile + \"`\"\"");
            lsVbpCode.AppendLine("				if ( -not (Test-Path (split-path -parent $CurrentSetup.LogFile)) ) {");
            lsVbpCode.AppendLine("					New-Item -Path (split-path -parent $CurrentSetup.LogFile) -type directory -force | Out-Null");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("		}");
            // For ps blocks, Name is a PowerShell command run inside this session. It is not
            // resolved against Path.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"ps\" ) {");
            lsVbpCode.AppendLine("			# PS command");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Name ) { continue }");
            lsVbpCode.AppendLine("			$Command = $CurrentSetup.Name");
            lsVbpCode.AppendLine("			$Parameters = $CurrentSetup.Parameters");
            lsVbpCode.AppendLine("		}");
            // For exe blocks, Path defaults to $SourcePath and the command is Path joined with
            // Name by a backslash.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"exe\" ) {");
            lsVbpCode.AppendLine("			# executable setup");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Name ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Path ) { $CurrentSetup.Path = $SourcePath; }");
            lsVbpCode.AppendLine("			$Command = $CurrentSetup.Path + \"\\\" + $CurrentSetup.Name");
            lsVbpCode.AppendLine("			$Parameters = $CurrentSetup.Parameters");
            lsVbpCode.AppendLine("		}");
            // For directexe blocks, Name is used exactly as given, so it may rely on the search
            // path. The exit code of such a block is later forced to 0.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"directexe\" ) {");
            lsVbpCode.AppendLine("			# direct executable command");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Name ) { continue }");
            lsVbpCode.AppendLine("			$Command = $CurrentSetup.Name");
            lsVbpCode.AppendLine("			$Parameters = $CurrentSetup.Parameters");
            lsVbpCode.AppendLine("		}");
            // reg blocks need Path, Value and Data, and ValueType defaults to String. They set no
            // $Command, so the run step below takes the registry branch instead of starting a
            // process.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"reg\" ) {");
            lsVbpCode.AppendLine("			# registry setting");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Path ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Value ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Data ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.ValueType ) { $CurrentSetup.ValueType = \"String\" }");
            lsVbpCode.AppendLine("			$Path = $CurrentSetup.Path");
            lsVbpCode.AppendLine("			$Value = $CurrentSetup.Value");
            lsVbpCode.AppendLine("			$Data = $CurrentSetup.Data");
            lsVbpCode.AppendLine("			$ValueType = $CurrentSetup.ValueType");
            lsVbpCode.AppendLine("		}");
            // Start-Process receives this WindowStyle, so blocks without the key run in a normal
            // window.
            lsVbpCode.AppendLine("		if ( -not $CurrentSetup.WindowStyle ) { $CurrentSetup.WindowStyle = \"Normal\" }");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("		# run setup");
            lsVbpCode.AppendLine("		if ( $Command ) {");
            // "1860" is only a preset, which either branch below replaces with the real result.
            // The string labels in the switch further down still match numeric exit codes, because
            // PowerShell's switch compares them with type conversion.
            lsVbpCode.AppendLine("			$CurrentExitCode = \"1860\"");
            lsVbpCode.AppendLine("			\"Command: $Command $Parameters\"");
            // Processes are started with -Wait and -Passthru so their exit code can be read.
            // "$Parameters" expands the array into one space-separated argument string. When there
            // are no parameters, the call without -ArgumentList is used.
            lsVbpCode.AppendLine("			if ( $CurrentSetup.Type.ToLower() -ne \"ps\") {");
            lsVbpCode.AppendLine("				if ($Parameters) {");
            lsVbpCode.AppendLine("\t\t        \t$CurrentExitCode = ( `");
            lsVbpCode.AppendLine("						Start-Process -Wait -WindowStyle $CurrentSetup.WindowStyle -Passthru `");
            lsVbpCode.AppendLine("							-FilePath \"$Command\" -ArgumentList \"$Parameters\" `");
            lsVbpCode.AppendLine("					).ExitCode");
            lsVbpCode.AppendLine("				} else {");
            lsVbpCode.AppendLine("					$CurrentExitCode = ( `");
            lsVbpCode.AppendLine("						Start-Process -Wait -WindowStyle $CurrentSetup.WindowStyle -Passthru `");
            lsVbpCode.AppendLine("							-FilePath \"$Command\" `");
            lsVbpCode.AppendLine("					).ExitCode");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			else {");
            // ps commands run through Invoke-Expression with their errors collected into
            // CurrentExitMessage instead of thrown. That keeps the Stop preference from ending the
            // script: any collected error maps to exit code 1, otherwise 0.
            lsVbpCode.AppendLine("				Invoke-Expression -Command `");
            lsVbpCode.AppendLine("					\"$Command -ErrorAction SilentlyContinue -ErrorVariable CurrentExitMessage $Parameters\"");
            lsVbpCode.AppendLine("				if ( $CurrentExitMessage ) { $CurrentExitCode = 1 }");
            lsVbpCode.AppendLine("				else { $CurrentExitCode = 0 }");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("\t        \"Exit code of last command: \" + $CurrentExitCode");
            lsVbpCode.AppendLine("\t        if ( $CurrentExitMessage ) { \"Error message of last command: $CurrentExitMessage\" }");

            // An exit code listed in AcceptExitCodes is turned into 0. For example, @(0, 5) with
            // exit code 5 continues as success.
            lsVbpCode.AppendLine("			if ( $CurrentSetup.AcceptExitCodes -contains $CurrentExitCode ) {");
            lsVbpCode.AppendLine("				\"This exit code ($CurrentExitCode) was expected so exit code 0 will be assumed.\"");
            lsVbpCode.AppendLine("				$CurrentExitCode = 0");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.Type -eq 'directexe' ) {");
            lsVbpCode.AppendLine("				\"This exit code ($CurrentExitCode) was expected so exit code 0 will be assumed.\"");
            lsVbpCode.AppendLine("				$CurrentExitCode = 0");
            lsVbpCode.AppendLine("			}");
            // 0 and 1604 continue with the next block. 3010 sets the Reboot flag and continues.
            // Any other code stores itself as the return code and breaks the loop, so the rest of
            // the blocks, this block's ARP entry and the InstallDate block are not processed.
            lsVbpCode.AppendLine("			switch ($CurrentExitCode) {");
            lsVbpCode.AppendLine("				\"0\" {");
            lsVbpCode.AppendLine("					\"Last command was successful.\"");
            lsVbpCode.AppendLine("					break");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("				\"1604\" {");
            lsVbpCode.AppendLine("					\"Last command reported its already installed. This will be ignored.\"");
            lsVbpCode.AppendLine("					break");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("				\"3010\" {");
            lsVbpCode.AppendLine("					\"Last command requested a system reboot.\"");
            lsVbpCode.AppendLine("					\"This will be signalized at end of package setup with exit code 3010.\"");
            lsVbpCode.AppendLine("					$global:Package[\"Reboot\"] = $true");
            lsVbpCode.AppendLine("					break");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("				default {");
            lsVbpCode.AppendLine("					$global:errormessage = \"Last command exited with an error! Package setup will will canceled!\"");
            lsVbpCode.AppendLine("					$global:returncode = $CurrentExitCode");
            lsVbpCode.AppendLine("					break installloop");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("		}");
            // The registry branch runs only for reg blocks, because those are the only ones that
            // leave $Command unset after the preparation step.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"reg\" ) {");
            lsVbpCode.AppendLine("			\"Registry: set value `\"${Path}\\${Value}=${Data}`\" (${ValueType})\"");
            lsVbpCode.AppendLine("			Set-RegistryValue -Path \"$Path\" -Value \"$Value\" -Data \"$Data\" -Type $ValueType");
            lsVbpCode.AppendLine("		}");

            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("		# setup ARP");
            // ARP data is written only for blocks with an ARPID that did not break the loop. The
            // Wow6432Node location is used only when the OS is x64, the process is x64 and
            // ARPWow6432Node is $true. Otherwise the current view's HKLM:\Software is used, giving
            // e.g. HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\<ARPID>.
            lsVbpCode.AppendLine("		if ( $CurrentSetup.ARPID ) {");
            lsVbpCode.AppendLine("			\"ARP: set `\"$CurrentSetup.ARPID`\"\"");
            lsVbpCode.AppendLine("			if ( $OS[\"Architecture\"] -eq 'x64' `");
            lsVbpCode.AppendLine("					-and $OS[\"ArchitectureEnvironment\"] -eq 'x64' `");
            lsVbpCode.AppendLine("					-and $CurrentSetup.ARPWow6432Node -eq $true ) {");
            lsVbpCode.AppendLine("				$ARPRegPath = $CommonDirs[\"HKLMSoftware32\"]");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			else { $ARPRegPath = $CommonDirs[\"HKLMSoftware_Current\"] }");
            lsVbpCode.AppendLine("			$ARPRegPath += \"\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\\" + $CurrentSetup.ARPID");
            // An explicit UninstallString is written as ExpandString. When none is given and none
            // exists in the registry yet, a message command is written instead, and the remove,
            // modify and repair flags are forced to $true so the lines below store 1.
            lsVbpCode.AppendLine("			if ( $CurrentSetup.UninstallString ) {");
            lsVbpCode.AppendLine("				Set-RegistryValue `");
            lsVbpCode.AppendLine("					-Path \"$ARPRegPath\" -Value \"UninstallString\" `");
            lsVbpCode.AppendLine("					-Data $CurrentSetup.UninstallString -Type ExpandString");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			elseif ( -not (Get-RegistryValue -path \"$ARPRegPath\" -value \"UninstallString\") ) {");
            lsVbpCode.AppendLine("				Set-RegistryValue `");
            lsVbpCode.AppendLine("					-Path \"$ARPRegPath\" -Value \"UninstallString\" `");
            lsVbpCode.AppendLine("					-Data	\"msg * `\"A uninstallation via this function is not intended.\" + `");
            lsVbpCode.AppendLine("							\"Ask your servicedesk or administrator how to do this.`\"\" `");
            lsVbpCode.AppendLine("					-Type ExpandString");
            lsVbpCode.AppendLine("				$CurrentSetup.ARPNoRemove = $true");
            lsVbpCode.AppendLine("				$CurrentSetup.ARPNoModify = $true");
            lsVbpCode.AppendLine("				$CurrentSetup.ARPNoRepair = $true");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPName )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"DisplayName\" -Data $CurrentSetup.ARPName }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPPublisher )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"Publisher\" -Data $CurrentSetup.ARPPublisher }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPVersion )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"DisplayVersion\" -Data $CurrentSetup.ARPVersion }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPIcon )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"DisplayIcon\" -Data $CurrentSetup.ARPIcon }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPContact )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"Contact\" -Data $CurrentSetup.ARPContact }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPComments )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"Comments\" -Data $CurrentSetup.ARPComments }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPHelpLink ) {");
            lsVbpCode.AppendLine("				Set-RegistryValue -Path \"$ARPRegPath\" -Value \"HelpLink\" -Data $CurrentSetup.ARPHelpLink -Type ExpandString");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPHelpTelephone )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"HelpTelephone\" -Data $CurrentSetup.ARPHelpTelephone }");
            // The four flags are written on every ARP pass, 1 when the block says $true and 0
            // otherwise. A block that leaves them out therefore resets any earlier value to 0.
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPNoModify -eq $true )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"NoModify\" -Data 0x1 -Type DWord }");
            lsVbpCode.AppendLine("			else { Set-RegistryValue -Path \"$ARPRegPath\" -Value \"NoModify\" -Data 0x0 -Type DWord }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPNoRemove -eq $true )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"NoRemove\" -Data 0x1 -Type DWord }");
            lsVbpCode.AppendLine("			else { Set-RegistryValue -Path \"$ARPRegPath\" -Value \"NoRemove\" -Data 0x0 -Type DWord }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPNoRepair -eq $true )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"NoRepair\" -Data 0x1 -Type DWord }");
            lsVbpCode.AppendLine("			else { Set-RegistryValue -Path \"$ARPRegPath\" -Value \"NoRepair\" -Data 0x0 -Type DWord }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.ARPSystemComponent -eq $true )");
            lsVbpCode.AppendLine("				{ Set-RegistryValue -Path \"$ARPRegPath\" -Value \"SystemComponent\" -Data 0x1 -Type DWord }");
            lsVbpCode.AppendLine("			else { Set-RegistryValue -Path \"$ARPRegPath\" -Value \"SystemComponent\" -Data 0x0 -Type DWord }");
            // URLUpdateInfo is deleted only when RemoveARPURLUpdateInfo is exactly $true. A
            // missing value is ignored.
            lsVbpCode.AppendLine("			if ( $CurrentSetup.RemoveARPURLUpdateInfo -eq $true ) {");
            lsVbpCode.AppendLine("				Remove-RegistryValue -Path \"$ARPRegPath\" -Value \"URLUpdateInfo\"");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("		} # end of setup ARP");
            lsVbpCode.AppendLine("	} # end of :installloop");
            lsVbpCode.AppendLine("	\"\"");
            lsVbpCode.AppendLine("}");

            #region Remove
            // Run-Uninstall reverses $Setup in place, so blocks added last are undone first. The
            // loop then mirrors Run-Install, but reads the Uninstall* keys and treats each type
            // differently.
            lsVbpCode.AppendLine("function Run-Uninstall {");
            lsVbpCode.AppendLine("	title \"Uninstallation\"");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("	[array]::Reverse($Setup)");
            lsVbpCode.AppendLine("	:removeloop foreach ($CurrentSetup in $Setup) {");
            lsVbpCode.AppendLine("		foreach ( $v in $SetupLoopVariables ) { Remove-Variable $v -ErrorAction SilentlyContinue }");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("		if ( $CurrentSetup.Architecture ) { if ( $CurrentSetup.Architecture -ne $OS[\"Architecture\"] ) { continue removeloop } }");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("		# prepare setup");
            // msi removal needs the GUID rather than Name. Trace for GUID {X}: msiexec.exe
            // /uninstall "{X}" "/qn REBOOT=ReallySuppress ALLUSERS=1", followed by REMOVE=A,B when
            // Features are listed and REMOVE=ALL when they are not.
            lsVbpCode.AppendLine("		if ( $CurrentSetup.Type.ToLower() -eq \"msi\" ) {");
            lsVbpCode.AppendLine("			# MSI setup");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.GUID ) { continue }");
            lsVbpCode.AppendLine("			$Command = $CommonDirs[\"System32_Current\"] + \"\\msiexec.exe\"");
            lsVbpCode.AppendLine("			$GUID = \"`\"\" + $CurrentSetup.GUID + \"`\"\"");
            lsVbpCode.AppendLine("			$Parameters = @(\"/uninstall\", $GUID, [String]$OS[\"MSIExecDefaultParameters\"])");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.MSILogfile ) {");
            lsVbpCode.AppendLine("				# for compatibility");
            lsVbpCode.AppendLine("				$CurrentSetup.LogFile = $CurrentSetup.MSILogfile");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.LogFile ) {");
            lsVbpCode.AppendLine("				$Parameters += \"/l*v \" + \"`\"\" + $CurrentSetup.LogFile + \"`\"\"");
            lsVbpCode.AppendLine("				if ( -not (Test-Path (split-path -parent $CurrentSetup.LogFile)) ) {");
            lsVbpCode.AppendLine("					New-Item -Path (split-path -parent $CurrentSetup.LogFile) -type directory -force | Out-Null");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.Properties ) {");
            lsVbpCode.AppendLine("				$Parameters += $CurrentSetup.Properties");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.Features ) {");
            lsVbpCode.AppendLine("				$OFSbak = $OFS");
            lsVbpCode.AppendLine("				$OFS = \",\"");
            lsVbpCode.AppendLine("				$Parameters += \"REMOVE=\" + $CurrentSetup.Features");
            lsVbpCode.AppendLine("				$OFS = $OFSbak");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			else {");
            lsVbpCode.AppendLine("				$Parameters += \"REMOVE=ALL\"");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("		}");
            // msp blocks are skipped on removal, so a patch goes away only together with its
            // product's msi removal.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"msp\" ) { continue }");
            // msu blocks are removed by wusa.exe /uninstall with the same package path that was
            // installed, so the .msu file must still be in the source folder.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"msu\" ) {");
            lsVbpCode.AppendLine("			# MSU update");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Name ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Path ) { $CurrentSetup.Path = $SourcePath; }");
            lsVbpCode.AppendLine("			$Command = $CommonDirs[\"System32_Current\"] + \"\\wusa.exe\"");
            lsVbpCode.AppendLine("			$MSU = \"`\"\" + $CurrentSetup.Path + \"\\\" + $CurrentSetup.Name + \"`\"\"");
            lsVbpCode.AppendLine("			$Parameters = @(\"/uninstall\", $MSU, \"/quiet\", \"/norestart\")");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.LogFile ) {");
            lsVbpCode.AppendLine("				$Parameters += \"/log:\" + \"`\"\" + $CurrentSetup.LogFile + \"`\"\"");
            lsVbpCode.AppendLine("				if ( -not (Test-Path (split-path -parent $CurrentSetup.LogFile)) ) {");
            lsVbpCode.AppendLine("					New-Item -Path (split-path -parent $CurrentSetup.LogFile) -type directory -force | Out-Null");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("		}");
            // ps, exe and directexe blocks use only UninstallName and UninstallParameters, and a
            // block without UninstallName is skipped. For exe blocks, UninstallPath defaults to
            // $SourcePath, the same rule as for install.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"ps\" ) {");
            lsVbpCode.AppendLine("			# PS command");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.UninstallName ) { continue }");
            lsVbpCode.AppendLine("			$Command = $CurrentSetup.UninstallName");
            lsVbpCode.AppendLine("			$Parameters = $CurrentSetup.UninstallParameters");
            lsVbpCode.AppendLine("		}");
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"exe\" ) {");
            lsVbpCode.AppendLine("			# executable setup");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.UninstallName ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.UninstallPath ) { $CurrentSetup.UninstallPath = $SourcePath; }");
            lsVbpCode.AppendLine("			$Command = $CurrentSetup.UninstallPath + \"\\\" + $CurrentSetup.UninstallName");
            lsVbpCode.AppendLine("			$Parameters = $CurrentSetup.UninstallParameters");
            lsVbpCode.AppendLine("		}");
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"directexe\" ) {");
            lsVbpCode.AppendLine("			# executable setup");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.UninstallName ) { continue }");
            lsVbpCode.AppendLine("			$Command = $CurrentSetup.UninstallName");
            lsVbpCode.AppendLine("			$Parameters = $CurrentSetup.UninstallParameters");
            lsVbpCode.AppendLine("		}");
            // reg removal needs only Path and Value. Data and ValueType are not read.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"reg\" ) {");
            lsVbpCode.AppendLine("			# registry setting");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Path ) { continue }");
            lsVbpCode.AppendLine("			if ( ! $CurrentSetup.Value ) { continue }");
            lsVbpCode.AppendLine("			$Path = $CurrentSetup.Path");
            lsVbpCode.AppendLine("			$Value = $CurrentSetup.Value");
            lsVbpCode.AppendLine("		}");
            lsVbpCode.AppendLine("		if ( -not $CurrentSetup.WindowStyle ) { $CurrentSetup.WindowStyle = \"Normal\" }");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("		# run setup");
            lsVbpCode.AppendLine("		if ( $Command ) {");
            // The run step matches install, but it uses UninstallAcceptExitCodes and ignores 1605
            // instead of 1604. A 3010 still sets the Reboot flag, and any other nonzero code stops
            // the remaining removals.
            lsVbpCode.AppendLine("			$CurrentExitCode = \"1860\"");
            lsVbpCode.AppendLine("			\"Command: $Command $Parameters\"");
            lsVbpCode.AppendLine("\t        if ( $CurrentSetup.Type.ToLower() -ne \"ps\") {");
            lsVbpCode.AppendLine("				if ($Parameters) {");
            lsVbpCode.AppendLine("\t\t        \t$CurrentExitCode = ( `");
            lsVbpCode.AppendLine("						Start-Process -Wait -WindowStyle $CurrentSetup.WindowStyle -Passthru `");
            lsVbpCode.AppendLine("							-FilePath \"$Command\" -ArgumentList \"$Parameters\" `");
            lsVbpCode.AppendLine("					).ExitCode");
            lsVbpCode.AppendLine("				} else {");
            lsVbpCode.AppendLine("					$CurrentExitCode = ( `");
            lsVbpCode.AppendLine("						Start-Process -Wait -WindowStyle $CurrentSetup.WindowStyle -Passthru `");
            lsVbpCode.AppendLine("							-FilePath \"$Command\" `");
            lsVbpCode.AppendLine("						).ExitCode");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			else {");
            lsVbpCode.AppendLine("				Invoke-Expression `");
            lsVbpCode.AppendLine("					-Command \"$Command -ErrorAction SilentlyContinue -ErrorVariable CurrentExitMessage $Parameters\"");
            lsVbpCode.AppendLine("				if ( $CurrentExitMessage ) { $CurrentExitCode = 1 }");
            lsVbpCode.AppendLine("				else { $CurrentExitCode = 0 }");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("\t        \"Exit code of last command: \" + $CurrentExitCode");
            lsVbpCode.AppendLine("\t        if ( $CurrentExitMessage ) { \"Error message of last command: $CurrentExitMessage\" }");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.UninstallAcceptExitCodes -contains $CurrentExitCode ) {");
            lsVbpCode.AppendLine("				\"This exit code ($CurrentExitCode) was expected so exit code 0 will be assumed.\"");
            lsVbpCode.AppendLine("				$CurrentExitCode = 0");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			if ( $CurrentSetup.Type.ToLower() -eq 'directexe' ) {");
            lsVbpCode.AppendLine("				\"This exit code ($CurrentExitCode) was expected so exit code 0 will be assumed.\"");
            lsVbpCode.AppendLine("				$CurrentExitCode = 0");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("\t        switch ($CurrentExitCode) {");
            lsVbpCode.AppendLine("				\"0\" {");
            lsVbpCode.AppendLine("					\"Last command was successful.\"");
            lsVbpCode.AppendLine("					break");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("				\"1605\" {");
            lsVbpCode.AppendLine("					\"Last command reported its NOT installed. This will be ignored.\"");
            lsVbpCode.AppendLine("					break");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("				\"3010\" {");
            lsVbpCode.AppendLine("					\"Last command requested a system reboot.\"");
            lsVbpCode.AppendLine("					\"This will be signalized at end of package setup with exit code 3010.\"");
            lsVbpCode.AppendLine("					$global:Package[\"Reboot\"] = $true");
            lsVbpCode.AppendLine("					break");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("				default {");
            lsVbpCode.AppendLine("					$global:errormessage = \"Last command exited with an error! Package setup will will canceled!\"");
            lsVbpCode.AppendLine("					$global:returncode = $CurrentExitCode");
            lsVbpCode.AppendLine("					break removeloop");
            lsVbpCode.AppendLine("				}");
            lsVbpCode.AppendLine("\t        }");
            lsVbpCode.AppendLine("		}");
            // After removing the value, the key itself is deleted only when it has no values and
            // no subkeys left. For the InstallDate block this removes
            // HKLM:\Software\_SW-Delivery\<ID> and leaves the parent key in place.
            lsVbpCode.AppendLine("		elseif ( $CurrentSetup.Type.ToLower() -eq \"reg\" ) {");
            lsVbpCode.AppendLine("			\"Registry: remove value `\"${Path}\\${Value}`\"\"");
            lsVbpCode.AppendLine("			Remove-RegistryValue -Path \"$Path\" -Value \"$Value\"");
            lsVbpCode.AppendLine("			if ( -not (get-itemproperty \"$Path\" -ErrorAction SilentlyContinue) `");
            lsVbpCode.AppendLine("					-and -not (get-childitem \"$Path\" -ErrorAction SilentlyContinue)) {");
            lsVbpCode.AppendLine("				\"Registry: remove Path `\"$Path`\"\"");
            lsVbpCode.AppendLine("				Remove-Item \"$Path\" -ErrorAction SilentlyContinue | Out-Null");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("		}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("		# remove ARP");
            // The ARP key and all its subkeys are deleted only when the block has an ARPID and
            // UninstallARP is exactly $true. The location is chosen with the same rule as at
            // install, so both actions address the same key.
            lsVbpCode.AppendLine("        if ( $CurrentSetup.ARPID -and $CurrentSetup.UninstallARP -eq $true ) {");
            lsVbpCode.AppendLine("			\"ARP: remove `\"$CurrentSetup.ARPID`\"\"");
            lsVbpCode.AppendLine("			if ( $OS[\"Architecture\"] -eq 'x64' `");
            lsVbpCode.AppendLine("					-and $OS[\"ArchitectureEnvironment\"] -eq 'x64' `");
            lsVbpCode.AppendLine("					-and $CurrentSetup.ARPWow6432Node -eq $true ) {");
            lsVbpCode.AppendLine("				$ARPRegPath = $CommonDirs[\"HKLMSoftware32\"]");
            lsVbpCode.AppendLine("			}");
            lsVbpCode.AppendLine("			else { $ARPRegPath = $CommonDirs[\"HKLMSoftware_Current\"] }");
            lsVbpCode.AppendLine("			$ARPRegPath += \"\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\\" + $CurrentSetup.ARPID");
            lsVbpCode.AppendLine("			Remove-Item \"$ARPRegPath\" -recurse -force -ErrorAction SilentlyContinue");
            lsVbpCode.AppendLine("        } # end of remove ARP");
            lsVbpCode.AppendLine("	} # end of :removeloop");
            lsVbpCode.AppendLine("	\"\"");
            lsVbpCode.AppendLine("}");

            #endregion
            // Write-Configuration backs the info action. It prints the global settings and each
            // hash sorted by key name, and prints every setup block as its own table.
            lsVbpCode.AppendLine("function Write-Configuration {");
            lsVbpCode.AppendLine("	title \"Configuration\"");
            lsVbpCode.AppendLine("	\"===== Global variables and constants =====\"; \"\"");
            lsVbpCode.AppendLine("	\"Action = $Action\"");
            lsVbpCode.AppendLine("	\"ConfirmPreference = $ConfirmPreference\"");
            lsVbpCode.AppendLine("	\"ErrorActionPreference = $ErrorActionPreference\"");
            lsVbpCode.AppendLine("	\"LogFile = $LogFile\"");
            lsVbpCode.AppendLine("	\"Parameters = \" + [String]$Parameters");
            lsVbpCode.AppendLine("	\"SourcePath = $SourcePath\"");
            lsVbpCode.AppendLine("	\"ScriptName = $ScriptName\"");
            lsVbpCode.AppendLine("	\"VERSION (of script) = $VERSION\"");
            lsVbpCode.AppendLine("	\"\"");
            lsVbpCode.AppendLine("	\"===== Hash `$Package =====\";");
            lsVbpCode.AppendLine("	$Package.GetEnumerator() | sort name | Format-Table;");
            lsVbpCode.AppendLine("	\"===== Hash `$Organization =====\";");
            lsVbpCode.AppendLine("	$Organization.GetEnumerator() | sort name | Format-Table;");
            lsVbpCode.AppendLine("	\"===== Hash `$OS =====\";");
            lsVbpCode.AppendLine("	$OS.GetEnumerator() | sort name | Format-Table;");
            lsVbpCode.AppendLine("	\"===== Hash `$CommonDirs =====\";");
            lsVbpCode.AppendLine("	$CommonDirs.GetEnumerator() | sort name | Format-Table;");
            lsVbpCode.AppendLine("	\"===== Hash `$Setup =====\";");
            lsVbpCode.AppendLine("	foreach ($CurrentSetup in $Setup) {");
            lsVbpCode.AppendLine("		$CurrentSetup.GetEnumerator() | sort name | Format-Table;");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("function Write-Help {");
            lsVbpCode.AppendLine("	title \"Usage\"");
            lsVbpCode.AppendLine("	\"$ScriptName { install | remove | check | reinstall* | repair* } [-f]* [-l LogFile]*\"");
            lsVbpCode.AppendLine("	\"$ScriptName { info | summary* | help }\"");
            lsVbpCode.AppendLine("	\"$ScriptName exportxml Output-Filename\"");
            lsVbpCode.AppendLine("	\"(* not implemented yet)\"");
            lsVbpCode.AppendLine("	\"\"");
            lsVbpCode.AppendLine("	\"check:     Test if deployment was successful.\"");
            lsVbpCode.AppendLine("	\"           Resulting exit code will be the count of failed setup\"");
            lsVbpCode.AppendLine("	\"           actions. If exit code is 1024 a script error occurred.\"");
            lsVbpCode.AppendLine("	\"exportxml: Exports package configuration to an XML file.\"");
            lsVbpCode.AppendLine("	\"help:      Shows this help.\"");
            lsVbpCode.AppendLine("	\"info:      Shows package informations and script configuration.\"");
            lsVbpCode.AppendLine("	\"install:   Installs this package to the system.\"");
            lsVbpCode.AppendLine("	\"remove:    Removes this package from the system.\"");
            lsVbpCode.AppendLine("}");
            // A successful run that recorded a reboot request turns return code 0 into 3010. Any
            // nonzero code, including a check failure count, prints the failure message and is
            // left unchanged.
            lsVbpCode.AppendLine("function Write-DeploymentResultMessages {");
            lsVbpCode.AppendLine("	if ($global:returncode -eq 0) {");
            lsVbpCode.AppendLine("		\"RESULT: Deployment of `\"\" + [String]$Package[\"Vendor\",\"Product\",\"Version\",\"Architecture\"] + \"`\" was successful.\"");
            lsVbpCode.AppendLine("		if ($global:Package[\"Reboot\"] -eq $true) {");
            lsVbpCode.AppendLine("			\"But a restart of the system is neccessary to complete installation!\"");
            lsVbpCode.AppendLine("			$global:returncode = 3010");
            lsVbpCode.AppendLine("		}");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	else {");
            lsVbpCode.AppendLine("		\"RESULT: Deployment of `\"\" + [String]$Package[\"Vendor\",\"Product\",\"Version\",\"Architecture\"] + \"`\" was NOT successful!\"");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("}");
            // Write-XML exports the Package and Organization hashes, only LogFile and
            // MSIExecDefaultParameters from OS, and the Setup list. These are the keys the
            // Get-*Configuration functions read back from the imported XML, while the rest of OS
            // is recomputed at every start.
            lsVbpCode.AppendLine("function Write-XML {");
            lsVbpCode.AppendLine("	param (");
            lsVbpCode.AppendLine("		[Parameter(Mandatory=$true)][String]$Path");
            lsVbpCode.AppendLine("	)");
            lsVbpCode.AppendLine("	title \"Export XML\"");
            lsVbpCode.AppendLine("	if ( ! $Path ) {");
            lsVbpCode.AppendLine("		$global:errormessage = \"Missing file argument for XML output!\"");
            lsVbpCode.AppendLine("		$global:returncode = 1");
            lsVbpCode.AppendLine("		return");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	Export-Clixml -Path $Path -InputObject @{");
            lsVbpCode.AppendLine("		Package = $global:Package;");
            lsVbpCode.AppendLine("		Organization = $global:Organization;");
            lsVbpCode.AppendLine("		OS = @{");
            lsVbpCode.AppendLine("			LogFile = $global:OS[\"LogFile\"];");
            lsVbpCode.AppendLine("			MSIExecDefaultParameters = $global:OS[\"MSIExecDefaultParameters\"];");
            lsVbpCode.AppendLine("		};");
            lsVbpCode.AppendLine("		Setup = $global:Setup;");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	\"Package configuration exported to '\" + (Resolve-Path -Path $Path).Path + \"'.\"");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * main:");
            // The banner uses the Organization and Package hashes, so it can only be printed after
            // both configuration functions have run.
            lsVbpCode.AppendLine("hr");
            lsVbpCode.AppendLine("$Organization[\"Name\"] + \" - Deployment Setup Script - Version ${VERSION}\"");
            lsVbpCode.AppendLine("\"Unattended Setup of `\"\" + [String]$Package[\"Vendor\",\"Product\",\"Version\",\"Architecture\"] + \"`\"\"");
            lsVbpCode.AppendLine("");

            // The return code starts at 0 for each run. The first argument becomes $Action and any
            // remaining arguments go into $Parameters: a single extra argument arrives as a
            // string, two or more as an array. For example, "exportxml C:\out.xml" gives Action
            // "exportxml" and Parameters "C:\out.xml".
            lsVbpCode.AppendLine("$global:returncode = 0");
            lsVbpCode.AppendLine("$Action, $Parameters = $args;");
            // Without arguments, $Action becomes 'none'. That matches no action pattern, so the
            // default branch prints the help and sets return code 1.
            lsVbpCode.AppendLine("if ( -not $Action) { $Action = 'none' }");
            // Changing to the script folder makes relative paths inside jobs resolve against it.
            // The setup list is built only now, after $CommonDirs and $SourcePath exist, so blocks
            // can use both.
            lsVbpCode.AppendLine("Set-Location \"$SourcePath\"");
            lsVbpCode.AppendLine("Get-SetupJobs");
            lsVbpCode.AppendLine("");

            // The action is lowercased and matched with anchored patterns. "remove" and
            // "uninstall" both lead to Run-Uninstall, and several help spellings lead to
            // Write-Help.
            lsVbpCode.AppendLine("switch -regex ($Action.ToLower()) {");
            lsVbpCode.AppendLine("	\"^install$\"				{ Run-Install; Write-DeploymentResultMessages }");
            lsVbpCode.AppendLine("\t\"^(remove|uninstall)$\"\t{ Run-Uninstall; Write-DeploymentResultMessages }");
            lsVbpCode.AppendLine("	\"^check$\"				{ Run-Check; Write-DeploymentResultMessages }");
            lsVbpCode.AppendLine("\t\"^reinstall$\"\t\t\t{ niy }");
            lsVbpCode.AppendLine("	\"^repair$\"				{ niy }");
            lsVbpCode.AppendLine("	\"^info$\"				{ Write-Configuration }");
            lsVbpCode.AppendLine("	\"^summary$\"				{ niy }");
            lsVbpCode.AppendLine("	\"^(help|--help|-help|-h|-\\?|\\/\\?|\\?)$\"	{ Write-Help }");
            lsVbpCode.AppendLine("	\"^exportxml$\" {");
            // exportxml needs exactly one extra argument. An array from two or more arguments, or
            // no argument at all, sets return code 1 without writing a file.
            lsVbpCode.AppendLine("		if ( $Parameters -and ($Parameters.GetType().Name -eq \"String\") ) {");
            lsVbpCode.AppendLine("			Write-XML -Path $Parameters");
            lsVbpCode.AppendLine("		}");
            lsVbpCode.AppendLine("		else {");
            lsVbpCode.AppendLine("			$global:errormessage = \"Missing or wrong file argument for XML output!\"");
            lsVbpCode.AppendLine("			$global:returncode = 1");
            lsVbpCode.AppendLine("		}");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("	default	{");
            lsVbpCode.AppendLine("		Write-Help");
            lsVbpCode.AppendLine("		$global:errormessage = \"Missing or wrong arguments! See documentation and usage above.\"");
            lsVbpCode.AppendLine("		$global:returncode = 1");
            lsVbpCode.AppendLine("	}");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# * closing:");
            // On a nonzero result the stored error message is printed when there is one. A check
            // run without such a message prints only the exit code, because that code is a count
            // of failed checks rather than an error.
            lsVbpCode.AppendLine("title \"End\"");
            lsVbpCode.AppendLine("if ($global:returncode -ne 0) {");
            lsVbpCode.AppendLine("	if ($global:errormessage) { \"ERROR: \" + $global:errormessage }");
            lsVbpCode.AppendLine("	elseif ($Action.ToLower() -ne \"check\") { \"An error occurred!\" }");
            lsVbpCode.AppendLine("	\"Exit code: $global:returncode\"");
            lsVbpCode.AppendLine("}");
            lsVbpCode.AppendLine("\"\"");
            // The transcript is stopped only when a log file was set up. The exit code passed to
            // the caller is 0, 3010, a check failure count, 1024, 1 or the exit code of the
            // command that failed.
            lsVbpCode.AppendLine("if ( $LogFile ) { Stop-Transcript }");
            lsVbpCode.AppendLine("exit $global:returncode");
            lsVbpCode.AppendLine("# **************************************************************************************************");
            lsVbpCode.AppendLine("# END");
            lsVbpCode.AppendLine("");
            #endregion

            // The assembled script text is passed through ConvertWindowsVariablesToPowershell
            // before being returned, so the caller receives that function's result rather than the
            // raw builder content.
            return ConvertWindowsVariablesToPowershell(lsVbpCode.ToString());
        }


        #endregion
    }
}
