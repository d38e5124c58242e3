// Stand-in for the engine's rendering, audio and GUI (UnityEngine): cameras, lights, lines, particles, textures and the immediate-mode GUI that records what it draws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 65f;

        /// <summary>The first enabled camera in the world.</summary>
        public static Camera? main => Engine.FindAll<Camera>().Find(camera => camera.enabled);

        /// <summary>x and y run 0..1 across the view, z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float halfHeight = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * Screen.width / Screen.height;
            float depth = MathF.Abs(local.z) < 1e-5f ? 1e-5f : local.z;
            return new Vector3(0.5f + local.x / (depth * halfWidth) * 0.5f, 0.5f + local.y / (depth * halfHeight) * 0.5f, local.z);
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name yields a shader here, made on the first request and reused after that; Unity
        /// returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader? shader) || shader == null)
            {
                shader = new Shader { name = name };
                shaders[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; set; }
    }

    public enum TextureFormat { Alpha8, RGB24, RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D? white;
        private Color[] pixels;

        /// <summary>
        /// The format and mip flag are ignored, and width and height are not kept, only a pixel
        /// array of their product; Unity's Texture2D keeps its size and format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "WhiteTexture" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Textures live in main memory only, so there is no upload to make.
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material? sharedMaterial { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; }
        public float velocityScale { get; set; }
    }

    /// <summary>Keeps each emitted particle until its lifetime ends; the simulation itself is not drawn.</summary>
    public sealed class ParticleSystem : Component
    {
        private readonly List<float> deathTimes = new List<float>();
        private int maxParticles = 1000;

        /// <summary>
        /// Each access builds a new module struct, so of what is set through main only maxParticles
        /// reaches the system, and the emission and shape enabled flags are lost; in Unity these
        /// modules write through to the system.
        /// </summary>
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule();
        public ShapeModule shape => new ShapeModule();
        public int particleCount
        {
            get
            {
                deathTimes.RemoveAll(death => death <= Time.time);
                return deathTimes.Count;
            }
        }

        public void Play()
        {
            // Particles come only from Emit, so there is nothing to start.
        }

        /// <summary>
        /// Only startLifetime is used, and it is taken as given: left at zero, the particle expires
        /// at once, where Unity falls back to the system's own start lifetime. Position, velocity,
        /// size and color are dropped.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int index = 0; index < count && particleCount < maxParticles; index++)
            {
                deathTimes.Add(Time.time + emitParams.startLifetime);
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public float startSpeed { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }

        public struct EmissionModule
        {
            public bool enabled { get; set; }
        }

        public struct ShapeModule
        {
            public bool enabled { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color startColor { get; set; }
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }

        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    /// <summary>Records each draw call of a frame's OnGUI; LastFrame holds the finished frame's list.</summary>
    public static class GUI
    {
        private static List<string> current = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        public static IReadOnlyList<string> LastFrame { get; private set; } = new List<string>();

        public static void DrawTexture(Rect position, Texture? image) => current.Add("texture " + (image != null ? image.name : "none") + " " + position + Rotation());
        public static void Label(Rect position, string text, GUIStyle style) => current.Add("label " + position + Rotation() + " \"" + text.Replace("\n", "\\n") + "\"");

        private static string Rotation()
        {
            float degrees = matrix.RotationDegrees;
            return MathF.Abs(degrees) < 0.01f ? string.Empty : " rotated " + degrees.ToString("F0", CultureInfo.InvariantCulture);
        }

        internal static void Reset()
        {
            current = new List<string>();
            LastFrame = new List<string>();
            matrix = Matrix4x4.identity;
            color = Color.white;
        }

        internal static void BeginFrame()
        {
            current = new List<string>();
            matrix = Matrix4x4.identity;
            color = Color.white;
        }

        internal static void EndFrame() => LastFrame = current;
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float radians = angle * Mathf.Deg2Rad;
            float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
            Matrix4x4 rotation = new Matrix4x4
            {
                m00 = cos, m01 = -sin, m03 = pivotPoint.x - cos * pivotPoint.x + sin * pivotPoint.y,
                m10 = sin, m11 = cos, m13 = pivotPoint.y - sin * pivotPoint.x - cos * pivotPoint.y
            };
            GUI.matrix = rotation * GUI.matrix;
        }
    }

    /// <summary>Copies an object's public fields through JSON text.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Only public instance fields are written and read here, whereas Unity's JsonUtility also
        /// includes private fields marked SerializeField.
        /// </summary>
        public static string ToJson(object obj)
        {
            JsonObject json = new JsonObject();
            foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                json[field.Name] = JsonSerializer.SerializeToNode(field.GetValue(obj), field.FieldType, Options);
            }
            return json.ToJsonString();
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonObject values = JsonNode.Parse(json)!.AsObject();
            foreach (FieldInfo field in objectToOverwrite.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (values.TryGetPropertyValue(field.Name, out JsonNode? value))
                {
                    field.SetValue(objectToOverwrite, value.Deserialize(field.FieldType, Options));
                }
            }
        }
    }
}
