// Stand-in for the CyUSB library's Util class: the loaded assemblies, the firmware buffer size and
// an Intel HEX reader.
using System;
using System.IO;
using System.Linq;

namespace CyUSB
{
    public static class Util
    {
        public static int MaxFwSize { get; set; }

        public static string Assemblies
        {
            get
            {
                return string.Join("\r\n", AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetName()).Select(n => n.Name + "  " + n.Version));
            }
        }

        // Puts each data byte at its address in fw when it falls inside it; imageLen is one past the
        // highest byte filled.
        public static bool ParseHexFile(string fileName, byte[] fw, ref ushort imageLen, ref ushort maxImageLen)
        {
            int baseAddr = 0;
            int top = 0;
            foreach (string raw in File.ReadAllLines(fileName))
            {
                string line = raw.Trim();
                if (!line.StartsWith(":"))
                {
                    continue;
                }
                int count = Convert.ToByte(line.Substring(1, 2), 16);
                int addr = Convert.ToUInt16(line.Substring(3, 4), 16);
                int type = Convert.ToByte(line.Substring(7, 2), 16);
                if (type == 0x00)
                {
                    for (int i = 0; i < count; i++)
                    {
                        int at = baseAddr + addr + i;
                        if (at < fw.Length)
                        {
                            fw[at] = Convert.ToByte(line.Substring(9 + i * 2, 2), 16);
                            top = Math.Max(top, at + 1);
                        }
                    }
                }
                else if (type == 0x01)
                {
                    break;
                }
                else if (type == 0x02 || type == 0x04)
                {
                    baseAddr = Convert.ToUInt16(line.Substring(9, 4), 16) << (type == 0x02 ? 4 : 16);
                }
            }
            imageLen = (ushort)top;
            return true;
        }
    }
}
