/*
 * Generates three PowerShell scripts for MSIX app attach and writes them into the package's
 * deployment folder. buildvhd.ps1 unpacks the .msix next to it into a labelled .vhdx. mountvhd.ps1
 * mounts every .vhdx in its folder, links, stages and registers the app, and then installs any
 * .appinstaller and .msix files. unmountvhd.ps1 reverses this. The C# side only builds text; all
 * disk, package and process work happens later, when the scripts run from the folder they were
 * written to. The labels set by the build script must match the labels the mount script searches
 * for.
 */
using System;
using System.IO;
using Ionic.Zip;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Text;
namespace elements
{
    /// <summary>
    /// msix deployment
    /// </summary>
    public class clsNextDeploymentMSIXAppAttach : clsNextDeployment
    {
        /// <summary>
        /// AddDeploymentFiles can be provided by subclasses to add further files to the package like a cab or cert file etc
        /// </summary>
        /// <param name="loParameterTable">the deployment parameters table</param>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {

            // Creates the target folder, reads the parameter rows, then builds each script line by
            // line in a StringBuilder and writes it to DeployPath\InternalPath. A failure to
            // create the folder is ignored here, so the later writes fail inside their own empty
            // catch blocks. In that case no script is written, but the closing log line is still
            // logged.
            try
            {
                System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + @"\" + this.InternalPath);
            }
            catch { }

            // Both values are filled from parameter rows. lsFormat stays "msix" when no row
            // supplies it, and lsClientId stays empty.
            string lsClientId = "";
            string lsFormat = "msix";

            foreach (DataRow loDataRow in loParameterTable.Rows)
            {
                // Parameter names are lower-cased before matching, so "ClientId" and "CLIENTID"
                // both hit the first case. When several rows share a name, the last row wins.
                switch (loDataRow["name"].ToString().ToLower())
                {
                    case "clientid":
                        lsClientId = loDataRow["value"].ToString();
                        break;
                    case "shopmsixappattachformat":
                        lsFormat = loDataRow["value"].ToString();
                        break;
                }

            }

            clsNextDeployment.writeToLogFile("creating package.ini", false);
            // Any exception while building the scripts is swallowed here. The method then skips
            // the remaining scripts but still writes the ending log line.
            try
            {
                StringBuilder loPackageIni = new StringBuilder();
                // The build script resolves everything from $PSScriptRoot, so it must run from the
                // folder holding the .msix file and msixmgr.exe.
                loPackageIni.AppendLine("$rootpath = $PSScriptRoot");

                loPackageIni.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.msix','TopDirectoryOnly')");
                loPackageIni.AppendLine("$mainpackage = ''");
                loPackageIni.AppendLine("");
                // Only the top-level .msix files count. With exactly one file, its name without
                // the extension becomes $PackageName, and its full path becomes the unpack source.
                loPackageIni.AppendLine("if($arr.Count -eq 1)");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine(" $PackageName = [System.IO.Path]::GetFileNameWithoutExtension($arr[0])");
                loPackageIni.AppendLine(" $packagePath = [System.IO.Path]::GetFullPath($arr[0])");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("if($arr.Count -lt 1)");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine(" if($arr[0].Length > $arr[1].Length)");
                loPackageIni.AppendLine(" {");
                loPackageIni.AppendLine("    $PackageName = [System.IO.Path]::GetFileNameWithoutExtension($arr[0])");
                loPackageIni.AppendLine("    $packagePath = [System.IO.Path]::GetFullPath($arr[0])");
                loPackageIni.AppendLine(" }");
                loPackageIni.AppendLine("else");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine("    $PackageName = [System.IO.Path]::GetFileNameWithoutExtension($arr[1])");
                loPackageIni.AppendLine("    $packagePath = [System.IO.Path]::GetFullPath($arr[1])");
                loPackageIni.AppendLine(" }");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("$MSIXVhdxSrc= $PSScriptRoot + \"\\\" + $PackageName + \".vhdx\"");
                loPackageIni.AppendLine("$msixmgrpath = $PSScriptRoot + \"\\msixmgr.exe\"");
                // diskpart reads its commands from this temp file. The file is deleted before
                // every use because Add-Content appends, and stale commands from an earlier step
                // would otherwise run again.
                loPackageIni.AppendLine("$diskpartfile = [Environment]::ExpandEnvironmentVariables(\"%TEMP%\\diskpart00.txt\")");
                loPackageIni.AppendLine("$mountvolume = \"v:\\\"");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("try");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine("    [System.IO.File]::Delete($diskpartfile)");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("catch { }");

                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("");
                // Detaches a .vhdx left attached by an earlier run, so the file can be deleted and
                // recreated in the loop below.
                loPackageIni.AppendLine("$line = 'sel vdisk file=\"' + $MSIXVhdxSrc + '\"'");
                loPackageIni.AppendLine("Add-Content -Path $diskpartfile -Value $line");
                loPackageIni.AppendLine("$line = 'detach vdisk'");
                loPackageIni.AppendLine("Add-Content -Path $diskpartfile -Value $line");
                loPackageIni.AppendLine("CMD /c \"diskpart /s $diskpartfile\"");

                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("try");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine("    [System.IO.File]::Delete($diskpartfile)");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("catch { }");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("");
                // The starting size is 1.5 times the .msix size in MB. For a 100 MB package this
                // gives 150 MB.
                loPackageIni.AppendLine("$vhdSize = [System.Convert]::ToInt32(((Get-Item $packagePath).Length / 1MB) * 1.5)");
                loPackageIni.AppendLine("$valid = $false");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("do ");
                loPackageIni.AppendLine("{    ");
                loPackageIni.AppendLine("");
                // Each attempt first grows the size by 10 percent, rounded by Convert.ToInt32. For
                // example, 150 becomes 165, then 182, then 200, so even the first attempt is
                // larger than the starting value.
                loPackageIni.AppendLine("    $vhdSize = [System.Convert]::ToInt32($vhdSize + ($vhdSize / 10));");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("    Write-Host \"Trying with size $vhdSize\"");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("    try");
                loPackageIni.AppendLine("    {");
                // Removes the .vhdx from a previous failed attempt, because msixmgr is told to
                // create a new disk.
                loPackageIni.AppendLine("        [System.IO.File]::Delete($MSIXVhdxSrc)");
                loPackageIni.AppendLine("    }");
                loPackageIni.AppendLine("    catch { }");
                loPackageIni.AppendLine("");

                // msixmgr unpacks the package into a new VHDX of the current size. It puts the
                // files under a folder named Root and applies ACLs. The mount script later relies
                // on that Root folder name.
                loPackageIni.AppendLine("    $line = \"-Unpack -packagePath \"\"$packagePath\"\" -destination \"\"$MSIXVhdxSrc\"\"  -create -vhdSize $vhdSize -filetype \"\"vhdx\"\" -rootdirectory \"\"Root\"\" -applyacls\"");
                loPackageIni.AppendLine("    $process = New-Object System.Diagnostics.Process");
                loPackageIni.AppendLine("    $process.StartInfo.UseShellExecute = $false");
                loPackageIni.AppendLine("    $process.StartInfo.FileName = $msixmgrpath");
                loPackageIni.AppendLine("    $process.StartInfo.Arguments = $line");
                loPackageIni.AppendLine("    $process.StartInfo.RedirectStandardError = $true");
                loPackageIni.AppendLine("    $process.StartInfo.RedirectStandardOutput = $true");
                loPackageIni.AppendLine("    $process.Start() | Out-Null");
                loPackageIni.AppendLine("    $process.WaitForExit()");
                loPackageIni.AppendLine("    $valid = $true;");
                // Only standard output containing 'insufficient disk' triggers another, larger
                // attempt. Any other result, including other errors, ends the loop as a success.
                loPackageIni.AppendLine("    if($process.StandardOutput.ReadToEnd().Contains('insufficient disk'))");
                loPackageIni.AppendLine("    {");
                loPackageIni.AppendLine("        $valid = $false");
                loPackageIni.AppendLine("    }");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("while ($valid -eq $false)");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("Write-Host \"Success with size $vhdSize\"");
                loPackageIni.AppendLine("");

                loPackageIni.AppendLine("try");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine("    [System.IO.File]::Delete($diskpartfile)");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("catch { }");
                loPackageIni.AppendLine("");

                // Attaches the new disk, selects partition 1 and gives it drive letter v, so the
                // next step can label the volume as v:.
                loPackageIni.AppendLine("$line = 'sel vdisk file=\"' + $MSIXVhdxSrc + '\"'");
                loPackageIni.AppendLine("Add-Content -Path $diskpartfile -Value $line");
                loPackageIni.AppendLine("$line = 'attach vdisk'");
                loPackageIni.AppendLine("Add-Content -Path $diskpartfile -Value $line");
                loPackageIni.AppendLine("$line = 'sel par 1'");
                loPackageIni.AppendLine("Add-Content -Path $diskpartfile -Value $line");
                loPackageIni.AppendLine("$line = 'assign letter=v'");
                loPackageIni.AppendLine("Add-Content -Path $diskpartfile -Value $line");
                loPackageIni.AppendLine("CMD /c \"diskpart /s $diskpartfile\"");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("$ismsstore = $false");
                // A double underscore in the package name is treated as a store-style name and
                // gets its own label rule.
                loPackageIni.AppendLine("if ($PackageName.Contains('__')) {");
                loPackageIni.AppendLine("  $ismsstore = $true");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("$volumelabel = $PackageName");
                loPackageIni.AppendLine("if ($ismsstore -eq $true)");
                loPackageIni.AppendLine("{");
                // For store-style names, the first underscore segment has its dashes removed and
                // is cut to 10 characters. An underscore and the second segment are then appended,
                // and only the last 30 characters are kept. The first segment needs at least 10
                // characters after the dash removal.
                loPackageIni.AppendLine("  $volumelabel = $volumelabel.Split('_')[0].Replace(\"-\",\"\").Substring(0,10) + \"_\" + $volumelabel.Split('_')[1]");
                loPackageIni.AppendLine("  $volumelabel = $volumelabel.Substring($volumelabel.Length-30)");
                loPackageIni.AppendLine("} else ");
                loPackageIni.AppendLine("{");
                // Other names lose every '-' and '.' and keep their last 30 characters, so they
                // need at least 30 characters after removal. The mount script computes a label
                // with this same rule from the .vhdx name to find the volume.
                loPackageIni.AppendLine("  $volumelabel = $volumelabel.Replace(\"-\",\"\")");
                loPackageIni.AppendLine("  $volumelabel = $volumelabel.Replace(\".\",\"\")");
                loPackageIni.AppendLine("  $volumelabel = $volumelabel.Substring($volumelabel.Length-30)");
                loPackageIni.AppendLine("}");
                // Sets the volume label that mountvhd.ps1 later matches through Get-Volume
                // FileSystemLabel.
                loPackageIni.AppendLine("CMD /c \"label v: $volumelabel\"");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("try");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine("    [System.IO.File]::Delete($diskpartfile)");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("catch { }");
                // Detaches the disk again after labelling, so the finished .vhdx is free to be
                // shrunk and shipped.
                loPackageIni.AppendLine("$line = 'sel vdisk file=\"' + $MSIXVhdxSrc + '\"'");
                loPackageIni.AppendLine("Add-Content -Path $diskpartfile -Value $line");
                loPackageIni.AppendLine("$line = 'detach vdisk'");
                loPackageIni.AppendLine("Add-Content -Path $diskpartfile -Value $line");
                loPackageIni.AppendLine("CMD /c \"diskpart /s $diskpartfile\"");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("try");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine("    [System.IO.File]::Delete($diskpartfile)");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("catch { }");


                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("try");
                loPackageIni.AppendLine("{");
                // Compacts the file and shrinks it to its minimum size. Both steps run with errors
                // suppressed, so the script still completes where the VHD cmdlets are unavailable
                // or fail.
                loPackageIni.AppendLine("    Optimize-VHD -Path $MSIXVhdxSrc -ErrorAction SilentlyContinue");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("catch { }");
                loPackageIni.AppendLine("");
                loPackageIni.AppendLine("try");
                loPackageIni.AppendLine("{");
                loPackageIni.AppendLine("    Resize-VHD -Path $MSIXVhdxSrc -ToMinimumSize -ErrorAction SilentlyContinue");
                loPackageIni.AppendLine("}");
                loPackageIni.AppendLine("catch { }");

                try
                {
                    // Encoding.Default depends on the runtime and the machine's code page, so
                    // non-ASCII characters in the script text are written in that encoding.
                    File.WriteAllText(NextFastPackage.DeployPath + @"\" + this.InternalPath + @"\" + "buildvhd.ps1", loPackageIni.ToString(), Encoding.Default);
                }
                catch { }

                StringBuilder loPowerShell = new StringBuilder();
                // The scriptblock handles one .vhdx, passed in as $Filename. It runs inside a
                // runspace, and each step logs to %TEMP%\mountvhd.log.
                loPowerShell.AppendLine("$scriptblock = ");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("    param($Filename)");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    $logtext = 'this is vhd ' + $Filename");
                loPowerShell.AppendLine("    $logfile = [Environment]::ExpandEnvironmentVariables(\"%TEMP%\\mountvhd.log\")");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    Add-Content -Path $logfile -Value $logtext");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    $MSIXVhdxSrc = $Filename;");
                // The junctions that expose the mounted volume are created from this
                // %ProgramData%\AppAttach base path.
                loPowerShell.AppendLine("    $MSIXJunction = [Environment]::ExpandEnvironmentVariables('%ProgramData%\\AppAttach')");
                loPowerShell.AppendLine("");
                // Rebuilds the volume label from the .vhdx file name with the non-store rule from
                // buildvhd.ps1. This works because the .vhdx is named after the package.
                loPowerShell.AppendLine("    $volumelabel = [System.IO.Path]::GetFileNameWithoutExtension($MSIXVhdxSrc)");
                loPowerShell.AppendLine("    $volumelabel = $volumelabel.Replace('-','')");
                loPowerShell.AppendLine("    $volumelabel = $volumelabel.Replace('.','')");
                loPowerShell.AppendLine("    $volumelabel = $volumelabel.Substring($volumelabel.Length-30)");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    try {");
                loPowerShell.AppendLine("        [System.IO.Directory]::CreateDirectory($MSIXJunction);");
                loPowerShell.AppendLine("    }");
                loPowerShell.AppendLine("    catch { }");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    #Mount VHDX");
                loPowerShell.AppendLine("    try {");
                // The disk is mounted read-only and without a drive letter, so the volume is
                // reachable only through its UniqueId. A mount failure is logged, and the steps
                // after it still run.
                loPowerShell.AppendLine("        Mount-Diskimage -ImagePath $MSIXVhdxSrc -NoDriveLetter -Access ReadOnly ");
                loPowerShell.AppendLine("        $logtext = 'Mounting of ' + $MSIXVhdxSrc + ' was completed!'");
                loPowerShell.AppendLine("        Add-Content -Path $logfile -Value $logtext");
                loPowerShell.AppendLine("    }catch{");
                loPowerShell.AppendLine("        $logtext = 'Mounting of ' + $MSIXVhdxSrc + ' has failed!'");
                loPowerShell.AppendLine("        Add-Content -Path $logfile -Value $logtext");
                loPowerShell.AppendLine("    }");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    #Create Link");
                // Looks up the mounted volume by its label and takes its UniqueId volume path,
                // which then serves as the junction target.
                loPowerShell.AppendLine("    $msixDest = (Get-Volume | Where-Object {$_.FileSystemLabel -eq \"$volumelabel\"}).UniqueId");
                loPowerShell.AppendLine("    $logtext = 'Mounting of ' + $msixDest");
                loPowerShell.AppendLine("    Add-Content -Path $logfile -Value $logtext");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("");
                // A junction with a random GUID name is created first, only to read the package
                // folder name under Root without knowing it in advance.
                loPowerShell.AppendLine("    $guid = [Guid]::NewGuid().ToString()");
                loPowerShell.AppendLine("    $tempfolder = $MSIXJunction + $guid");
                loPowerShell.AppendLine("    CMD /C \"mklink /j $tempfolder $msixDest\"");
                // Takes the single folder name under Root as $PackageName. This is the package's
                // full name as unpacked by msixmgr.
                loPowerShell.AppendLine("    $PackageName = [System.IO.Path]::GetFileName([System.IO.Directory]::GetDirectories($tempfolder + '\\Root\\'))");
                loPowerShell.AppendLine("    $juncfolder = $MSIXJunction + $PackageName");
                loPowerShell.AppendLine("    CMD /C \"mklink /j $juncfolder $msixDest\"");
                // rmdir on a junction removes only the link and leaves the volume's contents
                // untouched.
                loPowerShell.AppendLine("    CMD /C \"rmdir $tempfolder\"");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    #Staging");
                // Referencing the type forces PowerShell to load the WinRT PackageManager. The
                // WindowsRuntime assembly supplies the AsTask extension methods used below.
                loPowerShell.AppendLine("    [Windows.Management.Deployment.PackageManager,Windows.Management.Deployment,ContentType=WindowsRuntime] | Out-Null");
                loPowerShell.AppendLine("    Add-Type -AssemblyName System.Runtime.WindowsRuntime");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    $logtext = 'PackageName ' + $PackageName");
                loPowerShell.AppendLine("    Add-Content -Path $logfile -Value $logtext");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    try ");
                loPowerShell.AppendLine("    {");
                // PowerShell cannot await WinRT async operations directly. The generic AsTask
                // overload for IAsyncOperationWithProgress is found by its signature text and
                // closed over DeploymentResult and DeploymentProgress.
                loPowerShell.AppendLine("        $asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where { $_.ToString() -eq 'System.Threading.Tasks.Task`1[TResult] AsTask[TResult,TProgress](Windows.Foundation.IAsyncOperationWithProgress`2[TResult,TProgress])'})[0]");
                loPowerShell.AppendLine("        $asTaskAsyncOperation = $asTask.MakeGenericMethod([Windows.Management.Deployment.DeploymentResult], [Windows.Management.Deployment.DeploymentProgress])");
                loPowerShell.AppendLine("        $packageManager = [Windows.Management.Deployment.PackageManager]::new()");
                loPowerShell.AppendLine("        $path = $juncfolder + \"\\\" + \"Root\" + \"\\\" + $PackageName");
                // StagePackageAsync takes a URI, so the junction path to the package folder is
                // converted to a file URI.
                loPowerShell.AppendLine("        $path = ([System.Uri]$path).AbsoluteUri");
                // StageInPlace stages the package from its current location, so the app's files
                // stay on the mounted, read-only volume.
                loPowerShell.AppendLine("        $asyncOperation = $packageManager.StagePackageAsync($path, $null, \"StageInPlace\") ");
                loPowerShell.AppendLine("        $task = $asTaskAsyncOperation.Invoke($null, @($asyncOperation))");
                loPowerShell.AppendLine("        $task ");
                loPowerShell.AppendLine("    }");
                loPowerShell.AppendLine("    catch {");
                loPowerShell.AppendLine("        $logtext = 'error ' + $PackageName");
                loPowerShell.AppendLine("        Add-Content -Path $logfile -Value $logtext");
                loPowerShell.AppendLine("    }");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("");
                // Registration reads the manifest through the WindowsApps path named after the
                // staged package's full name.
                loPowerShell.AppendLine("    $WindowsAppsPath = \"C:\\Program Files\\WindowsApps\\\" + $PackageName + \"\\AppxManifest.xml\"");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    #Register");
                loPowerShell.AppendLine("    Add-AppxPackage -Path $WindowsAppsPath -DisableDevelopmentMode -Register");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    }");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("$rootpath = $PSScriptRoot;");
                loPowerShell.AppendLine("");
                // Every top-level .vhdx beside the script is processed.
                loPowerShell.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.vhdx','TopDirectoryOnly')");
                loPowerShell.AppendLine("");
                // The pool allows at most 5 runspaces, so no more than 5 disks are handled at
                // once.
                loPowerShell.AppendLine("$RunspacePool = [runspacefactory]::CreateRunspacePool(1, 5)");
                loPowerShell.AppendLine("$RunspacePool.Open()");
                loPowerShell.AppendLine("$Jobs = New-Object System.Collections.ArrayList");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("#first run");
                loPowerShell.AppendLine("foreach($item in $arr)");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("");
                // Each disk gets its own PowerShell instance in the shared pool. BeginInvoke
                // starts it without blocking, and the handle is kept in $Jobs for polling.
                loPowerShell.AppendLine("            $PowerShell = [powershell]::Create()");
                loPowerShell.AppendLine("            $PowerShell.RunspacePool = $RunspacePool");
                loPowerShell.AppendLine("            $PowerShell.AddScript($scriptblock).AddArgument([System.IO.Path]::GetFullPath($item))");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("            $JobObj = New-Object -TypeName PSObject -Property @{");
                loPowerShell.AppendLine("\t\t        Runspace = $PowerShell.BeginInvoke()");
                loPowerShell.AppendLine("\t    \t    PowerShell = $PowerShell  ");
                loPowerShell.AppendLine("            }");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("            $Jobs.Add($JobObj) | Out-Null");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");
                // Polls once per second until every handle in $Jobs reports IsCompleted.
                loPowerShell.AppendLine("while ($Jobs.Runspace.IsCompleted -contains $false) {");
                loPowerShell.AppendLine("    Write-Host (Get-date).Tostring() \"Mounting disks...\"");
                loPowerShell.AppendLine("\tStart-Sleep 1");
                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("#second run");
                // The second pass runs the same scriptblock over the same disks once all
                // first-pass jobs have finished.
                loPowerShell.AppendLine("$Jobs = New-Object System.Collections.ArrayList");
                loPowerShell.AppendLine("foreach($item in $arr)");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("    ");
                loPowerShell.AppendLine("            $PowerShell = [powershell]::Create()");
                loPowerShell.AppendLine("            $PowerShell.RunspacePool = $RunspacePool");
                loPowerShell.AppendLine("            $PowerShell.AddScript($scriptblock).AddArgument([System.IO.Path]::GetFullPath($item))");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("            $JobObj = New-Object -TypeName PSObject -Property @{");
                loPowerShell.AppendLine("\t\t        Runspace = $PowerShell.BeginInvoke()");
                loPowerShell.AppendLine("\t    \t    PowerShell = $PowerShell  ");
                loPowerShell.AppendLine("            }");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("            $Jobs.Add($JobObj) | Out-Null");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("while ($Jobs.Runspace.IsCompleted -contains $false) {");
                loPowerShell.AppendLine("    Write-Host (Get-date).Tostring() \"Attaching apps...\"");
                loPowerShell.AppendLine("\tStart-Sleep 1");
                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");

                // .appinstaller files beside the script are installed through App Installer for
                // the current user.
                loPowerShell.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.appinstaller','TopDirectoryOnly')");
                loPowerShell.AppendLine("foreach($item in $arr)");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    $MSIXVhdxSrc = [System.IO.Path]::GetFullPath($item)");
                loPowerShell.AppendLine("    Add-AppxPackage -AppInstallerFile $MSIXVhdxSrc");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.msix','TopDirectoryOnly')");
                loPowerShell.AppendLine("foreach($item in $arr)");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    $MSIXVhdxSrc = [System.IO.Path]::GetFullPath($item)");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("    try {");
                // Each top-level .msix is also provisioned online for the system without a license
                // file. Failures are ignored.
                loPowerShell.AppendLine("        Add-AppProvisionedPackage -Online -PackagePath $MSIXVhdxSrc -SkipLicense");
                loPowerShell.AppendLine("    }");
                loPowerShell.AppendLine("    catch { }");
                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");
                // Force-ends the Start menu host process once all installs are done.
                loPowerShell.AppendLine("taskkill /im StartMenuExperienceHost.exe /f");

                try
                {
                    // Written with the same Encoding.Default as buildvhd.ps1.
                    File.WriteAllText(NextFastPackage.DeployPath + @"\" + this.InternalPath + @"\" + "mountvhd.ps1", loPowerShell.ToString(), Encoding.Default);
                }
                catch { }


                //UNMOUNT
                loPowerShell = new StringBuilder();
                // The unmount script assumes that each directory under AppAttach is named after a
                // package's full name, as mountvhd.ps1 names its junctions.
                loPowerShell.AppendLine("$MSIXJunction = [Environment]::ExpandEnvironmentVariables('%ProgramData%\\AppAttach\\')");
                loPowerShell.AppendLine("$ServerPath = $PSScriptRoot");
                loPowerShell.AppendLine("");
                // GetDirectories throws if the AppAttach folder does not exist, which ends the
                // script with an error.
                loPowerShell.AppendLine("$arr = [System.IO.Directory]::GetDirectories($MSIXJunction)");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("foreach ($MSIVhdxSrc in $arr)");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("    $PackageName = [System.IO.Path]::GetFileName($MSIVhdxSrc)");
                // The package is removed first for the current user while keeping roamable data,
                // then for all users.
                loPowerShell.AppendLine("    Remove-AppxPackage -PreserveRoamableApplicationData $PackageName     ");
                loPowerShell.AppendLine("    #UnRegister AllUsers");
                loPowerShell.AppendLine("    Remove-AppxPackage -AllUsers -Package $PackageName");
                loPowerShell.AppendLine("    Set-Location $MSIXJunction ");
                // Set-Location makes the relative Remove-Item target the entry inside AppAttach.
                loPowerShell.AppendLine("    Remove-Item $PackageName -Recurse -Force -Confirm:$false");
                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");
                // Dismounts every .vhdx in the script's folder, including disks whose packages
                // were removed above.
                loPowerShell.AppendLine("$arr = [System.IO.Directory]::GetFiles($ServerPath,\"*.vhdx\")");
                loPowerShell.AppendLine("foreach($MSIVhdxSrc in $arr)");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("    $vhdfile = [System.IO.Path]::GetFullPath($MSIVhdxSrc)");
                loPowerShell.AppendLine("    Dismount-Diskimage -ImagePath $vhdfile");
                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("$arr = [System.IO.Directory]::GetFiles($ServerPath,\"*.appinstaller\")");
                loPowerShell.AppendLine("foreach($MSIVhdxSrc in $arr)");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("    $PackageName = [System.IO.Path]::GetFileNameWithoutExtension($MSIVhdxSrc)");
                loPowerShell.AppendLine("    foreach($package in Get-AppxPackage)");
                loPowerShell.AppendLine("    {");

                loPowerShell.AppendLine("        if($PackageName.StartsWith($package.Name.ToString()))");
                loPowerShell.AppendLine("        {");
                loPowerShell.AppendLine("            Remove-AppxPackage -PreserveRoamableApplicationData $package.PackageFullName.ToString()");
                loPowerShell.AppendLine("            Remove-AppxPackage -AllUsers -Package $package.PackageFullName.ToString()");
                loPowerShell.AppendLine("        }");

                loPowerShell.AppendLine("    }");

                loPowerShell.AppendLine("}");
                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("$arr = [System.IO.Directory]::GetFiles($ServerPath,\"*.msix\")");
                loPowerShell.AppendLine("foreach($MSIVhdxSrc in $arr)");
                loPowerShell.AppendLine("{");
                loPowerShell.AppendLine("    $PackageName = [System.IO.Path]::GetFileNameWithoutExtension($MSIVhdxSrc)");
                loPowerShell.AppendLine("    foreach($package in Get-AppxPackage)");
                loPowerShell.AppendLine("    {");

                // Same prefix match for .msix files, so an app installed through either the
                // .appinstaller or the .msix path is removed.
                loPowerShell.AppendLine("        if($PackageName.StartsWith($package.Name.ToString()))");
                loPowerShell.AppendLine("        {");
                loPowerShell.AppendLine("            Remove-AppxPackage -PreserveRoamableApplicationData $package.PackageFullName.ToString()");
                loPowerShell.AppendLine("            Remove-AppxPackage -AllUsers -Package $package.PackageFullName.ToString()");
                loPowerShell.AppendLine("        }");


                loPowerShell.AppendLine("    }");

                loPowerShell.AppendLine("}");

                loPowerShell.AppendLine("");
                loPowerShell.AppendLine("");
                // Force-ends the Start menu host process again after the removals.
                loPowerShell.AppendLine("taskkill /im StartMenuExperienceHost.exe /f");


                try
                {
                    // unmountvhd.ps1 is written last; an exception in an earlier step skips it.
                    File.WriteAllText(NextFastPackage.DeployPath + @"\" + this.InternalPath + @"\" + "unmountvhd.ps1", loPowerShell.ToString(), Encoding.Default);
                }
                catch { }

            }
            catch { }

            // This line is reached even when a script failed to write, because every write and the
            // outer block swallow their exceptions.
            clsNextDeployment.writeToLogFile("adddeploymentfiles: ending", false);
        }
    }
}
