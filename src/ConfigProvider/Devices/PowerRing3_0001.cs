/*
 * Builds the fixed configuration layout of the PowerRing3 device model in its constructor, filling
 * a new ConfigDataStruct held in the inherited Data member. Named inputs and outputs are listed in
 * full. Channel names, CAN frames, functions and 2D maps are allocated as fixed-size tables sized
 * by the private constants. The getName and getVersion overrides return constant identifiers for
 * this model.
 */
using System;

using static EvriNor.ConfigProvider.FunctionTypes;

namespace EvriNor.ConfigProvider.Devices
{
    internal class PowerRing3_0001 : ConfigMain
    {
        /// <summary>
        /// Table sizes for this model; each constructor loop allocates exactly this many slots, so
        /// changing a value changes the size of that table.
        /// </summary>
        private const int MAX_CHANNEL_COUNT = 100;
        private const int MAX_CANFRAME_COUNT = 20;
        private const int MAX_CANCHANNELS_IN_FRAME_COUNT = 8;
        private const int MAX_FUNCTIONS_COUNT = 40;
        private const int MAX_MAP_2D_COUNT = 5;

        public PowerRing3_0001()
        {
            // Data is created first because every later assignment writes into it.
            Data = new ConfigDataStruct();
            Target_DRARATEC_OS_VERSION = 2;

            Data.Channel_Names_0001 = new DataTypes.Channel_Names_0001[MAX_CHANNEL_COUNT];
            // Each of the 100 slots gets its own new entry, so no name slot is left at the array's
            // default value.
            for (int i = 0; i < MAX_CHANNEL_COUNT; i++)
            {
                Data.Channel_Names_0001[i] = new DataTypes.Channel_Names_0001();
            }

            // The three inputs are fixed and all digital; their order here sets each input's index
            // in the array.
            Data.Inputs_0001 = new DataTypes.Inputs_0001[]
            {
                new DataTypes.Inputs_0001()
                {
                    Name = "Button 1",
                    InputType = DataTypes.InputsOutputsType.Digital
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Button 2",
                    InputType = DataTypes.InputsOutputsType.Digital
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Button 3",
                    InputType = DataTypes.InputsOutputsType.Digital
                },
            };

            // Five outputs, all analog, whose array order fixes their indexes 0 to 4.
            Data.Outputs_0001 = new DataTypes.Outputs_0001[]
            {
                new DataTypes.Outputs_0001()
                {
                    Name = "LED 1 Color",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LED 2 Color",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LED 3 Color",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LED Brightness",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LED Mode",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
            };



            // A single bus is declared; its four baud options sit in one string with '|' between
            // them.
            Data.CanBus_0001 = new DataTypes.CanBus_0001[]
            {
                    new DataTypes.CanBus_0001()
                    {
                        Name = "CAN 1",
                        Bauds = "125 kbps|250 kbps|500 kbps|1000 kbps"
                    }
            };

            // Frames are attached after the bus is created because the array literal above sets
            // only the name and baud list; 20 frames of 8 channels give 160 channel slots on this
            // bus.
            Data.CanBus_0001[0].Frames = new DataTypes.CanFrame_0001[MAX_CANFRAME_COUNT];
            for (int i = 0; i < MAX_CANFRAME_COUNT; i++)
            {
                Data.CanBus_0001[0].Frames[i] = new DataTypes.CanFrame_0001();
                Data.CanBus_0001[0].Frames[i].Channels = new DataTypes.RxTxChannel_0001[MAX_CANCHANNELS_IN_FRAME_COUNT];
                for (int j = 0; j < MAX_CANCHANNELS_IN_FRAME_COUNT; j++)
                {
                    Data.CanBus_0001[0].Frames[i].Channels[j] = new DataTypes.RxTxChannel_0001();
                }
            }


            // Functions and 2D maps follow the same fill pattern: 40 function slots and 5 map
            // slots, each holding a fresh instance.
            Data.Functions_0001 = new FunctionTypeMain_0001[MAX_FUNCTIONS_COUNT];
            for (int i = 0; i < MAX_FUNCTIONS_COUNT; i++)
            {
                Data.Functions_0001[i] = new FunctionTypeMain_0001();
            }

            Data.Map_2D_0001 = new DataTypes.Map_2D_0001[MAX_MAP_2D_COUNT];
            for (int i = 0; i < MAX_MAP_2D_COUNT; i++)
            {
                Data.Map_2D_0001[i] = new DataTypes.Map_2D_0001();
            }
        }


        public override String getName()
        {
            return "PowerRing3";
        }

        /// <summary>
        /// Version of this model definition, kept apart from Target_DRARATEC_OS_VERSION.
        /// </summary>
        public override ushort getVersion()
        {
            return 1;
        }


    }
}
