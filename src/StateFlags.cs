/// <summary>
/// Extended is 3, so it contains Basic's bit 1 plus bit 2.
/// </summary>
internal enum StateFlags : uint
{
    Basic = 1,

    Extended = 3,
}
