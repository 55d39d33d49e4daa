// Stand-in for UnityEngine: objects, game objects, components and behaviours, without a scene or renderer.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> s_live = new List<Object>();
        static long s_created;
        internal readonly long m_order;
        bool _destroyed;

        public Object() { m_order = ++s_created; s_live.Add(this); }

        public virtual string name { get; set; }

        /// <summary>Stand-in only: every live object in creation order, for the host's frame loop and Resources.</summary>
        public static IReadOnlyList<Object> Live => s_live;

        public static void Destroy(Object obj)
        {
            // This stub destroys the object at once, unlike Unity, which delays actual destruction
            // until after the current Update loop.
            if (obj != null) obj.DestroyNow();
        }

        /// <summary>
        /// This stub does nothing here, while in Unity this keeps the object when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { MarkDestroyed(); }

        internal void MarkDestroyed()
        {
            _destroyed = true;
            s_live.Remove(this);
        }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x._destroyed, yNull = ReferenceEquals(y, null) || y._destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject here starts with a RectTransform, unlike Unity, where a new
            // GameObject gets a plain Transform.
            Attach(new RectTransform());
        }

        public Transform transform => (Transform)_components[0];
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component; a MonoBehaviour gets its Awake message at once.</summary>
        public Component AddComponent(Type type)
        {
            // In this stub Awake is sent even when the GameObject is inactive, and OnEnable never
            // is. Unity waits for activation before Awake and sends OnEnable when the component is
            // enabled.
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            (component as MonoBehaviour)?.RunMessage("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in _components)
                if (component is T found) return found;
            return default;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        internal void Detach(Component component) { _components.Remove(component); }

        internal override void DestroyNow()
        {
            foreach (var child in new List<Transform>(transform.Children)) child.gameObject.DestroyNow();
            for (int i = _components.Count - 1; i > 0; i--) _components[i].DestroyNow();
            transform.SetParent(null, false);
            transform.MarkDestroyed();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>A component's name is its GameObject's.</summary>
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            gameObject.Detach(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Stand-in only: runs an engine message (Awake, Update, FixedUpdate, OnGUI, OnDestroy) when
        /// the behaviour or a base class declares it. An exception is logged, as the engine does.
        /// </summary>
        public void RunMessage(string message)
        {
            var key = (GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); type != null && method == null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException exception) { Debug.Log(exception.InnerException); }
        }

        internal override void DestroyNow()
        {
            RunMessage("OnDestroy");
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        internal IReadOnlyList<Transform> Children => _children;

        /// <summary>A transform goes only with its GameObject.</summary>
        internal override void DestroyNow() { }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and position is left as it is. In Unity, true adjusts
            // the local values so that the world position is kept.
            this.parent?._children.Remove(this);
            this.parent = parent;
            parent?._children.Add(this);
        }

        /// <summary>True for this transform itself and for any transform below parent.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == parent) return true;
            return false;
        }
    }

    /// <summary>
    /// A UI rectangle. Its screen rect follows the engine's layout rule from the parent's rect,
    /// anchors, pivot, anchored position and size; a root rect is the whole screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        Vector2 Size(Rect parentRect) => sizeDelta + Vector2.Scale(anchorMax - anchorMin, new Vector2(parentRect.width, parentRect.height));

        internal Rect ScreenRect
        {
            get
            {
                if (!(parent is RectTransform up)) return new Rect(0f, 0f, Screen.width, Screen.height);
                Rect p = up.ScreenRect;
                Vector2 size = Size(p);
                Vector2 min = p.position + Vector2.Scale(anchorMin, new Vector2(p.width, p.height)) + anchoredPosition - Vector2.Scale(pivot, size);
                return new Rect(min.x, min.y, size.x, size.y);
            }
        }

        public Rect rect
        {
            get { Rect r = ScreenRect; return new Rect(-pivot.x * r.width, -pivot.y * r.height, r.width, r.height); }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right; world units are screen pixels.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = ScreenRect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Object.Live) if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }
}
