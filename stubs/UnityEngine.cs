// Stand-in for the Unity engine: Unity's names, with only the members that the scripts, the start
// and the tests call. player/Program.cs runs the frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Takes the object out of the scene at once.
        public static void Destroy(Object theobject)
        {
            ((GameObject)theobject).transform.SetParent(null, false);
        }

        /// <summary>
        /// Copies a GameObject with its children; each copy gets fresh components of the same types, so
        /// no click listener is shared.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject;
            GameObject thecopy = new GameObject(source.name);
            thecopy.activeSelf = source.activeSelf;
            // Copies get fresh components with default field values, so a copied Text is empty and
            // a copied Button is interactable, unlike Unity, which copies the component values.
            foreach (Component thecomponent in source.components.Skip(1))
            {
                thecopy.addcomponent(thecomponent.GetType());
            }
            for (int i1 = 0; i1 < source.transform.childCount; i1++)
            {
                Instantiate(source.transform.GetChild(i1).gameObject).transform.SetParent(thecopy.transform, false);
            }
            return thecopy as T;
        }
    }

    public class GameObject : Object
    {
        public Transform transform;
        public bool activeSelf = true;
        internal List<Component> components = new List<Component>();

        public GameObject(string thename)
        {
            name = thename;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)addcomponent(typeof(T));
        }

        internal Component addcomponent(Type thetype)
        {
            Component thecomponent = (Component)Activator.CreateInstance(thetype);
            thecomponent.gameObject = this;
            components.Add(thecomponent);
            return thecomponent;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        public Transform parent;
        private List<Transform> children = new List<Transform>();

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newparent, bool worldpositionstays)
        {
            // worldpositionstays is ignored, since the stub keeps no positions, while Unity uses
            // it to adjust the local transform.
            parent?.children.Remove(this);
            parent = newparent;
            parent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class AudioSource : Component
    {
        public bool isPlaying = false;

        /// <summary>
        /// isPlaying stays true from then on and needs no clip, unlike Unity, where it turns false
        /// again once the clip has ended.
        /// </summary>
        public void Play()
        {
            isPlaying = true;
            Console.WriteLine("(playing " + gameObject.name + ")");
        }
    }

    public static class Time
    {
        public static float deltaTime = 0f;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    // Kept in a file in the working directory, so a remembered sensor survives a restart.
    public static class PlayerPrefs
    {
        private const string path = "playerprefs.txt";
        private static Dictionary<string, string> prefs = File.Exists(path)
            ? File.ReadAllLines(path).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1])
            : new Dictionary<string, string>();

        public static bool HasKey(string key)
        {
            return prefs.ContainsKey(key);
        }

        public static string GetString(string key)
        {
            return prefs.GetValueOrDefault(key, "");
        }

        public static void SetString(string key, string value)
        {
            prefs[key] = value;
        }

        public static void Save()
        {
            File.WriteAllLines(path, prefs.Select(p => p.Key + "=" + p.Value));
        }

        public static void DeleteAll()
        {
            prefs.Clear();
        }
    }

    public class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }

    public class Button : Component
    {
        public bool interactable = true;
        public UnityEngine.Events.UnityEvent onClick = new UnityEngine.Events.UnityEvent();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction listeners;

        public void AddListener(UnityAction call)
        {
            listeners += call;
        }

        public void Invoke()
        {
            listeners?.Invoke();
        }
    }
}
