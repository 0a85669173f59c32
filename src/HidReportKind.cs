/// <summary>
/// HID report kinds numbered 0 to 2: input, output and feature.
/// </summary>
internal enum HidReportKind : uint {
    Input = 0,
    Output = 1,
    Feature = 2,
}
