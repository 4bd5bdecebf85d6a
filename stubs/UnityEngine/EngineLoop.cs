// Stands in for Unity's player loop (stand-in only API): scene loading, prefabs, Awake/Start/Update/LateUpdate/OnGUI,
// coroutines, horizontal layout of LayoutElement children and end-of-frame Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<Object> live = new List<Object>();
        static readonly List<MonoBehaviour> sceneAwake = new List<MonoBehaviour>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static bool sceneLoading;
        internal static int building;
        internal static int frameCount;

        internal static float Now { get { return (float)clock.Elapsed.TotalSeconds; } }

        public static IEnumerable<GameObject> GameObjects { get { return live.OfType<GameObject>().Where(g => !g.IsPrefab).ToList(); } }

        public static void BeginSceneLoad() { sceneLoading = true; }

        public static void EndSceneLoad()
        {
            sceneLoading = false;
            var pending = sceneAwake.ToList();
            sceneAwake.Clear();
            foreach (var b in pending) TryAwake(b);
        }

        public static void MarkPrefab(GameObject root) { root.prefabRoot = true; }

        public static void Reset()
        {
            foreach (var o in live) o.destroyed = true;
            live.Clear();
            sceneAwake.Clear();
            toDestroy.Clear();
            coroutines.Clear();
            sceneLoading = false;
            Networking.NetworkServer.active = Networking.NetworkServer.localClientActive = false;
            Networking.NetworkManager.singleton = null;
            Input.Clear();
        }

        /// <summary>
        /// Each frame sends only Start, Update, LateUpdate and one OnGUI here; Unity also runs
        /// FixedUpdate, sends OnEnable and OnDisable, and may call OnGUI several times a frame.
        /// </summary>
        public static void Frame()
        {
            frameCount++;
            Time.time = Now;
            var list = Behaviours();
            foreach (var b in list)
            {
                if (Runs(b) && !b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (var b in list)
            {
                if (Runs(b) && b.started) Send(b, "Update");
            }
            StepCoroutines();
            Layout();
            list = Behaviours();
            foreach (var b in list)
            {
                if (Runs(b) && b.started) Send(b, "LateUpdate");
            }
            foreach (var b in list)
            {
                if (Runs(b) && b.started) Send(b, "OnGUI");
            }
            var doomed = toDestroy.ToList();
            toDestroy.Clear();
            foreach (var o in doomed) DestroyNow(o);
        }

        static List<MonoBehaviour> Behaviours() { return live.OfType<MonoBehaviour>().ToList(); }

        static bool Runs(MonoBehaviour b) { return b.awoken && !b.destroyed && b.enabled && b.gameObject.activeInHierarchy; }

        internal static IEnumerable<Object> Live()
        {
            return live.Where(o => o is GameObject g ? g.activeInHierarchy && !g.IsPrefab
                : o is Component c && c.gameObject.activeInHierarchy && !c.gameObject.IsPrefab).ToList();
        }

        internal static void Register(Object o) { live.Add(o); }

        internal static void Added(MonoBehaviour b)
        {
            if (building > 0) return;
            if (sceneLoading) sceneAwake.Add(b);
            else TryAwake(b);
        }

        // A tree became (possibly) active: Awake what has been waiting for that.
        internal static void Activated(GameObject root)
        {
            if (building > 0) return;
            foreach (var b in root.GetComponentsInChildren<MonoBehaviour>())
            {
                if (!sceneLoading) TryAwake(b);
                else if (!b.awoken && !sceneAwake.Contains(b)) sceneAwake.Add(b);
            }
        }

        static void TryAwake(MonoBehaviour b)
        {
            if (b.awoken || b.destroyed || !b.gameObject.activeInHierarchy || b.gameObject.IsPrefab) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try
            {
                // Any message that returns an IEnumerator becomes a coroutine here, Awake and
                // Update included; Unity runs only some messages, such as Start, as coroutines.
                if (method.Invoke(b, null) is IEnumerator routine) StartCoroutine(b, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static void StepCoroutines()
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.done) continue;
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) c.done = true;
                else if (frameCount >= c.resumeFrame && Now >= c.until && (c.waitFor == null || c.waitFor.done)) Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Runs the coroutine to its next yield; a yielded IEnumerator runs nested at once.
        static void Step(Coroutine c)
        {
            c.waitFor = null;
            c.until = 0;
            c.resumeFrame = frameCount + 1;
            while (true)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    if (c.done) return;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case Coroutine other: c.waitFor = other; return;
                    // WaitForSeconds counts real elapsed seconds here and ignores Time.timeScale,
                    // like WaitForSecondsRealtime; in Unity it waits in scaled game time.
                    case WaitForSeconds w: c.until = Now + w.seconds; return;
                    case WaitForSecondsRealtime w: c.until = Now + w.seconds; return;
                    // Anything else, WaitForEndOfFrame included, resumes on the next frame here,
                    // whereas Unity resumes after WaitForEndOfFrame later in the same frame.
                    default: return;
                }
            }
        }

        // Children carrying a LayoutElement are laid out left to right, widths by flexibleWidth, full parent height.
        static void Layout()
        {
            // Unity lays out children only under a layout group; this stub sets the LayoutElement
            // children of every active object side by side by flexibleWidth alone, with no min or
            // preferred widths, padding or spacing.
            foreach (var g in live.OfType<GameObject>().ToList())
            {
                if (!g.activeInHierarchy || g.IsPrefab) continue;
                var items = g.rectTransform.children.Where(t => t.gameObject.activeSelf && t.GetComponent<UI.LayoutElement>() != null).ToList();
                float total = items.Sum(t => Math.Max(0, t.GetComponent<UI.LayoutElement>().flexibleWidth));
                if (total <= 0) continue;
                var size = g.rectTransform.rect.size;
                var pivot = g.rectTransform.pivot;
                float x = -size.x * pivot.x;
                foreach (RectTransform t in items)
                {
                    float w = size.x * Math.Max(0, t.GetComponent<UI.LayoutElement>().flexibleWidth) / total;
                    t.sizeDelta = new Vector2(w, size.y) - Vector2.Scale(size, t.anchorMax - t.anchorMin);
                    t.localPosition = new Vector3(x + w * t.pivot.x, size.y * (t.pivot.y - pivot.y), t.localPosition.z);
                    x += w;
                }
            }
        }

        internal static void Destroy(Object o)
        {
            if (o != null && !toDestroy.Contains(o)) toDestroy.Add(o);
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform) DestroyNow(child.gameObject);
                g.transform.parent?.children.Remove(g.transform);
                for (int i = g.components.Count - 1; i >= 0; i--) Kill(g.components[i]);
                live.Remove(g);
                g.destroyed = true;
            }
            else if (o is Component c && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                Kill(c);
            }
            else if (!(o is Component)) o.destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c is MonoBehaviour b && b.awoken) Send(b, "OnDestroy");
            live.Remove(c);
            c.destroyed = true;
        }
    }
}
