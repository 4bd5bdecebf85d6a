// The typed commands that stand in for the touchscreen of Unity's player running the main scene:
// call <Target> <Method> [args], set <Target>.<member> <value>, show [<Target>], wait <seconds>, quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class Commands
{
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Assembly[] Assemblies = { typeof(NetworkInterface).Assembly, typeof(GameObject).Assembly };

    // Frames run after each command so its effects land.
    public static int FramesAfter = 10;

    // Runs one command line, then a few frames; false when the line says quit.
    public static bool Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return true;
        Console.WriteLine("> " + line);
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string verb = parts[0], rest = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            switch (verb)
            {
                case "quit": return false;
                case "call": Call(rest); break;
                case "set": Set(rest); break;
                case "show": Console.Write(Show(rest.Length > 0 ? Resolve(rest).Item2 ?? throw new ArgumentException("no live " + rest) : Scene.Canvas)); break;
                case "wait": Wait(double.Parse(rest, Inv)); return true;
                default: throw new ArgumentException("unknown command " + verb + " (call, set, show, wait, quit)");
            }
        }
        catch (Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            var at = e.StackTrace?.Split('\n')[0].Trim() ?? "";
            Console.WriteLine("! " + e.GetType().Name + ": " + e.Message + (at.StartsWith("at Commands.") ? "" : " " + at));
        }
        Frames(FramesAfter);
        return true;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    // One frame; what escapes it is printed, as Unity's player would log it and go on.
    public static void Frame()
    {
        try
        {
            EngineLoop.Frame();
        }
        catch (Exception e)
        {
            Console.WriteLine("! " + e);
        }
    }

    // Runs frames, about 30 a second, for that long.
    public static void Wait(double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            Frame();
            System.Threading.Thread.Sleep(33);
        }
    }

    // Calls a method; a name that is no method but a Button (or an object holding one) clicks it, a UnityEvent is invoked.
    static void Call(string rest)
    {
        var words = Words(rest);
        if (words.Count < 2) throw new ArgumentException("call <Target> <Method> [args]");
        var (type, target) = Resolve(words[0]);
        var args = words.Skip(2).ToList();
        var method = Members(type).OfType<MethodInfo>().Where(m => m.Name == words[1] && (target != null || m.IsStatic))
            .OrderBy(m => m.GetParameters().Length == args.Count ? 0 : m.GetParameters().Length > args.Count ? 1 : 2)
            .ThenBy(m => m.GetParameters().Length).FirstOrDefault();
        if (method == null)
        {
            if (target == null && typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("no live " + type.Name);
            var value = Lookup(type, target, words[1], out _);
            value = (value as GameObject)?.GetComponent<Button>() ?? value;
            // A Button's onClick is invoked even when the button is not interactable or its object
            // is inactive; Unity's Button ignores a click in either case.
            target = (value as Button)?.onClick ?? value as UnityEventBase ?? throw new MissingMethodException(words[1] + " is no method, button or event of " + type.Name);
            method = target.GetType().GetMethods().First(m => m.Name == "Invoke");
        }
        var ps = method.GetParameters();
        if (args.Count > ps.Length && ps.Length > 0 && ps[^1].ParameterType == typeof(string))
            args = args.Take(ps.Length - 1).Append(string.Join(" ", args.Skip(ps.Length - 1))).ToList();
        var values = ps.Select((p, i) => i < args.Count ? Convert(args[i], p.ParameterType)
            : typeof(Delegate).IsAssignableFrom(p.ParameterType) ? Callback(p.ParameterType, p.Name)
            : p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
        var result = method.Invoke(method.IsStatic ? null : target, values);
        if (method.ReturnType != typeof(void)) Console.WriteLine("= " + Format(result));
    }

    static void Set(string rest)
    {
        var space = rest.IndexOf(' ');
        string path = space < 0 ? rest : rest.Substring(0, space), value = space < 0 ? "" : rest.Substring(space + 1);
        var dot = path.LastIndexOf('.');
        if (dot < 0) throw new ArgumentException("set <Target>.<member> <value>");
        var (type, target) = Resolve(path.Substring(0, dot));
        var name = path.Substring(dot + 1);
        var current = Lookup(type, target, name, out var member);
        if (current is GameObject go)
            current = (object)go.GetComponent<InputField>() ?? (object)go.GetComponent<Toggle>() ?? go.GetComponent<Dropdown>() ?? current;
        switch (current)
        {
            case InputField input:
                input.text = value;
                // Raised here by hand: in Unity, setting text alone never raises onEndEdit; only
                // the end of an edit does.
                input.onEndEdit.Invoke(value);
                break;
            case Toggle toggle:
                toggle.isOn = (bool)Convert(value, typeof(bool));
                break;
            case Dropdown dropdown:
                dropdown.value = int.TryParse(value, out var index) ? index : dropdown.options.FindIndex(o => o.text == value);
                break;
            default:
                if (member == null) throw new ArgumentException(name + " is not a control");
                if (member is FieldInfo f) f.SetValue(f.IsStatic ? null : target, Convert(value, f.FieldType));
                else if (member is PropertyInfo p) p.SetValue((p.GetMethod ?? p.SetMethod).IsStatic ? null : target, Convert(value, p.PropertyType));
                break;
        }
    }

    // A field's or property's value; else the component of that type on the target's object, else its child of that name.
    static object Lookup(Type type, object target, string name, out MemberInfo member)
    {
        member = Members(type).FirstOrDefault(m => m.Name == name && (m is FieldInfo || m is PropertyInfo p && p.GetIndexParameters().Length == 0));
        bool isStatic = member is FieldInfo sf ? sf.IsStatic : member is PropertyInfo sp && (sp.GetMethod ?? sp.SetMethod).IsStatic;
        if (target == null && !isStatic && typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("no live " + type.Name);
        if (member is FieldInfo f) return f.GetValue(f.IsStatic ? null : target);
        if (member is PropertyInfo prop) return prop.GetMethod == null ? null : prop.GetValue(prop.GetMethod.IsStatic ? null : target);
        var owner = target as GameObject ?? (target as Component)?.gameObject;
        return (object)owner?.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == name) ?? Descendant(owner, name)
            ?? throw new MissingMemberException(type.Name + " has no member, component or child " + name);
    }

    // The first object of that name below (depth first).
    static GameObject Descendant(GameObject go, string name)
    {
        if (go == null) return null;
        foreach (Transform child in go.transform)
        {
            var found = child.name == name ? child.gameObject : Descendant(child.gameObject, name);
            if (found != null) return found;
        }
        return null;
    }

    // <Target>: a component type name (first live one), Type[i] (i-th live one in creation order), a class whose
    // static members are meant, or else an object's name (name[i]: the i-th live object of that name).
    public static (Type, object) Resolve(string text)
    {
        var m = Regex.Match(text.Trim(), @"^([^\s\[\]]+)(?:\[(\d+)\])?$");
        if (!m.Success) throw new ArgumentException("bad target " + text);
        string name = m.Groups[1].Value;
        int i = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        var type = FindType(name);
        if (type != null && !typeof(Component).IsAssignableFrom(type)) return (type, null);
        var live = type == null ? EngineLoop.GameObjects.Where(g => g.name == name).ToList<object>() : Live(type).ToList();
        if (i < live.Count) return (type ?? typeof(GameObject), live[i]);
        if (type != null && !m.Groups[2].Success) return (type, null);
        throw new ArgumentException(type == null && live.Count == 0 ? "no class or object " + name : "there are " + live.Count + " live " + name);
    }

    static IEnumerable<object> Live(Type type)
    {
        return EngineLoop.GameObjects.SelectMany(g => g.GetComponents<Component>()).Where(type.IsInstanceOfType);
    }

    public static Type FindType(string name)
    {
        var types = Assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)));
        return types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name);
    }

    static IEnumerable<MemberInfo> Members(Type type)
    {
        for (var t = type; t != null; t = t.BaseType)
            foreach (var m in t.GetMembers(All)) yield return m;
    }

    // Words, with "double quotes" keeping spaces.
    static List<string> Words(string text)
    {
        return Regex.Matches(text, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
    }

    // A typed word as the parameter's type: numbers, bool, enums, strings, lists "1,2", vectors "x,y", targets, JSON.
    public static object Convert(string s, Type t)
    {
        if (t == typeof(string)) return s;
        if (s == "null" && !t.IsValueType) return null;
        var u = Nullable.GetUnderlyingType(t) ?? t;
        if (u.IsEnum) return Enum.Parse(u, s, true);
        if (u == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase);
        if (u == typeof(char)) return s[0];
        if (u.IsPrimitive || u == typeof(decimal)) return System.Convert.ChangeType(s, u, Inv);
        var element = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        if (element != null)
        {
            var items = s.Length == 0 ? new string[0] : s.Split(',');
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
            foreach (var item in items) list.Add(Convert(item.Trim(), element));
            if (!t.IsArray) return list;
            var array = Array.CreateInstance(element, list.Count);
            list.CopyTo(array, 0);
            return array;
        }
        if (typeof(GameObject) == t || typeof(Component).IsAssignableFrom(t))
        {
            var target = Resolve(s).Item2;
            return t == typeof(GameObject) ? (target as Component)?.gameObject ?? target : target is GameObject g ? g.GetComponent(t) : target;
        }
        var numbers = s.Split(',');
        var ctor = t.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == numbers.Length && c.GetParameters().All(p => p.ParameterType == typeof(float)));
        if (ctor != null && numbers.All(n => float.TryParse(n, NumberStyles.Float, Inv, out _)))
            return ctor.Invoke(numbers.Select(n => (object)float.Parse(n, Inv)).ToArray());
        if (typeof(Delegate).IsAssignableFrom(t)) return Callback(t, s);
        return JsonConvert.DeserializeObject(s, t);
    }

    // A callback for a delegate parameter that prints what it was handed, e.g. "chooseFile(/path/file.swg)".
    static Delegate Callback(Type t, string name)
    {
        var ps = t.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        var print = typeof(Commands).GetMethod(nameof(Print), BindingFlags.NonPublic | BindingFlags.Static);
        var args = Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object))));
        return Expression.Lambda(t, Expression.Call(print, Expression.Constant(name), args), ps).Compile();
    }

    static void Print(string name, object[] args)
    {
        Console.WriteLine(name + "(" + string.Join(", ", args.Select(Format)) + ")");
    }

    static string Format(object value)
    {
        switch (value)
        {
            case null: return "null";
            case string s: return s;
            case UnityEngine.Object o: return o.ToString();
            case IFormattable f when value.GetType().IsPrimitive || value is Enum: return f.ToString(null, Inv);
            case bool b: return b ? "true" : "false";
        }
        try
        {
            return JsonConvert.SerializeObject(value);
        }
        catch (Exception)
        {
            return value.ToString();
        }
    }

    // The controls under an object as an indented tree: names, texts, input texts, toggles, dropdowns, buttons, inactive objects.
    public static string Show(object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject ?? throw new ArgumentException(target + " is no object");
        var text = new StringBuilder();
        Show(go, 0, text);
        return text.ToString();
    }

    static void Show(GameObject go, int depth, StringBuilder text)
    {
        text.Append(' ', depth * 2).Append(go.name);
        if (!go.activeSelf) text.Append(" (inactive)");
        var children = new List<Transform>();
        foreach (var c in go.GetComponents<Component>())
        {
            switch (c)
            {
                case Text t: text.Append(" \"").Append(Escape(t.text)).Append('"'); break;
                case InputField i: text.Append(" [input \"").Append(Escape(i.text)).Append("\"").Append(i.interactable ? "]" : ", disabled]"); break;
                case Toggle t: text.Append(t.isOn ? " [x]" : " [ ]").Append(t.interactable ? "" : " (disabled)"); break;
                case Dropdown d: text.Append(" [dropdown ").Append(d.value).Append(d.value >= 0 && d.value < d.options.Count ? ": " + d.options[d.value].text : "").Append(']'); break;
                case Button b: text.Append(b.interactable ? " [button]" : " [button, disabled]"); break;
                case Image i: if (!i.color.Equals(Color.white)) text.Append(' ').Append(i.color); break;
                case Transform _: break;
                default: if (c.GetType().Name != go.name && c.GetType().Assembly != typeof(GameObject).Assembly) text.Append(" {").Append(c.GetType().Name).Append('}'); break;
            }
        }
        bool isInput = go.GetComponent<InputField>() != null, labelled = go.GetComponent<Button>() != null || go.GetComponent<Toggle>() != null;
        foreach (Transform child in go.transform)
        {
            if (isInput) continue;
            if (labelled && child.childCount == 0 && child.name == "Text" && child.GetComponent<Text>() != null)
            {
                if (child.GetComponent<Text>().text != "") text.Append(" \"").Append(Escape(child.GetComponent<Text>().text)).Append('"');
            }
            else children.Add(child);
        }
        text.Append('\n');
        foreach (var child in children) Show(child.gameObject, depth + 1, text);
    }

    static string Escape(string s)
    {
        return (s ?? "").Replace("\n", "\\n");
    }
}
