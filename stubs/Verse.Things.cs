/*
 * Stand-in for the game's things and pawns: things made from defs with their comps, spawning and
 * despawning on the map grid, stacks that split and merge, containers, saving through Scribe, and
 * pawns with a race, needs, a carry tracker and a job tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse;

public enum DestroyMode
{
    /// <summary>
    /// Vanish is the only mode in this stub, while the game's DestroyMode also has others, such as
    /// Deconstruct and KillFinalize.
    /// </summary>
    Vanish
}

public class Thing : IExposable
{
    private static int nextID = 1;
    private IntVec3 position;
    public ThingDef def;
    /// <summary>
    /// IDs here come from a static counter when the object is built; in the game,
    /// ThingMaker.MakeThing hands them out through ThingIDMaker.
    /// </summary>
    public int thingIDNumber = nextID++;
    public int stackCount = 1;
    public ThingOwner holdingOwner;

    public Faction Faction { get; set; }

    public Map Map { get; private set; }

    public bool Spawned => Map != null;

    public bool Destroyed { get; private set; }

    public virtual string LabelShortCap => def.label;

    public IntVec3 Position
    {
        get => position;
        set
        {
            if (Spawned)
            {
                Map.ThingsAt(position).Remove(this);
                Map.ThingsAt(value).Add(this);
            }

            position = value;
        }
    }

    public virtual void PostMake()
    {
    }

    public void DoTick() => Tick();

    protected virtual void Tick()
    {
    }

    public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
    {
        Map = map;
        map.spawnedThings.Add(this);
        map.ThingsAt(position).Add(this);
    }

    public virtual void DeSpawn()
    {
        Map.ThingsAt(position).Remove(this);
        Map.spawnedThings.Remove(this);
        Map.listerBuildings.allBuildingsColonist.Remove(this as Building);
        Map = null;
    }

    /// <summary>
    /// The mode is ignored here, so nothing is ever left behind; in the game the mode decides what
    /// leavings the thing drops.
    /// </summary>
    public void Destroy(DestroyMode mode = DestroyMode.Vanish)
    {
        TakeOut();
        Destroyed = true;
    }

    // Takes the thing off the map or out of the container that holds it.
    private void TakeOut()
    {
        if (Spawned)
        {
            DeSpawn();
        }

        holdingOwner?.Remove(this);
    }

    // Splitting off the whole stack hands over this thing itself, taken out of where it was.
    public Thing SplitOff(int count)
    {
        if (count >= stackCount)
        {
            TakeOut();
            return this;
        }

        stackCount -= count;
        Thing piece = ThingMaker.MakeThing(def);
        piece.stackCount = count;
        return piece;
    }

    // Takes in as much of other as the stack limit allows; true when all of it was taken.
    public bool TryAbsorbStack(Thing other)
    {
        // Unlike the game's TryAbsorbStack, this one takes no respectStackLimit flag and never
        // checks CanStackWith, so it would absorb a thing of another def; the ThingOwner here
        // checks the def before calling it.
        int taken = Math.Min(other.stackCount, def.stackLimit - stackCount);
        stackCount += taken;
        other.stackCount -= taken;
        if (other.stackCount > 0)
        {
            return false;
        }

        other.Destroy();
        return true;
    }

    public virtual void ExposeData()
    {
        string defName = def?.defName;
        Scribe_Values.Look(ref defName, "def");
        Scribe_Values.Look(ref thingIDNumber, "id");
        Scribe_Values.Look(ref stackCount, "stackCount", 1);
        if (Scribe.mode == LoadSaveMode.LoadingVars)
        {
            def = DefDatabase<ThingDef>.GetNamed(defName);
        }
    }

    public virtual string GetInspectString() => "";

    public virtual void DrawExtraSelectionOverlays()
    {
    }
}

public static class ThingMaker
{
    public static Thing MakeThing(ThingDef def)
    {
        var thing = (Thing)Activator.CreateInstance(def.thingClass);
        thing.def = def;
        thing.PostMake();
        return thing;
    }
}

public class ThingComp
{
    public ThingWithComps parent;
    public CompProperties props;

    public virtual void CompTick()
    {
    }

    public virtual void PostExposeData()
    {
    }
}

public class ThingWithComps : Thing
{
    public List<ThingComp> AllComps { get; } = new List<ThingComp>();

    public T GetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();

    public override void PostMake() => InitializeComps();

    private void InitializeComps()
    {
        AllComps.Clear();
        foreach (CompProperties props in def.comps)
        {
            var comp = (ThingComp)Activator.CreateInstance(props.compClass);
            comp.parent = this;
            comp.props = props;
            AllComps.Add(comp);
        }
    }

    protected override void Tick() => AllComps.ForEach(comp => comp.CompTick());

    public override void ExposeData()
    {
        base.ExposeData();
        if (Scribe.mode == LoadSaveMode.LoadingVars)
        {
            InitializeComps();
        }

        AllComps.ForEach(comp => comp.PostExposeData());
    }
}

public class Building : ThingWithComps
{
    public override void SpawnSetup(Map map, bool respawningAfterLoad)
    {
        base.SpawnSetup(map, respawningAfterLoad);
        if (Faction == Faction.OfPlayer)
        {
            map.listerBuildings.allBuildingsColonist.Add(this);
        }
    }
}

public class ThingOwner : IExposable
{
    private readonly List<Thing> things = new List<Thing>();

    public int Count => things.Count;

    public Thing this[int index] => things[index];

    // Merging fills stacks of the same def up to its stack limit; the rest is a new stack.
    public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
    {
        // In this stub adding always reports success and has no capacity limit, unlike the game's
        // ThingOwner, which can refuse an item and return false.
        if (canMergeWithExistingStacks && things.Any(other => other.def == item.def && other.TryAbsorbStack(item)))
        {
            return true;
        }

        things.Add(item);
        item.holdingOwner = this;
        return true;
    }

    public bool Remove(Thing item)
    {
        item.holdingOwner = null;
        return things.Remove(item);
    }

    public void ExposeData()
    {
        Scribe.LookDeepList(things, "things");
        things.ForEach(thing => thing.holdingOwner = this);
    }
}

public class CompProperties_ThingContainer : CompProperties
{
    public int stackLimit;
}

public class CompThingContainer : ThingComp
{
    public ThingOwner innerContainer = new ThingOwner();

    public CompProperties_ThingContainer Props => (CompProperties_ThingContainer)props;

    public override void PostExposeData()
    {
        if (Scribe.EnterNode("innerContainer"))
        {
            innerContainer.ExposeData();
            Scribe.ExitNode();
        }
    }
}

public class Pawn : ThingWithComps
{
    public string Name;
    public bool Dead;
    public Pawn_NeedsTracker needs;
    public Pawn_CarryTracker carryTracker;
    public Pawn_JobTracker jobs;

    public RaceProperties RaceProps => def.race;

    public bool IsColonyMech => RaceProps.IsMechanoid && Faction == Faction.OfPlayer;

    public override string LabelShortCap => Name ?? base.LabelShortCap;

    public override void PostMake()
    {
        base.PostMake();
        needs = new Pawn_NeedsTracker(this);
        carryTracker = new Pawn_CarryTracker();
        jobs = new Pawn_JobTracker(this);
    }

    protected override void Tick()
    {
        base.Tick();
        jobs.JobTrackerTick();
    }
}

public class Pawn_NeedsTracker
{
    private readonly List<Need> needs = new List<Need>();

    // Mechanoids run on mech energy.
    public Pawn_NeedsTracker(Pawn pawn)
    {
        if (pawn.RaceProps.IsMechanoid)
        {
            needs.Add(new Need_MechEnergy());
        }
    }

    public T TryGetNeed<T>() where T : Need => needs.OfType<T>().FirstOrDefault();
}

public class Pawn_CarryTracker
{
    public readonly ThingOwner innerContainer = new ThingOwner();

    public Thing CarriedThing => innerContainer.Count > 0 ? innerContainer[0] : null;

    public int AvailableStackSpace(ThingDef def)
    {
        Thing carried = CarriedThing;
        return carried == null ? def.stackLimit : carried.def == def ? def.stackLimit - carried.stackCount : 0;
    }

    public bool TryStartCarry(Thing item)
    {
        if (item.stackCount > AvailableStackSpace(item.def))
        {
            return false;
        }

        if (item.Spawned)
        {
            item.DeSpawn();
        }

        return innerContainer.TryAdd(item);
    }
}
