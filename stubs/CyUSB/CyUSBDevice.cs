// Stand-in for a USB bootloader device behind the CyUSB library: it takes every packet sent OUT,
// and each IN transfer returns a 64-byte status packet whose byte 1 is 0x20 (OK).
using System;

namespace CyUSB
{
    public class CyUSBDevice
    {
        internal CyUSBDevice(string line, IntPtr handle)
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
            VendorID = Convert.ToUInt16(parts[0], 16);
            ProductID = Convert.ToUInt16(parts[1], 16);
            FriendlyName = parts.Length > 2 ? parts[2] : "";
            Line = line;
            Handle = handle;
        }

        internal string Line { get; private set; }
        internal IntPtr Handle { get; private set; }

        public string FriendlyName { get; private set; }
        public ushort VendorID { get; private set; }
        public ushort ProductID { get; private set; }
        public CyBulkEndPoint BulkOutEndPt { get; } = new CyBulkEndPoint(false);
        public CyBulkEndPoint BulkInEndPt { get; } = new CyBulkEndPoint(true);
    }

    public class CyBulkEndPoint
    {
        private readonly bool _in;

        internal CyBulkEndPoint(bool isIn)
        {
            _in = isIn;
        }

        public uint TimeOut { get; set; }

        public bool XferData(ref byte[] buf, ref int len)
        {
            if (_in)
            {
                Array.Clear(buf, 0, buf.Length);
                buf[1] = 0x20;
                len = Math.Min(64, buf.Length);
            }
            return true;
        }
    }
}
