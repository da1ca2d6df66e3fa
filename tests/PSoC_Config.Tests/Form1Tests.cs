using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyUSB;
using NUnit.Framework;

namespace PSoC_Config.Tests
{
    // Drives Form1 as the program builds it, on the stand-in bus of a devices file that each test writes.
    [TestFixture]
    public class Form1Tests
    {
        private string _dir;

        [SetUp]
        public void SetUp()
        {
            // A GUID-named folder keeps each test's devices file, flashsecurity.txt and hex output
            // apart from other tests; TearDown removes it with everything inside.
            _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        [TearDown]
        public void TearDown()
        {
            Directory.Delete(_dir, true);
        }

        private Form1 Start(params string[] devices)
        {
            string bus = Path.Combine(_dir, "devices.txt");
            File.WriteAllLines(bus, devices);
            Environment.SetEnvironmentVariable("CYUSB_DEVICES", bus);
            return new Form1();
        }

        /// <summary>
        /// A misspelled name makes GetField return null, so the test fails with a
        /// NullReferenceException rather than an assertion message.
        /// </summary>
        private static T Field<T>(Form1 form, string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Invoke wraps an exception from the called method in a TargetInvocationException.
        /// </summary>
        private static void Call(Form1 form, string name, params object[] args)
        {
            typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private static void WaitForStatus(Form1 form, string status)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (Status(form) != status && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            Assert.AreEqual(status, Status(form));
        }

        private static string Status(Form1 form)
        {
            return Field<ToolStripStatusLabel>(form, "StatusLabel").Text;
        }

        // The OUT packets dumped in the log box, one byte array each.
        private static List<byte[]> OutPackets(Form1 form)
        {
            // The log is split at each OUT header, and the text before the first header is
            // dropped. Each part is cut at the next "Status data", so every OUT dump must be
            // followed by a status dump or Substring throws. The first token of each row (the
            // offset, such as "0000") is dropped, and the rest are parsed as hex bytes.
            return Field<TextBox>(form, "DataBox").Text.Split(new[] { "Packet data (BULK OUT):" }, StringSplitOptions.None).Skip(1)
                .Select(p => p.Substring(0, p.IndexOf("Status data")).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .SelectMany(row => row.Split(' ').Skip(1)).Select(h => Convert.ToByte(h, 16)).ToArray())
                .ToList();
        }

        private static void AssertWritePacket(byte[] pkt, int block, int index, byte[] data)
        {
            Assert.AreEqual(0x39, pkt[1]);
            Assert.AreEqual(block, pkt[10] << 8 | pkt[11]);
            Assert.AreEqual(index, pkt[12]);
            CollectionAssert.AreEqual(data, pkt.Skip(13).Take(32).ToArray());
            Assert.AreEqual((byte)pkt.Take(45).Sum(b => b), pkt[45]);
        }

        private Form1 StartForDownload()
        {
            // Logging must be on, because OutPackets reads the packets from the log box. The
            // buffer is 0x8000 (32768) bytes, so the hex file's record at 0x100000 lies outside
            // it.
            Form1 form = Start("04B4 E006 PSoC bootloader");
            Field<ToolStripMenuItem>(form, "LogDataXferMenuItem").Checked = true;
            typeof(Form1).GetField("_fwImage", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new byte[0x8000]);
            return form;
        }

        // Three 64-byte blocks of bytes 0..191, and a record far above the flash.
        private string WriteHex()
        {
            // The hex file goes in an output subfolder, and the tests that need flashsecurity.txt
            // write it into the test folder one level above.
            string hex = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "output")).FullName, "config.hex");
            var lines = new List<string>();
            for (int addr = 0; addr < 192; addr += 16)
            {
                lines.Add(string.Format(":10{0:X4}00{1}00", addr, string.Concat(Enumerable.Range(addr, 16).Select(b => b.ToString("X2")))));
            }
            // A type 04 record sets the upper address to 0x0010, so the 4-byte record that follows
            // lands at 0x100000. The type 01 record then ends the file.
            lines.AddRange(new[] { ":020000040010EA", ":0400000001020304F2", ":00000001FF" });
            File.WriteAllLines(hex, lines);
            return hex;
        }

        [Test]
        public void StartShowsWhetherTheDeviceIsPresent()
        {
            using (Form1 form = Start("04B4 E006 PSoC bootloader"))
            {
                Assert.AreEqual("PSoC bootloader detected", Status(form));
                Assert.AreEqual(Color.Green, Field<ToolStripStatusLabel>(form, "StatusLabel").ForeColor);
            }
            using (Form1 form = Start("04B4 1004 Other device"))
            {
                Assert.AreEqual("No device detected", Status(form));
                Assert.AreEqual(Color.Red, Field<ToolStripStatusLabel>(form, "StatusLabel").ForeColor);
            }
        }

        [Test]
        public void StatusFollowsVidPidAndNonHexFallsBackToZero()
        {
            // A text change alone must update the status, since nothing is called or pumped
            // between the edits and the assertions.
            using (Form1 form = Start("04B4 E006 PSoC bootloader", "04B4 1004 Other device", "0000 0000 Blank device"))
            {
                Field<TextBox>(form, "DevicePIDtbx").Text = "0x1004";
                Assert.AreEqual("Other device detected", Status(form));
                Field<TextBox>(form, "DeviceVIDtbx").Text = "zz";
                Assert.AreEqual("Blank device detected", Status(form));
            }
        }

        [Test]
        public void ListDevicesShowsOneLineADevice()
        {
            using (Form1 form = Start("04B4 E006 PSoC bootloader", "04B4 1004 Other device"))
            {
                // The expected text is one CRLF-ended line for each device, in the order of the
                // devices file.
                Call(form, "deviceListButton_Click", null, EventArgs.Empty);
                Assert.AreEqual("VID_04B4&PID_E006 , PSoC bootloader\r\nVID_04B4&PID_1004 , Other device\r\n",
                    Field<TextBox>(form, "DataBox").Text);
            }
        }

        [Test]
        public void HexDownloadWritesUAndRBlocksOnly()
        {
            // The assertions below expect blocks 0 and 2 to be written and block 1 to be skipped.
            File.WriteAllText(Path.Combine(_dir, "flashsecurity.txt"), "U W ; blocks 0-1\r\nr ; block 2\r\n");
            using (Form1 form = StartForDownload())
            {
                Call(form, "LoadHexFile", WriteHex());
                Assert.AreEqual("Download completed.", Status(form));
                List<byte[]> packets = OutPackets(form);
                // The sequence is one 0x38 packet, then two 0x39 halves of 32 bytes for each of
                // the two blocks, then a 0x3B packet 10 bytes long. Block 0 carries bytes 0-63 and
                // block 2 carries bytes 128-191, because each hex byte equals its address.
                Assert.AreEqual(new[] { 0x38, 0x39, 0x39, 0x39, 0x39, 0x3B }, packets.Select(p => (int)p[1]).ToArray());
                Assert.AreEqual(10, packets[5].Length);
                AssertWritePacket(packets[1], 0, 0, Enumerable.Range(0, 32).Select(b => (byte)b).ToArray());
                AssertWritePacket(packets[2], 0, 1, Enumerable.Range(32, 32).Select(b => (byte)b).ToArray());
                AssertWritePacket(packets[3], 2, 0, Enumerable.Range(128, 32).Select(b => (byte)b).ToArray());
                AssertWritePacket(packets[4], 2, 1, Enumerable.Range(160, 32).Select(b => (byte)b).ToArray());
                StringAssert.Contains("Status data (BULK IN):\r\n0000 00 20", Field<TextBox>(form, "DataBox").Text);
            }
        }

        [Test]
        public void HexDownloadWithoutFlashSecurityStops()
        {
            using (Form1 form = StartForDownload())
            {
                Call(form, "LoadHexFile", WriteHex());
                Assert.AreEqual("flashsecurity.txt not found.", Status(form));
                // A missing flashsecurity.txt must stop the download before any packet goes out.
                Assert.AreEqual(0, OutPackets(form).Count);
            }
        }

        [Test]
        public void DldDownloadSendsLongLinesAsTwoPackets()
        {
            string dld = Path.Combine(_dir, "config.dld");
            string data = string.Concat(Enumerable.Range(0, 64).Select(b => b.ToString("X2")));
            // The first line is 10 bytes. The second line is a 10-byte header, block number 0002
            // and 64 data bytes, and the assertions expect it to be split into two write packets.
            // The third line is 32 bytes, values 0-31, sent as one packet.
            File.WriteAllLines(dld, new[] { "FF380001020304050607", "FF390000000000000000" + "0002" + data, data.Substring(0, 64) });
            using (Form1 form = StartForDownload())
            {
                Call(form, "LoadDldFile", dld);
                Assert.AreEqual("Download completed.", Status(form));
                Assert.AreEqual(1, Field<ToolStripProgressBar>(form, "ProgressBar").Value);
                List<byte[]> packets = OutPackets(form);
                Assert.AreEqual(4, packets.Count);
                CollectionAssert.AreEqual(new byte[] { 0xFF, 0x38, 0, 1, 2, 3, 4, 5, 6, 7, 0 }, packets[0].Take(11).ToArray());
                AssertWritePacket(packets[1], 2, 0, Enumerable.Range(0, 32).Select(b => (byte)b).ToArray());
                AssertWritePacket(packets[2], 2, 1, Enumerable.Range(32, 32).Select(b => (byte)b).ToArray());
                CollectionAssert.AreEqual(Enumerable.Range(0, 32).Select(b => (byte)b).ToArray(), packets[3].Take(32).ToArray());

                // A write packet whose checksum the device refuses fails the download, though the next packet passes.
                File.WriteAllLines(dld, new[] { "FF390000000000000000" + data.Substring(0, 44), "FF380001020304050607" });
                Call(form, "LoadDldFile", dld);
                Assert.AreEqual("Download failed.", Status(form));
            }
        }

        [Test]
        public void BlockingIoSetsEndpointTimeouts()
        {
            // The file has no U or R letter, so this test checks only the timeouts.
            File.WriteAllText(Path.Combine(_dir, "flashsecurity.txt"), "WWW");
            using (Form1 form = StartForDownload())
            {
                var device = Field<CyUSBDevice>(form, "_cyDevice");
                Field<ToolStripMenuItem>(form, "BlockingMenuItem").Checked = true;
                Call(form, "LoadHexFile", WriteHex());
                Assert.AreEqual(600000, device.BulkOutEndPt.TimeOut);
                Assert.AreEqual(600000, device.BulkInEndPt.TimeOut);
                Field<ToolStripMenuItem>(form, "BlockingMenuItem").Checked = false;
                Call(form, "LoadHexFile", WriteHex());
                Assert.AreEqual(2000, device.BulkOutEndPt.TimeOut);
                Assert.AreEqual(2000, device.BulkInEndPt.TimeOut);
            }
        }

        [Test]
        public void PlugAndUnplugFollowTheBus()
        {
            using (Form1 form = Start("04B4 E006 PSoC bootloader"))
            {
                string bus = Environment.GetEnvironmentVariable("CYUSB_DEVICES");
                File.WriteAllText(bus, "");
                WaitForStatus(form, "No device detected");
                File.WriteAllText(bus, "04B4 E006 PSoC bootloader\n");
                WaitForStatus(form, "PSoC bootloader detected");
            }
        }

        [Test]
        public void LogDataXferredShowsAndHidesTheLogBox()
        {
            using (Form1 form = Start())
            {
                // The form is shown so that Height reflects real layout. Two clicks must bring
                // back exactly the starting height.
                form.Show();
                int small = form.Height;
                Field<ToolStripMenuItem>(form, "LogDataXferMenuItem").PerformClick();
                Assert.IsTrue(Field<TextBox>(form, "DataBox").Visible);
                Assert.Greater(form.Height, small);
                Field<ToolStripMenuItem>(form, "LogDataXferMenuItem").PerformClick();
                Assert.IsFalse(Field<TextBox>(form, "DataBox").Visible);
                Assert.AreEqual(small, form.Height);
            }
        }
    }
}
