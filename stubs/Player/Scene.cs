// The main scene, as Unity's player would load it: a Canvas holding one object per window with the
// project's component, the controls their serialized fields name (made from the field types), the
// prefabs the scripts instantiate, then the UNET host with NetworkInterface on the player object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SWG_Wave;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public static class Scene
{
    // The windows of the main scene, in the order they sit under the Canvas.
    static readonly Type[] Windows =
    {
        typeof(GlobalYAMLReferences), typeof(PlaybackControls), typeof(PlaybackStatus), typeof(ChartContent),
        typeof(SegmentPillContainer), typeof(PropertiesPanel), typeof(SettingsWindow), T("TestReportWindow"),
        T("LoopMonitorWindow"), typeof(DialogManager),
    };

    // Components whose code calls GetComponent<Window>().
    static readonly Type[] WindowTypes = { typeof(SettingsWindow), T("LoopMonitorWindow"), typeof(FilesWindow), typeof(DialogManager) };

    // Where a field's control sits below its component's object ("Type.field1,field2" -> path), the structure the code walks.
    static readonly Dictionary<string, string> Parents = Expand(new[]
    {
        ("SettingsWindow.lblSerialNumber,lblSoftwareVersion,lblFirmwareVersion,lblIPAddress", "pnlAbout"),
        ("SettingsWindow.tglShowLoopMonitor,tglTotalDuration,txtPauseVoltage,btnInitialOutput", "ConfigurationPanel"),
        ("SettingsWindow.txtDefaultStartAmplitude,selDefaultStartAmplitudeUOM,txtDefaultEndAmplitude,selDefaultEndAmplitudeUOM,"
            + "selDefaultAmplitudeSweepType,tglDefaultClipAmplitude,txtDefaultClipAmplitude,selDefaultClipAmplitudeUOM,"
            + "txtDefaultStartFrequency,selDefaultStartFrequencyUOM,txtDefaultEndFrequency,selDefaultEndFrequencyUOM,"
            + "selDefaultFrequencySweepType,txtDefaultStartOffset,txtDefaultEndOffset,selDefaultOffsetSweepType,"
            + "txtDefaultPhaseAngle,selDefaultPhaseAngleUOM,txtDefaultDuration,selDefaultTimeUOM,tglDefaultRipple", "pnlSegmentDefaults"),
        ("SettingsWindow.txtDefaultRippleAmplitude,selDefaultRippleAmplitudeUOM", "pnlSegmentDefaults/rowRippleAmplitude"),
        ("SettingsWindow.txtDefaultRippleFrequency,selDefaultRippleFrequencyUOM", "pnlSegmentDefaults/rowRippleFrequency"),
        ("SettingsWindow.txtTestAmplitude,txtTestFrequency,btnRunCalibrationTest,txtMeasuredOutputVoltage,txtSystemGain,"
            + "txtMeasuredDCOffset,lblAppliedDCOffset", "pnlCalibration"),
        ("SettingsWindow.txtHostname,tglUseStaticAddress,txtLANComPort,txtLANEOLCharacter", "pnlNetwork"),
        ("SettingsWindow.txtAddress", "pnlNetwork/pnlStaticAddress/rowAddress"),
        ("SettingsWindow.txtNetmask", "pnlNetwork/pnlStaticAddress/rowNetmask"),
        ("SegmentCalibrationWindow.txtLoopIteration,btnPrevLoop,btnNextLoop", "Grid/rowLoopIteration"),
        ("SegmentCalibrationWindow.pnlLoopCalColumnLabels,pnlDivider", "Grid"),
        ("SegmentCalibrationWindow.lblGoal,lblValue", "Grid/pnlLoopCalColumnLabels"),
        ("SegmentCalibrationWindow.VariableInputFields,Goals", "Grid/rowVar{0}"),
        ("SegmentCalibrationWindow.txtWaveGain", "Grid/rowWaveGain"),
    });

    // GameObject fields that hold a control rather than a plain object.
    static readonly Dictionary<string, Type> Controls = new Dictionary<string, Type>
    {
        ["GlobalYAMLReferences.LoadedFileName"] = typeof(Text),
        ["GlobalYAMLReferences.btnNewFile"] = typeof(Button),
        ["GlobalYAMLReferences.btnFiles"] = typeof(Button),
        ["SettingsWindow.AboutTab"] = typeof(Toggle),
        ["SettingsWindow.NetworkTab"] = typeof(Toggle),
    };

    // Fields that name an object the scene shares with another window.
    static readonly Dictionary<string, Func<object>> Shared = new Dictionary<string, Func<object>>
    {
        ["GlobalYAMLReferences.Canvas"] = () => Canvas,
        ["GlobalYAMLReferences.btnRunCalibrationTest"] = () => Get<Button>(Singletons[typeof(SettingsWindow)], "btnRunCalibrationTest").gameObject,
    };

    // The prefabs the scripts instantiate, by the field that holds them.
    static readonly Dictionary<string, Func<GameObject>> Prefabs = new Dictionary<string, Func<GameObject>>
    {
        ["FilesWindowPrefab"] = () => PrefabWindow(typeof(FilesWindow)),
        ["FolderItemPrefab"] = () => FileItem("FolderItem"),
        ["FileItemPrefab"] = () => FileItem("FileItem"),
        ["MountNetworkWindowPrefab"] = () => PrefabWindow(T("MountNetworkWindow")),
        ["segment_prefab"] = PillPrefab,
        ["SegmentCalibrationWindowPrefab"] = () => PrefabWindow(typeof(SegmentCalibrationWindow)),
        ["GPIOAssignment"] = GPIORow,
        ["chart_pill_prefab"] = ChartPill,
        ["PropertyRowPrefab"] = PropertyRow,
        ["layout_target_prefab"] = () => Add(new GameObject("LayoutTarget"), typeof(LayoutElement)).gameObject,
    };

    static readonly Dictionary<Type, Component> Singletons = new Dictionary<Type, Component>();

    public static GameObject Canvas { get; private set; }

    // Sets the platform and folders as the player's options say, loads the main scene and starts the UNET host.
    public static void Build(bool on3110 = false, string dataDir = null)
    {
        Application.platform = on3110 ? RuntimePlatform.Android
            : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        Application.persistentDataPath = dataDir ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SWG");
        System.IO.Directory.CreateDirectory(Application.persistentDataPath);
        Application.streamingAssetsPath = System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        Application.version = "1.0.0";

        EngineLoop.BeginSceneLoad();
        Singletons.Clear();
        Canvas = new GameObject("Canvas");
        foreach (var t in Windows) Add(Child(Canvas, t.Name), t);
        Add(new GameObject("EventSystem"), typeof(EventSystem));
        Singletons[typeof(PropertiesHeader)] = Add(Child(Singletons[typeof(PropertiesPanel)].gameObject, "PropertiesHeader"), typeof(PropertiesHeader));
        foreach (var c in Singletons.Values.OrderBy(c => c is GlobalYAMLReferences).ToList())
        {
            if (WindowTypes.Contains(c.GetType())) Add(c.gameObject, typeof(Window));
            Fields(c);
        }
        var settings = Singletons[typeof(SettingsWindow)];
        foreach (var tab in new[] { "AboutTab", "NetworkTab" }) Add(Get<GameObject>(settings, tab), typeof(SettingsTab));
        Add(Child(Get<Button>(Singletons[typeof(PlaybackControls)], "btnOutputEnabled").gameObject, "Icon"), typeof(Text));
        // Screen-space canvas: world positions are screen positions (Input.mousePosition); the chart lays out its pills.
        ((RectTransform)Canvas.transform).sizeDelta = new Vector2(1280, 800);
        Canvas.transform.position = new Vector3(640, 400);
        var chart = (ChartContent)Singletons[typeof(ChartContent)];
        ((RectTransform)chart.chart_pills).sizeDelta = ((RectTransform)chart.layout_targets).sizeDelta = new Vector2(1000, 200);
        var manager = (NetworkManager)Add(new GameObject("NetworkManager"), typeof(NetworkManager));
        var player = new GameObject("Player");
        Fields(Add(player, typeof(NetworkInterface)));
        EngineLoop.MarkPrefab(player);
        manager.playerPrefab = player;
        EngineLoop.EndSceneLoad();
        manager.StartHost();
    }

    // Makes the controls, objects, events and prefabs a component's serialized fields name.
    static void Fields(Component c)
    {
        foreach (var f in SerializedFields(c.GetType()))
        {
            Type t = f.FieldType, e = t.IsArray ? t.GetElementType() : t;
            string key = c.GetType().Name + "." + f.Name;
            if (typeof(UnityEventBase).IsAssignableFrom(t))
            {
                if (f.GetValue(c) == null) f.SetValue(c, Activator.CreateInstance(t));
            }
            else if (Shared.TryGetValue(key, out var shared))
            {
                f.SetValue(c, shared());
            }
            else if (e == typeof(GameObject) && Prefabs.TryGetValue(f.Name, out var prefab))
            {
                var root = prefab();
                EngineLoop.MarkPrefab(root);
                f.SetValue(c, root);
            }
            else if (t.IsArray && (e == typeof(GameObject) || typeof(Component).IsAssignableFrom(e)))
            {
                var array = Array.CreateInstance(e, SegmentProperties.VL.VarData.Length);
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(Make(c, key, f.Name + "[" + i + "]", e, i), i);
                f.SetValue(c, array);
            }
            else if (e == typeof(GameObject) || typeof(Component).IsAssignableFrom(e))
            {
                f.SetValue(c, Singletons.TryGetValue(t, out var single) ? single : Make(c, key, f.Name, t, 0));
            }
        }
    }

    static object Make(Component c, string key, string name, Type t, int i)
    {
        var parent = Parents.TryGetValue(key, out var path) ? At(c.gameObject, string.Format(path, i)) : c.gameObject;
        var go = Child(parent, name);
        if (Controls.TryGetValue(key, out var control)) Control(go, control);
        if (t == typeof(GameObject)) return go;
        if (t == typeof(Transform) || t == typeof(RectTransform)) return go.transform;
        var made = Control(go, t);
        if (c is SettingsWindow && t == typeof(Dropdown)) Options((Dropdown)made, name);
        return made;
    }

    // Adds a control with the children uGUI gives it: an InputField's text and placeholder, a Button's or Toggle's label.
    public static Component Control(GameObject go, Type t, string label = "")
    {
        var c = Add(go, t);
        if (c is InputField input)
        {
            input.textComponent = (Text)Add(Child(go, "Text"), typeof(Text));
            input.placeholder = (Text)Add(Child(go, "Placeholder"), typeof(Text));
        }
        else if (c is Button || c is Toggle)
            ((Text)Add(Child(go, "Text"), typeof(Text))).text = label;
        else if (!(c is Text || c is Image || c is Dropdown || c is Transform || c.GetType().Assembly == typeof(GameObject).Assembly))
            Fields(c);
        return c;
    }

    // The options a scene's dropdown holds: SettingsWindow's UOM and sweep type choices (order as SetDropdown expects).
    static void Options(Dropdown d, string field)
    {
        string[] names = field.EndsWith("SweepType") ? SegmentProperties.SweepType.Options
            : (field.Contains("Ripple") ? (field.Contains("Frequency") ? SegmentProperties.RippleFrequency : SegmentProperties.RippleAmplitude)
            : field.Contains("Clip") ? SegmentProperties.ClipAmplitude
            : field.Contains("Amplitude") ? SegmentProperties.Amplitude
            : field.Contains("Frequency") ? SegmentProperties.Frequency
            : field.Contains("Phase") ? SegmentProperties.Phase : SegmentProperties.Duration).UOM.Names;
        d.options.AddRange(names.Select(n => new Dropdown.OptionData(n)));
    }

    // A prefab window: the component (with Window where the code wants one) and its fields.
    static GameObject PrefabWindow(Type t)
    {
        var go = new GameObject(t.Name);
        var c = Add(go, t);
        if (WindowTypes.Contains(t)) Add(go, typeof(Window));
        if (t == typeof(SegmentCalibrationWindow)) Add(Child(go, "Grid"), typeof(GridLayoutGroup));
        Fields(c);
        return go;
    }

    // A files window list item: Toggle + FileListItem, a Text and an Image child.
    static GameObject FileItem(string name)
    {
        var go = new GameObject(name);
        Add(go, typeof(Toggle));
        Fields(Add(go, typeof(FileListItem)));
        Add(Child(go, "Text"), typeof(Text));
        Add(Child(go, "Image"), typeof(Image));
        return go;
    }

    // A segment pill: SegmentPill + Toggle, its icon Image and lblSegmentPill Text, and a delete Button.
    static GameObject PillPrefab()
    {
        var go = new GameObject("SegmentPill");
        Add(go, typeof(Toggle));
        Fields(Add(go, typeof(SegmentPill)));
        Control(Child(go, "btnDelete"), typeof(Button), "X");
        return go;
    }

    // A chart pill: Toggle + ChartToggle (its target is set by ChartContent), children 0 and 2 with an Image, a Text label.
    static GameObject ChartPill()
    {
        var go = new GameObject("ChartPill");
        Add(go, typeof(Toggle));
        Add(go, typeof(ChartToggle));
        Add(Child(go, "Background"), typeof(Image));
        Add(Child(go, "Label"), typeof(Text));
        Add(Child(go, "Checkmark"), typeof(Image));
        return go;
    }

    // A property row: children Label (Text), InputField, PropDropdown, PropDropdownVar (each with its Dropdown), Toggle, Button.
    static GameObject PropertyRow()
    {
        var go = new GameObject("PropertyRow");
        Add(Child(go, "Label"), typeof(Text));
        Control(Child(go, "InputField"), typeof(InputField));
        foreach (var t in new[] { typeof(PropDropdown), typeof(PropDropdownVar) })
            Add(Control(Child(go, t.Name), t).gameObject, typeof(Dropdown));
        Control(Child(go, "Toggle"), typeof(Toggle));
        Control(Child(go, "Button"), typeof(Button), "...");
        return go;
    }

    // A GPIO row of the settings: its "GPIO n:" Text, then the Input and Output Toggles.
    static GameObject GPIORow()
    {
        var go = new GameObject("GPIOAssignment");
        Add(Child(go, "Label"), typeof(Text));
        Control(Child(go, "Input"), typeof(Toggle), "In");
        Control(Child(go, "Output"), typeof(Toggle), "Out");
        return go;
    }

    // The instance fields Unity would serialize: public or [SerializeField], base classes first.
    public static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        var types = new List<Type>();
        for (var t = type; t != null && t.Assembly != typeof(GameObject).Assembly; t = t.BaseType) types.Insert(0, t);
        return types.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))));
    }

    // A project class by name (some are internal).
    static Type T(string name)
    {
        return typeof(NetworkInterface).Assembly.GetType(name);
    }

    static Component Add(GameObject go, Type t)
    {
        var c = go.AddComponent(t);
        if (go.transform.parent == Canvas?.transform && !Singletons.ContainsKey(t)) Singletons[t] = c;
        return c;
    }

    // The child of that name (made when missing).
    static GameObject Child(GameObject parent, string name)
    {
        var found = Find(parent, name);
        if (found != null) return found.gameObject;
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static GameObject At(GameObject root, string path)
    {
        foreach (var name in path.Split('/')) root = Child(root, name);
        return root;
    }

    static Transform Find(GameObject parent, string name)
    {
        foreach (Transform child in parent.transform)
            if (child.name == name) return child;
        return null;
    }

    static T Get<T>(Component c, string field)
    {
        return (T)SerializedFields(c.GetType()).First(f => f.Name == field).GetValue(c);
    }

    static Dictionary<string, string> Expand((string, string)[] entries)
    {
        var map = new Dictionary<string, string>();
        foreach (var (fields, path) in entries)
        {
            var type = fields.Substring(0, fields.IndexOf('.'));
            foreach (var f in fields.Substring(type.Length + 1).Split(','))
                map[type + "." + f] = path;
        }
        return map;
    }
}
