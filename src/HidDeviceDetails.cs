/// <summary>
/// Five unsigned 32-bit values held together as a value type.
/// </summary>
internal struct HidDeviceDetails
{
    public uint FirstValue;

    public uint SecondValue;
    public uint ThirdValue;
    public uint FourthValue;
    public uint FifthValue;
}
