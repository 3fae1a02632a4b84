using NortaRo;
using Xunit;
using Xunit.Abstractions;

[Collection("DisksEnumerator.selected")]
public class ScanTests
{
    readonly ITestOutputHelper output;
    public ScanTests(ITestOutputHelper o) => output = o;

    [Fact]
    public void Smoke()
    {
        using var img = new ScanImage();
        output.WriteLine("children " + img.Disk.children.Length + " canQuick " + img.Disk.canQuickScan);
        output.WriteLine("quick: " + ScanImage.Scan(ScanType.QuickScan));
        ScanImage.Update();
        foreach (var f in ScanImage.Files(SessionManager.shared.structuredFiles()))
            output.WriteLine($"{f.fileName} {f.size} path={f.path} st={f.deletedState}");
        output.WriteLine("deep: " + ScanImage.Scan(ScanType.DeepScan));
        ScanImage.Update();
        foreach (var f in ScanImage.Files(SessionManager.shared.structuredFiles()))
            output.WriteLine($"{f.fileName} {f.size} path={f.path} st={f.deletedState} sb={f.startBlock}");
    }
}
