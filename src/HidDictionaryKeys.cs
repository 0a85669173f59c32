/// <summary>
/// IOKit's matching and device property keys, as CFStrings that live for the whole process.
/// </summary>
internal static class HidDictionaryKeys {
    public static readonly CfString UsagePage = new CfString("DeviceUsagePage");
    public static readonly CfString Usage = new CfString("DeviceUsage");
    public static readonly CfString ProductKey = new CfString("Product");
    public static readonly CfString ManufacturerKey = new CfString("Manufacturer");
    public static readonly CfString SerialNumberKey = new CfString("SerialNumber");
    public static readonly CfString TransportKey = new CfString("Transport");
    public static readonly CfString VendorIdKey = new CfString("VendorID");
    public static readonly CfString ProductIdKey = new CfString("ProductID");
    public static readonly CfString VersionNumberKey = new CfString("VersionNumber");
    public static readonly CfString LocationIdKey = new CfString("LocationID");
    public static readonly CfString PrimaryUsagePageKey = new CfString("PrimaryUsagePage");
    public static readonly CfString PrimaryUsageKey = new CfString("PrimaryUsage");
    public static readonly CfString MaxInputReportSizeKey = new CfString("MaxInputReportSize");
    public static readonly CfString MaxOutputReportSizeKey = new CfString("MaxOutputReportSize");

    /// <summary>
    /// IOHIDElementType values; only collections are told apart by the callers.
    /// </summary>
    public enum HidElementTypeKeys : int {
        Collection = 513,
    }
}
