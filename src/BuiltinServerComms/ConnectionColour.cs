// ReSharper disable InconsistentNaming

namespace vStripsStart.BuiltinServerComms
{
    /// <summary>
    /// Members take implicit underlying values in declared order: Red 0, Blue 1, Green 2, Amber 3.
    /// </summary>
    public enum ConnectionColour
    {
        Red,
        Blue,
        Green,
        Amber
    }
}
