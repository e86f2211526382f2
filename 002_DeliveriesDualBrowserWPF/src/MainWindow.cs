/*
 * Hosts a web page in a WPF window and lets the page control the host through JSON messages. The
 * window uses the WebView2 control when a runtime can be found and falls back to the WebBrowser
 * control otherwise. The constructor builds the start URL, window title, window size and a working
 * folder from the gl_App preset and the command-line arguments, then takes a named mutex so that
 * only the first instance builds the UI. Window_Loaded sets up the browser, starts a 100 ms
 * dispatcher timer and navigates. Page messages are dispatched by webMessagReceived to built-in
 * commands or to js_ methods of a DLL loaded by reflection, which reply through executeJS and
 * callJS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Management;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Diagnostics.SymbolStore;
using System.Web;
using System.IO.Compression;
using Microsoft.Identity.Client;
using Microsoft.Web.WebView2.Core;
using System.DirectoryServices.ActiveDirectory;
using System.Net;

namespace Deliveries.DualBrowserWPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Selects the preset in the constructor's switch and also names the single-instance mutex.
        /// The value "deploygui" also changes the working folder, keeps the window topmost and
        /// changes what a second instance does.
        /// </summary>
        private String gl_App = "fastwrapperintune";

        /// <summary>
        /// Filled by the preset switch; the third part of a "window=" argument and initApp can
        /// replace it.
        /// </summary>
        private String gl_WinTitle = "";
        /// <summary>
        /// Starts as the preset URL, can be replaced by "url=", gets extra query values appended in
        /// the constructor, and is finally rewritten with version and msix in Window_Loaded.
        /// </summary>
        private String gl_AppUrl = "";

        /// <summary>
        /// Folder of the entry assembly. It is used to copy WebView2Loader.dll, to look for .cab
        /// runtimes and AppxManifest.xml, and to find app DLLs placed beside the exe.
        /// </summary>
        private String gl_ExeDir = "";
        /// <summary>
        /// Holds a relative preset subfolder at first and an absolute LOCALAPPDATA path ending in a
        /// backslash later. After the SetCurrentDirectory step it is a full path with no trailing
        /// separator, which initApp relies on when it appends @"\".
        /// </summary>
        private String gl_TempDir = "";
        /// <summary>
        /// Active Directory domain, or the user's domain as a fallback; compared against two
        /// hard-coded substrings to decide whether the user agent is replaced.
        /// </summary>
        private String gl_Domain = "";
        double[] gl_WinSize = { 680d, 680d }; // { width , height }

        /// <summary>
        /// True when any of three path or manifest checks in the constructor matches; sent to the
        /// page as the msix query value.
        /// </summary>
        bool gb_IsMSIX;
        /// <summary>
        /// Replaced in the constructor by the named mutex created with initial ownership. Keeping
        /// it in a field keeps that mutex referenced for the life of the window.
        /// </summary>
        Mutex gl_Mutex = new Mutex();

        /// <summary>
        /// Set only by the argument "useie=true". Window_Loaded then skips WebView2 entirely and
        /// goes straight to the WebBrowser path.
        /// </summary>
        private Boolean gl_useIE = false;

        String gl_AppDir = "";
        /// <summary>
        /// Instance of the exported type created by createAppDll. webMessagReceived looks up
        /// js_&lt;cmd&gt; methods on it by reflection, so it stays null until a matching type has
        /// been instantiated.
        /// </summary>
        private object gl_AppDll = null;
        /// <summary>
        /// Chooses the control that navigate, getUrl and executeJS talk to; set during
        /// Window_Loaded.
        /// </summary>
        private Boolean gl_IsWebView = false;
        /// <summary>
        /// Set only around the loginDesktopMS callback so that executeJS logs "[hidden]" instead of
        /// the access token.
        /// </summary>
        private Boolean gl_HideScriptLog = false;

        /// <summary>
        /// Raw JSON strings from the WebView2 message event. They are processed later on the UI
        /// thread by wv_MessageTimerEvent.
        /// </summary>
        Queue<String> gl_webMessages = new Queue<String>();
        /// <summary>
        /// Script strings queued by threadCommandAdd so that code running on other threads can have
        /// them executed on a later timer tick.
        /// </summary>
        Queue<String> gl_threadCommands = new Queue<String>();

        //
        // init 
        //

        public MainWindow()
        {
            // parse command line arguments
            String lsParameterURL = "";
            // The constructor reads the arguments in two passes. The first pass handles url,
            // window and useie and builds the preset; the second pass collects values that are
            // appended to the URL.
            String lsParameterWindow = "";
            String lsExeFilePath = "";
            String lsExeFileName = "";
            // Element 0 of the command-line arguments is the exe path. Any failure here leaves
            // both strings empty and the version at its default.
            try
            {
                lsExeFilePath = System.Environment.GetCommandLineArgs()[0];
                lsExeFileName = System.Environment.GetCommandLineArgs()[0];
                lsExeFileName = System.IO.Path.GetFileNameWithoutExtension(lsExeFileName);
            }
            catch { }
            // Used whenever the file version cannot be read, for example because the path above is
            // empty.
            String lsExeFileVersion = "1.0.0.0";
            try
            {
                lsExeFileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(lsExeFilePath).FileVersion;
            }
            catch { }

            // Arguments have the form name=value. The name is matched case-insensitively, but the
            // value keeps its case. Arguments without '=' never match a case.
            foreach (String arg in System.Environment.GetCommandLineArgs())
            {
                switch (GetNameFromArgument(arg).ToLower())
                {
                    case "url":
                        lsParameterURL = GetValueFromArgument(arg);
                        lsParameterURL = lsParameterURL.Replace("%3D", "=");
                        break;
                    case "window":
                        lsParameterWindow = GetValueFromArgument(arg);
                        break;
                    case "useie":
                        // Needs the exact lowercase text "true"; "useie=True" leaves gl_useIE
                        // false.
                        if (GetValueFromArgument(arg) == "true") gl_useIE = true;
                        break;
                    case "fastwrapperid":
                        // The value is read and dropped here; fastwrapperid is taken again in the
                        // second argument pass below.
                        GetValueFromArgument(arg);
                        break;
                }
            }

            writeToLogFile("start\r\n " +
                "lsParameterURL:" + lsParameterURL + " " +
                "lsParameterWindow:" + lsParameterWindow
            );

            writeToLogFile("Current User: " + System.Environment.UserName);

            // GetOSLanguage returns a decimal LCID string or null. Only 1031 and 1036 change the
            // language; null, 1033 and every other value keep "english".
            String lsOSLanguage = MainWindow.GetOSLanguage();
            String lsLanguage = "english";
            switch (lsOSLanguage)
            {
                case "1031": lsLanguage = "german"; break;
                case "1036": lsLanguage = "french"; break;
            }

            String lsComputerDomain = "";
            // first try to get ad domain
            try
            {
                // Throws when the computer is not joined to a domain; the exception is caught and
                // the empty string triggers the user-domain fallback.
                lsComputerDomain = Domain.GetComputerDomain().Name.ToString();
            }
            catch { }
            // then try to get user domain
            if (lsComputerDomain == "")
            {
                try
                {
                    lsComputerDomain = Environment.UserDomainName.ToString();
                }
                catch { }
            }
            gl_Domain = lsComputerDomain;

            // predefined applications
            switch (gl_App)
            {
                // Each preset builds the same dualbrowser.aspx query and differs only in the app
                // value, title, temp subfolder and sometimes size. A new GUID is generated on
                // every launch, and the values are concatenated without URL encoding.
                case "deliveries":
                    gl_WinTitle = "Deliveries Setup";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=deliveries&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    gl_TempDir = "Fentatia/Deliveries";
                    break;
                case "docuwizard":
                    gl_WinTitle = "Package Order Wizard";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=docuwizard&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    gl_TempDir = "Fentatia/DocuWizard";
                    // Presets without a size keep the field's default of 680 by 680.
                    gl_WinSize = new double[] { 920d, 680d }; // { width , height }
                    break;
                case "matrixwizard":
                    gl_WinTitle = "Evbetix Package Cloud - Package Order Wizard";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=matrixwizard&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    gl_TempDir = "Fentatia/MatrixWizard";
                    gl_WinSize = new double[] { 920d, 680d }; // { width , height }
                    break;
                case "applibrary":
                    gl_WinTitle = "Package Library";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=applibrary&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    gl_TempDir = "Fentatia/AppLibrary";
                    break;
                case "matrixlibrary":
                    gl_WinTitle = "Evbetix Package Cloud - App Library for Empirum";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=matrixlibrary&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    // Shares the AppLibrary folder with the applibrary preset, so both see the
                    // same downloaded version folders.
                    gl_TempDir = "Fentatia/AppLibrary";
                    break;
                case "uploadtocloud":
                    gl_WinTitle = "Upload";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=uploadtocloud&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    gl_TempDir = "Fentatia/UploadToCloud";
                    break;
                case "matrixuploadtocloud":
                    gl_WinTitle = "Evbetix Package Cloud - Upload";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=matrixuploadtocloud&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    // Shares the UploadToCloud folder with the uploadtocloud preset.
                    gl_TempDir = "Fentatia/UploadToCloud";
                    break;
                case "fastwrapperintune":
                    gl_WinTitle = "Package Robot for Intune";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=fastwrapperintune&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    gl_TempDir = "Fentatia/FastWrapper";
                    gl_WinSize = new double[] { 920d, 680d }; // { width , height }
                    break;
                case "fastwrappermsix":
                    gl_WinTitle = "Package Robot for MSIX";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=fastwrappermsix&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    // The three package robot presets share the FastWrapper folder and therefore
                    // its version folders.
                    gl_TempDir = "Fentatia/FastWrapper";
                    gl_WinSize = new double[] { 920d, 680d }; // { width , height }
                    break;
                case "fastwrappermatrix":
                    gl_WinTitle = "Evbetix Package Cloud - Package Robot for Empirum";
                    gl_AppUrl = "https://www.fentatia.example/shared/interface/dualbrowser.aspx?" +
                        "app=fastwrappermatrix&" +
                        "guid=" + System.Guid.NewGuid().ToString() + "&" +
                        "language=" + lsLanguage + "&" +
                        "oslanguage=" + lsOSLanguage + "&" +
                        "exename=" + lsExeFileName + "&" +
                        "exeversion=" + lsExeFileVersion + "&" +
                        "domain=" + lsComputerDomain;
                    gl_TempDir = "Fentatia/FastWrapper";
                    gl_WinSize = new double[] { 920d, 680d }; // { width , height }
                    break;
                // Loads a local HTML page instead of a server URL. If DeployGui.dll sits beside
                // the exe, it is loaded at once with no JS callback, so js_ commands work without
                // an initApp message.
                case "deploygui":
                    gl_WinTitle = "deploygui";
                    gl_WinSize = new double[] { 460d, 220d }; // { width , height }
                    String lsBasePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                    String lsStartPage = Path.Combine(lsBasePath, "deploygui.html");
                    String lsDllPage = Path.Combine(lsBasePath, "DeployGui.dll");
                    // A file URI: Window_Loaded leaves its query alone, and navigate reads the
                    // file from disk and shows it with NavigateToString.
                    gl_AppUrl = "file:///" + lsStartPage;
                    gl_TempDir = "Fentatia/DeployGui";
                    if (File.Exists(lsDllPage)) createAppDll(lsDllPage, "");
                    break;

            }

            if (lsParameterURL != "")
            {
                // A "url=" argument always replaces the preset URL, even for deploygui.
                gl_AppUrl = lsParameterURL;
                if (gl_AppUrl.Contains(".") && !gl_AppUrl.Contains("/") && !gl_AppUrl.Contains("\\"))
                {
                    // - currently running dir
                    String lsBasePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                    gl_AppUrl = "file:///" + Path.Combine(lsBasePath, gl_AppUrl);
                }
            }
            // Expects "width,height[,title]". For example, "window=800,600,Setup" gives an 800 by
            // 600 window titled Setup; a two-part value keeps the preset title. The constructor
            // later also makes the window a fixed-size tool window.
            if (lsParameterWindow != "")
            {
                // - window size 
                String[] laWindow = lsParameterWindow.Split(',');
                gl_WinSize = new double[] {
                    int.Parse(laWindow[0]), int.Parse(laWindow[1])
                };
                if (laWindow.Length == 3) gl_WinTitle = laWindow[2];
            }

            // explode temp directory to localappdata
            gl_TempDir = Environment.GetEnvironmentVariable("LOCALAPPDATA") + @"\" + gl_TempDir + @"\";
            // deploygui ignores the LOCALAPPDATA path just built and uses a folder under %Public%
            // instead.
            if (gl_App == "deploygui")
            {
                gl_TempDir = Environment.ExpandEnvironmentVariables(@"%Public%\CluebizDeployGui\");
                try
                {
                    // Substring drops the trailing backslash before the folder is created and
                    // hidden.
                    Directory.CreateDirectory(gl_TempDir.Substring(0, gl_TempDir.Length - 1));
                }
                catch { }
                // The folder is marked hidden; failures to create or hide it are ignored.
                try
                {
                    // - hidden dir
                    (new DirectoryInfo(gl_TempDir.Substring(0, gl_TempDir.Length - 1))).Attributes = FileAttributes.Directory | FileAttributes.Hidden;
                }
                catch { }
            }

            // get local directory of the exe
            gl_ExeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

            // create dir if not exist
            if (!Directory.Exists(gl_TempDir)) Directory.CreateDirectory(gl_TempDir);

            writeToLogFile("    lsLanguage:" + lsLanguage + " " +
                "gl_WinTitle:" + gl_WinTitle + " " +
                "gl_WinSize:" + gl_WinSize[0].ToString() + "," + gl_WinSize[1].ToString() + " " +
                "gl_TempDir:" + gl_TempDir + " " +
                "gl_AppUrl:" + gl_AppUrl
                );

            writeToLogFile("downloading " + gl_AppUrl + " to " + gl_TempDir);

            writeToLogFile("starting executable is " + System.Reflection.Assembly.GetEntryAssembly().Location);
            writeToLogFile("startup path is " + gl_ExeDir);
            writeToLogFile("edgefolder is " + System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            // The same argument list is read again for the values that are appended to the URL.
            String[] commandLineArgs = Environment.GetCommandLineArgs();

            foreach (String cla in commandLineArgs) writeToLogFile("arguments: " + cla);

            String fastwrapperid = "";
            String server = "";
            String clientid = "";
            String guidelineid = "";
            String language = "";
            String step = "";

            // Applied independently of the fastwrapperid group below.
            String autologonValue = "";
            foreach (string na in commandLineArgs)
            {
                switch (GetNameFromArgument(na).ToLower())
                {
                    case "clientid":
                        clientid = GetValueFromArgument(na);
                        break;
                    case "fastwrapperid":
                        fastwrapperid = GetValueFromArgument(na);
                        break;
                    case "guidelineid":
                        guidelineid = GetValueFromArgument(na);
                        break;
                    case "server":
                        server = GetValueFromArgument(na);
                        break;
                    case "language":
                        language = GetValueFromArgument(na);
                        break;
                    case "step":
                        step = GetValueFromArgument(na);
                        break;
                    case "autologon":
                        autologonValue = GetValueFromArgument(na);
                        break;
                }
            }
            writeToLogFile("clientid is " + clientid);
            writeToLogFile("fastwrapperid is " + fastwrapperid);
            writeToLogFile("server is " + server);
            writeToLogFile("guideline is " + guidelineid);
            // The block runs only when fastwrapperid, server and clientid are all non-empty.
            // guidelineid, language and step are appended even when empty, and a language argument
            // adds a second language key to the preset query.
            if (fastwrapperid != "" && server != "" && clientid != "")
            {
                gl_AppUrl += "&clientid=" + clientid + "&fastwrapperid=" + fastwrapperid + "&guidelineid=" + guidelineid + "&language=" + language + "&step=" + step + "&deliveriesserver=" + server;
                writeToLogFile("patching url to : " + gl_AppUrl);
            }

            if (autologonValue != "")
            {
                gl_AppUrl += "&autologon=" + autologonValue;
                writeToLogFile("patching url to : " + gl_AppUrl);
            }

            // check of msix file
            writeToLogFile("Detecting if run as MSIX");
            // Any one of the three checks sets the flag: the path contains "Windows Apps", the
            // path contains "\VFS\", or AppxManifest.xml sits beside the exe.
            gb_IsMSIX = false;
            if (System.Reflection.Assembly.GetEntryAssembly().Location.Contains(@"Windows Apps")) { gb_IsMSIX = true; }
            if (System.Reflection.Assembly.GetEntryAssembly().Location.Contains(@"\VFS\")) { gb_IsMSIX = true; }
            if (System.IO.File.Exists(gl_ExeDir + @"\AppxManifest.xml")) { gb_IsMSIX = true; }
            writeToLogFile("MSIX is " + gb_IsMSIX.ToString());

            // GetDirectoryName of a path ending in a backslash returns the folder itself. Setting
            // it as current and reading it back yields its full path without a trailing separator,
            // and that path is kept in gl_TempDir.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(gl_TempDir));
            gl_TempDir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(gl_TempDir);

            Boolean bFirstInstance;
            // Created with initial ownership and named after gl_App. bFirstInstance is false when
            // another process already created a mutex with the same name.
            gl_Mutex = new Mutex(true, gl_App, out bFirstInstance);
            writeToLogFile("    firstInstance:" + bFirstInstance.ToString());
            if (bFirstInstance)
            {
                // The XAML-defined controls such as MainWindow1, webView21 and webBrowser1 exist
                // only after this call, so only the first instance builds them.
                InitializeComponent();

                // set to center screen
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                // set window title
                MainWindow1.Title = gl_WinTitle;
                // set window width
                this.Width = gl_WinSize[0];
                // set window height
                this.Height = gl_WinSize[1];

                // A "window=" argument also makes the window fixed-size with a tool-window frame.
                if (lsParameterWindow != "")
                {
                    this.ResizeMode = ResizeMode.NoResize;
                    this.WindowStyle = WindowStyle.ToolWindow;
                }

                // set window to stay on top if app is deploygui
                if (gl_App == "deploygui") this.Topmost = true;

            }
            else
            {
                // kill previous process if running as deploygui
                // for silent upgrade of deploygui
                if (gl_App == "deploygui")
                {
                    // For deploygui, a second instance does not exit. It joins WMI Win32_Process
                    // rows with Process.GetProcesses by process ID, keeps rows that have an
                    // executable path, and kills processes whose file description is "deploygui".
                    // The process name is used when the description is empty.
                    using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
                    using (var results = searcher.Get())
                    {
                        var query = from p in Process.GetProcesses()
                                    join mo in results.Cast<ManagementObject>()
                                    on p.Id equals (int)(uint)mo["ProcessId"]
                                    where mo["ExecutablePath"] != null
                                    select new
                                    {
                                        Process = p,
                                        Path = (string)mo["ExecutablePath"],
                                        CommandLine = (string)mo["CommandLine"],
                                    };
                        foreach (var item in query)
                        {
                            try
                            {
                                // Reading MainModule can throw for processes this one cannot
                                // inspect. The per-process catch lets the loop go on to the next
                                // process.
                                String logicalName = item.Process.MainModule.FileVersionInfo.FileDescription;
                                if (logicalName == null || logicalName == "") logicalName = item.Process.ProcessName;
                                // Strips ".exe" and compares case-insensitively, so
                                // "DeployGui.exe" and "deploygui" both match.
                                logicalName = logicalName.Replace(".exe", "");

                                if (logicalName.ToLower() == "deploygui") Process.GetProcessById(item.Process.Id).Kill();
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    // user has not allowed launching another instance
                    System.Windows.MessageBox.Show("Another instance of this tool is already running. Exiting now.");
                    // For every other preset, a second instance shows a message and closes its
                    // window.
                    this.Close();
                }
            }

        }

        //
        // GUI Events
        //

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Every failure inside this try, including the deliberate throw for useIE, ends in the
            // catch below. That catch sets gl_IsWebView to false so the WebBrowser path runs
            // instead.
            try
            {
                writeToLogFile("Window_Loaded");
                // A deliberate exception used only to jump to the catch and take the WebBrowser
                // path.
                if (gl_useIE) throw new NullReferenceException("go old school");
                    
                //Copying Webview2Loader into dir
                try
                {
                    // The embedded loader is written to the current directory (the working folder
                    // set in the constructor) and to the exe folder. Errors are swallowed here and
                    // inside WriteResourceToFile.
                    MainWindow.WriteResourceToFile("WebView2Loader.dll", "WebView2Loader.dll");
                    MainWindow.WriteResourceToFile("WebView2Loader.dll", Path.Combine(gl_ExeDir, "WebView2Loader.dll"));
                }
                catch { }

                //
                // start webView
                //
                String dir_runtime = "";

                writeToLogFile("Getting Edge Browser Version");
                String vwVersion = "";
                try
                {
                    // Throws when no WebView2 runtime is installed. Success sets gl_IsWebView,
                    // which selects the installed-runtime branch below.
                    vwVersion = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                    this.gl_IsWebView = true;
                }
                catch (Exception ex)
                {
                    writeToLogFile("vwVersion error:" + ex.Message);
                    vwVersion = "";
                }
                writeToLogFile("Edge Browser Version is " + vwVersion);

                // look for local runtime and extract it
                if (!this.gl_IsWebView)
                {
                    // With no installed runtime, each .cab in the exe folder is expanded with
                    // expand.exe into ProgramData\webview. That folder is deleted first on every
                    // pass, so with several .cab files only the last one's content remains.
                    foreach (String lsLocalFile0 in Directory.GetFiles(this.gl_ExeDir, "*.cab"))
                    {
                        
                        if (File.Exists(lsLocalFile0))
                        {
                            writeToLogFile("looking for local webview version [" + lsLocalFile0 + "]");

                            //delete existing dir
                            try { Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\webview", true); } catch { }

                            //create dir if not existing
                            try { Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\webview"); } catch { }


                            writeToLogFile("unzipping  [" + lsLocalFile0 + "] to " + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\webview");
                            var processInfo = new ProcessStartInfo();
                            processInfo.FileName = "expand.exe";
                            processInfo.Arguments = "\"" + lsLocalFile0 + "\" \"" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\webview"+ "\" -F:*";
                            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            // Blocks the UI thread until expand.exe exits.
                            Process.Start(processInfo).WaitForExit();

                            // dir_runtime ends as the last subfolder returned, which is taken as
                            // the fixed-version runtime folder.
                            foreach(String lsDir in Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\webview"))
                            {
                                dir_runtime = lsDir;
                            }
                        }
                    }

                    if (dir_runtime != "") writeToLogFile("found webview " + dir_runtime);

                    
                    // Without msedgewebview2.exe in that folder, gl_IsWebView stays false and the
                    // WebBrowser path is used.
                    if (File.Exists(dir_runtime + @"\msedgewebview2.exe") && dir_runtime != "")
                    {
                        writeToLogFile("running from local");
                        writeToLogFile(dir_runtime);
                        String loWebViewUserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebViewUserData");

                        var loOption = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(loWebViewUserDataFolder);

                        writeToLogFile("tempdir is userdatafolder " + loWebViewUserDataFolder);

                        this.gl_IsWebView = true;

                        webBrowser1.Visibility = Visibility.Hidden;
                        writeToLogFile("IE webBrowser set to hidden");
                        
                        var loWvCreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties();
                        webView21.CreationProperties = loWvCreationProperties;
                        loWvCreationProperties.UserDataFolder = loWebViewUserDataFolder;
                        // The environment is built from the extracted runtime folder and a user
                        // data folder in LOCALAPPDATA. CoreWebView2 may only be accessed after
                        // EnsureCoreWebView2Async completes.
                        var loEnv = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(dir_runtime, loWebViewUserDataFolder, loOption);
                        await webView21.EnsureCoreWebView2Async(loEnv);

                        var settings = webView21.CoreWebView2.Settings;

                        writeToLogFile("domain is " + gl_Domain.ToLower());
                        // The user agent becomes "Chrome" unless the domain contains one of two
                        // hard-coded substrings. The WebBrowser path below applies the same test.
                        if (gl_Domain.ToLower().Contains("alsaren") ||
                            gl_Domain.ToLower().Contains("zalmelix.example"))
                        {
                            writeToLogFile("not switching useragent chrome");
                        }
                        else
                        {
                            writeToLogFile("switching useragent chrome");
                            settings.UserAgent = "Chrome";
                        }
                        // Page messages are only queued by this handler and processed on the next
                        // timer tick.
                        webView21.CoreWebView2.WebMessageReceived += wv_WebMessageReceived;
                    }
                }
                else // runtime installed, using global runtime
                {
                    // Installed-runtime branch: the browser folder passed to CreateAsync is null,
                    // and gl_TempDir is passed as the user data folder.
                    vwVersion = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                    gl_IsWebView = true;

                    webBrowser1.Visibility = Visibility.Hidden;
                    writeToLogFile("IE webBrowser set to hidden");

                    var userDataFolder = Path.Combine(Directory.GetCurrentDirectory(), "WebViewUserData");

                    writeToLogFile("userDataFolder: " + userDataFolder);
                    var loWvCreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties();
                    webView21.CreationProperties = loWvCreationProperties;
                    loWvCreationProperties.UserDataFolder = userDataFolder;

                    // just to be compatible with edge, I disbaled tracking protnection in any case's
                    
                    var opts = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions();
                    // Tracking prevention is turned off for every environment created in this
                    // branch.
                    opts.EnableTrackingPrevention = false;

                    CoreWebView2Environment loWvEnv = await CoreWebView2Environment.CreateAsync(null, gl_TempDir, opts);
                    await webView21.EnsureCoreWebView2Async(loWvEnv);
                    webView21.CoreWebView2.WebMessageReceived += wv_WebMessageReceived;
                }

            }
            catch (Exception ex)
            {
                // Any exception in the try ends here and falls back to the WebBrowser control.
                writeToLogFile(" webview error, switching to IE " + ex.Message);
                gl_IsWebView = false;
            }
            writeToLogFile("Init done");
            
            writeToLogFile("webview is " + this.gl_IsWebView.ToString());

            if (!gl_IsWebView)
            {
                // not using webview, switch to IE browser
                writeToLogFile("Switching to IE");
                try { webView21.Visibility = Visibility.Hidden; }
                catch (Exception ex) { writeToLogFile("webView21 visibility failed"); }
                // Exposes ScriptingHelper to the page as window.external, so page script calls
                // receiveMessage, which reaches webMessagReceived directly without the queue.
                try { webBrowser1.ObjectForScripting = new ScriptingHelper(this); }
                catch (Exception ex) { writeToLogFile("objectforscripting failed"); }

                //'Force Feature Control Settings To Check For New User Agent Setting In The Registry
                try
                {
                    // Writes 11001 for this exe under FEATURE_BROWSER_EMULATION so that the
                    // WebBrowser control renders in IE11 edge mode. If the key does not exist,
                    // rkey is null and the exception is swallowed.
                    using (RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                    {
                        //Associate The Executable With The Explorer Compatibility Value (Force Edge Mode)
                        String loAssemblyName = Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                        rkey.SetValue(loAssemblyName, "11001", RegistryValueKind.DWord);
                        rkey.Close();
                    }
                } catch { }

                //useragentstringmess with webbrowser...
                try
                {
                    if (gl_Domain.ToLower().Contains("alsaren") ||
                        gl_Domain.ToLower().Contains("zalmelix.example"))
                    {
                        writeToLogFile("not switching useragent chrome");
                    }
                    else
                    {
                        writeToLogFile("switching useragent chrome");
                        String lsUserAgent = "Chrome";
                        // 0x10000001 is the urlmon user-agent option, so this sets the user agent
                        // for the process's urlmon session.
                        UrlMkSetSessionOption(0x10000001, lsUserAgent, lsUserAgent.Length, 0);
                    }
                } catch { }

                writeToLogFile("ie init successfull");
            }

            //create messageTimer
            DispatcherTimer messageTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(100) };
            // Ticks on the UI thread every 100 ms and drains both queues.
            messageTimer.Tick += wv_MessageTimerEvent;
            messageTimer.Start();

            // get local app version
            writeToLogFile("looking for version");
            String localappversion = this.findLocalVersion();
            writeToLogFile("Found localversion " + localappversion); ;


            UriBuilder builder = new UriBuilder(gl_AppUrl);
            var query = HttpUtility.ParseQueryString(builder.Query);
            query["version"] = localappversion;
            query["msix"] = this.gb_IsMSIX.ToString().ToLower();
            if (!builder.Uri.IsFile)
            {
                builder.Query = query.ToString();
            }
            var lsfinalforward = builder.ToString();
            // Runs navigate on a worker thread, which marshals to the UI thread itself. "download
            // complete" is logged once navigation has been started, not when the page has loaded.
            Task.Run(() =>
            {
                writeToLogFile("start download of " + gl_AppUrl);

                this.navigate(lsfinalforward);

                writeToLogFile("download complete");
            });


        }

        /// <summary>
        /// Can be called from any thread because each control call goes through Dispatcher.Invoke.
        /// File URIs are read from disk and shown as a string; all other URIs are navigated
        /// normally.
        /// </summary>
        public void navigate(String url)
        {
            writeToLogFile("navigate: "+ url);
            // Throws for relative or malformed strings, so callers must pass absolute URLs.
            var uri = new Uri(url);
            if (uri.IsFile)
            {
                if (this.gl_IsWebView)
                    this.Dispatcher.Invoke(() => webView21.CoreWebView2.NavigateToString(File.ReadAllText(uri.LocalPath)));
                else
                    this.Dispatcher.Invoke(() => webBrowser1.NavigateToString(File.ReadAllText(uri.LocalPath)));
            }
            else
            {
                if (this.gl_IsWebView)
                    this.Dispatcher.Invoke(() => webView21.CoreWebView2.Navigate(url));
                else
                    this.Dispatcher.Invoke(() => webBrowser1.Navigate(url));
            }
        }

        /// <summary>
        /// Returns the current Source of whichever control is active, read on the UI thread, so
        /// other threads can call it.
        /// </summary>
        public String getUrl()
        {
            String ret = "";
            if (this.gl_IsWebView)
                this.Dispatcher.Invoke(() => ret = webView21.Source.ToString());
            else
                this.Dispatcher.Invoke(() => ret = webBrowser1.Source.ToString());
            return ret;
        }

        /// <summary>
        /// Runs script synchronously and returns its result as a string, from any thread. A null
        /// result becomes "", and every double quote is removed. For example, the WebView2 JSON
        /// result "\"OK\"" comes back as OK.
        /// </summary>
        public String executeJS(String code)
        {
            writeToLogFile("executeJS: " + (gl_HideScriptLog ? "[hidden]" : code));
            String ret = "";

            if (this.gl_IsWebView)
                this.Dispatcher.Invoke(() => ret = wv_ExecuteScriptSync(code));
            else
                this.Dispatcher.Invoke(() => ret = (String)webBrowser1.InvokeScript("dualBrowserExecuteJSCode", code));

            if (ret == null) ret = "";

            return ret.Replace(@"""", "");
        }
        /// <summary>
        /// Calls a page function with one string argument. Backslashes are escaped first so the
        /// later escapes are not doubled. For example, data C:\x becomes fct('C:\\x'), it's becomes
        /// fct('it\'s'), and a line break becomes \n.
        /// </summary>
        public string callJS(String fct, String data)
        {
            data = data.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\r", @"\r").Replace("\n", @"\n");
            return executeJS(fct + "('" + data + "')");
        }

        /// <summary>
        /// Element lookups are built as getElementById expressions and run through executeJS. A
        /// missing element makes the script fail in the page.
        /// </summary>
        public String getHtml(String elementId)
        {
            String code = "document.getElementById('" + elementId + "').innerHTML";
            return executeJS(code);
        }
        public String setHtml(String elementId, String html)
        {
            // Unlike callJS, the value is not escaped, so callers must pass text that is valid
            // inside a single-quoted JS string. setVal below has the same rule.
            String code = "document.getElementById('" + elementId + "').innerHTML='" + html + "'";
            return executeJS(code);
        }

        public String getVal(String elementId)
        {
            String code = "document.getElementById('" + elementId + "').value";
            return executeJS(code);
        }
        public String setVal(String elementId, String val )
        {
            String code = "document.getElementById('" + elementId + "').value='" + val + "'";
            return executeJS(code);
        }

        /// <summary>
        /// The message is a JSON object with cmd, data and callback. data is serialized back to
        /// JSON text before it is handed on, so initApp and js_ methods receive JSON, while exit
        /// and setWindow read the raw value.
        /// </summary>
        private async void webMessagReceived(String webMessage)
        {
            writeToLogFile("webMessagReceived: " + webMessage);

            Dictionary<string, object> datamessage = JsonConvert.DeserializeObject<Dictionary<string, object>>(webMessage);
            String cmd = (String)jsonGetValue(datamessage, "cmd");
            String data = JsonConvert.SerializeObject(jsonGetValue(datamessage, "data"));
            String callback = (String)jsonGetValue(datamessage, "callback");
            // handle commands
            if (cmd == "initApp") { initApp(data, (String)datamessage["callback"]); }
            else if (cmd == "checkDualBrowser") { this.callJS(callback, "DUALBROWSEROK"); }
            else if (cmd == "exit") {
                int returnCode = 0;
                try
                {
                    // A missing or non-numeric value leaves the exit code at 0.
                    returnCode = int.Parse(jsonGetValue(datamessage, "data").ToString());
                } catch (Exception ex) { }
                Application.Current.Shutdown(returnCode);

            }
            else if (cmd == "setWindow")
            {
                // data must be a JSON string of the form "width,height[,title]", for example
                // "900,600,Robot".
                String[] laWinSize = ((String)jsonGetValue(datamessage, "data")).Split(',');
                this.MainWindow1.Width = int.Parse(laWinSize[0]);
                this.MainWindow1.Height = int.Parse(laWinSize[1]);
                if (laWinSize.Length > 2) this.MainWindow1.Title = laWinSize[2];
            }
            // handle async commands
            else if (cmd == "loginDesktopMS")
            {
                // The awaited login lets the timer tick go on to the next queued message before
                // the token is sent back.
                String resultFromPublicClient = await this.loginDesktopMS();
                // Keeps the access token out of the log while it is passed to the page.
                gl_HideScriptLog = true;
                this.callJS(callback, resultFromPublicClient);
                gl_HideScriptLog = false;
            }
            else // call app dll
            {
                // Any other cmd goes to the app DLL. For example, cmd "scan" calls js_scan(data,
                // callback) on a long-running task off the UI thread. With no DLL and an empty
                // callback, the message is dropped.
                if (gl_AppDll == null)
                {
                    if (callback != "")
                    {
                        this.callJS(callback, "ERROR: appDll not loaded");
                    }
                }
                else
                {
                    MethodInfo methodInfo = gl_AppDll.GetType().GetMethod("js_" + cmd);
                    try
                    {
                        if (methodInfo != null)
                        {
                            // Work done by the method runs off the UI thread, so it should reach
                            // the page through executeJS, callJS or threadCommandAdd, which
                            // marshal or queue the call.
                            Task.Factory.StartNew((() => methodInfo.Invoke(gl_AppDll, new string[] { data, callback })), TaskCreationOptions.LongRunning);
                        }
                        else this.callJS(callback, "ERROR: cmd '" + cmd + "' not found");
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("ERROR Invoke: " + ex.InnerException?.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Loads a DLL by path and creates an instance of each exported type whose lowercase name
        /// contains "dual" or "uploadtocloud". The constructor receives this window, and the last
        /// instance created is kept. Calling again with the same path only reports OK.
        /// </summary>
        private void createAppDll(String dllFile, String jsCallback)
        {
            writeToLogFile("createAppDll: " + dllFile);
            try
            {
                if (_lastLoadedDll != null && _lastLoadedDll == dllFile)
                {
                    writeToLogFile("  DLL already loaded");
                    if (jsCallback != "") this.callJS(jsCallback, "OK");
                    return;
                }

                // The path is recorded before the load is attempted.
                _lastLoadedDll = dllFile;

                foreach (var at in System.Reflection.Assembly.LoadFile(dllFile).GetExportedTypes())
                {
                    Boolean lbInclude = false;
                    try
                    {
                        String lsClassName = at.Name.ToLower();
                        if (lsClassName.Contains("dual") || lsClassName.Contains("uploadtocloud")) lbInclude = true;
                    }
                    catch { }

                    if (lbInclude) gl_AppDll = Activator.CreateInstance(at, new object[] { this });
                }

                // OK is also reported when no type matched; gl_AppDll then keeps its previous
                // value.
                if (jsCallback != "") this.callJS(jsCallback, "OK");
            }
            catch (Exception ex)
            {
                // Activator wraps constructor exceptions, so the inner exception's message is
                // reported when there is one.
                writeToLogFile("ERROR: loading dll '" + dllFile + "' " + (ex.InnerException ?? ex).Message);
                if (jsCallback != "") this.callJS(jsCallback, "ERROR: loading dll '" + dllFile + "' " + (ex.InnerException ?? ex).Message); 
            }
        }

        String _lastLoadedDll = null;

        /// <summary>
        /// Takes JSON with appUrl and appDll and tries four sources in order. These are a DLL
        /// beside the exe, a versioned zip beside the exe, an already extracted folder, and finally
        /// a download of appUrl. The first source that yields the DLL is loaded through
        /// createAppDll.
        /// </summary>
        private void initApp(String data, String jsCallback)
        {
            writeToLogFile("initApp: " + data);

            Dictionary<string, String> dataObject = JsonConvert.DeserializeObject<Dictionary<string, String>>(data);
            // Missing JSON or a missing key is reported to the page, and nothing else happens.
            if (dataObject == null || !dataObject.ContainsKey("appUrl") || !dataObject.ContainsKey("appDll"))
            {
                this.callJS(jsCallback, "ERROR: initApp missing parameters");
                return;
            }
            String lsAppUrl = dataObject["appUrl"];
            String lsAppDll = dataObject["appDll"];

            // check if appdll is in the same directory as the exe
            String lsLocalDll = Path.Combine(gl_ExeDir, lsAppDll);
            if (File.Exists(lsLocalDll))
            {
                writeToLogFile("   starting localDll: " + lsLocalDll);
                createAppDll(lsLocalDll, jsCallback);
                return;
            }

            String lsAppZipFile, lsAppDllFile;

            lsAppZipFile = gl_TempDir + @"\" + Path.GetFileName(lsAppUrl);

            String lsName = Path.GetFileNameWithoutExtension(lsAppUrl);
            lsAppDllFile = gl_TempDir + @"\" + lsName + @"\" + lsAppDll;

            writeToLogFile("   zipfile is " + lsAppZipFile);

            // A local zip is searched by the name of appUrl's parent folder. In the example above,
            // "robot*.zip" is looked up in the application base folder and the first match is
            // used.
            String lsDirName = Path.GetFileName(Path.GetDirectoryName(lsAppUrl));
            String lsSearch = lsDirName + "*.zip";
            String[] fileEntries = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, lsSearch);
            if (fileEntries.Length > 0)
            {
                String lsLocalFile = fileEntries[0];
                String lsVersion = Regex.Match(lsLocalFile, @"\d+\.\d+\.\d+\.\d+").ToString();
                if (lsVersion != "")
                {
                    lsName = lsVersion;
                    writeToLogFile("   localZipFile: " + lsLocalFile + " version: " + lsName);
                    lsAppDllFile = gl_TempDir + @"\" + lsName + @"\" + lsAppDll;

                    if (!File.Exists(lsAppDllFile))
                    {
                        // Extracts into the working folder, so the zip must contain a top-level
                        // folder named after the version for the DLL path to exist afterwards.
                        ZipFile.ExtractToDirectory(lsLocalFile, gl_TempDir);
                    }
                }
                else
                {
                    writeToLogFile("   localZipFile: no version found in filename");
                }
            }

            // Appends the version or zip name to the title.
            MainWindow1.Title = gl_WinTitle + " " + lsName;

            if (File.Exists(lsAppDllFile))
            {
                createAppDll(lsAppDllFile, jsCallback);
                return;
            }

            // Download and extraction run on a worker thread, and the result is loaded back on the
            // UI thread. Errors in this part are only logged.
            Task.Run(async () =>
            {
                
                try
                {
                    // Sets the process-wide allowed protocols to TLS 1.0, 1.1 and 1.2 before the
                    // download.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (var client = new WebClient())
                    {
                        var tcs = new TaskCompletionSource<bool>();

                        // The completion event turns the event-based download into an awaitable
                        // task.
                        client.DownloadFileCompleted += (s, e) =>
                        {
                            tcs.SetResult(true);
                        };

                        client.DownloadFileAsync(new Uri(lsAppUrl), lsAppZipFile);
                        await tcs.Task;
                    }

                    // The downloaded zip is extracted into the working folder, again expecting the
                    // top-level folder layout.
                    await Task.Run(() => { ZipFile.ExtractToDirectory(lsAppZipFile, gl_TempDir); });

                    Application.Current.Dispatcher.Invoke(() => { createAppDll(lsAppDllFile, jsCallback); });

                } catch (Exception ex)
                {
                    writeToLogFile("ERROR initApp zipDownload: " + ex.Message);
                }

            });

        }

        private String findLocalVersion()
        {
            Version currentVersion = new Version("0.0.0.0");
            foreach (String foundDir in Directory.GetDirectories(gl_TempDir))
            {
                try
                {
                    String[] versionParts = foundDir.Split('\\');
                    String versionString = versionParts[versionParts.Length - 1];
                    Version foundVersion = new Version(versionString);
                    if (foundVersion.CompareTo(currentVersion) > 0) currentVersion = foundVersion;
                } catch {}
            }
            // Also stored in gl_AppDir.
            gl_AppDir = currentVersion.ToString();
            return gl_AppDir;
        }

        // 
        // msClasses
        //

        private async Task<String> loginDesktopMS () {

            // Returned unchanged only if the try block throws before it is overwritten.
            String resultForReturn = "ERROR";

            try
            {
                var scopes = new[] { "openid", "email", "User.Read" };

                // An MSAL public client for the "organizations" authority, which accepts work and
                // school accounts, with a fixed redirect URI.
                var publicClientApplication = PublicClientApplicationBuilder.CreateWithApplicationOptions(
                        new PublicClientApplicationOptions()
                        {
                            ClientId = "00000000-0000-0000-0000-000000000000",
                            TenantId = "organizations",
                        })
                    .WithRedirectUri("https://www.fentatia.example/loginAUTH")
                    .Build();

                // Opens an interactive sign-in for the three scopes and returns the access token.
                // On failure it returns "ERROR: " followed by the message, which webMessagReceived
                // passes to the page callback.
                var authResult = await publicClientApplication
                    .AcquireTokenInteractive(scopes)
                    .ExecuteAsync();

                resultForReturn = authResult.AccessToken;


            }
            catch (Exception ex)
            {
                writeToLogFile("ERROR loginDesktopMS: " + ex.Message);
                resultForReturn = "ERROR: " + ex.Message;
            }

            return resultForReturn;

        }

        /// <summary>
        /// COM-visible so the WebBrowser control can expose it as window.external to page script.
        /// </summary>
        [ComVisible(true)]
        public class ScriptingHelper
        {
            private MainWindow caller;
            public ScriptingHelper(MainWindow call)
            {
                caller = call;
            }
            /// <summary>
            /// Called on the thread running the page script and goes straight to webMessagReceived,
            /// bypassing the message queue.
            /// </summary>
            public void receiveMessage(String message) { caller.webMessagReceived(message); }
        }
        /// <summary>
        /// Used only to set the urlmon user agent in the WebBrowser path.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);

        //
        // new functionality
        //

        public static void writeToLogFile(String logMessage)
        {
            // Static so the constructor can log before any field is set up. The file is opened,
            // written and closed for every message, and all errors are swallowed.
            String lsLogFile = String.Empty;
            try
            {
                lsLogFile = System.Environment.ExpandEnvironmentVariables(@"%TEMP%\dualBrowser.log");
            } catch { }

            try
            {
                // Each line starts with DateTime.Now formatted in the current culture.
                string lsLogContent = String.Format("{0}: {1}", DateTime.Now, logMessage);
                StreamWriter filelogger;
                if (!File.Exists(lsLogFile))
                {
                    filelogger = new StreamWriter(lsLogFile);
                }
                else
                {
                    filelogger = File.AppendText(lsLogFile);
                }

                filelogger.WriteLine(lsLogContent);
                filelogger.Close();
            }
            catch { }
            
        }

        /// <summary>
        /// Raised by WebView2 on the UI thread. It only queues the JSON so that the command runs on
        /// the next timer tick, outside the event handler.
        /// </summary>
        private void wv_WebMessageReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
        {
            gl_webMessages.Enqueue(args.WebMessageAsJson);
        }


        // tick interval is 100ms
        private void wv_MessageTimerEvent(object sender, EventArgs e)
        {
            // Each tick drains every queued page message first, then every queued script.
            while (gl_webMessages.Count > 0)
            {
                String webMessage = gl_webMessages.Dequeue();
                webMessagReceived(webMessage);
            }

            // simulate a thread
            while (gl_threadCommands.Count > 0)
            {
                String command = gl_threadCommands.Dequeue();
                // The script's result is discarded.
                this.executeJS(command);
            }

        }

        /// <summary>
        /// Blocks the calling UI code until ExecuteScriptAsync finishes. It pumps a nested
        /// dispatcher frame, so the UI keeps processing messages while it waits, and it must run on
        /// the UI thread, which executeJS ensures.
        /// </summary>
        private string wv_ExecuteScriptSync(string js)
        {
            Task<string> task = webView21.ExecuteScriptAsync(js);
            System.Timers.Timer timer = new System.Timers.Timer();
            DispatcherFrame frame = new DispatcherFrame();
            string ret = "";

            // The continuation stores the result, or the fault message, and ends the nested frame
            // so PushFrame returns.
            task.ContinueWith(_ =>
            {
                if (task.IsFaulted)
                {
                    ret = task.Exception.Message;
                }
                else
                {
                    ret = task.Result;
                }
                frame.Continue = false;
            }
            );

            timer.Enabled = true;
            frame.Continue = true;
            Dispatcher.PushFrame(frame);
            timer.Enabled = false;
            return ret;
        }

        /// <summary>
        /// Lets code on any thread schedule a script; it runs on the next timer tick and its result
        /// is discarded.
        /// </summary>
        public void threadCommandAdd(String cmd)
        {
            try { gl_threadCommands.Enqueue(cmd); } catch { }
        }

        //
        // Classes
        //
        // Copies a resource embedded within the calling assembly to a file.
        private static void WriteResourceToFile(string resourceName, string fileName)
        {
            // Finds the one manifest resource whose name ends with the given file name and writes
            // it to disk, overwriting any existing file. Zero or several matches make Single
            // throw, and the exception is swallowed.
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                resourceName = assembly.GetManifestResourceNames().Single(str => str.EndsWith(resourceName)); //resName is filename only
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                using (var file = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(file);
                }
            }
            catch { }
        }

        private newType jsonConvertType<newType>(Object obj)
        {
            // Converts any object to another type by serializing it to JSON and deserializing the
            // result.
            return JsonConvert.DeserializeObject<newType>(JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// Returns defaultValue, which is null for reference types, when the key is missing. For
        /// example, a message without "callback" yields null.
        /// </summary>
        public ValType jsonGetValue<KeyType, ValType>(Dictionary<KeyType, ValType> dict, KeyType key, ValType defaultValue = default(ValType))
        {
            ValType value;
            if (!dict.TryGetValue(key, out value))
            {
                return defaultValue;
            }
            return value;
        }

        // find out if started with argument
        public static String GetNameFromArgument(String lsArg)
        {
            // Returns the text before the first '='. For example, "url=a=b" yields "url", and an
            // argument without '=' is returned whole.
            String resultString = "";

            try
            {
                resultString = (lsArg.Split(System.Convert.ToChar("="))[0]);
            } catch { }

            return resultString;
        }
        /// <summary>
        /// Returns the text after the first '='. For example, "url=a=b" yields "a=b". Both "x=" and
        /// an argument without '=' yield "", because the start index must be greater than 0 and
        /// less than the length.
        /// </summary>
        public static String GetValueFromArgument(String lsArg)
        {
            String resultString = "";

            try
            {
                int length = (int)((lsArg.IndexOf("=") + 1));
                if (length > 0 && length < lsArg.Length)
                {
                    resultString = lsArg.Substring(length);
                }
            } catch { }
            return resultString;
        }

        /// <summary>
        /// Reads OSLanguage through WMI, then overrides it with the .DEFAULT user's
        /// MultiUILanguageId when that value is present and positive. Any exception returns null,
        /// which discards the WMI value too.
        /// </summary>
        public static string GetOSLanguage()
        {
            string returnVal = null;
            // WMI - query for the 1031 id
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject os in searcher.Get())
                {
                    foreach (var prop in os.Properties)
                    {
                        if (prop.Name.ToUpper() == "OSLANGUAGE")
                        {
                            // With several operating system objects, the last one's value wins.
                            returnVal = prop.Value.ToString();
                        }
                    }
                }


                // registry - query for consistency

                RegistryKey reg = null;

                var basekey = ".DEFAULT\\Control Panel\\Desktop";
                var lafkey = "MultiUILanguageId"; // this will tell us 1031 or 1036
                                                  // possible id's = 1031 - German, 1036 - French, 1033 - English...all others will be english...

                reg = Microsoft.Win32.Registry.Users.OpenSubKey(basekey);
                if (reg != null && reg.GetValue(lafkey) != null)
                {
                    // The registry value is read as hex text. For example, "407" gives 0x407,
                    // which is 1031; text that is not hex throws and ends in the catch.
                    var lcid = Convert.ToInt32(reg.GetValue(lafkey).ToString(), 16); // hex to convert hex to decimal
                    if (lcid > 0)
                    {
                        returnVal = lcid.ToString();
                    }
                }

                return returnVal;


            }
            catch (Exception) { return null; }

        }
    }
}
