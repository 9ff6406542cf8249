/*
 * Tests of the mod's jobs, run through the stand-in game: the mod folder is loaded as the game
 * loads it, so the tests reach the mod's classes only through the game's types and reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Verse;
using Xunit;

public class ModTests
{
    private static readonly Mod mod = LoadMod();

    // Loads the mod before any test runs, even one that never reads the field above.
    static ModTests()
    {
    }

    private static Mod LoadMod()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "About", "About.xml")))
        {
            root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root));
        }

        LoadedModManager.ConfigFolder = Path.Combine(Path.GetTempPath(), "WirelessMechCharger-tests-" + Guid.NewGuid());
        LoadedModManager.LoadMod(root);
        return LoadedModManager.ModHandles.Single();
    }

    private static FieldInfo Setting(string name) => mod.GetType().Assembly.GetType("LANDALIO.WirelessMechCharger.WirelessMechChargerSettings").GetField(name);

    private static (float, float) Multipliers() => ((float)Setting("chargeMultiplier").GetValue(null), (float)Setting("wasteMultiplier").GetValue(null));

    private static void SetMultipliers(float charge, float waste)
    {
        Setting("chargeMultiplier").SetValue(null, charge);
        Setting("wasteMultiplier").SetValue(null, waste);
    }

    [Fact]
    public void SettingsPageWritesSlidersAndTheNextStartReadsThemBack()
    {
        Listing_Standard.SliderInput.Enqueue(6f);
        Listing_Standard.SliderInput.Enqueue(2f);
        mod.DoSettingsWindowContents(new Rect());
        SetMultipliers(4f, 1f);

        Activator.CreateInstance(mod.GetType(), mod.Content);

        Assert.Equal((6f, 2f), Multipliers());
    }

    [Fact]
    public void ResetButtonAndASettingsFileMissingItsKeysBothGiveFourAndOne()
    {
        SetMultipliers(7f, 3f);
        Listing_Standard.ButtonClicks.Add(0);
        mod.DoSettingsWindowContents(new Rect());
        Assert.Equal((4f, 1f), Multipliers());

        SetMultipliers(7f, 3f);
        File.WriteAllText(mod.SettingsFile, "<savedata />");
        Activator.CreateInstance(mod.GetType(), mod.Content);
        Assert.Equal((4f, 1f), Multipliers());
    }

    [Fact]
    public void PlacementGhostDrawsTheRingAtItsCellWithTheDefsRadius()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        GhostDrawer.DrawGhostThing(new IntVec3(3, 0, 4), Rot4.North, DefDatabase<ThingDef>.GetNamed("LANDALIO_WMC_WirelessMechCharger"), new Color());
        Assert.Contains("radius ring at (3, 0, 4) radius 8", output.ToString());
    }
}
