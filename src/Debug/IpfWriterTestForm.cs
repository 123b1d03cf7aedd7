/*
 * Drives an IpfWriter by hand for testing. Create deletes any file at the chosen path and opens a
 * writer; New Packets writes a batch of packets built by PacketSender; Auto On lets a WinForms
 * timer write a few packets per tick; Close stops the timer and closes the writer. Each packet is
 * built in the shared tempbuffer and written from it before the next build overwrites it. Add,
 * Auto On and Close are enabled only while a writer is open, because their handlers use ipfWriter
 * with no null check.
 */
using DevExpress.XtraEditors;
using DorveTia.IO.Ipf;
using DorveTia.IO.Packet;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
namespace DorveTia.IO.Debug
{
    public partial class IpfWriterTestForm : DevExpress.XtraEditors.XtraForm
    {
        public IpfWriterTestForm()
        {
            InitializeComponent();
            btnClose.Enabled = false;
            btnAdd.Enabled = false;
        }

        /// <summary>
        /// Scratch buffer shared by NewPacket and NewGPSPacket; 1024 bytes covers both packet
        /// sizes, 62 and 47.
        /// </summary>
        private byte[] tempbuffer = new byte[1024];
        private PacketHeader header = new PacketHeader();
        private IpfWriter ipfWriter;
        /// <summary>
        /// Running index for timer mode; nothing resets it, so it keeps counting across Stop/Auto
        /// On and across new files.
        /// </summary>
        private int sequenceNo = 0;
        /// <summary>
        /// Base timestamp, set from BeginTime on Create or Reset; every packet time is an offset
        /// from it.
        /// </summary>
        private long begintime;

        private void IpfWriterTestForm_Load(object sender, EventArgs e)
        {
            // Shows the current time in PacketHeader's count units so it can be compared with a
            // BeginTime value.
            textBoxNow.Text = PacketHeader.DateTimeToCount(DateTime.Now).ToString();
            buttonAutoOff.Enabled = false;
            buttonAutoOn.Enabled = false;
        }



        private void btnCreate_Click(object sender, EventArgs e)
        {
            // Deleting first makes the writer start from an empty file rather than whatever was at
            // the path.
            if (File.Exists(textBoxDestFileName.Text))
            {
                File.Delete(textBoxDestFileName.Text);
            }
            ipfWriter = new IpfWriter();
            // The Share box's state goes straight to Open's second argument.
            if (checkBox1.Checked)
            {
                ipfWriter.Open(textBoxDestFileName.Text, true);
            }
            else
            {
                ipfWriter.Open(textBoxDestFileName.Text, false);
            }
            btnCreate.Enabled = false;
            btnClose.Enabled = true;
            btnAdd.Enabled = true;
            buttonAutoOn.Enabled = true;
            begintime = long.Parse(textBoxBeginTime.Text);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // The timer is stopped before Close so no Tick writes to a closed writer.
            timer1.Enabled = false;
            buttonAutoOff.Enabled = false;
            buttonAutoOn.Enabled = false;
            ipfWriter.Signature = checkBoxSign.Checked;
            ipfWriter.Close();
            btnCreate.Enabled = true;
            btnClose.Enabled = false;
            btnAdd.Enabled = false;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            int packetnum = int.Parse(textBoxPacketNum.Text);
            int timer = int.Parse(textBoxTimer.Text);
            int beginlat = int.Parse(textBoxBeginLat.Text);
            int inclat = int.Parse(textBoxIncLat.Text);
            int beginlon = int.Parse(textBoxBeginLon.Text);
            int inclon = int.Parse(textBoxIncLon.Text);
            long newtime;
            int newLat, newLon;
            int newMessageId = int.Parse(textBoxMessageId.Text);
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Times and positions step linearly from the start values: with BeginTime 504576000000
            // and period 100, packet i = 3 gets 504576000300. begintime is not advanced here, so a
            // second click reuses the same timestamps.
            for (int i = 0; i < packetnum; i++)
            {

                newtime = begintime + i * timer;
                newLat = beginlat + i * inclat;
                newLon = beginlon + i * inclon;
                // The id is incremented before use, so the first packet gets the entered id plus
                // one (5001 for 5000). 0x1FF1 is skipped because NewGPSPacket writes that value as
                // its own id bytes. Above 0x2300 the id drops back to the entered value, which
                // that packet then uses.
                newMessageId++;
                if (newMessageId == 0x1FF1)
                    newMessageId++;

                if (newMessageId > 0x2300)
                {
                    newMessageId = int.Parse(textBoxMessageId.Text);
                }
                int length = PacketSender.NewPacket(newtime, newMessageId, ref tempbuffer);
                // A non-positive return from Write ends the batch; packets already written stay in
                // the file.
                if (ipfWriter.Write(tempbuffer, 0, length) <= 0)
                {
                    MessageBox.Show("Write packet error");
                    break;
                }
                // With the GPS box ticked, each ordinary packet is followed by a GPS packet with
                // the same time and the stepped position.
                if (checkBox2.Checked == true)
                {
                    length = PacketSender.NewGPSPacket(newtime, newLat, newLon, ref tempbuffer);
                    ipfWriter.Write(tempbuffer, 0, length);
                }
            }
            sw.Stop();
            Console.WriteLine(sw.ElapsedMilliseconds);
            Console.WriteLine(sw.Elapsed);
            MessageBox.Show("Done");
        }
        private void buttonReset_Click(object sender, EventArgs e)
        {
            begintime = long.Parse(textBoxBeginTime.Text);
        }

        private void buttonAutoOn_Click(object sender, EventArgs e)
        {
            // The period box doubles as the timer interval in milliseconds, so the defaults (100
            // ms, loop 5) write about 50 packets per second.
            timer1.Interval = int.Parse(textBoxTimer.Text);
            timer1.Enabled = true;
            buttonAutoOff.Enabled = true;
            buttonAutoOn.Enabled = false;
        }

        private void buttonAutoOff_Click(object sender, EventArgs e)
        {
            timer1.Enabled = false;
            buttonAutoOff.Enabled = false;
            buttonAutoOn.Enabled = true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            int loopnum = int.Parse(textBoxLoop.Text);
            for (int i = 0; i < loopnum; ++i)
            {
                // sequenceNo is incremented before use, so the first automatic packet has index 1.
                sequenceNo++;
                MakePacket(sequenceNo);
            }
            labelIndex.Text = sequenceNo.ToString();
            // DoEvents lets the label repaint and clicks be handled while packets are written on
            // the UI thread.
            Application.DoEvents();
        }

        /// <summary>
        /// Builds and writes one packet for a sequence index. The id cycles as MessageId + index %
        /// (MessageIdMax − MessageId), so with 5000 and 8000, index 3001 gives 5001. Equal bounds
        /// make deltaId zero, and the modulo throws DivideByZeroException. Write errors are only
        /// logged, so the timer keeps running.
        /// </summary>
        private void MakePacket(int index)
        {
            int timer = int.Parse(textBoxTimer.Text);
            int beginlat = int.Parse(textBoxBeginLat.Text);
            int inclat = int.Parse(textBoxIncLat.Text);
            int beginlon = int.Parse(textBoxBeginLon.Text);
            int inclon = int.Parse(textBoxIncLon.Text);
            long newtime;
            int newLat, newLon;
            int newMessageId = index;
            int deltaId = int.Parse(textBoxMessageIdMax.Text) - int.Parse(textBoxMessageId.Text);
            newMessageId = int.Parse(textBoxMessageId.Text) + (index % deltaId);
            newtime = begintime + index * timer;
            newLat = beginlat + index * inclat;
            newLon = beginlon + index * inclon;

            if (newMessageId == 0x1FF1)
                newMessageId++;

            int length = PacketSender.NewPacket(newtime, newMessageId, ref tempbuffer);
            if (ipfWriter.Write(tempbuffer, 0, length) <= 0)
            {
                Console.WriteLine("Write packet error");
            }
        }



        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private TextBox textBoxDestFileName;
        private Label label2;
        private Button btnCreate;
        private Button btnClose;
        private GroupBox groupBox1;
        private Label label8;
        private TextBox textBoxPacketNum;
        private Button btnAdd;
        private Label label7;
        private TextBox textBoxIncLat;
        private Label label6;
        private TextBox textBoxIncLon;
        private TextBox textBoxBeginLat;
        private Label label5;
        private TextBox textBoxBeginLon;
        private Label label4;
        private Label label3;
        private TextBox textBoxTimer;
        private TextBox textBoxBeginTime;
        private Label label1;
        private TextBox textBoxMessageId;
        private Label label9;
        private Button buttonReset;
        private GroupBox groupBox2;
        private Label label11;
        private Label label10;
        private TextBox textBoxNow;
        private TextBox textBoxY2k;
        private CheckBox checkBox1;
        private CheckBox checkBox2;
        private Button buttonAutoOff;
        private Button buttonAutoOn;
        private CheckBox checkBoxSign;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // timer1 is created inside the components container, so disposing the container also
            // disposes the timer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.textBoxDestFileName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnCreate = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.buttonReset = new System.Windows.Forms.Button();
            this.textBoxMessageId = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.textBoxPacketNum = new System.Windows.Forms.TextBox();
            this.btnAdd = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.textBoxIncLat = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.textBoxIncLon = new System.Windows.Forms.TextBox();
            this.textBoxBeginLat = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textBoxBeginLon = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxBeginTime = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxTimer = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.labelIndex = new System.Windows.Forms.Label();
            this.buttonAutoOff = new System.Windows.Forms.Button();
            this.label11 = new System.Windows.Forms.Label();
            this.buttonAutoOn = new System.Windows.Forms.Button();
            this.label10 = new System.Windows.Forms.Label();
            this.textBoxNow = new System.Windows.Forms.TextBox();
            this.textBoxY2k = new System.Windows.Forms.TextBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.checkBoxSign = new System.Windows.Forms.CheckBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.textBoxMessageIdMax = new System.Windows.Forms.TextBox();
            this.textBoxLoop = new System.Windows.Forms.TextBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBoxDestFileName
            // 
            this.textBoxDestFileName.Location = new System.Drawing.Point(96, 21);
            this.textBoxDestFileName.Name = "textBoxDestFileName";
            this.textBoxDestFileName.Size = new System.Drawing.Size(459, 25);
            this.textBoxDestFileName.TabIndex = 6;
            this.textBoxDestFileName.Text = "D:\\Test\\test6.ipf";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(39, 15);
            this.label2.TabIndex = 5;
            this.label2.Text = "Dest";
            // 
            // btnCreate
            // 
            this.btnCreate.Location = new System.Drawing.Point(571, 23);
            this.btnCreate.Name = "btnCreate";
            this.btnCreate.Size = new System.Drawing.Size(75, 23);
            this.btnCreate.TabIndex = 12;
            this.btnCreate.Text = "Create";
            this.btnCreate.UseVisualStyleBackColor = true;
            this.btnCreate.Click += new System.EventHandler(this.btnCreate_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(671, 23);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 11;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.textBoxMessageIdMax);
            this.groupBox1.Controls.Add(this.checkBox2);
            this.groupBox1.Controls.Add(this.buttonReset);
            this.groupBox1.Controls.Add(this.textBoxMessageId);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.textBoxPacketNum);
            this.groupBox1.Controls.Add(this.btnAdd);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.textBoxIncLat);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.textBoxIncLon);
            this.groupBox1.Controls.Add(this.textBoxBeginLat);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.textBoxBeginLon);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.textBoxBeginTime);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(20, 72);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(726, 227);
            this.groupBox1.TabIndex = 13;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "groupBox1";
            // 
            // checkBox2
            // 
            this.checkBox2.AutoSize = true;
            this.checkBox2.Location = new System.Drawing.Point(399, 134);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new System.Drawing.Size(68, 19);
            this.checkBox2.TabIndex = 25;
            this.checkBox2.Text = "带GPS";
            this.checkBox2.UseVisualStyleBackColor = true;
            // 
            // buttonReset
            // 
            this.buttonReset.Location = new System.Drawing.Point(538, 29);
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.Size = new System.Drawing.Size(75, 23);
            this.buttonReset.TabIndex = 24;
            this.buttonReset.Text = "Reset";
            this.buttonReset.UseVisualStyleBackColor = true;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // textBoxMessageId
            // 
            this.textBoxMessageId.Location = new System.Drawing.Point(106, 165);
            this.textBoxMessageId.Name = "textBoxMessageId";
            this.textBoxMessageId.Size = new System.Drawing.Size(100, 25);
            this.textBoxMessageId.TabIndex = 23;
            this.textBoxMessageId.Text = "5000";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(11, 168);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(79, 15);
            this.label9.TabIndex = 22;
            this.label9.Text = "MessageId";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(11, 199);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(67, 15);
            this.label8.TabIndex = 21;
            this.label8.Text = "每次包数";
            // 
            // textBoxPacketNum
            // 
            this.textBoxPacketNum.Location = new System.Drawing.Point(106, 196);
            this.textBoxPacketNum.Name = "textBoxPacketNum";
            this.textBoxPacketNum.Size = new System.Drawing.Size(100, 25);
            this.textBoxPacketNum.TabIndex = 20;
            this.textBoxPacketNum.Text = "1";
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(270, 196);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(159, 23);
            this.btnAdd.TabIndex = 19;
            this.btnAdd.Text = "New Packets";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(332, 113);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(67, 15);
            this.label7.TabIndex = 18;
            this.label7.Text = "每次增长";
            // 
            // textBoxIncLat
            // 
            this.textBoxIncLat.Location = new System.Drawing.Point(417, 103);
            this.textBoxIncLat.Name = "textBoxIncLat";
            this.textBoxIncLat.Size = new System.Drawing.Size(100, 25);
            this.textBoxIncLat.TabIndex = 17;
            this.textBoxIncLat.Text = "10";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(332, 82);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(67, 15);
            this.label6.TabIndex = 16;
            this.label6.Text = "每次增长";
            // 
            // textBoxIncLon
            // 
            this.textBoxIncLon.Location = new System.Drawing.Point(417, 72);
            this.textBoxIncLon.Name = "textBoxIncLon";
            this.textBoxIncLon.Size = new System.Drawing.Size(100, 25);
            this.textBoxIncLon.TabIndex = 15;
            this.textBoxIncLon.Text = "10";
            // 
            // textBoxBeginLat
            // 
            this.textBoxBeginLat.Location = new System.Drawing.Point(106, 100);
            this.textBoxBeginLat.Name = "textBoxBeginLat";
            this.textBoxBeginLat.Size = new System.Drawing.Size(195, 25);
            this.textBoxBeginLat.TabIndex = 14;
            this.textBoxBeginLat.Text = "2604409";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(11, 103);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(67, 15);
            this.label5.TabIndex = 13;
            this.label5.Text = "开始纬度";
            // 
            // textBoxBeginLon
            // 
            this.textBoxBeginLon.Location = new System.Drawing.Point(106, 69);
            this.textBoxBeginLon.Name = "textBoxBeginLon";
            this.textBoxBeginLon.Size = new System.Drawing.Size(195, 25);
            this.textBoxBeginLon.TabIndex = 12;
            this.textBoxBeginLon.Text = "8033639";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(11, 72);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(67, 15);
            this.label4.TabIndex = 11;
            this.label4.Text = "开始经度";
            // 
            // textBoxBeginTime
            // 
            this.textBoxBeginTime.Location = new System.Drawing.Point(106, 24);
            this.textBoxBeginTime.Name = "textBoxBeginTime";
            this.textBoxBeginTime.Size = new System.Drawing.Size(195, 25);
            this.textBoxBeginTime.TabIndex = 8;
            this.textBoxBeginTime.Text = "504576000000";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(79, 15);
            this.label1.TabIndex = 7;
            this.label1.Text = "BeginTime";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(375, 27);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 15);
            this.label3.TabIndex = 10;
            this.label3.Text = "周期ms";
            // 
            // textBoxTimer
            // 
            this.textBoxTimer.Location = new System.Drawing.Point(434, 17);
            this.textBoxTimer.Name = "textBoxTimer";
            this.textBoxTimer.Size = new System.Drawing.Size(75, 25);
            this.textBoxTimer.TabIndex = 9;
            this.textBoxTimer.Text = "100";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBoxLoop);
            this.groupBox2.Controls.Add(this.labelIndex);
            this.groupBox2.Controls.Add(this.buttonAutoOff);
            this.groupBox2.Controls.Add(this.label11);
            this.groupBox2.Controls.Add(this.buttonAutoOn);
            this.groupBox2.Controls.Add(this.label10);
            this.groupBox2.Controls.Add(this.textBoxNow);
            this.groupBox2.Controls.Add(this.textBoxY2k);
            this.groupBox2.Controls.Add(this.textBoxTimer);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Location = new System.Drawing.Point(20, 305);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(726, 100);
            this.groupBox2.TabIndex = 14;
            this.groupBox2.TabStop = false;
            // 
            // labelIndex
            // 
            this.labelIndex.AutoSize = true;
            this.labelIndex.ForeColor = System.Drawing.Color.Red;
            this.labelIndex.Location = new System.Drawing.Point(563, 55);
            this.labelIndex.Name = "labelIndex";
            this.labelIndex.Size = new System.Drawing.Size(39, 15);
            this.labelIndex.TabIndex = 27;
            this.labelIndex.Text = "1000";
            // 
            // buttonAutoOff
            // 
            this.buttonAutoOff.Location = new System.Drawing.Point(645, 16);
            this.buttonAutoOff.Name = "buttonAutoOff";
            this.buttonAutoOff.Size = new System.Drawing.Size(75, 23);
            this.buttonAutoOff.TabIndex = 26;
            this.buttonAutoOff.Text = "Stop";
            this.buttonAutoOff.UseVisualStyleBackColor = true;
            this.buttonAutoOff.Click += new System.EventHandler(this.buttonAutoOff_Click);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(11, 58);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(31, 15);
            this.label11.TabIndex = 13;
            this.label11.Text = "Now";
            // 
            // buttonAutoOn
            // 
            this.buttonAutoOn.Location = new System.Drawing.Point(566, 16);
            this.buttonAutoOn.Name = "buttonAutoOn";
            this.buttonAutoOn.Size = new System.Drawing.Size(75, 23);
            this.buttonAutoOn.TabIndex = 26;
            this.buttonAutoOn.Text = "Auto On";
            this.buttonAutoOn.UseVisualStyleBackColor = true;
            this.buttonAutoOn.Click += new System.EventHandler(this.buttonAutoOn_Click);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(11, 27);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(71, 15);
            this.label10.TabIndex = 12;
            this.label10.Text = "2001-1-1";
            // 
            // textBoxNow
            // 
            this.textBoxNow.Location = new System.Drawing.Point(106, 55);
            this.textBoxNow.Name = "textBoxNow";
            this.textBoxNow.Size = new System.Drawing.Size(195, 25);
            this.textBoxNow.TabIndex = 10;
            this.textBoxNow.Text = "504576000000";
            // 
            // textBoxY2k
            // 
            this.textBoxY2k.Location = new System.Drawing.Point(106, 24);
            this.textBoxY2k.Name = "textBoxY2k";
            this.textBoxY2k.Size = new System.Drawing.Size(195, 25);
            this.textBoxY2k.TabIndex = 9;
            this.textBoxY2k.Text = "504576000000";
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(96, 52);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(69, 19);
            this.checkBox1.TabIndex = 15;
            this.checkBox1.Text = "Share";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // checkBoxSign
            // 
            this.checkBoxSign.AutoSize = true;
            this.checkBoxSign.Location = new System.Drawing.Point(220, 52);
            this.checkBoxSign.Name = "checkBoxSign";
            this.checkBoxSign.Size = new System.Drawing.Size(59, 19);
            this.checkBoxSign.TabIndex = 26;
            this.checkBoxSign.Text = "签名";
            this.checkBoxSign.UseVisualStyleBackColor = true;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // textBoxMessageIdMax
            // 
            this.textBoxMessageIdMax.Location = new System.Drawing.Point(212, 165);
            this.textBoxMessageIdMax.Name = "textBoxMessageIdMax";
            this.textBoxMessageIdMax.Size = new System.Drawing.Size(100, 25);
            this.textBoxMessageIdMax.TabIndex = 26;
            this.textBoxMessageIdMax.Text = "8000";
            // 
            // textBoxLoop
            // 
            this.textBoxLoop.Location = new System.Drawing.Point(434, 48);
            this.textBoxLoop.Name = "textBoxLoop";
            this.textBoxLoop.Size = new System.Drawing.Size(75, 25);
            this.textBoxLoop.TabIndex = 28;
            this.textBoxLoop.Text = "5";
            // 
            // IpfWriterTestForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 423);
            this.Controls.Add(this.checkBoxSign);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCreate);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.textBoxDestFileName);
            this.Controls.Add(this.label2);
            this.Name = "IpfWriterTestForm";
            this.Text = "IpfWriterTestForm";
            this.Load += new System.EventHandler(this.IpfWriterTestForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label labelIndex;
        private System.Windows.Forms.TextBox textBoxMessageIdMax;
        private System.Windows.Forms.TextBox textBoxLoop;
    }
}
