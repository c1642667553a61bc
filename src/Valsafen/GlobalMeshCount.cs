/*
 * Holds one shared static count that any code can read but only code in this assembly can set.
 */
namespace Valsafen
{
    public class GlobalMeshCount
    {
        public static int Count { get; internal set; }
    }
}
