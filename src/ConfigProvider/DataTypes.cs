/*
 * Converts configuration records to and from a flat byte stream. Each record type derives from
 * DataMain: getBytes appends a four-byte tag and its fields to a shared list, and setBytes checks
 * that tag and reads the fields back in the same order. The reads go through static readers that
 * all advance one ref position. CAN frame groups and 2D maps can also be exported to and imported
 * from zip files whose single entry starts with a header that is checked for its start bytes,
 * length and version. When a channel or asset is removed, channelCleared and assetRemoved let each
 * record drop or renumber its reference and add a line to a report string, while the
 * Channel_Names_0001 helpers map 1-based channel numbers to names in Program.activeConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace EvriNor.ConfigProvider
{
    public class DataTypes
    {
        /// <summary>
        /// Four-byte tags that open each record in the config byte stream. Every setBytes checks
        /// its own tag before reading any field, so a record read at the wrong position fails with
        /// an error instead of filling fields with misaligned bytes.
        /// </summary>
        private static readonly byte[] TYPE_CHANNEL_NAMES_0001_START = { 0x0A, 0x0A, 0x0A, 0x01 };
        private static readonly byte[] TYPE_GENERAL_PURPOSE_SETTING_0001_START = { 0x0A, 0x0A, 0x0A, 0x02 };
        private static readonly byte[] TYPE_INPUTS_0001_START = { 0x0A, 0x0A, 0x0A, 0x03 };
        private static readonly byte[] TYPE_OUTPUTS_0001_START = { 0x0A, 0x0A, 0x0A, 0x04 };
        private static readonly byte[] TYPE_CANBUS_0001_START = { 0x0A, 0x0A, 0x0A, 0x05 };
        public static readonly byte[] TYPE_FUNCTIONS_0001_START = { 0x0A, 0x0A, 0x0A, 0x06 };
        private static readonly byte[] TYPE_MAP_2D_0001_START = { 0x0A, 0x0A, 0x0A, 0x07 };
        private static readonly byte[] TYPE_SMARTOUTPUT_0001_START = { 0x0A, 0x0A, 0x0A, 0x08 };
        private static readonly byte[] TYPE_DISPLAY_0001_START = { 0x0A, 0x0A, 0x0A, 0x09 };

        /// <summary>
        /// Start markers of the unpacked can.bin and map2d.bin payloads. ImportFrames and ImportMap
        /// return without a message when the first three bytes differ from these.
        /// </summary>
        private static readonly byte[] CANFILE_START = { 0x43, 0x41, 0x4E };
        private static readonly byte[] MAP2DFILE_START = { 0x4D, 0x41, 0x32 };

        /// <summary>
        /// Encodes a string as one length byte followed by one byte per char. Each char is cast to
        /// byte, so only its low eight bits are kept. Null becomes the single zero byte of an empty
        /// string, so it reads back as "". More than 255 chars returns null, because the length
        /// byte cannot hold the size. Example: "Oil" gives the length 3 and then three char bytes,
        /// four bytes in all.
        /// </summary>
        public static byte[] getConfigString(string text)
        {
            if (text == null)
            {
                return new byte[1];
            }
            if (text.Length > 255)
            {
                return null;
            }

            List<byte> retVal = new List<byte>();
            retVal.Add((byte)text.Length);

            for (int i = 0; i < text.Length; i++)
            {
                retVal.Add((byte)text[i]);
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// Inverse of getConfigString: reads the length byte at pos, then that many bytes, widening
        /// each to a char, and leaves pos just past the string. Example: pos 10 holding a length of
        /// 2 reads bytes 11 and 12 and returns with pos at 13. A length of zero gives "" and moves
        /// pos by one.
        /// </summary>
        public static string getStringFromConfig(byte[] data, ref int pos)
        {
            string ret = "";
            byte size = data[pos++];
            for (int i = 0; i < size; i++)
            {
                ret += (char)data[pos];
                pos++;
            }
            return ret;
        }

        /// <summary>
        /// Compares the four bytes at pos with a record tag and moves pos past them only on a
        /// match. On a mismatch pos stays on the tag, and every caller in this class then returns
        /// false with "Wrong setting header".
        /// </summary>
        public static bool checkSettingsHeader(byte[] data, ref int pos, byte[] header)
        {
            if (data[pos] != header[0] || data[pos + 1] != header[1] || data[pos + 2] != header[2] || data[pos + 3] != header[3])
            {
                return false;
            }
            pos += 4;
            return true;
        }

        /// <summary>
        /// Like each getConfig reader below, this returns the value at pos and advances the shared
        /// cursor by the value's width. The reads therefore have to happen in exactly the order in
        /// which the matching getBytes wrote the values.
        /// </summary>
        public static byte getConfigByte(byte[] data, ref int pos)
        {
            byte ret = data[pos];
            pos++;
            return ret;
        }

        /// <summary>
        /// BitConverter uses the machine's byte order both here and in the getBytes methods, so a
        /// value written and read on the same kind of machine comes back unchanged.
        /// </summary>
        public static UInt32 getConfigUint32(byte[] data, ref int pos)
        {
            UInt32 ret = BitConverter.ToUInt32(data, pos);
            pos += 4;
            return ret;
        }

        public static UInt64 getConfigUint64(byte[] data, ref int pos)
        {
            UInt64 ret = BitConverter.ToUInt64(data, pos);
            pos += 8;
            return ret;
        }

        public static UInt16 getConfigUint16(byte[] data, ref int pos)
        {
            UInt16 ret = BitConverter.ToUInt16(data, pos);
            pos += 2;
            return ret;
        }

        public static Int16 getConfigInt16(byte[] data, ref int pos)
        {
            Int16 ret = BitConverter.ToInt16(data, pos);
            pos += 2;
            return ret;
        }

        /// <summary>
        /// Reads a four-byte single. Thresholds, map points, CAN scaling values and display ranges
        /// all come through here.
        /// </summary>
        public static float getConfigFloat(byte[] data, ref int pos)
        {
            float ret = BitConverter.ToSingle(data, pos);
            pos += 4;
            return ret;
        }

        /// <summary>
        /// Base of every config record. The default getBytes and setBytes fail with "Class not
        /// overwritten", so a record type that does not override them can be neither saved nor
        /// loaded. The notification hooks default to false, and getOptions defaults to an empty
        /// list.
        /// </summary>
        public class DataMain
        {
            public virtual bool getBytes(ref List<byte> data, out string errorText)
            {
                errorText = "Class not overwritten";
                return false;
            }

            /// <summary>
            /// Overrides read their record from data at pos and leave pos just past it. They return
            /// false with errorText set when the record's tag does not match.
            /// </summary>
            public virtual bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                errorText = "Class not overwritten";
                return false;
            }

            /// <summary>
            /// Receives a 1-based channel number that has just been cleared. Overrides that hold
            /// that channel reset it to 0 and append a line naming themselves to info, so info
            /// collects every place that was affected.
            /// </summary>
            public virtual bool channelCleared(UInt16 channel, ref string info)
            {
                return false;
            }

            /// <summary>
            /// Receives an asset id that has been removed. Display_0001 overrides this to clear and
            /// renumber its asset ids.
            /// </summary>
            public virtual bool assetRemoved(UInt16 assetId, ref string info)
            {
                return false;
            }

            /// <summary>
            /// Returns choices drawn from the whole config; the base returns none.
            /// </summary>
            public virtual List<string> getOptions(ConfigMain cfg)
            {
                return new List<string>();
            }
        }

        public enum InputsOutputsType : byte
        {
            Digital = 0,
            Analog = 1
        }

        /// <summary>
        /// Output record. Name and OutputType are not part of its bytes. getBytes uses OutputType
        /// to decide what to store for Mode and Invert, and setBytes reads back only what was
        /// stored.
        /// </summary>
        public class Outputs_0001 : DataMain
        {
            public string Name { get; set; }
            public InputsOutputsType OutputType { get; set; }
            public InputsOutputsType Mode { get; set; }
            public byte Convert { get; set; }
            public byte Invert { get; set; }
            public float LowThreshold { get; set; }
            public float HighThreshold { get; set; }
            public UInt16 Channel { get; set; }

            /// <summary>
            /// Reads Mode, Convert, Invert, the two thresholds and Channel in the order getBytes
            /// writes them, 1+1+1+4+4+2 = 13 bytes after the tag. The byte read into Mode is
            /// Digital whenever the output was saved with OutputType Digital.
            /// </summary>
            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_OUTPUTS_0001_START))
                {
                    errorText = "Wrong setting header";
                    return false;
                }

                Mode = (InputsOutputsType)getConfigByte(data, ref pos);
                Convert = getConfigByte(data, ref pos);
                Invert = getConfigByte(data, ref pos);
                LowThreshold = getConfigFloat(data, ref pos);
                HighThreshold = getConfigFloat(data, ref pos);
                Channel = getConfigUint16(data, ref pos);

                errorText = "";
                return true;
            }

            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_OUTPUTS_0001_START);

                // Mode is stored only for analog outputs. A digital output always stores Digital,
                // whatever Mode holds in memory.
                if (OutputType == InputsOutputsType.Analog)
                {
                    data.Add((byte)Mode);
                }
                else
                {
                    data.Add((byte)InputsOutputsType.Digital);
                }
                data.Add(Convert);


                // Invert is kept only when the output or its mode is digital; an analog output in
                // analog mode stores 0 instead. Example: OutputType Analog, Mode Analog and Invert
                // 1 writes 0.
                if (Mode == InputsOutputsType.Digital || OutputType == InputsOutputsType.Digital)
                {
                    data.Add(Invert);
                }
                else
                {
                    data.Add(0);
                }

                data.AddRange(BitConverter.GetBytes(LowThreshold));
                data.AddRange(BitConverter.GetBytes(HighThreshold));
                data.AddRange(BitConverter.GetBytes(Channel));

                errorText = "";
                return true;
            }

            /// <summary>
            /// If this output uses the cleared channel, Channel is set to 0 and the output's name
            /// is added to info. The method returns true whether or not the channel matched.
            /// </summary>
            public override bool channelCleared(UInt16 channel, ref string info)
            {
                if (channel == Channel)
                {
                    Channel = 0;
                    info = info + "\n Output: " + Name;
                }
                return true;
            }
        }

        /// <summary>
        /// Input record. Name and InputType are not part of its bytes; InputType only decides
        /// whether Convert and Invert are stored as they are or as 0.
        /// </summary>
        public class Inputs_0001 : DataMain
        {
            public string Name { get; set; }
            public InputsOutputsType InputType { get; set; }
            public byte Convert { get; set; }
            public byte Invert { get; set; }
            public float LowThreshold { get; set; }
            public float HighThreshold { get; set; }
            public UInt16 Channel { get; set; }

            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_INPUTS_0001_START))
                {
                    errorText = "Wrong setting header";
                    return false;
                }

                // Unlike Outputs_0001, the record has no mode byte, so it is 1+1+4+4+2 = 12 bytes
                // after the tag.
                Convert = getConfigByte(data, ref pos);
                Invert = getConfigByte(data, ref pos);
                LowThreshold = getConfigFloat(data, ref pos);
                HighThreshold = getConfigFloat(data, ref pos);
                Channel = getConfigUint16(data, ref pos);

                errorText = "";
                return true;
            }

            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_INPUTS_0001_START);

                // Convert is kept only for analog inputs; digital inputs store 0.
                if (InputType == InputsOutputsType.Analog)
                {
                    data.Add(Convert);
                }
                else
                {
                    data.Add(0x00);
                }

                // Invert is kept for digital inputs and for analog inputs whose Convert is above
                // 0. Example: an analog input with Convert 0 and Invert 1 stores Invert as 0,
                // while the same input with Convert 2 stores 1.
                if (InputType == InputsOutputsType.Digital || (InputType == InputsOutputsType.Analog && Convert > 0))
                {
                    data.Add(Invert);
                }
                else
                {
                    data.Add(0);
                }
                data.AddRange(BitConverter.GetBytes(LowThreshold));
                data.AddRange(BitConverter.GetBytes(HighThreshold));
                data.AddRange(BitConverter.GetBytes(Channel));

                errorText = "";
                return true;
            }

            /// <summary>
            /// An input keeps its Channel when that channel is cleared; the hook only reports
            /// success.
            /// </summary>
            public override bool channelCleared(UInt16 channel, ref string info)
            {
                return true;
            }
        }

        /// <summary>
        /// One slot of the channel table. The slot's index in
        /// Program.activeConfig.Data.Channel_Names_0001 plus one is the channel number that the
        /// other records store, and 0 means no channel. The static helpers translate between those
        /// numbers and the slot names.
        /// </summary>
        public class Channel_Names_0001 : DataMain
        {
            /// <summary>
            /// The position and page name are stored inside the name string itself, and only when
            /// at least one of them differs from its default.
            /// </summary>
            public short xPos;
            public short yPos;
            public string Name { get; set; }
            public string pageName = "";

            public Channel_Names_0001()
            {
                Name = "";
            }

            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_CHANNEL_NAMES_0001_START))
                {
                    errorText = "Wrong setting header";
                    return false;
                }

                string stored = getStringFromConfig(data, ref pos);
                // A stored string that carries position data splits into exactly four parts. Any
                // other string is taken whole as Name, and pageName, xPos and yPos keep their
                // current values.
                string[] parts = stored.Split('$');

                if (parts.Length == 4)
                {
                    Name = parts[0];
                    pageName = parts[1];
                    // Each position is four hex digits, parsed as unsigned and cast back to short,
                    // so "FFFF" comes back as -1.
                    xPos = (short)Convert.ToUInt16(parts[2], 16);
                    yPos = (short)Convert.ToUInt16(parts[3], 16);
                }
                else
                {
                    Name = stored;
                }

                errorText = "";
                return true;
            }

            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_CHANNEL_NAMES_0001_START);
                string stored = Name;

                // Example: Name "Oil", pageName "P1", xPos 10 and yPos -1 are stored as
                // "Oil$P1$000A$FFFF". When all three extras are at their defaults, only "Oil" is
                // stored.
                if (xPos != 0 || yPos != 0 || pageName.Length > 0)
                {
                    stored = stored + "$" + pageName + "$" + ((UInt16)xPos).ToString("X4") + "$" + ((UInt16)yPos).ToString("X4");
                }
                // Checked here so getConfigString never receives more than 255 chars. The limit
                // counts the appended page and position text as well as Name.
                if (stored.Length > 255)
                {
                    errorText = "Name too long: " + Name;
                    return false;
                }
                data.AddRange(getConfigString(stored));

                errorText = "";
                return true;
            }

            /// <summary>
            /// Blanks the name of one channel, then asks the active config to notify the records.
            /// Channel 0 or a number past the end of the table does nothing and sends no
            /// notification. Example: channel 3 blanks the slot at index 2.
            /// </summary>
            public static void clearChannel(UInt16 channel)
            {
                if (channel == 0)
                {
                    return;
                }
                if (channel - 1 >= Program.activeConfig.Data.Channel_Names_0001.Length)
                {
                    return;
                }

                Program.activeConfig.Data.Channel_Names_0001[channel - 1].Name = "";
                Program.activeConfig.channelCleared(channel);
            }

            /// <summary>
            /// Same as clearChannel for several channels, except that invalid numbers are skipped.
            /// The config is notified once, with the list of numbers actually cleared, and that
            /// list can be empty.
            /// </summary>
            public static void clearChannels(UInt16[] channels)
            {
                List<ushort> names = new List<ushort>();
                foreach (UInt16 channel in channels)
                {
                    if (channel != 0 && channel - 1 < Program.activeConfig.Data.Channel_Names_0001.Length)
                    {
                        names.Add(channel);
                        Program.activeConfig.Data.Channel_Names_0001[channel - 1].Name = "";
                    }
                }


                Program.activeConfig.channelsCleared(names.ToArray());
            }

            /// <summary>
            /// Returns the name of a 1-based channel, or "" for 0 and for numbers past the end of
            /// the table.
            /// </summary>
            public static string getChannelName(UInt16 channel)
            {
                if (channel == 0)
                {
                    return "";
                }
                if (channel - 1 >= Program.activeConfig.Data.Channel_Names_0001.Length)
                {
                    return "";
                }

                string name = Program.activeConfig.Data.Channel_Names_0001[channel - 1].Name;
                if (name.Length == 0)
                {
                    name = "";
                }
                return name;
            }

            /// <summary>
            /// Looks for a case-sensitive exact match and returns the 1-based number of the first
            /// slot with that name. It returns 0 when the name is null, empty or not found. The
            /// empty check has to come first, because unused slots have empty names and the first
            /// of them would otherwise match.
            /// </summary>
            public static UInt16 getChannelByName(string name)
            {
                if (name == null || name.Length == 0)
                {
                    return 0;
                }

                foreach (var channel in Program.activeConfig.Data.Channel_Names_0001)
                {
                    if (channel.Name.Equals(name))
                    {
                        return (ushort)(Array.IndexOf(Program.activeConfig.Data.Channel_Names_0001, channel) + 1);
                    }
                }
                return 0;
            }

            /// <summary>
            /// Renames this slot unless another slot already has the name in any letter case; in
            /// that case a message box is shown. An empty new name is ignored. The return value is
            /// the name the slot holds afterwards, so the caller can display it.
            /// </summary>
            public string renameChannel(string newName)
            {
                foreach (var channel in Program.activeConfig.Data.Channel_Names_0001)
                {
                    if (channel.Name.Equals(newName, StringComparison.OrdinalIgnoreCase) && channel != this)
                    {
                        System.Windows.Forms.MessageBox.Show("Channel name already exist!", "Channel", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        return Name;
                    }
                }

                if (newName.Length == 0)
                {
                    return Name;
                }

                Name = newName;
                return newName;
            }


            /// <summary>
            /// When generated is false, opens the channel picker dialog and returns its choice.
            /// When generated is true, asks for a name in a loop until the input is empty,
            /// unchanged, or not used by any slot in any letter case. An empty input clears
            /// oldChannel and returns 0; an unchanged name returns oldChannel.
            /// </summary>
            public static UInt16 selectChannel(UInt16 oldChannel, bool generated)
            {
                if (generated)
                {
                    string oldName = getChannelName(oldChannel);
                    // Names starting with "tmp." are offered as an empty default, so the user has
                    // to type a real name.
                    if (oldName.StartsWith("tmp."))
                    {
                        oldName = "";
                    }
                    string name;
                    while (true)
                    {
                        name = Microsoft.VisualBasic.Interaction.InputBox("New Channel Name:", "Select Channel", oldName);
                        if (name == null || name.Length == 0)
                        {
                            clearChannel(oldChannel);
                            return 0;
                        }

                        // This test runs after the empty check, so a "tmp." name that was blanked
                        // above can never match here, and any typed name goes on to the duplicate
                        // check.
                        if (name == oldName)
                        {
                            return oldChannel;
                        }

                        bool exists = false;
                        // The search also covers the slot of oldChannel, so typing its current
                        // name in a different letter case is reported as already existing.
                        foreach (var channel in Program.activeConfig.Data.Channel_Names_0001)
                        {
                            if (channel.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            {
                                System.Windows.Forms.MessageBox.Show("Channel name already exist!", "Channel", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            break;
                        }
                    }

                    // An existing channel keeps its number and is only renamed; otherwise the
                    // first slot with an empty name is claimed. Example: with slots 1 and 2 named
                    // and slot 3 empty, the name goes to index 2 and 3 is returned.
                    if (oldChannel > 0)
                    {
                        Program.activeConfig.Data.Channel_Names_0001[oldChannel - 1].Name = name;
                        return oldChannel;
                    }

                    for (int i = 0; i < Program.activeConfig.Data.Channel_Names_0001.Length; i++)
                    {
                        if (Program.activeConfig.Data.Channel_Names_0001[i].Name.Length == 0)
                        {
                            Program.activeConfig.Data.Channel_Names_0001[i].Name = name;
                            return (UInt16)(i + 1);
                        }
                    }

                    // Every slot is named, so no channel is assigned and the method returns 0.
                    System.Windows.Forms.MessageBox.Show("No free channels available!", "Channel", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return 0;
                }
                else
                {
                    using EvriNor.Views.Channel_Names_0001 form = new EvriNor.Views.Channel_Names_0001(oldChannel);
                    // The dialog is disposed by the using declaration, after getSelectedChannel
                    // has read its result.
                    form.ShowDialog();
                    return form.getSelectedChannel();
                }
            }

            public override bool channelCleared(ushort channel, ref string info)
            {
                return true;
            }
        }

        public enum GeneralPurposeSettingsType : byte
        {
            Integer = 0,
            Float = 1,
            String = 2,
            Selection = 16,
        }

        /// <summary>
        /// General-purpose setting record. Only Type, ValueInt, ValueString and ValueFloat go into
        /// its bytes; Name, Min, Max and Selections are neither written nor read by these methods.
        /// </summary>
        public class GeneralPurposeSettings_0001 : DataMain
        {
            public string Name { get; set; }
            public GeneralPurposeSettingsType Type { get; set; }
            public float Max { get; set; }
            public float Min { get; set; }
            public uint ValueInt { get; set; }
            public string ValueString { get; set; }
            public float ValueFloat { get; set; }
            public string Selections { get; set; }

            /// <summary>
            /// Collects the group part of each setting named "group.item", in first-seen order and
            /// without repeats. Example: "Engine.Idle", "Engine.Max" and "Lights" give ["Engine"].
            /// A name with two dots, such as "A.B.C", is ignored.
            /// </summary>
            public override List<string> getOptions(ConfigMain cfg)
            {
                if (cfg.Data.General_Purpose_Settings_0001 == null)
                {
                    return new List<string>();
                }

                List<string> options = new List<string>();
                foreach (GeneralPurposeSettings_0001 setting in cfg.Data.General_Purpose_Settings_0001)
                {
                    string[] parts = setting.Name.Split('.');
                    if (parts.Length == 2)
                    {
                        if (!options.Contains(parts[0]))
                        {
                            options.Add(parts[0]);
                        }
                    }
                }
                return options;
            }

            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_GENERAL_PURPOSE_SETTING_0001_START))
                {
                    errorText = "Wrong setting header";
                    return false;
                }

                // Layout after the tag: a type byte, a four-byte integer, a length-prefixed string
                // and a four-byte float. All three values are stored whatever Type says.
                Type = (GeneralPurposeSettingsType)getConfigByte(data, ref pos);
                ValueInt = getConfigUint32(data, ref pos);
                ValueString = getStringFromConfig(data, ref pos);
                ValueFloat = getConfigFloat(data, ref pos);

                errorText = "";
                return true;
            }

            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_GENERAL_PURPOSE_SETTING_0001_START);

                data.Add((byte)Type);
                data.AddRange(BitConverter.GetBytes(ValueInt));
                // A null ValueString is stored as the one-byte empty string that getConfigString
                // returns for null.
                data.AddRange(getConfigString(ValueString));
                data.AddRange(BitConverter.GetBytes(ValueFloat));

                errorText = "";
                return true;
            }

            public override bool channelCleared(ushort channel, ref string info)
            {
                return true;
            }
        }

        /// <summary>
        /// One signal inside a CAN frame. It has no tag and no serializer of its own; CanFrame_0001
        /// writes and reads its fields. A new channel starts with Size 1, Mask 0xFF and Multiplier
        /// 1 and keeps these values until setBytes overwrites them.
        /// </summary>
        public class RxTxChannel_0001
        {
            public string Name { get; set; }
            public UInt16 Channel { get; set; }
            public byte Offset { get; set; }

            public byte Size { get; set; } = 1;

            public UInt64 Mask { get; set; } = 0xFF;

            public byte Shift { get; set; }
            public float Adder { get; set; }

            public float Multiplier { get; set; } = 1;

            public float Default { get; set; }

        }

        /// <summary>
        /// A CAN frame with its fixed array of channels. NameSpace has the form "bus.frame": an
        /// empty NameSpace marks a free frame that ImportFrames may fill, and the bus part decides
        /// which frames ExportFrames selects.
        /// </summary>
        public class CanFrame_0001
        {
            public string NameSpace { get; set; }
            public byte Send { get; set; }
            public UInt32 CanID { get; set; }
            public byte CanIdExt { get; set; }
            public UInt64 FixedData { get; set; }
            public UInt64 FixedDataMask { get; set; }
            public byte WordSwap { get; set; }
            public UInt16 Frequency { get; set; }
            public UInt16 DiagChannel { get; set; }

            public RxTxChannel_0001[] Channels { get; set; }

            /// <summary>
            /// Returns the part after the first dot: "Engine.Rpm" gives "Rpm", and so does
            /// "Engine.Rpm.X". A namespace with no dot gives "Error NAMESPACE".
            /// </summary>
            public override string ToString()
            {
                string[] parts = NameSpace.Split('.');
                if (parts.Length < 2)
                {
                    return "Error NAMESPACE";
                }
                return parts[1];
            }

            /// <summary>
            /// Frame layout: the length-prefixed NameSpace, then 27 bytes of fixed fields, then
            /// each channel as a length-prefixed name followed by 25 bytes. In the config no
            /// channel count is written, so the reader must already hold a Channels array of the
            /// same length; export adds a count byte so a file can carry any number of channels.
            /// Example: "Bus.Rpm" with two channels named "a" and "b" exports as 8+27+1+2×27 = 90
            /// bytes.
            /// </summary>
            public void getBytes(ref List<byte> data, bool export = false)
            {
                data.AddRange(getConfigString(NameSpace));
                data.Add(Send);
                data.AddRange(BitConverter.GetBytes(CanID));
                data.Add(CanIdExt);
                data.AddRange(BitConverter.GetBytes(FixedData));
                data.AddRange(BitConverter.GetBytes(FixedDataMask));
                data.Add(WordSwap);
                data.AddRange(BitConverter.GetBytes(Frequency));
                data.AddRange(BitConverter.GetBytes(DiagChannel));

                if (export)
                {
                    data.Add((byte)Channels.Length);
                }

                foreach (var channel in Channels)
                {
                    data.AddRange(getConfigString(channel.Name));
                    data.AddRange(BitConverter.GetBytes(channel.Channel));
                    data.Add(channel.Offset);
                    data.Add(channel.Size);
                    data.AddRange(BitConverter.GetBytes(channel.Mask));
                    data.Add(channel.Shift);
                    data.AddRange(BitConverter.GetBytes(channel.Adder));
                    data.AddRange(BitConverter.GetBytes(channel.Multiplier));
                    data.AddRange(BitConverter.GetBytes(channel.Default));
                }
            }

            /// <summary>
            /// Mirror of getBytes. import must match the export flag used when writing, since only
            /// then is there a count byte to read.
            /// </summary>
            public void setBytes(byte[] data, ref int pos, bool import = false)
            {
                NameSpace = getStringFromConfig(data, ref pos);
                Send = getConfigByte(data, ref pos);
                CanID = getConfigUint32(data, ref pos);
                CanIdExt = getConfigByte(data, ref pos);
                FixedData = getConfigUint64(data, ref pos);
                FixedDataMask = getConfigUint64(data, ref pos);
                WordSwap = getConfigByte(data, ref pos);
                Frequency = getConfigUint16(data, ref pos);
                DiagChannel = getConfigUint16(data, ref pos);

                // Without import, the number of channels read is the frame's own channel count,
                // exactly as the config getBytes wrote them.
                int count = Channels.Length;
                if (import)
                {
                    count = getConfigByte(data, ref pos);
                }

                for (int i = 0; i < count; i++)
                {
                    // Channels past the frame's own are read into a spare one and dropped, so the
                    // next frame starts where it should.
                    if (i == Channels.Length)
                    {
                        System.Windows.Forms.MessageBox.Show("More Channels thes Supported", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    var channel = i < Channels.Length ? Channels[i] : new RxTxChannel_0001();

                    channel.Name = getStringFromConfig(data, ref pos);
                    // Imported channels keep their names and scaling, but the stored channel
                    // number is read and dropped, so they start unlinked (0) in the receiving
                    // config.
                    if (import)
                    {
                        channel.Channel = 0;
                        getConfigUint16(data, ref pos);
                    }
                    else
                    {
                        channel.Channel = getConfigUint16(data, ref pos);
                    }

                    channel.Offset = getConfigByte(data, ref pos);
                    channel.Size = getConfigByte(data, ref pos);
                    channel.Mask = getConfigUint64(data, ref pos);
                    channel.Shift = getConfigByte(data, ref pos);
                    channel.Adder = getConfigFloat(data, ref pos);
                    channel.Multiplier = getConfigFloat(data, ref pos);
                    channel.Default = getConfigFloat(data, ref pos);
                }
            }

        }

        /// <summary>
        /// CAN bus record holding a baud byte and a pre-sized array of frames. Loading a config
        /// fills the existing frames in place, while ImportFrames and ExportFrames move groups of
        /// frames through zip files.
        /// </summary>
        public class CanBus_0001 : DataMain
        {
            public string Name { get; set; }
            public byte Baud { get; set; }
            public string Bauds { get; set; }
            public CanFrame_0001[] Frames { get; set; }

            /// <summary>
            /// Lists the bus names in config order.
            /// </summary>
            public override List<string> getOptions(ConfigMain cfg)
            {
                if (cfg.Data.CanBus_0001 == null)
                {
                    return new List<string>();
                }

                List<string> options = new List<string>();
                foreach (CanBus_0001 bus in cfg.Data.CanBus_0001)
                {
                    options.Add(bus.Name);
                }
                return options;
            }

            /// <summary>
            /// Opens a zip that has a can.bin entry and checks the entry's header. The first three
            /// bytes must equal CANFILE_START, the four-byte length at offset 3 must equal the
            /// payload length, and the two-byte version at offset 7 must be 1; export writes bytes
            /// 1 and 0 there, which BitConverter reads as 1 on a little-endian machine. The frame
            /// count is at offset 9 and the frames start at offset 10. Any failed check returns
            /// with no message and no changes.
            /// </summary>
            public void ImportFrames()
            {
                var fileOpenDialog = new System.Windows.Forms.OpenFileDialog()
                {
                    Filter = "DraraTec CAN File|*.swccan",
                };

                if (fileOpenDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                byte[] fileData;
                using (FileStream fs = File.OpenRead(fileOpenDialog.FileName))
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry entry = archive.GetEntry("can.bin");
                    if (entry == null)
                    {
                        return;
                    }
                    using (Stream canStream = entry.Open())
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        canStream.CopyTo(memoryStream);
                        fileData = memoryStream.ToArray();
                    }
                }


                // Ten bytes is the smallest payload the checks can use, since they read offsets 0
                // to 9.
                if (fileData.Length < 10)
                {
                    return;
                }

                if (fileData[0] != CANFILE_START[0] || fileData[1] != CANFILE_START[1] || fileData[2] != CANFILE_START[2])
                {
                    return;
                }
                //Size
                UInt32 size = BitConverter.ToUInt32(fileData, 3);
                // The stored length covers the whole payload, including the header and the four
                // closing bytes that ExportFrames appends.
                if (fileData.Length != size)
                {
                    return;
                }
                //Version
                if (BitConverter.ToUInt16(fileData, 7) != 0x0001)
                {
                    return;
                }
                //count CanIds
                byte count = fileData[9];

                int pos = 10;

                // Each frame from the file goes into the first non-null frame whose NameSpace is
                // empty. setBytes fills that NameSpace from the file, so the next pass finds the
                // next free frame. If no frame is free, a message is shown and the import stops,
                // and frames already imported stay. Example: a count of 3 with two free frames
                // imports two and then reports.
                for (int i = 0; i < count; i++)
                {
                    bool imported = false;
                    foreach (var frame in Frames)
                    {
                        if (frame == null)
                        {
                            continue;
                        }
                        if (frame.NameSpace == null || frame.NameSpace.Length == 0)
                        {
                            frame.setBytes(fileData, ref pos, true);
                            imported = true;
                            break;
                        }
                    }
                    if (!imported)
                    {
                        System.Windows.Forms.MessageBox.Show("No free frame available for import!", "CAN Import", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        return;
                    }
                }
            }

            /// <summary>
            /// Writes every frame whose NameSpace starts with the given bus name and a dot into a
            /// can.bin entry and offers to save it. The header is built with a zero size and count,
            /// the frames are appended in export form, and four 0xFF bytes close the data. The size
            /// at offset 3 and the count at offset 9 are then patched in.
            /// </summary>
            public void ExportFrames(string NameSpace)
            {
                List<byte> data = new List<byte>();

                data.AddRange(CANFILE_START);
                data.AddRange(new byte[4]); //Size
                data.Add(1);    //File Version 0.0-255.0
                data.Add(0);
                data.Add(0); //Count of CanIDs

                byte count = 0;
                foreach (CanFrame_0001 frame in Frames)
                {
                    // The trailing dot keeps bus "Eng" from picking up the frames of bus "Engine".
                    if (frame.NameSpace != null && frame.NameSpace.StartsWith(NameSpace + "."))
                    {
                        frame.getBytes(ref data, true);
                        count++;
                    }
                }
                data.AddRange(new byte[] { 0xff, 0xff, 0xff, 0xff });

                // The size counts the whole payload, which is what ImportFrames compares with the
                // entry length. Example: one 90-byte frame gives 10+90+4 = 104.
                byte[] sizeBytes = BitConverter.GetBytes(Convert.ToUInt32(data.Count));
                data[3] = sizeBytes[0];
                data[4] = sizeBytes[1];
                data[5] = sizeBytes[2];
                data[6] = sizeBytes[3];
                data[9] = count;

                using (var ms = new MemoryStream())
                {
                    // leaveOpen is true so that ms stays usable after the archive is disposed. The
                    // zip in ms is complete only once the archive is disposed, which is why
                    // ms.ToArray is read after this block.
                    using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        var entry = archive.CreateEntry("can.bin");
                        using (Stream entryStream = entry.Open())
                        {
                            entryStream.Write(data.ToArray(), 0, data.Count);
                        }
                    }
                    var fileName = NameSpace + ".swccan";
                    var fileSaveDialog = new System.Windows.Forms.SaveFileDialog()
                    {
                        FileName = fileName,
                        Filter = "DraraTec CAN File|*.swccan",
                    };

                    // Cancelling the save dialog writes nothing and shows no message.
                    if (fileSaveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        File.WriteAllBytes(fileSaveDialog.FileName, ms.ToArray());
                        System.Windows.Forms.MessageBox.Show("File saved!", "CAN Export", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    }
                }
            }

            public override string ToString()
            {
                return Name;
            }

            /// <summary>
            /// Config layout: the tag, the baud byte, then every frame without channel counts.
            /// setBytes needs the same number of frames, and the same channels per frame, to stay
            /// aligned.
            /// </summary>
            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_CANBUS_0001_START);
                data.Add(Baud);

                foreach (CanFrame_0001 frame in Frames)
                {
                    frame.getBytes(ref data);
                }

                errorText = "";
                return true;
            }

            /// <summary>
            /// Reads into the frames and channel arrays that already exist rather than creating new
            /// ones, so their sizes decide how many bytes are consumed.
            /// </summary>
            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_CANBUS_0001_START))
                {
                    errorText = "Wrong setting header";
                    return false;
                }

                Baud = getConfigByte(data, ref pos);

                foreach (CanFrame_0001 frame in Frames)
                {
                    frame.setBytes(data, ref pos);
                }

                errorText = "";
                return true;
            }

            /// <summary>
            /// Only frames with Send above 0 are searched. A matching channel is reset to 0 and
            /// reported with its 1-based row. Example: if the cleared channel sits in the second
            /// slot of frame "Bus.Tx", info gains "CAN: Bus.Tx Row: 2".
            /// </summary>
            public override bool channelCleared(UInt16 channel, ref string info)
            {
                foreach (CanFrame_0001 frame in Frames)
                {
                    if (frame.Send > 0)
                    {
                        int row = 1;
                        foreach (RxTxChannel_0001 chan in frame.Channels)
                        {
                            if (chan.Channel == channel)
                            {
                                chan.Channel = 0;
                                info = info + "\n CAN: " + frame.NameSpace + " Row: " + row.ToString();
                            }
                            row++;
                        }
                    }
                }
                return true;
            }
        }


        /// <summary>
        /// Two-dimensional map with 20 point pairs, plus an input channel number and an output
        /// channel number.
        /// </summary>
        public class Map_2D_0001 : DataMain
        {
            public string Name { get; set; }
            public UInt16 OutputChannel { get; set; }
            public UInt16 InputChannel { get; set; }
            public byte SnapToGrid { get; set; }
            public float[] InputValues { get; set; }
            public float[] OutputValues { get; set; }

            public Map_2D_0001()
            {
                InputValues = new float[20];
                OutputValues = new float[20];
            }

            /// <summary>
            /// Example: Name "Curve", with the output channel named "Boost" and the input channel
            /// named "Rpm", shows "Boost = Curve(Rpm)". An unnamed map shows "-".
            /// </summary>
            public override string ToString()
            {
                if (Name == null || Name.Length == 0)
                {
                    return "-";
                }
                else
                {
                    return Channel_Names_0001.getChannelName(OutputChannel) + " = " + Name + "(" + Channel_Names_0001.getChannelName(InputChannel) + ")";
                }
            }

            /// <summary>
            /// Config layout: the tag, the name, InputChannel, OutputChannel, the snap byte, then
            /// the 20 input values followed by the 20 output values as two blocks. The export file
            /// instead interleaves the values in pairs.
            /// </summary>
            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_MAP_2D_0001_START);
                data.AddRange(getConfigString(Name));
                data.AddRange(BitConverter.GetBytes(InputChannel));
                data.AddRange(BitConverter.GetBytes(OutputChannel));
                data.Add(SnapToGrid);
                foreach (float val in InputValues)
                {
                    data.AddRange(BitConverter.GetBytes(val));
                }
                foreach (float val in OutputValues)
                {
                    data.AddRange(BitConverter.GetBytes(val));
                }

                errorText = "";
                return true;
            }

            /// <summary>
            /// Loads a map from a zip with a map2d.bin entry, using the same header checks as
            /// ImportFrames, and returns silently when any check fails. It sets only Name,
            /// SnapToGrid and the point pairs; the channel numbers are left as they are.
            /// </summary>
            public void ImportMap()
            {
                var fileOpenDialog = new System.Windows.Forms.OpenFileDialog()
                {
                    Filter = "DraraTec 2D MAP File|*.swcma2d",
                };

                if (fileOpenDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                byte[] fileData;
                using (FileStream fs = File.OpenRead(fileOpenDialog.FileName))
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry entry = archive.GetEntry("map2d.bin");
                    if (entry == null)
                    {
                        return;
                    }
                    using (Stream entryStream = entry.Open())
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        entryStream.CopyTo(memoryStream);
                        fileData = memoryStream.ToArray();
                    }
                }


                if (fileData.Length < 10)
                {
                    return;
                }

                if (fileData[0] != MAP2DFILE_START[0] || fileData[1] != MAP2DFILE_START[1] || fileData[2] != MAP2DFILE_START[2])
                {
                    return;
                }
                //Size
                UInt32 size = BitConverter.ToUInt32(fileData, 3);
                if (fileData.Length != size)
                {
                    return;
                }
                //Version
                if (BitConverter.ToUInt16(fileData, 7) != 0x0001)
                {
                    return;
                }
                //count Values
                byte count = fileData[9];

                int pos = 10;
                Name = getStringFromConfig(fileData, ref pos);
                SnapToGrid = getConfigByte(fileData, ref pos);

                int skippedCount = 0;

                // Each pair is read as input, then output. Pairs past the 20 slots are still read
                // so that pos stays in step, and they are counted and reported. A count below 20
                // leaves the remaining slots with their previous values. Example: a count of 23
                // fills 20 slots and reports 3 skipped.
                for (int i = 0; i < count; i++)
                {
                    if (i >= InputValues.Length)
                    {
                        skippedCount++;
                        getConfigFloat(fileData, ref pos);
                        getConfigFloat(fileData, ref pos);
                        continue;
                    }
                    InputValues[i] = getConfigFloat(fileData, ref pos);
                    OutputValues[i] = getConfigFloat(fileData, ref pos);
                }

                if (skippedCount > 0)
                {
                    System.Windows.Forms.MessageBox.Show("Skipped " + skippedCount.ToString() + " values, because the map is full!", "MAP Import", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
            }

            /// <summary>
            /// Writes all 20 pairs, so the count byte is always 20. Size example: the name "Boost"
            /// gives 10 header + 6 name + 1 snap + 160 values + 4 closing = 181 bytes.
            /// </summary>
            public void ExportMap()
            {
                List<byte> data = new List<byte>();

                data.AddRange(MAP2DFILE_START);
                data.AddRange(new byte[4]); //Size
                data.Add(1);    //File Version 0.0-255.0
                data.Add(0);
                data.Add(0); //Count of Values

                byte count = 0;

                data.AddRange(getConfigString(Name));
                data.Add(SnapToGrid);

                for (int i = 0; i < InputValues.Length; i++)
                {
                    data.AddRange(BitConverter.GetBytes(InputValues[i]));
                    data.AddRange(BitConverter.GetBytes(OutputValues[i]));
                    count++;
                }
                data.AddRange(new byte[] { 0xff, 0xff, 0xff, 0xff });

                byte[] sizeBytes = BitConverter.GetBytes(Convert.ToUInt32(data.Count));
                data[3] = sizeBytes[0];
                data[4] = sizeBytes[1];
                data[5] = sizeBytes[2];
                data[6] = sizeBytes[3];
                data[9] = count;

                using (var ms = new MemoryStream())
                {
                    using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        var entry = archive.CreateEntry("map2d.bin");
                        using (Stream entryStream = entry.Open())
                        {
                            entryStream.Write(data.ToArray(), 0, data.Count);
                        }
                    }
                    // The suggested file name is taken directly from Name.
                    var fileName = Name + ".swcma2d";
                    var fileSaveDialog = new System.Windows.Forms.SaveFileDialog()
                    {
                        FileName = fileName,
                        Filter = "DraraTec 2D Map File|*.swcma2d",
                    };

                    if (fileSaveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        File.WriteAllBytes(fileSaveDialog.FileName, ms.ToArray());
                        System.Windows.Forms.MessageBox.Show("File saved!", "MAP Export", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    }
                }
            }

            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_MAP_2D_0001_START))
                {
                    errorText = "Wrong setting header";
                    return false;
                }

                Name = getStringFromConfig(data, ref pos);
                InputChannel = getConfigUint16(data, ref pos);
                OutputChannel = getConfigUint16(data, ref pos);
                SnapToGrid = getConfigByte(data, ref pos);

                // Reads exactly 20 values of each kind, matching the array sizes set by the
                // constructor and the 20 written by getBytes.
                for (int i = 0; i < 20; i++)
                {
                    InputValues[i] = getConfigFloat(data, ref pos);
                }
                for (int i = 0; i < 20; i++)
                {
                    OutputValues[i] = getConfigFloat(data, ref pos);
                }

                errorText = "";
                return true;
            }

            /// <summary>
            /// Only InputChannel is compared; OutputChannel keeps its number when that channel is
            /// cleared.
            /// </summary>
            public override bool channelCleared(UInt16 channel, ref string info)
            {
                if (InputChannel == channel)
                {
                    InputChannel = 0;
                    info = info + "\nMap 2D: " + Name;
                }
                return true;
            }
        }

        /// <summary>
        /// Output record with current settings. Its bytes match Outputs_0001 with SetCurrent,
        /// Retrys, CurrentChannel and StateChannel appended. Name, OutputType and MaxCurrent are
        /// not part of its bytes.
        /// </summary>
        public class SmartOutputs_0001 : DataMain
        {
            public string Name { get; set; }
            public InputsOutputsType OutputType { get; set; }
            public InputsOutputsType Mode { get; set; }
            public byte Convert { get; set; }
            public byte Invert { get; set; }
            public float LowThreshold { get; set; }
            public float HighThreshold { get; set; }
            public UInt16 Channel { get; set; }
            public float MaxCurrent { get; set; }
            public float SetCurrent { get; set; }
            public byte Retrys { get; set; }
            public UInt16 CurrentChannel { get; set; }
            public UInt16 StateChannel { get; set; }

            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_SMARTOUTPUT_0001_START))
                {
                    errorText = "Wrong setting header";
                    return false;
                }

                // The same leading 13 bytes as Outputs_0001, then 4+1+2+2 more, for 22 bytes after
                // the tag.
                Mode = (InputsOutputsType)getConfigByte(data, ref pos);
                Convert = getConfigByte(data, ref pos);
                Invert = getConfigByte(data, ref pos);
                LowThreshold = getConfigFloat(data, ref pos);
                HighThreshold = getConfigFloat(data, ref pos);
                Channel = getConfigUint16(data, ref pos);
                SetCurrent = getConfigFloat(data, ref pos);
                Retrys = getConfigByte(data, ref pos);
                CurrentChannel = getConfigUint16(data, ref pos);
                StateChannel = getConfigUint16(data, ref pos);

                errorText = "";
                return true;
            }

            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_SMARTOUTPUT_0001_START);

                // As in Outputs_0001, a digital output always stores Digital for Mode, and an
                // analog output in analog mode stores 0 for Invert.
                if (OutputType == InputsOutputsType.Analog)
                {
                    data.Add((byte)Mode);
                }
                else
                {
                    data.Add((byte)InputsOutputsType.Digital);
                }
                data.Add(Convert);


                if (Mode == InputsOutputsType.Digital || OutputType == InputsOutputsType.Digital)
                {
                    data.Add(Invert);
                }
                else
                {
                    data.Add(0);
                }

                data.AddRange(BitConverter.GetBytes(LowThreshold));
                data.AddRange(BitConverter.GetBytes(HighThreshold));
                data.AddRange(BitConverter.GetBytes(Channel));
                data.AddRange(BitConverter.GetBytes(SetCurrent));
                data.Add(Retrys);
                data.AddRange(BitConverter.GetBytes(CurrentChannel));
                data.AddRange(BitConverter.GetBytes(StateChannel));

                errorText = "";
                return true;
            }

            /// <summary>
            /// Only Channel is compared; CurrentChannel and StateChannel keep their numbers when
            /// the channel is cleared.
            /// </summary>
            public override bool channelCleared(UInt16 channel, ref string info)
            {
                if (channel == Channel)
                {
                    Channel = 0;
                    info = info + "\n Output: " + Name;
                }
                return true;
            }
        }

        public enum DisplayElementType : byte
        {
            None = 0,
            Image = 1,
            CroopArea = 2,
            Text = 3,
            Button = 4,
        }

        /// <summary>
        /// One element on a display page. A single record layout serves every element type, and
        /// fields that a type does not use are still written and read.
        /// </summary>
        public class Display_0001 : DataMain
        {
            public byte PageId { get; set; }
            public DisplayElementType Type { get; set; }
            public byte SubType { get; set; }
            public UInt16 Xpos { get; set; }
            public UInt16 Ypos { get; set; }
            public UInt16 Width { get; set; }
            public UInt16 Height { get; set; }

            public UInt16 Length { get; set; }
            public UInt16 OuterDiameter { get; set; }
            public UInt16 InnerDiameter { get; set; }

            public byte Alignment { get; set; }
            public byte Direction { get; set; }

            public Int16 StartAngle { get; set; }
            public Int16 EndAngle { get; set; }

            public UInt16 PrimaryAssetId { get; set; }
            public UInt16 SecondaryAssetId { get; set; }

            public UInt32 PrimaryColor { get; set; }
            public UInt32 SecondaryColor { get; set; }

            public float MinValue { get; set; }
            public float MaxValue { get; set; }
            public string Text { get; set; }
            public byte DecimalPlaces { get; set; }
            public UInt16 Channel { get; set; }

            /// <summary>
            /// Defaults for a new element. PrimaryColor starts with all bits set and SecondaryColor
            /// with none.
            /// </summary>
            public Display_0001()
            {
                Text = "Value: #C";
                DecimalPlaces = 1;
                //Reset to defoult
                Width = 100;
                Height = 50;
                MinValue = 0;
                MaxValue = 100;
                StartAngle = -90;
                EndAngle = 90;
                OuterDiameter = 100;
                InnerDiameter = 50;
                PrimaryColor = 0xFFFFFFFF;
                SecondaryColor = 0x00000000;
            }
            /// <summary>
            /// Clears any id equal to the removed asset and reports the element's page, then lowers
            /// any id above it by one. Example: removing asset 3 turns Primary 3 into 0 and
            /// Secondary 5 into 4, and leaves Primary 2 alone. The equality test runs first, so an
            /// id just cleared to 0 is not lowered.
            /// </summary>
            public override bool assetRemoved(ushort assetId, ref string info)
            {
                if (PrimaryAssetId == assetId)
                {
                    PrimaryAssetId = 0;
                    info = info + "\n Display Element on Page: " + PageId.ToString();
                }
                if (PrimaryAssetId > assetId)
                {
                    PrimaryAssetId--;
                }
                if (SecondaryAssetId == assetId)
                {
                    SecondaryAssetId = 0;
                    info = info + "\n Display Element on Page: " + PageId.ToString();
                }
                if (SecondaryAssetId > assetId)
                {
                    SecondaryAssetId--;
                }
                return true;
            }

            /// <summary>
            /// Layout after the tag: PageId, Type, SubType, seven UInt16 geometry fields, two
            /// bytes, two Int16 angles, two UInt16 asset ids, two UInt32 colours, two floats, the
            /// text, DecimalPlaces, Channel and 32 reserved bytes. With the default text "Value:
            /// #C" the record is 92 bytes.
            /// </summary>
            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_DISPLAY_0001_START))
                {
                    errorText = "Wrong setting header";
                    return false;
                }
                PageId = getConfigByte(data, ref pos);
                Type = (DisplayElementType)getConfigByte(data, ref pos);
                SubType = getConfigByte(data, ref pos);
                Xpos = getConfigUint16(data, ref pos);
                Ypos = getConfigUint16(data, ref pos);
                Width = getConfigUint16(data, ref pos);
                Height = getConfigUint16(data, ref pos);

                Length = getConfigUint16(data, ref pos);
                OuterDiameter = getConfigUint16(data, ref pos);
                InnerDiameter = getConfigUint16(data, ref pos);

                Alignment = getConfigByte(data, ref pos);
                Direction = getConfigByte(data, ref pos);

                StartAngle = getConfigInt16(data, ref pos);
                EndAngle = getConfigInt16(data, ref pos);

                PrimaryAssetId = getConfigUint16(data, ref pos);
                SecondaryAssetId = getConfigUint16(data, ref pos);

                PrimaryColor = getConfigUint32(data, ref pos);
                SecondaryColor = getConfigUint32(data, ref pos);

                MinValue = getConfigFloat(data, ref pos);
                MaxValue = getConfigFloat(data, ref pos);
                Text = getStringFromConfig(data, ref pos);
                DecimalPlaces = getConfigByte(data, ref pos);
                Channel = getConfigUint16(data, ref pos);
                // Skips the 32 zero bytes that getBytes writes, so the next record is read from
                // the right position.
                pos += 32; //Reserve
                errorText = "";
                return true;
            }

            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_DISPLAY_0001_START);
                data.Add(PageId);
                data.Add((byte)Type);
                data.Add(SubType);
                data.AddRange(BitConverter.GetBytes(Xpos));
                data.AddRange(BitConverter.GetBytes(Ypos));
                data.AddRange(BitConverter.GetBytes(Width));
                data.AddRange(BitConverter.GetBytes(Height));

                data.AddRange(BitConverter.GetBytes(Length));
                data.AddRange(BitConverter.GetBytes(OuterDiameter));
                data.AddRange(BitConverter.GetBytes(InnerDiameter));

                data.Add(Alignment);
                data.Add(Direction);

                data.AddRange(BitConverter.GetBytes(StartAngle));
                data.AddRange(BitConverter.GetBytes(EndAngle));

                data.AddRange(BitConverter.GetBytes(PrimaryAssetId));
                data.AddRange(BitConverter.GetBytes(SecondaryAssetId));

                data.AddRange(BitConverter.GetBytes(PrimaryColor));
                data.AddRange(BitConverter.GetBytes(SecondaryColor));

                data.AddRange(BitConverter.GetBytes(MinValue));
                data.AddRange(BitConverter.GetBytes(MaxValue));
                data.AddRange(getConfigString(Text));
                data.Add(DecimalPlaces);
                data.AddRange(BitConverter.GetBytes(Channel));

                data.AddRange(new byte[32]); //Reserve
                errorText = "";
                return true;
            }

            /// <summary>
            /// ToString runs before Channel is reset, so a crop-area element is described using the
            /// channel it held.
            /// </summary>
            public override bool channelCleared(UInt16 channel, ref string info)
            {
                if (channel == Channel)
                {
                    info = info + "\n Display: " + ToString();
                    Channel = 0;
                }
                return true;
            }

            /// <summary>
            /// An Image element whose primary asset is found shows the asset name; an Image whose
            /// lookup returns null falls through and shows "Image". Types that have no case here
            /// return their enum name.
            /// </summary>
            public override string ToString()
            {
                if (Type == DisplayElementType.Image)
                {
                    AssetStruct asset = AssetStruct.getAssetById(PrimaryAssetId);
                    if (asset != null)
                    {
                        return "Image: " + asset.Name;
                    }
                }
                if (Type == DisplayElementType.CroopArea)
                {
                    return "Croop Area " + Channel_Names_0001.getChannelName(Channel);
                }
                if (Type == DisplayElementType.Text)
                {
                    return "Text: " + Text;
                }
                return Type.ToString();
            }
        }
    }
}
