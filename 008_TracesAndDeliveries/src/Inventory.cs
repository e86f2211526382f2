/*
 * Plain property bags describing one client machine. Inventory holds machine-wide values plus
 * lists of disks and network adapters, and each adapter (Nic) holds its own list of NicIp entries;
 * the classes carry no logic or validation.
 */
using System.Collections.Generic;

namespace TracesAndDeliveries
{
    /// <summary>
    /// What InventoryReader.ReadInventory reads of a client machine.
    /// </summary>
    public class Inventory
    {
        public string LastLoggedInUser { get; set; }
        public string PCManufacturer { get; set; }
        public string PCModel { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string ExactOsInfo { get; set; }
        public string OsLanguage { get; set; }
        public string UUID { get; set; }
        /// <summary>
        /// No initializer, so the list stays null until a caller assigns it; consumers must handle
        /// null as well as empty.
        /// </summary>
        public List<InvHardDisk> Harddisks { get; set; }
        public long MemoryBytes { get; set; }
        public Architecture Architecture { get; set; }
        public int ServicePackLevel { get; set; }
        public List<Nic> NicList { get; set; }
        public bool HasBattery { get; set; }
    }

    public class InvHardDisk
    {
        public string Letter { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public bool IsSystemDrive { get; set; }
    }

    public class Nic
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Mac { get; set; }
        public string OperationalStatus { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Like Harddisks, null unless assigned.
        /// </summary>
        public List<NicIp> IpList { get; set; }
    }

    public class NicIp
    {
        public string Address { get; set; }
        public bool IsV6 { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
    }

    /// <summary>
    /// x86 is value 0 and so the default, so an Inventory whose Architecture was never set reads as
    /// x86.
    /// </summary>
    public enum Architecture { x86, x64 }
}
