/*
 * Constructs a device configuration layout held in the inherited Data: one USB startup setting,
 * thirteen inputs, twelve analog outputs and one CAN bus. The constructor first replaces Data,
 * then fills fixed-length pools of channel names, CAN frames with channels, functions and 2D maps,
 * with lengths taken from the MAX_ constants. Every pool slot gets its own new object, never a
 * shared one, so later code can index any slot below those lengths without finding null. getName
 * and getVersion report the device name and version 1.
 */
using static EvriNor.ConfigProvider.DataTypes;
using static EvriNor.ConfigProvider.FunctionTypes;


namespace EvriNor.ConfigProvider.Devices
{
    class KK_SWM_82_UAC_0001 : ConfigMain
    {
        /// <summary>
        /// Pool lengths read only by the constructor loops; they match the values in the
        /// KK_CTA_68_IOC layout.
        /// </summary>
        private const int MAX_CHANNEL_COUNT = 100;
        private const int MAX_CANFRAME_COUNT = 20;
        private const int MAX_CANCHANNELS_IN_FRAME_COUNT = 8;
        private const int MAX_FUNCTIONS_COUNT = 40;
        private const int MAX_MAP_2D_COUNT = 10;

        public KK_SWM_82_UAC_0001() : base()
        {
            // Data is replaced first, and every field assigned below belongs to this new instance.
            Data = new ConfigDataStruct();
            Target_DRARATEC_OS_VERSION = 2;
            // 100 channel name slots; a new array starts with nulls, so the loop creates one
            // object for each slot.
            Data.Channel_Names_0001 = new Channel_Names_0001[MAX_CHANNEL_COUNT];
            for (int ChannelIndex = 0; ChannelIndex < MAX_CHANNEL_COUNT; ChannelIndex++)
            {
                Data.Channel_Names_0001[ChannelIndex] = new Channel_Names_0001();
            }

            // The only general purpose setting, of Selection type; Selections holds its two
            // choices as one '|'-separated string.
            Data.General_Purpose_Settings_0001 = new GeneralPurposeSettings_0001[]
            {
                new GeneralPurposeSettings_0001
                {
                    Type = GeneralPurposeSettingsType.Selection,
                    Name = "USB.Startup Mode",
                    Selections = "CDC (Config)|HID (Gamepad)",
                },
            };

            // Order fixes the index: the eight buttons and two paddles at 0–9 are Digital, and the
            // two rotary switches and the light sensor at 10–12 are Analog.
            Data.Inputs_0001 = new Inputs_0001[]
            {
                new Inputs_0001
                {
                    Name = "Button 1",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Button 2",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Button 3",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Button 4",
                    InputType = InputsOutputsType.Digital,
                },new Inputs_0001
                {
                    Name = "Button 5",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Button 6",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Button 7",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Button 8",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Paddle Down",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Paddle Up",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Rotary switch 1",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Rotary switch 2",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "Light Sensor",
                    InputType = InputsOutputsType.Analog,
                },
            };

            // All twelve outputs are Analog: ten numbered LED colors at indexes 0–9, then the logo
            // color at 10 and the main brightness at 11.
            Data.Outputs_0001 = new Outputs_0001[]
            {
                new Outputs_0001
                {
                    Name = "LED 1 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 2 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 3 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 4 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 5 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 6 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 7 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 8 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 9 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED 10 Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED Logo Color",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED Main Brightness",
                    OutputType = InputsOutputsType.Analog,
                },

            };

            // The bus is created before the frame pool because the frames are stored on
            // CanBus_0001[0].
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
            // 20 frames times 8 channels gives 160 RxTxChannel_0001 objects, each created
            // separately so that no two slots share an instance.
            for (int FrameIndex = 0; FrameIndex < MAX_CANFRAME_COUNT; FrameIndex++)
            {
                Data.CanBus_0001[0].Frames[FrameIndex] = new CanFrame_0001();
                // Each frame gets its own Channels array, assigned only after that frame object
                // exists.
                Data.CanBus_0001[0].Frames[FrameIndex].Channels = new RxTxChannel_0001[MAX_CANCHANNELS_IN_FRAME_COUNT];
                for (int ChannelIndex = 0; ChannelIndex < MAX_CANCHANNELS_IN_FRAME_COUNT; ChannelIndex++)
                {
                    Data.CanBus_0001[0].Frames[FrameIndex].Channels[ChannelIndex] = new RxTxChannel_0001();
                }
            }


            // 40 function slots, each a new default FunctionTypeMain_0001.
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
            return "KK_SWM_82_UAC";
        }

        /// <summary>
        /// Fixed version 1 for this layout, returned as a ushort.
        /// </summary>
        public override ushort getVersion()
        {
            return (1);
        }
    }
}
