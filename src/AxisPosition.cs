/// <summary>
/// Mutable pair of integer X and Y axis readings.
/// </summary>
internal struct AxisPosition {
    public int X;
    public int Y;
}
