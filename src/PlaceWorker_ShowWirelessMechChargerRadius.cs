/*
 * While the charger is being placed, draws its charge radius around the placement ghost, using the
 * def's wireless charger properties so preview and scan match.
 */
using UnityEngine;
using Verse;

namespace LANDALIO.WirelessMechCharger
{
    public class PlaceWorker_ShowWirelessMechChargerRadius : PlaceWorker
    {
        public override void DrawGhost(ThingDef def, IntVec3 center, Rot4 rot, Color ghostCol, Thing thing = null)
        {
            base.DrawGhost(def, center, rot, ghostCol, thing);

            var props = def.GetCompProperties<CompProperties_WirelessMechCharger>();
            if (props != null)
            {
                GenDraw.DrawRadiusRing(center, props.radius);
            }
        }
    }
}
