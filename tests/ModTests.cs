/*
 * Tests of the mod's jobs, run through the stand-in game: the mod folder is loaded as the game
 * loads it, so the tests reach the mod's classes only through the game's types and reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

/// <summary>
/// All tests share one loaded mod and static state: the settings fields, Find.CurrentMap and a tick
/// count that keeps rising, so each ticking test first builds a fresh map through Charger.
/// </summary>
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
            // BaseDirectory ends with a separator, and GetDirectoryName of "/a/bin/" gives
            // "/a/bin". Without the trim the first step would not move up; with it the result is
            // "/a".
            root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root));
        }

        // Each run gets a new folder named by a GUID, so the settings tests write into an empty
        // folder and never read a file left by an earlier run.
        LoadedModManager.ConfigFolder = Path.Combine(Path.GetTempPath(), "WirelessMechCharger-tests-" + Guid.NewGuid());
        LoadedModManager.LoadMod(root);
        return LoadedModManager.ModHandles.Single();
    }

    /// <summary>
    /// GetField with its default flags finds only public fields, and the callers pass a null
    /// target, so the settings must be public statics of that class.
    /// </summary>
    private static FieldInfo Setting(string name) => mod.GetType().Assembly.GetType("LANDALIO.WirelessMechCharger.WirelessMechChargerSettings").GetField(name);

    private static (float, float) Multipliers() => ((float)Setting("chargeMultiplier").GetValue(null), (float)Setting("wasteMultiplier").GetValue(null));

    private static void SetMultipliers(float charge, float waste)
    {
        Setting("chargeMultiplier").SetValue(null, charge);
        Setting("wasteMultiplier").SetValue(null, waste);
    }

    private static object Call(Thing charger, string method) => charger.GetType().GetMethod(method).Invoke(charger, null);

    private static float Level(Pawn mech) => mech.needs.TryGetNeed<Need_MechEnergy>().CurLevel;

    private static int[] Stacks(Building charger)
    {
        ThingOwner container = charger.GetComp<CompThingContainer>().innerContainer;
        return Enumerable.Range(0, container.Count).Select(i => container[i].stackCount).ToArray();
    }

    // A new map with the charger powered at (10, 0, 10); mechs stand on its row.
    private static Building Charger(float charge, float waste)
    {
        SetMultipliers(charge, waste);
        var charger = (Building)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("LANDALIO_WMC_WirelessMechCharger"));
        charger.Faction = Faction.OfPlayer;
        // The assignment inside the call gives the tick loop a new 30 by 30 map, so things left
        // from earlier tests no longer tick.
        GenSpawn.Spawn(charger, new IntVec3(10, 0, 10), Find.CurrentMap = new Map(new IntVec3(30, 1, 30)));
        charger.GetComp<CompPowerTrader>().PowerOn = true;
        return charger;
    }

    private static Pawn Mech(int x, float level, Faction faction = null)
    {
        // The Normal ticker type makes the tick loop tick the mech. The mechanoid race gives it a
        // Need_MechEnergy, and the stat of 5 packs a recharge feeds the waste sums below.
        var def = new ThingDef { thingClass = typeof(Pawn), tickerType = TickerType.Normal, race = new RaceProperties { IsMechanoid = true } };
        def.statBases.Add(new StatModifier { stat = StatDefOf.WastepacksPerRecharge, value = 5 });
        var mech = (Pawn)ThingMaker.MakeThing(def);
        mech.Faction = faction ?? Faction.OfPlayer;
        GenSpawn.Spawn(mech, new IntVec3(x, 0, 10), Find.CurrentMap);
        mech.needs.TryGetNeed<Need_MechEnergy>().CurLevel = level;
        return mech;
    }

    // Any 250 ticks hold one pulse of the def's 250-tick interval.
    private static void Run(int ticks) => Enumerable.Range(0, ticks).ToList().ForEach(_ => Find.TickManager.DoSingleTick());

    [Fact]
    public void PulseSplitsTheBudgetAmongColonyMechsInRangeBelowFullAndNeedsPower()
    {
        Building charger = Charger(4f, 1f);
        // Radius 8 around x=10 reaches 12, 8, 9 and 11 but not 25, which is 15 cells away. Mech 9
        // is already full and mech 11 has another faction, so only the first two share the pulse.
        Pawn[] mechs = { Mech(12, 40f), Mech(8, 99.9f), Mech(9, 100f), Mech(25, 20f), Mech(11, 20f, new Faction()) };

        // 50 a day * 4 * 250 / 60000 = 0.833 a pulse, half to each target; 99.9 stops at 100.
        Run(250);
        Assert.Equal(new[] { 40.417, 100, 100, 20, 20 }, mechs.Select(m => Math.Round(Level(m), 3)));

        charger.GetComp<CompPowerTrader>().PowerOn = false;
        Run(250);
        Assert.Equal(40.417, Math.Round(Level(mechs[0]), 3));
    }

    [Fact]
    public void WasteBecomesMergedPacksAndAFullChargerStopsAndAsksForHauling()
    {
        Building charger = Charger(4f, 100f);
        Pawn mech = Mech(12, 40f);

        // 0.833 / 100 energy * 5 packs a recharge * 100 = 4.17 packs a pulse.
        Run(250);
        // Only whole packs are stored, so 4.17 packs show as one stack of 4.
        Assert.Equal(new[] { 4 }, Stacks(charger));
        Assert.False((bool)Call(charger, "ReadyForHauling"));

        // Three more pulses bring the total to 4 × 4.17 = 16.7 packs, past the 15 held by three
        // full stacks, so the level taken next must not change over the following pulse.
        Run(750);
        float level = Level(mech);
        Run(250);
        Assert.Equal(new[] { 5, 5, 5 }, Stacks(charger));
        Assert.Equal(level, Level(mech));
        Assert.True((bool)Call(charger, "ReadyForHauling"));
    }

    [Fact]
    public void WorkScanEmptiesAFullChargerIntoStorageOnlyWhenStorageExists()
    {
        Building charger = Charger(4f, 100f);
        Pawn hauler = Mech(12, 40f);
        Run(1000);
        // With the power off, no new packs appear during the trips, and with no storage cell yet
        // the work scan has nothing to give.
        charger.GetComp<CompPowerTrader>().PowerOn = false;
        Assert.Null(JobGiver_Work.TryGiveJob(hauler));

        // The third trip takes the last packs and must still place them.
        var cells = new[] { 2, 3, 4 }.Select(x => new IntVec3(x, 0, 2)).ToList();
        cells.ForEach(c => Find.CurrentMap.storageCells[c] = new() { ThingDefOf.Wastepack });
        // Each trip carries at most one stack of 5, so 15 packs take three trips. Each job gets
        // 100 ticks, and the loop ends early if no job is given.
        for (int trip = 0; trip < 3 && JobGiver_Work.TryGiveJob(hauler) is Job job; trip++)
        {
            hauler.jobs.StartJob(job);
            Run(100);
        }

        // Pawns are skipped because the hauler may be standing on one of the cells.
        Assert.Equal(15, cells.Sum(c => c.GetThingList(Find.CurrentMap).Sum(t => t is Pawn ? 0 : t.stackCount)));
        Assert.Empty(Stacks(charger));
        Assert.False((bool)Call(charger, "ReadyForHauling"));
    }

    [Fact]
    public void InspectStringShowsPowerWasteWithProgressAndTargets()
    {
        Building charger = Charger(4f, 100f);
        Mech(12, 40f);
        Run(250);
        // Waste counts fractional packs: 4.17 of the 15 a full charger holds is 27.8%.
        Assert.Equal("Power: connected\nWaste: 27.8%\nMechanoids charging: 1", charger.GetInspectString());
    }

    [Fact]
    public void SavingAndLoadingKeepsEveryChargerField()
    {
        Building charger = Charger(4f, 100f);
        Mech(12, 40f);
        Run(1000);
        string path = Path.GetTempFileName();
        Scribe.SaveFile(path, charger);
        var loaded = (Thing)Scribe.LoadFile(path);

        // Only value-typed fields are compared, because loaded reference fields are new objects.
        // GetFields on the charger's type leaves out private fields declared in base classes such
        // as Thing.
        foreach (FieldInfo field in charger.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType.IsValueType))
        {
            Assert.Equal(field.GetValue(charger), field.GetValue(loaded));
        }
    }

    [Fact]
    public void DebugLinesArePrintedOnlyWhileTheDefSwitchIsOn()
    {
        Building charger = Charger(4f, 1f);
        Mech(12, 40f);
        CompProperties props = charger.def.comps.Single(p => p.GetType().GetField("debugLogging") != null);
        foreach (bool on in new[] { true, false })
        {
            var output = new StringWriter();
            // Output is captured on each pass. With the mech at 40 every pulse charges, so only
            // the switch decides whether the line appears.
            Console.SetOut(output);
            props.GetType().GetField("debugLogging").SetValue(props, on);
            Run(250);
            Assert.Equal(on, output.ToString().Contains("[LANDALIO WirelessMechCharger] Charged"));
        }
    }

    [Fact]
    public void SettingsPageWritesSlidersAndTheNextStartReadsThemBack()
    {
        // Sliders take the queued values in order, so the charge slider gets 6 and the waste
        // slider gets 2.
        Listing_Standard.SliderInput.Enqueue(6f);
        Listing_Standard.SliderInput.Enqueue(2f);
        mod.DoSettingsWindowContents(new Rect());
        // Overwriting the fields in memory proves that the 6 and 2 read back below come from the
        // settings file the new mod instance loads.
        SetMultipliers(4f, 1f);

        Activator.CreateInstance(mod.GetType(), mod.Content);

        Assert.Equal((6f, 2f), Multipliers());
    }

    [Fact]
    public void ResetButtonAndASettingsFileMissingItsKeysBothGiveFourAndOne()
    {
        SetMultipliers(7f, 3f);
        // Index 0 marks the page's first button as clicked, and that click resets both
        // multipliers.
        Listing_Standard.ButtonClicks.Add(0);
        mod.DoSettingsWindowContents(new Rect());
        Assert.Equal((4f, 1f), Multipliers());

        SetMultipliers(7f, 3f);
        // A file with no keys must give the defaults rather than leave the 7 and 3 set just above.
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
        // The stub GhostDrawer prints only the ghost line, so the ring line can only come from a
        // place worker listed on the def.
        Assert.Contains("radius ring at (3, 0, 4) radius 8", output.ToString());
    }
}
