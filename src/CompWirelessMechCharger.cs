/*
 * Runs a powered building that, on a hashed tick interval, splits a fixed energy budget evenly
 * among the colony's own mechanoids in range that are below full energy. Each top-up adds waste in
 * proportion to the fraction of a full charge delivered, and every whole unit becomes a real
 * wastepack in the building's container. When the container reaches its stack limit, charging
 * stops and a hauling flag is raised. The work giver polls ReadyForHauling, and the job driver
 * removes packs through TakeStoredWastepacks until none remain, which clears the flag. The static
 * mod settings scale both charge and waste.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace LANDALIO.WirelessMechCharger
{
    /// <summary>
    /// Carries no logic; the properties constructor names it as compClass, while the building reads
    /// those same properties directly from its def.
    /// </summary>
    public class CompWirelessMechCharger : ThingComp
    {
    }

    public class Building_WirelessMechCharger : Building
    {
        /// <summary>
        /// Cached in SpawnSetup; when it is null the charge pulse treats the building as always
        /// powered.
        /// </summary>
        private CompPowerTrader powerComp;
        private CompThingContainer containerComp;

        /// <summary>
        /// Fractional wastepacks owed but not yet produced; carried across pulses and saves, and
        /// included in the inspect percentage.
        /// </summary>
        private float wirelessWasteProgress;

        /// <summary>
        /// Results of the latest pulse; both are zeroed whenever a pulse stops early for lack of
        /// power, a full container or no targets, and lastTargetCount feeds the inspect string.
        /// </summary>
        private int lastTargetCount;
        private float lastChargePerPawn;
        private bool lastPowerOn;
        /// <summary>
        /// Set only once the container fills and cleared only inside TakeStoredWastepacks when
        /// nothing is left, so workers arrive at full and keep emptying down to zero.
        /// </summary>
        private bool wasteHaulingRequested;

        /// <summary>
        /// Scratch list reused by every pulse and cleared at its start, so no new list is allocated
        /// per pulse.
        /// </summary>
        private readonly List<Pawn> targets = new List<Pawn>();
        private const string LogPrefix = "[LANDALIO WirelessMechCharger]";

        /// <summary>
        /// Read from the def on each access; null when the def has no such properties entry, in
        /// which case Tick does nothing beyond ticking comps.
        /// </summary>
        private CompProperties_WirelessMechCharger WirelessProps => def.GetCompProperties<CompProperties_WirelessMechCharger>();


        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);

            powerComp = GetComp<CompPowerTrader>();
            containerComp = GetComp<CompThingContainer>();
            // Seeds the power state before the first pulse; no power comp counts as powered.
            lastPowerOn = powerComp == null || powerComp.PowerOn;
        }

        public override void ExposeData()
        {
            base.ExposeData();

            // Save-version note: keep variable names stable so old saves remain compatible.
            Scribe_Values.Look(ref wirelessWasteProgress, "wirelessWasteProgress", 0f);
            Scribe_Values.Look(ref lastTargetCount, "lastTargetCount", 0);
            Scribe_Values.Look(ref lastChargePerPawn, "lastChargePerPawn", 0f);
            Scribe_Values.Look(ref lastPowerOn, "lastPowerOn", true);
            Scribe_Values.Look(ref wasteHaulingRequested, "wasteHaulingRequested", false);
        }

        protected override void Tick()
        {
            // base.Tick() is not called; the building's comps are ticked manually instead.
            TickCompsManually();

            // Pulses run only on ticks hashed from the thing's ID to land every intervalTicks, so
            // several chargers spread their scans over different ticks; the charge formula divides
            // by the same interval, keeping the daily rate independent of it.
            var props = WirelessProps;
            if (props == null)
            {
                return;
            }

            // Common RimWorld building-scan pattern: run on a hashed interval, not every tick.
            if (!this.IsHashIntervalTick(props.intervalTicks))
            {
                return;
            }

            // WirelessChargeTick() is the only place that generates this building's waste.
            WirelessChargeTick(props);
        }

        // Ticks each comp of this building through CompTick().
        private void TickCompsManually()
        {
            var list = AllComps;
            if (list == null)
            {
                return;
            }

            for (int i = 0; i < list.Count; i++)
            {
                list[i].CompTick();
            }
        }

        private void WirelessChargeTick(CompProperties_WirelessMechCharger props)
        {
            if (Map == null)
            {
                return;
            }

            // Refreshed every pulse so the saved state follows the power grid; without a power
            // comp the charger always counts as powered.
            lastPowerOn = powerComp == null || powerComp.PowerOn;

            if (!lastPowerOn)
            {
                lastTargetCount = 0;
                lastChargePerPawn = 0f;
                return;
            }

            // A full container halts charging entirely, so waste progress does not keep growing
            // while no pack can be stored.
            if (IsWasteContainerFull())
            {
                lastTargetCount = 0;
                lastChargePerPawn = 0f;
                DebugLog($"Skip: waste container full. wastepacks={CurrentWastepackCount()}/{WastepackCapacity()}");
                return;
            }

            targets.Clear();
            FindTargetsInRadius(props, targets);
            lastTargetCount = targets.Count;

            if (targets.Count == 0)
            {
                lastChargePerPawn = 0f;
                return;
            }

            // With baseChargePerDay 50 and chargeMultiplier 4 the budget is 200 per day; at
            // intervalTicks 250 and 60000 ticks per day a pulse delivers 200 * 250 / 60000 ≈
            // 0.833, so two targets get about 0.417 each. The budget is divided, not multiplied,
            // by the target count.
            float totalChargePerDay = props.baseChargePerDay * WirelessMechChargerSettings.chargeMultiplier;
            float totalChargeThisPulse = totalChargePerDay * props.intervalTicks / GenDate.TicksPerDay;
            lastChargePerPawn = totalChargeThisPulse / targets.Count;

            DebugLog(
                $"Pulse targets={targets.Count} chargePerPawn={lastChargePerPawn:0.######} wasteProgress={wirelessWasteProgress:0.###}"
            );

            for (int i = 0; i < targets.Count; i++)
            {
                // Rechecked before each pawn because the previous pawn's waste may have just
                // filled the container; remaining pawns then go uncharged this pulse.
                if (IsWasteContainerFull())
                {
                    return;
                }

                TryChargePawn(targets[i], lastChargePerPawn);
            }
        }

        /// <summary>
        /// Includes the center cell and skips cells off the map; every pawn in range that passes
        /// IsValidWirelessTarget is appended to outTargets, which the caller clears beforehand.
        /// </summary>
        private void FindTargetsInRadius(CompProperties_WirelessMechCharger props, List<Pawn> outTargets)
        {
            foreach (var cell in GenRadial.RadialCellsAround(Position, props.radius, true))
            {
                if (!cell.InBounds(Map))
                {
                    continue;
                }

                List<Thing> list = cell.GetThingList(Map);
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] is Pawn pawn && IsValidWirelessTarget(pawn))
                    {
                        outTargets.Add(pawn);
                    }
                }
            }
        }

        private bool IsValidWirelessTarget(Pawn pawn)
        {
            // Rejects despawned, dead or other-map pawns before their race or needs are read.
            if (pawn == null || !pawn.Spawned || pawn.Dead || pawn.Map != Map)
            {
                return false;
            }

            if (pawn.RaceProps == null || !pawn.RaceProps.IsMechanoid)
            {
                return false;
            }

            // Keep this restricted to player-colony mechanoids only. IsColonyMech is a
            // RimWorld extension, but some mods may patch mech factions/ownership. Use a
            // defensive read so a bad mod extension does not break every wireless charger tick.
            if (!SafeIsColonyMech(pawn))
            {
                return false;
            }

            // Mechanoids without a mech energy need cannot be charged.
            Need_MechEnergy energy = pawn.needs?.TryGetNeed<Need_MechEnergy>();
            if (energy == null)
            {
                return false;
            }

            // The small tolerance keeps pawns that are full except for float rounding out of the
            // target list, so they take no share of the budget.
            return energy.CurLevel < energy.MaxLevel - 0.0001f;
        }

        private void TryChargePawn(Pawn pawn, float chargeAmount)
        {
            Need_MechEnergy energy = pawn.needs?.TryGetNeed<Need_MechEnergy>();
            if (energy == null)
            {
                return;
            }

            float before = energy.CurLevel;
            // Clamped to MaxLevel: with CurLevel 99.8 of 100 and a share of 0.417, target is 100
            // and only 0.2 is inserted.
            float target = Mathf.Min(energy.MaxLevel, before + chargeAmount);
            float actuallyInsertedEnergy = target - before;

            if (actuallyInsertedEnergy <= 0f)
            {
                return;
            }

            energy.CurLevel = target;
            // Measured from what CurLevel reads back after the assignment, so waste follows the
            // energy the need actually holds.
            float appliedEnergy = energy.CurLevel - before;

            // A recharge normally restores MaxLevel * WastepacksPerRecharge.
            // A wireless partial top-up shouldn't create a full wastepack.
            float wastepacksOnFullCharge = 0f;
            try
            {
                wastepacksOnFullCharge = pawn.GetStatValue(StatDefOf.WastepacksPerRecharge, true);
            }
            catch
            {
                // Keep the mod usable even if a pawn has an unexpected stat setup.
                wastepacksOnFullCharge = 0f;
            }

            // Example: 0.417 applied to MaxLevel 100 is a 0.00417 fraction; with a stat of 5 packs
            // per recharge and wasteMultiplier 1 that adds about 0.021 progress. A zero or
            // negative MaxLevel yields no waste, and a wasteMultiplier of 0 disables waste.
            float fullChargeFraction = energy.MaxLevel <= 0f ? 0f : appliedEnergy / energy.MaxLevel;
            float wasteForThisRecharge = fullChargeFraction * wastepacksOnFullCharge * WirelessMechChargerSettings.wasteMultiplier;
            wirelessWasteProgress += wasteForThisRecharge;

            DebugLog(
                $"Charged {pawn.LabelShortCap}: {before:0.###}->{energy.CurLevel:0.###}, waste+={wasteForThisRecharge:0.###}, progress={wirelessWasteProgress:0.###}"
            );

            // Called after every top-up so packs appear as soon as progress crosses a whole unit.
            GenerateWastepacksFromProgress();
        }

        private void GenerateWastepacksFromProgress()
        {
            // Turns whole units of progress into packs one at a time: progress 2.3 with room for
            // both yields two packs and leaves 0.3. Progress is consumed only when a pack was
            // actually added, so after a failed add it is kept for later.
            while (wirelessWasteProgress >= 1f && !IsWasteContainerFull())
            {
                if (!TryGenerateWastepack())
                {
                    break;
                }

                wirelessWasteProgress -= 1f;
            }

            // Once the container is full, request hauling so the stored Wastepacks get emptied.
            if (IsWasteContainerFull())
            {
                wasteHaulingRequested = true;
            }
        }

        private bool TryGenerateWastepack()
        {
            // This deliberately stores real Wastepacks inside the building. We do not touch
            // Pawn.wasteStoredScratch / Need_Food / colony resource ticking.
            if (containerComp == null || containerComp.innerContainer == null)
            {
                // Without a container no pack can be stored, so GenerateWastepacksFromProgress
                // stops and the progress is kept.
                return false;
            }

            if (IsWasteContainerFull())
            {
                return false;
            }

            Thing wastepack = ThingMaker.MakeThing(ThingDefOf.Wastepack);
            wastepack.stackCount = 1;

            // Each pack is made as its own one-count thing, but TryAdd with merging enabled may
            // fold it into an existing stack, so the container can hold fewer things than packs.
            bool added = containerComp.innerContainer.TryAdd(wastepack, true);
            DebugLog($"Wastepack add: added={added} stored={CurrentWastepackCount()}/{WastepackCapacity()}");
            return added;
        }

        public bool ReadyForHauling()
        {
            // True only after the container has filled and while any pack remains; the work giver
            // gates on this, so partial contents are not hauled before the first fill.
            return wasteHaulingRequested && CurrentWastepackCount() > 0;
        }

        public bool HasStoredWastepacks()
        {
            // Used by the job driver's fail condition, which needs to know whether any packs are
            // left regardless of the hauling flag.
            return CurrentWastepackCount() > 0;
        }

        /// <summary>
        /// Splits at most maxCount packs off the first wastepack stack found and returns them for
        /// the caller to carry; returns null when no wastepack is stored, which also clears the
        /// hauling flag. Example: a stack of 8 with maxCount 5 yields 5 and leaves 3, so the flag
        /// stays set.
        /// </summary>
        public Thing TakeStoredWastepacks(int maxCount)
        {
            if (containerComp == null || containerComp.innerContainer == null)
            {
                return null;
            }

            for (int i = 0; i < containerComp.innerContainer.Count; i++)
            {
                Thing thing = containerComp.innerContainer[i];
                if (thing != null && thing.def == ThingDefOf.Wastepack && thing.stackCount > 0)
                {
                    int takeCount = Mathf.Min(maxCount, thing.stackCount);
                    Thing taken = thing.SplitOff(takeCount);

                    // If some waste remains behind, keep hauling enabled until the charger is completely empty.
                    if (CurrentWastepackCount() <= 0)
                    {
                        wasteHaulingRequested = false;
                    }
                    return taken;
                }
            }

            wasteHaulingRequested = false;
            return null;
        }

        private bool IsWasteContainerFull()
        {
            // A capacity of zero or less never counts as full, so capacity then blocks neither
            // charging nor pack generation.
            int cap = WastepackCapacity();
            return cap > 0 && CurrentWastepackCount() >= cap;
        }

        private int CurrentWastepackCount()
        {
            if (containerComp == null || containerComp.innerContainer == null)
            {
                return 0;
            }

            // Sums stack counts rather than counting things, since merged packs share one stack.
            int n = 0;
            for (int i = 0; i < containerComp.innerContainer.Count; i++)
            {
                Thing thing = containerComp.innerContainer[i];
                if (thing != null && thing.def == ThingDefOf.Wastepack)
                {
                    n += thing.stackCount;
                }
            }

            return n;
        }

        private int WastepackCapacity()
        {
            // CompProperties_Container.stackLimit is the actual XML-facing container capacity.
            if (containerComp != null && containerComp.Props != null)
            {
                return containerComp.Props.stackLimit;
            }

            return 15;
        }

        public override void DrawExtraSelectionOverlays()
        {
            base.DrawExtraSelectionOverlays();

            var props = WirelessProps;
            // Draws the same radius that the pulse scans, shown while the building is selected.
            if (props != null && Map != null)
            {
                GenDraw.DrawRadiusRing(Position, props.radius);
            }
        }

        public override string GetInspectString()
        {
            var parts = new List<string>();
            string baseString = base.GetInspectString();
            if (!baseString.NullOrEmpty())
            {
                parts.Add(baseString);
            }

            if (powerComp != null)
            {
                parts.Add(powerComp.PowerOn ? "LANDALIO_WMC_PowerConnected".Translate() : "LANDALIO_WMC_NoPower".Translate());
            }

            // Includes the fractional progress: 3 stored packs plus 0.5 progress at capacity 15
            // shows 3.5 / 15 * 100 ≈ 23.3%.
            float wasteLevel = CurrentWastepackCount() + wirelessWasteProgress;
            float wastePercent = wasteLevel / WastepackCapacity() * 100f;
            parts.Add("LANDALIO_WMC_InspectWasteCompact".Translate(wastePercent.ToString("0.#")));

            var props = WirelessProps;
            if (props != null)
            {
                // Shows the target count from the latest pulse, which reads 0 after any pulse that
                // stopped early.
                parts.Add("LANDALIO_WMC_InspectTargets".Translate(lastTargetCount.ToString()));
            }

            return string.Join("\n", parts);
        }

        /// <summary>
        /// Any exception from the ownership check is swallowed and the pawn is treated as not a
        /// colony mech, so it is skipped and the scan continues.
        /// </summary>
        private bool SafeIsColonyMech(Pawn pawn)
        {
            try
            {
                return pawn.IsColonyMech;
            }
            catch
            {
                return false;
            }
        }

        private void DebugLog(string message)
        {
            var props = WirelessProps;
            // Logging is switched per def through debugLogging, not through the mod settings.
            if (props != null && props.debugLogging)
            {
                Log.Message($"{LogPrefix} {message}");
            }
        }
    }
}
