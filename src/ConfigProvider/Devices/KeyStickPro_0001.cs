/*
 * Describes a device whose configuration consists only of five general purpose settings, built
 * into a fresh Data object by the constructor, while getName and getVersion report its name and
 * version 1. Unlike the layouts that build channel, CAN frame, function and map pools, this
 * constructor fills nothing but the settings list.
 */
using static EvriNor.ConfigProvider.DataTypes;

namespace EvriNor.ConfigProvider.Devices
{
    class KeyStickPro_0001 : ConfigMain
    {
        public KeyStickPro_0001() : base()
        {
            Data = new ConfigDataStruct();
            // Each entry's Type decides which fields apply: the Selection entry uses a
            // '|'-separated Selections string, and the Integer, Float and String entries set Min
            // and Max, with the Float bounds at -1.5 and 22.3.
            Data.General_Purpose_Settings_0001 = new GeneralPurposeSettings_0001[]
            {
                new GeneralPurposeSettings_0001
                {
                    Type = GeneralPurposeSettingsType.Selection,
                    Name = "CAN.Speed",
                    Selections = "128 kbps|256 kbps|500 kbps|1 Mbps",
                },
                new GeneralPurposeSettings_0001
                {
                    Name = "CAN.Timeout (ms)",
                    Type = GeneralPurposeSettingsType.Integer,
                    Max = 5000,
                    Min = 10,
                },
                new GeneralPurposeSettings_0001
                {
                    Name = "Test.Integer",
                    Type = GeneralPurposeSettingsType.Integer,
                    Max = 200,
                    Min = 10,
                },
                new GeneralPurposeSettings_0001
                {
                    Name = "Test.Float",
                    Type = GeneralPurposeSettingsType.Float,
                    Max = 22.3f,
                    Min = -1.5f,
                },
                new GeneralPurposeSettings_0001
                {
                    Name = "Test.String",
                    Type = GeneralPurposeSettingsType.String,
                    Max = 10,
                    Min = 1,
                },
            };
        }

        public override string getName()
        {
            return "KeyStickPro";
        }

        public override ushort getVersion()
        {
            return (1);
        }
    }
}
