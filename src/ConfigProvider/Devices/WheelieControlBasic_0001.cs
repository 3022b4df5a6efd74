/*
 * Builds the fixed configuration layout of the WheelieControlBasic device model in its
 * constructor, filling a new ConfigDataStruct held in the inherited Data member. Eleven inputs and
 * ten outputs are listed in full with their names and signal kinds. Channel names, functions and
 * 2D maps are allocated as fixed-size tables sized by the private constants. This constructor
 * builds no CAN bus table. The getName and getVersion overrides return constant identifiers, and
 * the target OS version is set to 2.
 */
using System;

using static EvriNor.ConfigProvider.FunctionTypes;

namespace EvriNor.ConfigProvider.Devices
{
    internal class WheelieControlBasic_0001 : ConfigMain
    {
        /// <summary>
        /// Table sizes for this model: 50 channel names, 40 functions and 10 2D maps, each
        /// allocated in full by the constructor loops.
        /// </summary>
        private const int MAX_CHANNEL_COUNT = 50;
        private const int MAX_FUNCTIONS_COUNT = 40;
        private const int MAX_MAP_2D_COUNT = 10;

        public WheelieControlBasic_0001()
        {
            // Data is created first because every later assignment writes into it.
            Data = new ConfigDataStruct();
            Target_DRARATEC_OS_VERSION = 2;

            Data.Channel_Names_0001 = new DataTypes.Channel_Names_0001[MAX_CHANNEL_COUNT];
            // Each of the 50 slots gets its own new entry, so no slot stays at the array's default
            // value.
            for (int i = 0; i < MAX_CHANNEL_COUNT; i++)
            {
                Data.Channel_Names_0001[i] = new DataTypes.Channel_Names_0001();
            }

            // Nine analog inputs come first, in X, Y, Z order for the gyro, accelerometer and
            // angle readings, then two digital buttons at indexes 9 and 10; the array order fixes
            // each input's index.
            Data.Inputs_0001 = new DataTypes.Inputs_0001[]
            {
                new DataTypes.Inputs_0001()
                {
                    Name = "Gyro X",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Gyro Y",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Gyro Z",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Accel X",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Accel Y",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Accel Z",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Angle X",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Angle Y",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Inputs_0001()
                {
                    Name = "Angle Z",
                    InputType = DataTypes.InputsOutputsType.Analog
                },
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
            };

            // Ten outputs: eight analog LED color outputs at indexes 0 to 7, then the two digital
            // outputs at indexes 8 and 9.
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
                    Name = "LED 4 Color",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LED 5 Color",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LED 6 Color",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LED 7 Color",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LED 8 Color",
                    OutputType = DataTypes.InputsOutputsType.Analog
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "LSD Output",
                    OutputType = DataTypes.InputsOutputsType.Digital
                },
                new DataTypes.Outputs_0001()
                {
                    Name = "HSD Output",
                    OutputType = DataTypes.InputsOutputsType.Digital
                },
            };

            // Forty function slots, each filled with a fresh instance.
            Data.Functions_0001 = new FunctionTypeMain_0001[MAX_FUNCTIONS_COUNT];
            for (int i = 0; i < MAX_FUNCTIONS_COUNT; i++)
            {
                Data.Functions_0001[i] = new FunctionTypeMain_0001();
            }

            // Ten 2D map slots, twice the PowerRing3 count, filled the same way.
            Data.Map_2D_0001 = new DataTypes.Map_2D_0001[MAX_MAP_2D_COUNT];
            for (int i = 0; i < MAX_MAP_2D_COUNT; i++)
            {
                Data.Map_2D_0001[i] = new DataTypes.Map_2D_0001();
            }
        }


        /// <summary>
        /// Returns a constant model name, independent of any data in the instance.
        /// </summary>
        public override String getName()
        {
            return "WheelieControlBasic";
        }

        /// <summary>
        /// Version of this model definition, fixed at 1 and kept apart from the target OS version
        /// set in the constructor.
        /// </summary>
        public override ushort getVersion()
        {
            return 1;
        }


    }
}
