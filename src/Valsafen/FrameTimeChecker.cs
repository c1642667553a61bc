/*
 * Measures the time since the current frame began, using a stopwatch that restarts once for each
 * new frame count reported by the frame provider.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Valsafen
{
    public class FrameTimeChecker : IFrameTimeChecker
    {
        public FrameTimeChecker(IFrameProvider frameProvider)
        {
            this.frame_provider = frameProvider;
        }

        /// <summary>
        /// Returns 0 until Update has first started the stopwatch. When read on a new frame before
        /// the player loop has called Update, it restarts the stopwatch first, so the value then
        /// counts from this read.
        /// </summary>
        public int MillisecondsSinceLastFrame
        {
            get
            {
                if (stopwatch == null || !stopwatch.IsRunning)
                    return 0;

                if (frame_on_last_update != frame_provider.FrameCount)
                    Update();

                return (int)stopwatch.ElapsedMilliseconds;
            }
        }

        public void Update()
        {
            if (!stopwatch.IsRunning)
            {
                stopwatch.Start();
                frame_on_last_update = frame_provider.FrameCount;
                return;
            }

            if (frame_on_last_update == frame_provider.FrameCount)
                return;

            frame_on_last_update = frame_provider.FrameCount;
            stopwatch.Restart();
        }

        private readonly IFrameProvider frame_provider;
        private readonly Stopwatch stopwatch = new();
        private int frame_on_last_update = -1;
    }
}
