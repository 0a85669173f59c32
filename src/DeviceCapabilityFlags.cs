/// <summary>
/// A uint flag set of twelve single bits, from 1U &lt;&lt; 0 through 1U &lt;&lt; 11, that is 1 to
/// 2048.
/// </summary>
internal enum DeviceCapabilityFlags : uint
{
    FlagOne = 1U << 0,

    FlagTwo = 1U << 1,

    FlagFour = 1U << 2,

    FlagEight = 1U << 3,

    FlagSixteen = 1U << 4,

    FlagThirtyTwo = 1U << 5,

    FlagSixtyFour = 1U << 6,

    FlagOneTwentyEight = 1U << 7,

    FlagTwoFiftySix = 1U << 8,

    FlagFiveTwelve = 1U << 9,

    FlagOneThousandTwentyFour = 1U << 10,

    FlagTwoThousandFortyEight = 1U << 11
}
