/// <summary>
/// Holds one control request: a command code, input and output buffer pointers with their sizes,
/// and its own struct size.
/// </summary>
internal struct IoControlRequest {
    public uint StructSize;
    public uint Command;
    public System.IntPtr InputBuffer;
    public uint InputBufferSize;
    public System.IntPtr OutputBuffer;
    public uint OutputBufferSize;

    /// <summary>
    /// Gives one name = value line per field; the last line has no trailing newline.
    /// </summary>
    public override string ToString() {
        string result = "";
        result += "dwSize = " + StructSize + "\n";
        result += "dwCommand = " + Command + "\n";
        result += "lpvInBuffer = " + InputBuffer + "\n";
        result += "cbInBuffer = " + InputBufferSize + "\n";
        result += "lpvOutBuffer = " + OutputBuffer + "\n";
        result += "cbOutBuffer = " + OutputBufferSize;
        return result;
    }
}
