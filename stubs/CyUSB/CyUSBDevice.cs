// Stand-in for a USB bootloader device behind the CyUSB library: it takes every packet sent OUT,
// and each IN transfer returns a 64-byte status packet whose byte 1 is 0x20 (OK), or 0x00 when
// the last packet was a write (0x39) whose byte 45 is not the low byte of the sum of bytes 0-44.
using System;
using System.Linq;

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
            BulkInEndPt = new CyBulkEndPoint(BulkOutEndPt);
        }

        internal string Line { get; private set; }
        internal IntPtr Handle { get; private set; }

        public string FriendlyName { get; private set; }
        public ushort VendorID { get; private set; }
        public ushort ProductID { get; private set; }
        public CyBulkEndPoint BulkOutEndPt { get; } = new CyBulkEndPoint(null);
        public CyBulkEndPoint BulkInEndPt { get; }
    }

    public class CyBulkEndPoint
    {
        // For the IN endpoint, the OUT endpoint whose last packet it answers.
        private readonly CyBulkEndPoint _outEndPt;
        private bool _lastPacketOk = true;

        internal CyBulkEndPoint(CyBulkEndPoint outEndPt)
        {
            _outEndPt = outEndPt;
        }

        public uint TimeOut { get; set; }

        public bool XferData(ref byte[] buf, ref int len)
        {
            if (_outEndPt != null)
            {
                Array.Clear(buf, 0, buf.Length);
                buf[1] = (byte)(_outEndPt._lastPacketOk ? 0x20 : 0x00);
                len = Math.Min(64, buf.Length);
            }
            else
            {
                _lastPacketOk = len < 46 || buf[1] != 0x39 || buf[45] == (byte)buf.Take(45).Sum(b => b);
            }
            return true;
        }
    }
}
