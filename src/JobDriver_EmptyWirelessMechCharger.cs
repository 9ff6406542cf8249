/*
 * Drives a worker to the charger, waits briefly with a progress bar, takes as many stored
 * wastepacks as it can carry and hauls them to the storage cell chosen by the work giver.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace LANDALIO.WirelessMechCharger
{
    public class JobDriver_EmptyWirelessMechCharger : JobDriver
    {
        private Building_WirelessMechCharger Charger => job.GetTarget(ChargerInd).Thing as Building_WirelessMechCharger;

        private const TargetIndex ChargerInd = TargetIndex.A;
        private const TargetIndex StoreCellInd = TargetIndex.B;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Reserves the charger for one claimant so two workers do not empty it at once.
            return pawn.Reserve(Charger, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedNullOrForbidden(ChargerInd);
            // Ends the job if another worker has already emptied the charger before this one took its packs.
            this.FailOn(() => Charger == null || pawn.carryTracker.CarriedThing == null && !Charger.HasStoredWastepacks());

            yield return Toils_Goto.GotoThing(ChargerInd, PathEndMode.Touch);
            yield return Toils_General.Wait(30).WithProgressBarToilDelay(ChargerInd);

            Toil takeWastepacks = new Toil();
            takeWastepacks.initAction = delegate
            {
                // Asks only for what the carrier can still hold, so TakeStoredWastepacks never
                // splits off more than will be carried.
                int freeStackSpace = pawn.carryTracker.AvailableStackSpace(ThingDefOf.Wastepack);
                if (freeStackSpace <= 0)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                Thing taken = Charger.TakeStoredWastepacks(freeStackSpace);
                if (taken == null)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                if (!pawn.carryTracker.TryStartCarry(taken))
                {
                    // The split-off packs are no longer in the container, so a failed carry
                    // destroys them instead of leaving them detached.
                    taken.Destroy(DestroyMode.Vanish);
                    EndJobWith(JobCondition.Incompletable);
                }
            };
            takeWastepacks.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return takeWastepacks;

            yield return Toils_Haul.CarryHauledThingToCell(StoreCellInd);
            yield return Toils_Haul.PlaceHauledThingInCell(StoreCellInd, null, false);
        }
    }
}
