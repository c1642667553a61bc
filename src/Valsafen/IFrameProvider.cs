/*
 * Wraps Unity's current frame number behind an interface, so callers can get it without reading
 * Unity's Time class themselves.
 */
using UnityEngine;

namespace Valsafen
{
    public interface IFrameProvider
    {
        int FrameCount { get; }
    }

    public class UnityFrameProvider : IFrameProvider
    {
        public int FrameCount
        {
            get
            {
                // Unity counts the frames since the game started.
                return Time.frameCount;
            }
        }
    }
}
