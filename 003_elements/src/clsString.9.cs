/*
 * Turns raw strings gathered elsewhere into display names, icon file names, category labels and
 * normalised version numbers; no fields are declared here, so every method works only on its
 * arguments. Most methods start from a default result and then run a series of independent tests
 * in which each match overwrites the result, so the last matching test decides the outcome and
 * reordering the tests changes the results. GetRealOS is the one method that reads outside data:
 * it looks up long OS names in a caller-supplied DataTable by its OSTitle column. The Major,
 * Minor, Build and Revision getters all parse the four-part string produced by
 * GetCalculatedVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using elements;
using System.Text.RegularExpressions;
using System.Data;

namespace elements
{
    public partial class clsString
    {
        /// <summary>
        /// Builds an OS display name from several sources in priority order. Windows names are
        /// first looked up in loOSTable from keywords in lsOperatingSystem, then non-Windows
        /// keywords set fixed names. The switch on lsExactOS runs only if nothing was found, and so
        /// does a "10 Pro"/"10 Enterprise" match on lsWMIName. Last, a Windows 11 match on
        /// lsWMIName overrides everything before it. loOSTable must carry OSTitle and OSLongTitle
        /// columns; the result is "Unknown" when no source matches.
        /// </summary>
        public static string GetRealOS(string lsOperatingSystem, string lsWMIName, string lsArchitecture, string lsExactOS, System.Data.DataTable loOSTable)
        {
            // Both "Unknown" and "" count as not yet resolved in the later fallback steps, so a
            // table row whose OSLongTitle is empty still lets lsExactOS and lsWMIName decide.
            string lsReturn = "Unknown";
            // Architecture is reduced to exactly "x64" or "x86". Any lsArchitecture containing
            // "64", such as "AMD64" or "64-bit", counts as x64; everything else, including an
            // empty string, counts as x86.
            string lsOSArchitecture = "x86";
            string lsOSType = "";
            
            if (lsArchitecture.Contains("64"))
            {
                lsOSArchitecture = "x64";
            }
            // Server and client descriptions take separate branches because they use different
            // edition words and different OSTitle keys; keyword tests in this branch are
            // case-insensitive through ToLower.
            if (lsOperatingSystem.ToLower().Contains("server"))
            {
                lsOSType = "Standard";
                // The edition starts as Standard and becomes Enterprise only when "ent" appears
                // anywhere in the lowercased text, e.g. "Windows Server 2008 R2 Enterprise".
                if (lsOperatingSystem.ToLower().Contains("ent"))
                {
                    lsOSType = "Enterprise";
                }
                if (lsOperatingSystem.ToLower().Contains("2003"))
                {
                    if (lsOSArchitecture == "x64")
                    {
                        try
                        {
                            // DataTable.Select filters rows with an expression on OSTitle, and
                            // indexing [0] on an empty result throws. The empty catch then keeps
                            // the previous lsReturn, so a missing row leaves the name unchanged
                            // instead of failing the call.
                            lsReturn = loOSTable.Select("OSTitle='2K3ENT x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                    }
                    else
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='2K3ENT x86'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                    }
                }
                // The Standard row is looked up first and is replaced by the Enterprise row only
                // when the edition is Enterprise, so a missing Enterprise row keeps the Standard
                // name rather than "Unknown". These server versions use only x64 keys, whatever
                // lsOSArchitecture says.
                if (lsOperatingSystem.ToLower().Contains("2008"))
                {
                    try
                    {
                        lsReturn = loOSTable.Select("OSTitle='2K8STD x64'")[0]["OSLongTitle"].ToString();
                    }
                    catch
                    { 
                    }
                    if (lsOSType == "Enterprise")
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='2K8ENT x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                    }
                }
                // A description containing "2011" is mapped to the same 2K8 rows as "2008".
                if (lsOperatingSystem.ToLower().Contains("2011"))
                {
                    try
                    {
                        lsReturn = loOSTable.Select("OSTitle='2K8STD x64'")[0]["OSLongTitle"].ToString();
                    }
                    catch
                    { 
                    }
                    if (lsOSType == "Enterprise")
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='2K8ENT x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                    }
                }
                if (lsOperatingSystem.ToLower().Contains("2012"))
                {
                    // "r2" is tested on the lowercased text, so "R2" in any case selects the R2
                    // rows; otherwise the plain 2012 rows are used.
                    if (lsOperatingSystem.ToLower().Contains("r2"))
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='2K12STDR2 x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='2K12ENTR2 x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                    else
                    {

                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='2K12STD x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='2K12ENT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                }
            }
            else
            {
                // Edition tests run in order and each overwrites the one before, and "ent" is
                // tested last. Any text containing "ent" is therefore Enterprise even when "pro"
                // or "ult" also appear. Standard, Home and Professional have no rows of their own
                // below, so they all get the base PRO rows, or VIBUS for Vista.
                lsOSType = "Standard";
                if (lsOperatingSystem.ToLower().Contains("pro"))
                {
                    lsOSType = "Professional";
                }
                if (lsOperatingSystem.ToLower().Contains("ult"))
                {
                    lsOSType = "Ultimate";
                }
                if (lsOperatingSystem.ToLower().Contains("home"))
                {
                    lsOSType = "Home";
                }
                if (lsOperatingSystem.ToLower().Contains("ent"))
                {
                    lsOSType = "Enterprise";
                }
                if (lsOperatingSystem.ToLower().Contains("2000"))
                {
                    lsReturn = loOSTable.Select("OSTitle='2K X86'")[0]["OSLongTitle"].ToString();
                }
                // XP has only architecture-specific rows and no edition variants.
                if (lsOperatingSystem.ToLower().Contains("xp"))
                {
                    if (lsOSArchitecture == "x64")
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='XP X64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                    }
                    else
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='XP X86'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                    }
                }
                // Vista has a base row and an Enterprise row only, so every other edition,
                // Ultimate included, gets the base VIBUS row.
                if (lsOperatingSystem.ToLower().Contains("vista"))
                {
                    if (lsOSArchitecture == "x64")
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='VIBUS x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='VIENT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='VIBUS x86'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='VIENT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                }
                // Version digits are matched as plain substrings of the original text, and each
                // block overwrites lsReturn. A text containing several of "7", "8", "8.1" and "10"
                // runs every matching block, and the last one wins.
                if (lsOperatingSystem.Contains("7"))
                {
                    // Each client version does the same lookup in steps: the PRO row as a base,
                    // then the ENT row for Enterprise or the ULT row for Ultimate. Each step has
                    // its own try, so a missing edition row keeps the base name.
                    if (lsOSArchitecture == "x64")
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='W7PRO x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W7ENT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                        if (lsOSType == "Ultimate")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W7ULT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='W7PRO x86'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W7ENT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                        if (lsOSType == "Ultimate")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W7ULT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                }
                if (lsOperatingSystem.Contains("8"))
                {
                    if (lsOSArchitecture == "x64")
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='W8PRO x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W8ENT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                        if (lsOSType == "Ultimate")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W8ULT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='W8PRO x86'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W8ENT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                        if (lsOSType == "Ultimate")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W8ULT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                }
                // "8.1" also contains "8", so "Windows 8.1 Pro" on x64 first gets the W8PRO x64
                // name in the block above and is then replaced here by W81PRO x64. This block must
                // stay after the "8" block.
                if (lsOperatingSystem.Contains("8.1"))
                {
                    if (lsOSArchitecture == "x64")
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='W81PRO x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W81ENT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                        if (lsOSType == "Ultimate")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W81ULT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='W81PRO x86'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W81ENT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                        if (lsOSType == "Ultimate")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W81ULT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                }
                // As the last client block, a match on "10" replaces any name set by the 7, 8 or
                // 8.1 blocks.
                if (lsOperatingSystem.Contains("10"))
                {
                    if (lsOSArchitecture == "x64")
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='W10PRO x64'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W10ENT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                        if (lsOSType == "Ultimate")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W10ULT x64'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            lsReturn = loOSTable.Select("OSTitle='W10PRO x86'")[0]["OSLongTitle"].ToString();
                        }
                        catch
                        { 
                        }
                        if (lsOSType == "Enterprise")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W10ENT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                        if (lsOSType == "Ultimate")
                        {
                            try
                            {
                                lsReturn = loOSTable.Select("OSTitle='W10ULT x86'")[0]["OSLongTitle"].ToString();
                            }
                            catch
                            { 
                            }
                        }
                    }
                }
            }
            // Non-Windows keywords are tested after both Windows branches and overwrite whatever
            // those produced. Among themselves the last match wins, so "ubuntu linux" yields
            // "Linux" and then "Ubuntu".
            if (lsOperatingSystem.ToLower().Contains("ios"))
            {
                lsReturn = "iOS";
            }
            if (lsOperatingSystem.ToLower().Contains("osx"))
            {
                lsReturn = "macOS";
            }
            if (lsOperatingSystem.ToLower().Contains("macos"))
            {
                lsReturn = "macOS";
            }
            if (lsOperatingSystem.ToLower().Contains("linux"))
            {
                lsReturn = "Linux";
            }
            if (lsOperatingSystem.ToLower().Contains("ubuntu"))
            {
                lsReturn = "Ubuntu";
            }
            if (lsOperatingSystem.ToLower().Contains("posix"))
            {
                lsReturn = "Posix";
            }
            if (lsOperatingSystem.ToLower().Contains("arduino"))
            {
                lsReturn = "Arduino";
            }
            
            // The lsExactOS switch runs only when the keyword steps produced nothing, so it acts
            // as a fallback rather than an override. The identifier is uppercased so lowercase
            // input also matches the cases; an unlisted identifier hits the default and leaves
            // "Unknown".
            if (lsReturn == "Unknown" || lsReturn == "")
            {
                switch (lsExactOS.ToUpper())
                {
                    case "4583792D-CA0C-42A0-A715-03D7D42CBDBE":
                        lsReturn = "Windows 7 x86";
                        // At this point lsOSArchitecture is always "x64" or "x86", so ToLower
                        // changes nothing. Each case starts from the x86 name and switches to x64.
                        if (lsOSArchitecture.ToLower() == "x64")
                        {
                            lsReturn = "Windows 7 x64";
                        }
                        break;
                    case "972A686E-DC39-444E-9192-C4DCE60AC51C":
                        lsReturn = "Windows 10 x86";
                        if (lsOSArchitecture.ToLower() == "x64")
                        {
                            lsReturn = "Windows 10 x64";
                        }
                        break;
                    case "14F93F48-B889-4F43-80A3-34C41673BE5E":
                        lsReturn = "Windows Server 2008 x86";
                        if (lsOSArchitecture.ToLower() == "x64")
                        {
                            lsReturn = "Windows Server 2008 x64";
                        }
                        break;
                    case "392E880E-0CF7-46EE-9477-50A1A6855259":
                        lsReturn = "Windows 8 x86";
                        if (lsOSArchitecture.ToLower() == "x64")
                        {
                            lsReturn = "Windows 8 x64";
                        }
                        break;
                    case "B47F7E3D-229F-4294-9B93-52E6FA197B5F":
                        lsReturn = "Windows Server 2012 x86";
                        if (lsOSArchitecture.ToLower() == "x64")
                        {
                            lsReturn = "Windows Server 2012 x64";
                        }
                        break;
                    default:
                        break;
                }
            }
            
            // This fallback only fills a still-unresolved result, and its fixed names end in x64
            // whatever lsArchitecture said. "10 Enterprise" is tested after "10 Pro", so a name
            // containing both ends as Enterprise.
            if (lsWMIName != "")
            {
                if (lsReturn == "" || lsReturn.ToLower() == "unknown")
                {
                    if (lsWMIName.ToString().Contains("10 Pro"))
                    {
                        lsReturn = "Windows 10 Professional x64";
                    }
                    if (lsWMIName.ToString().Contains("10 Enterprise"))
                    {
                        lsReturn = "Windows 10 Enterprise x64";
                    }
                }
            }

            // Unlike the block above, this Windows 11 test does not require an unresolved result.
            // A lsWMIName such as "Microsoft Windows 11 Pro" replaces any name found earlier,
            // including a table lookup. A name that contains " 11" but neither "11 Pro" nor "11
            // Ent" leaves lsReturn as it was.
            if(lsWMIName.Contains(" 11"))
            {
                if (lsWMIName.ToString().Contains("11 Pro"))
                {
                    lsReturn = "Windows 11 Professional x64";
                }
                if (lsWMIName.ToString().Contains("11 Ent"))
                {
                    lsReturn = "Windows 11 Enterprise x64";
                }
            }

            return lsReturn;
        }
    
        /// <summary>
        /// Picks an icon file name for a patch from its type, severity, category and title,
        /// starting from a generic package icon. Tests run from broad to specific and each match
        /// overwrites, so product keywords in the title beat severity and category. For example, a
        /// critical patch titled "Security Update for SQL Server" ends as sql.svg, not error2.svg.
        /// </summary>
        public static string GetImageForPatch(string lsType, string lsSeverity, string lsCategory, string lsTitle)
        {
            string lsReturn = "packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30.svg";
            if (lsSeverity.ToLower() == "critical")
            {
                lsReturn = "error2.svg";
            }
            // "demand" and "feature" are case-insensitive substrings of the category or title. The
            // next test narrows titles containing "feature update to windows" to the major-build
            // icon, which works only because it runs after this one.
            if (lsCategory.ToLower().Contains("demand") || lsTitle.ToLower().Contains("feature") || lsCategory.ToLower().Contains("feature"))
            {
                lsReturn = "packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
            }
            if(lsTitle.ToLower().Contains("feature update to windows"))
            {
                lsReturn = "majorbuild.svg";
            }
            // The driver type is matched exactly, ignoring case, and still gives way to any of the
            // title keyword tests below.
            if (lsType.ToLower() == "driver")
            {
                lsReturn = "packagetype01463bf3-2e83-4951-9048-7a6e0885394c.svg";
            }
            // Office product names are substring tests on the lowercased title. Any title
            // containing one of these words, such as "project" or "word", gets office.svg unless a
            // later test also matches.
            if (lsTitle.ToLower().Contains("office") || lsTitle.ToLower().Contains("excel") || lsTitle.ToLower().Contains("word") || lsTitle.ToLower().Contains("powerpoint") || lsTitle.ToLower().Contains("outlook") || lsTitle.ToLower().Contains("publisher") || lsTitle.ToLower().Contains("project") || lsTitle.ToLower().Contains("visio") || lsTitle.ToLower().Contains("onedrive") || lsTitle.ToLower().Contains("onenote") || lsTitle.ToLower().Contains("sharepoint") || lsTitle.ToLower().Contains("infopath") || lsTitle.ToLower().Contains("microsoft access"))
            {
                lsReturn = "office.svg";
            }

            if (lsTitle.ToLower().Contains("flash"))
            {
                lsReturn = "adobeflash.svg";
            }
            if(lsTitle.ToLower().Contains("skype"))
            {
                lsReturn = "skype.svg";
            }
            if (lsTitle.ToLower().Contains("sql") )
            {
                lsReturn = "sql.svg";
            }
            // A title like "Security Update for SQL Server and .NET" gets sql.svg at the previous
            // test and then dotnet.svg here, because the later match wins.
            if (lsTitle.ToLower().Contains(".net") || lsTitle.ToLower().Contains("visual"))
            {
                lsReturn = "dotnet.svg";
            }
            if (lsTitle.ToLower().Contains("silverlight"))
            {
                lsReturn = "silverlight.svg";
            }
            // This is the last test, so a Defender title or one containing 890830 overrides every
            // other icon choice.
            if (lsTitle.ToLower().Contains("defender") || lsTitle.ToLower().Contains("890830"))
            {
                lsReturn = "defenderscan.svg";
            }
            return lsReturn;

        }
        /// <summary>
        /// Maps a file name or path to an icon by its extension. The text is lowercased first, so
        /// ".PDF" and ".pdf" match alike, and a name with no listed extension keeps
        /// file_default.svg. Extensions are tested with EndsWith, so "report.pdf.zip" is judged
        /// only by ".zip".
        /// </summary>
        public string GetImageForFileType(string lsString)
        {

            string lsReturn = "file_default.svg";
            lsString = lsString.ToLower();
            if (lsString.EndsWith(".pdf"))
            {
                lsReturn = "file_pdf.svg";
            }
            if (lsString.EndsWith(".avi") || lsString.EndsWith(".mpg") || lsString.EndsWith(".mpeg") || lsString.EndsWith(".wmv") || lsString.EndsWith(".mp4"))
            {
                lsReturn = "file_mpg.svg";
            }
            if (lsString.EndsWith(".bmp") || lsString.EndsWith(".jpg") || lsString.EndsWith(".jpeg") || lsString.EndsWith(".png") || lsString.EndsWith(".svg"))
            {
                lsReturn = "file_bmp.svg";
            }
            if (lsString.EndsWith(".doc") || lsString.EndsWith(".rtf") || lsString.EndsWith(".docx"))
            {
                lsReturn = "file_doc.svg";
            }
            if (lsString.EndsWith(".msg") || lsString.EndsWith(".eml"))
            {
                lsReturn = "file_msg.svg";
            }
            if (lsString.EndsWith(".dll") || lsString.EndsWith(".sys") || lsString.EndsWith(".tlb") || lsString.EndsWith(".ocx"))
            {
                lsReturn = "file_dll.svg";
            }
            // Help files are the only extensions here that map to a .gif name.
            if (lsString.EndsWith(".chm") || lsString.EndsWith(".hlp"))
            {
                lsReturn = "file_default.gif";
            }
            if (lsString.EndsWith(".exe"))
            {
                lsReturn = "file_exe.svg";
            }
            if (lsString.EndsWith(".htm") || lsString.EndsWith(".html"))
            {
                lsReturn = "file_html.svg";
            }
            if (lsString.EndsWith(".ini"))
            {
                lsReturn = "file_txt.svg";
            }
            // ".xml" is tested a second time near the end, and that later test reassigns lsReturn,
            // so an .xml name leaves this method with file_xml.svg.
            if (lsString.EndsWith(".xml"))
            {
                lsReturn = "file_xml.xvg";
            }
            // The four Windows Installer extensions .msi, .msu, .mst and .msp share one package
            // icon.
            if (lsString.EndsWith(".msi"))
            {
                lsReturn = "packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
            }
            if (lsString.EndsWith(".msu"))
            {
                lsReturn = "packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
            }
            if (lsString.EndsWith(".mst"))
            {
                lsReturn = "packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
            }
            if (lsString.EndsWith(".msp"))
            {
                lsReturn = "packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
            }
            if (lsString.EndsWith(".mdb") || lsString.EndsWith(".mdbx"))
            {
                lsReturn = "file_default.svg";
            }
            if (lsString.EndsWith(".ppt") || lsString.EndsWith(".pptx") || lsString.EndsWith(".pot") || lsString.EndsWith(".potx"))
            {
                lsReturn = "file_ppt.svg";
            }
            if (lsString.EndsWith(".pub") || lsString.EndsWith(".pubx"))
            {
                lsReturn = "file_default.svg";
            }
            if (lsString.EndsWith(".txt") || lsString.EndsWith(".log"))
            {
                lsReturn = "file_txt.svg";
            }
            if (lsString.EndsWith(".vsd"))
            {
                lsReturn = "file_default.svg";
            }
            if (lsString.EndsWith(".wav") || lsString.EndsWith(".mp3"))
            {
                lsReturn = "file_wav.svg";
            }
            if (lsString.EndsWith(".xls") || lsString.EndsWith(".xlsx"))
            {
                lsReturn = "file_xls.svg";
            }
            if (lsString.EndsWith(".zip") || lsString.EndsWith(".rar") || lsString.EndsWith(".r00") || lsString.EndsWith(".r01") || lsString.EndsWith(".7z"))
            {
                lsReturn = "file_zip.svg";
            }
            if (lsString.EndsWith(".vbs") || lsString.EndsWith(".js"))
            {
                lsReturn = "file_txt.svg";
            }
            if (lsString.EndsWith(".inc"))
            {
                lsReturn = "file_txt.svg";
            }
            if (lsString.EndsWith(".xml"))
            {
                lsReturn = "file_xml.svg";
            }
            if (lsString.EndsWith(".sft"))
            {
                lsReturn = "file_default.svg";
            }
            if (lsString.EndsWith(".dff"))
            {
                lsReturn = "file_dff.svg";
            }

            return lsReturn;
        }

        /// <summary>
        /// Only REG_DWORD and REG_BINARY get the dword icon. Every other value, including
        /// REG_EXPAND_SZ and unknown or empty strings, ends with the reg_sz icon. The comparison
        /// ignores case through ToUpper.
        /// </summary>
        public string GetImageForRegistryType(string lsString)
        {
            string lsReturn = "reg_sz_16.png";

            lsString = lsString.ToUpper();
            if (lsString == "REG_DWORD" || lsString == "REG_BINARY")
            {
                lsReturn = "reg_dword_16.png";
            }
            if (lsString == "REG_EXPAND_SZ")
            {
                lsReturn = "reg_sz_16.png";
            }
            return lsReturn;
        }

        /// <summary>
        /// Chooses the script icon only when both bits with values 2 and 4 are set in liType. For
        /// example, 6 and 38 (32+4+2) give file_vbs_16.gif, while 2, 4 or 32 give file_exe_16.gif.
        /// Convert.ToInt16 throws an OverflowException for values outside -32768..32767.
        /// </summary>
        public string GetImageForCustomAction(int liType)
        {
            string lsReturn = "file_exe_16.gif";

            if ((Convert.ToInt16(liType) & 6) == 6)
            {
                lsReturn = "file_vbs_16.gif";
            }

            return lsReturn;
        }

        /// <summary>
        /// Returns false when the value contains "corporation" or "inc" anywhere in its lowercased
        /// text, or has fewer than 4 characters. "Microsoft Corporation" and "HP" give false and
        /// "Adobe" gives true. Because "inc" is a substring test, any name containing those three
        /// letters in a row is also rejected; an empty string gives false.
        /// </summary>
        public bool IsValidManufacturerPattern(string lsValue)
        {
            bool lbReturn = true;

            if (lsValue.ToLower().Contains("corporation"))
            {
                lbReturn = false;
            }
            if (lsValue.ToLower().Contains("inc"))
            {
                lbReturn = false;
            }
            if (lsValue.Length < 4)
            {
                lbReturn = false;
            }

            return lbReturn;
        }

        /// <summary>
        /// Accepts any value of 4 or more characters: "Zoom" passes, while "Git" and the empty
        /// string fail.
        /// </summary>
        public bool IsValidAppNamePattern(string lsValue)
        {
            bool lbReturn = true;

            if (lsValue.Length < 4)
            {
                lbReturn = false;
            }

            return lbReturn;

        }

        /// <summary>
        /// Finds the first GUID-shaped run in lsValue and returns its 36 characters, or "" when
        /// there is none or the input is empty. Underscores are first turned into hyphens, so the
        /// result comes back in hyphen form even if the input used underscores.
        /// </summary>
        public string ContainsGUID(string lsValue)
        {
            string lsReturn = "";


            int liPos = 0;
            lsValue = lsValue.Replace("_", "-");
            if (lsValue.Length > 0)
            {
                do
                {
                    // A position counts as the GUID's first hyphen when it and the characters 5
                    // and 10 places later are hyphens, matching the 8-4-4-4-12 layout; the digits
                    // and the fourth hyphen are not checked. The length test requires liPos+28 <=
                    // Length and runs before the +5 and +10 lookups, so those indexes stay in
                    // range. For "{12345678-1234-1234-1234-123456789012}" (length 38), the match
                    // is at liPos 9 and Substring(1, 36) drops the braces.
                    if (lsValue.Substring(liPos, 1) == "-"
                        && lsValue.Length - (liPos - 8 + 36) >= 0
                        && lsValue.Substring(liPos + 5, 1) == "-"
                        && lsValue.Substring(liPos + 10, 1) == "-")
                    {
                        lsReturn = (lsValue).Substring(liPos - 8, 36);
                        break;
                    }
                    liPos++;
                } while (liPos <= lsValue.Length - 28);
            }
            return lsReturn;
        }

        /// <summary>
        /// Windows Installer stores file names as short|long pairs. With lbGetLong true, the text
        /// after the first '|' is returned, so "PROGRA~1.EXE|Program Name.exe" gives "Program
        /// Name.exe". With lbGetLong false, or with no '|', lsValue comes back unchanged.
        /// </summary>
        public string GetFileNameFromMSIFormatted(string lsValue, bool lbGetLong)
        {

            string lsReturn = lsValue;

            if (lsReturn.Contains("|"))
            {
                if (lbGetLong)
                {
                    lsReturn = lsReturn.Substring(lsReturn.IndexOf(Convert.ToChar("|")) + 1);
                }
            }

            

            return lsReturn;
        }

        public int GetMajorFromVersion(string lsVersion)
        {
            return Convert.ToInt32(GetCalculatedVersion(lsVersion).Split(Convert.ToChar("."))[0]);
        }

        public int GetMinorFromVersion(string lsVersion)
        {
            return Convert.ToInt32(GetCalculatedVersion(lsVersion).Split(Convert.ToChar("."))[1]);
        }

        public int GetBuildFromVersion(string lsVersion)
        {
            return Convert.ToInt32(GetCalculatedVersion(lsVersion).Split(Convert.ToChar("."))[3]);
        }

        public int GetRevisionFromVersion(string lsVersion)
        {
            return Convert.ToInt32(GetCalculatedVersion(lsVersion).Split(Convert.ToChar("."))[2]);
        }

        public string ConvertVersionToFourDigits(string lsReleaseName)
        {
            string lsReturn = lsReleaseName;
            if ((lsReturn.Split('.').Length - 1) < 3)
            {
                lsReturn += ".0";
            }
            if ((lsReturn.Split('.').Length - 1) < 3)
            {
                lsReturn += ".0";
            }

            return lsReturn;
        }

        public static string GetImageFromODataType(string lsODataType)
        {

            string lsReturn = "/fragments2/Content/images/packagetype551c4c56-805a-47df-9d8f-50f7dfbcd513.svg";

            switch (lsODataType)
            {

                case "#microsoft.graph.androidLobApp":
                case "#microsoft.graph.managedAndroidStoreApp":
                    lsReturn = "/fragments2/Content/images/android.svg";
                    break;
                case "#microsoft.graph.windowsUniversalAppX":
                case "#microsoft.graph.microsoftStoreForBusinessApp":
                case "#microsoft.graph.winGetApp":
                    lsReturn = "/fragments2/Content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168.svg";
                    break;
                case "#microsoft.graph.iosVppApp":
                case "#microsoft.graph.managedIOSStoreApp":
                case "#microsoft.graph.macOSLobApp":
                case "#microsoft.graph.macOSMicrosoftEdgeApp":
                    lsReturn = "/fragments2/Content/images/packagetype801a3add-beef-45bb-a281-250ab39c5d51.svg";
                    break;
                default:
                    break;
            }

            return lsReturn;
        }

        /// <summary>
        /// Trims the text, keeps only what comes before the first space, then only what comes
        /// before the first underscore. So " 1.2.3 beta_x " gives "1.2.3" and "4.0_rc1" gives
        /// "4.0"; a value with neither character is returned just trimmed.
        /// </summary>
        public static string GetFixedVersion(string lsVersion)
        {
            lsVersion = lsVersion.Trim();
            if (lsVersion.Contains(" "))
            {
                lsVersion = lsVersion.Substring(0, lsVersion.IndexOf(" "));
            }
            if (lsVersion.Contains("_"))
            {
                lsVersion = lsVersion.Substring(0, lsVersion.IndexOf("_"));
            }
            return lsVersion;
        }
        /// <summary>
        /// Approximates a SQL LIKE by removing every '%' from the pattern and doing a
        /// case-insensitive substring test. "%abc%", "abc%" and "abc" therefore behave the same,
        /// and the position of the wildcard is ignored. A pattern of only '%' becomes empty and
        /// matches every value, since Contains("") is true; '_' is compared literally.
        /// </summary>
        public static bool IsLike(string lsValue, string lsLikeStatement)
        {
            string lsWhat = lsValue.ToLower();

            string lsSearchFor = lsLikeStatement.ToLower().Replace("%","");

            if(lsWhat.Contains(lsSearchFor))
            {
                return true;
            }

            return false;

        }
        /// <summary>
        /// Classifies a detected application as "driver", "prereq" or "" from its manufacturer,
        /// product, publisher and display name. Every test is independent and overwrites the
        /// result, so the last matching test wins. Some tests lowercase their input and others are
        /// case-sensitive, so "AMD" or "Intel" must appear in that exact case. For product "Sophos
        /// Endpoint Agent" from publisher "Sophos Limited" with no manufacturer match, the
        /// publisher test sets "driver" and the later product test turns it into "prereq".
        /// </summary>
        public static string GetApplicationCategoryFromDetection(string lsManufacturer, string lsProduct, string lsOriginalPublisher, string lsOriginalDisplayName)
        {
            string lsApplicationType = "";

            if (lsOriginalDisplayName.Contains("Microsoft Intune Management Extension"))
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.Contains("C++"))
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalPublisher.Contains("GN Netcom A/S"))
            {
                lsApplicationType = "driver";
            }
            if (lsOriginalDisplayName.Contains("Driver"))
            {
                lsApplicationType = "driver";
            }
            if (lsOriginalDisplayName.Contains("Treiber"))
            {
                lsApplicationType = "driver";
            }
            if (lsOriginalPublisher.ToLower().Contains("sophos"))
            {
                lsApplicationType = "driver";
            }
            if (lsOriginalDisplayName.Contains(".proof"))
            {
                lsApplicationType = "prereq";
            }
            if (lsProduct.Contains("Visual Studio Tools"))
            {
                lsApplicationType = "prereq";
            }
            if (lsProduct.Contains("Visual Studio 2010 Tools"))
            {
                lsApplicationType = "prereq";
            }
            if (lsProduct.Contains("Desktop Runtime"))
            {
                lsApplicationType = "prereq";
            }
            if (lsProduct.Contains("Windows PC Int"))
            {
                lsApplicationType = "prereq";
            }
            if (lsProduct.Contains("Runtime Desktop"))
            {
                lsApplicationType = "prereq";
            }

            if (lsManufacturer.ToLower().Contains("nvidia"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.ToLower().Contains("dolby"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.ToLower().Contains("kyocera"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.ToLower().Contains("cherry"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.ToLower().Contains("canon"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.ToLower().Contains("epson"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.ToLower().Contains("wacom"))
            {
                lsApplicationType = "driver";
            }
            if (lsProduct.Contains("Cloud Managed Desktop Extension"))
            {
                lsApplicationType = "prereq";
            }
            if (lsManufacturer.ToLower().Contains("garmin"))
            {
                lsApplicationType = "driver";
            }

            if (lsProduct.Contains("Windows 10-Update-Assistent"))
            {
                lsApplicationType = "prereq";
            }

            if (lsManufacturer.Contains("Konica"))
            {
                lsApplicationType = "driver";
            }

            if(lsManufacturer.Contains("DisplayLink"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.Contains("Razer"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.Contains("AMD"))
            {
                lsApplicationType = "driver";
            }
            if (lsManufacturer.Contains("Realtek"))
            {
                lsApplicationType = "driver";
            }


            if (lsOriginalDisplayName.Contains("Click-to-Run"))
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.Contains("DefaultPackMSI"))
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.Contains("Microsoft .NET"))
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.Contains("DHTML Editing Component"))
            {
                lsApplicationType = "prereq";
            }
            // These names are compared whole after lowercasing, not as substrings, so extra words
            // around them prevent a match.
            if (lsOriginalDisplayName.ToLower() == "ausschneiden und skizzieren")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "windows fotoanzeige")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "rechner")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "kamera")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "cortana")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "hevcvideoextension")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "webmedienerweiterungen")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "mpeg-2-videoerweiterung")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "websuche von microsoft bing")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower().Contains("local experience pack"))
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.ToLower() == "microsoft store")
            {
                lsApplicationType = "prereq";
            }
            // StartsWith is case-sensitive here, so only display names beginning exactly with
            // "Microsoft." are caught.
            if (lsOriginalDisplayName.StartsWith("Microsoft."))
            {
                lsApplicationType = "prereq";
            }
            // These names must equal the display name exactly, including case.
            if (lsOriginalDisplayName == "Host der Store-Benutzeroberfläche")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName == "Windows Package Manager Source")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName == "Microsoft Task Scheduler")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName == "Unternehmensportal")
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName == "3D Builder")
            {
                lsApplicationType = "prereq";
            }
            // For a manufacturer exactly "VMWare", a display name whose first character is
            // unchanged by lowercasing (a lowercase letter, digit or symbol) is a prerequisite.
            // "vmware-tools" qualifies but "VMware Tools" does not. An empty display name makes
            // Substring throw, and the empty catch leaves the category as it was.
            if (lsManufacturer == "VMWare")
            {
                try
                {
                    if (lsOriginalDisplayName.Substring(0, 1) == lsOriginalDisplayName.Substring(0, 1).ToLower())
                    {
                        lsApplicationType = "prereq";
                    }
                }
                catch
                { 
                }
            }
            if (lsOriginalDisplayName.Contains("Microsoft Visual C++ 20"))
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.Contains("Microsoft Office Proofing"))
            {
                lsApplicationType = "prereq";
            }
            if (lsOriginalDisplayName.Contains("Microsoft Search in Bing"))
            {
                lsApplicationType = "prereq";
            }
            if (lsProduct.Contains("Sophos Endpoint"))
            {
                lsApplicationType = "prereq";
            }

            // These hardware-vendor tests come last, so a matching manufacturer turns any earlier
            // "prereq" into "driver".
            if(lsManufacturer.Contains("Intel"))
            {
                lsApplicationType = "driver";
            }

            if(lsManufacturer.Contains("Synaptics"))
            {
                lsApplicationType = "driver";
            }

            if(lsManufacturer.Contains("JMicron"))
            {
                lsApplicationType = "driver";
            }

            if(lsManufacturer.Contains("Dell"))
            {
                lsApplicationType = "driver";
            }

            if(lsManufacturer.Contains("Hewlett Packard"))
            {
                lsApplicationType = "driver";
            }

            if(lsManufacturer.Contains("Lenovo"))
            {
                lsApplicationType = "driver";
            }

            return lsApplicationType;
        }


        /// <summary>
        /// Returns "hidden" when any test matches and "" otherwise; every test assigns the same
        /// value, so their order does not matter. All tests are case-sensitive substring or prefix
        /// checks. For example, a display name containing "Windows 11 Enterprise" or a product
        /// containing "Security Update for" is hidden, while "windows 11 enterprise" in lowercase
        /// is not.
        /// </summary>
        public static string GetApplicationTypeFromDetection(string lsManufacturer, string lsProduct, string lsOriginalPublisher, string lsOriginalDisplayName)
        {
            string lsApplicationType = "";

            if (lsOriginalDisplayName.Contains("Microsoft Update Health Tools"))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("Update Helper"))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("Update for "))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("Windows 10 Pro"))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("Windows 10 Enterprise"))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("Windows 11 Pro"))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("Windows 11 Enterprise"))
            {
                lsApplicationType = "hidden";
            }
            if(lsOriginalDisplayName.StartsWith("Windows Server "))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("(KB9"))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("Windows SDK"))
            {
                lsApplicationType = "hidden";
            }
            if (lsOriginalDisplayName.Contains("WinRT"))
            {
                lsApplicationType = "hidden";
            }
            if (lsProduct.Contains("Service Pack 1"))
            {
                lsApplicationType = "hidden";
            }
            if (lsProduct.Contains("Security Update for"))
            {
                lsApplicationType = "hidden";
            }

            return lsApplicationType;
        }

        public static string GetCalculatedVersion(string versionString)
        {
            if (versionString == null)
            {
                versionString = "";
            }
            versionString = versionString.Replace("-", ".").Replace("_", ".");

            System.Version lsVersionValue = new System.Version(0, 0, 0, 0);
            try
            {
                versionString = Regex.Replace(versionString, @"[^\d\.]", "");
                List<string> versionStringParts = versionString.Split('.').ToList();
                for (int i = 0; i < versionStringParts.Count; i++)
                {
                    if (versionStringParts[i] == "")
                    {
                        versionStringParts[i] = "0";
                    }
                }
                for (int i = versionStringParts.Count; i < 4; i++)
                {
                    versionStringParts.Add("0");
                }

                versionString = String.Join(".", versionStringParts.Take(4).ToArray());

                // TryParse rejects a part beyond the Int32 range, such as "99999999999", and sets
                // the out value to null, so it is reset to zeros here. The method therefore always
                // returns four components, which the Major, Minor, Build and Revision getters
                // index into.
                if (!System.Version.TryParse(versionString, out lsVersionValue))
                {
                    lsVersionValue = new System.Version(0, 0, 0, 0);
                }
            }
            catch
            {
            }

            return lsVersionValue.ToString();
        }
    }
}
