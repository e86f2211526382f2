/*
 * Collects a hardware and operating-system inventory of the local Windows machine and reports
 * failures through events and a log. ReadInventory is the entry point: it calls each private Get
 * method in turn, each inside its own try block, and stores the result on one Inventory object. A
 * failing probe leaves its property at its default, clears the success flag and raises either
 * OnOneTimeMessage or OnException, depending on the mode passed to the constructor. The probes
 * read WMI classes, the registry, Environment, CultureInfo and NetworkInterface. They share no
 * state with each other, so their order only matters where GetExactOsInfo calls GetOs itself.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Globalization;
using Deliveries = WelraNex;

namespace TracesAndDeliveries
{
    /// <summary>
    /// Event payload for OnOneTimeMessage; it carries only a short text and no exception.
    /// </summary>
    public class OneTimeMessageEventArgs : EventArgs
    {
        public readonly string Message;
        public OneTimeMessageEventArgs(string message)
        {
            this.Message = message;
        }
    }

    /// <summary>
    /// Event payload for OnException; it carries the short text and the exception thrown by the
    /// failed probe.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        public readonly string Message;
        public readonly Exception Exception;

        public ExceptionEventArgs(string message, Exception ex)
        {
            this.Message = message;
            this.Exception = ex;
        }
    }


    /// <summary>
    /// Builds an Inventory snapshot on request; one instance can be reused because the only state
    /// it keeps is the reporting mode.
    /// </summary>
    public class InventoryReader
    {
        /// <summary>
        /// Chooses how probe failures are reported: true raises OnOneTimeMessage with a text, false
        /// raises OnException with the exception.
        /// </summary>
        private bool oneTime;
        public InventoryReader(bool a_oneTime)
        {
            this.oneTime = a_oneTime;
        }
        public delegate void OneTimeMessageHandler(object sender, OneTimeMessageEventArgs args);
        public event OneTimeMessageHandler OnOneTimeMessage;
        /// <summary>
        /// The event is invoked directly, so a handler must be attached when oneTime is true and a
        /// probe fails.
        /// </summary>
        private void WriteOneTimeMessage(string message)
        {
            OneTimeMessageEventArgs args = new OneTimeMessageEventArgs(message);
            this.OnOneTimeMessage(this, args);
        }


        public delegate void ExceptionHandler(object sender, ExceptionEventArgs args);
        public event InventoryReader.ExceptionHandler OnException;
        /// <summary>
        /// Invoked directly like WriteOneTimeMessage, so a handler must be attached when oneTime is
        /// false and a probe fails.
        /// </summary>
        private void WriteException(string message, Exception ex)
        {
            ExceptionEventArgs args = new ExceptionEventArgs(message, ex);
            this.OnException(this, args);
        }

        /// <summary>
        /// Runs every probe even after one fails, so the returned Inventory is always non-null and
        /// may be partly filled. isSuccess ends false if at least one probe threw. Probes that
        /// catch their own errors, such as GetUUID or GetTotalMemoryInBytes, leave it true and
        /// return an empty or zero value instead.
        /// </summary>
        public Inventory ReadInventory(out bool isSuccess)
        {
            // Starts optimistic; each catch below only ever sets it to false, so one failure is
            // enough to report overall failure.
            isSuccess = true;
            Inventory i = new Inventory();
			Deliveries.ClueLog.log("Reading inventory start", Deliveries.ClueLogLevel.debug);
            try
            {
                i.LastLoggedInUser = GetLastLogonUser();
            }

            catch (Exception ex)
            {
                if (this.oneTime==false)
                {
					Deliveries.ClueLog.log("could not get lastlogonuser " + ex.Message, Deliveries.ClueLogLevel.error);
                    WriteException("could not get lastlogonuser", ex); 
                }   

                else
                {
                    WriteOneTimeMessage("could not get lastlogonuser.");
					Deliveries.ClueLog.log("could not get lastlogonuser." + ex.Message, Deliveries.ClueLogLevel.error);
                    
                }
				// Logged in both modes, so a failed user lookup writes two error entries.
				Deliveries.ClueLog.log("something went wrong... " + ex.Message.ToString(), Deliveries.ClueLogLevel.error);
                isSuccess = false;   
            }
            // Wrapped separately because LastLoggedInUser may be unset after a failure, and
            // ToString would then throw; the empty catch keeps logging from aborting the
            // inventory.
            try
            {
				Deliveries.ClueLog.log("lastlogonuser: " + i.LastLoggedInUser.ToString(), Deliveries.ClueLogLevel.info);

			}
            catch { }

            try
            {
                i.PCManufacturer = GetPcManufacturer();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get pcmanufacturer " + ex.Message, Deliveries.ClueLogLevel.error);
                    WriteException("could not get pcmanufacturer", ex);
                }

                else
                {
                    WriteOneTimeMessage("could not get pc manufacturer.");
					Deliveries.ClueLog.log("could not get pc manufacturer. " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }

            try
            {
                i.PCModel = GetPcModel();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get pcmodel." + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get pcmodel.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read pc model");
					Deliveries.ClueLog.log("could not read pc model" + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }


            try
            {
                i.Harddisks = GetHardDiskList();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get harddisklist." + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get harddisklist.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read hard disk list.");
					Deliveries.ClueLog.log("could not read hard disk list." + ex.Message, Deliveries.ClueLogLevel.info);


                }
                isSuccess = false;
            }

            try
            {
                i.MemoryBytes = GetTotalMemoryInBytes();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get TotalMemoryInBytes " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get TotalMemoryInBytes", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read total memory.");
					Deliveries.ClueLog.log("could not read total memory. " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }

            try
            {
                i.OperatingSystem = GetOs();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get os. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get os.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read os.");
					Deliveries.ClueLog.log("could not read os. " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }

            try
            {
                i.OperatingSystemVersion = GetOsVersion();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get operatingsystemversion. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get operatingsystemversion.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read the operatingsystemversion");
					Deliveries.ClueLog.log("could not read the operatingsystemversion " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }
			Deliveries.ClueLog.log("Inventory: os", Deliveries.ClueLogLevel.debug);
			// Same guard as for the user: GetOs can return null or have failed, so the ToString
			// call may throw and is ignored.
			try
            {
                Deliveries.ClueLog.log("OperatingSystem is:" + i.OperatingSystem.ToString(), Deliveries.ClueLogLevel.debug);
            }
            catch { }

            try
            {
                i.ExactOsInfo = GetExactOsInfo();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get exact os info. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get exact os info.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read exact os info.");
					Deliveries.ClueLog.log("could not read exact os info. " + ex.Message, Deliveries.ClueLogLevel.info);

                }
                isSuccess = false;
            }
            
            try
            {
                i.Architecture = GetArchitecture();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get architecture. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get architecture.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read architecture");
					Deliveries.ClueLog.log("could not read architecture. " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }
            
            try
            {
                i.ServicePackLevel = GetServicePackLevel();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get servicepacklevel. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get servicepacklevel.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read service pack level");
					Deliveries.ClueLog.log("could not read service pack level " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }

            try
            {
                i.OsLanguage = GetOsLanguage();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get oslanguage. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get oslanguage.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read the os language");
					Deliveries.ClueLog.log("could not read the os language " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }

            try
            {
                i.NicList = GetNicList();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get niclist. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get niclist.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read the niclist");
					Deliveries.ClueLog.log("could not read the niclist " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }
            try
            {
                i.HasBattery = HasBattery();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get battery. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get battery.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read the battery");
					Deliveries.ClueLog.log("could not read the battery " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }

            try
            {
                // GetUUID catches its own WMI errors and returns an empty string, so this catch
                // only fires for failures outside that method.
                i.UUID = GetUUID();
            }
            catch (Exception ex)
            {
                if (this.oneTime == false)
                {
					Deliveries.ClueLog.log("could not get uuid. " + ex.Message, Deliveries.ClueLogLevel.info);
                    WriteException("could not get uuid.", ex);
                }
                else
                {
                    WriteOneTimeMessage("could not read the uuid");
					Deliveries.ClueLog.log("could not read the uuid " + ex.Message, Deliveries.ClueLogLevel.info);
                }
                isSuccess = false;
            }
            
            Deliveries.ClueLog.log("Reading inventory end", Deliveries.ClueLogLevel.debug);
            return i;
        }

        /// <summary>
        /// Returns true as soon as WMI yields any Win32_Battery instance and false when the query
        /// returns none; it does not inspect the battery itself.
        /// </summary>
        private bool HasBattery()
        {
            bool result = false;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Battery");
            foreach (ManagementObject obj in searcher.Get())
            {
                result = true;
                break;
            }
            return result;
        }

        /// <summary>
        /// Lists physical-style adapters with their addresses; adapters whose name or description
        /// mentions USB are dropped after being built.
        /// </summary>
        private List<Nic> GetNicList()
        {
            List<Nic> retVal = new List<Nic>();

            foreach (NetworkInterface loopNic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnel interfaces are skipped entirely, so they never reach the IP
                // or USB checks.
                if (loopNic.NetworkInterfaceType != NetworkInterfaceType.Loopback && loopNic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                {
                    Nic nic = new Nic()
                    {
                        Name = loopNic.Name,
                        Description = loopNic.Description,
                        Mac = loopNic.GetPhysicalAddress().ToString(),
                        OperationalStatus = loopNic.OperationalStatus.ToString(),
                        Type = loopNic.NetworkInterfaceType.ToString(),
                        IpList = new List<NicIp>()
                    };

                    var adapterProperties = loopNic.GetIPProperties();

                    foreach (UnicastIPAddressInformation unicast in adapterProperties.UnicastAddresses)
                    {
                        NicIp ip = new NicIp()
                        {
                            Address = unicast.Address.ToString(),
                            IsV6 = unicast.Address.AddressFamily == AddressFamily.InterNetworkV6
                        };

                        // Only IPv4 entries get a subnet mask and gateway; IPv6 entries keep just
                        // Address and IsV6.
                        if (!ip.IsV6)
                        {
                            // Preset so the entry still has a mask when reading IPv4Mask throws;
                            // the try replaces it whenever the read succeeds.
                            ip.SubnetMask = "255.255.255.0";
                            try { ip.SubnetMask = unicast.IPv4Mask.ToString(); } catch { }
                            try
                            {
                                // Each gateway overwrites the previous one, so the entry ends up
                                // with the last gateway the adapter lists, of any address family.
                                // Every IPv4 entry of one adapter gets the same value.
                                foreach (var gate in adapterProperties.GatewayAddresses)
                                {
                                    ip.DefaultGateway = gate.Address.ToString();
                                }
                            }
                            catch { }
                        }

                        nic.IpList.Add(ip);
                    }
                    // Case-insensitive USB filter: a name such as "USB Ethernet" fails on the
                    // first test. A description such as "Usb 3.0 LAN Adapter" fails on the second.
                    // An empty or unreadable description does not exclude the adapter.
                    bool okNic = true;
                    if (nic.Name.ToLower().Contains("usb")) okNic = false;

                    if(okNic) {
                        string tmp="";
                        try { tmp = nic.Description.ToString(); } catch { }
                        if (tmp !="" && tmp.ToLower().Contains("usb")) okNic =false;
                    }

                    if (okNic)  retVal.Add(nic);
                }
            }
            return retVal;
        }

        private string ReturnSubnetmask(string ipaddress)
        {

            uint firstOct = ReturnFirtsOctet(ipaddress);

            if (firstOct >= 0 && firstOct <= 127)
                return "255.0.0.0";

            if (firstOct >= 128 && firstOct <= 191)
                return "255.255.0.0";

            if ((firstOct >= 192) && (firstOct <= 223))
                return "255.255.255.0";

            return "0.0.0.0";
        }


        

        /// <summary>
        /// IPAddress.Parse throws FormatException on text that is not an address; for an IPv6
        /// address the first of its 16 bytes is returned.
        /// </summary>
        private uint ReturnFirtsOctet(string ipAddress)
        {
            return IPAddress.Parse(ipAddress).GetAddressBytes()[0];
        }

        /// <summary>
        /// Uses the current UI culture of the running thread, not a system setting, giving codes
        /// such as "en" or "de".
        /// </summary>
        private string GetOsLanguage()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Tries WMI first and then the registry, and returns an empty string when neither yields a
        /// name. WMI errors are swallowed here, so ReadInventory's catch only sees failures that
        /// escape both lookups.
        /// </summary>
        private string GetLastLogonUser()
        {
            string lsOut = "";
            try
            {
                ManagementObjectSearcher mosComputerSystem = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                foreach (ManagementObject record in mosComputerSystem.Get())
                {
                    if (record["UserName"] != null)
                    {
                        bool bLastLoggedInUser = true;
                        try
                        {
                            // Any name containing "admin" or "system" in any case is rejected, so
                            // an administrator session falls through to the registry lookup.
                            if (record["UserName"].ToString().ToLower().Contains("admin")) bLastLoggedInUser=false;
                            if (record["UserName"].ToString().ToLower().Contains("system")) bLastLoggedInUser = false;
                        }
                        catch { bLastLoggedInUser = false; }
                        
                        // With several Win32_ComputerSystem records the last accepted one wins.
                        if (bLastLoggedInUser) lsOut = record["UserName"].ToString();
                    }
                }
            }
            catch { }
            // Registry fallback, used only when WMI gave nothing acceptable; a missing key or
            // value throws inside the try and leaves the result empty.
            if (lsOut == "")
            {
                try 
                {
                    lsOut = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon").GetValue("LastUsedUsername").ToString();
                }
                catch { }
                if ((lsOut!="")&& !lsOut.Contains("\\"))
                {
                    try 
                    {
                        lsOut = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon").GetValue("DefaultDomainName").ToString()+ "\\" + lsOut;
                    }
                    catch {}
                }
            }
            return lsOut;
        }

        /// <summary>
        /// Returns the Manufacturer of the first Win32_ComputerSystem record, or null when WMI
        /// returns none. A missing property makes ToString throw, which ReadInventory catches.
        /// </summary>
        private string GetPcManufacturer()
        {
            ManagementObjectSearcher mosComputerSystem = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            foreach (ManagementObject record in mosComputerSystem.Get())
            {
                return record["Manufacturer"].ToString();
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetPcManufacturer, reading Model instead.
        /// </summary>
        private string GetPcModel()
        {
            ManagementObjectSearcher mosComputerSystem = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            foreach (ManagementObject record in mosComputerSystem.Get())
            {
                return record["Model"].ToString();
            }
            return null;
        }

        private string GetDeviceId()
        {
            return "";
        }

        /// <summary>
        /// Lists fixed local disks (DriveType 3). Each property is read in its own try, so a disk
        /// with a missing value is still added with that field left at its default.
        /// </summary>
        private List<InvHardDisk> GetHardDiskList()
        {
            List<InvHardDisk> retVal = new List<InvHardDisk>();

            string lsSystemDrive = GetSystemDrive();

            ManagementObjectSearcher mosHardDrives = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk WHERE DriveType = 3");
            foreach (ManagementObject record in mosHardDrives.Get())
            {
                InvHardDisk hd = new InvHardDisk();
                // Name is a drive such as "C:", which becomes "c"; the lowercase single letter is
                // what IsSystemDrive compares against.
                try { hd.Letter = record["Name"].ToString().Substring(0, 1).ToLower(); } catch { }
                // WMI boxes Size and FreeSpace as UInt64, so it must be unboxed to UInt64 before
                // narrowing to long; a direct cast to long would throw.
                try { hd.TotalBytes = (long)(UInt64)record["Size"]; } catch { }
                try { hd.FreeBytes = (long)(UInt64)record["FreeSpace"]; } catch { }
                // Compares with GetSystemDrive's letter, for example "c" and "c" gives true. If
                // that lookup returned null, Equals returns false; if Letter was never set, the
                // call throws and the flag stays false.
                try { hd.IsSystemDrive = hd.Letter.Equals(lsSystemDrive, StringComparison.InvariantCultureIgnoreCase);  } catch { }
                retVal.Add(hd);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the lowercase system drive letter from the first OS record, for example "C:"
        /// gives "c", or null when no record is returned.
        /// </summary>
        private string GetSystemDrive()
        {
            ManagementObjectSearcher mosOs = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementObject record in mosOs.Get())
            {
                return record["SystemDrive"].ToString().Substring(0, 1).ToLower();
            }
            return null;
        }



        /// <summary>
        /// Takes the UUID of the last Win32_ComputerSystemProduct record; any failure, including a
        /// null Value, leaves the empty string.
        /// </summary>
        private string GetUUID()
        {
            string retVal = "";
            try
            {
                ManagementObjectSearcher mosOs = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject record in mosOs.Get())
                {
                    retVal = record.Properties["UUID"].Value.ToString(); 
                }
            }
            catch { }
            return retVal;
        }

        /// <summary>
        /// Maps Environment.OSVersion plus registry hints to a friendly name such as "Windows 7",
        /// or "Unknown" when no case matches. Both the Win32 and NT branches only set the bare
        /// suffix; the "Windows " prefix is added once at the end.
        /// </summary>
        private string GetExactOsInfo()
        {
            string lsInstallationType = "";
            try
            {
                // The default "" is returned when the value is absent, so a failed or missing read
                // simply selects the client branch below.
                lsInstallationType = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallationType", "");
            }
            catch { }


            OperatingSystem os = Environment.OSVersion;
            Version vs = os.Version;
            string operatingSystem = "";
            
            if (os.Platform == PlatformID.Win32Windows)
            {
                switch (vs.Minor)
                {
                    case 0:
                        operatingSystem = "95";
                        break;
                    case 10:
                        if (vs.Revision.ToString() == "2222A")
                            operatingSystem = "98SE";
                        else
                            operatingSystem = "98";
                        break;
                    case 90:
                        operatingSystem = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                // Major 6 with minor 0 or 1 gives "Server 2008", and any higher minor gives
                // "Server 2012". Any other major leaves the name empty, unless the caption check
                // below applies.
                if (lsInstallationType=="Server")
                {
                    switch (vs.Major)
                    {
                        case 5:
                            if (vs.Minor == 0)
                                operatingSystem = "Server 2000";
                            else
                                operatingSystem = "Server 2003";
                            break;
                        case 6:
                            if (vs.Minor <= 1)
                                operatingSystem = "Server 2008";
                            else
                                operatingSystem = "Server 2012";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (vs.Major)
                    {
                        case 3:
                            operatingSystem = "NT 3.51";
                            break;
                        case 4:
                            operatingSystem = "NT 4.0";
                            break;
                        case 5:
                            if (vs.Minor == 0)
                                operatingSystem = "2000";
                            else
                                operatingSystem = "XP";
                            break;
                        // Minor 2 and above consults ProductName. One containing "Windows 10"
                        // gives "10", otherwise "8". A failed registry read leaves the name empty.
                        case 6:
                            if (vs.Minor == 0)
                                operatingSystem = "Vista";
                            else if (vs.Minor == 1)
                                operatingSystem = "7";
                            else 
                            {
                                try 
                                {
                                    if (((string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "")).IndexOf("Windows 10") != -1)
                                        operatingSystem = "10";
                                    else
                                        operatingSystem = "8"; 
                                }
                                catch { }
                            }
                            // Runs after the branch above, so minor 3 always ends as "10",
                            // whatever ProductName said.
                            if (vs.Minor == 3) 
                                operatingSystem = "10";
                            break;

                    }
                }
                // Runs for server and client alike: a WMI caption containing " 10" forces "10",
                // overriding every result from the version switch.
                string tmpOs = "";
                try { tmpOs = GetOs(); } catch { };
                if (tmpOs.Contains(" 10")) operatingSystem = "10";
            }
            // Example: major 6, minor 1 on a client gives "7", which becomes "Windows 7" here. The
            // log line then shows "Windows 7 (1)".
            if (operatingSystem != "")
                operatingSystem = "Windows " + operatingSystem;
            Deliveries.ClueLog.log("operatingSystem is " + operatingSystem + " (" + vs.Minor + ")", Deliveries.ClueLogLevel.debug );
            if (operatingSystem == "")
                operatingSystem = "Unknown";
            return operatingSystem;
        }

        /// <summary>
        /// Same mapping as GetExactOsInfo without the ProductName and caption checks. Major 6 minor
        /// 2 is always "8", and minor 3 is "10".
        /// </summary>
        private string GetExactOsInfo2()
        {
            string lsInstallationType = "";
            try
            {
                lsInstallationType = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallationType", "");
            }
            catch { }


            OperatingSystem os = Environment.OSVersion;
            Version vs = os.Version;
            string operatingSystem = "";

            if (os.Platform == PlatformID.Win32Windows)
            {
                switch (vs.Minor)
                {
                    case 0:
                        operatingSystem = "95";
                        break;
                    case 10:
                        if (vs.Revision.ToString() == "2222A")
                            operatingSystem = "98SE";
                        else
                            operatingSystem = "98";
                        break;
                    case 90:
                        operatingSystem = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                if (lsInstallationType == "Server")
                {
                    switch (vs.Major)
                    {
                        case 5:
                            if (vs.Minor == 0)
                                operatingSystem = "Server 2000";
                            else
                                operatingSystem = "Server 2003";
                            break;
                        case 6:
                            if (vs.Minor <= 1)
                                operatingSystem = "Server 2008";
                            else
                                operatingSystem = "Server 2012";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (vs.Major)
                    {
                        case 3:
                            operatingSystem = "NT 3.51";
                            break;
                        case 4:
                            operatingSystem = "NT 4.0";
                            break;
                        case 5:
                            if (vs.Minor == 0)
                                operatingSystem = "2000";
                            else
                                operatingSystem = "XP";
                            break;
                        case 6:
                            if (vs.Minor == 0)
                                operatingSystem = "Vista";
                            else if (vs.Minor == 1)
                                operatingSystem = "7";
                            else operatingSystem = "8";
                            if (vs.Minor ==3) operatingSystem = "10";
                           
                            break;

                    }
                }
              }
            if (operatingSystem != "") operatingSystem = "Windows " + operatingSystem;
            Deliveries.ClueLog.log("operatingSystem is " + operatingSystem + " (" + vs.Minor + ")", Deliveries.ClueLogLevel.debug);
            if (operatingSystem == "") operatingSystem = "Unknown";
            return operatingSystem;
        }
            /// <summary>
            /// Adds the Capacity of every Win32_PhysicalMemory instance. Two modules of 8589934592
            /// bytes give 17179869184. Errors are swallowed, so the result is whatever was summed
            /// before the failure, or 0.
            /// </summary>
            private long GetTotalMemoryInBytes()
        {
            long retVal = 0;
            try
            {
                var wmiObject = new ManagementClass("Win32_PhysicalMemory");
                var wmiInstances = wmiObject.GetInstances();

                foreach (var oWmiObject in wmiInstances)
                {
                    retVal += Convert.ToInt64(oWmiObject.Properties["Capacity"].Value);
                }
                wmiInstances.Dispose();
                wmiObject.Dispose();
            }
            catch { }
            return retVal;
        }


        /// <summary>
        /// Reads ServicePackMajorVersion from the first OS record. The value is unboxed as UInt16
        /// because WMI supplies it in that type.
        /// </summary>
        private int GetServicePackLevel()
        {
            ManagementObjectSearcher mosOs = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementObject record in mosOs.Get())
            {
                return (UInt16)record["ServicePackMajorVersion"];
                
            }
            // Reached only when WMI returns no OS record; ReadInventory catches this and marks the
            // read as failed.
            throw new ApplicationException("could not find ServicePackVersion");
        }

        /// <summary>
        /// Starts from x86 and reports x64 only when the OS reports 64 bits and
        /// %WINDIR%\SysWOW64\kernel32.dll exists. A 64-bit flag without that file yields x86.
        /// </summary>
        private Architecture GetArchitecture()
        {
            Architecture architecture = Architecture.x86;
            if (Environment.Is64BitOperatingSystem) architecture = Architecture.x64;
            if (architecture == Architecture.x64)
                if (!File.Exists(Environment.ExpandEnvironmentVariables(@"%WINDIR%\SysWOW64\kernel32.dll")))
                    architecture = Architecture.x86;
            
            return architecture;
        }

        /// <summary>
        /// Returns the Caption of the first OS record, or null when there is none or reading it
        /// throws. Get() is called outside the try, so errors raised there reach the caller.
        /// </summary>
        private string GetOs()
        {
           
            ManagementObjectSearcher mosOs = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            ManagementObjectCollection moCollection = mosOs.Get();
            try 
            {
                foreach (ManagementObject record in moCollection)
                {
					return record["Caption"].ToString();
                }    
            }
            catch {}
            return null;
        }
        /// <summary>
        /// Same pattern as GetOs, returning the Version property text of the first OS record.
        /// </summary>
        private string GetOsVersion()
        {
            ManagementObjectSearcher mosOs = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            ManagementObjectCollection moCollection = mosOs.Get();
            try
            {
                foreach (ManagementObject record in moCollection)
                {
                    return record["Version"].ToString();
                }
            }
            catch { }
            return null;
        }

    }
}
