/*
 * Constructs a device configuration layout held in the inherited Data: three Wi-Fi access point
 * settings, ten analog inputs, four plain outputs, fourteen smart outputs with current settings
 * and one CAN bus. After replacing Data, the constructor fills pools sized by the MAX_ constants:
 * 150 channel names, 30 CAN frames of 8 channels each, 80 functions and 10 2D maps, with every
 * slot its own new object. Smart outputs are kept in a separate array from the plain outputs, so
 * their indexes start again at 0. getName and getVersion report the name and version 1.
 */
using Microsoft.VisualBasic;
using static EvriNor.ConfigProvider.DataTypes;
using static EvriNor.ConfigProvider.FunctionTypes;

namespace EvriNor.ConfigProvider.Devices
{
    class PowerBoxX2_0001 : ConfigMain
    {
        /// <summary>
        /// Pool lengths read only by the constructor; the channel, frame and function counts match
        /// the MiniPad layout, while the 2D map count is 10.
        /// </summary>
        private const int MAX_CHANNEL_COUNT = 150;
        private const int MAX_CANFRAME_COUNT = 30;
        private const int MAX_CANCHANNELS_IN_FRAME_COUNT = 8;
        private const int MAX_FUNCTIONS_COUNT = 80;
        private const int MAX_MAP_2D_COUNT = 10;

        public PowerBoxX2_0001() : base()
        {
            // Data is replaced first, so every array assigned below belongs to this new instance.
            Data = new ConfigDataStruct();
            Target_DRARATEC_OS_VERSION = 2;
            // 150 channel name slots, each given its own object because a new array holds only
            // nulls.
            Data.Channel_Names_0001 = new Channel_Names_0001[MAX_CHANNEL_COUNT];
            for (int ChannelIndex = 0; ChannelIndex < MAX_CHANNEL_COUNT; ChannelIndex++)
            {
                Data.Channel_Names_0001[ChannelIndex] = new Channel_Names_0001();
            }

            // Three settings whose names share the "WiFi AP." prefix; the Selection entry offers
            // two choices as a '|'-separated string, and the two String entries carry Min 8, Max
            // 32 and a starting ValueString.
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

            // All ten inputs are Analog: eight numbered inputs at indexes 0–7, then the input
            // voltage at 8 and the Wi-Fi connection count at 9.
            Data.Inputs_0001 = new Inputs_0001[]
            {
                new Inputs_0001
                {
                    Name = "Analog IN 1",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Analog IN 2",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Analog IN 3",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Analog IN 4",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Analog IN 5",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Analog IN 6",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Analog IN 7",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Analog IN 8",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Input Voltage",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "WiFi Connections",
                    InputType = InputsOutputsType.Analog,
                },
            };

            // Only the RGB LED at index 2 is Analog; the other three outputs are Digital. The
            // names "LSD OUT 15" and "16" carry on the numbering after the fourteen smart outputs,
            // but the two arrays are indexed separately.
            Data.Outputs_0001 = new Outputs_0001[]
            {
                new Outputs_0001
                {
                    Name = "LSD OUT 15",
                    OutputType = InputsOutputsType.Digital,
                },
                new Outputs_0001
                {
                    Name = "LSD OUT 16",
                    OutputType = InputsOutputsType.Digital,
                },
                new Outputs_0001
                {
                    Name = "RGB LED",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Power Hold",
                    OutputType = InputsOutputsType.Digital,
                }
            };

            // Fourteen smart outputs, all Digital and all with MaxCurrent 12.0, SetCurrent 8.0 and
            // Retrys 3, so SetCurrent sits below MaxCurrent in every entry. These defaults are
            // written out in each entry, so changing one for all outputs means editing all
            // fourteen.
            Data.SmartOutputs_0001 = new SmartOutputs_0001[]
            {
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 1",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 2",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 3",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 4",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 5",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 6",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 7",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 8",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 9",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 10",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 11",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 12",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 13",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
                new SmartOutputs_0001
                {
                    Name = "Smart OUT 14",
                    OutputType = InputsOutputsType.Digital,
                    MaxCurrent = 12.0f,
                    SetCurrent = 8.0f,
                    Retrys = 3
                },
            };

            // The bus must exist before the frame pool below, which is stored on CanBus_0001[0].
            Data.CanBus_0001 = new CanBus_0001[]
            {
                new CanBus_0001
                {
                    // The four selectable rates are kept as one '|'-separated string.
                    Name = "CAN 1",
                    Bauds = "125 kbps|250 kbps|500 kbps|1000 kbps",
                },
            };

            // Create Frames
            Data.CanBus_0001[0].Frames = new CanFrame_0001[MAX_CANFRAME_COUNT];
            // 30 frames with 8 channels each give 240 channel slots, each created as a separate
            // object.
            for (int FrameIndex = 0; FrameIndex < MAX_CANFRAME_COUNT; FrameIndex++)
            {
                Data.CanBus_0001[0].Frames[FrameIndex] = new CanFrame_0001();
                // Channels is a field of the frame just created, so it is assigned only after that
                // frame exists.
                Data.CanBus_0001[0].Frames[FrameIndex].Channels = new RxTxChannel_0001[MAX_CANCHANNELS_IN_FRAME_COUNT];
                for (int ChannelIndex = 0; ChannelIndex < MAX_CANCHANNELS_IN_FRAME_COUNT; ChannelIndex++)
                {
                    Data.CanBus_0001[0].Frames[FrameIndex].Channels[ChannelIndex] = new RxTxChannel_0001();
                }
            }

            // 80 function slots, each a new default FunctionTypeMain_0001.
            Data.Functions_0001 = new FunctionTypeMain_0001[MAX_FUNCTIONS_COUNT];
            for (int FunctionIndex = 0; FunctionIndex < MAX_FUNCTIONS_COUNT; FunctionIndex++)
            {
                Data.Functions_0001[FunctionIndex] = new FunctionTypeMain_0001();
            }

            // 10 2D map slots, filled the same way.
            Data.Map_2D_0001 = new Map_2D_0001[MAX_MAP_2D_COUNT];
            for (int Map_2D_Index = 0; Map_2D_Index < MAX_MAP_2D_COUNT; Map_2D_Index++)
            {
                Data.Map_2D_0001[Map_2D_Index] = new Map_2D_0001();
            }
        }

        /// <summary>
        /// Returns the name without the class name's _0001 suffix.
        /// </summary>
        public override string getName()
        {
            return "PowerBoxX2";
        }

        /// <summary>
        /// Fixed version 1 for this layout.
        /// </summary>
        public override ushort getVersion()
        {
            return (1);
        }
    }
}
