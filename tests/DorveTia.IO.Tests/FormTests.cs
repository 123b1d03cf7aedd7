/*
 * Drives the IPF writer test form through its controls the way a user would, then reads the
 * resulting file back with an IPF reader. It sets the destination file, packet count and timer
 * value, creates the file, adds packets, runs the auto timer for half a second and closes the file
 * through the form. Each packet's message id is then checked, along with the GPS positions that
 * follow the added packets. The form must be shown before controls are looked up and buttons
 * clicked, and the file must be closed through the form before the reader opens it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorveTia.IO.Debug;
using DorveTia.IO.Ipf;
using DorveTia.IO.Packet;
using Xunit;

namespace DorveTia.IO.Tests
{
    public class FormTests
    {
        [Fact]
        public void TestFormWritesIpfThroughItsButtons()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "form.ipf");
            using (var form = new IpfWriterTestForm())
            {
                form.Show();
                // Searches the form's whole control tree by name; Single fails the test if a name
                // is missing or appears twice.
                T Find<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();
                long now = PacketHeader.DateTimeToCount(DateTime.Now);
                // Counts are in microseconds (625 added counts are 625 µs in PacketTests), so
                // 60000000 lets the box hold a value up to one minute old.
                Assert.InRange(long.Parse(Find<TextBox>("textBoxNow").Text), now - 60000000, now);
                // No file yet, so the timer has no writer to feed.
                Assert.False(Find<Button>("buttonAutoOn").Enabled);
                Find<TextBox>("textBoxDestFileName").Text = file;
                Find<TextBox>("textBoxPacketNum").Text = "3";
                Find<TextBox>("textBoxTimer").Text = "20";
                Find<CheckBox>("checkBox2").Checked = true;
                Find<Button>("btnCreate").PerformClick();

                // Each tick closes every open form except the test form. The timer runs only
                // around the btnAdd click, so a dialog that click opens is closed instead of
                // waiting for a user.
                var closer = new Timer { Interval = 50 };
                closer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        open.Close();
                    }
                };
                closer.Start();
                Find<Button>("btnAdd").PerformClick();
                closer.Stop();

                Find<Button>("buttonAutoOn").PerformClick();
                // Pump the message loop for half a second so the form's own timer can fire while
                // the test waits.
                var until = DateTime.Now.AddMilliseconds(500);
                while (DateTime.Now < until)
                {
                    Application.DoEvents();
                }
                Find<Button>("buttonAutoOff").PerformClick();
                // Read after the timer is switched off, so the tick count can no longer change
                // while the ids are compared against it.
                int ticked = int.Parse(Find<Label>("labelIndex").Text);
                Assert.True(ticked >= 5);
                Find<Button>("btnClose").PerformClick();

                IReader reader = IpfReaderManager.CreateReader(file, null);
                Assert.True(reader.Open(file));
                var header = new PacketHeader();
                var ids = new List<ushort>();
                byte[] data = new byte[100];
                for (int i = 0; i < reader.Count(); i++)
                {
                    Assert.True(reader.PeekPacketHeader(ref header, i));
                    ids.Add(header.MessageId);
                    // Among the first six packets the odd positions hold the GPS packets that
                    // follow each new packet.
                    if (i < 6 && i % 2 == 1)
                    {
                        // GPS packets at the begin position plus 10 per packet.
                        reader.Read(i, ref data, 0);
                        GPSPacket gps = GPSPacket.Parse(data, 0);
                        // i / 2 is 0, 1 and 2 for i = 1, 3 and 5, so the latitudes expected are
                        // 2604409, 2604419 and 2604429.
                        Assert.Equal(2604409 + i / 2 * 10, gps.Latitude);
                        Assert.Equal(8033639 + i / 2 * 10, gps.Longitude);
                    }
                }
                reader.Close();
                // New Packets: ids 5001..5003, each followed by a GPS packet.
                Assert.Equal(new ushort[] { 5001, 0x1FF1, 5002, 0x1FF1, 5003, 0x1FF1 }, ids.Take(6));
                // Timer: 5 packets per tick, ids 5000 + index % 3000.
                Assert.Equal(Enumerable.Range(1, ticked).Select(i => (ushort)(5000 + i)), ids.Skip(6));
            }
            Directory.Delete(dir, true);
        }
    }
}
