/// <summary>
/// A uint flag set. It has ten single bits from 1 to 512 and LowTenBits as their union, 0x3FF. It
/// also has single bits 29, 30 and 31, and AllBits with every bit set.
/// </summary>
internal enum AccessFlags : uint
{
    FlagOne = 1 << 0,

    FlagTwo = 1 << 1,

    FlagFour = 1 << 2,

    FlagEight = 1 << 3,

    FlagSixteen = 1 << 4,

    FlagThirtyTwo = 1 << 5,

    FlagSixtyFour = 1 << 6,

    FlagOneTwentyEight = 1 << 7,

    FlagTwoFiftySix = 1 << 8,

    FlagFiveTwelve = 1 << 9,

    LowTenBits = FlagOne | FlagTwo | FlagFour | FlagEight | FlagSixteen | FlagThirtyTwo | FlagSixtyFour | FlagOneTwentyEight | FlagTwoFiftySix | FlagFiveTwelve,

    FlagBit29 = 0x20000000,
    FlagBit30 = 0x40000000,
    FlagBit31 = 0x80000000,
    AllBits = 0xFFFFFFFF,
}
