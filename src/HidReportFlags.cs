/// <summary>
/// Six single-bit values, bits 0 to 5, so they combine with |.
/// </summary>
internal enum HidReportFlags : uint
{
    FlagOne = 1U << 0,

    FlagTwo = 1U << 1,

    FlagFour = 1U << 2,

    FlagEight = 1 << 3,

    FlagSixteen = 1U << 4,

    FlagThirtyTwo = 1U << 5,
}
