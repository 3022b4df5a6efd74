/*
 * Runs a framed request/response protocol over a Connection with a device addressed by a 4-byte
 * MAC. Outgoing commands are built by writeFrame and sent through the connection. Incoming byte
 * chunks arrive through the DataReceived event, are reassembled in a fixed buffer, checked and
 * queued as frames. Each public operation writes a command and then awaits waitForResponse, which
 * consumes the oldest queued frame and accepts it only if its type and MAC match. Firmware, config
 * and asset transfers are split into blocks of at most 160 payload bytes, each confirmed before
 * the next goes out. The queue carries no request id, so operations have to be awaited one after
 * another.
 */
using EvriNor.ConfigProvider;
using EvriNor.DeviceConnection;
using EvriNor.Views;
using System.IO.Hashing;
using static EvriNor.DeviceConnection.Connection;

namespace EvriNor.DeviceProtocol
{
    public class Protocol
    {
        /// <summary>
        /// Leading bytes of every frame in both directions; the config image header in readConfig
        /// must also start with them.
        /// </summary>
        private static readonly byte[] FRAME_START = { 0x53, 0x57, 0x43 };
        /// <summary>
        /// Receive buffer size: a chunk is accepted only while the total stays strictly below it,
        /// so an incoming frame holds at most 179 bytes. Transfer blocks use this minus 20, i.e.
        /// 160 bytes, leaving room for the 12 frame bytes plus a 4-byte offset.
        /// </summary>
        private static readonly int PROTOCOL_FRAME_BUFFER_SIZE = 180;
        /// <summary>
        /// Four-byte marker that must open the asset image header read in readConfig; its first
        /// three bytes equal FRAME_START.
        /// </summary>
        private static readonly byte[] TYPE_ASSETFILE_0001_START = { 0x53, 0x57, 0x43, 0x41 };
        private static readonly byte[] TYPE_ASSETFILE_0001_END = { 0xFF, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// Bytes buffered for the frame being assembled; set back to 0 after a parsed frame, any
        /// rejected frame, or a gap of more than one second.
        /// </summary>
        private int _rxBufferPos;
        private uint progress;

        public Connection _connection;
        private byte[] _rxBuffer = new byte[PROTOCOL_FRAME_BUFFER_SIZE];
        /// <summary>
        /// Time the last chunk was accepted, used to drop a partial frame when the next chunk comes
        /// more than 1000 ms later.
        /// </summary>
        private DateTime _rxTime = DateTime.Now;
        /// <summary>
        /// Parsed frames waiting for a caller, filled by the receive handler and drained by
        /// waitForResponse; every access is under a lock on this list.
        /// </summary>
        private List<IncomingFrameStruct> _incomingFrames = new List<IncomingFrameStruct>();
        public uint getProgress() { return progress; }
        /// <summary>
        /// One parsed incoming frame: the sender's 4-byte MAC, the frame type, and the payload
        /// without header or checksum.
        /// </summary>
        struct IncomingFrameStruct
        {
            public byte[] MAC;
            public byte Type;
            public byte[] Data;
            DateTime Time;
        };

        /// <summary>
        /// Returns an instance only for version 0x0001 and null for any other version, so callers
        /// must check the result.
        /// </summary>
        public static Protocol getProtocol(ushort version, Connection? Connection)
        {
            switch (version)
            {
                case 0x0001:    // Initial V0.01
                    return new Protocol(Connection);
            }
            return null;
        }

        /// <summary>
        /// Subscribes to DataReceived at once, so frames are queued from construction on.
        /// </summary>
        public Protocol(Connection Connection)
        {
            _connection = Connection;
            _connection.DataReceived += _connection_DataReceived;
        }

        /// <summary>
        /// Reassembles frames from chunks of any size. Example: a 14-byte frame arriving as 6 + 8
        /// bytes; after the first chunk the start bytes and length 14 are known, after the second
        /// _rxBufferPos is 14 and the frame is parsed and queued.
        /// </summary>
        private void _connection_DataReceived(object? sender, Connection.DataReceivedArgs e)
        {
            // A partial frame older than one second is dropped, so leftovers of a broken frame
            // don't prefix the next one.
            if ((DateTime.Now - _rxTime).TotalMilliseconds > 1000)
            {
                if (_rxBufferPos > 0)
                {
                    _rxBufferPos = 0;
                }
            }
            // A chunk that would reach 180 bytes is discarded whole and the method returns without
            // touching the buffered bytes or _rxTime.
            if ((_rxBufferPos + e.Data.Length) < _rxBuffer.Length)
            {
                Array.Copy(e.Data, 0, _rxBuffer, _rxBufferPos, e.Data.Length);
                _rxBufferPos+=e.Data.Length;
                _rxTime = DateTime.Now;
            }
            else
            {
                return;
            }

            if (_rxBufferPos >= 3)
            {
                // A buffer that doesn't open with FRAME_START is discarded at once; no start
                // sequence is searched for further in.
                if (FRAME_START[0] != _rxBuffer[0]
                    || FRAME_START[1] != _rxBuffer[1]
                    || FRAME_START[2] != _rxBuffer[2])
                {
                    _rxBufferPos = 0;
                    return;
                }
            }

            if (_rxBufferPos >= (3 + 2))
            {
                // Declared total frame length, counting everything from the start bytes through
                // the checksum.
                ushort FrameLen = BitConverter.ToUInt16(_rxBuffer, 3);
                // Parsing happens only when the buffered count equals the declared length exactly;
                // below it the handler waits for more chunks.
                if (_rxBufferPos == FrameLen)
                {
                    //check checksumme
                    byte checksum = 0xAC;
                    // The checksum is 0xAC plus every byte before the last, wrapping modulo 256,
                    // the same rule writeFrame applies. Example: bytes summing to 0x160 give 0xAC
                    // + 0x160 = 0x20C, stored as 0x0C.
                    for (int i = 0; i < _rxBufferPos - 1; i++)
                    {
                        checksum += _rxBuffer[i];
                    }
                    if (checksum != _rxBuffer[_rxBufferPos - 1])
                    {
                        _rxBufferPos = 0;
                        return;//CRC Fault
                    }
                    
                    //parse frame
                    if (_rxBuffer[5]==0x00)
                    {
                        // Byte 5 is the version field; frames carrying 0 there are dropped.
                        _rxBufferPos = 0;
                        return;//Wrong Version
                    }

                    // Byte layout: MAC at 6-9, type at 10, payload from 11 up to the checksum. The
                    // payload length is FrameLen minus 12; a 14-byte frame carries 2 payload bytes
                    // at 11-12.
                    IncomingFrameStruct incomingFrame = new IncomingFrameStruct();
                    incomingFrame.MAC = new byte[4];
                    Array.Copy(_rxBuffer, 6, incomingFrame.MAC, 0, 4);
                    incomingFrame.Type = _rxBuffer[10];
                    incomingFrame.Data = new byte[FrameLen-11-1];
                    Array.Copy(_rxBuffer, 11,incomingFrame.Data, 0, FrameLen-12);
                    lock (_incomingFrames)
                    {
                        _incomingFrames.Add(incomingFrame);
                    }
                    _rxBufferPos = 0;
                }
            }

        }

        /// <summary>
        /// Sends the host's local time as two 32-bit floats with command 0x40 and succeeds once a
        /// 0xFE acknowledgement arrives within 2 s.
        /// </summary>
        public async Task<(bool, string)> setRTC(byte[] mac)
        {
            string errorText = "";

            List<byte> data = new List<byte>();
            DateTime currentTime = DateTime.Now;
            
            // Time packed as decimal HHMMSS, e.g. 14:05:09 gives 140509.
            float Uhrzeit = currentTime.Hour * 10000 + currentTime.Minute * 100 + currentTime.Second;
            // Date packed as decimal DDMMYYYY: day 7 and month 11 give 7110000 plus the four-digit
            // year.
            float Datum = (currentTime.Day) * 1000000 + currentTime.Month * 10000f + currentTime.Year * 1;

            data.AddRange(BitConverter.GetBytes(Uhrzeit));
            data.AddRange(BitConverter.GetBytes(Datum));

            if (!writeFrame(0x40, data.ToArray(), out errorText, mac))
            {
                return (false, errorText);
            }
            var res = await waitForResponse(0xFE, mac, 2000);
            if (!res.Item1)
            {
                return (false, res.Item2);
            }
            return (true, "");
        }

        
        /// <summary>
        /// Command 0x33 with an empty payload, acknowledged by a 0xFE frame within 2 s.
        /// </summary>
        public async Task<(bool, string)> UnforceAll(byte[] mac)
        {
            string errorText = "";

            

            if (!writeFrame(0x33, new byte[0], out errorText, mac))
            {
                return (false, errorText);
            }
            var res = await waitForResponse(0xFE, mac, 2000);
            if (!res.Item1)
            {
                return (false, res.Item2);
            }
            return (true, "");
        }

        /// <summary>
        /// Forcing sends command 0x31 with the 2-byte index and the float value; releasing one
        /// channel sends 0x32 with the index only. Both wait 2 s for a 0xFE acknowledgement.
        /// </summary>
        public async Task<(bool, string)> forceChannel(ushort index,bool force, float val, byte[] mac)
        {
            string errorText = "";
            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(index));
            if (force)
            {
                data.AddRange(BitConverter.GetBytes(val));
                if (!writeFrame(0x31, data.ToArray(), out errorText, mac))
                {
                    return (false, errorText);
                }
            }
            else
            {
                if (!writeFrame(0x32, data.ToArray(), out errorText, mac))
                {
                    return (false, errorText);
                }
            }
            var res = await waitForResponse(0xFE, mac, 2000);
            if (!res.Item1)
            {
                return (false, res.Item2);
            }
            return (true, "");
        }

        /// <summary>
        /// Reads count float channels starting at begin. If the device returns fewer values than
        /// asked, the rest is requested again from begin + returned; an answer with no values at
        /// all is an error, as asking again would get the same answer.
        /// </summary>
        public async Task<(bool,float[],string)> readLiveChannel(ushort begin, ushort count, byte[] mac)
        {
            List<float> retVal = new List<float>();
            string errorText = "";
            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(begin));
            data.AddRange(BitConverter.GetBytes(count));
            // Request payload: begin and count, two bytes each.
            if (!writeFrame(0x30, data.ToArray(), out errorText, mac))
            {
                return (false, null, errorText);
            }
            var res = await waitForResponse(0x30, mac, 2000);
            if (!res.Item1)
            {
                return (false, null, res.Item2);
            }
            // Answer layout: echoed begin (2 bytes), number of values returned (2 bytes), then
            // that many 4-byte floats from offset 4.
            var ansData = res.Item3;
            if (BitConverter.ToUInt16(ansData, 0) != begin)
            {
                return (false, null, "Wrong begin");
            }
            uint dataCount = BitConverter.ToUInt16(ansData, 2);
            if (dataCount == 0)
            {
                return (false, null, "No values for channels from " + begin);
            }
            for (int i=0;i<dataCount;i++)
            {
                retVal.Add(BitConverter.ToSingle(ansData, i * 4 + 4));
            }
            // Example: begin 10, count 50, device returns 30 values; the call recurses with begin
            // 40 and count 20 and appends those. If the device returns more than asked, all of
            // them are kept.
            if (dataCount < count )
            {
                var retValLoop = await readLiveChannel((ushort)(begin + dataCount), (ushort)(count - dataCount), mac);
                if (!retValLoop.Item1)
                {
                    return (false, null, retValLoop.Item3);
                }
                retVal.AddRange(retValLoop.Item2);
            }

            return (true, retVal.ToArray(), "");
        }

        /// <summary>
        /// Firmware download in three steps: 0x20 announces the total length as 4 bytes, 0x21
        /// frames carry consecutive chunks with no offset field, so the device gets them in sending
        /// order, and 0x22 ends the transfer. Every step waits up to 2 s for a 0xFE
        /// acknowledgement, and chunk acknowledgements must carry exactly the byte 0x21.
        /// </summary>
        public async Task<(bool, string)> writeUpdate(byte[] data, byte[] mac, formProgress progressForm)
        {
            string errorText = "";

            progressForm.setText("Writing Firmware...", "Please wait");
            progressForm.setProgress(0);

            List<byte> frameData = new List<byte>();
            frameData.AddRange(BitConverter.GetBytes(Convert.ToUInt32(data.Length)));
            if (!writeFrame(0x20, frameData.ToArray(), out errorText, mac))
            {
                return (false, errorText);
            }
            var res = await waitForResponse(0xFE, mac, 2000);
            if (!res.Item1)
            {
                return (false, res.Item2);
            }
            int sendBytes = 0;
            while (sendBytes < data.Count())
            {
                // Chunks are capped at 160 bytes: a 400-byte image goes out as 160, 160 and 80
                // bytes, with progress 40, 80 and 100 percent.
                int toSendBuffLen = data.Count() - sendBytes;
                if (toSendBuffLen > (PROTOCOL_FRAME_BUFFER_SIZE-20))
                {
                    toSendBuffLen = PROTOCOL_FRAME_BUFFER_SIZE - 20;
                }
                byte[] toSendBuff = new byte[toSendBuffLen];
                Array.Copy(data,sendBytes,toSendBuff,0,toSendBuffLen);
                if (!writeFrame(0x21, toSendBuff, out errorText, mac))
                {
                    return (false, errorText);
                }
                sendBytes += toSendBuffLen;
                var res2 = await waitForResponse(0xFE, mac, 2000);
                if (!res2.Item1)
                {
                    return (false, res2.Item2);
                }
                if (res2.Item3.Length != 1)
                {
                    return (false, "Wrong response data len.");
                }
                if (res2.Item3[0]!=0x21)
                {
                    return (false, "Wrong response data.");
                }

                float progressLength = data.Count();
                float sendProgress = sendBytes/ progressLength;
                progressForm.setProgress((ushort)(sendProgress * 100f));
            }

            if (!writeFrame(0x22, new byte[0], out errorText, mac))
            {
                return (false, errorText);
            }
            var res3 = await waitForResponse(0xFE, mac, 2000);
            if (!res3.Item1)
            {
                return (false, res3.Item2);
            }
            // Success returns the text "Ende" rather than an empty string.
            return (true, "Ende");
        }

        /// <summary>
        /// Asks the device with command 0x14 for the CRC-32 of len asset bytes at offset. The
        /// answer must echo the offset in its first 4 bytes and carry the CRC in the next 4; a send
        /// failure, timeout or offset mismatch returns 0 with no error text.
        /// </summary>
        private async Task<uint> readAssetCRC32(uint offset, ushort len, byte[] mac)
        {
            string errorText = "";
            List<byte> Data = new List<byte>();
            Data.AddRange(BitConverter.GetBytes(offset));
            Data.AddRange(BitConverter.GetBytes(len));
            if (!writeFrame(0x14, Data.ToArray(), out errorText, mac))
            {
                return 0;
            }
            var res = await waitForResponse(0x14, mac, 4000);
            if (!res.Item1)
            {
                return 0;
            }
            if (BitConverter.ToUInt32(res.Item3, 0) != offset)
            {
                return 0;
            }
            return BitConverter.ToUInt32(res.Item3, 4);
        }
        
        /// <summary>
        /// Hashes len bytes from offset with Crc32 from System.IO.Hashing, whose 4-byte result
        /// BitConverter reads back as a uint for comparison with readAssetCRC32.
        /// </summary>
        public uint CalculateCRC32(byte[] data, int offset, int len)
        {
            return BitConverter.ToUInt32(Crc32.Hash(data.AsSpan(offset, len)));
        }

        /// <summary>
        /// Reads the device's config image and then, unless skipAssets is set or the matched config
        /// has no Assets, its asset image. Each read request carries a 4-byte offset and 2-byte
        /// length, and each answer echoes the offset before the data.
        /// </summary>
        public async Task<(bool, string, ConfigMain)> readConfig(byte[] mac, formProgress progressForm, ConfigMain? oldConfig=null, bool skipAssets = false)
        {
            string errorText = "";
            List<byte> data = new List<byte>();

            progressForm.setText("Reading Configuration...", "Please wait");
            progressForm.setProgress(0);

            //Send reqest
            byte[] frameData = { 0x00, 0x00, 0x00, 0x00, 0x0A, 0x00 };//header len 0x000A
            // The header is requested as offset 0, length 10.
            if (!writeFrame(0x11, frameData, out errorText, mac))
            {
                return (false, errorText, null);
            }

            //Read Header
            var res = await waitForResponse(0x11, mac, 4000);
            if (!res.Item1)
            {
                return (false, res.Item2, null);
            }

            // Only bytes after the echoed offset are kept, so data holds the image from offset 0
            // and, in the read loops, its Count is the next offset to request.
            data.AddRange(res.Item3.Skip(4));

            // The header answer must be 4 offset bytes plus 10 header bytes: FRAME_START at 4-6,
            // total image length at 7-10, version at 11-12, name length at 13.
            if (res.Item3.Length != (sizeof(UInt32) + 10))
            {
                return (false, "Wrong response len.", null);
            }

            //Read Header
            if (BitConverter.ToUInt32(res.Item3, 0) != 0x00)
            {
                return (false, "Wrong response pos.", null);
            }

            if (res.Item3[4] != FRAME_START[0]
                || res.Item3[5] != FRAME_START[1]
                || res.Item3[6] != FRAME_START[2])
            {
                return (false, "Config start header fault.", null);
            }

            uint cfgLen = BitConverter.ToUInt32(res.Item3, 4 + 3);
            ushort cfgVersion = BitConverter.ToUInt16(res.Item3, 4 + 3 + 4);
            byte CfgNameLen = res.Item3[13];

            //Read Name
            frameData = new byte[] { 0x0A, 0x00, 0x00, 0x00, CfgNameLen, 0x00 };
            // The name is requested at offset 10, right after the header, with the length from
            // header byte 13.
            if (!writeFrame(0x11, frameData, out errorText, mac))
            {
                return (false, errorText, null);
            }

            var res2 = await waitForResponse(0x11, mac, 4000);
            if (!res2.Item1)
            {
                return (false, res2.Item2, null);
            }

            data.AddRange(res2.Item3.Skip(4));

            string cfgName = System.Text.Encoding.ASCII.GetString(res2.Item3, 4, CfgNameLen);

            // Lookup key for a known config, e.g. name "Name" with version 0x0102 gives "Name Ver:
            // 0102".
            string configKey = cfgName + " Ver: " + cfgVersion.ToString("X4");

            var newCfg = ConfigMain.getConfigByName(configKey);

            if (newCfg == null)
            {
                return (false, "Device not compatible, check for new version.", null);
            }

            //begin loop
            while (data.Count < cfgLen)
            {
                // cfgLen is the total image length including header and name; each block asks for
                // the rest, capped at 160 bytes.
                int readLen = (int)cfgLen - data.Count;
                if (readLen > (PROTOCOL_FRAME_BUFFER_SIZE - 20))
                {
                    readLen = PROTOCOL_FRAME_BUFFER_SIZE - 20;
                }

                List<byte> frameDataX = new List<byte>();
                frameDataX.AddRange(BitConverter.GetBytes(Convert.ToUInt32(data.Count)));
                frameDataX.AddRange(BitConverter.GetBytes(Convert.ToUInt16(readLen)));

                ushort blockRetryCount = 0;
                // Up to four attempts per block: a missing or failed answer is retried, but a
                // failed send ends the read at once.
                while (blockRetryCount <= 3)
                {
                    if (!writeFrame(0x11, frameDataX.ToArray(), out errorText, mac))
                    {
                        return (false, errorText, null);
                    }
                    res2 = await waitForResponse(0x11, mac, 4000);
                    if (!res2.Item1)
                    {
                        blockRetryCount++;
                        continue;
                    }
                    else
                    {
                        break;
                    }

                }

                if (!res2.Item1)
                {
                    return (false, res2.Item2, null);
                }
                res = res2;

                // The echoed offset must equal the bytes held so far, so an answer for another
                // block stops the read instead of being appended at the wrong place.
                if (BitConverter.ToUInt32(res.Item3, 0) != data.Count)
                {
                    return (false, "Wrong position received.", null);
                }
                data.AddRange(res.Item3.Skip(4));

                float maxv = cfgLen;
                float curr = data.Count / maxv;
                progressForm.setProgress((ushort)(curr * 100));
            }
            //end loop

            if (!newCfg.setBytes(data.ToArray(), newCfg, out errorText, CfgNameLen + 10))
            {
                // Reached when setBytes rejects the image; it was given CfgNameLen + 10 as the
                // start of the body, just past header and name.
                return (false, errorText, null);
            }

            if (skipAssets)
            {
                return (true, errorText, newCfg);
            }

            if (newCfg.Assets==null)//No Assets => Done
            {
                return (true, errorText, newCfg);
            }

            data = new();


            progressForm.setText("Reading Assets...", "Please wait");
            progressForm.setProgress(0);

            //Send reqest
            frameData = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x0A, 0x00 ,0x01};//header len 0x000A
            // Asset header request: offset 0, length 10, followed by one extra byte 0x01.
            if (!writeFrame(0x13, frameData, out errorText, mac))
            {
                return (false, errorText, null);
            }

            //Read Header
            res2 = await waitForResponse(0x13, mac, 4000);
            if (!res2.Item1)
            {
                return (false, res2.Item2, null);
            }
            res = res2;

            data.AddRange(res.Item3.Skip(4));

            // Asset header layout after the echoed offset: TYPE_ASSETFILE_0001_START at 4-7,
            // version at 8-9, total asset image length at 10-13.
            if (res.Item3.Length != (sizeof(UInt32) + 10))
            {
                return (false, "Wrong response len.", null);
            }

            //Read Header
            if (BitConverter.ToUInt32(res.Item3, 0) != 0x00)
            {
                return (false, "Wrong response pos.", null);
            }

            if (res.Item3[4] != TYPE_ASSETFILE_0001_START[0]
                || res.Item3[5] != TYPE_ASSETFILE_0001_START[1]
                || res.Item3[6] != TYPE_ASSETFILE_0001_START[2]
                || res.Item3[7] != TYPE_ASSETFILE_0001_START[3])
            {
                return (false, "Asset file start header fault.", null);
            }

            cfgVersion = BitConverter.ToUInt16(res.Item3, 4 + 4);
            cfgLen = BitConverter.ToUInt32(res.Item3, 4 + 4+2);

            //Read old content
            byte[]? oldAssets=null;
            // When an earlier config with assets is given, its serialized asset image serves as a
            // local copy; windows whose CRC matches the device are copied from it instead of being
            // read.
            if (oldConfig!=null)
            {
                if (oldConfig.Assets != null)
                {
                    oldAssets = AssetStruct.getBytes(oldConfig);
                }
            }

            //begin loop
            int skipCRCBlocks = 0;
            while (data.Count < cfgLen)
            {
                int readLen = (int)cfgLen - data.Count;
                if (readLen > (PROTOCOL_FRAME_BUFFER_SIZE - 20))
                {
                    readLen = PROTOCOL_FRAME_BUFFER_SIZE - 20;
                }

                // CRC checks run only while skipCRCBlocks is 0. A window covers up to 30 blocks
                // (30 x 160 = 4800 bytes), is clipped to the bytes left, and is checked only if
                // the old image extends strictly past the window's end; otherwise the block is
                // read and the check is tried again next pass.
                if (oldAssets!=null && skipCRCBlocks<=0)
                {
                    //Check CRC
                    
                    ushort checkLen = (ushort)Math.Min(readLen * 30, cfgLen - data.Count);

                        if (oldAssets.Length > data.Count + checkLen)//we can check
                        {
                            uint crcNew = await readAssetCRC32((uint)data.Count, checkLen, mac);
                            uint crcOld = CalculateCRC32(oldAssets.ToArray(), data.Count, checkLen);
                            // On a match the whole window is copied from the old image and the
                            // loop continues at the offset after it, possibly taking more than 160
                            // bytes in one step.
                            if (crcNew == crcOld)
                            {
                                //Abbbort read
                                data.AddRange(oldAssets.Skip(data.Count).Take(checkLen)); //copy from existend config
                                float maxvx = cfgLen;
                                float currx = data.Count / maxvx;
                                progressForm.setProgress((ushort)(currx * 100));

                                continue;
                            }
                            else
                            {
                                // On a mismatch the check pauses: the counter is set to 30,
                                // decremented to 29 in this same pass, and reaches 0 after 30
                                // block reads, which together cover the window that failed.
                                skipCRCBlocks = 30;
                            }
                        }
                }
                if (skipCRCBlocks>0)
                {
                    skipCRCBlocks--;
                }


                List<byte> frameDataX = new List<byte>();
                frameDataX.AddRange(BitConverter.GetBytes(Convert.ToUInt32(data.Count)));
                frameDataX.AddRange(BitConverter.GetBytes(Convert.ToUInt16(readLen)));

                ushort blockRetryCount = 0;
                while (blockRetryCount <= 3)
                {
                    if (!writeFrame(0x13, frameDataX.ToArray(), out errorText, mac))
                    {
                        return (false, errorText, null);
                    }
                    res2 = await waitForResponse(0x13, mac, 4000);
                    if (!res2.Item1)
                    {
                        blockRetryCount++;
                        continue;
                    }
                    else
                    {
                        break;
                    }

                }

                if (!res2.Item1)
                {
                    return (false, res2.Item2, null);
                }
                res = res2;

                if (BitConverter.ToUInt32(res.Item3, 0) != data.Count)
                {
                    return (false, "Wrong position received.", null);
                }
                data.AddRange(res.Item3.Skip(4));

                float maxv = cfgLen;
                float curr = data.Count / maxv;
                progressForm.setProgress((ushort)(curr * 100));
            }
            //end loop

            if (!AssetStruct.setBytes(data.ToArray(),ref newCfg, out errorText))
            {
                // Reached when AssetStruct.setBytes rejects the asset image; it got the whole
                // image including its 10-byte header, and newCfg is passed by ref so it can be
                // replaced.
                return (false, errorText, null);
            }

            return (true, errorText, newCfg);
        }

        /// <summary>
        /// Writes assets, then the config, then commits. Asset blocks (0x12) and config blocks
        /// (0x10) each carry a 4-byte offset plus up to 160 bytes and must be acknowledged within 3
        /// s by a 0xFE frame whose single data byte is 0x10 in both cases. The commit 0x1F is given
        /// 15 s. Any failure returns at once, so assets can already be on the device when the
        /// config step fails.
        /// </summary>
        public async Task<(bool, string)> writeConfig(ConfigMain config, byte[] mac, formProgress progressForm)
        {
            string errorText = "";

            progressForm.setText("Writing Assets...", "Please wait");
            progressForm.setProgress(0);
            float progressLength=0;
            float sendProgress=0;

            //Write assets
            if (config.Assets != null)
            {
                

                var assets = AssetStruct.getBytes(config);

                if (assets==null)
                {
                    return (false, "Error convertig assets");
                }

                List<byte> dataAssets = new List<byte>();
                dataAssets.AddRange(assets);
                int sendBytesAssets = 0;

                int skipCRCBlocks = 0;

                while (sendBytesAssets < dataAssets.Count())
                {
                    int toSendBuffLen = dataAssets.Count() - sendBytesAssets;
                    if (toSendBuffLen > (PROTOCOL_FRAME_BUFFER_SIZE - 20))
                    {
                        toSendBuffLen = PROTOCOL_FRAME_BUFFER_SIZE - 20;
                    }

                    // Whenever skipCRCBlocks is 0 the device CRC of the next window is compared
                    // with the local one; a match advances sendBytesAssets past the whole window
                    // without sending it.
                    if (skipCRCBlocks <= 0)
                    {
                        //Check CRC

                        ushort checkLen =(ushort) Math.Min(toSendBuffLen * 30, dataAssets.Count - sendBytesAssets);

                        uint crcNew= await readAssetCRC32((uint)sendBytesAssets, checkLen, mac);
                        uint crcOld= CalculateCRC32(dataAssets.ToArray(),sendBytesAssets, checkLen);
                        if (crcNew==crcOld)
                        {
                            //Abbbort write
                            sendBytesAssets += checkLen;


                            progressLength = dataAssets.Count();
                            sendProgress = sendBytesAssets / progressLength;
                            progressForm.setProgress((ushort)(sendProgress * 100f));

                            continue;
                        }
                        else
                        {
                            // A mismatch sends the next 30 blocks without further CRC requests,
                            // the same countdown as the asset read in readConfig.
                            skipCRCBlocks = 30;
                        }
                    }

                    if (skipCRCBlocks>0)
                    {
                        skipCRCBlocks--;
                    }

                    List<byte> frameDataAssets = new List<byte>();
                    frameDataAssets.AddRange(BitConverter.GetBytes(Convert.ToUInt32(sendBytesAssets)));
                    frameDataAssets.AddRange(dataAssets.GetRange(sendBytesAssets, toSendBuffLen));
                    if (!writeFrame(0x12, frameDataAssets.ToArray(), out errorText, mac))
                    {
                        return (false, errorText);
                    }
                    sendBytesAssets += toSendBuffLen;

                    var resA = await waitForResponse(0xFE, mac, 3000);
                    if (!resA.Item1)
                    {
                        return (false, resA.Item2);
                    }
                    if (resA.Item3.Length != 1)
                    {
                        return (false, "Wrong response data len.");
                    }
                    if (resA.Item3[0] != 0x10)
                    {
                        return (false, "Wrong response data.");
                    }

                    progressLength = dataAssets.Count();
                    sendProgress = sendBytesAssets / progressLength;
                    progressForm.setProgress((ushort)(sendProgress * 100f));

                }

            }


            //Write config
            progressForm.setText("Writing Config...", "Please wait");
            progressForm.setProgress(0);

            List<byte> data = new List<byte>();
            // getBytes fills data by ref; false ends the call before any config block is sent.
            if (!config.getBytes(ref data, out errorText))
            {
                return (false, errorText);
            }
            int sendBytes = 0;
            while (sendBytes < data.Count())
            {
                int toSendBuffLen = data.Count() - sendBytes;
                if (toSendBuffLen > (PROTOCOL_FRAME_BUFFER_SIZE - 20))
                {
                    toSendBuffLen = PROTOCOL_FRAME_BUFFER_SIZE - 20;
                }

                List<byte> frameData = new List<byte>();
                frameData.AddRange(BitConverter.GetBytes(Convert.ToUInt32(sendBytes)));
                frameData.AddRange(data.GetRange(sendBytes, toSendBuffLen));
                if (!writeFrame(0x10, frameData.ToArray(), out errorText, mac))
                {
                    return (false, errorText);
                }
                sendBytes += toSendBuffLen;
                var res2 = await waitForResponse(0xFE, mac, 3000);
                if (!res2.Item1)
                {
                    return (false, res2.Item2);
                }
                if (res2.Item3.Length != 1)
                {
                    return (false, "Wrong response data len.");
                }
                if (res2.Item3[0] != 0x10)
                {
                    return (false, "Wrong response data.");
                }

                progressLength = data.Count();
                sendProgress = sendBytes / progressLength;
                progressForm.setProgress((ushort)(sendProgress * 100f));
            }
            //write commit
            if (!writeFrame(0x1F, new byte[] { }, out errorText, mac))
            {
                return (false, errorText);
            }
            var res3 = await waitForResponse(0xFE, mac, 15000);
            if (!res3.Item1)
            {
                return (false, res3.Item2);
            }
            return (true, "");
        }

        /// <summary>
        /// Polls the shared queue with a 1 ms delay between passes until timeout ms have passed.
        /// Only the oldest queued frame is examined and it is removed in every case: an error frame
        /// (type 0xFF) returns its payload as ASCII text, a frame of another type or from another
        /// MAC fails the call, and otherwise its payload is returned. mac needs at least 4 bytes;
        /// only the first 4 are compared.
        /// </summary>
        private async Task<(bool, string, byte[]?)> waitForResponse(byte type,byte[] mac, int timeout)
        {
            DateTime start = DateTime.Now;

            while ((DateTime.Now-start).TotalMilliseconds < timeout)
            {
                lock (_incomingFrames)
                {
                    foreach (var frame  in _incomingFrames)
                    {

                        if (frame.Type == 0xFF)//Error response
                        {
                            string errString = System.Text.Encoding.ASCII.GetString(frame.Data);
                            // Removing inside foreach works here only because each branch returns
                            // before the enumerator moves on.
                            _incomingFrames.Remove(frame);
                            return (false, errString, null); 
                        }
                        else if (frame.Type != type)
                        {
                            _incomingFrames.Remove(frame);
                            return (false, "Wrong Response" , null);
                        }
                        else if ((frame.MAC[0]!=mac[0])
                            || (frame.MAC[1] != mac[1])
                            || (frame.MAC[2] != mac[2])
                            || (frame.MAC[3] != mac[3]))
                        {
                            _incomingFrames.Remove(frame);
                            return (false, "Wrong Device" , null);
                        }
                        else
                        {
                            _incomingFrames.Remove(frame);
                            return (true,"",frame.Data);
                        }
                    }
                }
                await Task.Delay(1);
            }


            return (false, "Receive Timeout" , null);
        }

        /// <summary>
        /// Builds and sends one frame: FRAME_START, total length as 2 bytes, version 0, MAC, type,
        /// payload, checksum. The length is payload + 12, which counts the MAC as 4 bytes; an empty
        /// payload gives a 12-byte frame with length field 12. The result and errorText come from
        /// Connection.write.
        /// </summary>
        private bool writeFrame(byte type, byte[] data, out string errorText, byte[] mac)
        {
            List<byte> bytes=new List<byte>();
            bytes.AddRange(FRAME_START);
            ushort FrameLen = (ushort)(data.Length + 12);
            bytes.AddRange(BitConverter.GetBytes(FrameLen));//len
            bytes.Add(0x00);//version
            bytes.AddRange(mac);//mac
            bytes.Add(type);//frametype
            bytes.AddRange(data);//databytes
            // Same checksum rule the receive handler verifies: 0xAC plus every preceding byte,
            // wrapping modulo 256.
            byte checksum = 0xAC;
            foreach(byte val in bytes)
            {
                checksum += val;
            }
            bytes.Add(checksum);
            return _connection.write(bytes.ToArray(),out errorText);
        }

        /// <summary>
        /// Returns the fixed text "Idle" without looking at the connection.
        /// </summary>
        public string getConnectionState()
        {
            return "Idle";
        }
    }
}
