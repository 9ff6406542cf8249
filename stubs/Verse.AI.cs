/*
 * Stand-in for the game's jobs: jobs and their targets, reservations, the job tracker that makes
 * a job's driver, takes its reservations and runs its toils tick by tick while checking its fail
 * conditions every tick, and the toils the mod uses (walking a cell a tick, waiting, carrying).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI;

public enum TargetIndex
{
    None,
    A,
    B
}

public enum PathEndMode
{
    None,
    OnCell,
    Touch
}

public enum JobCondition
{
    None,
    Succeeded,
    Incompletable
}

public enum ToilCompleteMode
{
    Instant,
    PatherArrival,
    Delay
}

public struct LocalTargetInfo
{
    private readonly IntVec3 cell;

    public LocalTargetInfo(Thing thing, IntVec3 cell)
    {
        Thing = thing;
        this.cell = cell;
    }

    public Thing Thing { get; }

    public IntVec3 Cell => Thing?.Position ?? cell;

    // What a reservation is held on: the thing, or else the cell.
    public object Key => (object)Thing ?? cell;

    public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing, default);

    public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo(null, cell);
}

public class Job
{
    public JobDef def;
    public LocalTargetInfo targetA;
    public LocalTargetInfo targetB;

    public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : targetB;
}

public static class JobMaker
{
    public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) =>
        new Job { def = def, targetA = targetA, targetB = targetB };
}

public class ReservationLayerDef : Def
{
}

public static class ReservationUtility
{
    /// <summary>
    /// maxPawns, stackCount and layer are ignored in this stub, so each target has at most one
    /// holder. In the game, maxPawns above 1 lets several pawns reserve the same target.
    /// </summary>
    public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool ignoreOtherReservations = false) =>
        ignoreOtherReservations || !p.Map.reservations.TryGetValue(target.Key, out Pawn holder) || holder == p;

    /// <summary>
    /// errorOnFailed is ignored in this stub, which returns false silently, whereas the game logs
    /// an error when reserving fails and errorOnFailed is true.
    /// </summary>
    public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true)
    {
        if (!p.CanReserve(target))
        {
            return false;
        }

        p.Map.reservations[target.Key] = p;
        return true;
    }
}

public class Toil
{
    public Pawn actor;
    public Action initAction;
    public Action tickAction;
    public ToilCompleteMode defaultCompleteMode;
    public int defaultDuration;
}

public abstract class JobDriver
{
    public Pawn pawn;
    public Job job;
    private readonly List<Func<bool>> failConditions = new List<Func<bool>>();
    private List<Toil> toils;
    private int curToilIndex = -1;
    private int ticksLeftThisToil;

    private bool Current => pawn.jobs.curDriver == this;

    public abstract bool TryMakePreToilReservations(bool errorOnFailed);

    protected abstract IEnumerable<Toil> MakeNewToils();

    public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

    public void SetupToils()
    {
        toils = MakeNewToils().ToList();
        toils.ForEach(toil => toil.actor = pawn);
        ReadyForNextToil();
    }

    public void DriverTick()
    {
        if (failConditions.Any(condition => condition()))
        {
            EndJobWith(JobCondition.Incompletable);
            return;
        }

        Toil toil = toils[curToilIndex];
        toil.tickAction?.Invoke();
        if (Current && toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0)
        {
            ReadyForNextToil();
        }
    }

    // Starts the next toil; an instant toil hands on at once, the others wait for ticks.
    public void ReadyForNextToil()
    {
        while (Current)
        {
            if (++curToilIndex >= toils.Count)
            {
                EndJobWith(JobCondition.Succeeded);
                return;
            }

            Toil toil = toils[curToilIndex];
            ticksLeftThisToil = toil.defaultDuration;
            toil.initAction?.Invoke();
            if (toil.defaultCompleteMode != ToilCompleteMode.Instant)
            {
                return;
            }
        }
    }

    public void EndJobWith(JobCondition condition)
    {
        if (Current)
        {
            pawn.jobs.EndCurrentJob(condition);
        }
    }
}

public static class JobDriverFailExtensions
{
    public static void FailOn(this JobDriver driver, Func<bool> condition) => driver.AddFailCondition(condition);

    public static void FailOnDestroyedNullOrForbidden(this JobDriver driver, TargetIndex ind) =>
        driver.AddFailCondition(() => driver.job.GetTarget(ind).Thing?.Destroyed ?? true);
}

public class Pawn_JobTracker
{
    private readonly Pawn pawn;
    public Job curJob;
    public JobDriver curDriver;
    public JobCondition lastJobEndCondition;

    public Pawn_JobTracker(Pawn pawn)
    {
        this.pawn = pawn;
    }

    public bool StartJob(Job job)
    {
        curJob = job;
        curDriver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
        curDriver.pawn = pawn;
        curDriver.job = job;
        if (!curDriver.TryMakePreToilReservations(false))
        {
            EndCurrentJob(JobCondition.Incompletable);
            return false;
        }

        curDriver.SetupToils();
        return true;
    }

    public void JobTrackerTick() => curDriver?.DriverTick();

    // Releases the pawn's reservations and drops what it still carries where it stands.
    public void EndCurrentJob(JobCondition condition)
    {
        foreach (var held in pawn.Map.reservations.Where(r => r.Value == pawn).ToList())
        {
            pawn.Map.reservations.Remove(held.Key);
        }

        Thing carried = pawn.carryTracker.CarriedThing;
        if (carried != null)
        {
            pawn.carryTracker.innerContainer.Remove(carried);
            GenSpawn.Spawn(carried, pawn.Position, pawn.Map);
        }

        lastJobEndCondition = condition;
        curJob = null;
        curDriver = null;
    }
}

public static class Toils_Goto
{
    // Walks a cell a tick straight toward the target: Touch ends beside it, OnCell on it.
    public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
    {
        var toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
        toil.tickAction = () =>
        {
            Pawn pawn = toil.actor;
            IntVec3 from = pawn.Position, to = pawn.jobs.curJob.GetTarget(ind).Cell;
            int reach = peMode == PathEndMode.Touch ? 1 : 0;
            if (Math.Abs(to.x - from.x) <= reach && Math.Abs(to.z - from.z) <= reach)
            {
                pawn.jobs.curDriver.ReadyForNextToil();
                return;
            }

            // Each step moves one cell on both axes at once and nothing blocks the way, unlike the
            // game's pathfinder.
            pawn.Position = new IntVec3(from.x + Math.Sign(to.x - from.x), 0, from.z + Math.Sign(to.z - from.z));
        };
        return toil;
    }
}

public static class Toils_General
{
    public static Toil Wait(int ticks) => new Toil { defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = ticks };
}

public static class ToilEffects
{
    // The bar is only drawn over the target; the wait itself is the toil's delay.
    public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind) => toil;
}

public static class Toils_Haul
{
    public static Toil CarryHauledThingToCell(TargetIndex squareIndex) => Toils_Goto.GotoThing(squareIndex, PathEndMode.OnCell);

    // Puts the carried thing into the cell, merging it with a stack of the same def there.
    public static Toil PlaceHauledThingInCell(TargetIndex cellInd, Toil nextToilOnPlaceFailOrIncomplete, bool storageMode)
    {
        // nextToilOnPlaceFailOrIncomplete and storageMode are ignored in this stub; in the game a
        // failed placement jumps to that next toil.
        var toil = new Toil();
        toil.initAction = () =>
        {
            Pawn pawn = toil.actor;
            Thing carried = pawn.carryTracker.CarriedThing;
            if (carried == null)
            {
                pawn.jobs.curDriver.EndJobWith(JobCondition.Incompletable);
                return;
            }

            IntVec3 cell = pawn.jobs.curJob.GetTarget(cellInd).Cell;
            pawn.carryTracker.innerContainer.Remove(carried);
            Thing stack = cell.GetThingList(pawn.Map).FirstOrDefault(t => t.def == carried.def);
            if (stack == null || !stack.TryAbsorbStack(carried))
            {
                GenSpawn.Spawn(carried, cell, pawn.Map);
            }
        };
        return toil;
    }
}
