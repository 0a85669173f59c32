/// <summary>
/// Holds a zero flags constant and a four-byte opaque struct used inside marshalled layouts.
/// </summary>
internal static class FFNativeTypes {
    public const uint NoFlags = 0u;

    internal struct PackedBytes {
        private byte byte0;
        private byte byte1;
        private byte byte2;
        private byte byte3;
    }
}
