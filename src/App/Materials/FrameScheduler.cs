/*
 * Gates periodic work by frame count. Refresh returns true on the first call and on the first call
 * after Reset, then again once frameInterval frames have passed since the last true.
 */
using Valsafen;

namespace App.Materials
{
    /// <summary>
    /// Lets work through once every <c>frameInterval</c> frames, and at once after <see cref="Reset"/>.
    /// </summary>
    internal class FrameScheduler
    {
        private readonly IFrameProvider frameProvider;
        private readonly int frameInterval;
        private int lastFrame;
        private bool due = true;

        public FrameScheduler(IFrameProvider frameProvider, int frameInterval)
        {
            this.frameProvider = frameProvider;
            this.frameInterval = frameInterval;
        }

        public void Reset()
        {
            due = true;
        }

        public bool Refresh()
        {
            var frame = frameProvider.FrameCount;
            // With an interval of 5 and a true at frame 10, frames 11 to 14 return false and frame
            // 15 returns true. An interval of zero or less lets every call through.
            if (!due && frame - lastFrame < frameInterval) return false;
            due = false;
            lastFrame = frame;
            return true;
        }
    }
}
