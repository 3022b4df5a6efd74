/*
 * Builds the function blocks of a configuration. Each one holds an output channel, a sub-type
 * index, two time values and eight inputs. An input is either a channel reference or a fixed
 * float. Thirteen nested subclasses differ only in their type number, labels, option lists and
 * grid rows. getBytes writes a header, the type number, four ushorts and eight input records;
 * setBytes reads that layout back, creates the subclass whose getType matches and swaps it into
 * config.Data.Functions_0001 in place of the instance it ran on. Grid helpers put an editing
 * Action in each cell's Tag, and sortFunctions orders functions so channel producers precede their
 * readers.
 */
using EvriNor.Views;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;
using static EvriNor.ConfigProvider.DataTypes;
using static EvriNor.ConfigProvider.FunctionTypes;
using Channel_Names_0001 = EvriNor.ConfigProvider.DataTypes.Channel_Names_0001;

namespace EvriNor.ConfigProvider
{
    /// <summary>
    /// Acts as the container that setBytes scans by reflection. A new function type must be nested
    /// here, derive from FunctionTypeMain_0001, have a public parameterless constructor for
    /// Activator.CreateInstance, and return a getType number no other subclass returns.
    /// </summary>
    public class FunctionTypes
    {
        /// <summary>
        /// One function input, where Type says how Value is read. With Cannel the float holds a
        /// channel number, and values of 0 or below link to nothing in sortFunctions and
        /// channelCleared. With Value it is a fixed number, and a fraction near .7778 makes
        /// getIOstring show it as an RGB565 colour.
        /// </summary>
        public class InOutChannelOrValue_0001
        {
            public InOutType_0001 Type { get; set; }
            public float Value = 0f;
        }

        /// <summary>
        /// Written as a single byte per input in getBytes and cast back from a byte in setBytes. A
        /// byte other than 0 or 1 gives an unnamed value, which getIOstring shows as a fixed number
        /// and sortFunctions ignores for edges.
        /// </summary>
        public enum InOutType_0001 : byte
        {
            Cannel = 0,
            Value = 1,
        }

        // Each subclass is named in JSON by its getType number, so Clone and HasChanged keep it.
        [JsonDerivedType(typeof(Function_Math_0001), 1)]
        [JsonDerivedType(typeof(Function_Comparison_0001), 2)]
        [JsonDerivedType(typeof(Function_Bit_Combine_0001), 3)]
        [JsonDerivedType(typeof(Function_Counter_0001), 4)]
        [JsonDerivedType(typeof(Function_Flash_0001), 5)]
        [JsonDerivedType(typeof(Function_Button_Trigger_0001), 6)]
        [JsonDerivedType(typeof(Function_LED_Bar_0001), 7)]
        [JsonDerivedType(typeof(Function_Save_0001), 8)]
        [JsonDerivedType(typeof(Function_Code_0001), 9)]
        [JsonDerivedType(typeof(Function_Analog_Switch_0001), 10)]
        [JsonDerivedType(typeof(Function_Logic_0001), 11)]
        [JsonDerivedType(typeof(Function_ConfigPass_0001), 12)]
        [JsonDerivedType(typeof(Function_NV_Counter_0001), 13)]
        public class FunctionTypeMain_0001 : DataMain
        {
            /// <summary>
            /// sortFunctions treats a function with a nonzero OutputChannel as the producer of that
            /// channel and orders ready functions by this number; 0 sorts after every nonzero
            /// channel.
            /// </summary>
            public ushort OutputChannel { get; set; }

            /// <summary>
            /// Index into the subclass's option list. Subclasses that index ops with it, and
            /// addSubTypeToGrid, throw IndexOutOfRangeException when a stored value runs past the
            /// list.
            /// </summary>
            public ushort SubType { get; set; }
            /// <summary>
            /// Sized eight to match the eight records getBytes writes and setBytes reads;
            /// getInputChannels labels only the leading slots a subclass uses.
            /// </summary>
            public InOutChannelOrValue_0001[] Inputs = new InOutChannelOrValue_0001[8];

            /// <summary>
            /// Fills every slot so getBytes, getIOstring and channelCleared meet objects, not
            /// nulls. This body runs before any subclass constructor, which may then overwrite
            /// chosen slots, as Function_Comparison_0001 does with slots 2 and 3.
            /// </summary>
            public FunctionTypeMain_0001()
            {
                for (int i = 0; i < Inputs.Length; i++)
                {
                    Inputs[i] = new InOutChannelOrValue_0001();
                }
            }

            /// <summary>
            /// Both times are serialized for every type, but Function_Comparison_0001 is the only
            /// subclass that puts them in its grid, where inputTimeClicked limits them to 0 through
            /// 65535.
            /// </summary>
            public ushort TrueTime { get; set; } = 0;
            public ushort FalseTime { get; set; } = 0;
            /// <summary>
            /// Left out of JSON and also absent from the getBytes layout.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore]
            public float height = 0;
            /// <summary>
            /// Function_ConfigPass_0001 overrides this to return false, and
            /// Function_NV_Counter_0001 ties it to the active configuration.
            /// </summary>
            public virtual bool isVisible()
            {
                return true;
            }
            public virtual string getOptionString()
            {
                return "";
            }

            /// <summary>
            /// The base and Function_ConfigPass_0001 return no labels.
            /// </summary>
            public virtual string[] getInputChannels()
            {
                return new string[]{};
            }

            public virtual System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                return new System.Windows.Forms.DataGridViewRow[] { };
            }

            /// <summary>
            /// ushort.MaxValue is higher than the 1 or 2 any subclass here returns, so a plain base
            /// instance reports the highest minimum.
            /// </summary>
            public virtual ushort getMinimumDraraTecOsVersion()
            {
                return ushort.MaxValue;
            }

            /// <summary>
            /// 0 is the base's number. When a stored number matches no subclass, setBytes falls
            /// back to a base instance, and getBytes then writes 0 for it.
            /// </summary>
            public virtual UInt16 getType()
            {
                return 0;
            }

            public override string ToString()
            {
                return "-";
            }

            /// <summary>
            /// Swaps by reference: the first slot of config.Data.Functions_0001 holding
            /// currentInstance receives newInstance. When no slot holds it, the array is unchanged
            /// and the parsed object is not stored by this class.
            /// </summary>
            private static void AssignNewInstance(FunctionTypeMain_0001 currentInstance, FunctionTypeMain_0001 newInstance, ConfigMain config, int count)
            {
                for (int i = 0; i < config.Data.Functions_0001.Length; i++)
                {
                    if (currentInstance == config.Data.Functions_0001[i])
                    {
                        config.Data.Functions_0001[i] = newInstance;
                        return;
                    }
                }
            }

            /// <summary>
            /// After the header come the type number and SubType, OutputChannel, TrueTime and
            /// FalseTime. Each is 2 bytes from BitConverter in the machine's byte order. Then come
            /// eight 5-byte input records (type byte plus float), so 50 bytes follow the header.
            /// setBytes must read the fields in exactly this order.
            /// </summary>
            public override bool getBytes(ref List<byte> data, out string errorText)
            {
                data.AddRange(TYPE_FUNCTIONS_0001_START);
                data.AddRange(BitConverter.GetBytes(getType()));

                data.AddRange(BitConverter.GetBytes(SubType));
                data.AddRange(BitConverter.GetBytes(OutputChannel));
                data.AddRange(BitConverter.GetBytes(TrueTime));
                data.AddRange(BitConverter.GetBytes(FalseTime));

                for (int i = 0; i < 8; i++)
                {
                    // A null slot is replaced inside Inputs itself, so writing changes the
                    // instance and records a channel-type input with Value 0.
                    if (Inputs[i] == null)
                    {
                        Inputs[i] = new InOutChannelOrValue_0001();
                    }
                    data.Add((byte)Inputs[i].Type);
                    data.AddRange(BitConverter.GetBytes(Inputs[i].Value));
                }
                errorText = "";
                return true;
            }



            /// <summary>
            /// On a header mismatch it returns false before reading any field. Otherwise it fills a
            /// newly created object rather than this one and hands it to AssignNewInstance; this
            /// instance keeps its old values.
            /// </summary>
            public override bool setBytes(byte[] data, ref int pos, out string errorText, ConfigMain config, int count)
            {
                if (!checkSettingsHeader(data, ref pos, TYPE_FUNCTIONS_0001_START))
                {
                    //checkSettingsHeader failed
                    errorText = "Wrong setting header";
                    return false;
                }

                // The type number only selects which class to create; every field after it is read
                // the same way for all types.
                UInt16 type = getConfigUint16(data, ref pos);

                // Dynamisch alle verschachtelten, von FunctionTypeMain_0001 abgeleiteten Typen ermitteln
                Type baseClassType = typeof(FunctionTypeMain_0001);

                // Alle verschachtelten Klassen innerhalb von FunctionTypes finden,
                // die eine Unterklasse von FunctionTypeMain_0001 sind.
                var nestedDataTypes = typeof(FunctionTypes).GetNestedTypes(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .Where(t => t.IsClass && t.IsSubclassOf(baseClassType));

                FunctionTypeMain_0001? newEntity = null;

                // Für jedes gefundene Typ eine Instanz erzeugen und getType() abfragen.
                // Wenn der übergebene 'type' zu diesem passt, ist der passende Typ gefunden.
                foreach (Type t in nestedDataTypes)
                {
                    // Each candidate is created only to ask its number, so construction must have
                    // no side effects beyond the object. The shown subclasses return distinct
                    // numbers 1 to 13, so at most one matches and the order GetNestedTypes yields
                    // does not change the result.
                    FunctionTypeMain_0001 instance = (FunctionTypeMain_0001)Activator.CreateInstance(t);
                    if (instance.getType() == type)
                    {
                        newEntity = instance;
                        break;
                    }
                }

                if (newEntity == null)
                {
                    newEntity = new FunctionTypeMain_0001();
                }

                // Stored values overwrite constructor defaults; for example, a stored SubType of 0
                // replaces Function_Math_0001's default of 2.
                newEntity.SubType = getConfigUint16(data, ref pos);
                newEntity.OutputChannel = getConfigUint16(data, ref pos);
                newEntity.TrueTime = getConfigUint16(data, ref pos);
                newEntity.FalseTime = getConfigUint16(data, ref pos);

                for (int i = 0; i < 8; i++)
                {
                    // Every slot gets a fresh object, so Function_Comparison_0001's default fixed
                    // 1 and 0 in slots 2 and 3 give way to the stored records.
                    newEntity.Inputs[i] = new InOutChannelOrValue_0001();
                    newEntity.Inputs[i].Type = (InOutType_0001)getConfigByte(data, ref pos);
                    newEntity.Inputs[i].Value = getConfigFloat(data, ref pos);
                }

                // Without this swap the parsed data would go nowhere, since nothing above writes
                // to this instance.
                AssignNewInstance(this, newEntity, config, count);

                errorText = "";
                return true;

            }

            /// <summary>
            /// Unlinks inputs that read the given channel. Each matching channel-type input is set
            /// to 0 and a line with this function's ToString is appended to info. Float equality
            /// suffices for whole numbers: a Value of 12f matches channel 12. OutputChannel is not
            /// examined.
            /// </summary>
            public override bool channelCleared(ushort channel, ref string info)
            {
                foreach (InOutChannelOrValue_0001 input in Inputs)
                {
                    if (input != null)
                    {
                        if (input.Type == InOutType_0001.Cannel)
                        {
                            // Because of this test, a channel argument of 0 matches no input.
                            if (input.Value > 0)
                            {
                                if (input.Value == channel)
                                {
                                    info += "\n Function: " + ToString();
                                    input.Value = 0;
                                }
                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Stores whatever Channel_Names_0001.selectChannel returns for the current channel;
            /// the output button's Tag in addOutputChannelToGrid wraps this method.
            /// </summary>
            public void outputChannelClicked()
            {
                OutputChannel = Channel_Names_0001.selectChannel(OutputChannel, true);
            }
            /// <summary>
            /// Builds one row with a label cell and a button cell. The button text comes from
            /// getChannelName at build time, so a changed OutputChannel shows only once the rows
            /// are rebuilt.
            /// </summary>
            public void addOutputChannelToGrid(List<System.Windows.Forms.DataGridViewRow> grid)
            {
                System.Windows.Forms.DataGridViewRow dataGridRow = new System.Windows.Forms.DataGridViewRow();
                dataGridRow.Cells.Add(
                    new System.Windows.Forms.DataGridViewTextBoxCell()
                    {
                        Value = "Output Channel"
                    });

                System.Windows.Forms.DataGridViewButtonCell button = new System.Windows.Forms.DataGridViewButtonCell()
                {
                    Value = DataTypes.Channel_Names_0001.getChannelName(OutputChannel),
                    Tag = new Action(outputChannelClicked)
                };
                dataGridRow.Cells.Add(button);
                grid.Add(dataGridRow);
            }

            /// <summary>
            /// Splits a 16-bit value into 5 red, 6 green and 5 blue bits: 0xF800 gives R5 31, G6 0
            /// and B5 0, which is pure red.
            /// </summary>
            private System.Drawing.Color FromRgb565(ushort rgb565)
            {
                int R5 = (rgb565 >> 11) & 0x1F;
                int G6 = (rgb565 >> 5) & 0x3F;
                int B5 = rgb565 & 0x1F;

                // Scales each field to 0..255 with integer division: R5 16 gives 16*255/31 = 131,
                // and G6 63 gives 255.
                int r = (R5 * 255) / 31;
                int g = (G6 * 255) / 63;
                int b = (B5 * 255) / 31;

                return System.Drawing.Color.FromArgb(r, g, b);
            }

            /// <summary>
            /// col starts as Black and stays Black for channel and plain fixed inputs. A null input
            /// is shown as a default one, which is the text for channel 0.
            /// </summary>
            public string getIOstring(InOutChannelOrValue_0001 io, out System.Drawing.Color? col)
            {
                string text = "";
                col = System.Drawing.Color.Black;
                if (io == null)
                {
                    io = new InOutChannelOrValue_0001();
                }
                // Convert.ToUInt16 rounds to nearest with halves to even (12.5 gives 12), and
                // throws OverflowException for values outside the ushort range.
                if (io.Type == InOutType_0001.Cannel)
                {
                    text = Channel_Names_0001.getChannelName(Convert.ToUInt16(io.Value));
                }
                else
                {
                    // Fractional part is taken against the truncated value, so 12.7778 gives fraction
                    // ≈ 0.7778 while whole keeps the whole number 12 for display.
                    ulong whole = (ulong)io.Value;
                    float fraction = io.Value - (uint)io.Value;
                    // A fraction within 0.0005 of 0.7778 marks a colour: 31.7778 gives "Color: 31"
                    // and FromRgb565(31), which is blue (0, 0, 255). A value of 5.5 falls outside
                    // the band and is shown as a fixed value.
                    var diff = fraction - 0.7778f;
                    if (diff < 0.0005 && diff > -0.0005)
                    {
                        text = "Color: " + whole;
                        col = FromRgb565((ushort)io.Value);
                    }
                    else
                        text = "Fixed: " + io.Value;
                }
                return text;
            }

            /// <summary>
            /// Passes the slot's object itself, not a copy, to FunctionInputSelect, which is shown
            /// modally with ShowDialog.
            /// </summary>
            public void inputChannelClicked(int index)
            {
                new FunctionInputSelect(Inputs[index]).ShowDialog();
            }

            /// <summary>
            /// The button's text and back colour both come from getIOstring, so colour inputs show
            /// their RGB565 colour and other inputs come back Black. The lambda captures
            /// InputsIndex, so each row's Action targets its own slot.
            /// </summary>
            public void addInputChannelToGrid(List<System.Windows.Forms.DataGridViewRow> grid, string text, int InputsIndex)
            {
                System.Windows.Forms.DataGridViewRow dataGridRow = new System.Windows.Forms.DataGridViewRow();

                dataGridRow.Cells.Add(
                    new System.Windows.Forms.DataGridViewTextBoxCell()
                    {
                        Value = text
                    });

                System.Windows.Forms.DataGridViewButtonCell button = new System.Windows.Forms.DataGridViewButtonCell()
                {
                    Value = getIOstring(Inputs[InputsIndex], out var col),
                    Tag = new Action(() => inputChannelClicked(InputsIndex)),
                    Style = { BackColor = col ?? System.Drawing.Color.White, Padding = new System.Windows.Forms.Padding(5, 0, 0, 0) }
                };
                dataGridRow.Cells.Add(button);
                grid.Add(dataGridRow);
            }



            /// <summary>
            /// Maps the chosen text back to its index; for example, "== (equal to)" in
            /// Function_Comparison_0001's list gives 3. Text matching no option leaves SubType
            /// unchanged, and with repeated options the first one wins.
            /// </summary>
            public void SubTypeSelected(string selected, string[] options)
            {
                for (int i = 0; i < options.Length; i++)
                {
                    if (options[i] == selected)
                    {
                        SubType = (ushort)i;
                        break;
                    }
                }
            }

            /// <summary>
            /// options[SubType] requires SubType to lie within the list, otherwise building the row
            /// throws.
            /// </summary>
            public void addSubTypeToGrid(List<System.Windows.Forms.DataGridViewRow> grid, string text, string[] options)
            {
                System.Windows.Forms.DataGridViewRow dataGridRow = new System.Windows.Forms.DataGridViewRow();
                dataGridRow.Cells.Add(
                    new System.Windows.Forms.DataGridViewTextBoxCell()
                    {
                        Value = text
                    });

                System.Windows.Forms.DataGridViewComboBoxCell comboBoxCell = new System.Windows.Forms.DataGridViewComboBoxCell
                {
                    DataSource = options,
                    Value = options[SubType]
                };
                // The Action reads comboBoxCell.Value when it is invoked, not when the row is
                // built, so it picks up the current selection.
                comboBoxCell.Tag = new Action(() => SubTypeSelected(comboBoxCell.Value.ToString(), options));

                dataGridRow.Cells.Add(comboBoxCell);
                grid.Add(dataGridRow);
            }

            /// <summary>
            /// "500" stores 500. "-1" and "70000" show an error and leave the value unchanged, and
            /// text that is not an integer shows the invalid-number message.
            /// </summary>
            public void inputTimeClicked(bool isTrueTime, string value)
            {
                if (int.TryParse(value, out var intValue))
                {
                    if (intValue < 0)
                    {
                        System.Windows.Forms.MessageBox.Show("Please enter a positive number", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return;
                    }
                    if (intValue > ushort.MaxValue)
                    {
                        System.Windows.Forms.MessageBox.Show("Please enter a number smaller than 65536", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return;
                    }
                    if (isTrueTime)
                        TrueTime = (ushort)intValue;
                    else
                        FalseTime = (ushort)intValue;
                }
                else
                    System.Windows.Forms.MessageBox.Show("Please enter a valid number", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }

            public void addTimeToGrid(List<System.Windows.Forms.DataGridViewRow> grid, string text, bool isTrueTime)
            {
                System.Windows.Forms.DataGridViewRow dataGridRow = new System.Windows.Forms.DataGridViewRow();
                dataGridRow.Cells.Add(
                    new System.Windows.Forms.DataGridViewTextBoxCell()
                    {
                        Value = text
                    });

                System.Windows.Forms.DataGridViewTextBoxCell textCell = new System.Windows.Forms.DataGridViewTextBoxCell
                {
                    Value = isTrueTime ? TrueTime.ToString() : FalseTime.ToString()
                };
                // As with the combo box, the cell's Value is read when the Action runs, so the
                // text typed by then is what gets parsed.
                textCell.Tag = new Action(() => inputTimeClicked(isTrueTime, textCell.Value.ToString()));

                dataGridRow.Cells.Add(textCell);
                grid.Add(dataGridRow);
            }

            /// <summary>
            /// Sorts producers before their readers with a Kahn topological sort. Among ready
            /// functions the lowest output channel goes first and functions without an output go
            /// last. Cycles are broken by taking the lowest-keyed remaining function. Example: F2
            /// writes 3, F1 writes 10 and reads 3, F3 writes nothing and reads 10; the order
            /// becomes F2, F1, F3 from any starting order. Elements must be non-null, distinct
            /// instances, since duplicates shrink result below the array length.
            /// </summary>
            public static void sortFunctions(FunctionTypeMain_0001[] functions)
            {
                // 1. Channels -> Funktion (Producer)
                var producerByChannel = new Dictionary<int, FunctionTypeMain_0001>();
                foreach (var f in functions)
                {
                    // The first function writing a channel becomes its producer; a later function
                    // writing the same channel is not one, so readers depend only on the first.
                    if (f.OutputChannel > 0 && !producerByChannel.ContainsKey(f.OutputChannel))
                        producerByChannel.Add(f.OutputChannel, f);
                }

                // Maps OutputChannel 0 to int.MaxValue, which places functions without an output
                // after all others whenever both are ready.
                int sortKey(FunctionTypeMain_0001 f)
                {
                    return f.OutputChannel > 0 ? f.OutputChannel : int.MaxValue;
                }

                // 2. DAG mit Producer -> Consumer
                var outEdges = new Dictionary<FunctionTypeMain_0001, List<FunctionTypeMain_0001>>();
                var indeg = new Dictionary<FunctionTypeMain_0001, int>();

                // Every function gets both entries so the lookups below never miss, even for
                // functions without edges.
                foreach (var f in functions)
                {
                    outEdges[f] = new List<FunctionTypeMain_0001>();
                    indeg[f] = 0;
                }

                foreach (var c in functions)
                {
                    foreach (var input in c.Inputs)
                    {
                        // Only channel inputs make edges: a fixed value such as 5.0 is no channel.
                        // Channel numbers of 0 or below are skipped.
                        if (input == null || input.Type != InOutType_0001.Cannel) continue;
                        // Math.Round rounds halves to even, so 2.5 links to channel 2. A function
                        // reading its own output gets no edge. A producer read through two slots
                        // adds two edges and two indegrees, which RemoveNode balances with two
                        // decrements.
                        int src = (int)Math.Round(input.Value);
                        if (src <= 0) continue;
                        if (producerByChannel.TryGetValue(src, out var p) && p != c)
                        {
                            // Kante p -> c
                            outEdges[p].Add(c);
                            indeg[c]++;
                        }
                    }
                }

                // 3. Priority Queue als SortedSet<FunctionTypeMain_0001> mit eigenem Comparer
                // Reihenfolge:
                //  1) Funktionen mit OutputChannel (nach Kanalnummer aufsteigend)
                //  2) Funktionen ohne Ausgang
                var comparer = Comparer<FunctionTypeMain_0001>.Create((a, b) =>
                {
                    // Equal keys arise for functions without an output or for functions writing
                    // the same channel. The identity hash then separates them, because a SortedSet
                    // drops an element its comparer calls equal to one it already holds. A node
                    // dropped that way stays in remaining and is placed by the cycle loop.
                    int cmp = sortKey(a).CompareTo(sortKey(b));
                    if (cmp != 0)
                        return cmp;
                    // Tie-Breaker: Referenzvergleich über HashCode
                    return RuntimeHelpers.GetHashCode(a).CompareTo(RuntimeHelpers.GetHashCode(b));
                });

                var ready = new SortedSet<FunctionTypeMain_0001>(comparer);

                // Startknoten: indegree = 0
                foreach (var f in functions)
                {
                    // Functions that read no produced channel start the sort.
                    if (indeg[f] == 0)
                        ready.Add(f);
                }

                var result = new List<FunctionTypeMain_0001>(functions.Length);
                var remaining = new HashSet<FunctionTypeMain_0001>(functions);

                // Funktion zum Entfernen eines Knotens und Anpassen der indegrees
                void RemoveNode(FunctionTypeMain_0001 node)
                {
                    // A successor enters ready only when its last incoming edge is gone and it has
                    // not been placed yet.
                    remaining.Remove(node);
                    result.Add(node);

                    foreach (var succ in outEdges[node])
                    {
                        indeg[succ]--;
                        if (indeg[succ] == 0 && remaining.Contains(succ))
                            ready.Add(succ);
                    }
                }

                // Kahn-ähnliche Topologie mit deterministischem Tie-Breaking
                while (ready.Count > 0)
                {
                    // Min is the lowest key. A node placed after it entered ready is skipped by
                    // the remaining check.
                    var node = ready.Min!;
                    ready.Remove(node);
                    if (!remaining.Contains(node))
                        continue;

                    RemoveNode(node);
                }

                // 4. Falls noch Knoten übrig sind (Zyklen), wird jeweils der nach sortKey(f)
                // kleinste Knoten entfernt und danach die frei gewordenen Knoten abgearbeitet.
                while (remaining.Count > 0)
                {
                    // With A writing 5 and reading 6, and B writing 6 and reading 5, both keep
                    // indegree 1. A has the lower key and is taken first, which frees B, and the
                    // inner loop then places B.
                    var next = remaining
                        .OrderBy(sortKey)
                        .ThenBy(RuntimeHelpers.GetHashCode)
                        .First();
                    RemoveNode(next);

                    // Drains whatever the forced removal freed before another cycle is broken, so
                    // ordinary dependency order holds inside each freed part.
                    while (ready.Count > 0)
                    {
                        var node = ready.Min!;
                        ready.Remove(node);
                        if (!remaining.Contains(node))
                            continue;

                        RemoveNode(node);
                    }
                }

                // 5. Zurück ins originale Array kopieren
                for (int i = 0; i < functions.Length; i++)
                {
                    // result holds each distinct function exactly once, so for distinct instances
                    // every slot is rewritten in the new order.
                    functions[i] = result[i];
                }
            }
        }


        /// <summary>
        /// Type 1 has two operands and an operator chosen by SubType. ToString shows the output's
        /// text, "=", input 0, the operator's two characters and input 1.
        /// </summary>
        public class Function_Math_0001 : FunctionTypeMain_0001
        {
            #region Variables
            /// <summary>
            /// SubType indexes this list, so reordering it changes which operator a stored SubType
            /// shows. Substring(0, 2) takes the symbol, such as "&lt;&lt;" or "+ " with its
            /// trailing space.
            /// </summary>
            private string[] ops = new string[]
            {
                "% (remainder)",
                "* (multiplication)",
                "+ (addition)",
                "- (subtraction)",
                "/ (division)",
                "<< (left shift)",
                ">> (right shift)",
                "& (bitwise and)",
                "~ (bitwise not)",
                "| (bitwise or)",
                "^ (bitwise xor)"
            };
            #endregion
            #region Constructor
            public Function_Math_0001()
            {
                SubType = 2; // Default +
            }
            #endregion

            #region Custom sub functions
            public override string getOptionString()
            {
                // Needs each entry to be at least two characters long, which every entry in ops
                // is.
                return ops[SubType].Substring(0, 2);
            }
            #endregion
            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = " + getIOstring(Inputs[0], out var _) + " " + ops[SubType].Substring(0, 2) + " " + getIOstring(Inputs[1], out var _);
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }
            public override UInt16 getType()
            {
                return 1;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Value 1", "Value 2" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();

                addSubTypeToGrid(datagridRows, "Operation", ops);

                return datagridRows.ToArray();
            }
            #endregion

        }
        /// <summary>
        /// Type 2 compares inputs A and B. Slots 2 and 3 hold the values labelled True Value and
        /// False Value, and the grid adds the two delay rows.
        /// </summary>
        public class Function_Comparison_0001 : FunctionTypeMain_0001
        {
            #region Variables
            /// <summary>
            /// "&lt;  (less than)" carries two spaces, so Substring(0, 2) yields "&lt; ", matching
            /// the other one-character symbols such as "&gt; ".
            /// </summary>
            private string[] ops = new string[]
            {
                "!= (not equal to)",
                "<  (less than)",
                "<= (less than or equal to)",
                "== (equal to)",
                ">  (greater than)",
                ">= (greater than or equal to)"
            };
            #endregion
            #region Constructor
            public Function_Comparison_0001()
            {
                SubType = 3; // Default ==
                Inputs[2] = new InOutChannelOrValue_0001()
                {
                    Type = InOutType_0001.Value,
                    Value = 1
                }; // Default 1
                Inputs[3] = new InOutChannelOrValue_0001()
                {
                    Type = InOutType_0001.Value,
                    Value = 0
                }; // Default 0
            }
            #endregion

            #region Custom sub functions
            public override string getOptionString()
            {
                return ops[SubType].Substring(0, 2);
            }
            #endregion
            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = " + getIOstring(Inputs[0], out var _) + " " + ops[SubType].Substring(0, 2) + " " + getIOstring(Inputs[1], out var _);
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }

            public override UInt16 getType()
            {
                return 2;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Input A", "Input B", "True Value", "False Value" };
            }

            /// <summary>
            /// Three rows, one for the operation and one for each delay; these rows are the only
            /// place TrueTime and FalseTime can be edited.
            /// </summary>
            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();

                addSubTypeToGrid(datagridRows, "Operation", ops);
                addTimeToGrid(datagridRows, "True delay", true);
                addTimeToGrid(datagridRows, "False delay", false);

                return datagridRows.ToArray();
            }
            #endregion

        }
        /// <summary>
        /// Type 3 labels all eight slots Bit 1 to Bit 8 and adds no settings rows.
        /// </summary>
        public class Function_Bit_Combine_0001 : FunctionTypeMain_0001
        {
            #region Default functions

            public override string ToString()
            {
                string text = Channel_Names_0001.getChannelName(OutputChannel) + " = ";
                // Lists all eight slots as "index:text ", with indexes from 0; untouched slots
                // show the text for channel 0.
                for (int i = 0; i < 8; i++)
                {
                    text += i + ":" + getIOstring(Inputs[i], out var _) + " ";
                }
                return text;
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }

            public override UInt16 getType()
            {
                return 3;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Bit 1", "Bit 2", "Bit 3", "Bit 4", "Bit 5", "Bit 6", "Bit 7", "Bit 8" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();



                return datagridRows.ToArray();
            }
            #endregion
        }
        public class Function_Counter_0001 : FunctionTypeMain_0001
        {
            #region Constructor
            public Function_Counter_0001()
            {
                // 1 means "Yes" in the Wrap list, so a new counter wraps by default;
                // getOptionString returns "Wrap" for any nonzero SubType.
                SubType = 1;
            }
            #endregion

            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = Count " + getIOstring(Inputs[0], out var _) + " to " + getIOstring(Inputs[1], out var _) + " Up on: " + getIOstring(Inputs[2], out var _) + " Down on: " + getIOstring(Inputs[3], out var _);
            }
            public override string getOptionString()
            {
                if (SubType == 0)
                {
                    return "";
                }
                return "Wrap";
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }
            public override UInt16 getType()
            {
                return 4;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Min Value", "Max Value", "Count Up", "Count Down" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();

                // Index 0 is "No" and index 1 is "Yes", so SubType stays 0 or 1 when chosen here.
                addSubTypeToGrid(datagridRows, "Wrap", new string[] { "No", "Yes" });

                return datagridRows.ToArray();
            }
            #endregion

        }
        /// <summary>
        /// Type 5 takes true and false times as inputs rather than the TrueTime and FalseTime
        /// fields, and it has no settings rows.
        /// </summary>
        public class Function_Flash_0001 : FunctionTypeMain_0001
        {
            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = Flash true time: " + getIOstring(Inputs[0], out var _) + " false time: " + getIOstring(Inputs[1], out var _);
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }

            public override UInt16 getType()
            {
                return 5;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "True time", "False time" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();



                return datagridRows.ToArray();
            }
            #endregion
        }
        public class Function_Button_Trigger_0001 : FunctionTypeMain_0001
        {
            /// <summary>
            /// No constructor sets SubType, so a new trigger starts at 0, which is "Toggle".
            /// getOptionString returns the full mode name.
            /// </summary>
            private string[] ops = new string[]{ "Toggle", "Time Hold", "Turn Mode", "Flash Mode", "Tip & Hold", "Short or Long"};

            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = Button Trigger " + getIOstring(Inputs[0], out var _);
            }
            public override string getOptionString()
            {
                return ops[SubType];
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }

            public override UInt16 getType()
            {
                return 6;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Trigger Input", "Min ON time", "Hold time", "Flash Frequency" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();

                addSubTypeToGrid(datagridRows, "Mode", ops);

                return datagridRows.ToArray();
            }
            #endregion
        }
        /// <summary>
        /// Type 7 has four inputs. A fixed Color input reads as a colour in ToString when its
        /// fraction is .7778, through getIOstring.
        /// </summary>
        public class Function_LED_Bar_0001 : FunctionTypeMain_0001
        {
            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = LED Bar (" + getIOstring(Inputs[0], out var _) + ") " + getIOstring(Inputs[1], out var _) + " to " + getIOstring(Inputs[2], out var _) + " Color: " + getIOstring(Inputs[3], out var _);
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }

            public override UInt16 getType()
            {
                return 7;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Input Value", "Min Value", "Max Value", "Color" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();



                return datagridRows.ToArray();
            }
            #endregion
        }
        /// <summary>
        /// Type 8 has two inputs, a value and a trigger, and no settings rows.
        /// </summary>
        public class Function_Save_0001 : FunctionTypeMain_0001
        {
            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = Save " + getIOstring(Inputs[0], out var _) + " on " + getIOstring(Inputs[1], out var _);
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }

            public override UInt16 getType()
            {
                return 8;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Value to Save", "Trigger" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();



                return datagridRows.ToArray();
            }
            #endregion

        }
        public class Function_Code_0001 : FunctionTypeMain_0001
        {
            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = Numlock (" + getIOstring(Inputs[0], out var _) + ") Keys: " + getIOstring(Inputs[1], out var _);
            }
            /// <summary>
            /// Returns the same text getIOstring gives for slot 0, the input labelled Code.
            /// </summary>
            public override string getOptionString()
            {
                return getIOstring(Inputs[0], out var _);
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 1;
            }

            public override UInt16 getType()
            {
                return 9;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Code", "Input Bits" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();



                return datagridRows.ToArray();
            }
            #endregion
        }
        /// <summary>
        /// Type 10 requires minimum version 2. The Select label plus seven inputs fill all eight
        /// slots.
        /// </summary>
        public class Function_Analog_Switch_0001 : FunctionTypeMain_0001
        {
            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = Switch (" + getIOstring(Inputs[0], out var _) + ")";
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 2;
            }

            public override UInt16 getType()
            {
                return 10;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Select", "Input 0", "Input 1", "Input 2", "Input 3", "Input 4", "Input 5", "Input 6" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();



                return datagridRows.ToArray();
            }
            #endregion

        }
        /// <summary>
        /// Type 11 needs minimum version 2. With no constructor, SubType starts at 0, which is
        /// "AND"; all eight slots are labelled as inputs.
        /// </summary>
        public class Function_Logic_0001 : FunctionTypeMain_0001
        {
            private string[] ops = new string[]
            {
                "AND",
                "OR",
                "NAND",
                "NOR",
                "XOR",
                "XNOR"
            };

            public override string getOptionString()
            {
                return ops[SubType];
            }

            #region Default functions

            /// <summary>
            /// Shows only the output and the operation name, not the inputs.
            /// </summary>
            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = " + ops[SubType];
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 2;
            }

            public override UInt16 getType()
            {
                return 11;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Input 1", "Input 2", "Input 3", "Input 4", "Input 5", "Input 6", "Input 7", "Input 8" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();

                addSubTypeToGrid(datagridRows, "Operation", ops);


                return datagridRows.ToArray();
            }
            #endregion
        }
        /// <summary>
        /// Type 12 is hidden and adds no labels, rows or option text. Its content is only the base
        /// fields that getBytes writes.
        /// </summary>
        public class Function_ConfigPass_0001 : FunctionTypeMain_0001
        {
            #region Default functions

            public override bool isVisible()
            {
                return false;
            }

            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 2;
            }

            public override UInt16 getType()
            {
                return 12;
            }
            #endregion

        }
        /// <summary>
        /// Type 13 picks one of three ops entries through SubType, shown in its combo row.
        /// </summary>
        public class Function_NV_Counter_0001 : FunctionTypeMain_0001
        {
            private string[] ops =
          [
              "Second",
                "Hour",
                "Day",
          ];

            /// <summary>
            /// Hidden when there is no active configuration; otherwise visibility follows that
            /// configuration's hasNVRAM result.
            /// </summary>
            public override bool isVisible()
            {
                if (Program.activeConfig == null)
                    return false;
                return Program.activeConfig.hasNVRAM();
            }

            public override string getOptionString()
            {
                return ops[SubType];
            }
            #region Default functions

            public override string ToString()
            {
                return Channel_Names_0001.getChannelName(OutputChannel) + " = " + ops[SubType];
            }
            public override UInt16 getMinimumDraraTecOsVersion()
            {
                return 2;
            }

            public override UInt16 getType()
            {
                return 13;
            }

            public override string[] getInputChannels()
            {
                return new string[] { "Input Value", "Reset" };
            }

            public override System.Windows.Forms.DataGridViewRow[] getContentView()
            {
                List<System.Windows.Forms.DataGridViewRow> datagridRows = new List<System.Windows.Forms.DataGridViewRow>();

                addSubTypeToGrid(datagridRows, "Operation", ops);


                return datagridRows.ToArray();
            }
            #endregion
        }

    }
}
