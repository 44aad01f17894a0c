/*
 * Checks the registry listing of installed effects and effect selection by class ID. Each registry
 * test first rewrites HKLM's effects key through WriteEffects, then reads it back. The selection
 * tests expect effects with the listed class IDs to be creatable, and assert their interface
 * level, windowing and numbered presets.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using WMPEffects.Interop;
using Xunit;

public class WMPEffectTests
{
    const string Effects = @"SOFTWARE\Microsoft\MediaPlayer\Objects\Effects";
    const string Scope = "{7A1C0002-5E2B-4D3A-9F10-000000000002}";
    const string Glow = "{7A1C0003-5E2B-4D3A-9F10-000000000003}";

    static WMPEffectTests()
    {
        // Under Mono this points the file-backed registry at a fresh temporary directory, so the
        // HKLM writes below land in a throwaway store.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
    }

    // Each entry: the sub-key's name, then the Properties key's values as name, value pairs; a name alone has no Properties key.
    static void WriteEffects(params string[][] entries)
    {
        // Passing false makes deletion of an absent key no error; clearing first keeps entries
        // from an earlier test out of this one.
        Registry.LocalMachine.DeleteSubKeyTree(Effects, false);
        foreach (var entry in entries)
            using (var key = Registry.LocalMachine.CreateSubKey(Effects + @"\" + entry[0] + (entry.Length > 1 ? @"\Properties" : "")))
                for (int i = 1; i < entry.Length; i += 2)
                    key.SetValue(entry[i], entry[i + 1]);
    }

    [Fact]
    public void ListsEffectsWithFallbacksSkippingAndExcluding()
    {
        WriteEffects(
            new[] { "scope", "classid", Scope, "name", "Scope", "description", "Windowless" },
            new[] { "resources", "classid", "{1}", "name", "res://wmp.dll/1", "description", "res://wmp.dll/2" },
            new[] { "unnamed", "classid", "{2}" },
            new[] { "noclassid", "name", "No class", "description", "Kept" },
            new[] { "noproperties" },
            new[] { "gforce1", "classid", "{48501FF0-F6A9-11D2-9435-00A0C92A2F2D}" },
            new[] { "gforce2", "classid", "{8D2A317B-D98B-4efa-89D6-E49F0ACF98A1}" });
        Assert.Equal(new[] { "No class|Kept|null", "Scope|Windowless|" + Scope, "resources|resources|{1}", "unnamed|unnamed|{2}" },
            InstalledEffect.GetInstalledEffectsFromRegistry().Select(e => $"{e.Name}|{e.Description}|{e.ClsId ?? "null"}").OrderBy(s => s, StringComparer.Ordinal));
    }

    [Fact]
    public void NoEffectsKeyGivesEmptyArray()
    {
        // With no entries the effects key is only deleted, so the listing reads a missing key.
        WriteEffects();
        Assert.Empty(InstalledEffect.GetInstalledEffectsFromRegistry());
    }

    [Theory]
    [InlineData("{7A1C0001-5E2B-4D3A-9F10-000000000001}", false, true, "Bars0,Peaks1")]
    [InlineData(Scope, true, true, "Line0,Dots1,Fill2")]
    [InlineData(Glow, true, false, "Glow0")]
    public void SelectsEachEffectByClsId(string clsId, bool isIWMPEffect2, bool isWindowLess, string presets)
    {
        WMPEffect effect = WMPEffect.SelectEffect(clsId, 1);
        Assert.Equal(isIWMPEffect2, effect.IsIWMPEffect2);
        Assert.Equal(isWindowLess, effect.IsWindowLess);
        // Each preset prints as its title followed by its index, so "Line0,Dots1,Fill2" is three
        // presets numbered from zero.
        Assert.Equal(presets, string.Join(",", effect.Presets.Select(p => p.Name + p._number)));
    }

    [Fact]
    public void SelectsAnInstalledEffectThroughItsClsId()
    {
        WriteEffects(new[] { "scope", "classid", Scope });
        Assert.Equal(3, WMPEffect.SelectEffect(WMPEffect.InstalledEffects.Single(), 1).Presets.Length);
    }

    [Theory]
    [InlineData(Glow)]
    [InlineData("{00000000-0000-0000-0000-000000000001}")]
    [InlineData(null)]
    [InlineData("not a CLSID")]
    public void FailedSelectionGivesNull(string clsId)
    {
        // The windowed-only effect given a zero parent fails Create; the other inputs fail at
        // parsing or creation, and every case must give null.
        Assert.Null(WMPEffect.SelectEffect(clsId, 0));
    }
}
