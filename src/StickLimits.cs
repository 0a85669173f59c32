/// <summary>
/// Axis bounds are ±65536 around center 0, and the span is the half-width.
/// </summary>
internal static class StickLimits {
    public const int MinAxisValue = -65536;
    public const int MaxAxisValue = 65536;
    public const int CenterAxisValue = 0;
    public const int AxisRangeSpan = 65536;
    public const uint ZeroFlags = 0u;
}
