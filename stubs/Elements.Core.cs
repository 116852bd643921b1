// Stub of the Elements.Core library, which no registry here serves: the math types, pools and log
// that Awwdio calls, written from its callers.
namespace Elements.Core;

public static class MathX
{
    public static float Distance(float3 a, float3 b) => (a - b).Magnitude;
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Abs(float value) => MathF.Abs(value);
    public static float LerpUnclamped(float from, float to, float t) => from + (to - from) * t;

    /// <summary>
    /// Where value lies between from and to, 0 at from and 1 at to; 0 when the two are equal.
    /// </summary>
    public static float InverseLerp(float from, float to, float value) => from == to ? 0f : (value - from) / (to - from);

    public static bool Approximately(float a, float b) => MathF.Abs(a - b) < 1e-6f;
}

public readonly struct float3(float x, float y, float z)
{
    public readonly float x = x, y = y, z = z;

    public static float3 Zero => default;

    public float Magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public float3 Normalized => this / Magnitude;

    public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static float3 operator *(float3 a, float s) => new(a.x * s, a.y * s, a.z * s);
    public static float3 operator /(float3 a, float s) => new(a.x / s, a.y / s, a.z / s);
}

/// <summary>
/// A unit quaternion rotation.
/// </summary>
public readonly struct floatQ(float x, float y, float z, float w)
{
    public readonly float x = x, y = y, z = z, w = w;

    public static floatQ Identity => new(0f, 0f, 0f, 1f);

    public floatQ Inverted => new(-x, -y, -z, w);

    /// <summary>
    /// Rotates the vector: v + 2w(q × v) + 2q × (q × v).
    /// </summary>
    public static float3 operator *(floatQ q, float3 v)
    {
        var tx = 2f * (q.y * v.z - q.z * v.y);
        var ty = 2f * (q.z * v.x - q.x * v.z);
        var tz = 2f * (q.x * v.y - q.y * v.x);
        return new(v.x + q.w * tx + (q.y * tz - q.z * ty),
            v.y + q.w * ty + (q.z * tx - q.x * tz),
            v.z + q.w * tz + (q.x * ty - q.y * tx));
    }
}

public struct RigidTransform(float3 position, floatQ rotation)
{
    public float3 position = position;
    public floatQ rotation = rotation;
}

public readonly struct BoundingBox(float3 min, float3 max)
{
    public readonly float3 min = min, max = max;

    public static BoundingBox Infinite() => new(
        new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity),
        new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity));
}

/// <summary>
/// Keeps cleared collections for reuse.
/// </summary>
public static class Pool
{
    private static class Sets<T>
    {
        public static readonly System.Collections.Concurrent.ConcurrentBag<HashSet<T>> Free = [];
    }

    private static class Lists<T>
    {
        public static readonly System.Collections.Concurrent.ConcurrentBag<List<T>> Free = [];
    }

    public static HashSet<T> BorrowHashSet<T>() => Sets<T>.Free.TryTake(out var set) ? set : [];

    public static void Return<T>(ref HashSet<T> set)
    {
        set.Clear();
        Sets<T>.Free.Add(set);
        set = null;
    }

    public static List<T> BorrowList<T>() => Lists<T>.Free.TryTake(out var list) ? list : [];

    public static void Return<T>(ref List<T> list)
    {
        list.Clear();
        Lists<T>.Free.Add(list);
        list = null;
    }
}

/// <summary>
/// A list whose storage is borrowed from <see cref="Pool"/> on the first add and given back by
/// <see cref="Return"/>.
/// </summary>
public struct SlimPoolList<T>
{
    private List<T> list;

    public readonly int Count => list?.Count ?? 0;

    public readonly T this[int index] => list[index];

    public void Add(T item) => (list ??= Pool.BorrowList<T>()).Add(item);

    public void Return()
    {
        if (list != null)
            Pool.Return(ref list);
    }
}

/// <summary>
/// The log, written to the console.
/// </summary>
public static class UniLog
{
    public static void Log(string message) => Console.WriteLine(message);
    public static void Warning(string message) => Console.WriteLine("WARNING: " + message);
    public static void Error(string message) => Console.Error.WriteLine("ERROR: " + message);
}
