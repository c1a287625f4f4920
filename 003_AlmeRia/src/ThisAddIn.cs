/*
 * Holds two enums whose members take implicit values counting up from zero.
 */
namespace AlmeRia
{
    internal enum QuickPageNumberFormat
    {
        NumberOnly,
        PageX,
        PageXOfY,
        XY
    }

    public enum VipType
    {
        Monthly,
        Yearly,
        Lifetime
    }
}
