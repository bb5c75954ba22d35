// Stand-in of the game (Unity's UnityEngine, Verse.Sound, LudeonTK): written from the mod's callers alone.
using System;
using System.Globalization;
using RimWorld;
using Verse;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F2}, {1:F2}, {2:F2}, {3:F2})", r, g, b, a);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Shader
    {
        public string name;
        /// <summary>
        /// Unity gives Shader no public constructor, since shaders come from Shader.Find or assets,
        /// but this stub simply builds one that holds the given name.
        /// </summary>
        public Shader(string name) { this.name = name; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }
}

namespace Verse.Sound
{
    public struct SoundInfo
    {
        public TargetInfo target;
        public static implicit operator SoundInfo(TargetInfo t) => new SoundInfo { target = t };
    }

    public static class SoundStarter
    {
        /// <summary>
        /// This stub plays nothing and only logs the def name and target cell, whereas the game's
        /// PlayOneShot starts the sound.
        /// </summary>
        public static void PlayOneShot(this SoundDef def, SoundInfo info) => Log.Print($"[sound] {def.defName} at {info.target.Cell}");
    }
}

namespace LudeonTK
{
    public enum DebugActionType { Action, ToolMap, ToolMapForPawns }

    [Flags]
    public enum AllowedGameStates { Invalid = 0, Entry = 1, Playing = 2, WorldRenderedNow = 4, IsCurrentlyOnMap = 8, HasGameCondition = 16, PlayingOnMap = Playing | IsCurrentlyOnMap }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category, name;
        public DebugActionType actionType;
        public AllowedGameStates allowedGameStates = AllowedGameStates.Playing;
        public DebugActionAttribute(string category = null, string name = null) { this.category = category; this.name = name; }
    }
}
