/*
 * Copies packets from one log file into a new filtered file in the same format, dropping packets
 * by message ID and, for older file versions, shifting each packet's timestamp by the file's time
 * offset. ConvertFile checks the extension and hands off to ConvertToIpf. ConvertToIpf names the
 * output, reads header values through a first reader, streams packets through a DlfReader, tests
 * each one against the shared LogmaskSearcher and writes it with IpfWriter. Progress is raised
 * every 10000 written packets and once at the end, and completion is raised after the files are
 * closed. Call SetFilterLogmask before converting; until then every packet with an ID above 3
 * passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using DorveTia.Core.Services.LoggingService;
using DorveTia.IO.Dlf;
using DorveTia.IO.Ipf;
using DorveTia.IO.Packet;
using FileInfo = DorveTia.IO.Ipf.FileInfo;

namespace DorveTia.IO.Converter
{
    public class IpfToIpfFileConverter : IFileConverter
    {
        private readonly LogmaskSearcher logmaskSearcher = new LogmaskSearcher();
        /// <summary>
        /// One args object is reused and mutated in place for every progress event, and its
        /// counters are reset at the start of each ConvertToIpf call.
        /// </summary>
        private readonly ConvertingEventArgs convertArgs;
        /// <summary>
        /// Reused for every packet; Parse overwrites its fields from the buffer each time.
        /// </summary>
        private readonly PacketHeader packetHeader = new PacketHeader();
        /// <summary>
        /// Set before the output is opened, so GetLastIpfFileName returns the name even when the
        /// conversion fails after that point.
        /// </summary>
        private string ipfFileName;
        public IpfToIpfFileConverter()
        {
            this.convertArgs = new ConvertingEventArgs(0, 0);
        }

        public event System.EventHandler<ConvertingEventArgs> OnAfterConvertPacket;
        public event EventHandler<ConvertCompleteArgs> OnConvertComplete;

        public string SavePath { get; set; }

        private const string IpfFileExt = ".ipf";

        /// <summary>
        /// Checked before each packet read; stopping still sends the final progress report, closes
        /// both files and raises completion.
        /// </summary>
        public bool IsStop { get; set; }
        /// <summary>
        /// Returns null both when the name is null, empty or lacks the extension, and when the
        /// conversion succeeds.
        /// </summary>
        public string ConvertFile(string fileName, string baseDir)
        {
            if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(IpfFileExt, StringComparison.OrdinalIgnoreCase))
            {
                return this.ConvertToIpf(fileName);
            }

            return null;
        }

        public string GetLastIpfFileName()
        {
            return ipfFileName;
        }

        /// <summary>
        /// Simple conversion (non-combining) files single-file dlf (dlf/sdm/flf) and convert to binary format (ipf). 
        /// Dlf files will be converted, one-to-one file conversion.
        /// </summary>
        /// <param name="fileName">Dlf file</param>
        /// <param name="showProgress">show progress</param>
        /// <returns></returns>
        public string ConvertToIpf(string fileName, bool showProgress = true)
        {
            string fileNameNoExt;
            byte[] packet;
            string path;

            // A missing input returns a message before any counters change or any output file is
            // created.
            if (!File.Exists(fileName))
            {
                var fileInfo = new System.IO.FileInfo(fileName);
                return "File not exists :" + fileInfo.Name;
            }

            fileNameNoExt = Path.GetFileNameWithoutExtension(fileName);
            var rawFileInfo = new System.IO.FileInfo(fileName);
            // CurrentFileSize grows by the size Next returns for each packet, so subscribers can
            // compare it with the input file length.
            this.convertArgs.TotalFileSize = rawFileInfo.Length;
            this.convertArgs.CurrentFileSize = 0;
            this.convertArgs.ProcessedCount = 0;

            IReader reader;
            IpfWriter ipfWriter = null;
            // One buffer is reused for every packet, and Next fills it from index 0.
            int packet_size = 10520;
            packet = new byte[packet_size];

            //set ipf file name
            path = fileNameNoExt + "_flt";
            // For example, input C:\logs\a.ipf with no SavePath gives the base path C:\logs\a_flt,
            // which NamingIpf then turns into the final name.
            if (string.IsNullOrEmpty(this.SavePath))
                path = System.IO.Path.GetDirectoryName(fileName) + @"\" + path;
            else
                path = SavePath + @"\" + path;

            ipfFileName = FileConverterUtil.NamingIpf(path, FileConvertType.Dlf2Ipf);

            try
            {
                //--CREATE OUTPUT FILE------------------
                ipfWriter = new IpfWriter();
                ipfWriter.Open(ipfFileName, false);

                long timeOffset = 0;
                byte version = 0;

                // This reader supplies only the header values and is then closed. If it fails, the
                // error is swallowed, timeOffset and version stay 0, and the writer's setters are
                // not called.
                reader = IpfReaderManager.CreateReader(fileName,
                    "IpfToIpfFileConverter-ConvertToIpf()");
                try
                {
                    if (reader.Open(fileName, false))
                    {
                        ipfWriter.SetTimeOffset(reader.GetTimeOffset());
                        ipfWriter.SetComputerTime(reader.GetComputerTime());
                        ipfWriter.SetImsi(reader.GetImsi());
                        timeOffset = reader.GetTimeOffset();
                        version = reader.GetVersion();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    reader.Close();
                }

                //--OPEN INPUT FILE----------------
                var dlfFileReader = new DlfReader();
                // The packets themselves come from a separate DlfReader opened over the same file.
                dlfFileReader.Open(fileName);
                try
                {
                    //--LOOP-------------------
                    Stopwatch st = Stopwatch.StartNew();
                    int count = 0;

                    // Packet reading starts at this fixed byte position, not at the start of the
                    // file.
                    dlfFileReader.GotoPosition(26024);
                    while (true)
                    {
                        if (this.IsStop)
                        {
                            break;
                        }

                        // A positive result is the packet size. -4 skips to the next iteration
                        // without counting anything, and any other non-positive value ends the
                        // loop.
                        int packetSize = dlfFileReader.Next(ref packet, 0);
                        if (packetSize <= 0)
                        {
                            if (packetSize == -4)
                                continue;

                            break;
                        }
                        // Added before parsing and filtering, so packets that are later dropped
                        // still advance the size progress.
                        this.convertArgs.CurrentFileSize += packetSize;
                        
                        //Packet
                        var isParseSuccess = PacketHeader.Parse(packetHeader, packet, 0);
                        if (!isParseSuccess)
                        {
                            LoggingService.Error("Packet parse fail.");
                            continue;
                        }
                        
                        // Message IDs 0 to 3 are dropped whatever the mask says.
                        if (packetHeader.MessageId <= 3)
                        {
                            continue;
                        }

                        //필터 
                        if (!this.logmaskSearcher.IsIncludeMessageId((int)packetHeader.MessageId))
                        {
                            continue;
                        }

                        //TimeStamp Offset 조정 (buf+12)
                        if (version <= FileInfo.FileHeader.VERSION_2)
                        {
                            long org_time = packetHeader.TimeStamp;
                            long new_time = org_time + timeOffset;

                            if ((new_time) < PacketHeader.MaxTimestamp)
                            {
                                PacketHeader.SetPacketTimestampToBytes(packet, 0, new_time);
                            }
                        }
                        //--WRITE--
                        packetSize = ipfWriter.Write(packet, 0, packetSize);
                        if (packetSize <= 0)
                        {
                            return "Write ipf file error, code=" + packetSize;
                        }

                        // Only written packets reach this call, so ProcessedCount counts written
                        // packets.
                        this.ShowProgress(count++, st.ElapsedMilliseconds);
                    }

                    // Forced so subscribers see the final totals even when the count is not a
                    // multiple of 10000.
                    this.ShowProgress(count, st.ElapsedMilliseconds, true);
                }
                catch (Exception exp)
                {
                    // A loop exception is returned as its message; the files are closed and
                    // completion is not raised.
                    return exp.Message;
                }
                finally
                {
                    //close file
                    dlfFileReader.Close();
                    ipfWriter.Close();
                }

                // Raised only after both files are closed, including after a stop through IsStop.
                if (this.OnConvertComplete != null)
                {
                    ConvertCompleteArgs args = new ConvertCompleteArgs();
                    args.FileName = this.ipfFileName;
                    this.OnConvertComplete(this, args);
                }
            }
            catch (Exception exp)
            {
                // Failures while creating the writer, the header reader or the DlfReader land
                // here.
                LoggingService.Error(exp);
                // Closes the output when the reader could not be created or opened.
                if (ipfWriter != null)
                {
                    ipfWriter.Close();
                }
                // An empty string here tells this case apart from null (success) and from a
                // message.
                return string.Empty;
            }

            return null;
        }

        /// <summary>
        /// count is the zero-based index of the packet just written. Index 9999 becomes 10000, so
        /// the 10000th packet triggers a report.
        /// </summary>
        private void ShowProgress(long count, long elapsedMilliseconds, bool force = false)
        {
            // On the final call, count is the total, and force makes the modulo test irrelevant.
            count++;
            // The forced final report counts no packet of its own.
            if (!force)
            {
                this.convertArgs.ProcessedCount++;
            }

            if (force || count % 10000 == 0)
            {
                // ElapsedTime is refreshed only when a report is due.
                this.convertArgs.ElapsedTime = elapsedMilliseconds;
                if (this.OnAfterConvertPacket != null)
                {
                    this.OnAfterConvertPacket(this, this.convertArgs);
                }
            }
        }

        /// <summary>
        /// Replaces any earlier mask; it applies to packets converted after this call.
        /// </summary>
        public void SetFilterLogmask(string logmask)
        {
            this.logmaskSearcher.SetFilterLogmask(logmask);
        }
    }
}
