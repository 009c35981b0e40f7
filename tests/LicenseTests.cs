using System;
using System.IO;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void ExpiredTrialRefuses()
    {
        string dir = Path.Combine(Path.GetTempPath(), "n3d-lic-" + Guid.NewGuid().ToString("N"));
        try
        {
            NiceLicense.DirOverride = dir; NiceLicense.Silent = true;
            NiceLicense.TodayOverride = new DateTime(2026, 1, 10);
            Assert.True(NiceLicense.Check("3d", "Nice 3D Maker"));
            // The trial runs to the end of the next month; a day later it refuses.
            NiceLicense.TodayOverride = NiceLicense.EndOfNextMonth(new DateTime(2026, 1, 10)).AddDays(1);
            Assert.False(NiceLicense.Check("3d", "Nice 3D Maker"));
            // Going back in time does not renew it.
            NiceLicense.TodayOverride = new DateTime(2026, 1, 11);
            Assert.False(NiceLicense.Check("3d", "Nice 3D Maker"));
        }
        finally
        {
            NiceLicense.DirOverride = null; NiceLicense.TodayOverride = null; NiceLicense.Silent = false;
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
