/*
 * Drives playback of a wave sequence to signal-generator firmware over Serial.Instance, as a
 * static state machine stepped by PlayerCoroutine. Play, CalTest.Play, Pause, Resume, Stop and
 * UpdatePlaying only store requests and flags, and the coroutine acts on them on its next pass,
 * moving between IDLE, ANALYZING, PLAYING, the two calibration modes and PAUSED. A SequenceWalker
 * subclass walks the segment list on its own thread, unrolling loops and inlining templates:
 * SequenceAnalyzer sums durations, and SequenceSerializer turns each wave into a request string
 * and queues it. The playback loop moves queued requests into the firmware cache as vacancies
 * allow, enables output once, and polls the playing segment ID to drive elapsed time, loop
 * counters, LAN output and trigger timeouts. The walker thread and the playback loop share static
 * tables that are cleared at the start of each run.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

public static class Sequencer
{
    /// <summary>
    /// Playback modes; PAUSED is entered and left only inside the playback loop.
    /// </summary>
    public enum State
    {
        IDLE, ANALYZING, PLAYING, PLAYING_CAL_TEST, PLAYING_CAL_SPECIAL, PAUSED
    }

    /// <summary>
    /// Wave of the last accepted play request; the idle branch starts a run only when it is
    /// non-null with at least one segment, and the loop lookup helpers read its top-level segments
    /// during playback. It is not cleared after a run.
    /// </summary>
    private static SWG_Wave.Wave RequestedRootWave = null;
    private static State CurrentState = State.IDLE;
    /// <summary>
    /// Mode the next run should enter; the idle branch resets it to IDLE on every pass, so with a
    /// leftover wave and NextPlay IDLE, assigning IDLE to state changes nothing and no run starts.
    /// </summary>
    private static State NextPlay = State.IDLE;
    public static State state
    {
        get { return CurrentState; }
        // Logs and notifies PlayerRequest only when the value actually changes, so assigning the
        // current state does nothing.
        private set
        {
            if (CurrentState != value)
            {
                CurrentState = value;
                Console.WriteLine("State Changed: " + value);
                PlayerRequest.PlayerStateChange(value);
            }
        }
    }

    public static void Generic(string message)
    {
        Console.WriteLine(message);
    }

    readonly static Thread player;

    /// <summary>
    /// Accepted only while idle; other calls are ignored without notice. It stores wave.DeepCopy()
    /// rather than the caller's object, and analyze chooses whether a duration pass runs before
    /// playback.
    /// </summary>
    public static void Play(SWG_Wave.Wave wave, bool analyze = false)
    {
        if (Sequencer.state != State.IDLE)
        {
            return;
        }
        RequestedRootWave = wave.DeepCopy();
        NextPlay = analyze ? State.ANALYZING : State.PLAYING;
    }

    private static string TriggerMessageCandidate;
    private static bool resume = false;

    /// <summary>
    /// Stores the message and raises a flag that the playback loop handles on its next pass: from
    /// PAUSED it resumes output, otherwise it fires the playing trigger segment if the message
    /// matches that trigger's pattern, or regardless for triggers without one. The flag is cleared
    /// on every pass, so a resume with no trigger in play is discarded.
    /// </summary>
    public static void Resume(string receivedMessage = "")
    {
        TriggerMessageCandidate = receivedMessage;
        resume = true;
    }

    private static double PauseVoltage = 0.0;
    private static bool pause = false;

    /// <summary>
    /// Honoured only in PLAYING; the playback loop then holds the output at this voltage through
    /// SetWaveOffset, so it is offset-corrected and trimmed, and disables the wave.
    /// </summary>
    public static void Pause(double voltage)
    {
        if (Sequencer.state != State.PLAYING)
        {
            return;
        }
        PauseVoltage = voltage;
        pause = true;
    }

    /// <summary>
    /// True only while idle with the stop flag still set, that is after a run ended by Stop; the
    /// flag is cleared when the next run starts, and a run that finished on its own reports false.
    /// </summary>
    public static bool Stopped
    {
        get { return Sequencer.state == State.IDLE ? stop : false; }
    }

    private static bool stop = false;
    /// <summary>
    /// Ignored while idle. The flag ends the analyzer wait and the playback loop; it is also raised
    /// internally on cache-status failures and trigger timeouts.
    /// </summary>
    public static void Stop()
    {
        if (Sequencer.state == State.IDLE)
        {
            return;
        }

        stop = true;
    }

    private static bool update_playing = false;
    /// <summary>
    /// Only the two calibration modes act on this flag, resending the playing segment with its
    /// current descriptors; it is cleared when each run starts.
    /// </summary>
    public static void UpdatePlaying()
    {
        update_playing = true;
    }

    /// <summary>
    /// Iteration counts of the loops currently open while the walker thread expands the sequence,
    /// outermost first; joined by | they become the L: field of each request, e.g. counts 2 and 1
    /// give "2|1".
    /// </summary>
    private static List<int> loops = new List<int>();

    /// <summary>
    /// Set once the first cache fill has enabled the wave output; ResetWave clears it, and the
    /// underflow check applies only while it is true.
    /// </summary>
    private static bool cached = false;

    /// <summary>
    /// When false, SerializeWaveform uses a trim of 0, so amplitudes, clips and ripple amplitudes
    /// are sent as zero, and SetWaveOffset forces the requested voltage to 0 before the system
    /// offset correction.
    /// </summary>
    public static bool output_enable = true;

    /// <summary>
    /// Maps the segment's shape property to the single letter that opens the F: field; DC and an
    /// empty shape share the sine letter, and any other shape makes the dictionary lookup throw
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, char> WaveShapeMap = new Dictionary<string, char>
    {
        {"gpo"     , 'G'},
        {"ripple"  , 'R'}, {"pulse", 'P'},
        {"triangle", 'T'}, {"sawtooth", 'W'},
        {"square"  , 'Q'}, {"sine", 'S'},
        {"DC"      , 'S'}, {string.Empty, 'S'}
    };

    /// <summary>
    /// Last ADC reading taken in the calibration modes after GetADCMagnitude's scaling, or 0 after
    /// a failed read.
    /// </summary>
    public static float magnitude = 0;

    static Sequencer()
    {
        Sequencer.state = State.IDLE;
    }

    /// <summary>
    /// Pause of about 33 ms between passes of Player.
    /// </summary>
    private static void Yield()
    {
        Thread.Sleep(33);
    }

    /// <summary>
    /// Each pass calls PlayerCoroutine, calls MoveNext on the enumerator it returns and then
    /// sleeps; the loop ends once MoveNext returns false.
    /// </summary>
    private static void Player()
    {
        while (PlayerCoroutine().MoveNext())
        {
            Yield();
        }
    }

    /// <summary>
    /// A bool concatenates as True or False, so the payload is V:True or V:False; the calibration
    /// modes switch this on at run start and every run switches it off when playback returns.
    /// </summary>
    private static void SetADCEnable(bool enable)
    {
        Serial.Instance.TX("\x01" + "ASE" + "\x02" + "V:" + enable + "\x03" + "\x04");
    }

    /// <summary>
    /// Last amp status byte seen; AmpStatusChanged fires only when a new reading differs from it.
    /// </summary>
    private static byte LastAmpStatusValue = 0;
    public delegate void AmpStatusChangedEventHandler(AmpStatus ampStatus);
    public static event AmpStatusChangedEventHandler AmpStatusChanged;

    private delegate void AddWaveDelegate(SWG_Wave.Segment segment, string segmentID, string loopID, string preserializedExtras = "");

    /// <summary>
    /// Uses 0 when the request fails or VALUE does not parse, since byte.TryParse writes 0 on
    /// failure; logs and raises AmpStatusChanged on any change, then records the reading. The
    /// playback loop calls it on every pass where the cache is full or the sequence fully loaded.
    /// </summary>
    private static void GetAmpStatus()
    {
        AmpStatus ampStatus;
        FirmwareResponse ampStatusReponse = new FirmwareResponse(Serial.Instance.TX(string.Empty));
        if (ampStatusReponse.Success)
        {
            byte.TryParse(ampStatusReponse.VALUE.ToString(), out ampStatus.Byte);
        }
        else
        {
            ampStatus.Byte = 0;
        }

        if (ampStatus.Byte != LastAmpStatusValue)
        {
            Console.WriteLine("Amp Status: 0x" + ampStatus.Byte.ToString("X"));
            if (AmpStatusChanged != null)
            {
                AmpStatusChanged(ampStatus);
            }
        }

        LastAmpStatusValue = ampStatus.Byte;
    }

    /// <summary>
    /// Bit flags of the amp status byte; HasState tests one flag, e.g. a byte of 0xA0 reports both
    /// Run and Ready.
    /// </summary>
    public struct AmpStatus
    {
        public byte Byte;

        public enum States : byte
        {
            Interlock = 0x01,
            Fault = 0x02,
            Overload = 0x04,
            Overvoltage = 0x08,
            Overtemp = 0x10,
            Run = 0x20,
            Ready = 0x80
        }

        public bool HasState(States state)
        {
            return (Byte & (byte)state) != 0;
        }
    }

    /// <summary>
    /// Parses an unsigned value from the firmware reply; a failed request logs and yields 0, and a
    /// reply that does not parse also yields 0.
    /// </summary>
    private static uint GetGPIs()
    {
        FirmwareResponse gpiStatusResponse = new FirmwareResponse(Serial.Instance.TX(string.Empty));
        uint gpiStatus;
        if (gpiStatusResponse.Success)
        {
            uint.TryParse(gpiStatusResponse.VALUE.ToString(), out gpiStatus);
        }
        else
        {
            Console.WriteLine("GetGPIs ERROR");
            gpiStatus = 0;
        }

        return gpiStatus;
    }

    public static string FirmwareVersion
    {
        get;
        private set;
    }

    /// <summary>
    /// Keeps the last space-separated word of the reply's VALUE as FirmwareVersion, e.g. "alpha
    /// beta gamma" gives gamma. Any exception while reading it is logged and leaves the version
    /// unchanged; the raw reply is returned either way.
    /// </summary>
    public static string GetDeviceInfo()
    {
        var rx = Serial.Instance.TX(string.Empty);
        var response = new FirmwareResponse(rx);
        try
        {
            var split_results = response.VALUE.ToString().Split(' ');
            if (split_results.Length > 0)
                FirmwareVersion = split_results[split_results.Length - 1];
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }

        return rx;
    }

    public static bool Program(string filename, out string result)
    {
        bool success = true;
        result = "PROGRAMMING_START";
        return success;
    }

    /// <summary>
    /// Calibration values applied when serializing output: GainTrim multiplies every voltage sent
    /// to the firmware, and SystemGain is its reciprocal.
    /// </summary>
    public static class CalVals
    {
        private static double SystemOffsetValue = 0.0;
        /// <summary>
        /// Subtracted from every offset voltage by SetWaveOffset. Setting it marks Dirty so the
        /// idle branch resends the offset on its next pass; gain changes on their own do not set
        /// Dirty.
        /// </summary>
        public static double SystemOffset
        {
            get { return SystemOffsetValue; }
            set
            {
                SystemOffsetValue = value;
                Dirty = true;
            }
        }

        private static double gainTrim = DEFAULT_GAIN_TRIM;
        public static double GainTrim
        {
            get { return gainTrim; }
            // Non-positive values fall back to 0.05, so the trim never becomes zero or negative
            // and SystemGain's reciprocal stays finite.
            private set { gainTrim = value > 0.0 ? value : DEFAULT_GAIN_TRIM; }
        }

        public static double SystemGain
        {
            get { return 1 / GainTrim; }
            // Stores the reciprocal, e.g. a gain of 25 gives a trim of 0.04; a zero or negative
            // gain passes 0.0, which the GainTrim setter replaces with 0.05, the reciprocal of
            // DEFAULT_SYSTEM_GAIN 20.
            set { GainTrim = value > 0.0 ? 1 / value : 0.0; }
        }

        /// <summary>
        /// global_gain is taken as the trim itself, not as a gain, and global_offset goes through
        /// SystemOffset, which marks Dirty.
        /// </summary>
        public static SWG_Wave.PropertyList Descriptors
        {
            set
            {
                GainTrim = value.getPropertyAsDouble("global_gain");
                SystemOffset = value.getPropertyAsDouble("global_offset");
            }
        }

        public const double DEFAULT_SYSTEM_OFFSET = 0.0;
        public const double DEFAULT_SYSTEM_GAIN = 20.0;
        private const double DEFAULT_GAIN_TRIM = 0.05;

        public static bool Dirty = true;
    }

    /// <summary>
    /// Two calibration sequences built once in the static constructor: a single open-ended periodic
    /// sine, and a loop of three slots whose middle slot holds the segment under test. Play points
    /// RequestedRootWave straight at these shared objects.
    /// </summary>
    public class CalTest
    {
        private static readonly SWG_Wave.Wave SineWave;
        private static readonly SWG_Wave.PropertyList SineDescriptors;
        public const double DEFAULT_SINE_AMPLITUDE = 1.0;
        /// <summary>
        /// Writes straight into the sine segment's descriptors, so the next sine run uses it, and a
        /// running sine test resends it after UpdatePlaying.
        /// </summary>
        public static double SineAmplitude
        {
            set { SineDescriptors.setPropertyPair(SWG_Wave.SegmentProperties.Amplitude.Name, value); }
        }
        /// <summary>
        /// Frequencies above Frequency.MaxValue switch the shape to ripple and others use sine; the
        /// frequency itself is stored in both cases.
        /// </summary>
        public static double SineFrequency
        {
            set
            {
                SineDescriptors.setPropertyPair(SWG_Wave.SegmentProperties.Frequency.Name, value);
                if (value > SWG_Wave.SegmentProperties.Frequency.MaxValue)
                {
                    SineDescriptors.setProperty("shape", "ripple");
                }
                else
                {
                    SineDescriptors.setProperty("shape", "sine");
                }
            }
        }

        private static readonly SWG_Wave.Wave LoopWave;
        /// <summary>
        /// Slot indices in LoopWave: the loop start that carries the variables, the test segment,
        /// and the loop end.
        /// </summary>
        public const int LoopWaveVarStartIdx = 0;
        public const int LoopWaveSegmentIdx = 1;
        public const int LoopWaveVarEndIdx = 2;
        /// <summary>
        /// Null until Play(testSegment, vars) has filled the middle slot.
        /// </summary>
        public static SWG_Wave.Segment LoopedSegment
        {
            get { return LoopWave.segments[LoopWaveSegmentIdx]; }
        }

        /// <summary>
        /// SineDescriptors has to be assigned before the SineAmplitude and SineFrequency setters
        /// run, because both write into it.
        /// </summary>
        static CalTest()
        {
            // create default sine wave test
            SineWave = new SWG_Wave.Wave();
            var sine = new SWG_Wave.Segment();
            SineDescriptors = sine.descriptors;
            SineDescriptors.setProperty("type", "AWG");
            SineDescriptors.setProperty("sub_type", "periodic");
            SineDescriptors.setProperty("enabled", true);
            SineAmplitude = DEFAULT_SINE_AMPLITUDE;
            SineFrequency = SWG_Wave.SegmentProperties.Frequency.DefaultValue;
            // The maximum duration makes the sine open-ended; the analyzer leaves such segments
            // out of TotalDuration.
            SineDescriptors.setProperty("duration", SWG_Wave.SegmentProperties.MaxDuration);
            SineWave.segments.Add(sine);

            // create script variable loop test
            LoopWave = new SWG_Wave.Wave();
            // The null inserted at index 1 afterwards moves whatever LoopSegments placed there up
            // by one, so the three index constants match the layout when LoopSegments returned two
            // segments.
            LoopWave.segments.InsertRange(LoopWaveVarStartIdx,
                SWG_Wave.SegmentProperties.LoopSegments("complex_loop", 2, 1, "script"));
            LoopWave.segments.Insert(LoopWaveSegmentIdx, null);
        }

        public CalTest()
        {
        }

        /// <summary>
        /// Runs the sine test in PLAYING_CAL_TEST, where UpdatePlaying resends it and every pass
        /// reads the ADC magnitude.
        /// </summary>
        public static void Play()
        {
            Sequencer.RequestedRootWave = SineWave;
            Sequencer.NextPlay = State.PLAYING_CAL_TEST;
        }

        /// <summary>
        /// Copies vars[k] into the loop start's k-th variable property for each index VL.ForEach
        /// passes, so vars needs an element for every such index.
        /// </summary>
        private static void SetVars(double[] vars)
        {
            var varProps = LoopWave.segments[LoopWaveVarStartIdx].descriptors;
            SWG_Wave.SegmentProperties.VL.ForEach((var) =>
            {
                varProps.setProperty(
                    SWG_Wave.SegmentProperties.VL.VarData[var].Name, vars[var]);
            });
        }

        /// <summary>
        /// The copy of the test segment gets the maximum duration before it replaces the middle
        /// slot, and vars seed the loop variables that VariableModifyLoop applies to it.
        /// </summary>
        public static void Play(SWG_Wave.Segment testSegment, double[] vars)
        {
            SetVars(vars);

            var seg = new SWG_Wave.Segment(testSegment);
            var props = seg.descriptors;
            props.setProperty(SWG_Wave.SegmentProperties.Duration.Name, SWG_Wave.SegmentProperties.MaxDuration);
            LoopWave.segments[LoopWaveSegmentIdx] = seg;

            Sequencer.RequestedRootWave = LoopWave;
            Sequencer.NextPlay = State.PLAYING_CAL_SPECIAL;
        }

        /// <summary>
        /// Updates the loop variables and the test segment's seg_gain, then flags the running loop,
        /// which reapplies the variables to the test segment and resends it.
        /// </summary>
        public static void Update(double waveGain, double[] vars)
        {
            SetVars(vars);

            var props = LoopWave.segments[LoopWaveSegmentIdx].descriptors;
            props.setProperty(
                SWG_Wave.SegmentProperties.SegmentGain.Name, waveGain);
            Sequencer.UpdatePlaying();
        }
    }

    /// <summary>
    /// Each MoveNext runs one pass of the state machine: the default branch resends a pending
    /// calibration offset and starts a requested run, ANALYZING waits on a SequenceAnalyzer, and
    /// the playing branches reset per-run tables, set up the hardware and hand over to Play.
    /// </summary>
    public static IEnumerator PlayerCoroutine()
    {
        while (true)
        {
            switch (Sequencer.state)
            {
                default:
                    // Dirty is set by SystemOffset changes, so a new offset reaches the firmware
                    // while idle.
                    if (Sequencer.CalVals.Dirty)
                    {
                        Sequencer.SetWaveOffset();
                    }
                    if (Sequencer.RequestedRootWave != null && Sequencer.RequestedRootWave.segments.Count > 0)
                    {
                        // Clearing stop here lets the new run proceed and makes Stopped report
                        // false again.
                        Sequencer.stop = false;
                        Sequencer.state = Sequencer.NextPlay;
                    }
                    // Reset on every pass, so one request starts at most one run.
                    Sequencer.NextPlay = State.IDLE;
                    break;

                case State.ANALYZING:
                    // The analyzer walks on its own thread; this branch only yields until it
                    // reports Done or Stop is called. The walk itself checks only whether state
                    // has become IDLE.
                    var analyzer = new SequenceAnalyzer(Sequencer.RequestedRootWave.segments);
                    while (!stop && !analyzer.Done)
                    {
                        yield return null;
                    }
                    // A completed analysis moves straight to normal playback with TotalDuration
                    // filled in; a stopped one returns to idle with the stop flag still set.
                    state = analyzer.Done ? State.PLAYING : State.IDLE;
                    break;

                case State.PLAYING:    // Normal Mode
                case State.PLAYING_CAL_TEST: // Special Modes
                case State.PLAYING_CAL_SPECIAL:
                    // Every per-run table is emptied before Play creates the serializer whose
                    // walker thread fills them again.
                    Sequencer.SegmentDurations.Clear();
                    Sequencer.ElapsedTime = 0.0;

                    Sequencer.LoopIterationTable.Clear();
                    Sequencer.MonitoredLoopCounts.Clear();
                    Sequencer.loops.Clear();
                    Sequencer.LAN_Output_Segments.Clear();
                    Trigger.Segments.Clear();
                    Trigger.LAN.Regexes.Clear();
                    Trigger.Timeouts.Clear();
                    Trigger.LAN.Tries = 0;
                    // Resume and update requests left over from before this run are dropped.
                    Sequencer.resume = update_playing = false;

                    GPIOModes.Apply();
                    ResetWave();
                    GetCacheStatus();
                    // The ADC is enabled only in the calibration modes, where the loop reads the
                    // magnitude on every pass.
                    SetADCEnable(Sequencer.state != State.PLAYING);
                    
                    // Yields the enumerator returned by Play; the cleanup lines below run only
                    // when this coroutine is advanced again.
                    yield return Play(RequestedRootWave.segments);

                    SetADCEnable(false);
                    // An invalid root index means nothing is playing, the same value GetWaveIDs
                    // sets after a failed reply.
                    Sequencer.PlayingRootIndex = INVALID_SEGMENT_ID;
                    ResetWave();
                    state = State.IDLE;
                    break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Runs one playback until stop or done. Each pass handles calibration updates, pause, resume
    /// or trigger requests, then moves queued requests into the firmware cache, enables output
    /// after the first fill, and polls the playing segment. Without a templateID, done needs the
    /// walk finished, its queue drained and PlayingRootIndex invalid.
    /// </summary>
    private static IEnumerator Play(SWG_Wave.SegmentList segments, string templateID = null)
    {
        bool inTemplate = templateID != null;

        // Constructing the serializer starts the walker thread that fills its request queue.
        var serializer = new SequenceSerializer(segments);

        Console.WriteLine("Count: " + segments.Count);
        bool done = false;
        while (!stop && !done)
        {

            // MONITOR PLAYING STATE
            if (Sequencer.state == State.PLAYING_CAL_TEST)
            {
                // In the sine test segments[0] is the whole wave, resent with its current
                // descriptors.
                if (Sequencer.update_playing)
                {
                    if (segments.Count > 0)
                    {
                        Sequencer.UpdatePlayingSegment(segments[0]);
                    }
                    Sequencer.update_playing = false;
                }

                Sequencer.GetADCMagnitude();
            }
            if (Sequencer.state == State.PLAYING_CAL_SPECIAL)
            {
                if (Sequencer.update_playing)
                {
                    // Reapplies the loop variables to the body between the start and end slots
                    // before the test segment is resent.
                    Sequencer.VariableModifyLoop(segments, CalTest.LoopWaveVarStartIdx, CalTest.LoopWaveVarEndIdx);
                    Sequencer.UpdatePlayingSegment(CalTest.LoopedSegment);
                    Sequencer.update_playing = false;
                }

                Sequencer.GetADCMagnitude();
            }

            // MONITOR PAUSE/RESUME STATE
            if (pause)
            {
                // The pause is applied here rather than in Pause: the output is held at
                // PauseVoltage and the wave disabled until Resume or Stop.
                Sequencer.pause = false;
                Sequencer.state = Sequencer.State.PAUSED;
                Sequencer.SetWaveOffset(PauseVoltage);
                Sequencer.SetWaveEnable(false);
            }
            else if (Sequencer.state == Sequencer.State.PAUSED && (Sequencer.resume || Sequencer.stop))
            {
                // A stop while paused also lands here, so the run leaves PAUSED, keeps the wave
                // disabled, restores the offset and then ends at the loop condition.
                Sequencer.state = Sequencer.State.PLAYING;
                Sequencer.SetWaveEnable(!Sequencer.stop);
                Sequencer.SetWaveOffset();
            }
            else if (Sequencer.resume)
            {
                // Refreshes the playing ID first so the trigger lookup uses the segment now on the
                // output.
                Sequencer.GetWaveIDs();
                if (Trigger.Segments.ContainsKey(Sequencer.PlayingSegmentID))
                {
                    if (Sequencer.Trigger.LAN.Regexes.ContainsKey(Sequencer.PlayingSegmentID))
                    {
                        Regex regex = Sequencer.Trigger.LAN.Regexes[Sequencer.PlayingSegmentID];
                        Console.WriteLine("Regex: " + regex);

                        // Regex.Match is unanchored, so the pattern may occur anywhere in the
                        // message; a miss leaves the trigger waiting for the next resume.
                        if (regex.Match(TriggerMessageCandidate).Success)
                        {
                            Console.WriteLine("PLAYING: Triggering");
                            Sequencer.StartNextWave();
                            Sequencer.Trigger.LAN.Tries = 0;
                        }
                        else
                        {
                            Console.WriteLine("Could not match '" + TriggerMessageCandidate + "' with '" + regex + "'");
                        }
                    }
                    else
                    {
                        Console.WriteLine("PLAYING: Triggering");
                        Sequencer.StartNextWave();
                    }
                }
            }

            // Each resume is considered on one pass only.
            Sequencer.resume = false;

            // STUFF LOOP
            bool cacheIsFull = Sequencer.CacheVacancies <= 0;
            // cachingComplete means the walk has finished and its queue is empty, because Ready
            // then only tests for a non-empty queue. The coroutine yields when the cache is full,
            // caching is complete or an underflow has been seen; the underflow flag stays set, so
            // after one the loop yields on every pass.
            bool cachingComplete = serializer.Done && !serializer.Ready;
            if (cacheIsFull || cachingComplete || Sequencer.CacheUnderflowed)
            {
                yield return null;
            }

            // A full cache is polled again rather than written; otherwise ready requests go out in
            // one batch sized to the current vacancies.
            if (cacheIsFull)
            {
                Sequencer.GetCacheStatus();
            }
            else if (serializer.Ready)
            {
                var vacancies = Sequencer.CacheVacancies;
                // Next concatenates up to vacancies queued requests into one transmission and
                // writes back how many it took; the firmware's reply is parsed as the new cache
                // status.
                var rawRequest = serializer.Next(ref vacancies);
                var cacheStatusResponse = new FirmwareResponse(Serial.Instance.TX(rawRequest));
                ParseCacheStatus(cacheStatusResponse);
                // After output has started, a cache holding no more entries than were just sent
                // counts as an underflow. E.g. a capacity of 127 and a reply of 124 free give 123
                // vacancies, so 4 are cached; with 5 just sent, the flag is set.
                var cachedWaves = CacheCapacity - CacheVacancies;
                if (Sequencer.cached && cachedWaves <= vacancies)
                {
                    Sequencer.CacheUnderflowed = true;
                }
            }

            if (cacheIsFull || cachingComplete)
            {
                // Output is enabled once per run, on the first pass where the cache is full or the
                // whole sequence is loaded.
                Sequencer.GetAmpStatus();

                if (!Sequencer.cached)
                {
                    Sequencer.SetWaveEnable(true);
                    Sequencer.cached = true;
                }

                // This poll drives elapsed time, loop counts, LAN output, trigger timeouts and the
                // end-of-run check below.
                Sequencer.GetWaveIDs();
            }

            if (serializer.Done)
            {
                // With a templateID, done follows the walk alone; otherwise the queue must be
                // drained and the firmware must have stopped reporting a valid root segment.
                done = inTemplate || (cachingComplete && Sequencer.PlayingRootIndex == INVALID_SEGMENT_ID);
            }
        }
    }

    /// <summary>
    /// Applies variable overrides to each segment strictly between startIdx and endIdx, using the
    /// variables on the loop start at startIdx; only properties ending in _var whose first item is
    /// not "--" are applied.
    /// </summary>
    private static void VariableModifyLoop(SWG_Wave.SegmentList segments, int startIdx, int endIdx)
    {
        for (int i = startIdx + 1; i < endIdx; ++i)
        {
            var props = segments[i].descriptors;
            for (int j = 0; j < props.Count; ++j)
            {
                SWG_Wave.Property prop = props[j];
                if (prop.name.EndsWith("_var") && (string)prop.items[0] != "--")
                {
                    VariableModify(props, prop.name, segments[startIdx].descriptors);
                }
            }
        }
    }

    /// <summary>
    /// The first character of the _var property's value is looked up with VL.IndexOf; an index out
    /// of range or an empty value array leaves the segment unchanged. The target is the name
    /// without _var, e.g. start_amplitude_var writes start_amplitude, and the iteration is the loop
    /// start's i.
    /// </summary>
    private static void VariableModify(SWG_Wave.PropertyList segmentProps, string property_var, SWG_Wave.PropertyList varProps)
    {
        int var = SWG_Wave.SegmentProperties.VL.IndexOf(segmentProps.getPropertyAsString(property_var)[0]);
        if (var >= 0 && var < SWG_Wave.SegmentProperties.VL.VarData.Length)
        {
            double[] vals = varProps.getPropertyAsDoubleArray(SWG_Wave.SegmentProperties.VL.VarData[var].Name);
            if (vals.Length > 0)
            {
                string trimmedName = property_var.Replace("_var", string.Empty);
                int i = (int)varProps.getPropertyAsDouble("i");
                switch (varProps.getPropertyAsString(SWG_Wave.SegmentProperties.VL.VarModType[var].Name))
                {
                    // linear: vals holds start, end and step, and the step's sign flips when start
                    // is above end. E.g. 10, 4, 2 with i = 2 gives 10 - 4 = 6; the end value is
                    // used only for that comparison.
                    case "linear":
                        double delta = vals[2];
                        if (delta == 0)
                        {
                            break;
                        }
                        double startVal = vals[0];
                        double endVal = vals[1];
                        if (startVal > endVal)
                        {
                            delta *= -1;
                        }
                        segmentProps.setProperty(trimmedName, startVal + delta * i);
                        break;

                    // script: vals is a list indexed by iteration, and iterations past its end
                    // keep the value already set.
                    case "script":
                        if (i < vals.Length)
                        {
                            segmentProps.setProperty(trimmedName, vals[i]);
                        }
                        break;

                    default:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// The sine test also resends the offset, so calibration changes arrive together with the
    /// segment.
    /// </summary>
    private static void UpdatePlayingSegment(SWG_Wave.Segment segment)
    {
        if (Sequencer.state == State.PLAYING_CAL_TEST)
        {
            Sequencer.SetWaveOffset();
        }

        string serializedWave = SerializeWaveform(segment.descriptors);
        Console.WriteLine(serializedWave);
        // WU carries only the waveform fields, without the duration, ID and loop fields that WA
        // requests add.
        Serial.Instance.TX("\x01" + "WU" + "\x02" + serializedWave + "\x03" + "\x04");
    }

    /// <summary>
    /// Walks a segment list on a thread started by the constructor and calls AddWave once per wave
    /// in play order: loops are unrolled, templates inlined, and trigger, GPIO and LAN segments
    /// turned into waves. In C# subclass field initializers run before this base constructor, so a
    /// subclass's queue already exists when the thread calls AddWave.
    /// </summary>
    private abstract class SequenceWalker
    {
        /// <summary>
        /// Loop ID attached to each wave; it is rebuilt each time a loop marker is processed.
        /// </summary>
        private string CurrentLoopID;
        /// <summary>
        /// Output mask left by the last GPIO segment of this walk, read by ports set to ignore.
        /// </summary>
        private uint PreviousGPOs;

        public SequenceWalker(SWG_Wave.SegmentList segments)
        {
            new Thread(() => { Traverse(segments); }).Start();
        }

        /// <summary>
        /// Set only when the root walk reaches its end; a walk cut short because the state became
        /// IDLE never sets it.
        /// </summary>
        public virtual bool Done { get; private set; }

        protected abstract void AddWave(SWG_Wave.Segment segment, string segmentID, string loopID, string preserializedExtras = "");

        /// <summary>
        /// Segment IDs are the index prefixed by templateID, so a template at root index 3 yields
        /// 3.0, 3.1 and so on. Loop markers rewrite i to jump, and the walk returns as soon as the
        /// sequencer is idle.
        /// </summary>
        private void Traverse(SWG_Wave.SegmentList segments, string templateID = null)
        {
            int i = 0;
            while (i < segments.Count)
            {
                if (Sequencer.state == State.IDLE)
                {
                    return;
                }
     
                SWG_Wave.Segment segment = segments[i];
                string segmentID = templateID + i;

                switch (segment.descriptors.getPropertyAsString("type"))
                {
                    case "control":
                        var subType = segment.descriptors.getPropertyAsString("sub_type");
                        switch (subType)
                        {
                            case "gpio_output":
                                AddGPO(segment, segmentID);
                                break;
                            case "lan_output":
                                // Registered once per ID for OutputIfPlayingLAN, and a blank wave
                                // of maximum duration holds the output until that method advances
                                // past it.
                                if (!(Sequencer.LAN_Output_Segments.ContainsKey(segmentID)))
                                {
                                    Sequencer.LAN_Output_Segments.Add(segmentID, segment);
                                }
                                var noopSegment = new SWG_Wave.Segment();
                                noopSegment.descriptors.setProperty("duration", SWG_Wave.SegmentProperties.MaxDuration);
                                AddWave(noopSegment, segmentID, CurrentLoopID);
                                break;
                            case "trigger":
                                var triggerProps = segment.descriptors;
                                SWG_Wave.Segment prevSegment = null;
                                SWG_Wave.PropertyList prevProps = null;
                                var hold_signal = false;
                                // hold_signal is honoured only when the trigger directly follows
                                // an AWG segment.
                                if(i > 0)
                                {
                                    prevSegment = segments[i - 1];
                                    prevProps = prevSegment.descriptors;
                                    if (prevProps.getPropertyAsString("type") == "AWG")
                                    {
                                        hold_signal = triggerProps.getPropertyAsBool("hold_signal");
                                    }
                                }
                                
                                var timeout_duration = triggerProps.getPropertyAsDouble("timeout");
                                // Registers the trigger's pattern, timeout and segment under this
                                // ID for the playback loop.
                                Sequencer.Trigger.Add(segment, segmentID, timeout_duration);
                                SWG_Wave.Segment wave; 
                                
                                if (hold_signal)
                                {
                                    // A copy of the previous AWG with each start value set to its
                                    // end value, so the output stays at the offset, amplitude and
                                    // frequency that segment finished on.
                                    wave = new SWG_Wave.Segment(prevSegment);
                                    var triggerWaveProps = wave.descriptors;

                                    Action<string> propPairMatch = (prop) => { triggerWaveProps.setProperty("start_" + prop,
                                        triggerWaveProps.getPropertyAsDouble("end_" + prop)); };
                                    propPairMatch("offset");
                                    propPairMatch("amplitude");
                                    propPairMatch("frequency");
                                }
                                else
                                {
                                    wave = new SWG_Wave.Segment();
                                }
                                
                                wave.descriptors.setProperty("duration", SWG_Wave.SegmentProperties.MaxDuration);
                                // The extras carry the GPIO interrupt masks for this trigger.
                                AddWave(wave, segmentID, CurrentLoopID, GPIOModes.SerializeIRQs(triggerProps));
                                break;
                            case "template_playback":
                                string path = segment.descriptors.getPropertyAsString("template_path");
                                // The template is loaded from file and walked recursively with
                                // this ID and a dot as prefix; the recursive call does not set
                                // Done.
                                var wav = FileRequest.ConvertPathsInWave(SWG_Wave.Wave.loadWaveFile(path), path, false);
                                Traverse(wav.segments, segmentID + ".");
                                break;
                            case "simple_loop":
                            case "complex_loop":
                                // The loop counter lives in the start marker's i property and the
                                // end marker jumps back to the start. E.g. loop_count 2: the first
                                // visit sets i to 1 and the body plays, the end jumps back, i
                                // becomes 2 and the body plays again, then the third visit resets
                                // i to 0 and jumps to the end marker, which ++i then passes. With
                                // loop_count 0 the body is skipped.
                                bool isComplex = subType == "complex_loop";
                                string loopPlacement = segment.descriptors.getPropertyAsString("loop_placement");

                                if (loopPlacement == "start")
                                {
                                    int currentCount = (int)segment.descriptors.getPropertyAsDouble("i");
                                    int loopPair = (int)segment.descriptors.getPropertyAsDouble("loop_pair");
                                    int maxCount = (int)segment.descriptors.getPropertyAsDouble("loop_count");

                                    // A complex loop applies its variables once before the first
                                    // iteration and the end marker applies them for later ones, so
                                    // iteration n plays with the values for i = n - 1.
                                    if (isComplex && currentCount == 0)
                                    {
                                        for (int j = i + 1; j < segments.Count; ++j)
                                        {
                                            if (loopPair == (int)segments[j].descriptors.getPropertyAsDouble("loop_pair"))
                                            {
                                                Sequencer.VariableModifyLoop(segments, i, j);
                                                break;
                                            }
                                        }
                                    }
                                    if (currentCount < maxCount)
                                    {
                                        if (currentCount == 0)
                                        {
                                            // The first entry pushes a new slot on the loop stack,
                                            // and every visit writes the current count into the
                                            // innermost slot.
                                            Sequencer.loops.Add(currentCount);
                                        }
                                        currentCount++;
                                        segment.descriptors.setProperty("i", (double)currentCount);
                                        Sequencer.loops[Sequencer.loops.Count - 1] = currentCount;
                                    }
                                    else
                                    {
                                        // Resetting i lets the same loop run again when it is
                                        // reached later, e.g. inside an outer loop.
                                        segment.descriptors.setProperty("i", 0.0);
                                        if (maxCount > 0)
                                        {
                                            // Pops only when a slot was pushed, which for maxCount
                                            // 0 never happened.
                                            Sequencer.loops.RemoveAt(Sequencer.loops.Count - 1);
                                        }
                                        for (int j = i + 1; j < segments.Count; ++j)
                                        {
                                            if (loopPair == (int)segments[j].descriptors.getPropertyAsDouble("loop_pair"))
                                            {
                                                segment = segments[j];
                                                i = j;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (loopPlacement == "end")
                                {
                                    bool foundMatching = false;
                                    int loopPair = (int)segment.descriptors.getPropertyAsDouble("loop_pair");
                                    int origIdx = i;
                                    // Searches back for the nearest earlier segment with the same
                                    // loop_pair and resumes there without ++i, so the start marker
                                    // is evaluated again.
                                    for (int j = i - 1; j >= 0; --j)
                                    {
                                        if (loopPair == (int)segments[j].descriptors.getPropertyAsDouble("loop_pair"))
                                        {
                                            segment = segments[j];
                                            i = j;
                                            foundMatching = true;
                                            break;
                                        }
                                    }
                                    if (foundMatching)
                                    {
                                        if (isComplex)
                                        {
                                            // Prepares the body for the next iteration from the
                                            // start marker's current i.
                                            Sequencer.VariableModifyLoop(segments, i, origIdx);
                                        }
                                        continue;
                                    }
                                }

                                // Rebuilt after every loop marker from the stack, outermost first,
                                // joined by |.
                                CurrentLoopID = string.Empty;
                                if (Sequencer.loops.Count > 0)
                                {
                                    CurrentLoopID = Sequencer.loops[0].ToString();
                                    for (int j = 1; j < Sequencer.loops.Count; ++j)
                                    {
                                        CurrentLoopID = CurrentLoopID + '|' + Sequencer.loops[j];
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                        break;
                    case "AWG":
                        // Disabled AWG segments produce no wave.
                        if (!(segment.descriptors.getPropertyAsBool("enabled")))
                            break;
                        AddWave(segment, segmentID, CurrentLoopID);
                        break;
                    default:
                        break;
                }

                ++i;
            }

            // Nested template walks return without touching Done.
            Done = templateID == null;
        }

        /// <summary>
        /// Builds a GPO wave where SG is the output mask during the segment and EG the mask after
        /// it; port 0 uses bit 1, port 1 bit 2 and port 5 bit 4. E.g. port 0 pulsed to 1 for 0.5,
        /// port 1 held at 1 and port 5 ignored with its previous bit set give SG 7, EG 6 and a
        /// duration of 0.5.
        /// </summary>
        private void AddGPO(SWG_Wave.Segment currentSegment, string currentSegmentID)
        {
            uint outGPOs = 0;
            uint endGPOs = 0;
            double pulseDuration = 0;

            foreach (int portAndBitPos in GPIOModes.AccessiblePorts)
            {
                var port = (uint)portAndBitPos;
                var bit = port + 1;
                if (port == 5)
                {
                    // port 5 uses the bit mask 4
                    bit = 4;
                }

                if (currentSegment.descriptors.getPropertyAsString("gpio_out_" + port + "_type").Equals("ignore"))
                {
                    // if the previous state was 1, then the GPO will remain high
                    // by setting the bits of portX again, it will cause the GPO to remain high
                    outGPOs ^= PreviousGPOs & bit;
                    endGPOs ^= PreviousGPOs & bit;
                    continue;
                }

                var valueProperty = currentSegment.descriptors.getProperty("gpio_out_" + port + "_value");
                // A value of 1 sets the bit for the segment and any other value clears it.
                if (valueProperty.items[0].ToString().Equals("1"))
                {
                    outGPOs |= bit;
                }
                else
                {
                    outGPOs &= ~bit;
                }

                // A pulse ends in the opposite state and the longest pulse sets the segment
                // duration; a level keeps its value afterwards.
                if (currentSegment.descriptors.getPropertyAsString("gpio_out_" + port + "_type").Equals("pulse"))
                {
                    var duration = currentSegment.descriptors.getPropertyAsDouble("gpio_out_" + port + "_duration");
                    if (duration > pulseDuration)
                    {
                        pulseDuration = duration;
                    }
                    if (valueProperty.items[0].ToString().Equals("1"))
                    {
                        endGPOs &= ~bit;
                    }
                    else
                    {
                        endGPOs |= bit;
                    }
                }
                else
                {
                    endGPOs |= (outGPOs & bit);
                }
            }

            // Carried to the next GPO segment of this walk; shape and duration are written into
            // the source segment's own descriptors.
            PreviousGPOs = endGPOs;
            currentSegment.descriptors.setProperty("shape", "gpo");
            currentSegment.descriptors.setProperty(SWG_Wave.SegmentProperties.Duration.Name, pulseDuration);
            string preserializedExtras = ",SG:" + outGPOs + ",EG:" + endGPOs;
            AddWave(currentSegment, currentSegmentID, CurrentLoopID, preserializedExtras);
        }
    }

    /// <summary>
    /// Turns each wave from the walker into a WA request and buffers it until the playback loop
    /// takes it; the walker thread blocks once 254 requests are waiting and continues after Next
    /// removes some.
    /// </summary>
    private class SequenceSerializer : SequenceWalker
    {
        private const int Capacity = 254;

        /// <summary>
        /// Ready stays false until the queue has been full once or the walk has finished, so the
        /// first transmission is either a full batch or the whole sequence.
        /// </summary>
        private bool HasBeenFull = false;

        Queue<string> SerializedRequests = new Queue<string>(Capacity);

        private bool Empty { get { return SerializedRequests.Count == 0; } }
        public bool Ready { get { return (HasBeenFull || Done) && !Empty; } }

        /// <summary>
        /// Takes up to numRequests queued requests, concatenated, and writes back how many were
        /// taken, zero when the queue is empty; the pulse wakes a walker waiting in AddWave.
        /// </summary>
        public string Next(ref int numRequests)
        {
            var next = new StringBuilder();
            int i = 0;
            for (; i < numRequests && !Empty; ++i)
            {
                next.Append(SerializedRequests.LockingDequeue());
            }
            lock (this)
            {
                Monitor.Pulse(this);
            }

            numRequests = i;
            return next.ToString();
        }

        public SequenceSerializer(SWG_Wave.SegmentList segments) : base(segments)
        {
        }

        protected override void AddWave(SWG_Wave.Segment segment, string segmentID, string loopID, string preserializedExtras = "")
        {
            var props = segment.descriptors;
            var duration = props.getPropertyAsDouble("duration");

            string request = "\x01"
                           + "WA" + "\x02"
                           + SerializeWaveform(segment.descriptors)
                           + ",D:" + duration
                           + ",I:" + segmentID
                           + ",L:" + loopID
                           + preserializedExtras
                           + "\x03" + "\x04";

            // The key joins segment and loop IDs so UpdateElapsedTime can find the entry the
            // firmware is playing.
            var summary = new KeyValuePair<string, double>(segmentID + loopID, duration);
            Sequencer.SegmentDurations.LockingEnqueue(summary);

            // The count is checked again under the lock so a Next that ran in between is not
            // waited for; otherwise the thread waits until Next pulses.
            if (SerializedRequests.Count >= Capacity)
            {
                HasBeenFull = true;
                lock (this)
                {
                    if (SerializedRequests.Count >= Capacity)
                        Monitor.Wait(this);
                }
            }
            SerializedRequests.LockingEnqueue(request);
        }
    }

    /// <summary>
    /// Builds the shape, amplitude, clip, frequency, phase, offset and optional ripple fields.
    /// Voltage-like values are multiplied by GainTrim times seg_gain, with seg_gain taken as 1 when
    /// not positive, while frequency and phase are not. E.g. amplitude 10 with trim 0.05 and
    /// seg_gain 2 is sent as 1.
    /// </summary>
    private static string SerializeWaveform(SWG_Wave.PropertyList props)
    {
        double segmentGain = props.getPropertyAsDouble("seg_gain");
        if (segmentGain <= 0)
        {
            segmentGain = 1;
        }

        double trim = Sequencer.output_enable ? CalVals.GainTrim * segmentGain : 0;

        // The clip field is left out when the scaled clip is zero.
        double c = props.getPropertyAsDouble("clip_amplitude") * trim;

        return "F:" + WaveShapeMap[props.getPropertyAsString("shape")] +
                SerializeWaveProperty(props, "amplitude", trim) +
                (c != 0 ? ",C:" + c : string.Empty) +
                SerializeWaveProperty(props, "frequency") +
                ",P:" + props.getPropertyAsDouble("phase_angle") +
                SerializeWaveProperty(props, "offset", trim) +
                (props.getPropertyAsBool("ripple") ? ",RA:" + props.getPropertyAsDouble("ripple_amplitude") * trim +
                                                     ",RF:" + props.getPropertyAsDouble("ripple_frequency") : string.Empty);
    }

    /// <summary>
    /// Writes start and end as S and E followed by the capitalised initial, e.g. amplitude gives SA
    /// and EA. A sweep type field such as TA is added only when start and end differ, with the
    /// parameter appended for EXP when nonzero, as in TA:EXP3.
    /// </summary>
    private static string SerializeWaveProperty(SWG_Wave.PropertyList props, string name, double gain = 1.0)
    {
        char first = char.ToUpper(name[0]);

        double s = props.getPropertyAsDouble("start_" + name) * gain;
        double e = props.getPropertyAsDouble("end_" + name) * gain;

        string type = string.Empty;
        if (s != e)
        {
            var t = props.getPropertyAsString(name + "_sweep_type");
            type = ",T" + first + ':' + t;
            var p = props.getPropertyAsDouble(name + "_sweep_parameter");
            if (p != 0 && t == "EXP")
            {
                type += p;
            }
        }

        return ",S" + first + ':' + s + ",E" + first + ':' + e + type;
    }

    /// <summary>
    /// Parses a float time from the firmware reply, 0 on failure; elapsed time and trigger timeouts
    /// use it.
    /// </summary>
    private static float GetCurrentTime()
    {
        var currTimeResponse = new FirmwareResponse(Serial.Instance.TX(string.Empty));
        if (currTimeResponse.Success)
        {
            float time;
            float.TryParse(currTimeResponse.VALUE.ToString(), out time);
            return time;
        }

        Console.WriteLine("GetCurrentTime ERROR");
        return 0;
    }

    /// <summary>
    /// Parses the reply as a float and scales it by 6.58 × 0.5, so a reading of 2 gives 6.58; a
    /// failed request gives 0.
    /// </summary>
    private static void GetADCMagnitude()
    {
        var magResponse = new FirmwareResponse(Serial.Instance.TX(string.Empty));
        if (magResponse.Success)
        {
            float.TryParse(magResponse.VALUE.ToString(), out magnitude);

            magnitude = magnitude * 6.58f * 0.5f;
        }
        else
        {
            magnitude = 0;
        }
    }

    /// <summary>
    /// Filled by an ANALYZING run; a run started without analysis leaves the value from the last
    /// analysis.
    /// </summary>
    public static double TotalDuration { get { return Sequencer.SequenceAnalyzer.TotalDuration; } }
    private static double ElapsedTime = 0.0;
    /// <summary>
    /// Duration of each queued wave keyed by segment ID plus loop ID, in the order the serializer
    /// produced them.
    /// </summary>
    private static Queue<KeyValuePair<string,double>> SegmentDurations = new Queue<KeyValuePair<string, double>>();

    /// <summary>
    /// Drops entries ahead of the one now playing, adding their durations except for open-ended
    /// holds, so the playing segment stays at the head; if the playing key is never found the queue
    /// empties.
    /// </summary>
    private static void UpdateElapsedTime()
    {
        while (SegmentDurations.Count != 0 &&
            SegmentDurations.Peek().Key != PlayingSegmentID + PlayingLoopID)
        {
            if (ShouldTrackTime())
            {
                ElapsedTime += SegmentDurations.LockingDequeue().Value;
            }
            else
            {
                SegmentDurations.LockingDequeue();
            }
        }
    }

    /// <summary>
    /// A head entry equal to Duration.MaxValue is an open-ended hold whose time is not counted.
    /// </summary>
    private static bool ShouldTrackTime()
    {
        if (SegmentDurations.Count == 0)
        {
            return false;
        }

        return SegmentDurations.Peek().Value != SWG_Wave.SegmentProperties.Duration.MaxValue;
    }

    /// <summary>
    /// Completed durations plus the firmware's time within the playing segment when that segment is
    /// timed.
    /// </summary>
    public static double GetElapsedTime()
    {
        return ElapsedTime + (ShouldTrackTime() ? GetCurrentTime() : 0);
    }

    /// <summary>
    /// Clamped at 0, e.g. a total of 10 with 12 elapsed reports 0.
    /// </summary>
    public static double GetRemainingTime()
    {
        double remaining = TotalDuration - GetElapsedTime();
        return remaining < 0.0 ? 0.0 : remaining;
    }

    /// <summary>
    /// Once set it stays set until ResetWave, and the playback loop then yields on every pass.
    /// </summary>
    private static bool CacheUnderflowed;
    /// <summary>
    /// Firmware cache size in entries; vacancies are stored one below the reported free count.
    /// </summary>
    private const int CacheCapacity = 127;
    private static int CacheVacancies;

    private static void GetCacheStatus()
    {
        ParseCacheStatus(new FirmwareResponse(Serial.Instance.TX(string.Empty)));
    }

    /// <summary>
    /// A reply of 10 free entries stores 9 vacancies; a failed or non-numeric reply stops playback.
    /// </summary>
    private static void ParseCacheStatus(FirmwareResponse cacheStatusResponse)
    {
        int freeCache;
        if (cacheStatusResponse.Success && int.TryParse(cacheStatusResponse.VALUE.ToString(), out freeCache))
        {
            CacheVacancies = (freeCache - 1);
        }
        else
        {
            Stop();
        }
    }

    /// <summary>
    /// Firmware reply deserialized from JSON into TYPE, VALUE and LOOP_ID. TYPE starts as ERROR, so
    /// a null reply or an exception before TYPE is copied counts as a failure.
    /// </summary>
    private class FirmwareResponse
    {
        const string ERROR = "ERROR";

        public string TYPE;
        public object VALUE;
        public object LOOP_ID;

        public FirmwareResponse(string data)
        {
            TYPE = ERROR;
            if (data == null)
            {
                return;
            }
            try
            {
                FirmwareResponse temp = JsonConvert.DeserializeObject<FirmwareResponse>(data);
                TYPE = temp.TYPE;
                VALUE = temp.VALUE;
                LOOP_ID = temp.LOOP_ID;
                if (!(this.Success))
                {
                    Console.WriteLine("FirmwareResponse Error: " + VALUE.ToString());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Any TYPE other than the ERROR string counts as success.
        /// </summary>
        public bool Success
        {
            get { return TYPE != ERROR; }
        }
    }

    /// <summary>
    /// Playing segment ID as reported by the firmware, template parts included, such as 3.1.
    /// </summary>
    private static string PlayingSegmentID = INVALID_SEGMENT_ID.ToString();
    /// <summary>
    /// Root index taken from the ID; -1 means nothing is playing and lets a finished run end.
    /// </summary>
    public static int PlayingRootIndex = INVALID_SEGMENT_ID;
    private static string PlayingLoopID = string.Empty;
    /// <summary>
    /// Maps a loop_pair number to the iteration the firmware reports for that loop.
    /// </summary>
    public static Dictionary<int, int> LoopIterationTable = new Dictionary<int, int>();
    /// <summary>
    /// One pair of loop_pair and current iteration per monitored loop marker.
    /// </summary>
    public static List<int[]> MonitoredLoopCounts = new List<int[]>();
    private static Dictionary<string, SWG_Wave.Segment> LAN_Output_Segments = new Dictionary<string, SWG_Wave.Segment>();
    private const int INVALID_SEGMENT_ID = -1;

    /// <summary>
    /// A valid root index then updates loop counts, elapsed time, LAN output and trigger timeouts,
    /// while a failed reply sets the root index to -1, which ends the run once caching is complete.
    /// Exceptions are logged.
    /// </summary>
    private static void GetWaveIDs()
    {
        try
        {
            var response = new FirmwareResponse(Serial.Instance.TX(string.Empty));
            if (response.Success)
            {
                PlayingSegmentID = response.VALUE.ToString();
                PlayingLoopID = response.LOOP_ID.ToString();
                var nameSep = PlayingSegmentID.IndexOf('.');
                // An ID such as 3.1 gives root index 3, and one without a dot is parsed whole.
                int.TryParse((nameSep > 0 ? PlayingSegmentID.Substring(0, nameSep) : PlayingSegmentID), out PlayingRootIndex);
                if (PlayingRootIndex != INVALID_SEGMENT_ID)
                {
                    UpdateLoopIterationTable();
                    UpdateElapsedTime();
                    OutputIfPlayingLAN();
                    Trigger.LAN.CheckTimeouts();
                }
            }
            else
            {
                Console.WriteLine("GetWaveIDs ERROR (" + response.VALUE + "): halting playback");
                PlayingRootIndex = INVALID_SEGMENT_ID;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }

    /// <summary>
    /// When the playing root segment is inside loops, assigns the parts of the loop ID, split on |,
    /// to the enclosing loops in the order their keys enumerate, e.g. 2|1 with enclosing pairs 4
    /// and 7 sets 4 to 2 and 7 to 1. Nothing is assigned if the ID has more parts than there are
    /// enclosing loops.
    /// </summary>
    private static void UpdateLoopIterationTable()
    {
        if (GetNestingLevel(PlayingRootIndex) > 0)
        {
            var surroundingLoops = GetSurroundingLoops(PlayingRootIndex);
            var loopPairs = new List<int>(surroundingLoops.Keys);
            string[] iterations = PlayingLoopID.Split('|');

            for (int n = 0; n < iterations.Length; ++n)
            {
                int iteration;
                int.TryParse(iterations[n], out iteration);
                if (iterations.Length <= loopPairs.Count)
                {
                    LoopIterationTable[loopPairs[n]] = iteration;
                }
            }
        }

        UpdateMonitoredLoopCounts();
    }

    /// <summary>
    /// Rebuilds one [loop_pair, iteration] entry per top-level loop marker with monitor set,
    /// overwriting by position. The iteration is capped at loop_count after the array is stored,
    /// and since the list holds the same array, the cap shows there.
    /// </summary>
    private static void UpdateMonitoredLoopCounts()
    {
        var loopIndices = new List<int>();
        var monitoredIndices = new List<int>();

        for (int i = 0; i < RequestedRootWave.segments.Count; ++i)
        {
            SWG_Wave.Segment segment;
            RequestedRootWave.segments.getSegment(new List<int>() { i }, 0, out segment);
            string subType = segment.descriptors.getProperty("sub_type").items[0].ToString();
            if (subType == "simple_loop" || subType == "complex_loop")
            {
                loopIndices.Add(i);
            }
        }

        foreach (int loopIndex in loopIndices)
        {
            SWG_Wave.Segment segment;
            RequestedRootWave.segments.getSegment(new List<int>() { loopIndex }, 0, out segment);
            if (segment.descriptors.getPropertyAsBool("monitor"))
            {
                monitoredIndices.Add(loopIndex);
            }
        }

        for (int m = 0; m < monitoredIndices.Count; ++m)
        {
            SWG_Wave.Segment segment;
            RequestedRootWave.segments.getSegment(new List<int>() { monitoredIndices[m] }, 0, out segment);

            int loopPair;
            int.TryParse(segment.descriptors.getProperty("loop_pair").items[0].ToString(), out loopPair);

            int[] loopCount = new int[2];
            loopCount[0] = loopPair;
            loopCount[1] = LoopIterationTable.ContainsKey(loopPair) ? LoopIterationTable[loopPair] : 0;

            if (MonitoredLoopCounts.Count < m + 1)
            {
                MonitoredLoopCounts.Add(loopCount);
            }
            else
            {
                MonitoredLoopCounts[m] = loopCount;
            }

            int maxCount = (int)segment.descriptors.getPropertyAsDouble("loop_count");
            if (loopCount[1] > maxCount)
            {
                loopCount[1] = maxCount;
            }
        }
    }

    /// <summary>
    /// Pairs each top-level loop marker with its match, skipping indices already recorded as a
    /// bound, and returns the loops whose start lies before and end after index, keyed by
    /// loop_pair. E.g. a start at 0 and end at 2 with pair 1 give {1: [0, 2]} for index 1. A marker
    /// with no unique match pairs with -1 and encloses nothing.
    /// </summary>
    private static Dictionary<int, List<int>> GetSurroundingLoops(int index)
    {
        var loopBounds = new List<int>();
        var surroundingLoops = new Dictionary<int, List<int>>();

        if (RequestedRootWave.segments.Count >= index)
        {
            for (int i = 0; i < RequestedRootWave.segments.Count; ++i)
            {
                if (loopBounds.Contains(i))
                {
                    continue;
                }

                SWG_Wave.Segment segment;
                RequestedRootWave.segments.getSegment(new List<int>() { i }, 0, out segment);
                string subType = segment.descriptors.getProperty("sub_type").items[0].ToString();
                if (subType == "simple_loop" || subType == "complex_loop")
                {
                    loopBounds.Add(i);
                    loopBounds.Add(GetMatchingLoopSegment(i));
                }
            }

            if (loopBounds.Count < 1)
            {
                return surroundingLoops;
            }

            for (int p = 0; p < loopBounds.Count; p += 2)
            {
                int start = loopBounds[p];
                int end = loopBounds[p + 1];
                if (start < index && end > index)
                {
                    SWG_Wave.Segment startSegment;
                    RequestedRootWave.segments.getSegment(new List<int>() { start }, 0, out startSegment);
                    int loopPair;
                    int.TryParse(startSegment.descriptors.getProperty("loop_pair").items[0].ToString(), out loopPair);
                    surroundingLoops[loopPair] = new List<int>() { start, end };
                }
            }
        }

        return surroundingLoops;
    }

    /// <summary>
    /// Counts the loop ranges strictly enclosing index, found the same way as in
    /// GetSurroundingLoops; returns -1 when the sequence has no loop markers and 0 when none
    /// enclose it.
    /// </summary>
    private static int GetNestingLevel(int index)
    {
        int nestingLevel = 0;
        var loopBounds = new List<int>();

        if (RequestedRootWave.segments.Count >= index)
        {
            for (int i = 0; i < RequestedRootWave.segments.Count; ++i)
            {
                if (loopBounds.Contains(i))
                {
                    continue;
                }

                SWG_Wave.Segment segment;
                RequestedRootWave.segments.getSegment(new List<int>() { i }, 0, out segment);
                string subType = segment.descriptors.getProperty("sub_type").items[0].ToString();
                if (subType == "simple_loop" || subType == "complex_loop")
                {
                    loopBounds.Add(i);
                    loopBounds.Add(GetMatchingLoopSegment(i));
                }
            }

            if (loopBounds.Count < 1)
            {
                return -1;
            }

            for (int p = 0; p < loopBounds.Count; p += 2)
            {
                if (loopBounds[p] < index && loopBounds[p + 1] > index)
                {
                    nestingLevel++;
                }
            }
        }

        return nestingLevel;
    }

    /// <summary>
    /// Looks for a marker with the same sub_type and loop_pair but the opposite placement. Exactly
    /// one match returns its index; no match, several matches, an unknown placement or a non-loop
    /// segment return -1.
    /// </summary>
    private static int GetMatchingLoopSegment(int index)
    {
        SWG_Wave.Segment segment;
        RequestedRootWave.segments.getSegment(new List<int>() { index }, 0, out segment);
        string subType = segment.descriptors.getProperty("sub_type").items[0].ToString();

        if (subType == "simple_loop" || subType == "complex_loop")
        {
            string placement = segment.descriptors.getProperty("loop_placement").items[0].ToString();
            string loopPair = segment.descriptors.getProperty("loop_pair").items[0].ToString();
            string matchingPlacement;
            if (placement == "start")
            {
                matchingPlacement = "end";
            }
            else if (placement == "end")
            {
                matchingPlacement = "start";
            }
            else
            {
                Console.WriteLine("Loop Placement is Invalid");
                return -1;
            }

            var matches = new List<int>();
            for (int i = 0; i < RequestedRootWave.segments.Count; ++i)
            {
                SWG_Wave.Segment candidate;
                RequestedRootWave.segments.getSegment(new List<int>() { i }, 0, out candidate);
                var props = candidate.descriptors;
                if (props.getProperty("sub_type").items[0].ToString() == subType
                    && props.getProperty("loop_pair").items[0].ToString() == loopPair
                    && props.getProperty("loop_placement").items[0].ToString() == matchingPlacement)
                {
                    matches.Add(i);
                }
            }

            if (matches.Count > 1)
            {
                Console.WriteLine("More than two segments sharing a loop pair number. Falling Back.");
                return -1;
            }
            if (matches.Count == 1)
            {
                return matches[0];
            }
        }

        return -1;
    }

    /// <summary>
    /// When the playing segment is a LAN output, sends its string as raw SCPI to the instrument at
    /// the address or else through RemoteControl, then advances past the blank wave holding the
    /// output.
    /// </summary>
    private static void OutputIfPlayingLAN()
    {
        if (LAN_Output_Segments.ContainsKey(PlayingSegmentID))
        {
            Console.WriteLine("LAN SEGMENT FOUND");
            SWG_Wave.PropertyList outputProps = LAN_Output_Segments[PlayingSegmentID].descriptors;
            string address = outputProps.getPropertyAsString("lan_address");
            string message = outputProps.getPropertyAsString("lan_string");
            Console.WriteLine("Address: " + address + ", MSG: " + message);
            if (outputProps.getPropertyAsString("lan_type") == "scpi-raw")
            {
                InstrumentationController.GetInstrument(address).SendString(message);
            }
            else
            {
                RemoteControl.Send(address, message);
            }
            StartNextWave();
        }
    }

    /// <summary>
    /// Clearing both flags makes the next playback enable output again after its first fill and
    /// restarts underflow detection.
    /// </summary>
    private static void ResetWave()
    {
        Serial.Instance.TX(string.Empty);
        CacheUnderflowed = cached = false;
    }

    /// <summary>
    /// Payload is V:True or V:False; pausing and the first cache fill toggle it.
    /// </summary>
    private static void SetWaveEnable(bool enable)
    {
        Serial.Instance.TX("\x01" + "WSE" + "\x02" + "V:" + enable + "\x03" + "\x04");
    }

    /// <summary>
    /// Sends the requested voltage, 0 when output is disabled, minus SystemOffset, times GainTrim.
    /// E.g. 2 V with an offset of 0.5 and a trim of 0.05 sends 0.075. Clears Dirty.
    /// </summary>
    private static void SetWaveOffset(double voltage = 0.0)
    {
        if (!Sequencer.output_enable)
        {
            voltage = 0.0;
        }

        voltage -= CalVals.SystemOffset;
        Serial.Instance.TX("\x01" + "WSO" + "\x02" + "V:" + (voltage * CalVals.GainTrim) + "\x03" + "\x04");
        CalVals.Dirty = false;
    }

    /// <summary>
    /// Called when a trigger fires and after a LAN output has been sent.
    /// </summary>
    private static void StartNextWave()
    {
        Serial.Instance.TX(string.Empty);
    }

    /// <summary>
    /// GPIO direction per port; only ports 0, 1 and 5 are used, and their masks in the GPO and
    /// interrupt fields are 1, 2 and 4.
    /// </summary>
    public static class GPIOModes
    {
        public static readonly int[] AccessiblePorts = { 0, 1, 5 };

        public const int PORTS = 6;
        public const char MSS_GPIO_INPUT_MODE = 'I';
        public const char MSS_GPIO_OUTPUT_MODE = 'O';

        /// <summary>
        /// Ports never configured keep the default char value, which Apply sends as it is.
        /// </summary>
        static readonly char[] Mode = new char[PORTS];
        /// <summary>
        /// Any mode other than input becomes output.
        /// </summary>
        public static void SetMode(int port, char mode) { Mode[port] = mode == MSS_GPIO_INPUT_MODE ? MSS_GPIO_INPUT_MODE : MSS_GPIO_OUTPUT_MODE; }
        public static SWG_Wave.PropertyList Descriptors
        {
            set
            {
                foreach (int port in AccessiblePorts)
                {
                    Mode[port] = value.getPropertyAsString("gpio_" + port + "_type").Equals("input") ? MSS_GPIO_INPUT_MODE : MSS_GPIO_OUTPUT_MODE;
                }
            }
        }

        /// <summary>
        /// Sends one GSM request per accessible port at the start of every run.
        /// </summary>
        internal static void Apply()
        {
            foreach (int port in AccessiblePorts)
            {
                Serial.Instance.TX(string.Format("\x01" + "GSM" + "\x02" + "G:{0},M:{1}" + "\x03" + "\x04", port, Mode[port]));
            }
        }

        /// <summary>
        /// GE is the mask of monitored ports and GM the mask of those waiting for a 1. E.g.
        /// monitoring ports 0 and 5 with port 5 set to 1 gives GE:5,GM:4, and null properties give
        /// GE:0,GM:0.
        /// </summary>
        public static string SerializeIRQs(SWG_Wave.PropertyList triggerProps)
        {
            int modes = 0;
            int enableMask = 0;
            if (triggerProps != null)
            {
                foreach (var port in AccessiblePorts)
                {
                    if (triggerProps.getPropertyAsBool("gpio_trig_" + port + "_monitor"))
                    {
                        var portMask = port == 5 ? 4 : (1 << port);
                        enableMask |= portMask;
                        if (triggerProps.getPropertyAsString("gpio_trig_" + port + "_value").Equals("1"))
                        {
                            modes |= portMask;
                        }
                    }
                }
            }

            return string.Format(",GE:{0},GM:{1}", enableMask, modes);
        }
    }

    /// <summary>
    /// Trigger segments, timeouts and LAN patterns keyed by segment ID, filled by the walker thread
    /// and cleared at each run start.
    /// </summary>
    private static class Trigger
    {
        public static Dictionary<string, SWG_Wave.Segment> Segments = new Dictionary<string, SWG_Wave.Segment>();
        public static Dictionary<string, double> Timeouts = new Dictionary<string, double>();

        /// <summary>
        /// Each table keeps the first registration for an ID, so loop iterations that reuse an ID
        /// do not replace it. A LAN trigger's string becomes a regex in which * matches any text,
        /// e.g. READY* becomes READY.*?.
        /// </summary>
        public static void Add(SWG_Wave.Segment triggerSegment, string triggerSegmentID, double timeout_duration)
        {
            var props = triggerSegment.descriptors;
            if (props.getPropertyAsString("trigger_type").Equals("lan") && !Sequencer.Trigger.LAN.Regexes.ContainsKey(triggerSegmentID))
            {
                string receivedString = props.getPropertyAsString("trigger_lan_string");
                string receivedRegex = Regex.Escape(receivedString).Replace("\\*", ".*?");

                Sequencer.Trigger.LAN.Regexes.Add(triggerSegmentID, new Regex(receivedRegex));
            }
            if (!(Timeouts.ContainsKey(triggerSegmentID)))
            {
                Timeouts.Add(triggerSegmentID, timeout_duration);
            }
            if (!(Segments.ContainsKey(triggerSegmentID)))
            {
                Segments.Add(triggerSegmentID, triggerSegment);
            }
        }

        public static class LAN
        {
            /// <summary>
            /// Sends of the current LAN trigger's output string; reset when a matching message
            /// arrives and at run start.
            /// </summary>
            public static int Tries = 0;
            public static Dictionary<string, Regex> Regexes = new Dictionary<string, Regex>();

            /// <summary>
            /// Counts the send, then sends the playing trigger's output string to its output
            /// address through RemoteControl.
            /// </summary>
            private static void TriggerLAN()
            {
                Tries++;
                SWG_Wave.PropertyList outputProps = Trigger.Segments[PlayingSegmentID].descriptors;
                string output_ip_address = outputProps.getPropertyAsString("trigger_lan_output_address");
                string str = outputProps.getPropertyAsString("trigger_lan_output_string");
                Console.WriteLine("trigger_lan_output_address: " + output_ip_address);
                RemoteControl.Send(output_ip_address, str);
            }

            /// <summary>
            /// Runs on each ID poll while a trigger is playing. A LAN trigger sends its output once
            /// first; with a timeout of at least 0.001 and retries above zero it resends at each
            /// multiple of the timeout until the sends exceed retries, then stops playback. E.g.
            /// timeout 2 and retries 2 send at 0, after 2 and after 4, and stop after 6. Other
            /// triggers stop once the time passes the timeout.
            /// </summary>
            public static void CheckTimeouts()
            {
                if (!Trigger.Timeouts.ContainsKey(PlayingSegmentID) ||
                    !Trigger.Segments.ContainsKey(PlayingSegmentID))
                {
                    return;// trigger not in play
                }

                bool isLAN = false;
                var triggerProps = Trigger.Segments[PlayingSegmentID].descriptors;
                int numRetries = (int)triggerProps.getPropertyAsDouble("retries");
                if (triggerProps.getPropertyAsString("trigger_type").Equals("lan"))
                {
                    if (numRetries > 0)
                    {
                        isLAN = true;
                    }
                    if (Tries == 0)
                    {
                        TriggerLAN();
                    }
                }

                var timeout = Trigger.Timeouts[PlayingSegmentID];
                // A timeout below 0.001 waits without limit.
                if (timeout >= 0.001)
                {
                    var duration = Sequencer.GetCurrentTime();
                    if (isLAN)
                    {
                        if (duration / timeout > Tries)
                        {
                            if (Tries > numRetries)
                            {
                                Sequencer.Stop();
                            }
                            else
                            {
                                TriggerLAN();
                            }
                        }
                    }
                    else if (duration > timeout)
                    {
                        Sequencer.Stop();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks the sequence without serializing, adding up the duration of timed waves and counting
    /// every wave.
    /// </summary>
    private class SequenceAnalyzer : SequenceWalker
    {
        public static double TotalDuration
        {
            get;
            private set;
        }
        public static uint TotalSegments
        {
            get;
            private set;
        }

        public SequenceAnalyzer(SWG_Wave.SegmentList segments) : base(Reset(segments))
        {
        }

        // The totals are reset before the base constructor starts the walk that adds them up
        private static SWG_Wave.SegmentList Reset(SWG_Wave.SegmentList segments)
        {
            TotalDuration = 0;
            TotalSegments = 0;
            return segments;
        }

        /// <summary>
        /// Maximum-duration holds count as segments but add no time.
        /// </summary>
        protected override void AddWave(SWG_Wave.Segment segment, string segmentID, string loopID, string preserializedExtras)
        {
            double duration = segment.descriptors.getPropertyAsDouble("duration");
            if (duration != SWG_Wave.SegmentProperties.MaxDuration)
            {
                TotalDuration += duration;
            }
            TotalSegments++;
        }
    }
}
