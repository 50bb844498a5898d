// Stand-in for the Unity engine (UnityEngine), which can't be had outside the game: one plain scene of
// GameObjects and their components, routines and timed destroys, run a frame at a time by Engine.RunFrame.
// It renders, plays and mixes nothing; an AssetBundle here is a zip archive whose entries are its assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    // The stand-in's own: the scene, its routines and its frames.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Routine> routines = new List<Routine>();
        internal static readonly List<KeyValuePair<double, Object>> dueDestroys = new List<KeyValuePair<double, Object>>();
        internal static int frame;
        internal static double time;

        // Runs one frame of the given length: resumes the routines that are due, then destroys what is due.
        public static void RunFrame(float seconds)
        {
            frame++;
            time += seconds;
            Time.deltaTime = seconds;
            foreach (Routine routine in routines.ToArray())
            {
                if (routine.IsDue())
                    routine.Step();
            }
            foreach (KeyValuePair<double, Object> due in dueDestroys.Where(d => d.Key <= time).ToArray())
            {
                dueDestroys.Remove(due);
                Object.Destroy(due.Value);
            }
        }

        // Empties the scene and sets the clock back, as a new start of the game does.
        public static void Reset()
        {
            objects.Clear();
            routines.Clear();
            dueDestroys.Clear();
            frame = 0;
            time = 0;
            Time.deltaTime = 0f;
        }
    }

    // A routine started by StartCoroutine; a null yield waits a frame, WaitForSeconds its time.
    internal class Routine
    {
        internal MonoBehaviour owner;
        internal IEnumerator body;
        private int yieldFrame;
        private double resumeAt;

        internal bool IsDue()
        {
            return Engine.frame > yieldFrame && Engine.time >= resumeAt;
        }

        internal void Step()
        {
            if (!body.MoveNext())
            {
                Engine.routines.Remove(this);
                return;
            }
            WaitForSeconds wait = body.Current as WaitForSeconds;
            yieldFrame = Engine.frame;
            resumeAt = wait == null ? 0 : Engine.time + wait.seconds;
        }
    }

    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Destruction is immediate here, and a destroyed object still differs from null, unlike
        /// Unity, which destroys after the frame's update and makes destroyed objects compare equal
        /// to null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject == null)
            {
                // A destroyed component's coroutines keep running here, unlike Unity, which stops
                // them.
                Component component = obj as Component;
                if (component != null)
                    component.gameObject.components.Remove(component);
                return;
            }
            // A GameObject takes its components, their routines and its children with it.
            Engine.objects.Remove(gameObject);
            Engine.routines.RemoveAll(r => r.owner.gameObject == gameObject);
            foreach (GameObject child in Engine.objects.Where(o => o.transform.parent == gameObject.transform).ToArray())
                Destroy(child);
        }

        public static void Destroy(Object obj, float t)
        {
            Engine.dueDestroys.Add(new KeyValuePair<double, Object>(Engine.time + t, obj));
        }

        /// <summary>
        /// Only components are searched, so a GameObject type finds nothing, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.objects.SelectMany(o => o.components).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Unity calls the component's Awake as it is added.
        public Component AddComponent(Type componentType)
        {
            // Only Awake runs here; OnEnable, Start and Update are never called, unlike Unity,
            // which calls OnEnable as the component is added, Start before its first Update, and
            // Update each frame.
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            MethodInfo awake = componentType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
                awake.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Any tag matches here, unlike Unity, which throws for a tag that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Engine.objects.Where(o => o.tag == tag).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position;
        /// <summary>
        /// Fixed at (0, 0, 1) here, which Unity gives only for an unrotated transform.
        /// </summary>
        public Vector3 forward = new Vector3(0f, 0f, 1f);
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and positions don't follow the parent, unlike Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent = parent;
        }
    }

    /// <summary>
    /// Adding this gives a second component beside the plain Transform, which gameObject.transform
    /// keeps returning, unlike Unity, where a RectTransform replaces the Transform.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine at once up to its first yield; the frames resume it from there.
        public void StartCoroutine(IEnumerator routine)
        {
            Routine started = new Routine { owner = this, body = routine };
            Engine.routines.Add(started);
            started.Step();
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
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

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }

        public override string ToString()
        {
            return $"({x:F2}, {y:F2}, {z:F2})";
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color magenta => new Color(1f, 0f, 1f, 1f);

        public override string ToString()
        {
            return $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
        }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Math.Max(0f, Math.Min(1f, t));
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.WriteLine($"[Warning] {message}");
        }

        public static void LogError(object message)
        {
            Console.WriteLine($"[Error] {message}");
        }
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> assets = new Dictionary<string, byte[]>();

        // A file that is no zip archive loads as null, as a file that is no bundle does in Unity.
        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws FileNotFoundException here, since only InvalidDataException is
            // caught, unlike Unity, which returns null.
            try
            {
                using (ZipArchive archive = new ZipArchive(File.OpenRead(path)))
                {
                    AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        using (Stream entryStream = entry.Open())
                        using (MemoryStream data = new MemoryStream())
                        {
                            entryStream.CopyTo(data);
                            bundle.assets[Path.GetFileNameWithoutExtension(entry.Name)] = data.ToArray();
                        }
                    }
                    return bundle;
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        // Assets are found by name without extension; the bundle holds audio clips only.
        public T LoadAsset<T>(string name) where T : Object
        {
            byte[] data;
            if (typeof(T) != typeof(AudioClip) || !assets.TryGetValue(name, out data))
                return null;
            return new AudioClip(name, data) as T;
        }
    }

    public class AudioClip : Object
    {
        // The length comes from the WAV header: the "data" chunk's size over the byte rate in "fmt ".
        internal AudioClip(string name, byte[] wav)
        {
            this.name = name;
            int byteRate = 0;
            int at = 12;
            while (at + 8 <= wav.Length)
            {
                string chunkId = Encoding.ASCII.GetString(wav, at, 4);
                int chunkSize = BitConverter.ToInt32(wav, at + 4);
                if (chunkId == "fmt ")
                    byteRate = BitConverter.ToInt32(wav, at + 16);
                if (chunkId == "data")
                {
                    length = (float)chunkSize / byteRate;
                    break;
                }
                at += 8 + chunkSize + (chunkSize & 1);
            }
        }

        public float length { get; }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1f;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying never turns false here, unlike Unity, where it does once the clip ends.
        /// </summary>
        public void Play()
        {
            isPlaying = true;
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}
