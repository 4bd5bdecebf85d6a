/*
 * Handles the playback buttons, the space-bar shortcut and a tooltip panel. Clicks become
 * PlayerRequest calls while Environment.ConnectedTo3110 is true and do nothing otherwise. The
 * Paused flag records whether the last command was a pause, which decides how Stop is sent.
 * UpdateOutputEnabledButton restyles the output button from state reported elsewhere.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PlaybackControls : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    static public PlaybackControls instance = null;

    [SerializeField]
    private GameObject pnlToolTip = null;

    [SerializeField]
    private Button btnOutputEnabled = null;

    public bool Paused = false;

    void Awake()
    {
        instance = this;
        pnlToolTip.SetActive(false);
    }

    void Update()
    {
        // Space only acts while PlaybackStatus reports a run in progress, and it always sends Play
        // rather than toggling pause.
        if (PlaybackStatus.instance.InProcess && Input.GetKeyDown(KeyCode.Space))
        {
            GameObject selected = EventSystem.current.currentSelectedGameObject;

            // Keys typed into a focused InputField are ignored, so entering text that contains
            // spaces does not trigger Play.
            if (selected == null || selected.GetComponent<InputField>() == null)
            {
                onPlayClick();
            }
        }
    }

    public void onPlayClick()
    {
        if (!Environment.ConnectedTo3110)
            return;

        Paused = false;
        PlayerRequest.PlayerPlay();
    }

    public void OnPauseClick()
    {
        if (!Environment.ConnectedTo3110)
            return;

        Paused = true;
        PlayerRequest.PlayerPause();
    }

    public void onStopClick()
    {
        if (!Environment.ConnectedTo3110)
            return;

        if (Paused)
        {
            /*  Force the calibration amplifier module into the stopped state.
             *  Currently it's in the PAUSED state after having executed a pause command.
             *  Stop -> OutputEnable -> Play -> Pause -> Play -> Stop -> OutputEnable */
            PlayerRequest.PlayerStop();
            PlayerRequest.PlayerOutputEnable();
            PlayerRequest.PlayerPlay();
            PlayerRequest.PlayerPause();
            PlayerRequest.PlayerPlay();
            PlayerRequest.PlayerStop();
            PlayerRequest.PlayerOutputEnable();
        }
        else
        {
            PlayerRequest.PlayerStop();
        }

        // Either path ends unpaused, so a later Stop sends the single PlayerStop.
        Paused = false;
    }

    public void onOutputEnabledClick()
    {
        if (!Environment.ConnectedTo3110)
            return;

        PlayerRequest.PlayerOutputEnable();
    }

    public void UpdateOutputEnabledButton(bool outputEnabled)
    {
        ColorBlock colors = this.btnOutputEnabled.colors;
        // The first Text child in hierarchy order holds the label and the second the icon glyph,
        // so the button needs at least two Text children.
        Text[] targets = this.btnOutputEnabled.GetComponentsInChildren<Text>();

        // Each state sets its own tint set, in which the pressed colour equals the normal colour
        // and the disabled colour is lighter; the label names the action a click will perform.
        if (outputEnabled)
        {
            colors.normalColor = new Color32(217, 83, 79, 255);
            colors.highlightedColor = new Color32(201, 48, 44, 255);
            colors.pressedColor = new Color32(217, 83, 79, 255);
            colors.disabledColor = new Color32(230, 143, 141, 255);

            targets[0].text = "Disable Output";
            targets[1].text = "\uE533";
        }
        else
        {
            colors.normalColor = new Color32(83, 217, 79, 255);
            colors.highlightedColor = new Color32(48, 201, 44, 255);
            colors.pressedColor = new Color32(83, 217, 79, 255);
            colors.disabledColor = new Color32(143, 230, 141, 255);

            targets[0].text = "Enable Output";
            targets[1].text = "\uE197";
        }

        this.btnOutputEnabled.colors = colors;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The tooltip appears only while not connected; leaving the control always hides it.
        if (!Environment.ConnectedTo3110)
            pnlToolTip.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pnlToolTip.SetActive(false);
    }
}
