/*
 * Puts Unity's static Time values behind ITimeFloatSource and ITimeDoubleSource, so callers can
 * read frame delta or elapsed time, scaled or unscaled, through an interface.
 */
using App.Materials;

using UnityEngine;

namespace TimeProviders
{
    internal class DeltaTimeProvider : ITimeFloatSource
    {
        public float GetValue()
        {
            return Time.deltaTime;
        }
    }

    /// <summary>
    /// Unscaled values ignore Time.timeScale, so they keep advancing when the game is paused by
    /// setting the scale to zero.
    /// </summary>
    internal class UnscaledDeltaTimeProvider : ITimeFloatSource
    {
        public float GetValue()
        {
            return Time.unscaledDeltaTime;
        }
    }

    internal class TimeAsDoubleProvider : ITimeDoubleSource
    {
        public double GetValue()
        {
            return Time.timeAsDouble;
        }
    }

    internal class UnscaledTimeAsDoubleProvider : ITimeDoubleSource
    {
        public double GetValue()
        {
            return Time.unscaledTimeAsDouble;
        }
    }
}
