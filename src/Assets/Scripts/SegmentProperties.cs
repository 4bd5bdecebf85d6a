namespace SWG_Wave {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Stores <see cref="Property"/> names and descriptive information for <see cref="Segment"/>s.
    /// </summary>
    public static class SegmentProperties
    {
        #region Constants
        /// <summary>
        /// The conversion factor between peak and RMS voltage of a sine wave.
        /// </summary>
        private const float SineCrestFactor = 0.707f;

        /// <summary>
        /// The conversion factor between peak and RMS voltage of a triangle wave.
        /// </summary>
        private const float TriangleCrestFactor = 0.577f;
        #endregion
        #region Properties
        /// <summary>
        /// List storing the <see cref="DoubleProperty"/> instances; used on creation of the segment properties.
        /// </summary>
        static List<DoubleProperty> DoubleProperties = new List<DoubleProperty>();

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the waveform amplitude.
        /// </summary>
        public static DoubleProperty Amplitude = new DoubleProperty(
            name: "amplitude",
            formalName: "Amplitude",
            defaultValue: 10,
            sweepable: true,
            uomName: "amp",
            uomNames: new string[] { "Vp", "Vpp", "Vrms" },
            uomValues: new double[] { 1, 2, 0 },
            uomDefaultIndex: 0,
            minimumValue: MinAmplitude,
            maximumValue: MaxAmplitude
        );

        /// <summary>
        /// <see cref="BooleanProperty"/> matching the waveform ripple enabling.
        /// </summary>
        public static BooleanProperty Ripple = new BooleanProperty(
            name: "ripple",
            formalName: "Ripple",
            defaultValue: false
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the waveform ripple amplitude.
        /// </summary>
        public static DoubleProperty RippleAmplitude = new DoubleProperty(
            name: "ripple_amplitude",
            formalName: "Ripple Amplitude",
            defaultValue: 10,
            sweepable: false,
            uomName: "ripple_amp",
            uomNames: Amplitude.UOM.Names,
            uomValues: Amplitude.UOM.Values,
            uomDefaultIndex: 0,
            minimumValue: MinAmplitude,
            maximumValue: MaxAmplitude
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the waveform clip amplitude.
        /// </summary>
        public static DoubleProperty ClipAmplitude = new DoubleProperty(
            name: "clip_amplitude",
            formalName: "Clip Amplitude",
            defaultValue: 0,
            sweepable: false,
            uomName: "clip_amp",
            uomNames: Amplitude.UOM.Names,
            uomValues: Amplitude.UOM.Values,
            uomDefaultIndex: 0,
            minimumValue: MinAmplitude,
            maximumValue: MaxAmplitude
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the waveform frequency.
        /// </summary>
        public static DoubleProperty Frequency = new DoubleProperty(
            name: "frequency",
            formalName: "Frequency",
            defaultValue: 1000,
            sweepable: true,
            uomName: "freq",
            uomNames: new string[] { "Hz", "KHz" },
            uomValues: new double[] { 1, 0.001 },
            uomDefaultIndex: 0,
            minimumValue: 0,
            maximumValue: 15000
        );

        /// <summary>
        /// The <see cref="HardwareLimits"/> of a square's output frequency, used by <see cref="Configure(bool)"/>.
        /// </summary>
        private static readonly HardwareLimits SquareFrequencyLimits = new HardwareLimits
        {
            Max3110 = Frequency.MaxValue,
            Max3110A = 100000
        };

        /// <summary>
        /// The maximum frequency value of a square in Hz.
        /// </summary>
        private static double SquareMaxFrequency = SquareFrequencyLimits.Max3110;

        /// <summary>
        /// The <see cref="HardwareLimits"/> of an output waveform's ripple frequency, used by <see cref="Configure(bool)"/>.
        /// </summary>
        private static readonly HardwareLimits RippleFrequencyLimits = new HardwareLimits
        {
            Max3110 = 300000,
            Max3110A = 1000000
        };

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the waveform ripple frequency.
        /// </summary>
        public static DoubleProperty RippleFrequency = new DoubleProperty(
            name: "ripple_frequency",
            formalName: "Ripple Frequency",
            defaultValue: 1000,
            sweepable: false,
            uomName: "ripple_freq",
            uomNames: new string[] { "Hz", "KHz" },
            uomValues: new double[] { 1, 0.001 },
            uomDefaultIndex: 0,
            minimumValue: 0,
            maximumValue: RippleFrequencyLimits.Max3110
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the waveform phase.
        /// </summary>
        public static DoubleProperty Phase = new DoubleProperty(
            name: "phase_angle",
            formalName: "Phase Angle",
            defaultValue: 0,
            sweepable: false,
            uomName: "phase_angle",
            uomNames: new string[] { "deg", "rad" },
            uomValues: new double[] { 360, 2 * Math.PI },
            uomDefaultIndex: 0,
            minimumValue: 0,
            maximumValue: 1
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the waveform output offset.
        /// </summary>
        public static DoubleProperty Offset = new DoubleProperty(
            name: "offset",
            formalName: "Offset",
            defaultValue: 0,
            minimumValue: MinOffset,
            maximumValue: MaxOffset,
            sweepable: true
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the segment duration.
        /// </summary>
        public static DoubleProperty Duration = new DoubleProperty(
            name: "duration",
            formalName: "Duration",
            defaultValue: 1000,
            sweepable: false,
            uomName: "time",
            uomNames: new string[] { "µS", "mS", "Sec", "Min", "Hour" },
            uomValues: new double[] { 1000, 1, (1 / 1000d), (1 / (60d * 1000d)), (1 / (60d * 60d * 1000d)) },
            uomDefaultIndex: 1,
            minimumValue: 0,
            maximumValue: MaxDuration
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the calibration phase.
        /// </summary>
        public static DoubleProperty Calibration = new DoubleProperty("calibration", 0);

        /// <summary>
        /// <see cref="BooleanProperty"/> matching the segment enabling.
        /// </summary>
        public static BooleanProperty Enabled = new BooleanProperty(
            name: "enabled",
            formalName: "Enabled",
            defaultValue: true
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the segment output gain.
        /// </summary>
        public static DoubleProperty SegmentGain = new DoubleProperty(
            name: "seg_gain",
            formalName: "Wave Gain",
            defaultValue: 1,
            minimumValue: 0,
            maximumValue: double.MaxValue,
            sweepable: false
        );

        /// <summary>
        /// <see cref="BooleanProperty"/> matching the segment output continuation of the previous wave.
        /// </summary>
        public static BooleanProperty ContinuePrevWave = new BooleanProperty(
            name: "hold_signal",
            formalName: "Cont. Prev. Wave",
            defaultValue: true
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the chosen trigger type.
        /// </summary>
        public static DropdownProperty TriggerType = new DropdownProperty(
            name: "trigger_type",
            formalName: "Trigger Type",
            defaultIndex: 0,
            options: new string[] { "user", "gpio", "lan" }
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the user-defined waveform player trigger name.
        /// </summary>
        public static StringProperty TriggerUser = new StringProperty(
            name: "trigger_user",
            defaultValue: "play"
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the LAN trigger protocol.
        /// </summary>
        public static StringProperty TriggerLAN = new StringProperty(
            name: "trigger_lan",
            defaultValue: Protocol.TCP
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the LAN trigger stop message.
        /// </summary>
        public static StringProperty TriggerLANString = new StringProperty(
            name: "trigger_lan_string",
            formalName: "Input Message",
            defaultValue: "Payload"
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the LAN trigger's output address.
        /// </summary>
        public static StringProperty TriggerLANOutputAddress = new StringProperty(
            name: "trigger_lan_output_address",
            formalName: "Client Address",
            defaultValue: ""
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the LAN trigger's output message.
        /// </summary>
        public static StringProperty TriggerLANOutputString = new StringProperty(
            name: "trigger_lan_output_string",
            formalName: "Output Message",
            defaultValue: ""
        );

        /// <summary>
        /// <see cref="BooleanProperty"/> matching the trigger GPIO 0 enabling.
        /// </summary>
        public static BooleanProperty GPIOTrig0Monitor = new BooleanProperty(
            name: "gpio_trig_0_monitor",
            formalName: "GPIO 0 Monitor",
            defaultValue: false
        );

        /// <summary>
        /// <see cref="BooleanProperty"/> matching the trigger GPIO 1 enabling.
        /// </summary>
        public static BooleanProperty GPIOTrig1Monitor = new BooleanProperty(
            name: "gpio_trig_1_monitor",
            formalName: "GPIO 1 Monitor",
            defaultValue: false
        );

        /// <summary>
        /// <see cref="BooleanProperty"/> matching the trigger GPIO 5 enabling.
        /// </summary>
        public static BooleanProperty GPIOTrig5Monitor = new BooleanProperty(
            name: "gpio_trig_5_monitor",
            formalName: "GPIO 5 Monitor",
            defaultValue: false
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the trigger GPIO 0 value.
        /// </summary>
        public static StringProperty GPIOTrig0Value = new StringProperty(
            name: "gpio_trig_0_value",
            formalName: "GPIO 0 Value",
            defaultValue: "0"
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the trigger GPIO 1 value.
        /// </summary>
        public static StringProperty GPIOTrig1Value = new StringProperty(
            name: "gpio_trig_1_value",
            formalName: "GPIO 1 Value",
            defaultValue: "0"
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the trigger GPIO 5 value.
        /// </summary>
        public static StringProperty GPIOTrig5Value = new StringProperty(
            name: "gpio_trig_5_value",
            formalName: "GPIO 5 Value",
            defaultValue: "0"
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the trigger GPIO 0 trigger point.
        /// </summary>
        public static DropdownProperty GPIOTrig0Point = new DropdownProperty(
            name: "gpio_trig_0_point",
            formalName: "GPIO 0 Point",
            defaultIndex: 0,
            options: new string[] { "Edge", "Steady State" }
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the trigger GPIO 1 trigger point.
        /// </summary>
        public static DropdownProperty GPIOTrig1Point = new DropdownProperty(
            name: "gpio_trig_1_point",
            formalName: "GPIO 1 Point",
            defaultIndex: 0,
            options: new string[] { "Edge", "Steady State" }
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the trigger GPIO 5 trigger point.
        /// </summary>
        public static DropdownProperty GPIOTrig5Point = new DropdownProperty(
            name: "gpio_trig_5_point",
            formalName: "GPIO 5 Point",
            defaultIndex: 0,
            options: new string[] { "Edge", "Steady State" }
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the trigger timeout.
        /// </summary>
        public static DoubleProperty TriggerTimeout = new DoubleProperty(
            name: "timeout",
            formalName: "Timeout",
            defaultValue: 0,
            minimumValue: 0,
            maximumValue: double.MaxValue,
            sweepable: false
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the default trigger operator message.
        /// </summary>
        public static StringProperty OperatorMessage = new StringProperty(
            name: "operator_message",
            formalName: "Operator Msg",
            defaultValue: ""
        );

        /// <summary>
        /// <see cref="BooleanProperty"/> matching whether to display the trigger operator message.
        /// </summary>
        public static BooleanProperty ShowOperatorMessage = new BooleanProperty(
            name: "display_operator_message",
            formalName: "Display Op. Msg",
            defaultValue: true
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the trigger number of retries.
        /// </summary>
        public static DoubleProperty Retries = new DoubleProperty(
            name: "retries",
            formalName: "# of Retries",
            defaultValue: 0,
            minimumValue: 0,
            maximumValue: double.MaxValue,
            sweepable: false
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the loop count.
        /// </summary>
        public static DoubleProperty LoopCount = new DoubleProperty(
            name: "loop_count",
            formalName: "Loop Count",
            defaultValue: 0,
            minimumValue: 0,
            maximumValue: 2147483647,
            sweepable: false
        );

        /// <summary>
        /// <see cref="PathProperty"/> matching the template path, used for template playback.
        /// </summary>
        public static StringProperty TemplatePath = new PathProperty(
            name: "template_path",
            formalName: "Template Path"
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the model number of the GPIO.
        /// </summary>
        public static StringProperty GPIOModel = new StringProperty(
            name: "model",
            defaultValue: "3110"
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the GPIO 0 output type.
        /// </summary>
        public static DropdownProperty GPIOOut0Type = new DropdownProperty(
            name: "gpio_out_0_type",
            formalName: "GPIO 0 Type",
            defaultIndex: 0,
            options: new string[] { "Ignore", "Set", "Pulse" }
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the GPIO 1 output type.
        /// </summary>
        public static DropdownProperty GPIOOut1Type = new DropdownProperty(
            name: "gpio_out_1_type",
            formalName: "GPIO 1 Type",
            defaultIndex: 0,
            options: new string[] { "Ignore", "Set", "Pulse" }
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the GPIO 5 output type.
        /// </summary>
        public static DropdownProperty GPIOOut5Type = new DropdownProperty(
            name: "gpio_out_5_type",
            formalName: "GPIO 5 Type",
            defaultIndex: 0,
            options: new string[] { "Ignore", "Set", "Pulse" }
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the GPIO 0 output value.
        /// </summary>
        public static DropdownProperty GPIOOut0Value = new DropdownProperty(
            name: "gpio_out_0_value",
            formalName: "GPIO 0 Value",
            defaultIndex: 0,
            options: new string[] { "0", "1" }
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the GPIO 1 output value.
        /// </summary>
        public static DropdownProperty GPIOOut1Value = new DropdownProperty(
            name: "gpio_out_1_value",
            formalName: "GPIO 1 Value",
            defaultIndex: 0,
            options: new string[] { "0", "1" }
        );

        /// <summary>
        /// <see cref="DropdownProperty"/> matching the GPIO 5 output value.
        /// </summary>
        public static DropdownProperty GPIOOut5Value = new DropdownProperty(
            name: "gpio_out_5_value",
            formalName: "GPIO 5 Value",
            defaultIndex: 0,
            options: new string[] { "0", "1" }
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the GPIO 0 output duration.
        /// </summary>
        public static DoubleProperty GPIOOut0Duration = new DoubleProperty(
            name: "gpio_out_0_duration",
            formalName: "GPIO 0 Duration",
            defaultValue: 0,
            minimumValue: 0,
            maximumValue: MaxDuration,
            sweepable: false
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the GPIO 1 output duration.
        /// </summary>
        public static DoubleProperty GPIOOut1Duration = new DoubleProperty(
            name: "gpio_out_1_duration",
            formalName: "GPIO 1 Duration",
            defaultValue: 0,
            minimumValue: 0,
            maximumValue: MaxDuration,
            sweepable: false
        );

        /// <summary>
        /// <see cref="DoubleProperty"/> matching the GPIO 5 output duration.
        /// </summary>
        public static DoubleProperty GPIOOut5Duration = new DoubleProperty(
            name: "gpio_out_5_duration",
            formalName: "GPIO 5 Duration",
            defaultValue: 0,
            minimumValue: 0,
            maximumValue: MaxDuration,
            sweepable: false
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the LAN output protocol.
        /// </summary>
        public static StringProperty LANType = new StringProperty(
            name: "lan_type",
            defaultValue: Protocol.TCP
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the LAN output message.
        /// </summary>
        public static StringProperty LANString = new StringProperty(
            name: "lan_string",
            formalName: "Message",
            defaultValue: "Payload"
        );

        /// <summary>
        /// <see cref="StringProperty"/> matching the LAN output address.
        /// </summary>
        public static StringProperty LANAddress = new StringProperty(
            name: "lan_address",
            formalName: "IP Address",
            defaultValue: "127.0.0.1"
        );
        #endregion

        #region Properties Classes
        /// <summary>
        /// Defines a segment property that can be represented as a <see cref="double"/> or as a <see cref="string"/> var name.
        /// </summary>
        public class DoubleProperty
        {
            #region Properties
            /// <summary>
            /// Default value when not specified.
            /// </summary>
            public double DefaultValue;

            /// <summary>
            /// Minimum value that the property can be.
            /// </summary>
            public double MinValue;

            /// <summary>
            /// Maximum value that the property can be.
            /// </summary>
            public double MaxValue;

            /// <summary>
            /// Whether the property can be swept.
            /// </summary>
            public bool Sweepable;

            /// <summary>
            /// The property's <see cref="UOM"/>.
            /// </summary>
            public UOM UOM;

            /// <summary>
            /// The property's <see cref="VLVar"/>.
            /// </summary>
            public VLVar VLVar;

            /// <summary>
            /// The property's <see cref="SweepType"/>.
            /// </summary>
            public SweepType SweepType;

            /// <summary>
            /// The property's internal name.
            /// </summary>
            public string Name;

            /// <summary>
            /// The formal name used as GUI layout labels.
            /// </summary>
            public string FormalName;
            #endregion
            #region Constructors
            /// <summary>
            /// Construct a <see cref="DoubleProperty"/> without a specified name.
            /// </summary>
            /// <param name="defaultValue"></param>
            public DoubleProperty(double defaultValue)
            {
                this.DefaultValue = defaultValue;
            }

            /// <summary>
            /// Construct a named <see cref="DoubleProperty"/> without bounds.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="defaultValue"></param>
            public DoubleProperty(string name, double defaultValue) : this(defaultValue)
            {
                // This constructor does not register the property in DoubleProperties. It leaves
                // VLVar, SweepType, UOM and FormalName null. Calibration is built this way, so the
                // name lookups never match "calibration".
                this.Name = name;
            }

            /// <summary>
            /// Construct a named <see cref="DoubleProperty"/> with known bounds and without a <see cref="UOM"/>.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="formalName"></param>
            /// <param name="defaultValue"></param>
            /// <param name="minimumValue"></param>
            /// <param name="maximumValue"></param>
            /// <param name="sweepable"></param>
            public DoubleProperty(
                string name,
                string formalName,
                double defaultValue,
                double minimumValue = 0,
                double maximumValue = double.MaxValue,
                bool sweepable = false
            ) : this(name, defaultValue)
            {
                this.FormalName = formalName;
                this.MinValue = minimumValue;
                this.MaxValue = maximumValue;
                this.Sweepable = sweepable;

                // Every registered property gets a VLVar key, sweepable or not.
                this.VLVar = new VLVar(this.Name);

                if (this.Sweepable)
                {
                    // Only sweepable properties get a SweepType; it stays null otherwise, so code
                    // that reaches SweepType must check Sweepable first, as IsSweepType does.
                    this.SweepType = new SweepType(name, formalName);
                }

                // Every property built through this constructor, or the UOM constructor chained
                // onto it, is registered in DoubleProperties. The name lookups below scan that
                // list in declaration order. Static field initializers run in textual order, and
                // the list field is declared above Amplitude, so it exists before the first Add.
                // If it were declared below the property fields, it would still be null here.
                DoubleProperties.Add(this);
            }

            /// <summary>
            /// Construct a named <see cref="DoubleProperty"/> with a <see cref="UOM"/> and its own bounds.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="formalName"></param>
            /// <param name="defaultValue"></param>
            /// <param name="sweepable"></param>
            /// <param name="uomName"></param>
            /// <param name="uomNames"></param>
            /// <param name="uomValues"></param>
            /// <param name="uomDefaultIndex"></param>
            /// <param name="minimumValue"></param>
            /// <param name="maximumValue"></param>
            public DoubleProperty(
                string name,
                string formalName,
                double defaultValue,
                bool sweepable,
                string uomName,
                string[] uomNames,
                double[] uomValues,
                int uomDefaultIndex,
                double minimumValue,
                double maximumValue
            ) : this(name, formalName, defaultValue, minimumValue, maximumValue, sweepable)
            {
                // The UOM is attached after the chained constructor has already registered the
                // property. The list is only read by methods called after static initialization,
                // by which point the UOM is set.
                this.UOM = new UOM(uomName, uomNames, uomValues, uomDefaultIndex);
            }
            #endregion
            #region Methods
            /// <summary>
            /// Get the <see cref="string"/> of the property's sweep start.
            /// </summary>
            public string StartName { get => GetSweepName(true, false); }

            /// <summary>
            /// Get the <see cref="string"/> of the property's sweep end.
            /// </summary>
            public string EndName { get => GetSweepName(false, false); }


            /// <summary>
            /// Get the <see cref="string"/> of the property's formal sweep start.
            /// </summary>
            public string StartFormalName { get => GetSweepName(true, true); }

            /// <summary>
            /// Get the <see cref="string"/> of the property's formal sweep end.
            /// </summary>
            public string EndFormalName { get => GetSweepName(false, true); }

            /// <summary>
            /// Gets the name or formal name of the property's sweep start or end.
            /// </summary>
            /// <param name="start">Return start or end?</param>
            /// <param name="formal">Return formal name or not?</param>
            /// <returns></returns>
            private string GetSweepName(bool start, bool formal)
            {
                if (!this.Sweepable)
                {
                    // Only sweepable properties have start and end keys; asking a non-sweepable
                    // one throws. For Amplitude this gives "start_amplitude" and "Start
                    // Amplitude".
                    throw new Exception($"{Name}: Not sweepable!");
                }

                if (start)
                {
                    if (formal)
                    {
                        return "Start " + FormalName;
                    }

                    return $"start_{Name}";
                }

                if (formal)
                {
                    return "End " + FormalName;
                }

                return $"end_{Name}";
            }

            /// <summary>
            /// Get whether this <see cref="DoubleProperty"/> has a <see cref="UOM"/>.
            /// </summary>
            public bool HasUOM { get => UOM != null; }

            /// <summary>
            /// Get whether this <see cref="DoubleProperty"/> has a <see cref="VLVar"/>.
            /// </summary>
            public bool HasVLVar { get => VLVar != null; }
            #endregion
        }

        /// <summary>
        /// Represents a <see cref="DoubleProperty"/>'s unit of measurement.
        /// </summary>
        public class UOM
        {
            public string Name;

            /// <summary>
            /// Possible UOM option names.
            /// </summary>
            public string[] Names;

            /// <summary>
            /// Possible UOM option values.
            /// </summary>
            public double[] Values;

            /// <summary>
            /// Default selected UOM index.
            /// </summary>
            public int DefaultIndex;

            /// <summary>
            /// Construct a UOM instance.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="names"></param>
            /// <param name="values"></param>
            /// <param name="defaultIndex"></param>
            public UOM(string name, string[] names, double[] values, int defaultIndex)
            {
                // "amp" becomes "amp_uom", with start and end keys "amp_uom_start" and
                // "amp_uom_end". IsUOM and GetMatchingProperty rely on this suffix.
                this.Name = name + "_uom";
                // The arrays are kept by reference. RippleAmplitude and ClipAmplitude are given
                // Amplitude's arrays, so all three share one Names and one Values instance, with
                // "Vrms" at index 2 as GetValueAfterUOM expects.
                this.Names = names;
                this.Values = values;
                this.DefaultIndex = defaultIndex;
            }

            /// <summary>
            /// Get the <see cref="string"/> of the UOM start.
            /// </summary>
            public string StartName { get => Name + "_start"; }

            /// <summary>
            /// Get the <see cref="string"/> of the UOM end.
            /// </summary>
            public string EndName { get => Name + "_end"; }

            /// <summary>
            /// Get the <see cref="string"/> of the default UOM name.
            /// </summary>
            public string DefaultName { get => Names[DefaultIndex]; }

            /// <summary>
            /// Get the <see cref="double"/> value of the default UOM name.
            /// </summary>
            public double DefaultValue { get => Values[DefaultIndex]; }

            /// <summary>
            /// Gets the <see cref="double"/> value of a particular UOM name.
            /// </summary>
            /// <param name="uomName"></param>
            /// <returns></returns>
            public double GetValue(string uomName)
            {
                for (int i = 0; i < Names.Length; i++)
                {
                    // Matching ignores case and the first equal name wins. An unknown name throws
                    // rather than returning a default.
                    if (Names[i].ToLower().Equals(uomName.ToLower()))
                    {
                        return Values[i];
                    }
                }

                throw new Exception("Invalid UOM Name: " + uomName);
            }
        }

        /// <summary>
        /// Represents a <see cref="DoubleProperty"/>'s SweepType.
        /// </summary>
        public class SweepType
        {
            /// <summary>
            /// List of sweep type options.
            /// </summary>
            public static readonly string[] Options = new string[] { "LIN", "LOG", "EXP" };

            /// <summary>
            /// Associated <see cref="DoubleProperty"/> name.
            /// </summary>
            public string name;

            /// <summary>
            /// Associated <see cref="DoubleProperty"/> default formal name;
            /// </summary>
            public string FormalName;

            /// <summary>
            /// Default sweep parameter.
            /// </summary>
            public double Parameter = 5;

            /// <summary>
            /// Construct a <see cref="SweepType"/>.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="formalName"></param>
            public SweepType(string name, string formalName)
            {
                // The setter stores the raw property name, and the getter appends the suffix, so
                // "amplitude" reads back as "amplitude_sweep_type". ParameterName uses the raw
                // name, giving "amplitude_sweep_parameter". Assigning a name that already has the
                // suffix would double it.
                this.Name = name;
                // For example, "Amplitude" becomes "Amplitude Sweep".
                this.FormalName = formalName + " Sweep";
            }

            /// <summary>
            /// Get or set the <see cref="string"/> name of the property's sweep type.
            /// </summary>
            public string Name { get => name + "_sweep_type"; set => name = value; }

            /// <summary>
            /// Get the <see cref="string"/> with the default value to be used.
            /// </summary>
            public string DefaultValue { get => Options[0]; }

            /// <summary>
            /// Get the <see cref="string"/> name of the property's sweep parameter.
            /// </summary>
            public string ParameterName { get => name + "_sweep_parameter"; }
        }

        /// <summary>
        /// Represents a <see cref="DoubleProperty"/>'s VLVar.
        /// </summary>
        public class VLVar
        {
            public string Name;

            /// <summary>
            /// Use a <see cref="string"/> to construct a <see cref="VLVar"/>.
            /// </summary>
            /// <param name="name"></param>
            public VLVar(string name)
            {
                // "amplitude" gives "amplitude_var", and its start and end keys are
                // "start_amplitude_var" and "end_amplitude_var". GetDropdownOptions recognises all
                // of them by the "_var" suffix.
                this.Name = $"{name}_var";
            }

            /// <summary>
            /// Get the <see cref="string"/> of the name of the <see cref="VLVar"/>'s start.
            /// </summary>
            public string StartName { get => "start_" + this.Name; }

            /// <summary>
            /// Get the <see cref="string"/> of the name of the <see cref="VLVar"/>'s end.
            /// </summary>
            public string EndName { get => "end_" + this.Name; }

            /// <summary>
            /// Options for defining a VLVar flag for GUI representation.
            /// </summary>
            public static readonly string DefaultValue = "--";

            /// <summary>
            /// Contains all possible option <see cref="string"/>s of a <see cref="VLVar"/>'s value.
            /// </summary>
            public static readonly string[] Options = new string[] { DefaultValue, "A", "B", "C", "D" };
        }

        /// <summary>
        /// Defines a segment property that can be represented as a <see cref="bool"/>, might not ever actually need to be a string. 
        /// </summary>
        public class BooleanProperty
        {
            public string Name;
            public string FormalName;
            public bool DefaultValue;

            public bool[] Options = new bool[] { true, false };
            /// <summary>
            /// bool.ToString gives "True" or "False", so StringDefaultValue is capitalised while
            /// these strings are lowercase.
            /// </summary>
            public string[] StringOptions = new string[] { "true", "false" };

            public BooleanProperty(string name, string formalName, bool defaultValue)
            {
                this.Name = name;
                this.FormalName = formalName;
                this.DefaultValue = defaultValue;
            }

            /// <summary>
            /// Gets the <see cref="string"/> representation of the default value.
            /// </summary>
            public string StringDefaultValue => DefaultValue.ToString();
        }

        /// <summary>
        /// Defines a segment property that can be represented as a <see cref="string"/> option in a dropdown menu.
        /// </summary>
        public class DropdownProperty
        {
            /// <summary>
            /// Internal name storage.
            /// </summary>
            public string Name;

            /// <summary>
            /// GUI formal name storage.
            /// </summary>
            public string FormalName;

            /// <summary>
            /// Default option index to use.
            /// </summary>
            public int DefaultIndex;

            /// <summary>
            /// Dropdown menu options.
            /// </summary>
            public string[] Options;

            /// <summary>
            /// Construct anonymous <see cref="DropdownProperty"/>.
            /// </summary>
            /// <param name="defaultIndex"></param>
            /// <param name="options"></param>
            public DropdownProperty(int defaultIndex, string[] options)
            {
                // The anonymous form leaves Name and FormalName null, so StartName and EndName
                // become just "start_" and "end_".
                this.DefaultIndex = defaultIndex;
                this.Options = options;
            }

            /// <summary>
            /// Construct named <see cref="DropdownProperty"/>.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="formalName"></param>
            /// <param name="defaultIndex"></param>
            /// <param name="options"></param>
            public DropdownProperty(string name, string formalName, int defaultIndex, string[] options) : this(defaultIndex, options)
            {
                this.Name = name;
                this.FormalName = formalName;
            }

            /// <summary>
            /// Gets the <see cref="string"/> of the name of the <see cref="DropdownProperty"/>'s start.
            /// </summary>
            public string StartName { get => "start_" + Name; }

            /// <summary>
            /// Gets the <see cref="string"/> of the name of the <see cref="DropdownProperty"/>'s end.
            /// </summary>
            public string EndName { get => "end_" + Name; }

            /// <summary>
            /// Get the <see cref="string"/> with the default value to be used.
            /// </summary>
            public string DefaultValue { get => Options[DefaultIndex]; }

            /// <summary>
            /// Get whether there are any dropdown options.
            /// </summary>
            public bool HasOptions { get => Options != null; }
        }

        /// <summary>
        /// Defines a segment property that can be represented as a <see cref="string"/>.
        /// </summary>
        public class StringProperty
        {
            /// <summary>
            /// Internal name storage.
            /// </summary>
            public string Name;

            /// <summary>
            /// GUI formal name storage.
            /// </summary>
            public string FormalName;

            /// <summary>
            /// Default value; cannot construct <see cref="StringProperty"/> without default value, but set as empty string if not otherwise defined.
            /// </summary>
            public string DefaultValue = String.Empty;

            /// <summary>
            /// Construct anonymous <see cref="StringProperty"/>.
            /// </summary>
            /// <param name="name"></param>
            public StringProperty(string name)
            {
                this.Name = name;
            }

            /// <summary>
            /// Construct named <see cref="StringProperty"/>.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="defaultValue"></param>
            public StringProperty(string name, string defaultValue) : this(name)
            {
                // FormalName stays null for properties built with this form, such as TriggerUser,
                // TriggerLAN, GPIOModel and LANType.
                this.DefaultValue = defaultValue;
            }

            /// <summary>
            /// Construct named and formalized <see cref="StringProperty"/>.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="formalName"></param>
            /// <param name="defaultValue"></param>
            public StringProperty(string name, string formalName, string defaultValue) : this(name, defaultValue)
            {
                this.FormalName = formalName;
            }
        }

        /// <summary>
        /// A <see cref="StringProperty"/> that holds a file path.
        /// </summary>
        public class PathProperty : StringProperty
        {
            /// <summary>
            /// The new const hides the inherited DefaultValue field only when accessed through the
            /// PathProperty type. It is also passed to the base constructor, so the inherited field
            /// holds "none" too. TemplatePath and VL.ScriptPath, typed as StringProperty, therefore
            /// still yield "none".
            /// </summary>
            public new const string DefaultValue = "none";

            public PathProperty(string name, string formalName) : base(name, formalName, DefaultValue)
            {
            }
        }

        /// <summary>
        /// Defines a segment property that can be represented as a <see cref="string"/> array.
        /// </summary>
        public class StringArrayProperty
        {
            /// <summary>
            /// Internally used name storage.
            /// </summary>
            public string Name;

            /// <summary>
            /// GUI formal name storage.
            /// </summary>
            public string FormalName;

            /// <summary>
            /// Default <see cref="string"/> array value.
            /// </summary>
            public string[] DefaultValue;

            /// <summary>
            /// Construct a <see cref="StringArrayProperty"/>.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="formalName"></param>
            /// <param name="defaultValue"></param>
            public StringArrayProperty(string name, string formalName, string[] defaultValue)
            {
                this.Name = name;
                this.FormalName = formalName;
                this.DefaultValue = defaultValue;
            }
        }

        /// <summary>
        /// Defines a segment property that can be represented as a <see cref="string"/> array of arrays.
        /// </summary>
        public class StringArrayArrayProperty
        {
            /// <summary>
            /// Internal name storage.
            /// </summary>
            public string Name;

            /// <summary>
            /// Default multi-dimensional <see cref="string"/> array value.
            /// </summary>
            public string[][] DefaultValue;

            /// <summary>
            /// Construct a <see cref="StringArrayArrayProperty"/>.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="defaultValue"></param>
            public StringArrayArrayProperty(string name, string[][] defaultValue)
            {
                this.Name = name;
                this.DefaultValue = defaultValue;
            }
        }
        #endregion
        #region VL Variables
        /// <summary>
        /// Contains <see cref="DropdownProperty"/>s and <see cref="StringArrayProperty"/>s for setting up complex loops.
        /// </summary>
        public static class VL
        {
            #region Properties
            /// <summary>
            /// Options for setting the VL modulation mode to linearly stepping.
            /// </summary>
            public const string ModTypeLinear = "linear";

            /// <summary>
            /// Options for setting the VL modulation mode to from a script.
            /// </summary>
            public const string ModTypeScript = "script";

            /// <summary>
            /// A list of all possible VL variable modulation modes.
            /// </summary>
            public static readonly string[] ModTypeOptions = new string[]
            {
                ModTypeLinear.Capitalize(),
                ModTypeScript.Capitalize()
            };

            /// <summary>
            /// List of the <see cref="VLVar"/> modulation modes as a <see cref="DropdownProperty"/>.
            /// </summary>
            public static readonly DropdownProperty[] VarModType = new DropdownProperty[]
            {
                new DropdownProperty(
                    name: "var_a_modtype",
                    formalName: "Variable A Modtype",
                    defaultIndex: 0,
                    options: ModTypeOptions
                ),

                new DropdownProperty(
                    name: "var_b_modtype",
                    formalName: "Variable B Modtype",
                    defaultIndex: 0,
                    options: ModTypeOptions
                ),

                new DropdownProperty(
                    name: "var_c_modtype",
                    formalName: "Variable C Modtype",
                    defaultIndex: 0,
                    options: ModTypeOptions
                ),

                new DropdownProperty(
                    name: "var_d_modtype",
                    formalName: "Variable D Modtype",
                    defaultIndex: 0,
                    options: ModTypeOptions
                )
            };


            /// <summary>
            /// List of the <see cref="VLVar"/> goal values as a <see cref="StringArrayProperty"/>.
            /// </summary>
            public static StringArrayProperty[] VarGoal = new StringArrayProperty[]
            {
                new StringArrayProperty(
                    name: "var_a_goal",
                    formalName: "Variable A Goal",
                    defaultValue: new string[] { "0" }
                ),

                new StringArrayProperty(
                    name: "var_b_goal",
                    formalName: "Variable B Goal",
                    defaultValue: new string[] { "0" }
                ),

                new StringArrayProperty(
                    name: "var_c_goal",
                    formalName: "Variable C Goal",
                    defaultValue: new string[] { "0" }
                ),

                new StringArrayProperty(
                    name: "var_d_goal",
                    formalName: "Variable D Goal",
                    defaultValue: new string[] { "0" }
                ),
            };

            /// <summary>
            /// <see cref="StringProperty"/> instance that stores the path of a user-selected script, 
            /// and behaves in a similar way to <see cref="PathProperty"/>.
            /// </summary>
            public static StringProperty ScriptPath = new PathProperty(
                name: "script_path",
                formalName: "Script Path"
            );

            /// <summary>
            /// <see cref="StringArrayArrayProperty"/> instance that stores comments and notations by users.
            /// </summary>
            public static StringArrayArrayProperty ScriptNotes = new StringArrayArrayProperty(
                name: "script_notes",
                defaultValue: new string[0][]
            );

            /// <summary>
            /// List of the values of the <see cref="VLVar"/>s as a <see cref="StringArrayProperty"/>.
            /// </summary>
            public static readonly StringArrayProperty[] VarData = new StringArrayProperty[]
            {
                new StringArrayProperty(
                    name: "var_a_data",
                    formalName: "Variable A",
                    defaultValue: new string[] {"0", "0", "0" }
                ),

                new StringArrayProperty(
                    name: "var_b_data",
                    formalName: "Variable B",
                    defaultValue: new string[] {"0", "0", "0" }
                ),

                new StringArrayProperty(
                    name: "var_c_data",
                    formalName: "Variable C",
                    defaultValue: new string[] {"0", "0", "0" }
                ),

                new StringArrayProperty(
                    name: "var_d_data",
                    formalName: "Variable D",
                    defaultValue: new string[] {"0", "0", "0" }
                )
            };
            #endregion
            #region Methods
            /// <summary>
            /// Get the integer index of a VL- variable in C programming.
            /// </summary>
            /// <param name="var">The variable index.</param>
            /// <returns></returns>
            public static int IndexOf(char var)
            {
                // 'a' gives 0 and 'd' gives 3, since 97 is the character code of 'a'. Only
                // lowercase letters map into the VL arrays; 'A' gives -32.
                return var - 97;
            }

            /// <summary>
            /// Whether the name corresponds to a VL- modtype.
            /// </summary>
            /// <param name="name">The VL- variable index.</param>
            /// <returns></returns>
            public static bool isModType(string name)
            {
                // Matches keys such as "var_a_modtype" by suffix alone.
                return name.EndsWith("_modtype");
            }

            /// <summary>
            /// Perform an action on every element.
            /// </summary>
            /// <param name="action"></param>
            public static void ForEach(Action<int> action)
            {
                // Indices run from 0 to VarData.Length - 1, that is 0 to 3. Callers index
                // VarModType and VarGoal with the same index, so all three arrays must stay the
                // same length.
                for (int i = 0; i < VarData.Length; i++)
                {
                    action.Invoke(i);
                }
            }
            #endregion
        }
        #endregion
        #region Segment Descriptors
        /// <summary>
        /// Segment names.
        /// </summary>
        public static class Name
        {
            /// <summary>
            /// Name.name is the key; the other constants are the display values stored under it and
            /// switched on by AddMissingProperties.
            /// </summary>
            public const string name = "name";
            public const string Sine = "Sine";
            public const string Ripple = "Ripple";
            public const string DC = "DC";
            public const string Triangle = "Triangle";
            public const string Square = "Square";
            public const string Sawtooth = "Sawtooth";
            public const string Trigger = "Trigger";
            public const string FixedLoop = "Simple Loop";
            public const string VariableLoop = "Complex Loop";
            public const string TemplatePlayback = "Template Playback";
            public const string GPIOOutput = "GPIO Output";
            public const string LANOutput = "LAN Output";
            public const string HSPulse = "HS Pulse";
        }

        /// <summary>
        /// Waveform shapes.
        /// </summary>
        public static class Shape
        {
            public const string Name = "shape";
            public const string Sine = "sine";
            public const string Ripple = "ripple";
            /// <summary>
            /// "DC" is uppercase, unlike the other shape values.
            /// </summary>
            public const string DC = "DC";
            public const string Triangle = "triangle";
            public const string Square = "square";
            public const string Sawtooth = "sawtooth";
            public const string HSPulse = "pulse";
        }

        /// <summary>
        /// Segment sub types.
        /// </summary>
        public static class SubType
        {
            public const string Name = "sub_type";
            public const string Periodic = "periodic";
            public const string Singular = "singular";
            public const string Trigger = "trigger";
            public const string FixedLoop = "simple_loop";
            public const string VariableLoop = "complex_loop";
            public const string TemplatePlayback = "template_playback";
            public const string GPIOOutput = "gpio_output";
            public const string LANOutput = "lan_output";
        }

        /// <summary>
        /// Segment types.
        /// </summary>
        public static class Type
        {
            public const string Name = "type";
            public const string AWG = "AWG";
            public const string Control = "control";
        }
        #endregion
        #region Sweep Limits
        #region Variables
        /// <summary>
        /// Minimum amplitude value.
        /// </summary>
        private const float MinAmplitude = 0;

        /// <summary>
        /// Smallest amplitude step value.
        /// </summary>
        private const float AmplitudeEpsilon = 0.00015258789f;

        /// <summary>
        /// Maximum amplitude value.
        /// </summary>
        private const float MaxAmplitude = 10f;

        /// <summary>
        /// Minimum offset value.
        /// </summary>
        private const float MinOffset = -10f;

        /// <summary>
        /// Smallest offset step value.
        /// </summary>
        private const float OffsetEpsilon = 7.629453e-05f;

        /// <summary>
        /// Maximum offset value.
        /// </summary>
        private const float MaxOffset = 10f;

        /// <summary>
        /// The number of samples per second.
        /// </summary>
        private const float SampleRate = 1000000;

        /// <summary>
        /// The minimum time value allowed for the duration of a <see cref="Segment"/>.
        /// </summary>
        public const double MinDuration = 0;

        /// <summary>
        /// The smallest duration step.
        /// </summary>
        public const double DurationEpsilon = 0.001;

        /// <summary>
        /// The maximum time value allowed for the duration of a <see cref="Segment"/>.
        /// </summary>
        public const double MaxDuration = 4294967295.999;

        /// <summary>
        /// Max phase value.
        /// </summary>
        private const ulong PhaseSteps = ((ulong)1 << 32);

        /// <summary>
        /// Minimum frequency value.
        /// </summary>
        private const float MinFrequency = 0;

        /// <summary>
        /// Smallest frequency step value.
        /// </summary>
        private const float FrequencyEpsilon = SampleRate / PhaseSteps;

        /// <summary>
        /// Maximum frequency value.
        /// </summary>
        private const float MaxFrequency = SampleRate / 2;

        /// <summary>
        /// Minimum phase value.
        /// </summary>
        private const float MinPhase = -1f;

        /// <summary>
        /// Smallest phase step value.
        /// </summary>
        private const float PhaseEpsilon = 0;

        /// <summary>
        /// Maximum phase value.
        /// </summary>
        private const float MaxPhase = 1;

        /// <summary>
        /// The number of samples per second for ripple.
        /// </summary>
        private const float RippleSampleRate = 100000000;

        /// <summary>
        /// Smallest ripple amplitude step value.
        /// </summary>
        private const float RippleAmplitudeEpsilon = 1f / ((1 << 16) - 1) * 50;

        /// <summary>
        /// Smallest ripple frequency step value.
        /// </summary>
        private const float RippleFrequencyEpsilon = RippleSampleRate / PhaseSteps;

        /// <summary>
        /// Maximum ripple frequency value.
        /// </summary>
        private const float RippleMaxFrequency = RippleSampleRate / 2;
        #endregion
        #region SingularSegementProperty Methods
        /// <summary>
        /// The kind of property to match by name.
        /// </summary>
        public enum PropertyMatchType
        {
            /// <summary>
            /// Base maps a UOM key back to its property key. UOM and VLVar map a property key to
            /// its unit or VLVar key.
            /// </summary>
            Base,
            UOM,
            VLVar
        }

        /// <summary>
        /// Get the name that matches another, base, property by name or UOM or VLVar.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="matchType"></param>
        /// <returns></returns>
        public static string GetMatchingProperty(string name, PropertyMatchType matchType)
        {
            foreach (var prop in DoubleProperties)
            {
                var compareName = prop.Name;

                if (matchType == PropertyMatchType.Base)
                {
                    if (!prop.HasUOM)
                    {
                        // For Base lookups the input is a UOM key, so it is compared against the
                        // UOM name, e.g. "amp_uom". Properties without a UOM, such as Offset, are
                        // skipped. For UOM and VLVar lookups the input is compared against the
                        // property name instead.
                        continue;
                    }

                    compareName = prop.UOM.Name;
                }

                var compareString = name.ToLower();
                if (compareString.Contains(compareName))
                {
                    if (prop.Sweepable)
                    {
                        // A sweepable property matched by a name containing neither "start" nor
                        // "end" returns nothing here, and the loop moves on. This lets
                        // "ripple_amp_uom" pass over Amplitude, whose "amp_uom" it contains, and
                        // reach RippleAmplitude. "start" is tested before "end", so a name
                        // containing both is treated as a start.
                        if (compareString.Contains("start"))
                        {
                            switch (matchType)
                            {
                                case PropertyMatchType.Base:
                                    // For example, Base with "amp_uom_start" returns
                                    // "start_amplitude", and UOM with "end_frequency" returns
                                    // "freq_uom_end".
                                    return prop.StartName;

                                case PropertyMatchType.UOM:
                                    return prop.UOM.StartName;

                                case PropertyMatchType.VLVar:
                                    return prop.VLVar.StartName;
                            }
                        }
                        else if (compareString.Contains("end"))
                        {
                            switch (matchType)
                            {
                                case PropertyMatchType.Base:
                                    return prop.EndName;

                                case PropertyMatchType.UOM:
                                    return prop.UOM.EndName;

                                case PropertyMatchType.VLVar:
                                    return prop.VLVar.EndName;
                            }
                        }
                    }
                    else
                    {
                        switch (matchType)
                        {
                            case PropertyMatchType.Base:
                                return prop.Name;

                            case PropertyMatchType.UOM:
                                return prop.UOM.Name;

                            case PropertyMatchType.VLVar:
                                return prop.VLVar.Name;
                        }
                    }
                }
            }

            // Reached when no registered property matches, or when every match was sweepable and
            // the name contained neither "start" nor "end".
            throw new Exception($"{name}: No matching base property!");
        }

        /// <summary>
        /// Whether a <see cref="DoubleProperty"/> has a <see cref="UOM"/>.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool HasUOM(string name)
        {
            // Sweep names such as "frequency_sweep_type" and GPIO output names such as
            // "gpio_out_0_duration" contain the name of a property that has a UOM, so they are
            // excluded first; neither carries a unit. Otherwise the first registered property
            // whose name is contained decides. A name that matches none returns false.
            if (name.Contains("_sweep_") || name.Contains("gpio_out_"))
            {
                return false;
            }

            foreach (var prop in DoubleProperties)
            {
                if (name.Contains(prop.Name))
                {
                    return prop.HasUOM;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether a property is a <see cref="DoubleProperty"/> UOM.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsUOM(string name)
        {
            foreach (var prop in DoubleProperties)
            {
                if (!prop.HasUOM)
                {
                    continue;
                }

                // Every UOM name ends in "_uom", so the start and end keys, such as
                // "amp_uom_start", also match here.
                if (name.Contains(prop.UOM.Name) && name.Contains("uom"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether a name corresponds to a <see cref="DoubleProperty.SweepType"/>.
        /// </summary>
        /// <param name="name">The name of the <see cref="DoubleProperty.SweepType"/>.</param>
        /// <returns></returns>
        public static bool HasSweepType(string name)
        {
            foreach (var prop in DoubleProperties)
            {
                if (name.Contains(prop.Name))
                {
                    return prop.Sweepable;
                }
            }

            // Unlike HasUOM, an unmatched name throws instead of returning false. Callers must
            // pass a name containing a registered property's name.
            throw new Exception("No property of name " + name + " found!");
        }

        /// <summary>
        /// Whether a property is a <see cref="DoubleProperty.SweepType"/>.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsSweepType(string name)
        {
            foreach (var prop in DoubleProperties)
            {
                if (!prop.Sweepable)
                {
                    continue;
                }

                // Non-sweepable properties are skipped because their SweepType is null.
                if (name.Contains(prop.SweepType.Name) && name.Contains("sweep_type"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Given a UOM name, a reference to a variable holding a <see cref="double"/>, and a shape name,
        /// return the shape-adjusted <see cref="double"/> value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="uomValue"></param>
        /// <param name="shape"></param>
        /// <param name="saving"></param>
        /// <returns></returns>
        public static double GetValueAfterUOM(double value, string uomValue, string shape, bool saving = false)
        {
            // Extra shape-specific UOMs (Vrms)
            if (uomValue.ToLower().Equals(Amplitude.UOM.Names[2].ToLower()))
            {
                // Vrms is handled before the common table because its entry there has factor 0;
                // the shape's crest factor is used instead. Loading multiplies and saving divides:
                // 10 Vp on a sine reads as 7.07 Vrms, and 7.07 Vrms saves back as 10. A square
                // returns the value unchanged, so Vrms equals Vp for it. Shapes not listed here
                // fall through to the common table.
                if (shape.Equals(Shape.Sine) || shape.Equals(Shape.Ripple))
                {
                    return saving ? value / SineCrestFactor : value * SineCrestFactor;
                }
                else if (shape.Equals(Shape.Triangle) || shape.Equals(Shape.Sawtooth))
                {
                    return saving ? value / TriangleCrestFactor : value * TriangleCrestFactor;
                }
                else if (shape.Equals(Shape.Square))
                {
                    return value;
                }
            }

            // Common UOMs
            foreach (var prop in DoubleProperties)
            {
                if (!prop.HasUOM)
                {
                    continue;
                }

                var uom = prop.UOM;
                for (int i = 0; i < uom.Names.Length; i++)
                {
                    if (uomValue.ToLower().Equals(uom.Names[i].ToLower()))
                    {
                        if (saving)
                        {
                            // Saving divides by the unit factor and loading multiplies, so stored
                            // values are in the unit whose factor is 1. For example, 10 Vpp saves
                            // as 5, 2 KHz as 2000, 1 Sec as 1000 and 90 deg as 0.25. The first
                            // property whose UOM lists the name wins. Shared names such as "Hz"
                            // carry the same factor in Frequency and RippleFrequency, so that
                            // order does not change the result.
                            return value / uom.Values[i];
                        }

                        return value * uom.Values[i];
                    }
                }
            }

            // Unit names are compared ignoring case; a name found in no property's UOM throws.
            throw new Exception($"{uomValue}: No matching UOM!");
        }
        #endregion
        #region Limit Methods
        /// <summary>
        /// Option for getting limit value: minimum or maximum
        /// </summary>
        public enum GetLimitValueOption
        {
            Minimum,
            Maximum
        }

        /// <summary>
        /// Get the limit (minimum or maximum) value of a property.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="propertyList"></param>
        /// <returns></returns>
        public static double GetLimitValue(
            string name,
            PropertyList propertyList,
            double systemGain,
            GetLimitValueOption option
        )
        {
            // Sweep type and parameter names such as "amplitude_sweep_parameter" contain a
            // property name, so they are handled first; otherwise they would take that property's
            // limits. Every sweep name is bounded to -8..8 whatever the property.
            if (name.Contains("_sweep_"))
            {
                return option == GetLimitValueOption.Minimum ? -8 : 8;
            }

            foreach (var prop in DoubleProperties)
            {
                // Matching is by substring, and the first registered property wins. A name that
                // embeds another property's name therefore resolves to the earlier one:
                // "ripple_amplitude" and "clip_amplitude" resolve to Amplitude, and
                // "ripple_frequency" to Frequency. The limits read below come from that earlier
                // property.
                if (name.Contains(prop.Name))
                {
                    // The shape decides the ripple and square frequency limits and the LOG
                    // epsilons. For any other shape the property's own limits apply.
                    var shape = propertyList.getPropertyAsString(Shape.Name);
                    var isRipple = shape == Shape.Ripple;

                    double value;

                    // start with a default minimum value
                    if (option == GetLimitValueOption.Minimum)
                    {
                        // For phase, 0..1 is a fraction of a turn (deg factor 360, rad 2π).
                        // Durations run from 0 to MaxDuration in milliseconds.
                        value = prop.MinValue;

                        // If epsilon selected
                        if (HasSweepType(name))
                        {
                            // HasSweepType and this loop both take the first property whose name
                            // is contained in name. So prop here is the same property HasSweepType
                            // checked, and its SweepType is not null. A LOG sweep replaces the
                            // zero minimum with the smallest step, because a logarithmic sweep
                            // cannot start at zero. LIN and EXP keep prop.MinValue.
                            if (propertyList.getPropertyAsString(prop.SweepType.Name) == "LOG")
                            {
                                if (name.Contains(Amplitude.Name))
                                {
                                    // RippleAmplitudeEpsilon is 50 / 65535, about 0.000763.
                                    value = isRipple ? RippleAmplitudeEpsilon : AmplitudeEpsilon;
                                }
                                else if (name.Contains(Frequency.Name))
                                {
                                    // FrequencyEpsilon is 1000000 / 2^32, about 0.000233 Hz.
                                    // RippleFrequencyEpsilon is 100000000 / 2^32, about 0.0233 Hz.
                                    value = isRipple ? RippleFrequencyEpsilon : FrequencyEpsilon;
                                }
                                else if (name.Contains(Offset.Name))
                                {
                                    value = OffsetEpsilon;
                                }
                            }
                        }
                    }
                    // or a default maximum value
                    else if (option == GetLimitValueOption.Maximum)
                    {
                        value = prop.MaxValue;
                    }
                    else
                    {
                        throw new Exception("Unrecognized GetValueOption!");
                    }

                    // Frequency limits are poorly defined.
                    if (option == GetLimitValueOption.Maximum && name.Contains(Frequency.Name))
                    {
                        // The exact-name test is needed because "ripple_frequency" was matched to
                        // Frequency above. Without it, the ripple frequency would get the main
                        // 15000 Hz limit. Frequency maxima return here, before the gain scaling
                        // below, so they are never multiplied by systemGain.
                        // RippleFrequency.MaxValue and SquareMaxFrequency hold whatever Configure
                        // last set: 300000 and 15000 Hz until Configure(true) raises them to
                        // 1000000 and 100000 Hz.
                        if (isRipple || name == RippleFrequency.Name)
                        {
                            return RippleFrequency.MaxValue;
                        }

                        if (shape == Shape.Square)
                        {
                            return SquareMaxFrequency;
                        }

                        return value;
                    }

                    // Amplitude and Offset are scaled by the system gain
                    if (name.Contains(Amplitude.Name) || name.Contains(Offset.Name))
                    {
                        // Amplitude and Offset limits scale with systemGain. This includes the LOG
                        // epsilons and names that resolve to Amplitude, such as "clip_amplitude".
                        // With gain 2 the amplitude maximum of 10 becomes 20, and the offset range
                        // -10..10 becomes -20..20.
                        return value * systemGain;
                    }

                    // Duration fine as is
                    return value;
                }
            }

            throw new Exception("Unrecognized name: " + name);
        }

        /// <summary>
        /// Whether a value coming from a PropertyDialog is within the set limits.
        /// <para>
        /// Frequency limits are determined by:
        /// <br/>
        /// 1) Horizontal Resolution
        /// <br/>
        /// 2) 3110 vs 3110A
        /// </para>
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="systemGain"></param>
        /// <param name="propertyList"></param>
        /// <returns></returns>
        public static bool IsWithinLimits(string name, double value, double systemGain, PropertyList propertyList)
        {
            if (name.EndsWith("_sweep_parameter"))
            {
                // Special case: no 0 sweep parameters
                if (value == 0)
                {
                    // The -8..8 range alone would accept 0, so a zero sweep parameter is rejected
                    // before the range check.
                    return false;
                }
            }

            // Both bounds are inclusive, so a value equal to min or max passes. GetLimitValue
            // throws for a name that matches no registered property, so this method throws for
            // such names instead of returning false.
            var min = GetLimitValue(name, propertyList, systemGain, GetLimitValueOption.Minimum);
            var max = GetLimitValue(name, propertyList, systemGain, GetLimitValueOption.Maximum);

            // Check against minimum value
            if (value < min)
            {
                return false;
            }

            // Check against maximum value
            if (value > max)
            {
                return false;
            }

            return true;
        }
        #endregion
        #endregion
        #region Hardwares Configuration
        /// <summary>
        /// Store the hardwares limits.
        /// </summary>
        private struct HardwareLimits
        {
            /// <summary>
            /// Maximum 3110 limit.
            /// </summary>
            public double Max3110;
            
            /// <summary>
            /// Maximum 3110A limit.
            /// </summary>
            public double Max3110A;
        }

        /// <summary>
        /// Switch the hardware model, 3110 or 3110A
        /// </summary>
        /// <param name="model3110A"></param>
        public static void Configure(bool model3110A)
        {
            // Handle ripples
            Func<HardwareLimits, double> pickFrequencyLimits = limits => { 
                // The same selector picks both limit pairs. Frequency.MaxValue itself is never
                // changed, so the main 15000 Hz limit holds on both models for shapes that are
                // neither square nor ripple. Until Configure runs, both values are the 3110
                // figures, and Configure(false) restores them.
                return model3110A ? limits.Max3110A : limits.Max3110; 
            };
            RippleFrequency.MaxValue = pickFrequencyLimits(RippleFrequencyLimits);

            // Handle squares
            SquareMaxFrequency = pickFrequencyLimits(SquareFrequencyLimits);
        }
        #endregion
        #region GUI Methods
        /// <summary>
        /// Get options for a specified DropdownProperty or SweepType by passing its exact name.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static string[] GetDropdownOptions(string propertyName)
        {
            // Branch order matters because the tests overlap. UOM keys are tried first, then sweep
            // types, then mod types and "_var" keys.
            if (IsUOM(propertyName))
            {
                foreach (var prop in DoubleProperties)
                {
                    if (!prop.HasUOM)
                    {
                        continue;
                    }

                    if (propertyName.Contains(prop.UOM.Name))
                    {
                        return prop.UOM.Names;
                    }
                }
            }
            else if (IsSweepType(propertyName))
            {
                return SweepType.Options;
            }
            else if (VL.isModType(propertyName))
            {
                return VL.ModTypeOptions;
            }
            else if (propertyName.EndsWith("_var"))
            {
                return VLVar.Options;
            }
            else if (propertyName.Equals(TriggerType.Name))
            {
                return TriggerType.Options;
            }
            else if (propertyName.StartsWith("gpio_out_") && propertyName.EndsWith("_type"))
            {
                // Every GPIO output type key uses output 0's list; the three dropdowns list the
                // same choices.
                return GPIOOut0Type.Options;
            }
            else if (propertyName.StartsWith("gpio_") && propertyName.EndsWith("_value"))
            {
                // This matches both "gpio_out_N_value" and "gpio_trig_N_value" keys. Both get the
                // "0"/"1" list of GPIO output 0, which has the same contents for all three
                // outputs.
                return GPIOOut0Value.Options;
            }

            // Names that fit none of the branches throw.
            throw new Exception(propertyName + ": No dropdown options to display!");
        }
        #endregion
        #region Copy Segment Methods
        /// <summary>
        /// Shorthand way to capitalize the beginning character of a string.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string Capitalize(this string str)
        {
            // "linear" becomes "Linear". Indexing str[0] throws on an empty string; the calls here
            // pass the mod type constants.
            return Char.ToUpper(str[0]) + str.Substring(1);
        }

        /// <summary>
        /// Copies a sine <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddSineProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.Sine);
            // Shape is set before the periodic properties because AddPeriodicPropertiesIfMissing
            // reads it to decide whether to add the clip and ripple keys.
            AddPropertyIfMissing(segment, Shape.Name, Shape.Sine);

            AddPeriodicPropertiesIfMissing(segment);
        }

        /// <summary>
        /// Copies a ripple <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddRippleProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.Ripple);
            AddPropertyIfMissing(segment, Shape.Name, Shape.Ripple);

            AddPeriodicPropertiesIfMissing(segment);
        }

        /// <summary>
        /// Copies a DC <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddDCProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.DC);
            AddPropertyIfMissing(segment, Type.Name, Type.AWG);
            AddPropertyIfMissing(segment, SubType.Name, SubType.Singular);
            AddPropertyIfMissing(segment, Shape.Name, Shape.DC);

            // DC segments carry offset, duration, offset sweep, calibration, enable and gain keys
            // only; there are no amplitude, frequency or phase keys.
            AddPropertyIfMissing(segment, Offset.StartName, Offset.DefaultValue);
            AddPropertyIfMissing(segment, Offset.EndName, Offset.DefaultValue);
            AddPropertyIfMissing(segment, Duration.Name, Duration.DefaultValue);
            // "mS" is UOM default index 1, whose factor 1 makes stored durations milliseconds.
            AddPropertyIfMissing(segment, Duration.UOM.Name, Duration.UOM.DefaultName);

            AddPropertyIfMissing(segment, Offset.SweepType.Name, Offset.SweepType.DefaultValue);
            AddPropertyIfMissing(segment, Offset.SweepType.ParameterName, Offset.SweepType.Parameter);

            AddPropertyIfMissing(segment, Calibration.Name, Calibration.DefaultValue);
            AddPropertyIfMissing(segment, Enabled.Name, Enabled.DefaultValue);

            AddPropertyIfMissing(segment, Offset.VLVar.StartName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Offset.VLVar.EndName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Duration.VLVar.Name, VLVar.DefaultValue);

            AddPropertyIfMissing(segment, SegmentGain.Name, SegmentGain.DefaultValue);
        }

        /// <summary>
        /// Copies a triangle <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddTriangleProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.Triangle);
            AddPropertyIfMissing(segment, Shape.Name, Shape.Triangle);

            AddPeriodicPropertiesIfMissing(segment);
        }

        /// <summary>
        /// Copies a square <see cref="Segment" />'s properties.
        /// </summary>
        public static void AddSquareProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.Square);
            AddPropertyIfMissing(segment, Shape.Name, Shape.Square);

            AddPeriodicPropertiesIfMissing(segment);
        }

        /// <summary>
        /// Copies a sawtooth <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddSawtoothProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.Sawtooth);
            AddPropertyIfMissing(segment, Shape.Name, Shape.Sawtooth);

            AddPeriodicPropertiesIfMissing(segment);
        }

        /// <summary>
        /// Copies a high-speed pulse <see cref="Segment" />'s properties.
        /// </summary>
        public static void AddHSPulseProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.HSPulse);
            AddPropertyIfMissing(segment, Type.Name, Type.AWG);
            AddPropertyIfMissing(segment, SubType.Name, SubType.Singular);
            AddPropertyIfMissing(segment, Shape.Name, Shape.HSPulse);

            AddPropertyIfMissing(segment, Offset.StartName, Offset.DefaultValue);
            AddPropertyIfMissing(segment, Offset.EndName, Offset.DefaultValue);
            AddPropertyIfMissing(segment, Duration.Name, Duration.DefaultValue);
            // Pulse segments default to the first duration unit, "µS", while DC and periodic
            // segments use the default index, "mS". Only the unit key differs; the duration value
            // is still 1000.
            AddPropertyIfMissing(segment, Duration.UOM.Name, Duration.UOM.Names[0]);

            AddPropertyIfMissing(segment, Offset.SweepType.Name, Offset.SweepType.DefaultValue);
            AddPropertyIfMissing(segment, Offset.SweepType.ParameterName, Offset.SweepType.Parameter);

            AddPropertyIfMissing(segment, Calibration.Name, Calibration.DefaultValue);
            AddPropertyIfMissing(segment, Enabled.Name, Enabled.DefaultValue);

            AddPropertyIfMissing(segment, Offset.VLVar.StartName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Offset.VLVar.EndName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Duration.VLVar.Name, VLVar.DefaultValue);

            AddPropertyIfMissing(segment, SegmentGain.Name, SegmentGain.DefaultValue);
        }

        /// <summary>
        /// Copies a trigger <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddTriggerProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.Trigger);
            AddPropertyIfMissing(segment, Type.Name, Type.Control);
            AddPropertyIfMissing(segment, SubType.Name, SubType.Trigger);

            AddPropertyIfMissing(segment, TriggerType.Name, TriggerType.DefaultValue);
            AddPropertyIfMissing(segment, TriggerUser.Name, TriggerUser.DefaultValue);
            AddPropertyIfMissing(segment, TriggerLAN.Name, TriggerLAN.DefaultValue);
            AddPropertyIfMissing(segment, TriggerLANString.Name, TriggerLANString.DefaultValue);
            AddPropertyIfMissing(segment, TriggerLANOutputAddress.Name, TriggerLANOutputAddress.DefaultValue);
            AddPropertyIfMissing(segment, TriggerLANOutputString.Name, TriggerLANOutputString.DefaultValue);

            AddPropertyIfMissing(segment, GPIOTrig0Monitor.Name, GPIOTrig0Monitor.DefaultValue);
            AddPropertyIfMissing(segment, GPIOTrig0Value.Name, GPIOTrig0Value.DefaultValue);
            // Dropdown defaults are stored lowercased, so the point is written as "edge" rather
            // than the option text "Edge".
            AddPropertyIfMissing(segment, GPIOTrig0Point.Name, GPIOTrig0Point.DefaultValue.ToLower());

            AddPropertyIfMissing(segment, GPIOTrig1Monitor.Name, GPIOTrig1Monitor.DefaultValue);
            AddPropertyIfMissing(segment, GPIOTrig1Value.Name, GPIOTrig1Value.DefaultValue);
            AddPropertyIfMissing(segment, GPIOTrig1Point.Name, GPIOTrig1Point.DefaultValue.ToLower());

            AddPropertyIfMissing(segment, GPIOTrig5Monitor.Name, GPIOTrig5Monitor.DefaultValue);
            AddPropertyIfMissing(segment, GPIOTrig5Value.Name, GPIOTrig5Value.DefaultValue);
            AddPropertyIfMissing(segment, GPIOTrig5Point.Name, GPIOTrig5Point.DefaultValue.ToLower());

            AddPropertyIfMissing(segment, TriggerTimeout.Name, TriggerTimeout.DefaultValue);
            AddPropertyIfMissing(segment, OperatorMessage.Name, OperatorMessage.DefaultValue);
            AddPropertyIfMissing(segment, ShowOperatorMessage.Name, ShowOperatorMessage.DefaultValue);
            AddPropertyIfMissing(segment, Retries.Name, Retries.DefaultValue);
            AddPropertyIfMissing(segment, ContinuePrevWave.Name, ContinuePrevWave.DefaultValue);
        }
        #endregion
        #region Loop Methods
        public static class LoopPair
        {
            public const string Name = "loop_pair";
        }

        public static class LoopPairGUID
        {
            public const string Name = "pair_guid";

            public static string NextLoopPairGuid
            {
                get
                {
                    // Each read creates a new GUID string, so two reads never return the same
                    // value.
                    return Guid.NewGuid().ToString();
                }
            }
        }

        public static class LoopPlacement
        {
            public const string Name = "loop_placement";
            public const string Start = "start";
            public const string End = "end";
        }

        public static class PairName
        {
            public const string Name = "pair_name";
        }

        /// <summary>
        /// Create a loop pair.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="pair"></param>
        /// <param name="count"></param>
        /// <param name="modtype"></param>
        /// <returns></returns>
        public static IEnumerable<Segment> LoopSegments(string type, int pair, int count, string modtype = VL.ModTypeLinear)
        {
            var startLoop = new Segment();
            var props = startLoop.descriptors;
            // Placement must be set before AddProperties runs, since both loop property methods
            // read it and throw when it is empty.
            props.setProperty(LoopPlacement.Name, LoopPlacement.Start);
            props.setProperty(LoopPair.Name, pair);
            // The count is set before AddProperties so the LoopCount default of 0 is not written
            // over it; AddPropertyIfMissing only fills absent keys. Only the start segment carries
            // a count.
            props.setProperty(LoopCount.Name, count);

            Action<Segment> AddProperties;
            // ReferenceEquals compares string identity, not text. The SubType.FixedLoop constant,
            // or any literal "simple_loop" (literals are interned), selects the fixed loop. An
            // equal string built at runtime is a different object and takes the variable-loop
            // branch.
            if (ReferenceEquals(type, SubType.FixedLoop))
            {
                AddProperties = AddFixedLoopProperties;
            }
            else
            {
                AddProperties = AddVariableLoopProperties;

                VL.ForEach(var =>
                {
                    // Mod types go on the start segment only, ahead of AddProperties, so the
                    // caller's modtype is kept instead of the dropdown default.
                    props.setProperty(VL.VarModType[var].Name, modtype);
                });
            }

            AddProperties(startLoop);

            var endLoop = new Segment();
            props = endLoop.descriptors;
            props.setProperty(LoopPlacement.Name, LoopPlacement.End);
            props.setProperty(LoopPair.Name, pair);

            // The end segment gets only name and type keys, because its placement is "end".
            AddProperties(endLoop);

            // This is an iterator, so no segment is built until the result is enumerated, and each
            // enumeration builds a new pair. Both segments carry the same pair value.
            yield return startLoop;
            yield return endLoop;
        }

        /// <summary>
        /// Copies a simple loop <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddFixedLoopProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.FixedLoop);
            AddPropertyIfMissing(segment, Type.Name, Type.Control);
            AddPropertyIfMissing(segment, SubType.Name, SubType.FixedLoop);

            var placement = segment.descriptors.getPropertyAsString(LoopPlacement.Name);

            // Only a start segment gets a loop count. An end segment, or any other non-empty
            // placement, gets only the name and type keys.
            if (placement.Equals(LoopPlacement.Start))
            {
                AddPropertyIfMissing(segment, LoopCount.Name, LoopCount.DefaultValue);
            }
            else if (placement.Equals(String.Empty))
            {
                // An empty placement means LoopPlacement was never set. LoopSegments sets it
                // before calling here.
                throw new Exception("Loop Placement Missing!");
            }
        }

        /// <summary>
        /// Copies a complex loop <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddVariableLoopProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.VariableLoop);
            AddPropertyIfMissing(segment, Type.Name, Type.Control);
            AddPropertyIfMissing(segment, SubType.Name, SubType.VariableLoop);

            var placement = segment.descriptors.getPropertyAsString(LoopPlacement.Name);

            // Script path, notes, count and the per-variable keys go on the start segment only.
            if (placement.Equals(LoopPlacement.Start))
            {
                AddPropertyIfMissing(segment, VL.ScriptPath.Name, VL.ScriptPath.DefaultValue);
                AddPropertyIfMissing(segment, VL.ScriptNotes.Name, VL.ScriptNotes.DefaultValue);
                AddPropertyIfMissing(segment, LoopCount.Name, LoopCount.DefaultValue);

                // One modtype, data and goal key per variable, a to d.
                VL.ForEach(var =>
                {
                    AddPropertyIfMissing(segment, VL.VarModType[var].Name, VL.VarModType[var].DefaultValue);
                    AddPropertyIfMissing(segment, VL.VarData[var].Name, VL.VarData[var].DefaultValue);
                    AddPropertyIfMissing(segment, VL.VarGoal[var].Name, VL.VarGoal[var].DefaultValue);
                });
            }
            else if (placement.Equals(String.Empty))
            {
                throw new Exception("Loop Placement Missing!");
            }
        }
        #endregion
        #region Template Methods
        /// <summary>
        /// Copies a template playback <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddTemplatePlaybackProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.TemplatePlayback);
            AddPropertyIfMissing(segment, Type.Name, Type.Control);
            AddPropertyIfMissing(segment, SubType.Name, SubType.TemplatePlayback);

            // TemplatePath is typed StringProperty, so this reads the inherited field, which the
            // PathProperty constructor set to "none".
            AddPropertyIfMissing(segment, TemplatePath.Name, TemplatePath.DefaultValue);
        }
        #endregion
        #region GPIO Methods
        /// <summary>
        /// Copies a GPIO output <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddGPIOOutputProperties(Segment segment)
        {
            AddPropertyIfMissing(segment, Name.name, Name.GPIOOutput);
            AddPropertyIfMissing(segment, Type.Name, Type.Control);
            AddPropertyIfMissing(segment, SubType.Name, SubType.GPIOOutput);

            AddPropertyIfMissing(segment, GPIOModel.Name, GPIOModel.DefaultValue);

            // Stored as "ignore". The value dropdown's "0" has no case to change.
            AddPropertyIfMissing(segment, GPIOOut0Type.Name, GPIOOut0Type.DefaultValue.ToLower());
            AddPropertyIfMissing(segment, GPIOOut0Value.Name, GPIOOut0Value.DefaultValue);
            AddPropertyIfMissing(segment, GPIOOut0Duration.Name, GPIOOut0Duration.DefaultValue);

            AddPropertyIfMissing(segment, GPIOOut1Type.Name, GPIOOut1Type.DefaultValue.ToLower());
            AddPropertyIfMissing(segment, GPIOOut1Value.Name, GPIOOut1Value.DefaultValue);
            AddPropertyIfMissing(segment, GPIOOut1Duration.Name, GPIOOut1Duration.DefaultValue);

            AddPropertyIfMissing(segment, GPIOOut5Type.Name, GPIOOut5Type.DefaultValue.ToLower());
            AddPropertyIfMissing(segment, GPIOOut5Value.Name, GPIOOut5Value.DefaultValue);
            AddPropertyIfMissing(segment, GPIOOut5Duration.Name, GPIOOut5Duration.DefaultValue);
        }
        #endregion
        #region Network Methods
        public static class Protocol
        {
            /// <summary>
            /// This is the same key as LANType.Name, so the protocol written by
            /// AddNetworkPropertiesIfMissing and the LANType property share one slot.
            /// </summary>
            public const string Name = "lan_type";

            /// <summary>
            /// Transmission Control Protocol
            /// </summary>
            public const string TCP = "tcpip";

            /// <summary>
            /// Standard Communications Protocol for Instruments
            /// </summary>
            public const string SCPI = "scpi-raw";
        }

        /// <summary>
        /// Copies a LAN output <see cref="Segment"/>'s properties.
        /// </summary>
        public static void AddLANOutputProperties(Segment segment)
        {
            AddNetworkPropertiesIfMissing(segment, Name.LANOutput, SubType.LANOutput, Protocol.TCP);
        }

        private static void AddNetworkPropertiesIfMissing(Segment segment, string name, string subtype, string protocol)
        {
            AddPropertyIfMissing(segment, Name.name, name);
            AddPropertyIfMissing(segment, Type.Name, Type.Control);
            AddPropertyIfMissing(segment, SubType.Name, subtype);
            AddPropertyIfMissing(segment, Protocol.Name, protocol);

            AddPropertyIfMissing(segment, LANString.Name, LANString.DefaultValue);
            AddPropertyIfMissing(segment, LANAddress.Name, LANAddress.DefaultValue);
        }
        #endregion
        #region Add Missing Properties
        /// <summary>
        /// Copy properties from a similar <see cref="Segment"/>.
        /// </summary>
        /// <param name="segment"></param>
        public static void AddMissingProperties(Segment segment)
        {
            // The switch compares the stored display name exactly and case-sensitively against the
            // Name constants, e.g. "Simple Loop" rather than "simple_loop". Any other value
            // throws.
            var segmentType = segment.descriptors.getPropertyAsString(Name.name);

            switch (segmentType)
            {
                case Name.Sine:
                    AddSineProperties(segment);
                    break;

                case Name.Ripple:
                    AddRippleProperties(segment);
                    break;

                case Name.DC:
                    AddDCProperties(segment);
                    break;

                case Name.Triangle:
                    AddTriangleProperties(segment);
                    break;

                case Name.Square:
                    AddSquareProperties(segment);
                    break;

                case Name.Sawtooth:
                    AddSawtoothProperties(segment);
                    break;

                case Name.HSPulse:
                    AddHSPulseProperties(segment);
                    break;

                case Name.Trigger:
                    AddTriggerProperties(segment);
                    break;

                case Name.FixedLoop:
                    AddFixedLoopProperties(segment);
                    break;

                case Name.VariableLoop:
                    AddVariableLoopProperties(segment);
                    break;

                case Name.TemplatePlayback:
                    AddTemplatePlaybackProperties(segment);
                    break;

                case Name.GPIOOutput:
                    AddGPIOOutputProperties(segment);
                    break;

                case Name.LANOutput:
                    AddLANOutputProperties(segment);
                    break;

                default:
                    throw new Exception($"Unknown Segment: {segmentType}");
            }
        }

        private static void AddPeriodicPropertiesIfMissing(Segment segment)
        {
            // These apply to every periodic shape. Name and shape are set by the caller first.
            AddPropertyIfMissing(segment, Type.Name, Type.AWG);
            AddPropertyIfMissing(segment, SubType.Name, SubType.Periodic);

            // Amplitude, frequency and offset are sweepable, so each gets start and end value
            // keys, sweep keys and start and end VLVar keys. Amplitude and frequency also get
            // start and end unit keys. Other properties get single keys.
            AddPropertyIfMissing(segment, Amplitude.StartName, Amplitude.DefaultValue);
            AddPropertyIfMissing(segment, Amplitude.UOM.StartName, Amplitude.UOM.DefaultName);
            AddPropertyIfMissing(segment, Amplitude.EndName, Amplitude.DefaultValue);
            AddPropertyIfMissing(segment, Amplitude.UOM.EndName, Amplitude.UOM.DefaultName);

            // Ripple-shaped segments get no clip, ripple-enable, ripple amplitude or ripple
            // frequency keys. Every other periodic shape gets them, together with their UOM and
            // VLVar keys.
            if (segment.descriptors.getPropertyAsString(Shape.Name) != Shape.Ripple)
            {
                AddPropertyIfMissing(segment, ClipAmplitude.Name, ClipAmplitude.DefaultValue);
                AddPropertyIfMissing(segment, ClipAmplitude.UOM.Name, ClipAmplitude.UOM.DefaultName);
                AddPropertyIfMissing(segment, ClipAmplitude.VLVar.Name, VLVar.DefaultValue);

                AddPropertyIfMissing(segment, Ripple.Name, Ripple.DefaultValue);
                AddPropertyIfMissing(segment, RippleAmplitude.Name, RippleAmplitude.DefaultValue);
                AddPropertyIfMissing(segment, RippleAmplitude.UOM.Name, RippleAmplitude.UOM.DefaultName);
                AddPropertyIfMissing(segment, RippleAmplitude.VLVar.Name, VLVar.DefaultValue);
                AddPropertyIfMissing(segment, RippleFrequency.Name, RippleFrequency.DefaultValue);
                AddPropertyIfMissing(segment, RippleFrequency.UOM.Name, RippleFrequency.UOM.DefaultName);
                AddPropertyIfMissing(segment, RippleFrequency.VLVar.Name, VLVar.DefaultValue);
            }

            AddPropertyIfMissing(segment, Frequency.StartName, Frequency.DefaultValue);
            AddPropertyIfMissing(segment, Frequency.UOM.StartName, Frequency.UOM.DefaultName);
            AddPropertyIfMissing(segment, Frequency.EndName, Frequency.DefaultValue);
            AddPropertyIfMissing(segment, Frequency.UOM.EndName, Frequency.UOM.DefaultName);

            AddPropertyIfMissing(segment, Offset.StartName, Offset.DefaultValue);
            AddPropertyIfMissing(segment, Offset.EndName, Offset.DefaultValue);
            AddPropertyIfMissing(segment, Duration.Name, Duration.DefaultValue);
            AddPropertyIfMissing(segment, Duration.UOM.Name, Duration.UOM.DefaultName);

            // Sweep types default to "LIN" with parameter 5.
            AddPropertyIfMissing(segment, Amplitude.SweepType.Name, Amplitude.SweepType.DefaultValue);
            AddPropertyIfMissing(segment, Amplitude.SweepType.ParameterName, Amplitude.SweepType.Parameter);
            AddPropertyIfMissing(segment, Frequency.SweepType.Name, Frequency.SweepType.DefaultValue);
            AddPropertyIfMissing(segment, Frequency.SweepType.ParameterName, Frequency.SweepType.Parameter);
            AddPropertyIfMissing(segment, Offset.SweepType.Name, Offset.SweepType.DefaultValue);
            AddPropertyIfMissing(segment, Offset.SweepType.ParameterName, Offset.SweepType.Parameter);

            AddPropertyIfMissing(segment, Phase.Name, Phase.DefaultValue);
            AddPropertyIfMissing(segment, Phase.UOM.Name, Phase.UOM.DefaultName);

            AddPropertyIfMissing(segment, Calibration.Name, Calibration.DefaultValue);
            AddPropertyIfMissing(segment, Enabled.Name, Enabled.DefaultValue);

            AddPropertyIfMissing(segment, Amplitude.VLVar.StartName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Amplitude.VLVar.EndName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Frequency.VLVar.StartName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Frequency.VLVar.EndName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Offset.VLVar.StartName, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Offset.VLVar.EndName, VLVar.DefaultValue);
            // Phase and duration get one VLVar key each because they are not swept.
            AddPropertyIfMissing(segment, Phase.VLVar.Name, VLVar.DefaultValue);
            AddPropertyIfMissing(segment, Duration.VLVar.Name, VLVar.DefaultValue);

            AddPropertyIfMissing(segment, SegmentGain.Name, SegmentGain.DefaultValue);
        }

        private static void AddPropertyIfMissing(Segment segment, string name, object value)
        {
            // Only absent keys are written, so any value already on the segment is kept. This lets
            // every Add method run on a partly filled segment, and lets callers preset values
            // before calling one.
            var property = segment.descriptors.getProperty(name);

            if (property == null)
            {
                segment.descriptors.setProperty(name, value);
            }
        }
        #endregion
    }
}
