/*
 * The start: does the game's part with the stand-in in stubs/, and no more. It loads this
 * repository's mod folder as the game does, opens the settings page with the slider values and
 * reset click given on the command line, starts again to read the saved values back, places the
 * charger, then runs a colony map through charging, waste, inspect and selection, save and load,
 * emptying by a hauler and debug logging.
 * Usage: Example [--charge X] [--waste Y] [--reset] [--config DIR]
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

// AppContext.BaseDirectory ends with a directory separator, so each pass trims it first; otherwise
// GetDirectoryName would return the same folder and the loop would never climb. The loop stops at
// the first ancestor folder that holds About/About.xml, and that folder is treated as the mod
// root.
string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml")))
{
    root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root));
}

LoadedModManager.ConfigFolder = Arg("--config") ?? Path.Combine(Path.GetTempPath(), "WirelessMechCharger-config");
LoadedModManager.LoadMod(root);
Mod mod = LoadedModManager.ModHandles.Single();
if (args.Contains("--next-start"))
{
    Console.WriteLine($"== Next start reads {mod.SettingsFile}");
    DrawSettingsPage();
    return;
}

// The user's input on the page: the two sliders in the order drawn, then the reset button.
foreach (string slider in new[] { "--charge", "--waste" })
{
    // A missing flag still queues a null, which keeps the queue in step with the draw order. For
    // example, only --waste 3 gives [null, 3], so the first slider keeps its value and the second
    // becomes 3.
    Listing_Standard.SliderInput.Enqueue(Arg(slider) is string value ? float.Parse(value, CultureInfo.InvariantCulture) : null);
}

if (args.Contains("--reset"))
{
    // 0 is the draw-order number of the first button drawn on the page.
    Listing_Standard.ButtonClicks.Add(0);
}

DrawSettingsPage();
// Runs this same assembly again and waits for it, so the second start's output comes before the
// map run.
Process.Start("dotnet", new[] { typeof(Program).Assembly.Location, "--next-start", "--config", LoadedModManager.ConfigFolder }).WaitForExit();

ThingDef chargerDef = DefDatabase<ThingDef>.GetNamed("LANDALIO_WMC_WirelessMechCharger");
var chargerCell = new IntVec3(10, 0, 10);
Console.WriteLine("== Placing the charger");
GhostDrawer.DrawGhostThing(chargerCell, Rot4.North, chargerDef, new Color());

Map map = Find.CurrentMap = new Map(new IntVec3(30, 1, 30));
var charger = (Building)ThingMaker.MakeThing(chargerDef);
charger.Faction = Faction.OfPlayer;
GenSpawn.Spawn(charger, chargerCell, map);
// PowerOn is a plain field here, and the host switches it on and off between phases.
charger.GetComp<CompPowerTrader>().PowerOn = true;
ThingOwner container = charger.GetComp<CompThingContainer>().innerContainer;

var mechDef = new ThingDef { defName = "Mech_Lifter", label = "lifter", thingClass = typeof(Pawn), tickerType = TickerType.Normal, race = new RaceProperties { IsMechanoid = true } };
// GetStatValue reads this base value, so each lifter reports 5 wastepacks per recharge.
mechDef.statBases.Add(new StatModifier { stat = StatDefOf.WastepacksPerRecharge, value = 5 });
Pawn[] mechs =
{
    SpawnPawn(mechDef, "Alpha", 12, 10, Faction.OfPlayer),
    SpawnPawn(mechDef, "Beta (near full)", 10, 14, Faction.OfPlayer),
    SpawnPawn(mechDef, "Full", 8, 10, Faction.OfPlayer),
    SpawnPawn(mechDef, "Far (15 cells)", 10, 25, Faction.OfPlayer),
    SpawnPawn(mechDef, "Stranger (other faction)", 9, 9, new Faction())
};
// These levels are in the order of mechs. The cap is MaxLevel 100, so Full cannot take more charge
// and Beta can take only 0.2.
float[] startLevels = { 40f, 99.8f, 100f, 20f, 20f };
for (int i = 0; i < mechs.Length; i++)
{
    Energy(mechs[i]).CurLevel = startLevels[i];
}

Phase("Power on, 2500 ticks", 2500);
charger.GetComp<CompPowerTrader>().PowerOn = false;
Phase("Power off, 1000 ticks", 1000);
charger.GetComp<CompPowerTrader>().PowerOn = true;

// Alpha and Beta work, using 10 energy an hour, so that they keep taking charge.
Console.WriteLine("== Power on while Alpha and Beta work, until the container is full");
int ticks = 0;
// The loop ends when the stored count reaches the container's stackLimit, or after 20 days
// (1,200,000 ticks) if the container never fills.
for (; Stored() < charger.GetComp<CompThingContainer>().Props.stackLimit && ticks < 20 * GenDate.TicksPerDay; ticks++)
{
    if (ticks % 2500 == 0)
    {
        // The need's setter clamps at 0, so a mech that is already low does not go negative.
        Energy(mechs[0]).CurLevel -= 10f;
        Energy(mechs[1]).CurLevel -= 10f;
    }

    Find.TickManager.DoSingleTick();
}

Console.WriteLine($"  after {ticks} ticks the container holds stacks of {string.Join(" + ", Enumerable.Range(0, container.Count).Select(i => container[i].stackCount))}");
Phase("Full: 1000 more ticks", 1000);
Console.WriteLine("== Selected");
charger.DrawExtraSelectionOverlays();

string savePath = Path.Combine(LoadedModManager.ConfigFolder, "charger.xml");
Scribe.SaveFile(savePath, charger);
charger.DeSpawn();
// LoadFile is given no object, so it makes a new one of the class named in the file. The faction
// is set again before spawning.
charger = (Building)Scribe.LoadFile(savePath);
charger.Faction = Faction.OfPlayer;
GenSpawn.Spawn(charger, chargerCell, map, true);
// charger and container are captured by the local functions Stored and Inspect, so both must point
// at the loaded charger from here on.
container = charger.GetComp<CompThingContainer>().innerContainer;
Console.WriteLine($"== Saved to {savePath} and loaded back\n  {Inspect()}");

var humanDef = new ThingDef { defName = "Human", label = "colonist", thingClass = typeof(Pawn), tickerType = TickerType.Normal, race = new RaceProperties() };
Pawn hauler = SpawnPawn(humanDef, "Hauler", 20, 20, Faction.OfPlayer);
Console.WriteLine($"== No stockpile: job offered: {JobGiver_Work.TryGiveJob(hauler)?.def.defName ?? "none"}");
var stockpile = new[] { new IntVec3(2, 0, 2), new IntVec3(3, 0, 2), new IntVec3(2, 0, 3), new IntVec3(3, 0, 3) };
foreach (IntVec3 cell in stockpile)
{
    // Each cell takes only wastepacks, and a Wastepack stack holds at most 5, so the four cells
    // hold up to 20.
    map.storageCells[cell] = new List<ThingDef> { ThingDefOf.Wastepack };
}

Console.WriteLine("== Stockpile for wastepacks at (2..3, 2..3): the hauler is given work");
// Jobs are taken until the work scan offers none. Each job is ticked until the tracker clears
// curJob, which happens on success or on failure.
for (int trip = 1; JobGiver_Work.TryGiveJob(hauler) is Job job; trip++)
{
    int before = Stored();
    hauler.jobs.StartJob(job);
    while (hauler.jobs.curJob != null)
    {
        Find.TickManager.DoSingleTick();
    }

    // Sums the wastepack stacks on each stockpile cell, so a merged stack and a new stack count
    // the same.
    string placed = string.Join(", ", stockpile.Select(c => $"{c} {c.GetThingList(map).Where(t => t.def == ThingDefOf.Wastepack).Sum(t => t.stackCount)}"));
    Console.WriteLine($"  trip {trip}: {job.def.defName} {hauler.jobs.lastJobEndCondition}, took {before - Stored()}; stockpile: {placed}");
}

Console.WriteLine($"  no more work; charger holds {Stored()} wastepacks\n  {Inspect()}");

// debugLogging is a field of the mod's def properties; a user would set it in the def's XML.
CompProperties wireless = chargerDef.comps.Single(p => p.GetType().GetField("debugLogging") != null);
foreach (bool on in new[] { true, false })
{
    wireless.GetType().GetField("debugLogging").SetValue(wireless, on);
    // Alpha is reset to 50 before each phase so that it has room to charge with logging both on
    // and off.
    Energy(mechs[0]).CurLevel = 50f;
    Phase($"debugLogging {on}, 2500 ticks", 2500);
}

// Returns the argument after name, or null when the flag is absent or is the last argument. For
// example, "--charge" given last yields null.
string Arg(string name) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

void DrawSettingsPage()
{
    Console.WriteLine($"== Mods > {mod.SettingsCategory()}");
    mod.DoSettingsWindowContents(new Rect());
}

Pawn SpawnPawn(ThingDef def, string name, int x, int z, Faction faction)
{
    var pawn = (Pawn)ThingMaker.MakeThing(def);
    pawn.Name = name;
    pawn.Faction = faction;
    return (Pawn)GenSpawn.Spawn(pawn, new IntVec3(x, 0, z), map);
}

Need_MechEnergy Energy(Pawn pawn) => pawn.needs.TryGetNeed<Need_MechEnergy>();

int Stored() => Enumerable.Range(0, container.Count).Sum(i => container[i].stackCount);

string Inspect() => charger.GetInspectString().Replace("\n", " | ");

void Phase(string title, int length)
{
    // Levels are taken before the ticks so each mech's change over the phase can be printed.
    float[] before = mechs.Select(m => Energy(m).CurLevel).ToArray();
    Console.WriteLine($"== {title}");
    for (int i = 0; i < length; i++)
    {
        Find.TickManager.DoSingleTick();
    }

    for (int i = 0; i < mechs.Length; i++)
    {
        Console.WriteLine($"  {mechs[i].LabelShortCap}: {before[i]:0.###} -> {Energy(mechs[i]).CurLevel:0.###}");
    }

    Console.WriteLine($"  {Inspect()}");
}
