using Valsafen;

namespace App.Materials
{
    /// <summary>
    /// Lets work through once every <c>capacity</c> frames, and at once after <see cref="Reset"/>.
    /// </summary>
    internal class FrameScheduler
    {
        private readonly IFrameProvider frameProvider;
        private readonly int capacity;
        private int lastFrame;
        private bool due = true;

        public FrameScheduler(IFrameProvider frameProvider, int capacity)
        {
            this.frameProvider = frameProvider;
            this.capacity = capacity;
        }

        public void Reset()
        {
            due = true;
        }

        public bool Refresh()
        {
            var frame = frameProvider.FrameCount;
            if (!due && frame - lastFrame < capacity) return false;
            due = false;
            lastFrame = frame;
            return true;
        }
    }
}
