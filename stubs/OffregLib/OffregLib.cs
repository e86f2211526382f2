// Stand-in for OffregLib, the wrapper of Windows' offreg.dll (offline registry hives), which is
// neither served nor usable off Windows. It keeps the hive as a tree in memory and saves it as a
// plain text file (one "key|name|kind|base64 value" line a value) that Open reads back; it does
// not write the binary hive format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace OffregLib
{
    public enum RegValueType { REG_NONE = 0, REG_SZ = 1, REG_EXPAND_SZ = 2, REG_BINARY = 3, REG_DWORD = 4, REG_MULTI_SZ = 7, REG_QWORD = 11 }

    public class OffregKey
    {
        private readonly Dictionary<string, OffregKey> subKeys = new Dictionary<string, OffregKey>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Tuple<object, RegValueType>> values = new Dictionary<string, Tuple<object, RegValueType>>(StringComparer.OrdinalIgnoreCase);
        internal OffregKey(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public OffregKey CreateSubKey(string name)
        {
            if (!subKeys.TryGetValue(name, out var key)) subKeys[name] = key = new OffregKey(FullName == "" ? name : FullName + "\\" + name);
            return key;
        }
        public OffregKey OpenSubKey(string name) => subKeys[name];
        public string[] GetSubKeyNames() => subKeys.Keys.ToArray();
        public string[] GetValueNames() => values.Keys.ToArray();
        public object GetValue(string name) => values[name ?? ""].Item1;
        public RegValueType GetValueKind(string name) => values[name ?? ""].Item2;
        public void SetValue(string name, object value, RegValueType kind) { values[name ?? ""] = Tuple.Create(value, kind); }

        internal IEnumerable<OffregKey> Walk() => new[] { this }.Concat(subKeys.Values.SelectMany(k => k.Walk()));
    }

    public class OffregHive : IDisposable
    {
        public OffregKey Root { get; } = new OffregKey("");
        public static OffregHive Create() => new OffregHive();

        public static OffregHive Open(string file)
        {
            var hive = new OffregHive();
            foreach (var line in File.ReadAllLines(file))
            {
                var part = line.Split('|');
                if (part.Length < 4) continue;
                var key = part[0].Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Aggregate(hive.Root, (k, n) => k.CreateSubKey(n));
                if (part[2] == "") continue;
                var kind = (RegValueType)Enum.Parse(typeof(RegValueType), part[2]);
                byte[] raw = Convert.FromBase64String(part[3]);
                object value = kind == RegValueType.REG_MULTI_SZ ? (object)Encoding.UTF8.GetString(raw).Split('\0')
                    : kind == RegValueType.REG_SZ || kind == RegValueType.REG_EXPAND_SZ ? Encoding.UTF8.GetString(raw) : (object)raw;
                key.SetValue(part[1], value, kind);
            }
            return hive;
        }

        /// <summary>
        /// majorVersion and minorVersion are ignored in this stub, unlike offreg's ORSaveHive,
        /// which uses them to choose the format version of the hive it writes.
        /// </summary>
        public void SaveHive(string file, int majorVersion, int minorVersion)
        {
            var lines = new List<string>();
            foreach (var key in Root.Walk())
            {
                lines.Add(key.FullName + "|||");
                foreach (var name in key.GetValueNames())
                {
                    object value = key.GetValue(name);
                    byte[] raw = value is byte[] b ? b : Encoding.UTF8.GetBytes(value is string[] a ? string.Join("\0", a) : value.ToString());
                    lines.Add(key.FullName + "|" + name + "|" + key.GetValueKind(name) + "|" + Convert.ToBase64String(raw));
                }
            }
            File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike OffregLib, whose hive releases its offreg hive
        /// handle when disposed.
        /// </summary>
        public void Dispose() { }
    }
}
