/*
 * Holds one static texture count that only this assembly can set.
 */
namespace Valsafen
{
    public class GlobalTextureCount
    {
        public static int Count { get; internal set; }
    }
}
