/*
 * Checks that ShopSettings survives a save and load through the current user's registry key, and
 * that Load replaces values it cannot use with defaults. The constructor copies the key's values
 * and deletes the key. Dispose deletes the key again and writes the copy back, so the user's
 * existing settings are restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Ralnolia;
using Xunit;

// Shop settings saved to and loaded from the registry (under Mono, files in ~/.mono/registry).
public class SettingsTests : IDisposable
{
    const string Key = @"Software\VB and VBA Program Settings\NorbeFen Ralnolia\Settings";
    readonly Dictionary<string, object> kept;

    // Each test starts from no key; whatever was there before is put back afterwards.
    public SettingsTests()
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
            kept = k?.GetValueNames().ToDictionary(n => n, n => k.GetValue(n));
        // With false, a missing key raises no error.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        if (kept != null)
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
                foreach (KeyValuePair<string, object> v in kept) k.SetValue(v.Key, v.Value);
    }

    [Fact]
    public void SavedSettingsLoadBackInADecimalCommaCulture()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // de-DE writes decimals with a comma, so Load must still read back what Save wrote. In the
        // expected line, 60,5 comes from string.Join formatting with this culture, and Format,
        // Color and Layout come back upper-cased.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            new ShopSettings
            {
                Shop = "Norbe", Width = 60.5, Length = 150, Gap = 0.2, Dpi = 600, Format = "png", Color = "cmyk",
                Layout = "single", Upright = true, NameMax = 8, LogoGrowth = 2.5, ExportRoot = @"D:\Exports", FolderPattern = "{JOB}"
            }.Save();
            ShopSettings s = ShopSettings.Load();
            Assert.Equal(@"Norbe|60,5|150|0,2|600|PNG|CMYK|SINGLE|True|8|2,5|D:\Exports|{JOB}",
                         string.Join("|", typeof(ShopSettings).GetFields().Select(f => f.GetValue(s))));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Theory]
    [InlineData("Width", "500", "Width", "71")]
    [InlineData("Length", "0.5", "Length", "100")]
    [InlineData("Gap", "5.5", "Gap", "0.35")]
    [InlineData("Dpi", "5000", "Dpi", "300")]
    [InlineData("LogoGrowth", "51", "LogoGrowth", "5")]
    [InlineData("NameMax", "-1", "NameMax", "10")]        // negative numbers are not read
    [InlineData("Upright", "true", "Upright", "False")]   // only "1" is true
    // Before the first save, the old FolderPrefix goes in front of the default pattern.
    [InlineData("FolderPrefix", "Job ", "FolderPattern", "Job {DATE} - {JOB}")]
    public void LoadResetsValuesItCannotUse(string name, string value, string field, string expected)
    {
        // Every value is stored as a string, so Load must parse the text. For example, a Width of
        // 500 is out of range and comes back as 71.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, value);
        object got = typeof(ShopSettings).GetField(field).GetValue(ShopSettings.Load());
        // The invariant culture keeps the comparison text, such as 0.35, the same under any thread
        // culture.
        Assert.Equal(expected, Convert.ToString(got, CultureInfo.InvariantCulture));
    }
}
