/// <summary>
/// Plain layout of reserved, minimum, resolution and units values.
/// </summary>
internal struct ForceFeedbackParams {
    public uint Reserved;
    public int Minimum;
    public uint Resolution;
    public uint Units;
}
