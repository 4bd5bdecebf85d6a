using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Events;
using Newtonsoft.Json;

/// <summary>
/// UI changes triggered by network handlers are deferred through the Opened, FirmwareVersionUpdate
/// and RefreshFields flags and applied in the next OnGUI.
/// </summary>
public class SettingsWindow : MonoBehaviour
{
    public static readonly string RunCalibrationButtonText = "Run Calibration Test";
    public static readonly string StopCalibrationButtonText = "Stop Calibration Test";

    private Dictionary<int, GameObject> GPIOAssignmentGOs = new Dictionary<int, GameObject>();
    private bool Opened;
    private bool RefreshFields;
    private string FirmwareVersion = String.Empty;
    private bool FirmwareVersionUpdate = false;

    public NetworkPacketEvent DeviceInfoEvent;
    public NetworkPacketEvent SettingsEvent;

    public static SettingsWindow instance;

    // Software Update/About Panel
    [SerializeField]
    private GameObject AboutTab, pnlAbout;
    [SerializeField]
    private Text lblSerialNumber, lblSoftwareVersion, lblFirmwareVersion, lblIPAddress;

    // Configuration Panel
    [SerializeField]
    private Transform ConfigurationPanel;
    [SerializeField]
    private GameObject GPIOAssignment;
    [SerializeField]
    private Toggle tglShowLoopMonitor, tglTotalDuration;
    [SerializeField]
    private InputField txtPauseVoltage;
    [SerializeField]
    private Button btnInitialOutput;
    //segment defaults
    [SerializeField]
    private InputField txtDefaultStartAmplitude;
    [SerializeField]
    private Dropdown selDefaultStartAmplitudeUOM;
    [SerializeField]
    private InputField txtDefaultEndAmplitude;
    [SerializeField]
    private Dropdown selDefaultEndAmplitudeUOM, selDefaultAmplitudeSweepType;
    [SerializeField]
    private Toggle tglDefaultClipAmplitude;
    [SerializeField]
    private InputField txtDefaultClipAmplitude;
    [SerializeField]
    private Dropdown selDefaultClipAmplitudeUOM;
    [SerializeField]
    private InputField txtDefaultStartFrequency;
    [SerializeField]
    private Dropdown selDefaultStartFrequencyUOM;
    [SerializeField]
    private InputField txtDefaultEndFrequency;
    [SerializeField]
    private Dropdown selDefaultEndFrequencyUOM, selDefaultFrequencySweepType;
    [SerializeField]
    private InputField txtDefaultStartOffset;
    [SerializeField]
    private InputField txtDefaultEndOffset;
    [SerializeField]
    private Dropdown selDefaultOffsetSweepType;
    [SerializeField]
    private InputField txtDefaultPhaseAngle;
    [SerializeField]
    private Dropdown selDefaultPhaseAngleUOM;
    [SerializeField]
    private InputField txtDefaultDuration;
    [SerializeField]
    private Dropdown selDefaultTimeUOM;
    [SerializeField]
    private Toggle tglDefaultRipple;
    [SerializeField]
    private InputField txtDefaultRippleAmplitude;
    [SerializeField]
    private Dropdown selDefaultRippleAmplitudeUOM;
    [SerializeField]
    private InputField txtDefaultRippleFrequency;
    [SerializeField]
    private Dropdown selDefaultRippleFrequencyUOM;
    // supplemental calibration
    [SerializeField]
    private InputField txtTestAmplitude, txtTestFrequency;
    [SerializeField]
    private Button btnRunCalibrationTest;
    [SerializeField]
    private InputField txtMeasuredOutputVoltage, txtSystemGain, txtMeasuredDCOffset;
    [SerializeField]
    private Text lblAppliedDCOffset;

    // Network Panel
    [SerializeField]
    private GameObject NetworkTab;
    [SerializeField]
    private InputField txtHostname;
    [SerializeField]
    private Toggle tglUseStaticAddress;
    [SerializeField]
    private InputField txtAddress, txtNetmask, txtLANComPort, txtLANEOLCharacter;

    void Awake()
    {
        SettingsWindow.instance = this;
    }

    void Start()
    {
        btnRunCalibrationTest.GetComponentInChildren<Text>().text = RunCalibrationButtonText;
    }

    void Update()
    {
    }

    void OnGUI()
    {
        if (Opened)
        {
            Load();
            Opened = false;
        }

        if (FirmwareVersionUpdate)
        {
            lblFirmwareVersion.text = FirmwareVersion;
            FirmwareVersionUpdate = false;
        }

        if (RefreshFields)
        {
            lblSerialNumber.text = Environment.ConnectedTo3110 ? 
                Settings<HardwareSettings>.instance.SerialNumber : String.Empty;
            // Falls back to the client connection address when Eth0 has no address.
            lblIPAddress.text = Eth0.IPAddress != null ? 
                Eth0.IPAddress.ToString() : NetworkManager.singleton.client.connection.address;

            // Config tab
            tglShowLoopMonitor.isOn = Settings<UserSettings>.instance.ShowLoopMonitorWhilePlaying;
            tglTotalDuration.isOn = Settings<UserSettings>.instance.ComputeTotalDuration;
            txtPauseVoltage.text = Settings<UserSettings>.instance.PauseVoltage.ToString();
            // GPIO rows are rebuilt on every refresh; the old ones are destroyed first so rows are
            // never duplicated.
            foreach (var kvp in GPIOAssignmentGOs)
            {
                Destroy(kvp.Value);
            }
            GPIOAssignmentGOs.Clear();
            foreach (int pin in Sequencer.GPIOModes.AccessiblePorts)
            {
                GameObject GPIOAssignmentGO = Instantiate(GPIOAssignment);
                GPIOAssignmentGO.GetComponentInChildren<Text>().text = "GPIO " + pin + ":";
                GPIOAssignmentGO.transform.SetParent(ConfigurationPanel);
                GPIOAssignmentGOs.Add(pin, GPIOAssignmentGO);
                // Toggle 0 marks input mode and toggle 1 marks output mode. ApplySettings reads
                // only toggle 1: output when it is on, input otherwise.
                GPIOAssignmentGO.GetComponentsInChildren<Toggle>()[0].isOn = (Settings<GPIOSettings>.instance.GPIOAssignments[pin] == Sequencer.GPIOModes.MSS_GPIO_INPUT_MODE);
                GPIOAssignmentGO.GetComponentsInChildren<Toggle>()[1].isOn = (Settings<GPIOSettings>.instance.GPIOAssignments[pin] == Sequencer.GPIOModes.MSS_GPIO_OUTPUT_MODE);
            }

            //segment defaults
            txtDefaultStartAmplitude.text = Settings<SegmentDefaults>.instance.default_start_amplitude.ToString();
            SetDropdown(selDefaultStartAmplitudeUOM, Settings<SegmentDefaults>.instance.default_start_amplitude_uom);
            txtDefaultEndAmplitude.text = Settings<SegmentDefaults>.instance.default_end_amplitude.ToString();
            SetDropdown(selDefaultEndAmplitudeUOM, Settings<SegmentDefaults>.instance.default_end_amplitude_uom);
            SetDropdown(selDefaultAmplitudeSweepType, Settings<SegmentDefaults>.instance.default_amplitude_sweep_type);
            // Any nonzero clip amplitude counts as clipping on.
            tglDefaultClipAmplitude.isOn = (Settings<SegmentDefaults>.instance.default_clip_amplitude != 0);
            txtDefaultClipAmplitude.text = Settings<SegmentDefaults>.instance.default_clip_amplitude.ToString();
            SetDropdown(selDefaultClipAmplitudeUOM, Settings<SegmentDefaults>.instance.default_clip_amplitude_uom);
            txtDefaultStartFrequency.text = Settings<SegmentDefaults>.instance.default_start_frequency.ToString();
            SetDropdown(selDefaultStartFrequencyUOM, Settings<SegmentDefaults>.instance.default_start_frequency_uom);
            txtDefaultEndFrequency.text = Settings<SegmentDefaults>.instance.default_end_frequency.ToString();
            SetDropdown(selDefaultEndFrequencyUOM, Settings<SegmentDefaults>.instance.default_end_frequency_uom);
            SetDropdown(selDefaultFrequencySweepType, Settings<SegmentDefaults>.instance.default_frequency_sweep_type);
            txtDefaultStartOffset.text = Settings<SegmentDefaults>.instance.default_start_offset.ToString();
            txtDefaultEndOffset.text = Settings<SegmentDefaults>.instance.default_end_offset.ToString();
            SetDropdown(selDefaultOffsetSweepType, Settings<SegmentDefaults>.instance.default_offset_sweep_type);
            txtDefaultPhaseAngle.text = Settings<SegmentDefaults>.instance.default_phase_angle.ToString();
            SetDropdown(selDefaultPhaseAngleUOM, Settings<SegmentDefaults>.instance.default_phase_angle_uom);
            txtDefaultDuration.text = Settings<SegmentDefaults>.instance.default_duration.ToString();
            SetDropdown(selDefaultTimeUOM, Settings<SegmentDefaults>.instance.default_time_uom);
            tglDefaultRipple.isOn = Settings<SegmentDefaults>.instance.default_ripple;
            txtDefaultRippleAmplitude.text = Settings<SegmentDefaults>.instance.default_ripple_amplitude.ToString();
            SetDropdown(selDefaultRippleAmplitudeUOM, Settings<SegmentDefaults>.instance.default_ripple_amplitude_uom);
            txtDefaultRippleFrequency.text = Settings<SegmentDefaults>.instance.default_ripple_frequency.ToString();
            SetDropdown(selDefaultRippleFrequencyUOM, Settings<SegmentDefaults>.instance.default_ripple_frequency_uom);

            UpdateCalibrationFields();

            // Network tab
            txtHostname.text = Settings<NetworkSettings>.instance.hostname;
            tglUseStaticAddress.isOn = Settings<NetworkSettings>.instance.useStaticAddress;
            txtNetmask.text = Settings<NetworkSettings>.instance.netmask;
            txtAddress.text = Settings<NetworkSettings>.instance.address;
            txtLANComPort.text = Settings<NetworkSettings>.instance.LANPortNumber.ToString();
            txtLANEOLCharacter.text = Settings<NetworkSettings>.instance.LAN_EOL.ToString();

            RefreshFields = false;
        }
    }

    public void Initialize()
    {
        NetworkInterface.ServerInfoEvent.AddListener(OnServerInfo);
        DeviceInfoEvent.AddListener(OnDeviceInfo);
        SettingsEvent.AddListener(OnSettings);

        Load(); // load settings from device, if connected
        AboutTab.GetComponent<Toggle>().isOn = true;
        // Later siblings draw on top, so the About tab and panel end up in front.
        AboutTab.transform.SetAsLastSibling();
        pnlAbout.transform.SetAsLastSibling();

        // The Network tab appears only when connected to the device.
        NetworkTab.SetActive(Environment.ConnectedTo3110);

        // Turning clipping on fills in SystemGain × Amplitude.MaxValue; turning it off fills in 0.
        // Either way the default clip unit is restored.
        tglDefaultClipAmplitude.onValueChanged.AddListener((bool isOn) =>
        {
            // initialize clip amplitude to maximum and default uom or 0
            txtDefaultClipAmplitude.text = (isOn ? 
                Sequencer.CalVals.SystemGain * SWG_Wave.SegmentProperties.Amplitude.MaxValue : 0).ToString();
            selDefaultClipAmplitudeUOM.value = SWG_Wave.SegmentProperties.ClipAmplitude.UOM.DefaultIndex;
            RefreshClipAmplitudeVisibility();
        });
        txtDefaultClipAmplitude.onEndEdit.AddListener((string str) =>
        {
            RefreshClipAmplitudeVisibility();
        });
        tglDefaultRipple.onValueChanged.AddListener((bool isOn) =>
        {
            txtDefaultRippleAmplitude.transform.parent.gameObject.SetActive(isOn);
            txtDefaultRippleFrequency.transform.parent.gameObject.SetActive(isOn);
        });
    }

    /// <summary>
    /// Only the exact text "0" counts as off, so "0.0" still shows the clip fields. Setting isOn to
    /// its current value raises no onValueChanged in a Unity Toggle, so the call from the toggle
    /// listener does not loop.
    /// </summary>
    private void RefreshClipAmplitudeVisibility()
    {
        bool showClippingValues = (txtDefaultClipAmplitude.text != "0");
        tglDefaultClipAmplitude.isOn = showClippingValues;
        txtDefaultClipAmplitude.gameObject.SetActive(showClippingValues);
        selDefaultClipAmplitudeUOM.gameObject.SetActive(showClippingValues);
    }

    [SerializeField]
    private void onOpen()
    {
        // The load is deferred to the next OnGUI through this flag.
        Opened = true;
        SystemRequest.SystemGetServerInfo();
        DeviceRequest.DeviceGetInfo();
        // Syncs the visibility of the address fields with the toggle when the window opens.
        OnUseStaticAddressClick();
    }

    /// <summary>
    /// NOTE: Only call this after connected to the 3110 server!!!
    /// </summary>
    private void Load()
    {
        Debug.Log("Loading Settings...");
        // The host reads its settings locally and refreshes at once. A client asks for them, and
        // OnSettings sets the refresh flag when the reply arrives.
        if (NetworkInterface.isHost)
        {
            Settings<HardwareSettings>.instance.InitializeServer();
            Settings<CalSettings>.instance.InitializeServer();
            Settings<GPIOSettings>.instance.InitializeServer();
            Settings<SegmentDefaults>.instance.InitializeServer();
            Settings<NetworkSettings>.instance.InitializeServer();
            Settings<UserSettings>.instance.InitializeServer();
            RefreshFields = true;
        }
        else
        {
            SystemRequest.SystemGetSettings();
        }
    }

    /// <summary>
    /// Unparsable or empty text gives 0. Parsing follows the current culture.
    /// </summary>
    private double TryParse(string s)
    {
        double d = 0;
        Double.TryParse(s, out d);
        return d;
    }

    [SerializeField]
    private void ResetToDefaults()
    {
        // Resets only calibration, network and segment defaults. Nothing is synced until Save runs
        // ApplySettings.
        Settings<CalSettings>.instance.ResetToFactory();
        Settings<NetworkSettings>.instance.ResetToFactory();
        Settings<SegmentDefaults>.instance.ResetToFactory();
        RefreshFields = true;
        DialogManager.instance.ShowMessage(GetType(), "All settings have been temporarily reset to factory defaults. Once you are satisfied with these changes, be sure to click Save to commit them.");
    }

    [SerializeField]
    private void CancelSettings()
    {
        if (PlaybackStatus.instance.SequencerState == Sequencer.State.PLAYING_CAL_TEST)
        {
            PlayerRequest.PlayerStop();
        }
        // Reloads the stored settings, which discards any edits in the fields.
        Load();
        GetComponent<Window>().Hide();
    }

    private void ApplySettings()
    {
        if (PlaybackStatus.instance.SequencerState == Sequencer.State.PLAYING_CAL_TEST)
        {
            PlayerRequest.PlayerStop();
        }

        Settings<UserSettings>.instance.ShowLoopMonitorWhilePlaying = tglShowLoopMonitor.isOn;
        Settings<UserSettings>.instance.ComputeTotalDuration = tglTotalDuration.isOn;
        Settings<UserSettings>.instance.PauseVoltage = TryParse(txtPauseVoltage.text);

        foreach (KeyValuePair<int, GameObject> kvp in GPIOAssignmentGOs)
        {
            int pin = kvp.Key;
            Settings<GPIOSettings>.instance.GPIOAssignments[pin] = GPIOAssignmentGOs[pin].GetComponentsInChildren<Toggle>()[1].isOn ? Sequencer.GPIOModes.MSS_GPIO_OUTPUT_MODE : Sequencer.GPIOModes.MSS_GPIO_INPUT_MODE;
        }

        //segment defaults
        Settings<SegmentDefaults>.instance.default_start_amplitude = TryParse(txtDefaultStartAmplitude.text);
        SetDropdownSetting(selDefaultStartAmplitudeUOM, out Settings<SegmentDefaults>.instance.default_start_amplitude_uom);
        Settings<SegmentDefaults>.instance.default_end_amplitude = TryParse(txtDefaultEndAmplitude.text);
        SetDropdownSetting(selDefaultEndAmplitudeUOM, out Settings<SegmentDefaults>.instance.default_end_amplitude_uom);
        SetDropdownSetting(selDefaultAmplitudeSweepType, out Settings<SegmentDefaults>.instance.default_amplitude_sweep_type);
        Settings<SegmentDefaults>.instance.default_clip_amplitude = tglDefaultClipAmplitude.isOn ?
            TryParse(txtDefaultClipAmplitude.text) : 0;
        SetDropdownSetting(selDefaultClipAmplitudeUOM, out Settings<SegmentDefaults>.instance.default_clip_amplitude_uom);
        Settings<SegmentDefaults>.instance.default_start_frequency = TryParse(txtDefaultStartFrequency.text);
        SetDropdownSetting(selDefaultStartFrequencyUOM, out Settings<SegmentDefaults>.instance.default_start_frequency_uom);
        Settings<SegmentDefaults>.instance.default_end_frequency = TryParse(txtDefaultEndFrequency.text);
        SetDropdownSetting(selDefaultEndFrequencyUOM, out Settings<SegmentDefaults>.instance.default_end_frequency_uom);
        SetDropdownSetting(selDefaultFrequencySweepType, out Settings<SegmentDefaults>.instance.default_frequency_sweep_type);
        Settings<SegmentDefaults>.instance.default_start_offset = TryParse(txtDefaultStartOffset.text);
        Settings<SegmentDefaults>.instance.default_end_offset = TryParse(txtDefaultEndOffset.text);
        SetDropdownSetting(selDefaultOffsetSweepType, out Settings<SegmentDefaults>.instance.default_offset_sweep_type);
        Settings<SegmentDefaults>.instance.default_phase_angle = TryParse(txtDefaultPhaseAngle.text);
        SetDropdownSetting(selDefaultPhaseAngleUOM, out Settings<SegmentDefaults>.instance.default_phase_angle_uom);
        Settings<SegmentDefaults>.instance.default_duration = TryParse(txtDefaultDuration.text);
        SetDropdownSetting(selDefaultTimeUOM, out Settings<SegmentDefaults>.instance.default_time_uom);
        Settings<SegmentDefaults>.instance.default_ripple = tglDefaultRipple.isOn;
        Settings<SegmentDefaults>.instance.default_ripple_amplitude = TryParse(txtDefaultRippleAmplitude.text);
        SetDropdownSetting(selDefaultRippleAmplitudeUOM, out Settings<SegmentDefaults>.instance.default_ripple_amplitude_uom);
        Settings<SegmentDefaults>.instance.default_ripple_frequency = TryParse(txtDefaultRippleFrequency.text);
        SetDropdownSetting(selDefaultRippleFrequencyUOM, out Settings<SegmentDefaults>.instance.default_ripple_frequency_uom);

        // Network
        string hostname = txtHostname.text;
        // A hostname shorter than two characters is ignored; an accepted one is also tried as the
        // serial number.
        if (hostname.Length >= 2)
        {
            Settings<NetworkSettings>.instance.hostname = hostname;
            Settings<HardwareSettings>.instance.TrySetSerialNumber(hostname);
        }

        string address = ValidateIPAddress(txtAddress.text);
        string netmask = ValidateIPAddress(txtNetmask.text);
        // Static addressing is kept only when both address and netmask parse; otherwise it is
        // turned off and a message is shown.
        bool validIPConfig = (address != String.Empty) && (netmask != String.Empty);
        if (tglUseStaticAddress.isOn)
        {
            Settings<NetworkSettings>.instance.useStaticAddress = validIPConfig;
            if (validIPConfig)
            {
                Settings<NetworkSettings>.instance.address = address;
                Settings<NetworkSettings>.instance.netmask = netmask;
            }
            else
            {
                DialogManager.instance.ShowMessage(GetType(), "Invalid Static IP Address configuration. Static IP Address disabled.");
            }
        }
        else
        {
            Settings<NetworkSettings>.instance.useStaticAddress = false;
        }

        int comport = Settings<NetworkSettings>.instance.LANPortNumber;
        // On a failed parse TryParse writes 0 to comport, so the setting is assigned only on
        // success.
        if (Int32.TryParse(txtLANComPort.text, out comport))
        {
            Settings<NetworkSettings>.instance.LANPortNumber = comport;
        }

        if (txtLANEOLCharacter.text.Length > 0)
        {
            // Only the first character is stored as the end-of-line character.
            Settings<NetworkSettings>.instance.LAN_EOL = txtLANEOLCharacter.text[0];
        }

        // ChangesInLastSync is read after the sync, so it reflects this save.
        SystemRequest.SystemSyncSettings();
        if (Settings<NetworkSettings>.ChangesInLastSync)
        {
            DialogManager.instance.ShowMessage(GetType(), "Please wait at least a minute and then reboot the 3110 for changes to Network settings to take effect.");
        }
    }

    [SerializeField]
    private void SaveSettings()
    {
        ApplySettings();
        GetComponent<Window>().Hide();
    }

    /// <summary>
    /// Returns the parsed address in its standard text form, or an empty string when it does not
    /// parse. IPv6 text also parses.
    /// </summary>
    private string ValidateIPAddress(string address)
    {
        IPAddress ipaddress;
        IPAddress.TryParse(address, out ipaddress);
        return ipaddress != null ? ipaddress.ToString() : string.Empty;
    }

    private void OnSettings(NetworkPacket packet)
    {
        try
        {
            List<string> settings;
            // A serialize/deserialize round trip turns packet.Data into a list of strings. The
            // order must be Network, SegmentDefaults, Cal, GPIO, User, Hardware. On any exception
            // the error is logged and the fields are not refreshed.
            settings = JsonConvert.DeserializeObject<List<string>>(JsonConvert.SerializeObject(packet.Data));
            Settings<NetworkSettings>.instance.EndSync(settings[0]);
            Settings<SegmentDefaults>.instance.EndSync(settings[1]);
            Settings<CalSettings>.instance.EndSync(settings[2]);
            Settings<GPIOSettings>.instance.EndSync(settings[3]);
            Settings<UserSettings>.instance.EndSync(settings[4]);
            Settings<HardwareSettings>.instance.EndSync(settings[5]);
            RefreshFields = true;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private void OnServerInfo(NetworkPacket message)
    {
        lblSoftwareVersion.text = message.Data as string;
    }

    [SerializeField]
    private void OnDeviceInfo(NetworkPacket message)
    {
        FirmwareVersion = message.Data as string;
		if (FirmwareVersion == "1.0.$Revision$") FirmwareVersion = "1.0.4000";
        FirmwareVersionUpdate = true;
    }

    [SerializeField]
    private void UpdateCheck()
    {
        if (Environment.RunningOnAndroid)   // launch Updater
        {
            Kiosk.LaunchAndroidAppUpdater();
        }
        else
        {
            DialogManager.instance.ShowError("Software Update for this platform is not implemented yet.");
        }
    }

    /// <summary>
    /// Stores the visible option label, so stored units are whatever the dropdown shows.
    /// </summary>
    private void SetDropdownSetting(Dropdown Dropdown, out string setting)
    {
        setting = Dropdown.options[Dropdown.value].text;
    }

    /// <summary>
    /// Maps a unit or sweep name, ignoring case, to a fixed option index. This holds only while
    /// each dropdown's options keep that order. An unknown name gives -1, and a null setting
    /// throws.
    /// </summary>
    private void SetDropdown(Dropdown Dropdown, string setting)
    {
        int idx = -1;
        switch (setting.ToLower())
        {
            case "vp":
            case "hz":
            case "deg":
            case "µs":
            case "lin":
                idx = 0;
                break;
            case "vpp":
            case "khz":
            case "rad":
            case "ms":
            case "log":
                idx = 1;
                break;
            case "vrms":
            case "sec":
            case "exp":
                idx = 2;
                break;
            case "min":
                idx = 3;
                break;
            case "hour":
                idx = 4;
                break;
        }
        Dropdown.value = idx;
    }

    [SerializeField]
    private void OnSystemCalibrationChanged()
    {
        double oldSystemOffset = Settings<CalSettings>.instance.SystemOffset;
        double oldSystemGain = Settings<CalSettings>.instance.SystemGain;

        // Empty test fields fall back to the stored test values.
        if (txtTestAmplitude.text == String.Empty)
        {
            txtTestAmplitude.text = Settings<CalSettings>.instance.TestAmplitude.ToString();
        }

        if (txtTestFrequency.text == String.Empty)
        {
            txtTestFrequency.text = Settings<CalSettings>.instance.TestFrequency.ToString();
        }

        Settings<CalSettings>.instance.TestAmplitude = TryParse(txtTestAmplitude.text);
        Settings<CalSettings>.instance.TestFrequency = TryParse(txtTestFrequency.text);

        // Compute offset
        Settings<CalSettings>.instance.SystemOffset += TryParse(txtMeasuredDCOffset.text);
        txtMeasuredDCOffset.text = String.Empty;

        // Compute gain
        double measuredVoltage = TryParse(txtMeasuredOutputVoltage.text);
        txtMeasuredOutputVoltage.text = String.Empty;
        // Gain is measured output over the amplitude at unity gain. For example, TestAmplitude 2
        // at gain 1.0 gives unity 2; a measured 2.1 gives 1.05. With no positive measurement the
        // typed gain is used, and empty text gives 0.
        if (measuredVoltage > 0)
        {
            double unityAmplitude = Settings<CalSettings>.instance.TestAmplitude / Settings<CalSettings>.instance.SystemGain;
            Settings<CalSettings>.instance.SystemGain = Math.Round(measuredVoltage / unityAmplitude, 2);
        }
        else  // use manually entered value, if any
        {
            Settings<CalSettings>.instance.SystemGain = TryParse(txtSystemGain.text);
        }

        if (oldSystemGain != Settings<CalSettings>.instance.SystemGain)
        {
            // With the new "system gain", we need to determine what DC offset correction value is now required
            double relativeGain = oldSystemGain / Settings<CalSettings>.instance.SystemGain;
            Settings<CalSettings>.instance.SystemOffset /= relativeGain; // adjust prior offset correction by relative change in gain
        }

        DisplayCalibrationResults();

        // Any change is synced through ApplySettings. With no change, a test that is already
        // running only restarts.
        if (oldSystemOffset != Settings<CalSettings>.instance.SystemOffset || oldSystemGain != Settings<CalSettings>.instance.SystemGain)
        {
            ApplySettings();    // sync system settings and reload test signal at new amplitude
        }
        else if (PlaybackStatus.instance.SequencerState == Sequencer.State.PLAYING_CAL_TEST)
        {
            PlayerRequest.PlayerSystemCalibrationTest();    // reload test signal at new amplitude
        }
    }

    private void DisplayCalibrationResults()
    {
        txtSystemGain.text = Settings<CalSettings>.instance.SystemGain.ToString();
        // Shows the applied correction, which is the negated offset, with "+" only when positive.
        // For example, -0.05 shows "+0.05 V", 0.05 shows "-0.05 V" and 0 shows "0 V".
        lblAppliedDCOffset.text = (-Settings<CalSettings>.instance.SystemOffset > 0) ? "+" : String.Empty;
        lblAppliedDCOffset.text += (-Settings<CalSettings>.instance.SystemOffset) + " V";
    }

    [SerializeField]
    private void OnCalibrationTestClick()
    {
        // Does nothing unless connected. Otherwise it toggles the calibration test: stops it if
        // playing, starts it if not.
        if (!Environment.ConnectedTo3110)
            return;
        if (PlaybackStatus.instance.SequencerState == Sequencer.State.PLAYING_CAL_TEST)
        {
            PlayerRequest.PlayerStop(); // assume stop for now pending response
        }
        else
        {
            PlayerRequest.PlayerSystemCalibrationTest();
        }
    }

    public void UpdateCalibrationFields()
    {
        txtTestAmplitude.text = Settings<CalSettings>.instance.TestAmplitude.ToString();
        txtTestFrequency.text = Settings<CalSettings>.instance.TestFrequency.ToString();
        DisplayCalibrationResults();
    }

    [SerializeField]
    private void OnUseStaticAddressClick()
    {
        // The grandparents of the address and netmask fields are shown only while a static address
        // is selected.
        txtAddress.transform.parent.parent.gameObject.SetActive((tglUseStaticAddress.isOn));
        txtNetmask.transform.parent.parent.gameObject.SetActive((tglUseStaticAddress.isOn));
    }
}
