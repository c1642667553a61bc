using UnityEngine;

namespace Valsafen
{
    public class UnityFrameProvider : IFrameProvider
    {
        public int FrameCount
        {
            get
            {
                return Time.frameCount;
            }
        }
    }
}
