/*
 * Builds one device's fixed configuration layout in the inherited Data when the object is
 * constructed: six analog inputs, nine outputs, one CAN bus, and fixed-length pools of channel
 * names, CAN frames with their channels, functions and 2D maps. The MAX_ constants set each pool's
 * length, and every slot gets its own new object, so code reading Data can index any slot below
 * those lengths. getName and getVersion report the device name and version 1.
 */
using static EvriNor.ConfigProvider.DataTypes;
using static EvriNor.ConfigProvider.FunctionTypes;

namespace EvriNor.ConfigProvider.Devices
{
    class KK_CTA_68_IOC_0001 : ConfigMain
    {
        /// <summary>
        /// Pool lengths read only by the constructor loops; changing one changes both the array
        /// length and the number of objects created for it.
        /// </summary>
        private const int MAX_CHANNEL_COUNT = 100;
        private const int MAX_CANFRAME_COUNT = 20;
        private const int MAX_CANCHANNELS_IN_FRAME_COUNT = 8;
        private const int MAX_FUNCTIONS_COUNT = 40;
        private const int MAX_MAP_2D_COUNT = 10;

        public KK_CTA_68_IOC_0001() : base()
        {
            // Data is replaced before any of its fields are set, so every assignment below lands
            // in this new instance; anything assigned to Data before this line would be discarded.
            Data = new ConfigDataStruct();
            Target_DRARATEC_OS_VERSION = 2;
            // A new array holds only null references, so the loop fills all 100 name slots with
            // their own objects.
            Data.Channel_Names_0001 = new Channel_Names_0001[MAX_CHANNEL_COUNT];
            for (int ChannelIndex = 0; ChannelIndex < MAX_CHANNEL_COUNT; ChannelIndex++)
            {
                Data.Channel_Names_0001[ChannelIndex] = new Channel_Names_0001();
            }

            // Entries keep their listed order, so index 0 is "Analog IN 1" and index 5 is "Analog
            // IN 6".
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
            };

            // Entries 0–7 are Analog, the three PWM outputs included; "LED" at index 8 is the only
            // Digital output.
            Data.Outputs_0001 = new Outputs_0001[]
            {
                new Outputs_0001
                {
                    Name = "Analog OUT 1",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Analog OUT 2",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Analog OUT 3",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Analog OUT 4",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "Analog OUT 5",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "PWM OUT 6",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "PWM OUT 7",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "PWM OUT 8",
                    OutputType = InputsOutputsType.Analog,
                },
                new Outputs_0001
                {
                    Name = "LED",
                    OutputType = InputsOutputsType.Digital,
                },
            };

            Data.CanBus_0001 = new CanBus_0001[]
            {
                new CanBus_0001
                {
                    // The four selectable rates are kept in one string with the options separated
                    // by '|'.
                    Name = "CAN 1",
                    Bauds = "125 kbps|250 kbps|500 kbps|1000 kbps",
                },
            };

            // Create Frames
            Data.CanBus_0001[0].Frames = new CanFrame_0001[MAX_CANFRAME_COUNT];
            // The frame pool hangs off CanBus_0001[0], so the bus array must already exist; 20
            // frames with 8 channels each give 160 channel slots, each a separate object.
            for (int FrameIndex = 0; FrameIndex < MAX_CANFRAME_COUNT; FrameIndex++)
            {
                Data.CanBus_0001[0].Frames[FrameIndex] = new CanFrame_0001();
                // Channels is a field of the frame just created, so it can only be assigned after
                // that frame exists.
                Data.CanBus_0001[0].Frames[FrameIndex].Channels = new RxTxChannel_0001[MAX_CANCHANNELS_IN_FRAME_COUNT];
                for (int ChannelIndex = 0; ChannelIndex < MAX_CANCHANNELS_IN_FRAME_COUNT; ChannelIndex++)
                {
                    Data.CanBus_0001[0].Frames[FrameIndex].Channels[ChannelIndex] = new RxTxChannel_0001();
                }
            }


            Data.Functions_0001 = new FunctionTypeMain_0001[MAX_FUNCTIONS_COUNT];
            for (int FunctionIndex = 0; FunctionIndex < MAX_FUNCTIONS_COUNT; FunctionIndex++)
            {
                Data.Functions_0001[FunctionIndex] = new FunctionTypeMain_0001();
            }

            // 10 2D map slots, filled in the same way as the 40 function slots above.
            Data.Map_2D_0001 = new Map_2D_0001[MAX_MAP_2D_COUNT];
            for (int Map_2D_Index = 0; Map_2D_Index < MAX_MAP_2D_COUNT; Map_2D_Index++)
            {
                Data.Map_2D_0001[Map_2D_Index] = new Map_2D_0001();
            }
        }

        /// <summary>
        /// Returns the device name without the class name's _0001 suffix.
        /// </summary>
        public override string getName()
        {
            return "KK_CTA_68_IOC";
        }

        public override ushort getVersion()
        {
            return (1);
        }
    }
}
