/*
 * Finds a CyUSB device by the VID/PID typed into two text boxes and downloads a firmware image to
 * it over its bulk endpoints. Plug-and-play events and edits to either text box re-run SetDevice,
 * which keeps _cyDevice and the status label current. The download button opens a file: a .hex
 * file is parsed into _fwImage, filtered by a security map read from flashsecurity.txt and sent in
 * blocks by SendImageToDevice, while a .dld file is read line by line and each line becomes one or
 * two packets. Every packet goes through SendBootLoaderPacket, which writes it, waits, reads a
 * status reply and judges success from it. When logging is checked, the traffic is hex-dumped into
 * _dataStr and appended to DataBox at the end.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Collections;
using System.Drawing;
using System.Threading;
using CyUSB;

namespace PSoC_Config
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Byte length of the parsed hex image, filled by reference by Util.ParseHexFile;
        /// SendImageToDevice divides it by 64 to get the block count.
        /// </summary>
        private ushort _imageLen;
        /// <summary>
        /// Reallocated to Util.MaxFwSize bytes on each download; block k is read from offsets k*64
        /// to k*64+63.
        /// </summary>
        private byte[] _fwImage;
        /// <summary>
        /// One character per 64-byte block, uppercased; only blocks marked 'U' or 'R' are sent.
        /// </summary>
        private string _sMap = "";

        /// <summary>
        /// Holds only devices of the CyConst.DEVICES_CYUSB class and is updated by PnPEventHandler
        /// as devices come and go.
        /// </summary>
        private readonly USBDeviceList _usbDevices;
        /// <summary>
        /// Null when nothing matches the typed VID/PID; SendBootLoaderPacket dereferences it
        /// without checking.
        /// </summary>
        private CyUSBDevice _cyDevice;

        /// <summary>
        /// Collects the hex dump of each transfer; SendImageToDevice starts a new one, and
        /// LoadDldFile appends to whatever it already holds.
        /// </summary>
        private StringBuilder _dataStr = new StringBuilder();

        #region Form specific

        public Form1()
        {
            // Must run before SetDevice, which reads the VID/PID text boxes and writes
            // StatusLabel.
            InitializeComponent();

            // Passing the handler subscribes the form to device arrival and removal notifications.
            _usbDevices = new USBDeviceList(CyConst.DEVICES_CYUSB, PnPEventHandler);
            SetDevice();
        }

        /// <summary>
        /// On removal the handle is dropped from the list, and on arrival the list is asked to add
        /// the new device; both cases then re-resolve the target device.
        /// </summary>
        private void PnPEventHandler(IntPtr pnpEvent, IntPtr hRemovedDevice)
        {
            // USB Device was removed
            if (pnpEvent.Equals(CyConst.DBT_DEVICEREMOVECOMPLETE))
            {
                _usbDevices.Remove(hRemovedDevice);
                SetDevice();
            }
            // USB Device was connected
            if (pnpEvent.Equals(CyConst.DBT_DEVICEARRIVAL))
            {
                _usbDevices.Add();
                SetDevice();
            }
        }

        private void SetDevice()
        {
            try
            {
                // Base-16 conversion accepts an optional "0x" prefix, so the default "0x04B4"
                // gives 1204; text that is not hex throws and lands in the catch.
                _cyDevice = _usbDevices[Convert.ToInt32(DeviceVIDtbx.Text, 16), Convert.ToInt32(DevicePIDtbx.Text, 16)] as CyUSBDevice;
            }
            catch
            {
                // If they enter some weird value in, fall back to looking up VID/PID 0.
                _cyDevice = _usbDevices[0, 0] as CyUSBDevice;
            }
            
            if (_cyDevice != null)
            {
                StatusLabel.Text = _cyDevice.FriendlyName + " detected";
                StatusLabel.ForeColor = Color.Green;
            } 
            else
            {
                StatusLabel.Text = "No device detected";
                StatusLabel.ForeColor = Color.Red;
            }
        }

        private void AboutMenuItem_Click(object sender, EventArgs e)
        {
            // Shows Util.Assemblies with the window title as the caption.
            MessageBox.Show(Util.Assemblies, Text);
        }

        #endregion

        #region LogXfer specific

        /// <summary>
        /// Turns logging on and enlarges the form if needed so DataBox is visible, then writes one
        /// line per listed device.
        /// </summary>
        private void deviceListButton_Click(object sender, EventArgs e)
        {
            int i = 0;
            string strID;

            if (!LogDataXferMenuItem.Checked)
            {
                LogDataXferMenuItem.Checked = true;
                DataBox.Visible = LogDataXferMenuItem.Checked;
                // Always 500 here, because Checked was set to true just above.
                int y = LogDataXferMenuItem.Checked ? 500 : 150;
                SetBounds(Location.X, Location.Y, Size.Width, y);
            }

            DataBox.Clear();
            while (i < _usbDevices.Count)
            {
                var dev = _usbDevices[i] as CyUSBDevice;
                // A device with VID 0x04B4 and PID 0xE006 gives "VID_04B4&PID_E006".
                strID = $"VID_{dev.VendorID:X4}&PID_{dev.ProductID:X4}";
                DataBox.Text += strID + " , " + dev.FriendlyName + "\r\n";
                ++i;
            }
        }

        private void DnLoadBtn_Click(object sender, EventArgs e)
        {
            // Re-resolves the device first, so the null check below reflects the current state of
            // the bus.
            SetDevice();

            if (_cyDevice != null)
            {
                if (FOpenDlg.ShowDialog() == DialogResult.OK)
                {
                    string fileName = FOpenDlg.FileName;
                    // Sets the shared size before allocating, so the buffer holds 0x8000 = 32768
                    // bytes, or 512 blocks of 64.
                    Util.MaxFwSize = 0x8000;
                    _fwImage = new byte[Util.MaxFwSize];
                    // The extension is lowercased and tested with two separate ifs, so ".HEX"
                    // still takes the hex path.
                    string fExt = Path.GetExtension(fileName).ToLower();

                    // Based on the extension type we do some house keeping with the file...
                    if (fExt.Contains("hex"))
                    {
                        LoadHexFile(fileName);
                    }
                    if (fExt.Contains("dld"))
                    {
                        LoadDldFile(fileName);
                    }

                    // Hides the progress bar after either path has finished.
                    ProgressBar.Visible = false;
                }
            }
            else
            {
                MessageBox.Show("No Bootloadable Device Detected", "Device Error!");
            }
        }

        /// <summary>
        /// The order is parse, then load the security map, then send; if the map is missing, no USB
        /// traffic is started. The returned maximum length is not used.
        /// </summary>
        private void LoadHexFile(string fileName)
        {
            ushort maxImageLen = 0;
            Util.ParseHexFile(fileName, _fwImage, ref _imageLen, ref maxImageLen);

            if (!GetSecurityMap(fileName))
            {
                StatusLabel.Text = "flashsecurity.txt not found.";
                StatusLabel.ForeColor = Color.Red;
                return;
            }

            if (SendImageToDevice())
            {
                StatusLabel.Text = "Download completed.";
                StatusLabel.ForeColor = Color.Green;
            }
            else
            {
                StatusLabel.Text = "Download failed.";
                StatusLabel.ForeColor = Color.Red;
            }
        }

        private void LoadDldFile(string fileName)
        {
            var arrLines = new ArrayList();
            string curLine;

            // Read file data into array.
            var file = new StreamReader(fileName);
            // Every line is read before sending so that the line count can size the progress bar.
            while ((curLine = file.ReadLine()) != null)
            {
                arrLines.Add(curLine);
            }
            file.Close();

            StatusLabel.ForeColor = Color.Black;
            StatusLabel.Text = "Downloading . . .";
            Refresh();

            ProgressBar.Visible = true;

            // Get the total lines in the .dld file and set the progress bar indicator accordingly
            int tMarker = arrLines.Count - 2;
            // With 102 lines, Maximum is 100 and Step is 10.
            ProgressBar.Maximum = tMarker;
            ProgressBar.Step = tMarker / 10;
            bool result = true;

            foreach (string str in arrLines)
            {
                try
                {
                    // Prepare/Reset Data Buffer
                    byte[] xferBuf = new byte[64];
                    // 0: Grab header.
                    string line = str.Substring(0, 20);
                    // The first 20 hex characters become header bytes 0 to 9.
                    for (int i = 0; i < 10; i++)
                    {
                        string hexVal = line.Substring(i * 2, 2);
                        xferBuf[i] = Convert.ToByte(hexVal, 16);
                    }
                    // 1: Grab data packet.
                    if (str.Length > 20 && str.Length < 65)
                    {
                        // A line of exactly 64 characters fills bytes 10 to 31 from characters 20
                        // to 63.
                        line = str.Substring(0, 64);
                        for (int i = 10; i < 32; i++)
                        {
                            string hexVal = line.Substring(i * 2, 2);
                            xferBuf[i] = Convert.ToByte(hexVal, 16);
                        }
                    }
                    // 2: Send data packet. 
                    //    Additionally, handle >32 byte packets.
                    if (str.Length > 64)
                    {
                        // Lines longer than 64 characters carry a two-byte block address in
                        // characters 20 to 23, stored in bytes 10 and 11, followed by two
                        // 64-character data halves at offsets 24 and 88. Such lines therefore need
                        // at least 152 characters.
                        line = str.Substring(20, 4);
                        for (int i = 0; i < 2; i++)
                        {
                            string hexVal = line.Substring(i * 2, 2);
                            xferBuf[i + 10] = Convert.ToByte(hexVal, 16);
                        }
                        // Byte 12 tells the device which 32-byte half of the block follows.
                        xferBuf[12] = 0; // Index=0
                        line = str.Substring(24, 64);
                        for (int i = 0; i < 32; i++)
                        {
                            string hexVal = line.Substring(i * 2, 2);
                            xferBuf[i + 13] = Convert.ToByte(hexVal, 16);
                        }
                        CheckSum(xferBuf);
                        result &= SendBootLoaderPacket(ref xferBuf, 64);
                        xferBuf[12] = 1; // Index=1
                        line = str.Substring(88, 64);
                        for (int i = 0; i < 32; i++)
                        {
                            string hexVal = line.Substring(i * 2, 2);
                            xferBuf[i + 13] = Convert.ToByte(hexVal, 16);
                        }
                        CheckSum(xferBuf);
                        result &= SendBootLoaderPacket(ref xferBuf, 64);

                        // IndexOf returns the first equal line, so repeated lines report the
                        // earlier position.
                        ProgressBar.Value = arrLines.IndexOf(str);
                    }
                    else
                    {
                        // Header-only and short lines are sent as built, without a checksum.
                        result &= SendBootLoaderPacket(ref xferBuf, 64);
                    }
                }
                catch
                {
                    // Any exception, such as a line too short for Substring or a bad hex pair,
                    // reports the file and the offending line and then stops the loop.
                    String errMsg = "Unable to send data: " + Path.GetFileName(fileName);
                    MessageBox.Show(errMsg, "Download Error!");
                    MessageBox.Show(str, "Data packet in question.");
                    result = false;
                    break;
                }
            }

            // Wrap things up after bootloading...
            if (result)
            {
                StatusLabel.Text = "Download completed.";
                StatusLabel.ForeColor = Color.Green;
            }
            else
            {
                StatusLabel.Text = "Download failed.";
                StatusLabel.ForeColor = Color.Red;
            }

            // The log is appended only after every line has been processed.
            DataBox.Text += _dataStr.ToString();
            DataBox.SelectionStart = DataBox.Text.Length;
            DataBox.ScrollToCaret();
        }

        /// <summary>
        /// Looks for flashsecurity.txt one folder above the file's folder: C:\proj\out\fw.hex gives
        /// C:\proj\flashsecurity.txt. If that folder has no parent, fPath stays a directory path,
        /// File.Exists returns false, and the method returns false.
        /// </summary>
        private bool GetSecurityMap(string fName)
        {
            var fDir = Directory.GetParent(fName);

            if (fDir != null)
            {
                string fPath = fDir.FullName;
                fDir = Directory.GetParent(fPath);
                if (fDir != null)
                {
                    fPath = fDir.FullName + "\\flashsecurity.txt";
                }

                // Attempt to parse the flashsecurity.txt file if found.
                if (File.Exists(fPath))
                {
                    _sMap = "";
                    using (StreamReader stream = new StreamReader(fPath))
                    {
                        string line;
                        while ((line = stream.ReadLine()) != null)
                        {
                            // Keeps only the text before the first ';' and strips its spaces, so
                            // "W W U R ; note" adds "WWUR".
                            string[] strSplit = line.Split(new char[] { ';' }, 2);
                            if (!string.IsNullOrEmpty(strSplit[0]))
                            {
                                _sMap += strSplit[0].Replace(" ", "");
                            }
                        }
                    }

                    _sMap = _sMap.ToUpper();
                    return true;
                }
            }

            return false;
        }

        private bool SendImageToDevice()
        {
            if (_cyDevice == null)
            {
                return false;
            }

            _dataStr = new StringBuilder();
            DataBox.Clear();

            // The timeout is 600000 ms, or ten minutes, when Blocking IO is checked, and 2000 ms
            // otherwise.
            _cyDevice.BulkOutEndPt.TimeOut = (uint)(BlockingMenuItem.Checked ? 600000 : 2000);
            _cyDevice.BulkInEndPt.TimeOut = (uint)(BlockingMenuItem.Checked ? 600000 : 2000);

            byte[] xferBuf = new byte[64];
            int len = 64;
            int i = 0;

            // 0: Send download command.
            xferBuf[0x00] = 0xFF;
            xferBuf[0x01] = 0x38;
            xferBuf[0x03] = 0x01;
            xferBuf[0x04] = 0x02;
            xferBuf[0x05] = 0x03;
            xferBuf[0x06] = 0x04;
            xferBuf[0x07] = 0x05;
            xferBuf[0x08] = 0x06;
            xferBuf[0x09] = 0x07;
            // Sends command 0x38 with bytes 3 to 9 set to 1 to 7; its result is combined with the
            // others below rather than checked here.
            bool result = SendBootLoaderPacket(ref xferBuf, len);

            // 1: Setup to send image data...
            xferBuf[0x01] = 0x39;
            // Set up the progress bar...
            int tMarker = _imageLen / 64;
            ProgressBar.Visible = true;
            ProgressBar.Maximum = tMarker;
            ProgressBar.Step = tMarker / 10;
            StatusLabel.ForeColor = Color.Black;
            StatusLabel.Text = "Downloading . . .";
            // Begin downloading...
            for (int k = 0; k < tMarker; ++k)
            {
                // Only blocks marked 'U' or 'R' in the security map are written.
                if ((_sMap[k] == 'U') || (_sMap[k] == 'R'))
                {
                    // The block number is sent big-endian: k = 300 puts 0x01 in byte 0x0A and 0x2C
                    // in byte 0x0B.
                    xferBuf[0x0B] = (byte)k;
                    xferBuf[0x0A] = (byte)(k >> 8);
                    ProgressBar.Value = k;
                    Refresh();

                    xferBuf[0x0C] = 0;
                    // Each 64-byte block is sent as two 32-byte halves in bytes 0x0D to 0x2C, with
                    // byte 0x0C holding the half index.
                    for (i = 0x0D; i < 0x2D; ++i)
                    {
                        xferBuf[i] = _fwImage[(k * 64) + (i - 0x0D)];
                    }
                    CheckSum(xferBuf);
                    result &= SendBootLoaderPacket(ref xferBuf, len);

                    xferBuf[0x0C] = 1;
                    for (i = 0x0D; i < 0x2D; ++i)
                    {
                        xferBuf[i] = _fwImage[(k * 64) + 32 + (i - 0x0D)];
                    }
                    CheckSum(xferBuf);
                    result &= SendBootLoaderPacket(ref xferBuf, len);

                    // Stops at the first failed block, which skips both the execute command and
                    // the log dump.
                    if (!result)
                    {
                        return false;
                    }
                }
            }
            // Send command to execute application...
            xferBuf[0x01] = 0x3B;
            // Only header bytes 0 to 9 are sent with the 0x3B command; later bytes keep earlier
            // data but are not transferred.
            len = 10;
            result &= SendBootLoaderPacket(ref xferBuf, len);

            // Wrap things up after bootloading...
            DataBox.Text += _dataStr.ToString();
            DataBox.SelectionStart = DataBox.Text.Length;
            DataBox.ScrollToCaret();

            return result;
        }

        private bool SendBootLoaderPacket(ref byte[] dataPkt, int len)
        {
            bool result = true;

            // XferData can update len by reference, and the dump then uses that updated count.
            result &= _cyDevice.BulkOutEndPt.XferData(ref dataPkt, ref len);
            if (LogDataXferMenuItem.Checked)
            {
                _dataStr.Append("Packet data (BULK OUT):");
                DisplayXferData(dataPkt, len);
            }

            // Waits 20 ms between the write and the status read.
            Thread.Sleep(20);

            int iBuf = 64;
            byte[] inBuf = new byte[iBuf];
            result &= _cyDevice.BulkInEndPt.XferData(ref inBuf, ref iBuf);
            // Normal success requires both transfers to succeed and status byte 1 to equal 0x20.
            result &= (inBuf[1] == 0x20);

            if (LogDataXferMenuItem.Checked)
            {
                _dataStr.Append("Status data (BULK IN):");
                DisplayXferData(inBuf, iBuf);
                _dataStr.Append("\r\n");
            }

            // Status 0x21, or a 0x02 0x00 pair, forces success even if an earlier step failed.
            if (inBuf[1] == 0x21)
            {
                result = true; // Verify tertiary arrays returns false...
            }
            else if ((inBuf[0] == 0x02) && (inBuf[1] == 0x00))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Sums bytes 0 to 44 and stores the low 8 bits at byte 45: a sum of 0x1234 stores 0x34.
        /// </summary>
        private static void CheckSum(byte[] data)
        {
            int sum = 0;
            byte i;

            // Calculate the sum of the bytes
            for (i = 0; i < 45; i++)
            {
                sum += data[i];
            }

            // Place the low byte in the checksum byte of the packet
            data[45] = (byte)(sum % 256);
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Writes 16 bytes per row, each row prefixed with its offset, so 64 bytes give rows 0000,
        /// 0010, 0020 and 0030.
        /// </summary>
        private void DisplayXferData(byte[] buf, int bCnt)
        {
            if (!LogDataXferMenuItem.Checked)
            {
                return;
            }

            for (int idx = 0; idx < bCnt; idx++)
            {
                if ((idx % 16) == 0)
                {
                    _dataStr.Append($"\r\n{idx:X4}");
                }

                _dataStr.Append($" {buf[idx]:X2}");
            }
            _dataStr.Append("\r\n");
        }

        /// <summary>
        /// Shows or hides DataBox with the menu check and sets the form height to 500 or 150.
        /// </summary>
        private void LogDataXferMenuItem_Click(object sender, EventArgs e)
        {
            DataBox.Visible = LogDataXferMenuItem.Checked;
            int y = LogDataXferMenuItem.Checked ? 500 : 150;
            SetBounds(Location.X, Location.Y, Size.Width, y);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The menu item starts unchecked, so on load the box is hidden and the form is 150
            // high.
            LogDataXferMenuItem_Click(sender, null); // Hide the data box on form load...
        }

        private void DeviceVIDtbx_TextChanged(object sender, EventArgs e)
        {
            // Runs on every keystroke, so partial input like "0x04" briefly looks up a different
            // VID.
            SetDevice();
        }

        private void DevicePIDtbx_TextChanged(object sender, EventArgs e)
        {
            SetDevice();
        }
        #endregion

        /// <summary>
        /// Launches the Windows Device Manager console.
        /// </summary>
        private void deviceManagerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens device manager
            Process.Start("devmgmt.msc");
        }
    }
}
