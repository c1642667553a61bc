/*
 * Wraps reading the current time behind an interface; the built-in provider simply returns the
 * machine's clock.
 */
using System;

using Valsafen;

namespace TimeProviders
{
    internal class SystemDateTimeProvider : IDateTimeProvider
    {
        public DateTime Now
        {
            // This is local time, not UTC.
            get { return DateTime.Now; }
        }
    }
}

namespace Valsafen
{
    public interface IDateTimeProvider
    {
        DateTime Now { get; }
    }
}
