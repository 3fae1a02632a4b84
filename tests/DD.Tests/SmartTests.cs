using NortaRo;
using Xunit;

public class SmartTests
{
    // The ATA tables: 30 entries of 12 bytes from offset 2. An attribute entry is id, flags (2),
    // current, worst, raw (6), reserved; a threshold entry is id, threshold.
    static (byte[] attrs, byte[] thresholds) Tables(params (byte id, byte current, long raw, byte threshold)[] list)
    {
        var a = new byte[512];
        var t = new byte[512];
        for (int i = 0; i < list.Length; i++)
        {
            int o = 2 + i * 12;
            a[o] = list[i].id;
            a[o + 1] = 0x03;
            a[o + 3] = list[i].current;
            a[o + 4] = list[i].current;
            for (int b = 0; b < 6; b++)
                a[o + 5 + b] = (byte)(list[i].raw >> (8 * b));
            t[o] = list[i].id;
            t[o + 1] = list[i].threshold;
        }
        return (a, t);
    }

    [Fact]
    public void ValuesAndAttributesComeFromTheRawData()
    {
        var (a, t) = Tables(
            (0x01, 100, 0, 16),          // read error rate
            (0x05, 100, 0, 10),          // reallocated sectors
            (0x09, 98, 12345, 0),        // power-on hours
            (0x0C, 99, 678, 0),          // power cycles
            (0xC2, 100, 0x0000_0019_0023, 0), // temperature 35 °C (min/max in the higher bytes)
            (0xF1, 100, 123_456_789, 0),  // host writes, in 512-byte sectors
            (0xF2, 100, 987_654_321, 0)); // host reads
        using var w = SmartInfoWrapper.fromRawData(a, t, "FW1");

        Assert.True(w.IsCapable());
        Assert.Equal(SmartStatus.Good, w.status());
        Assert.Equal(35, w.diskTemperature());
        Assert.Equal(SmartStatus.Good, w.temperatureStatus());
        Assert.Equal(12345, w.diskUptime());
        Assert.Equal(678, w.diskPowerCycles());
        Assert.Equal(123_456_789L * 512, w.diskHostWrites());
        Assert.Equal(987_654_321L * 512, w.diskHostReads());
        var attrs = w.smartAttributes();
        Assert.Equal(new byte[] { 0x01, 0x05, 0x09, 0x0C, 0xC2, 0xF1, 0xF2 }, attrs.Select(x => x.Id).ToArray());
        Assert.Equal(16u, attrs[0].BadValue);
        Assert.Equal(12345u, attrs[2].RawDECValue);
        Assert.All(attrs, x => Assert.Equal(SmartStatus.Good, x.Status));
    }

    [Fact]
    public void AttributeAtThresholdIsBadAndDamagedSectorsAreCaution()
    {
        // Current value equal to the threshold: the drive and that attribute are bad.
        var (a, t) = Tables((0x01, 16, 0, 16), (0x09, 98, 10, 0), (0xC2, 100, 65, 0));
        using var bad = SmartInfoWrapper.fromRawData(a, t, null);
        Assert.Equal(SmartStatus.Bad, bad.status());
        Assert.Equal(SmartStatus.Bad, bad.smartAttributes()[0].Status);
        Assert.Equal(SmartStatus.Bad, bad.temperatureStatus());

        // Above the threshold but with reallocated sectors: caution.
        (a, t) = Tables((0x01, 100, 0, 16), (0x05, 100, 3, 10));
        using var caution = SmartInfoWrapper.fromRawData(a, t, null);
        Assert.Equal(SmartStatus.Caution, caution.status());
        Assert.Equal(SmartStatus.Caution, caution.smartAttributes()[1].Status);
        // No temperature attribute.
        Assert.Equal(SmartStatus.Unknown, caution.temperatureStatus());

        // No S.M.A.R.T. data at all.
        using var none = SmartInfoWrapper.fromRawData(null, null, null);
        Assert.False(none.IsCapable());
        Assert.Equal(SmartStatus.Unknown, none.status());
        Assert.Null(none.smartAttributes());
    }
}
