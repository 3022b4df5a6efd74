/*
 * Constructs a device configuration layout held in the inherited Data: twelve inputs, thirteen
 * outputs and one CAN bus. Its pools are larger than the 100-name, 20-frame, 40-function layouts
 * in this folder: 150 channel names, 30 CAN frames and 80 functions, but only 5 2D maps. The
 * constructor replaces Data first, then fills every pool slot with its own new object, so later
 * code can index any slot below the MAX_ lengths. getName and getVersion report the name and
 * version 1.
 */
using static EvriNor.ConfigProvider.DataTypes;
using static EvriNor.ConfigProvider.FunctionTypes;

namespace EvriNor.ConfigProvider.Devices
{
    class MiniPad_0001 : ConfigMain
    {
        /// <summary>
        /// Pool lengths read only by the constructor; MAX_MAP_2D_COUNT is 5 here, against 10 in the
        /// other layouts that build pools.
        /// </summary>
        private const int MAX_CHANNEL_COUNT = 150;
        private const int MAX_CANFRAME_COUNT = 30;
        private const int MAX_CANCHANNELS_IN_FRAME_COUNT = 8;
        private const int MAX_FUNCTIONS_COUNT = 80;
        private const int MAX_MAP_2D_COUNT = 5;

        public MiniPad_0001() : base()
        {
            // Data is replaced before any field is set, so all the arrays below belong to this new
            // instance.
            Data = new ConfigDataStruct();
            Target_DRARATEC_OS_VERSION = 2;
            // 150 name slots, each filled with its own Channel_Names_0001 because a new array
            // starts with nulls.
            Data.Channel_Names_0001 = new Channel_Names_0001[MAX_CHANNEL_COUNT];
            for (int ChannelIndex = 0; ChannelIndex < MAX_CHANNEL_COUNT; ChannelIndex++)
            {
                Data.Channel_Names_0001[ChannelIndex] = new Channel_Names_0001();
            }

            // Order fixes the index: the touch pads at 0–5 are Digital, while the analog inputs at
            // 6–9 and the two RFID entries at 10–11 are Analog.
            Data.Inputs_0001 = new Inputs_0001[]
            {
                new Inputs_0001
                {
                    Name = "Touch Pad 1",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Touch Pad 2",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Touch Pad 3",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Touch Pad 4",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Touch Pad 5",
                    InputType = InputsOutputsType.Digital,
                },
                new Inputs_0001
                {
                    Name = "Touch Pad 6",
                    InputType = InputsOutputsType.Digital,
                },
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
                    Name = "RFID Reader State",
                    InputType = InputsOutputsType.Analog,
                },
                new Inputs_0001
                {
                    Name = "RFID Reader Key Found",
                    InputType = InputsOutputsType.Analog,
                },
            };

            // Indexes 0–10 (four analog outputs, six LEDs and the LED brightness) are Analog; the
            // two RFID controls at 11 and 12 are the only Digital outputs.
            Data.Outputs_0001 = new Outputs_0001[]
            {
                new Outputs_0001
                {
                    Name = "Analog Output 1",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Analog Output 2",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Analog Output 3",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Analog Output 4",
                    OutputType = InputsOutputsType.Analog,
                },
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
                    Name = "LED Brightness",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "RFID Reader ON",
                    OutputType = InputsOutputsType.Digital,
                },
                new Outputs_0001
                {
                    Name = "RFID Reader Learn Key",
                    OutputType = InputsOutputsType.Digital,
                },
            };

            // Created before the frames, which are stored on CanBus_0001[0].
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
            // 30 frames with 8 channels each, 240 channel slots.
            for (int FrameIndex = 0; FrameIndex < MAX_CANFRAME_COUNT; FrameIndex++)
            {
                // Each frame object is created first, then given its own Channels array of 8,
                // since Channels is a field of that frame.
                Data.CanBus_0001[0].Frames[FrameIndex] = new CanFrame_0001();
                Data.CanBus_0001[0].Frames[FrameIndex].Channels = new RxTxChannel_0001[MAX_CANCHANNELS_IN_FRAME_COUNT];
                for (int ChannelIndex = 0; ChannelIndex < MAX_CANCHANNELS_IN_FRAME_COUNT; ChannelIndex++)
                {
                    // Every channel slot is a separate object, so editing one frame's channel
                    // never changes another frame's.
                    Data.CanBus_0001[0].Frames[FrameIndex].Channels[ChannelIndex] = new RxTxChannel_0001();
                }
            }

            // 80 function slots, each filled with a new default object.
            Data.Functions_0001 = new FunctionTypeMain_0001[MAX_FUNCTIONS_COUNT];
            for (int FunctionIndex = 0; FunctionIndex < MAX_FUNCTIONS_COUNT; FunctionIndex++)
            {
                Data.Functions_0001[FunctionIndex] = new FunctionTypeMain_0001();
            }

            // Only 5 2D map slots are made for this device.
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
            return "MiniPad";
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
