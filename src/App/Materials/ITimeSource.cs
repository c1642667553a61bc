/*
 * Two interfaces that return a value through GetValue, one as a float and one as a double.
 */
namespace App.Materials
{
    internal interface ITimeFloatSource
    {
        float GetValue();
    }

    internal interface ITimeDoubleSource
    {
        double GetValue();
    }
}
