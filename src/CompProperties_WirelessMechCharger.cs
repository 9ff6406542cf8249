/*
 * Defines the def-level tuning for the charger: scan radius, pulse interval in ticks, daily charge
 * budget and a debug-log switch.
 */
using Verse;

namespace LANDALIO.WirelessMechCharger
{
    public class CompProperties_WirelessMechCharger : CompProperties
    {
        public float radius = 8f;
        public int intervalTicks = 250;
        public float baseChargePerDay = 50f;

        public bool debugLogging = false;

        public CompProperties_WirelessMechCharger()
        {
            compClass = typeof(CompWirelessMechCharger);
        }
    }
}
