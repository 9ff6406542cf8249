/*
 * Stand-in for the game's RimWorld namespace: factions, needs and mech energy, power, stats, the
 * game's own defs that the mod names, the date, stockpile storage, and the work scan that asks
 * each loaded work giver for a job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld;

public class Faction
{
    public static readonly Faction OfPlayer = new Faction();
}

public abstract class Need
{
    private float curLevel;

    public virtual float MaxLevel => 1f;

    public float CurLevel
    {
        get => curLevel;
        set => curLevel = Mathf.Clamp(value, 0f, MaxLevel);
    }
}

public class Need_MechEnergy : Need
{
    public override float MaxLevel => 100f;
}

public class CompProperties_Power : CompProperties
{
}

public class CompPowerTrader : ThingComp
{
    // Switched by the host, as the power grid does in the game.
    public bool PowerOn;

    public override void PostExposeData() => Scribe_Values.Look(ref PowerOn, "powerOn");
}

public class StatDef : Def
{
}

public class StatModifier
{
    public StatDef stat;
    public float value;
}

public static class StatDefOf
{
    public static readonly StatDef WastepacksPerRecharge = new StatDef { defName = "WastepacksPerRecharge" };
}

public static class ThingDefOf
{
    public static readonly ThingDef Wastepack = new ThingDef { defName = "Wastepack", label = "wastepack", stackLimit = 5 };
}

public static class StatExtension
{
    // The def's base value for the stat, else 0 as no stat here has another default.
    public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true) =>
        thing.def.statBases.FirstOrDefault(m => m.stat.defName == stat.defName)?.value ?? 0f;
}

public static class GenDate
{
    public const int TicksPerDay = 60000;
}

public enum StoragePriority
{
    Unstored,
    Normal
}

public static class StoreUtility
{
    // The nearest stockpile cell that accepts the thing's def and has room for it in its stack.
    public static bool TryFindBestBetterStoreCellFor(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, Faction faction, out IntVec3 foundCell, bool needAccurateResult = true)
    {
        var cells = map.storageCells
            .Where(entry => entry.Value.Contains(t.def) && HasRoomFor(entry.Key.GetThingList(map), t))
            .Select(entry => entry.Key)
            .OrderBy(c => (c.x - carrier.Position.x) * (c.x - carrier.Position.x) + (c.z - carrier.Position.z) * (c.z - carrier.Position.z))
            .ToList();
        foundCell = cells.FirstOrDefault();
        return cells.Count > 0;
    }

    private static bool HasRoomFor(List<Thing> here, Thing t) =>
        here.All(other => other is Pawn || other.def == t.def) && here.Where(other => other.def == t.def).Sum(other => other.stackCount) + t.stackCount <= t.def.stackLimit;
}

public class WorkGiverDef : Def
{
    public Type giverClass;
    private WorkGiver worker;

    public WorkGiver Worker => worker ?? (worker = (WorkGiver)Activator.CreateInstance(giverClass));
}

public abstract class WorkGiver
{
    public virtual bool ShouldSkip(Pawn pawn, bool forced = false) => false;
}

public abstract class WorkGiver_Scanner : WorkGiver
{
    public virtual PathEndMode PathEndMode => PathEndMode.None;

    public virtual IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) => Enumerable.Empty<Thing>();

    public virtual bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => JobOnThing(pawn, t, forced) != null;

    public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;
}

public static class JobGiver_Work
{
    // Asks each loaded work giver in turn, as a colonist's work scan does; the first job wins.
    public static Job TryGiveJob(Pawn pawn)
    {
        foreach (var scanner in DefDatabase<WorkGiverDef>.AllDefs.Select(d => d.Worker).OfType<WorkGiver_Scanner>())
        {
            if (scanner.ShouldSkip(pawn))
            {
                continue;
            }

            foreach (Thing t in scanner.PotentialWorkThingsGlobal(pawn))
            {
                Job job = scanner.HasJobOnThing(pawn, t) ? scanner.JobOnThing(pawn, t) : null;
                if (job != null)
                {
                    return job;
                }
            }
        }

        return null;
    }
}
