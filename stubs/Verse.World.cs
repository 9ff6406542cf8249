/*
 * Stand-in for the game's map and time: cells, a map with its thing grid, colonist buildings,
 * reservations and stockpile cells, spawning, the radial cell scan, the tick loop with hashed
 * intervals, and drawing printed as what would be drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse;

public struct IntVec3
{
    public int x, y, z;

    public IntVec3(int x, int y, int z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;

    public List<Thing> GetThingList(Map map) => map.ThingsAt(this);

    public override string ToString() => $"({x}, {y}, {z})";
}

public struct Rot4
{
    public static Rot4 North => default;
}

public class ListerBuildings
{
    public List<Building> allBuildingsColonist = new List<Building>();
}

public class Map
{
    public readonly IntVec3 Size;
    public readonly List<Thing> spawnedThings = new List<Thing>();
    public readonly ListerBuildings listerBuildings = new ListerBuildings();
    // Reserved things or cells, each with the pawn that holds it.
    public readonly Dictionary<object, Pawn> reservations = new Dictionary<object, Pawn>();
    // Stockpile cells, each with the defs it accepts; the stand-in for the game's zones.
    public readonly Dictionary<IntVec3, List<ThingDef>> storageCells = new Dictionary<IntVec3, List<ThingDef>>();
    private readonly List<Thing>[] grid;

    public Map(IntVec3 size)
    {
        Size = size;
        grid = Enumerable.Range(0, size.x * size.z).Select(_ => new List<Thing>()).ToArray();
    }

    public List<Thing> ThingsAt(IntVec3 cell) => grid[cell.z * Size.x + cell.x];
}

public static class GenSpawn
{
    public static Thing Spawn(Thing thing, IntVec3 cell, Map map, bool respawningAfterLoad = false)
    {
        thing.Position = cell;
        thing.SpawnSetup(map, respawningAfterLoad);
        return thing;
    }
}

public static class GenRadial
{
    // Every cell within radius of center, off-map cells included, as the game yields them.
    public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
    {
        int reach = (int)Math.Ceiling(radius);
        for (int dx = -reach; dx <= reach; dx++)
        {
            for (int dz = -reach; dz <= reach; dz++)
            {
                if (dx * dx + dz * dz <= radius * radius && (useCenter || dx != 0 || dz != 0))
                {
                    yield return new IntVec3(center.x + dx, 0, center.z + dz);
                }
            }
        }
    }
}

public static class Find
{
    public static readonly TickManager TickManager = new TickManager();
    public static Map CurrentMap;
}

public class TickManager
{
    public int TicksGame;

    public void DoSingleTick()
    {
        TicksGame++;
        foreach (Thing thing in Find.CurrentMap.spawnedThings.ToList())
        {
            if (thing.Spawned && thing.def.tickerType == TickerType.Normal)
            {
                thing.DoTick();
            }
        }
    }
}

public static class Gen
{
    // The offset from the thing's id spreads things with the same interval over different ticks.
    public static bool IsHashIntervalTick(this Thing thing, int interval) =>
        (Find.TickManager.TicksGame + (thing.thingIDNumber * 2654435761L & int.MaxValue)) % interval == 0;
}

public abstract class PlaceWorker
{
    public virtual void DrawGhost(ThingDef def, IntVec3 center, Rot4 rot, Color ghostCol, Thing thing = null)
    {
    }
}

public static class GhostDrawer
{
    public static void DrawGhostThing(IntVec3 center, Rot4 rot, ThingDef def, Color ghostCol)
    {
        Console.WriteLine($"[draw] ghost of {def.defName} at {center}");
        foreach (Type type in def.placeWorkers)
        {
            ((PlaceWorker)Activator.CreateInstance(type)).DrawGhost(def, center, rot, ghostCol);
        }
    }
}

public static class GenDraw
{
    public static void DrawRadiusRing(IntVec3 center, float radius) => Console.WriteLine($"[draw] radius ring at {center} radius {radius}");
}
