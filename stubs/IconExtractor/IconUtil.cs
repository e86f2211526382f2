// Stand-in for IconUtil of the IconExtractor library (namespace TsudaKageyu; of the library only
// the ENUMRESNAMEPROC delegate is left in 003_elements/src/TsudaKageyu). The library reads icons
// through kernel32 (LoadLibraryEx/EnumResourceNames), which Mono on Linux lacks; this stand-in
// reads them in managed code instead: the icon groups (RT_GROUP_ICON) of a PE file (.exe/.dll)
// or the images of an .ico file. Only the member 003_elements calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace TsudaKageyu
{
    public static class IconUtil
    {
        private const int RT_ICON = 3;
        private const int RT_GROUP_ICON = 14;

        /// <summary>
        /// One icon per icon group of the file, each holding the group's best image (largest
        /// size, then highest colour depth). An .ico file counts as one group.
        /// </summary>
        public static Icon[] GetBestIcons(string lsFile)
        {
            byte[] loData = File.ReadAllBytes(lsFile);
            List<Icon> loIcons = new List<Icon>();
            if (loData.Length > 6 && BitConverter.ToUInt16(loData, 0) == 0 && BitConverter.ToUInt16(loData, 2) == 1)
            {
                // .ico: 6-byte header, 16-byte entries with size and offset of each image
                int liBest = -1;
                int liCount = BitConverter.ToUInt16(loData, 4);
                for (int i = 0; i < liCount; i++)
                {
                    if (liBest < 0 || IsBetter(loData, 6 + i * 16, loData, 6 + liBest * 16)) liBest = i;
                }
                if (liBest >= 0)
                {
                    int liEntry = 6 + liBest * 16;
                    int liSize = BitConverter.ToInt32(loData, liEntry + 8);
                    int liOffset = BitConverter.ToInt32(loData, liEntry + 12);
                    byte[] loImage = new byte[liSize];
                    Array.Copy(loData, liOffset, loImage, 0, liSize);
                    loIcons.Add(MakeIcon(loData, liEntry, loImage));
                }
                return loIcons.ToArray();
            }

            PeResources loPe = new PeResources(loData);
            Dictionary<int, byte[]> loImages = new Dictionary<int, byte[]>();
            foreach (KeyValuePair<int, byte[]> loImage in loPe.GetResources(RT_ICON)) loImages[loImage.Key] = loImage.Value;
            foreach (KeyValuePair<int, byte[]> loGroup in loPe.GetResources(RT_GROUP_ICON))
            {
                // group: 6-byte header, 14-byte entries whose last two bytes are the RT_ICON id
                byte[] loDir = loGroup.Value;
                int liCount = BitConverter.ToUInt16(loDir, 4);
                int liBest = -1;
                for (int i = 0; i < liCount; i++)
                {
                    if (!loImages.ContainsKey(BitConverter.ToUInt16(loDir, 6 + i * 14 + 12))) continue;
                    if (liBest < 0 || IsBetter(loDir, 6 + i * 14, loDir, 6 + liBest * 14)) liBest = i;
                }
                if (liBest >= 0)
                {
                    int liEntry = 6 + liBest * 14;
                    loIcons.Add(MakeIcon(loDir, liEntry, loImages[BitConverter.ToUInt16(loDir, liEntry + 12)]));
                }
            }
            return loIcons.ToArray();
        }

        private static int Width(byte[] loDir, int liEntry) { return loDir[liEntry] == 0 ? 256 : loDir[liEntry]; }

        private static bool IsBetter(byte[] loDirA, int liA, byte[] loDirB, int liB)
        {
            int liWidthA = Width(loDirA, liA), liWidthB = Width(loDirB, liB);
            if (liWidthA != liWidthB) return liWidthA > liWidthB;
            return BitConverter.ToUInt16(loDirA, liA + 6) > BitConverter.ToUInt16(loDirB, liB + 6);
        }

        /// <summary>An .ico file of one image, from the first 12 bytes of its directory entry.</summary>
        private static Icon MakeIcon(byte[] loDir, int liEntry, byte[] loImage)
        {
            MemoryStream loStream = new MemoryStream();
            BinaryWriter loWriter = new BinaryWriter(loStream);
            loWriter.Write((ushort)0);
            loWriter.Write((ushort)1);
            loWriter.Write((ushort)1);
            loWriter.Write(loDir, liEntry, 8);
            loWriter.Write(loImage.Length);
            loWriter.Write(6 + 16);
            loWriter.Write(loImage);
            loWriter.Flush();
            loStream.Position = 0;
            return new Icon(loStream);
        }

        /// <summary>The resource directory of a PE file: type -> id -> language -> data.</summary>
        private class PeResources
        {
            private readonly byte[] coData;
            private readonly int ciRoot = -1;
            private readonly int ciDelta;

            public PeResources(byte[] loData)
            {
                coData = loData;
                if (loData.Length < 0x40 || loData[0] != 'M' || loData[1] != 'Z') return;
                int liPe = BitConverter.ToInt32(loData, 0x3C);
                if (BitConverter.ToUInt32(loData, liPe) != 0x4550) return;
                int liSections = BitConverter.ToUInt16(loData, liPe + 6);
                int liOptionalSize = BitConverter.ToUInt16(loData, liPe + 20);
                int liOptional = liPe + 24;
                // data directory 2 (resources): 96 bytes into the optional header for PE32, 112 for PE32+
                int liDirectory = liOptional + (BitConverter.ToUInt16(loData, liOptional) == 0x20B ? 112 : 96) + 2 * 8;
                uint liRva = BitConverter.ToUInt32(loData, liDirectory);
                if (liRva == 0) return;
                int liSection = liOptional + liOptionalSize;
                for (int i = 0; i < liSections; i++, liSection += 40)
                {
                    uint liVirtual = BitConverter.ToUInt32(loData, liSection + 12);
                    uint liVirtualSize = Math.Max(BitConverter.ToUInt32(loData, liSection + 8), BitConverter.ToUInt32(loData, liSection + 16));
                    uint liRaw = BitConverter.ToUInt32(loData, liSection + 20);
                    if (liRva >= liVirtual && liRva < liVirtual + liVirtualSize)
                    {
                        ciDelta = (int)liVirtual - (int)liRaw;
                        ciRoot = (int)(liRva - liVirtual + liRaw);
                        return;
                    }
                }
            }

            /// <summary>Id and data (first language) of every resource of this type with a numeric id.</summary>
            public IEnumerable<KeyValuePair<int, byte[]>> GetResources(int liType)
            {
                List<KeyValuePair<int, byte[]>> loResult = new List<KeyValuePair<int, byte[]>>();
                if (ciRoot < 0) return loResult;
                int liTypeDir = FindEntry(ciRoot, liType);
                if (liTypeDir < 0) return loResult;
                foreach (KeyValuePair<int, int> loName in Entries(liTypeDir))
                {
                    int liOffset = loName.Value;
                    // descend through directories (language level) to the first data entry
                    while ((liOffset & 0x80000000) != 0)
                    {
                        List<KeyValuePair<int, int>> loSub = Entries(ciRoot + (liOffset & 0x7FFFFFFF));
                        if (loSub.Count == 0) { liOffset = -1; break; }
                        liOffset = loSub[0].Value;
                    }
                    if (liOffset == -1) continue;
                    int liEntry = ciRoot + liOffset;
                    int liDataRva = BitConverter.ToInt32(coData, liEntry);
                    int liSize = BitConverter.ToInt32(coData, liEntry + 4);
                    byte[] loBytes = new byte[liSize];
                    Array.Copy(coData, liDataRva - ciDelta, loBytes, 0, liSize);
                    loResult.Add(new KeyValuePair<int, byte[]>(loName.Key, loBytes));
                }
                return loResult;
            }

            private int FindEntry(int liDirectory, int liId)
            {
                foreach (KeyValuePair<int, int> loEntry in Entries(liDirectory))
                {
                    if (loEntry.Key == liId && (loEntry.Value & 0x80000000) != 0) return ciRoot + (loEntry.Value & 0x7FFFFFFF);
                }
                return -1;
            }

            /// <summary>(numeric id, offset word) of the entries of a directory; named entries get id -1.</summary>
            private List<KeyValuePair<int, int>> Entries(int liDirectory)
            {
                List<KeyValuePair<int, int>> loEntries = new List<KeyValuePair<int, int>>();
                int liCount = BitConverter.ToUInt16(coData, liDirectory + 12) + BitConverter.ToUInt16(coData, liDirectory + 14);
                for (int i = 0; i < liCount; i++)
                {
                    int liEntry = liDirectory + 16 + i * 8;
                    uint liName = BitConverter.ToUInt32(coData, liEntry);
                    int liId = (liName & 0x80000000) != 0 ? -1 : (int)liName;
                    loEntries.Add(new KeyValuePair<int, int>(liId, BitConverter.ToInt32(coData, liEntry + 4)));
                }
                return loEntries;
            }
        }
    }
}
