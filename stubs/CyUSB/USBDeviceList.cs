// Stand-in for the CyUSB library's device list: the text file named by the environment variable
// CYUSB_DEVICES stands in for the USB bus, one device a line, "VID PID Friendly name" in hex.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyUSB
{
    public delegate void App_PnP_Callback(IntPtr pnpEvent, IntPtr hRemovedDevice);

    public static class CyConst
    {
        public const byte DEVICES_CYUSB = 0x01;
        public static readonly IntPtr DBT_DEVICEARRIVAL = new IntPtr(0x8000);
        public static readonly IntPtr DBT_DEVICEREMOVECOMPLETE = new IntPtr(0x8004);
    }

    public class USBDeviceList
    {
        private readonly List<CyUSBDevice> _devices = new List<CyUSBDevice>();
        private readonly App_PnP_Callback _callback;
        private readonly SynchronizationContext _context;
        private readonly Timer _watcher; // held so that the watch goes on
        private List<string> _seen;
        private int _lastHandle;

        /// <summary>
        /// deviceMask is ignored in this stub, so every line of the devices file becomes a device;
        /// CyUSB uses the mask to choose which drivers' devices, such as DEVICES_CYUSB, are listed.
        /// </summary>
        public USBDeviceList(byte deviceMask, App_PnP_Callback fnCallback)
        {
            _callback = fnCallback;
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            _seen = ReadBus();
            Add();
            _watcher = new Timer(WatchBus, null, 500, 500);
        }

        public CyUSBDevice this[int index]
        {
            get { return _devices[index]; }
        }

        public CyUSBDevice this[int vid, int pid]
        {
            get { return _devices.Find(d => d.VendorID == vid && d.ProductID == pid); }
        }

        public int Count
        {
            get { return _devices.Count; }
        }

        public void Add()
        {
            foreach (string line in ReadBus())
            {
                if (!_devices.Exists(d => d.Line == line))
                {
                    _devices.Add(new CyUSBDevice(line, new IntPtr(++_lastHandle)));
                }
            }
        }

        public void Remove(IntPtr hDevice)
        {
            _devices.RemoveAll(d => d.Handle == hDevice);
        }

        // Plug and unplug: a line that appears or goes away is reported on the thread that made the list.
        private void WatchBus(object state)
        {
            List<string> lines = ReadBus();
            List<string> gone = _seen.Except(lines).ToList();
            bool arrived = lines.Except(_seen).Any();
            _seen = lines;
            if (gone.Count > 0 || arrived)
            {
                _context.Post(_ => Notify(gone, arrived), null);
            }
        }

        private void Notify(List<string> gone, bool arrived)
        {
            foreach (CyUSBDevice dev in _devices.Where(d => gone.Contains(d.Line)).ToList())
            {
                _callback(CyConst.DBT_DEVICEREMOVECOMPLETE, dev.Handle);
            }
            if (arrived)
            {
                _callback(CyConst.DBT_DEVICEARRIVAL, IntPtr.Zero);
            }
        }

        private static List<string> ReadBus()
        {
            string path = Environment.GetEnvironmentVariable("CYUSB_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<string>();
            }
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().ToList();
        }
    }
}
