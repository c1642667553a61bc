// Stand-in for Unity's JsonUtility, UnityEngine.Pool.ObjectPool<T> and the player loop
// (UnityEngine.LowLevel.PlayerLoop, whose update delegates UnityEngine.StandIn.Player runs each frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // As Unity: the public instance fields, not properties; arrays and lists as JSON arrays; null strings as "".
        public static string ToJson(object obj)
        {
            if (obj is null) return "";
            var sb = new StringBuilder();
            // Arrays, lists and primitives are written here even at the top level, though Unity's
            // ToJson does not support passing them directly.
            Write(sb, obj, obj.GetType());
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object value, Type type)
        {
            if (type == typeof(string))
            {
                sb.Append('"');
                foreach (char c in (string)value ?? "")
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                sb.Append('"');
            }
            else if (type == typeof(bool)) sb.Append((bool)value ? "true" : "false");
            else if (type.IsEnum) sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (type == typeof(float)) sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type.IsPrimitive || type == typeof(decimal)) sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is IList list || typeof(IList).IsAssignableFrom(type))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                int i = 0;
                foreach (var item in (IEnumerable)value ?? new object[0])
                {
                    if (i++ > 0) sb.Append(',');
                    Write(sb, item, element);
                }
                sb.Append(']');
            }
            else
            {
                sb.Append('{');
                int i = 0;
                if (!(value is null))
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (f.IsNotSerialized) continue;
                        if (i++ > 0) sb.Append(',');
                        sb.Append('"').Append(f.Name).Append("\":");
                        Write(sb, f.GetValue(value), f.FieldType);
                    }
                sb.Append('}');
            }
        }
    }
}

namespace UnityEngine.Pool
{
    public class ObjectPool<T> where T : class
    {
        readonly List<T> inactive;
        readonly Func<T> createFunc;
        readonly Action<T> actionOnGet, actionOnRelease, actionOnDestroy;
        readonly bool collectionCheck;
        readonly int maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            this.createFunc = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            this.actionOnGet = actionOnGet;
            this.actionOnRelease = actionOnRelease;
            this.actionOnDestroy = actionOnDestroy;
            this.collectionCheck = collectionCheck;
            this.maxSize = maxSize;
            inactive = new List<T>(defaultCapacity);
        }

        public T Get()
        {
            T element;
            if (inactive.Count == 0) element = createFunc();
            else
            {
                element = inactive[inactive.Count - 1];
                inactive.RemoveAt(inactive.Count - 1);
            }
            actionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            if (collectionCheck && inactive.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            actionOnRelease?.Invoke(element);
            if (inactive.Count < maxSize) inactive.Add(element);
            else actionOnDestroy?.Invoke(element);
        }

        public void Clear()
        {
            if (actionOnDestroy != null) foreach (var element in inactive) actionOnDestroy(element);
            inactive.Clear();
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    // Marker of the default loop's Update phase (the only phase called).
    public struct Update { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        /// <summary>
        /// Unity's default loop has several phases, such as Initialization, EarlyUpdate and
        /// FixedUpdate; here the root holds only the Update phase, which starts with no delegates.
        /// </summary>
        static PlayerLoopSystem current = new PlayerLoopSystem
        {
            subSystemList = new[] { new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update), subSystemList = new PlayerLoopSystem[0] } },
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);

        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);

        // Runs every update delegate of the current loop, depth first (UnityEngine.StandIn.Player.Frame calls it).
        internal static void Run() => Run(current);

        static void Run(PlayerLoopSystem system)
        {
            try
            {
                system.updateDelegate?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (system.subSystemList != null) foreach (var sub in system.subSystemList) Run(sub);
        }

        // Unity hands out and takes in copies: changing a returned loop changes nothing until it is set.
        static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null) system.subSystemList = Array.ConvertAll(system.subSystemList, Copy);
            return system;
        }
    }
}
