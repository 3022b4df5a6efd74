/*
 * Constructs the configuration layout for a device with a display: three Wi-Fi access point
 * settings, three analog inputs, twelve outputs including page controls, and one CAN bus.
 * Alongside the name, frame, function and 2D map pools, it fills a pool of 60 display items and
 * starts an empty asset list. Besides the name and version, it overrides hasNVRAM and hasRTC to
 * return true, getMaxAssetSize to return the asset size cap, and getDisplaySize to return an 800
 * by 480 size. The constructor replaces Data first, and each pool slot, display items included, is
 * its own new object.
 */
using static EvriNor.ConfigProvider.DataTypes;
using static EvriNor.ConfigProvider.FunctionTypes;

namespace EvriNor.ConfigProvider.Devices
{
    class PowerDash5_0001 : ConfigMain
    {
        private const int MAX_CHANNEL_COUNT = 150;
        private const int MAX_CANFRAME_COUNT = 30;
        private const int MAX_CANCHANNELS_IN_FRAME_COUNT = 8;
        private const int MAX_FUNCTIONS_COUNT = 80;
        private const int MAX_MAP_2D_COUNT = 10;

        /// <summary>
        /// Display item pool length and asset limits; getMaxAssetSize returns MAX_ASSETS_SIZE.
        /// </summary>
        private const int MAX_DISPLAYITEMS_COUNT = 60;
        private const int MAX_ASSETS_SIZE = 14400000; // 14.4MB
        private const int MAX_ASSETS_COUNT = 30;

        /// <summary>
        /// Screen dimensions that getDisplaySize returns as (width, height).
        /// </summary>
        private const int DISPLAY_WIDTH = 800;
        private const int DISPLAY_HEIGHT = 480;

        public PowerDash5_0001() : base()
        {
            Data = new ConfigDataStruct();
            Target_DRARATEC_OS_VERSION = 2;
            // 150 channel name slots, each given its own object because a new array holds only
            // nulls.
            Data.Channel_Names_0001 = new Channel_Names_0001[MAX_CHANNEL_COUNT];
            for (int ChannelIndex = 0; ChannelIndex < MAX_CHANNEL_COUNT; ChannelIndex++)
            {
                Data.Channel_Names_0001[ChannelIndex] = new Channel_Names_0001();
            }

            // The same three access point settings as the PowerBoxX2 layout, down to the same
            // starting ValueString entries.
            Data.General_Purpose_Settings_0001 = new GeneralPurposeSettings_0001[]
            {
                new GeneralPurposeSettings_0001
                {
                    Type = GeneralPurposeSettingsType.Selection,
                    Name = "WiFi AP.Enable AP",
                    Selections = "Disabled|Enabled",
                },
                new GeneralPurposeSettings_0001
                {
                    Type = GeneralPurposeSettingsType.String,
                    Name = "WiFi AP.Name",
                    Min = 8,
                    Max = 32,
                    ValueString = "PowerBoxX2_AP"
                },
                new GeneralPurposeSettings_0001
                {
                    Type = GeneralPurposeSettingsType.String,
                    Name = "WiFi AP.Password",
                    Min = 8,
                    Max = 32,
                    ValueString = "01234567890"
                }
            };

            // All three inputs are Analog: the RTC time at 0, the RTC date at 1 and the Wi-Fi
            // connection count at 2.
            Data.Inputs_0001 = new Inputs_0001[]
            {
                new Inputs_0001
                {
                    Name = "RTC Time",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "RTC Date",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "WiFi Connections",
                    InputType = InputsOutputsType.Analog,
                },
            };

            // Indexes 0–8 (eight LEDs and the LED brightness) are Analog; the three page controls
            // at 9–11 are the only Digital outputs.
            Data.Outputs_0001 = new Outputs_0001[]
            {
                new Outputs_0001
                {
                    Name = "LED 1",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 2",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 3",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 4",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 5",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 6",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 7",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 8",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED Brightness",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Set Page",
                    OutputType = InputsOutputsType.Digital,
                },
                new Outputs_0001
                {
                    Name = "Next Page",
                    OutputType = InputsOutputsType.Digital,
                },
                new Outputs_0001
                {
                    Name = "Prev Page",
                    OutputType = InputsOutputsType.Digital,
                },
            };

            Data.CanBus_0001 = new CanBus_0001[]
            {
                new CanBus_0001
                {
                    Name = "CAN 1",
                    Bauds = "125 kbps|250 kbps|500 kbps|1000 kbps",
                },
            };


            // Create Frames
            Data.CanBus_0001[0].Frames = new CanFrame_0001[MAX_CANFRAME_COUNT];
            // 30 frames with 8 channels each give 240 channel slots; the frames hang off
            // CanBus_0001[0], so the bus array above must be built first.
            for (int FrameIndex = 0; FrameIndex < MAX_CANFRAME_COUNT; FrameIndex++)
            {
                Data.CanBus_0001[0].Frames[FrameIndex] = new CanFrame_0001();
                Data.CanBus_0001[0].Frames[FrameIndex].Channels = new RxTxChannel_0001[MAX_CANCHANNELS_IN_FRAME_COUNT];
                for (int ChannelIndex = 0; ChannelIndex < MAX_CANCHANNELS_IN_FRAME_COUNT; ChannelIndex++)
                {
                    Data.CanBus_0001[0].Frames[FrameIndex].Channels[ChannelIndex] = new RxTxChannel_0001();
                }
            }

            // 80 function slots and, below, 10 2D map slots, each filled with a new default
            // object.
            Data.Functions_0001 = new FunctionTypeMain_0001[MAX_FUNCTIONS_COUNT];
            for (int FunctionIndex = 0; FunctionIndex < MAX_FUNCTIONS_COUNT; FunctionIndex++)
            {
                Data.Functions_0001[FunctionIndex] = new FunctionTypeMain_0001();
            }

            Data.Map_2D_0001 = new Map_2D_0001[MAX_MAP_2D_COUNT];
            for (int Map_2D_Index = 0; Map_2D_Index < MAX_MAP_2D_COUNT; Map_2D_Index++)
            {
                Data.Map_2D_0001[Map_2D_Index] = new Map_2D_0001();
            }

            // 60 display item slots, each a new Display_0001, built after all the other pools.
            Data.Display_0001 = new Display_0001[MAX_DISPLAYITEMS_COUNT];
            for (int DisplayItemsIndex = 0; DisplayItemsIndex < MAX_DISPLAYITEMS_COUNT; DisplayItemsIndex++)
            {
                Data.Display_0001[DisplayItemsIndex] = new Display_0001();
            }

            // Assets starts as an empty list, and the constructor adds nothing to it.
            Assets = new List<AssetStruct>();
            Assets.Clear();
        }

        /// <summary>
        /// Overrides ConfigMain's hasNVRAM and always returns true for this device, as hasRTC below
        /// does.
        /// </summary>
        public override bool hasNVRAM()
        {
            return (true);
        }

        public override bool hasRTC()
        {
            return (true);
        }

        public override string getName()
        {
            return "PowerDash5";
        }

        public override ushort getVersion()
        {
            return (1);
        }

        /// <summary>
        /// Returns MAX_ASSETS_SIZE, which is 14,400,000.
        /// </summary>
        public override int getMaxAssetSize()
        {
            return (MAX_ASSETS_SIZE);
        }

        /// <summary>
        /// Returns the tuple (800, 480), width first and then height.
        /// </summary>
        public override (int, int) getDisplaySize()
        {
            return ((DISPLAY_WIDTH, DISPLAY_HEIGHT));
        }
    }
}
