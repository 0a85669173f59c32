/// <summary>
/// Int result codes: 0 and 1, an unexpected-failure code, and nine codes whose uint bit patterns
/// run from 0x80000001 to 0x80000009.
/// </summary>
internal enum ErrorCode : int
{
    CodeZero = 0,
    CodeOne = 1,

    CodeUnexpected = unchecked((int)0x8000FFFF),
    CodeBase = unchecked((int)0x80000001),
    CodeBasePlusOne = unchecked((int)0x80000002),
    CodeBasePlusTwo = unchecked((int)0x80000003),
    CodeBasePlusThree = unchecked((int)0x80000004),
    CodeBasePlusFour = unchecked((int)0x80000005),
    CodeBasePlusFive = unchecked((int)0x80000006),
    CodeBasePlusSix = unchecked((int)0x80000007),
    CodeBasePlusSeven = unchecked((int)0x80000008),
    CodeBasePlusEight = unchecked((int)0x80000009),
}
