/*
 * Tests how a configuration is saved, loaded and marked as changed. A configuration is built from
 * a device name, saved to a zipped .swc file and loaded back, and then its serialized bytes are
 * compared. Other tests check that loading refuses a wrong extension, a changed header and a
 * truncated byte array, each with its own error text. They also check that passwords are limited
 * to 32 characters and that an empty one clears the password, and that a device's '*' marker
 * follows any difference from its saved copy.
 */
using EvriNor.ConfigProvider;
using System.IO.Compression;

namespace EvriNor.Tests
{
    public class FileTests
    {
        /// <summary>
        /// Builds the configuration for a name such as "MiniPad Ver: 0001" and makes it the active
        /// one, because code under test reads Program.activeConfig instead of taking a
        /// configuration.
        /// </summary>
        private static ConfigMain newConfig(string name)
        {
            ConfigMain config = ConfigMain.getConfigByName(name);
            Program.activeConfig = config;
            return config;
        }

        [Fact]
        public void SaveThenOpenGivesTheSameConfiguration()
        {
            ConfigMain config = newConfig("PowerBoxX2 Ver: 0001");
            config.Data.Channel_Names_0001[2].Name = "Pump.Main";
            config.Data.Outputs_0001[0].Channel = 3;
            string path = Path.Combine(Path.GetTempPath(), "evrinor-save.swc");

            // The error text is passed as the assertion message, so a failed save reports its
            // reason.
            Assert.True(ConfigMain.saveToFile(config, path, out string errorText), errorText);
            var loaded = ConfigMain.loadFromFile(path);

            Assert.True(loaded.success);
            // The loaded name has no version suffix: "PowerBoxX2 Ver: 0001" comes back as
            // "PowerBoxX2".
            Assert.Equal("PowerBoxX2", loaded.config.getName());
            // Comparing the whole serialized byte lists checks every field at once, not only the
            // two that were set above.
            List<byte> saved = new List<byte>(), opened = new List<byte>();
            config.getBytes(ref saved, out _);
            loaded.config.getBytes(ref opened, out _);
            Assert.Equal(saved, opened);
            Assert.Equal("Pump.Main", loaded.config.Data.Channel_Names_0001[2].Name);
        }

        [Fact]
        public void WrongFileTypeAndDamagedFilesAreRefusedWithTheirTexts()
        {
            // The .txt extension alone gives this text, so the file does not need to exist.
            Assert.Equal("Wrong filetype", ConfigMain.loadFromFile("config.txt").errorText);

            ConfigMain config = newConfig("MiniPad Ver: 0001");
            List<byte> bytes = new List<byte>();
            Assert.True(config.getBytes(ref bytes, out _));
            byte[] damaged = bytes.ToArray();
            // Changing only the first byte breaks the header while the length stays right, so the
            // header check is what refuses the file.
            damaged[0] = (byte)'X';
            string path = Path.Combine(Path.GetTempPath(), "evrinor-damaged.swc");
            // ZipFile.Open in Create mode throws when the file already exists, so the file from an
            // earlier run is removed first.
            File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry("config.bin").Open())
            {
                entry.Write(damaged, 0, damaged.Length);
            }

            var loaded = ConfigMain.loadFromFile(path);
            Assert.Null(loaded.config);
            Assert.Equal("Header fault!", loaded.errorText);

            // Putting 'S' back as the first byte lets the header check pass, so the array that is
            // one byte short reaches the length check; loadFromBytes reads it without the zip
            // layer.
            damaged[0] = (byte)'S';
            Assert.Equal("Length doesent Match!", ConfigMain.loadFromBytes(damaged.Take(damaged.Length - 1).ToArray()).errorText);
        }

        [Fact]
        public void PasswordIsCheckedAndLimitedTo32Characters()
        {
            ConfigMain config = newConfig("PowerBoxX2 Ver: 0001");
            Assert.False(config.hasPassword());

            // 33 characters is refused and 32 is accepted, which is the limit the test name gives.
            Assert.False(config.setPassword(new string('x', 33)));
            Assert.True(config.setPassword(new string('x', 32)));
            Assert.True(config.checkPassword(new string('x', 32)));
            Assert.True(config.setPassword("secret"));
            Assert.True(config.hasPassword());
            Assert.True(config.checkPassword("secret"));
            Assert.False(config.checkPassword("wrong"));

            // An empty string is accepted but clears the password, so hasPassword turns false.
            Assert.True(config.setPassword(""));
            Assert.False(config.hasPassword());
        }

        [Fact]
        public void UnsavedMarkerFollowsTheSavedCopy()
        {
            Device_s device = new Device_s() { localConfig = newConfig("MiniPad Ver: 0001") };
            // A new device has no saved copy that matches, so its name carries '*'.
            Assert.Equal("MiniPad*", device.GetString());
            device.setSaved();
            Assert.Equal("MiniPad", device.GetString());
            // Any edit after setSaved brings the marker back.
            device.localConfig.Data.Channel_Names_0001[0].Name = "Throttle";
            Assert.Equal("MiniPad*", device.GetString());

            // The saved copy is a MiniPad with the same function types, and a type alone counts.
            device.localConfig.Data.Functions_0001[0] = new FunctionTypes.Function_Bit_Combine_0001();
            device.setSaved();
            Assert.Equal("MiniPad", device.savedConfig.getName());
            // The saved copy keeps the replaced function's type, which the comparison below
            // depends on.
            Assert.IsType<FunctionTypes.Function_Bit_Combine_0001>(device.savedConfig.Data.Functions_0001[0]);
            device.localConfig.Data.Functions_0001[0] = new FunctionTypes.Function_Flash_0001();
            Assert.Equal("MiniPad*", device.GetString());
        }
    }
}
