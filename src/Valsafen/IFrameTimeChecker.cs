/*
 * An interface with an Update method and the whole milliseconds since the last frame.
 */
namespace Valsafen
{
    public interface IFrameTimeChecker
    {
        int MillisecondsSinceLastFrame { get; }

        void Update();
    }
}
