using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace EvriNor.ConfigProvider
{
    public class ConfigMain
    {
        public class ConfigSaveFile
        {
            public string ConfigName { get; set; }
            public UInt16 ConfigVersion { get; set; }
            public ConfigDataStruct Data { get; set; }
        }
        /// <summary>
        /// Every property here whose element type derives from DataTypes.DataMain becomes part of
        /// the binary config through getAllDataInstances. Adding one changes the file format.
        /// </summary>
        public class ConfigDataStruct
        {
            public DataTypes.Channel_Names_0001[]? Channel_Names_0001 { get; set; }
            public DataTypes.GeneralPurposeSettings_0001[]? General_Purpose_Settings_0001 { get; set; }
            public DataTypes.Inputs_0001[]? Inputs_0001 { get; set; }
            public DataTypes.Outputs_0001[]? Outputs_0001 { get; set; }
            public DataTypes.CanBus_0001[]? CanBus_0001 { get; set; }
            public FunctionTypes.FunctionTypeMain_0001[]? Functions_0001 { get; set; }
            public DataTypes.Map_2D_0001[]? Map_2D_0001 { get; set; }
            public DataTypes.SmartOutputs_0001[]? SmartOutputs_0001 { get; set; }
            public DataTypes.Display_0001[]? Display_0001 { get; set; }
        }
        public ConfigDataStruct Data = new ConfigDataStruct();
        public List<AssetStruct> Assets = new List<AssetStruct>();

        private static readonly byte[] CONFIG_START = { (byte)'S', (byte)'W', (byte)'C' };

        public UInt16 Target_DRARATEC_OS_VERSION = 0;

        public ConfigMain Clone()
        {
            var options = new JsonSerializerOptions
            {
                IncludeFields = true,
                ReferenceHandler = ReferenceHandler.IgnoreCycles,
            };

            // IncludeFields is needed because Data, Assets and Target_DRARATEC_OS_VERSION are
            // fields, not properties. IgnoreCycles writes null where a reference would loop.
            string serialized = JsonSerializer.Serialize(this, options);

            // Deserialized as this device's own class, so its overrides (name, version) stay.
            return (ConfigMain)JsonSerializer.Deserialize(serialized, GetType(), options)!;
        }

        public bool HasChanged(ConfigMain other)
        {
            // A missing reference configuration counts as changed.
            if(other == null)
            {
                return true;
            }
            var options = new JsonSerializerOptions
            {
                WriteIndented = false,
                IncludeFields = true,
                ReferenceHandler = ReferenceHandler.IgnoreCycles
            };
            // Equal state serializes to identical text, so a plain string comparison detects any
            // change in fields or properties.
            string original = JsonSerializer.Serialize(this, options);
            string otherJson = JsonSerializer.Serialize(other, options);
            return original != otherJson;
        }

        public bool hasPassword()
        {
            if(Data.Functions_0001 == null)
                return false;
            if(Data.Functions_0001.Length == 0)
                return false;

            for(int i=0; i<Data.Functions_0001.Length; i++)
            {
                // This is an exact type match, so types derived from Function_ConfigPass_0001 are
                // not counted.
                if (Data.Functions_0001[i].GetType() == typeof(FunctionTypes.Function_ConfigPass_0001))
                {
                    return true;
                }
            }
            return false;
        }

        public bool checkPassword(string Password)
        {
            // With no ConfigPass function there is no password, so any input passes. Only the
            // first ConfigPass found is compared.
            if(Data.Functions_0001 == null)
                return true;
            if(Data.Functions_0001.Length == 0)
                return true;

            for (int i = 0; i < Data.Functions_0001.Length; i++)
            {
                if (Data.Functions_0001[i].GetType() == typeof(FunctionTypes.Function_ConfigPass_0001))
                {
                    // The password is stored as raw ASCII bytes in the bit patterns of the eight
                    // input floats: 8 × 4 = 32 bytes. Trailing NUL padding is trimmed, so a
                    // shorter password compares equal.
                    float[] ints = new float[8];
                    byte[] bytes = new byte[32];
                    for(int j=0; j<8; j++)
                    {
                        ints[j] = Data.Functions_0001[i].Inputs[j].Value;
                    }

                    Buffer.BlockCopy(ints, 0, bytes, 0, 32);
                    string pw = System.Text.Encoding.ASCII.GetString(bytes).TrimEnd('\0');

                    if(pw == Password)
                    {
                        return true;
                    }
                    return false;
                }
            }
            return true;
        }

        public bool setPassword(string password)
        {
            // The buffer holds 32 bytes. A longer string would overrun it in GetBytes. Characters
            // outside ASCII are encoded as '?'.
            if(password.Length > 32)
            {
                return false;
            }

            if(Data.Functions_0001 == null)
                return false;
            if(Data.Functions_0001.Length == 0)
                return false;

            float[] ints = new float[8];
            byte[] bytes = new byte[32];
            System.Text.Encoding.ASCII.GetBytes(password, 0, password.Length, bytes, 0);
            Buffer.BlockCopy(bytes, 0, ints, 0, 32);

            //Removing empty config pass
            for (int i = 0; i < Data.Functions_0001.Length; i++)
            {
                if (Data.Functions_0001[i].GetType() == typeof(FunctionTypes.Function_ConfigPass_0001))
                {
                    FunctionTypes.FunctionTypeMain_0001 type = (FunctionTypes.FunctionTypeMain_0001)Activator.CreateInstance(Type.GetType("EvriNor.ConfigProvider.FunctionTypes+FunctionTypeMain_0001")!)!;
                    Data.Functions_0001[i] = type;
                }
            }


            // An empty password means the existing pass is only removed.
            if(password.Length == 0)
            {
                return true;
            }
            // The new pass takes the first blank base-type slot. Without one, false is returned
            // and nothing new is stored.
            for(int i=0; i<Data.Functions_0001.Length; i++)
            {
                if (Data.Functions_0001[i].GetType() == typeof(FunctionTypes.FunctionTypeMain_0001))
                {
                    var type = Type.GetType("EvriNor.ConfigProvider.FunctionTypes+" + "Function_ConfigPass_0001");
                    if (type == null)
                    {
                        return false;
                    }

                    FunctionTypes.FunctionTypeMain_0001 temp = (FunctionTypes.FunctionTypeMain_0001)Activator.CreateInstance(type)!;
                    for(int j=0; j<8; j++)
                    {
                        temp!.Inputs[j].Value = ints[j];
                    }
                    Data.Functions_0001[i] = temp;
                    return true;
                }
            }
            return false;
        }
        public virtual bool hasNVRAM()
        {
            return false;
        }

        public virtual bool hasRTC()
        {
            return false;
        }

        public virtual int getMaxAssetSize()
        {
            return 0;
        }

        public virtual (int Width, int Height) getDisplaySize()
        {
            return (0, 0);
        }

        /// <summary>
        /// These defaults go into the saved header. Device classes override them, or
        /// getConfigByName cannot find the class again on load.
        /// </summary>
        public virtual string getName()
        {
            return "ERROR";
        }
        public virtual UInt16 getVersion()
        {
            return 0;
        }

        private struct InstanceStruct
        {
            public DataTypes.DataMain Instance;
            public string Name;
        }
        /// <summary>
        /// getBytes and setBytes both walk this list, so the binary layout follows the order in
        /// which reflection returns the ConfigDataStruct properties. Writing and reading must see
        /// the same order. Null array elements are skipped, so they take no slot in the stream.
        /// </summary>
        private InstanceStruct[] getAllDataInstances()
        {
            List<InstanceStruct> instances = new List<InstanceStruct>();
            var properties = typeof(ConfigDataStruct).GetProperties();
            foreach (var prop in properties)
            {
                var value = prop.GetValue(Data);
                if (value != null)
                {
                    var array = prop.PropertyType.IsArray
                        ? (Array?)value
                        : null;
                    //Array
                    if (array != null)
                    {
                        if (typeof(DataTypes.DataMain).IsAssignableFrom(prop.PropertyType.GetElementType()))
                        {
                            foreach (DataTypes.DataMain? instance in array)
                            {
                                if (instance != null)
                                {
                                    // The property name is kept only to prefix error texts.
                                    instances.Add(new InstanceStruct() { Instance = instance, Name = prop.Name });
                                }
                            }
                        }
                    }
                    //Single
                    else
                    {
                        if (typeof(DataTypes.DataMain).IsAssignableFrom(prop.PropertyType))
                        {
                            DataTypes.DataMain? instance = (DataTypes.DataMain?)value;
                            if (instance != null)
                            {
                                instances.Add(new InstanceStruct() { Instance = instance, Name = prop.Name });
                            }
                        }
                    }
                }
            }
            return instances.ToArray();
        }

        public bool channelsCleared(UInt16[] channels)
        {
            string cleared = "";
            // Each instance is notified once per channel. Texts from all instances accumulate in
            // cleared, and the message appears only if something was actually cleared.
            foreach (var instance in getAllDataInstances())
            {
                foreach (UInt16 channel in channels)
                {
                    instance.Instance.channelCleared(channel, ref cleared);
                }
            }
            if (cleared.Length > 0)
            {
                MessageBox.Show("Cleared: " + cleared, "Channel cleared", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // This always returns true. The result carries no information about what was cleared.
            return true;
        }

        public bool assetRemoved(UInt16 assetId)
        {
            string cleared = "";
            foreach (var instance in getAllDataInstances())
            {
                instance.Instance.assetRemoved(assetId, ref cleared);
            }
            if (cleared.Length > 0)
            {
                MessageBox.Show("Cleared: " + cleared, "Asset Removed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }

        public bool channelCleared(UInt16 channel)
        {
            string cleared = "";
            foreach (var instance in getAllDataInstances())
            {
                instance.Instance.channelCleared(channel, ref cleared);
            }
            if (cleared.Length > 0)
            {
                MessageBox.Show("Cleared: " + cleared, "Channel cleared", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }

        public bool setBytes(byte[] bytes, ConfigMain config, out string errorText, int startPos)
        {
            int pos = startPos;
            int j = 0;
            foreach (var instance in getAllDataInstances())
            {
                // j counts the non-null instances handed over so far. It is not a position in any
                // single array.
                if (!instance.Instance.setBytes(bytes, ref pos, out errorText, config, j))
                {
                    errorText = instance.Name + ":\n" + errorText;
                    return false;
                }
                j++;
            }
            // Every instance must consume exactly its own bytes, or the terminator check fails.
            if(DataTypes.getConfigUint32(bytes, ref pos) != UInt32.MaxValue)
            {
                errorText = "Check fault";
                return false;
            }
            errorText = "";
            return true;
        }

        public UInt32 getChecksum()
        {
            List<byte> data = new List<byte>();
            // getBytes sorts Functions_0001 in place, so computing a checksum also reorders the
            // functions.
            if(!getBytes(ref data, out _))
            {
                // UInt32.MaxValue is returned when the image cannot be built.
                return UInt32.MaxValue;
            }


            byte[] dat = data.ToArray();
            UInt32 sum = 0;
            UInt32 length = (UInt32)dat.Length;
            UInt32 p = 0;
            while(length > 0)
            {
                UInt32 chunk = (length > 2000) ? 2000U : length;
                // Each chunk of at most 2000 bytes gets its own CRC32, folded in by shifting the
                // running sum left one bit and XORing. A 4500-byte image gives chunks of 2000,
                // 2000 and 500, so three CRCs are combined.
                sum = (sum << 1) ^ Program.deviceProtocol.CalculateCRC32(dat, (int)p, (int)chunk);
                p += chunk;
                length -= chunk;
            }
            return sum;
        }

        public bool getBytes(ref List<byte> data, out string errorText)
        {
            data = new List<byte>();
            if (Data.Functions_0001 != null && Data.Functions_0001.Length > 0)
            {
                // Sorting happens before anything is written, so the stored order and the checksum
                // depend on the sorted order, not on the edit order.
                FunctionTypes.FunctionTypeMain_0001.sortFunctions(Data.Functions_0001!);
            }
            // Header layout: "SWC" at 0..2, total size at 3..6, version at 7..8, then the name.
            // loadFromBytes reads the name length from byte 9 and the name from byte 10.
            data.AddRange(CONFIG_START);
            // This is a placeholder for the total size, which is patched at offsets 3..6 once the
            // full length is known.
            byte[] dummySize = { 0, 0, 0, 0 };
            data.AddRange(dummySize);
            data.AddRange(BitConverter.GetBytes(getVersion()));
            data.AddRange(DataTypes.getConfigString(getName()));

            foreach (var instance in getAllDataInstances())
            {
                if (instance.Instance != null)
                {
                    if(!instance.Instance.getBytes(ref data, out errorText))
                    {
                        errorText = instance.Name + ":\n" + errorText;
                        return false;
                    }
                }
            }

            // This terminator is what setBytes checks for as UInt32.MaxValue after the last
            // instance.
            data.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });

            // The size covers the whole image, header and terminator included. loadFromBytes
            // requires it to equal the buffer length exactly.
            byte[] len = BitConverter.GetBytes(Convert.ToUInt32(data.Count));
            data[3] = len[0];
            data[4] = len[1];
            data[5] = len[2];
            data[6] = len[3];
            errorText = "";
            return true;
        }


/*****************************************************************************************
 * Loaders / Savers 
 *****************************************************************************************/

        public static (ConfigMain? config, bool success, string errorText) loadFromBytes(byte[] data)
        {
            // 10 bytes is the smallest header: 3 magic, 4 size, 2 version, 1 name length.
            if (data.Length < 10)
            {
                return (null, false, "Config to Short");
            }

            if (data[0] != CONFIG_START[0] || data[1] != CONFIG_START[1] || data[2] != CONFIG_START[2])
            {
                return (null, false, "Header fault!");
            }
            UInt32 configSize = BitConverter.ToUInt32(data, 3);
            if (data.Length != configSize)
            {
                return (null, false, "Length doesent Match!");
            }

            UInt16 configVer = BitConverter.ToUInt16(data, 7);
            byte configNameLength = data[9];

            // The lookup key is the header name plus the version as four uppercase hex digits.
            // Version 0x0102 gives "<name> Ver: 0102", so a file reloads only if getName() and
            // getVersion() match a device class name such as <name>_0102.
            ConfigMain? newConfig = getConfigByName(System.Text.Encoding.ASCII.GetString(data, 10, configNameLength) + " Ver: " + configVer.ToString("X4"));
            if (newConfig == null)
            {
                return (null, false, "Device not compatible, check for new version.");
            }
            string errorText;
            // Reading starts right after the name, at offset 10 + name length.
            if (!newConfig.setBytes(data, newConfig, out errorText, configNameLength + 10))
            {
                return (null, false, errorText);
            }

            return (newConfig, true, "");
        }

        public static (ConfigMain? config, bool success, string errorText) loadFromFile(string path)
        {
            // This is a plain suffix check, case-insensitive, on the path string.
            if (!path.EndsWith("swc", StringComparison.OrdinalIgnoreCase))
            {
                return (null, false, "Wrong filetype");
            }

            using (var fs = File.OpenRead(path))
            {
                byte[] config;
                byte[]? assets;
                using (var archive = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // config.bin is required. Without it, loading fails before any parsing.
                    var entry = archive.GetEntry("config.bin");
                    if(entry != null)
                    {
                        using (var es = entry.Open())
                        using (var ms = new MemoryStream())
                        {
                            es.CopyTo(ms);
                            config = ms.ToArray();
                        }
                    }
                    else
                    {
                        return (null, false, "Error reading config.bin");
                    }

                    var entryAssets = archive.GetEntry("assets.bin");
                    if (entryAssets != null)
                    {
                        using (var es = entryAssets.Open())
                        using (var ms = new MemoryStream())
                        {
                            es.CopyTo(ms);
                            assets = ms.ToArray();
                        }
                    }
                    else
                    {
                        assets = null;
                    }
                }
                (ConfigMain? newConfig, bool success, string errorText) returnValue = loadFromBytes(config);
                if(!returnValue.success)
                {
                    return (null, true, returnValue.errorText); //Need to return true here, to show associated Text
                }
                ConfigMain savedConfig = returnValue.newConfig!;
                // Assets are applied only after the config itself has loaded, because
                // AssetStruct.setBytes writes into that config.
                if(savedConfig.Assets != null && assets != null)
                {
                    string errorText = "";
                    if(!AssetStruct.setBytes(assets, ref savedConfig, out errorText))
                    {
                        return (null, false, errorText);
                    }
                }
                return (savedConfig, true, "");
            }

        }

        public static bool saveToFile(ConfigMain config, string path, out string errorText)
        {
            errorText = "";
            List<byte> dataConfig = new List<byte>();
            if (!config.getBytes(ref dataConfig, out errorText))
            {
                return false;
            }

            byte[]? assetConfig = null;
            if (config.Assets != null && config.Assets.Count > 0)
            {
                assetConfig = AssetStruct.getBytes(config);
            }
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // leaveOpen keeps memoryStream usable after the archive is disposed. Disposing the
                // archive first writes the zip directory, so ToArray must come after this block.
                using (ZipArchive zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    using (Stream entryStream = zipArchive.CreateEntry("config.bin").Open())
                    {
                        entryStream.Write(dataConfig.ToArray(), 0, dataConfig.Count);
                    }

                    // assets.bin is written only when there are assets. loadFromFile treats it as
                    // optional.
                    if (assetConfig != null)
                    {
                        using (Stream entryStream = zipArchive.CreateEntry("assets.bin").Open())
                        {
                            entryStream.Write(assetConfig, 0, assetConfig.Length);
                        }
                    }
                    
                }
                File.WriteAllBytes(path, memoryStream.ToArray());
                return true;
            }
        }
    
        public static ConfigMain? getConfigByName(string name)
        {
            // The name must contain " Ver: ". The part before it is compared with the class name
            // minus its last '_' segment, and the part after it with that last segment.
            var nameParts = name.Split(" Ver: ", StringSplitOptions.None);
            if(nameParts.Length < 2)
            {
                return null;
            }
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsClass && type.Namespace != null && type.Namespace.StartsWith("EvriNor.ConfigProvider.Devices") 
                    && type.Name != "ConfigMain")
                {
                    var parts = type.Name.Split('_');
                    string configName = "";
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        configName += parts[i];
                        if (i < parts.Length - 2)
                        {
                            configName += "_";
                        }
                    }

                    // A class name without '_' yields an empty config name and is skipped.
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    if (nameParts[0] == configName && nameParts[1] == parts[^1])
                    {
                        var deviceType = assembly.GetType(type.FullName!);
                        if(deviceType != null)
                        {
                            // The device class needs a public parameterless constructor. A type
                            // that is not a ConfigMain yields null.
                            return Activator.CreateInstance(deviceType) as ConfigMain;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }

            return null;
        }

        public static List<string> getConfigNames()
        {
            List<string> names = new List<string>();
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsClass && type.Namespace != null && type.Namespace.StartsWith("EvriNor.ConfigProvider.Devices")
                    && !type.FullName!.Contains("ConfigMain")
                    && !type.FullName!.Contains(".DataTypes")
                    && !type.FullName!.Contains(".FunctionTypes"))
                {
                    // This produces the same "<name> Ver: <suffix>" form that getConfigByName
                    // parses.
                    var parts = type.Name.Split('_');
                    if (parts.Length >= 2)
                    {
                        string configName = "";
                        for (int i = 0; i < parts.Length - 1; i++)
                        {
                            configName += parts[i];
                            if (i < parts.Length - 2)
                            {
                                configName += "_";
                            }
                        }
                        names.Add(configName + " Ver: " + parts[^1]);
                    }
                }
            }
            return names;
        }
    }
}
