// Stand-in for the Unity engine that runs the game: objects, components, transforms, the values
// the mod computes with, a flat ground for raycasts, levels, and the UI base of the HUD text.
// It only lets the mod's code run here; it renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Il2CppInterop.Runtime.InteropTypes
{
    // The interop base of the game's objects. Here every object already has its own type, so a
    // cast is a plain one; the game's interop runtime builds a wrapper of the asked type instead.
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace UnityEngine
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private bool _destroyed;

        /// <summary>
        /// Takes effect at once here, whereas Unity destroys the object only after the current
        /// frame's update. In Unity, destroying a GameObject also destroys its children, which this
        /// stub leaves in place.
        /// </summary>
        public static void Destroy(Object target)
        {
            target._destroyed = true;
            if (target is GameObject gameObject)
            {
                // A destroyed GameObject takes its components with it.
                GameObject.Live.Remove(gameObject);
                foreach (Component component in gameObject.Components)
                {
                    component._destroyed = true;
                }
            }
            else if (target is Component component)
            {
                component.gameObject.Components.Remove(component);
            }
        }

        public static T[] FindObjectsOfType<T>()
        {
            return GameObject.Live.Where(gameObject => gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.Components.OfType<T>())
                .ToArray();
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right)
        {
            bool leftAlive = (object)left != null && !left._destroyed;
            bool rightAlive = (object)right != null && !right._destroyed;
            return leftAlive || rightAlive ? ReferenceEquals(left, right) : true;
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return other is Object otherObject && this == otherObject;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Live.Add(this);
        }

        public string name { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when a tag that is not defined in the
        /// project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }

        public bool activeInHierarchy
        {
            get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            if (component is Canvas)
            {
                // A canvas lays itself out in a RectTransform, as in the engine.
                transform = new RectTransform { gameObject = this };
            }
            return component;
        }

        /// <summary>
        /// The transform is not in Components here, so GetComponent&lt;Transform&gt;() gives null,
        /// unlike Unity, which returns it.
        /// </summary>
        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public Component GetComponent(string typeName)
        {
            return Components.FirstOrDefault(component => component.GetType().Name == typeName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public bool CompareTag(string tag)
        {
            return gameObject.tag == tag;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    // A child's position follows its parent's; the parent's rotation and scale are not applied.
    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            this.parent = parent;
            if (worldPositionStays)
            {
                position = worldPosition;
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public float depth { get; set; }

        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.enabled && camera.CompareTag("MainCamera")); }
        }
    }

    public enum RenderMode
    {
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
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

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 down
        {
            get { return new Vector3(0f, -1f, 0f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public Vector3 normalized
        {
            // A zero vector gives NaN components here (0 times infinity), while Unity's normalized
            // returns the zero vector for a vector that short.
            get { return this * (1f / MathF.Sqrt(sqrMagnitude)); }
        }

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return new Vector3(left.x + right.x, left.y + right.y, left.z + right.z);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return new Vector3(left.x - right.x, left.y - right.y, left.z - right.z);
        }

        public static Vector3 operator *(Vector3 vector, float scale)
        {
            return new Vector3(vector.x * scale, vector.y * scale, vector.z * scale);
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
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        // Turns +z towards forward with +y kept up: a turn about y (yaw), then a tilt about x
        // (pitch).
        public static Quaternion LookRotation(Vector3 forward)
        {
            // A zero forward gives NaN through normalized here, while Unity returns the identity
            // rotation.
            Vector3 direction = forward.normalized;
            float yaw = MathF.Atan2(direction.x, direction.z) / 2f;
            float pitch = -MathF.Asin(direction.y) / 2f;
            return new Quaternion(
                MathF.Cos(yaw) * MathF.Sin(pitch),
                MathF.Sin(yaw) * MathF.Cos(pitch),
                -MathF.Sin(yaw) * MathF.Sin(pitch),
                MathF.Cos(yaw) * MathF.Cos(pitch));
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

        public static Color red
        {
            get { return new Color(1f, 0f, 0f, 1f); }
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        public static Color green
        {
            get { return new Color(0f, 1f, 0f, 1f); }
        }

        public static Color yellow
        {
            get { return new Color(1f, 1f, 0f, 1f); }
        }

        public static Color cyan
        {
            get { return new Color(0f, 1f, 1f, 1f); }
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;

        public static float Sin(float value)
        {
            return MathF.Sin(value);
        }

        public static float Cos(float value)
        {
            return MathF.Cos(value);
        }

        /// <summary>
        /// Both overloads use Math.Clamp, which throws when min is greater than max; Unity's
        /// Mathf.Clamp returns a value instead.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return Math.Clamp(value, min, max);
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Clamp(value, min, max);
        }

        public static int Max(int left, int right)
        {
            return Math.Max(left, right);
        }

        public static int CeilToInt(float value)
        {
            return (int)MathF.Ceiling(value);
        }
    }

    public static class Time
    {
        // The host advances it frame by frame.
        public static float time { get; set; }
    }

    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    // The stand-in level is flat ground at height 0.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -1;

        /// <summary>
        /// The layer mask and trigger option are ignored, and only the ground counts. For example,
        /// a ray from height 1.7 straight down hits at distance 1.7 with point y 0, while an origin
        /// below the ground or a ray that does not point down misses.
        /// </summary>
        public static bool Raycast(
            Vector3 origin,
            Vector3 direction,
            out RaycastHit hitInfo,
            float maxDistance,
            int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 unit = direction.normalized;
            float distance = origin.y >= 0f && unit.y < 0f ? origin.y / -unit.y : float.PositiveInfinity;
            hitInfo = new RaycastHit { point = origin + unit * distance };
            return distance <= maxDistance;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene _activeScene;

        public static Scene GetActiveScene()
        {
            return _activeScene;
        }

        // Loading a level destroys every object of the one before it.
        public static void LoadScene(string sceneName)
        {
            // The old objects go at once here; Unity completes a LoadScene on the next frame and
            // keeps objects marked to survive scene loads.
            foreach (GameObject gameObject in GameObject.Live.ToArray())
            {
                Object.Destroy(gameObject);
            }
            _activeScene = new Scene { name = sceneName };
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; }
    }
}
