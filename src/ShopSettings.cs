/*
 * Loads and saves the shop's print and export defaults as string values under one per-user
 * registry key. Loading starts from the field defaults and overlays whatever parses. Any registry
 * failure keeps the defaults, and out-of-range sizes, gap, resolution and logo growth are reset
 * afterwards. Saving writes every field as text, with numbers in invariant form so Load can parse
 * them back.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Ralnolia
{
    /// <summary>
    /// The shop's print defaults - the same registry keys the Access build writes under
    /// HKCU\Software\VB and VBA Program Settings\NorbeFen Ralnolia\Settings, so the two keep
    /// sharing one set of numbers during the cut-over.
    /// </summary>
    internal sealed class ShopSettings
    {
        const string KeyPath = @"Software\VB and VBA Program Settings\NorbeFen Ralnolia\Settings";

        public string Shop = "";
        /// <summary>
        /// These field values are what a fresh install or an unreadable key ends up with.
        /// </summary>
        public double Width = 71, Length = 100, Gap = 0.35;
        public int Dpi = 300;
        public string Format = "JPG", Color = "RGB", Layout = "GANG";
        public bool Upright = false;
        public double NameMax = 10, LogoGrowth = 5;
        public string ExportRoot = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Ralnolia Exports\{YYYY}";
        public string FolderPattern = "{DATE} - {JOB}";

        public static ShopSettings Load()
        {
            ShopSettings s = new ShopSettings();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    if (key == null) return s; // fresh install - documented defaults
                    s.Shop = Str(key, "Shop", s.Shop);
                    s.Width = Num(key, "Width", s.Width);
                    s.Length = Num(key, "Length", s.Length);
                    s.Gap = Num(key, "Gap", s.Gap);
                    // The stored text is parsed as a double, so a fractional resolution is
                    // truncated by the cast.
                    s.Dpi = (int)Num(key, "Dpi", s.Dpi);
                    s.Format = Str(key, "Format", s.Format).ToUpperInvariant();
                    s.Color = Str(key, "Color", s.Color).ToUpperInvariant();
                    s.Layout = Str(key, "Layout", s.Layout).ToUpperInvariant();
                    // Anything other than the exact string "1", including "true", reads as false.
                    s.Upright = Str(key, "Upright", "0") == "1";
                    s.NameMax = Num(key, "NameMax", s.NameMax);
                    s.LogoGrowth = Num(key, "LogoGrowth", s.LogoGrowth);
                    s.ExportRoot = Str(key, "ExportRoot", s.ExportRoot);
                    string legacy = Str(key, "FolderPattern", "");
                    // When no FolderPattern value is stored, the pattern is built from any
                    // FolderPrefix value followed by "{DATE} - {JOB}". With nothing stored, it
                    // becomes just "{DATE} - {JOB}".
                    s.FolderPattern = legacy.Length > 0 ? legacy : Str(key, "FolderPrefix", "") + "{DATE} - {JOB}";
                }
            }
            catch (Exception) { /* first run / locked-down registry: keep defaults */ }
            // a hand-edited / corrupted value must never crash the shop by printing zero-size panels
            if (s.Width < 1 || s.Width > 200) s.Width = 71;
            // These range checks also run after the catch, so a partly read key still ends up with
            // usable numbers.
            if (s.Length < 1 || s.Length > 2000) s.Length = 100;
            if (s.Gap < 0 || s.Gap > 5) s.Gap = 0.35;
            if (s.Dpi < 72 || s.Dpi > 2400) s.Dpi = 300;
            if (s.LogoGrowth < 0 || s.LogoGrowth > 50) s.LogoGrowth = 5;
            return s;
        }

        public void Save()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("Shop", Shop ?? "");
                key.SetValue("Width", N(Width)); key.SetValue("Length", N(Length)); key.SetValue("Gap", N(Gap));
                // Resolution is stored as text too, matching the string-only reads in Load.
                key.SetValue("Dpi", Dpi.ToString(CultureInfo.InvariantCulture));
                key.SetValue("Format", Format); key.SetValue("Color", Color); key.SetValue("Layout", Layout);
                key.SetValue("Upright", Upright ? "1" : "0");
                key.SetValue("NameMax", N(NameMax)); key.SetValue("LogoGrowth", N(LogoGrowth));
                key.SetValue("ExportRoot", ExportRoot ?? ""); key.SetValue("FolderPattern", FolderPattern ?? "");
                key.SetValue("Configured", "1");
            }
        }

        // invariant digits, so a decimal comma typed in a European culture round-trips instead of
        // silently returning the documented default through Num
        static string N(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// A shallow copy is enough here: every field is a value type or an immutable string, so
        /// editing the copy leaves the original untouched.
        /// </summary>
        public ShopSettings Copy() { return (ShopSettings)MemberwiseClone(); }

        static string Str(RegistryKey k, string name, string def)
        {
            // A value stored with a non-string registry type reads as null here and falls back to
            // the default, as an empty string does.
            string v = k.GetValue(name) as string;
            return string.IsNullOrEmpty(v) ? def : v;
        }

        static double Num(RegistryKey k, string name, double def)
        {
            string v = (k.GetValue(name) as string ?? "").Trim();
            double d;
            // A negative number, or text that does not parse in invariant culture, also falls back
            // to the default.
            return v.Length > 0 && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0 ? d : def;
        }
    }
}
