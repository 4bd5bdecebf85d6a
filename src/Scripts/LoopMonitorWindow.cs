/*
 * Shows a window with the progress of each running loop. FormatLoopIterations builds one text line
 * per loop by joining Sequencer's iteration table with the chart's segments. SetLoopIterationsText
 * writes text to the label through the static Instance that Awake sets, so Awake must have run
 * first. Close hides the window, turns off the user setting that shows it while playing, and syncs
 * settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

class LoopMonitorWindow : MonoBehaviour
{
    public static LoopMonitorWindow Instance;

    [SerializeField]
    private Text lblLoopIterations;
    
    public void Awake()
    {
        Instance = this;
        this.GetComponent<RectTransform>().anchoredPosition = new Vector2(300, 0);
    }

    /// <summary>
    /// Each table key is matched against each segment's loop_pair property, and the first matching
    /// segment supplies the FL or VL prefix and the loop count. For example, key 2 with value 3 on
    /// a simple_loop segment whose count is 5 gives "FL2: 3 of 5".
    /// </summary>
    public static String FormatLoopIterations() {
        String result = String.Empty;
        Dictionary<int, int>  IterationTable = Sequencer.LoopIterationTable;
        int loopCount = -1;

        foreach (KeyValuePair<int, int> iterator in IterationTable)
        {
            for (int i = 0; i < ChartContent.instance.TotalSegments; i++)
            {
                SWG_Wave.Segment segment = PropertiesPanel.instance.GetSegment(i);
                int pairId = (int)segment.descriptors.getPropertyAsDouble("loop_pair");

                if (pairId.Equals(iterator.Key))
                {
                    String loopType = segment.descriptors.getPropertyAsString("sub_type");
                    if (loopType.Equals("simple_loop")) {
                        result = result + "FL" + iterator.Key;
                    }
                    else if (loopType.Equals("complex_loop")) {
                        result = result + "VL" + iterator.Key;
                    }

                    loopCount = (int)segment.descriptors.getPropertyAsDouble(SWG_Wave.SegmentProperties.LoopCount.Name);

                            if (loopCount == -1)
                            {
                                throw new Exception("Unable to determine Loop Count for loop pair: " + pairId);
                            }

                            // Only the first segment with this pair id is used.
                            break;
                        }
                    }

                    result = result + ": " + iterator.Value + " of " + loopCount + "\n";
                }
                return result;
            }

    public void Show()
    {
        GetComponent<Window>().Show();
    }

    [SerializeField]
    void Close()
    {
        GetComponent<Window>().Hide();
        Settings<UserSettings>.instance.ShowLoopMonitorWhilePlaying = false;
        SystemRequest.SystemSyncSettings();
    }

    public static void SetLoopIterationsText(string text)
    {
        Instance.lblLoopIterations.text = text;
    }
}
