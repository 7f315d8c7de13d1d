// Plain stand-in for the Unity engine, not Unity itself: only the members that src/ and example/
// call, so that the game's scripts build and run outside Unity. PlayerLoop.Frame runs one frame.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int sNextID;
        private int mID = ++sNextID;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return mID;
        }

        internal Object Clone()
        {
            Object copy = (Object)MemberwiseClone();
            copy.mID = ++sNextID;
            return copy;
        }

        /// <summary>
        /// Clones a GameObject's whole tree. References inside the clone that point into the
        /// original tree are pointed at the cloned parts.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            // The cast means only a GameObject can be cloned here, and Awake waits for the next
            // PlayerLoop.Frame; Unity also clones a component and calls Awake on an active clone
            // at once.
            GameObject copy = ((GameObject)original).CloneTree(null, map);
            copy.name = original.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>().Where(c => !(c is Transform)))
            {
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.GetValue(c) is Object value && map.ContainsKey(value))
                        {
                            f.SetValue(c, map[value]);
                        }
                    }
                }
            }
            return copy;
        }

        /// <summary>
        /// Takes effect at the end of the frame. Textures and materials hold nothing to free here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Any other object is ignored in this stub; Unity removes a component from its
            // GameObject, or destroys the asset.
            if (obj is GameObject)
            {
                PlayerLoop.sDestroyed.Add((GameObject)obj);
            }
        }

        /// <summary>
        /// Any Object that is not a GameObject throws InvalidCastException in this stub, while
        /// Unity destroys components and assets too.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            ((GameObject)obj).Remove();
        }
    }

    public sealed class GameObject : Object
    {
        internal static List<GameObject> sAll = new List<GameObject>();
        internal List<Component> mComponents = new List<Component>();
        internal bool mDestroyed;
        private bool mActive = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            sAll.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf
        {
            get { return mActive; }
        }

        public bool activeInHierarchy
        {
            get { return mActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity calls OnEnable or OnDisable at once, and Awake
        /// on the first activation.
        /// </summary>
        public void SetActive(bool value)
        {
            mActive = value;
        }

        public T GetComponent<T>()
        {
            return mComponents.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Awake waits for the next PlayerLoop.Frame in this stub, while Unity calls it during
        /// AddComponent on an active GameObject.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            mComponents.Add(c);
            return c;
        }

        /// <summary>
        /// Calls the named method, public or not, on every behaviour of this object, passing value
        /// when the method takes one. Throws when no behaviour has it.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            bool sent = false;
            foreach (MonoBehaviour b in mComponents.OfType<MonoBehaviour>().ToList())
            {
                sent |= b.Call(methodName, value, out _);
            }
            if (!sent)
            {
                // Unity only logs an error when no behaviour receives the message; this stub
                // throws.
                throw new MissingMethodException(name, methodName);
            }
        }

        /// <summary>
        /// The first active object of that name.
        /// </summary>
        public static GameObject Find(string name)
        {
            // Names are matched whole here; Unity also reads a name containing '/' as a path
            // through the hierarchy.
            return sAll.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name);
            copy.mActive = mActive;
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            copy.transform.eulerAngles = transform.eulerAngles;
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component c in mComponents.Where(c => !(c is Transform)))
            {
                Component clone = (Component)c.Clone();
                clone.gameObject = copy;
                if (clone is Behaviour b)
                {
                    b.mAwoken = b.mStarted = false;
                }
                copy.mComponents.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.mChildren)
            {
                child.gameObject.CloneTree(copy.transform, map);
            }
            return copy;
        }

        internal void Remove()
        {
            transform.parent = null;
            mDestroyed = true;
            sAll.Remove(this);
            foreach (Transform child in transform.mChildren.ToList())
            {
                child.gameObject.Remove();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        internal bool mAwoken;
        internal bool mStarted;

        /// <summary>
        /// Calls the named method, public or not, if this behaviour has it. Like Unity, an
        /// exception that it throws is logged, not passed on.
        /// </summary>
        internal bool Call(string methodName, object value, out object result)
        {
            result = null;
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null)
            {
                return false;
            }
            try
            {
                result = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
            return true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time)
        {
            PlayerLoop.Run(this, Delay(methodName, time));
        }

        public void StartCoroutine(string methodName, object value)
        {
            object routine;
            Call(methodName, value, out routine);
            PlayerLoop.Run(this, (IEnumerator)routine, methodName);
        }

        /// <summary>
        /// Stops this behaviour's coroutines that StartCoroutine started with methodName.
        /// </summary>
        public void StopCoroutine(string methodName)
        {
            PlayerLoop.Stop(this, methodName);
        }

        private IEnumerator Delay(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Call(methodName, null, out _);
        }
    }

    public class WaitForSeconds
    {
        internal float mSeconds;

        public WaitForSeconds(float seconds)
        {
            mSeconds = seconds;
        }
    }

    /// <summary>
    /// Runs the frames: Awake then Start for behaviours not yet started, Update on every active
    /// behaviour, the Invokes and coroutines that are due, then the destroyed objects go.
    /// </summary>
    public static class PlayerLoop
    {
        internal static List<GameObject> sDestroyed = new List<GameObject>();
        private static List<Routine> sRoutines = new List<Routine>();
        private static float sTime;

        private class Routine
        {
            public MonoBehaviour mOwner;
            public IEnumerator mBody;
            public string mName;
            public float mWake;
        }

        public static void Frame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            sTime += deltaTime;
            List<Behaviour> live = GameObject.sAll.Where(g => g.activeInHierarchy).SelectMany(g => g.mComponents.OfType<Behaviour>()).Where(b => b.enabled).ToList();
            foreach (Behaviour b in live.Where(b => !b.mAwoken))
            {
                b.mAwoken = true;
                b.Call("Awake", null, out _);
            }
            foreach (Behaviour b in live.Where(b => !b.mStarted))
            {
                b.mStarted = true;
                b.Call("Start", null, out _);
            }
            foreach (Behaviour b in live)
            {
                b.Call("Update", null, out _);
            }
            // Routines end only when their owner is destroyed; Unity also stops them when the
            // GameObject is deactivated.
            foreach (Routine r in sRoutines.ToList())
            {
                if (r.mOwner.gameObject.mDestroyed)
                {
                    sRoutines.Remove(r);
                }
                else if (r.mWake <= sTime)
                {
                    sRoutines.Remove(r);
                    Run(r.mOwner, r.mBody, r.mName);
                }
            }
            foreach (GameObject g in sDestroyed)
            {
                g.Remove();
            }
            sDestroyed.Clear();
        }

        /// <summary>
        /// Steps the coroutine up to its next yield, and keeps it until a WaitForSeconds is over.
        /// </summary>
        internal static void Run(MonoBehaviour owner, IEnumerator body, string name = null)
        {
            try
            {
                if (!body.MoveNext())
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.Log(e);
                return;
            }
            WaitForSeconds wait = body.Current as WaitForSeconds;
            // Any yield other than WaitForSeconds, a nested IEnumerator included, resumes on the
            // next frame; Unity waits for a nested coroutine to finish.
            sRoutines.Add(new Routine { mOwner = owner, mBody = body, mName = name, mWake = sTime + (wait == null ? 0 : wait.mSeconds) });
        }

        internal static void Stop(MonoBehaviour owner, string name)
        {
            sRoutines.RemoveAll(r => r.mOwner == owner && r.mName == name);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> mChildren = new List<Transform>();
        private Transform mParent;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Vector3 eulerAngles;

        public Transform parent
        {
            get { return mParent; }
            set
            {
                if (value == mParent)
                {
                    return;
                }
                if (mParent != null)
                {
                    mParent.mChildren.Remove(this);
                }
                // The local position is kept when the parent changes, where Unity keeps the world
                // position instead.
                mParent = value;
                if (value != null)
                {
                    value.mChildren.Add(this);
                }
            }
        }

        /// <summary>
        /// The children in order, as they are when enumeration starts.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return mChildren.ToList().GetEnumerator();
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one
        {
            get { return new Vector3(1, 1, 1); }
        }

        public override string ToString()
        {
            // Whole numbers print without decimals, as in (158, 99, 1); Unity prints a fixed count
            // of decimals.
            return FormattableString.Invariant($"({x}, {y}, {z})");
        }
    }

    public static class Time
    {
        public static float unscaledDeltaTime;
    }

    public static class Random
    {
        private static System.Random sRandom = new System.Random();

        public static int Range(int min, int max)
        {
            return sRandom.Next(min, max);
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Takes the size of a PNG image; false for bytes that are no PNG.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
            {
                return false;
            }
            // Only the image's size is read; Unity also decodes the pixels and accepts JPG data.
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Any name gives a shader in this stub; Unity returns null for a shader it cannot
            // find.
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Texture mainTexture;

        public Material(Shader shader)
        {
        }
    }

    public class TextAsset : Object
    {
        public byte[] bytes;
    }

    public static class Resources
    {
        /// <summary>
        /// Loads the TextAsset path.bytes from the Resources folder beside the program, or null.
        /// </summary>
        public static Object Load(string path)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".bytes");
            return File.Exists(file) ? new TextAsset { name = path, bytes = File.ReadAllBytes(file) } : null;
        }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;

        public void Play()
        {
            Debug.Log("play " + clip.name);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }
}
