/*
 * Tracks the sequencer state reported by the server and reflects it in the status, warning and
 * time labels. Initialize subscribes OnPlayerStateChange to PlayerStateChangeEvent, and that
 * handler stores the new state, whose setter refreshes the InteractableListener playing listeners.
 * UpdateProgressIndication then selects the playing segment, may pop up its operator message, and
 * shows the position as 'n of total'. The static LastPlayedSegmentIndex remembers the previous
 * segment, so a pop-up is considered only when the segment changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PlaybackStatus : MonoBehaviour
{
    public static PlaybackStatus instance = null;

    [SerializeField]
    private Text lblWarning;

    public Text txtStatus;

    [SerializeField]
    private Text lblTime;

    private Sequencer.State sequencerState = Sequencer.State.IDLE;

    public NetworkPacketEvent PlayerStateChangeEvent = new NetworkPacketEvent();
    private static int LastPlayedSegmentIndex = -1;
    public string DisplayedStatus
    {
        get
        {
            // Strips the prefix the setter adds, so callers read the bare state or position text.
            return this.txtStatus.text.Replace("System Status: ", string.Empty);
        }
        private set
        {
            this.txtStatus.text = "System Status: " + value;
        }
    }

    public Sequencer.State SequencerState
    {
        get
        {
            return this.sequencerState;
        }
        set
        {
            this.sequencerState = value;
            InteractableListener.RefreshPlayingListeners.Invoke();
        }
    }

    public bool InProcess
    {
        get
        {
            // Only ANALYZING, PLAYING and PAUSED count; IDLE and PLAYING_CAL_TEST, for instance,
            // do not, so the space-bar shortcut and segment progress stay inactive in those
            // states.
            return this.SequencerState == Sequencer.State.ANALYZING || this.SequencerState == Sequencer.State.PLAYING || this.SequencerState == Sequencer.State.PAUSED;
        }
    }

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        this.DisplayedStatus = this.SequencerState.ToString();
    }

    public void Initialize()
    {
        InteractableListener.Loading = false;
        InteractableListener.ReadOnly = false;
        // Expects to be called once, because each call adds another listener.
        this.PlayerStateChangeEvent.AddListener(OnPlayerStateChange);
    }

    void OnGUI()
    {
        // Loading is checked first, so its text wins when both flags are set.
        this.lblWarning.enabled = InteractableListener.ReadOnly || InteractableListener.Loading;
        if (this.lblWarning.enabled)
        {
            if (InteractableListener.Loading)
            {
                this.lblWarning.text = "*LOADING*";
            }
            else if (InteractableListener.ReadOnly)
            {
                this.lblWarning.text = "*READ ONLY*";
            }
        }
    }

    public void UpdateProgressIndication(int playingSegmentIndex)
    {
        // Out-of-range indices and states outside InProcess change nothing on screen, but they
        // still update LastPlayedSegmentIndex below.
        if (this.InProcess && playingSegmentIndex >= 0 && playingSegmentIndex < ChartContent.instance.TotalSegments)
        {
            ChartContent.instance.SelectSegments(new System.Collections.Generic.List<int> { playingSegmentIndex });
            // Pop-up with segment operator message if "Show on Run" checkbox is marked
            if (playingSegmentIndex != LastPlayedSegmentIndex)
            {
                // The pop-up appears only for a segment named 'Trigger' whose operator message is
                // non-empty and whose show flag is true.
                var segmentName = PropertiesPanel.instance.GetProperty(playingSegmentIndex, "name").items[0].ToString();
                if (segmentName == "Trigger")
                {
                    var segmentOpMessage = PropertiesPanel.instance.GetProperty(playingSegmentIndex, SWG_Wave.SegmentProperties.OperatorMessage.Name).items[0].ToString();
                    if (segmentOpMessage.Length > 0)
                    {
                        var showSegmentOpMessage = (bool)PropertiesPanel.instance.GetProperty(playingSegmentIndex, SWG_Wave.SegmentProperties.ShowOperatorMessage.Name).items[0];
                        if (showSegmentOpMessage)
                            DialogManager.instance.ShowMessage(GetType(), segmentOpMessage);
                    }
                }

            }
            int totalSegments = 0;
            // A non-host adds the segment counts of every list in sync_segments to the local
            // total. For example, lists of 3 and 4 with 5 local segments and index 2 show '3 of
            // 12'.
            if (!NetworkInterface.isHost && ChartContent.sync_segments.Count > 0)
            {
                foreach (List<SWG_Wave.Segment> segments in ChartContent.sync_segments)
                {
                    totalSegments += segments.Count;
                }
            }
            totalSegments += ChartContent.instance.TotalSegments;
            this.DisplayedStatus = (playingSegmentIndex + 1) + " of " + totalSegments;

            if (Settings<UserSettings>.instance.ShowLoopMonitorWhilePlaying)
                LoopMonitorWindow.Instance.Show();
        }
        LastPlayedSegmentIndex = playingSegmentIndex;
    }

    public void DisplayTime(string time)
    {
        this.lblTime.text = time;
    }

    public static string FormatElapsedTime(double elapsedTime)
    {
        return "Elapsed: " + FormatTime(elapsedTime);
    }

    public static string FormatRemainingTime(double remainingTime, double totalDuration)
    {
        return "Remaining: " + FormatTime(remainingTime) + " of " + FormatTime(totalDuration);
    }

    private static string FormatTime(double time)
    {
        // Converts milliseconds to whole seconds; for example, 12345 becomes '12s'.
        return (time * 0.001f).ToString("0") + "s";
    }

    void OnPlayerStateChange(NetworkPacket message)
    {
        // Data is an untyped object, so Convert.ToInt32 turns it into the integer behind the enum.
        this.SequencerState = (Sequencer.State)System.Convert.ToInt32(message.Data);
        this.DisplayedStatus = SequencerState.ToString();

        if (SequencerState == Sequencer.State.IDLE)
        {
            ChartContent.instance.DeselectAllSegments();
            // Resetting to -1 lets the first segment of the next run show its pop-up again, even
            // if it has the same index as the last one played.
            LastPlayedSegmentIndex = -1;
        }

        if (SequencerState == Sequencer.State.PLAYING_CAL_TEST)
        {
            GlobalYAMLReferences.instance.btnRunCalibrationTest.GetComponentInChildren<Text>().text = SettingsWindow.StopCalibrationButtonText;
        }
        else
        {
            GlobalYAMLReferences.instance.btnRunCalibrationTest.GetComponentInChildren<Text>().text = SettingsWindow.RunCalibrationButtonText;
        }
    }
}
