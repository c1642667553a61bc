// Stand-in for Unity's UnityEngine.Object: the base of every Unity asset and scene object
// (name, instance id, Destroy, and Unity's "== null" after destroy).
namespace UnityEngine
{
    public class Object
    {
        static int nextInstanceId;
        readonly int instanceId = System.Threading.Interlocked.Increment(ref nextInstanceId);
        internal bool destroyed;
        bool destroying;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => instanceId;

        public override string ToString() => name;

        // Called once when the object is destroyed (it is still alive inside, as in OnDestroy); scene objects override it to tear down.
        internal virtual void OnDestroyInternal() { }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroying) return;
            obj.destroying = true;
            obj.OnDestroyInternal();
            obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => instanceId;
    }
}
