using System;
using Rewired.HID;

/// <summary>
/// Hands a driver's output reports to the device it was built with. Once disposed it sends nothing.
/// </summary>
internal sealed class HidOutputReportHandler : IDisposable {
    private Func<OutputReport, bool> send;

    public HidOutputReportHandler(Func<OutputReport, bool> send) {
        this.send = send;
    }

    public bool WriteReport(OutputReport report) {
        Func<OutputReport, bool> sendReport = send;
        return sendReport != null && sendReport(report);
    }

    public void Dispose() {
        send = null;
    }
}
