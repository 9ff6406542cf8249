/*
 * Offers a hauling job for each colonist-owned charger whose hauling flag is set and that still
 * holds packs, provided the worker can reserve it and some storage cell accepts wastepacks. The
 * job targets the charger and the chosen storage cell, matching the driver's indices A and B.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace LANDALIO.WirelessMechCharger
{
    public class WorkGiver_EmptyWirelessMechCharger : WorkGiver_Scanner
    {
        /// <summary>
        /// Resolved by name from the def database on each access; the job def must exist under that
        /// name.
        /// </summary>
        private static JobDef EmptyJobDef => DefDatabase<JobDef>.GetNamed("LANDALIO_WMC_EmptyWirelessMechCharger");

        public override PathEndMode PathEndMode => PathEndMode.Touch;

        public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn)
        {
            List<Building> buildings = pawn.Map?.listerBuildings?.allBuildingsColonist;
            if (buildings == null)
            {
                yield break;
            }

            for (int i = 0; i < buildings.Count; i++)
            {
                if (buildings[i] is Building_WirelessMechCharger charger)
                {
                    yield return charger;
                }
            }
        }

        public override bool ShouldSkip(Pawn pawn, bool forced = false)
        {
            // Skips the whole scan unless at least one charger on the map is ready; a pawn with no
            // map is always skipped.
            List<Building> buildings = pawn.Map?.listerBuildings?.allBuildingsColonist;
            if (buildings == null)
            {
                return true;
            }

            for (int i = 0; i < buildings.Count; i++)
            {
                if (buildings[i] is Building_WirelessMechCharger charger && charger.ReadyForHauling())
                {
                    return false;
                }
            }

            return true;
        }

        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            if (!(t is Building_WirelessMechCharger charger) || !charger.ReadyForHauling())
            {
                return false;
            }

            if (!pawn.CanReserve(charger, 1, -1, null, forced))
            {
                return false;
            }

            // A throwaway one-count wastepack serves only as a probe, asking whether any storage
            // cell better than unstored would accept wastepacks.
            Thing wastepack = ThingMaker.MakeThing(ThingDefOf.Wastepack);
            wastepack.stackCount = 1;
            return StoreUtility.TryFindBestBetterStoreCellFor(wastepack, pawn, pawn.Map, StoragePriority.Unstored, pawn.Faction, out _);
        }

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            Thing wastepack = ThingMaker.MakeThing(ThingDefOf.Wastepack);
            wastepack.stackCount = 1;

            // The cell is searched again here because HasJobOnThing discarded it; if none is found
            // now, no job is made.
            if (!StoreUtility.TryFindBestBetterStoreCellFor(wastepack, pawn, pawn.Map, StoragePriority.Unstored, pawn.Faction, out IntVec3 storeCell))
            {
                return null;
            }

            return JobMaker.MakeJob(EmptyJobDef, t, storeCell);
        }
    }
}
