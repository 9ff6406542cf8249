/*
 * Registers the mod's settings page, where sliders set the static charge and waste multipliers
 * that the building reads on every pulse, alongside a reset button; values are saved through
 * ModSettings.
 */
using UnityEngine;
using Verse;

namespace LANDALIO.WirelessMechCharger
{
    public class WirelessMechChargerMod : Mod
    {
        private readonly WirelessMechChargerSettings settings;

        public WirelessMechChargerMod(ModContentPack content) : base(content)
        {
            // Loads saved values into the static fields when the mod is constructed.
            settings = GetSettings<WirelessMechChargerSettings>();
        }

        // This appears in Mods > [LANDALIO] Wireless Mech Charger.
        public override string SettingsCategory()
        {
            return "[LANDALIO] Wireless Mech Charger";
        }

        // This is the actual settings slider/UI panel.
        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard list = new Listing_Standard();
            list.Begin(inRect);

            list.Label(
    "LANDALIO_WMC_SettingChargeMultiplier".Translate(
        WirelessMechChargerSettings.chargeMultiplier.ToString("0.##")
    )
);


            // Charge multiplier ranges from 0.25x to 20x; waste multiplier from 0x to 20x.
            WirelessMechChargerSettings.chargeMultiplier =
                list.Slider(WirelessMechChargerSettings.chargeMultiplier, 0.25f, 20f);

            list.Gap(8f);

            list.Label(
                "LANDALIO_WMC_SettingWasteMultiplier".Translate(
                    WirelessMechChargerSettings.wasteMultiplier.ToString("0.##")
                )
            );

            WirelessMechChargerSettings.wasteMultiplier =
                list.Slider(WirelessMechChargerSettings.wasteMultiplier, 0f, 20f);

            list.Gap(12f);

            if (list.ButtonText("LANDALIO_WMC_SettingResetDefaults".Translate()))
            {
                // Restores the same defaults as the field initializers and the ExposeData
                // fallbacks.
                WirelessMechChargerSettings.chargeMultiplier = 4f;
                WirelessMechChargerSettings.wasteMultiplier = 1f;
            }

            list.End();
            // Writes the settings every time the panel is drawn, so slider changes persist without
            // a separate save step.
            settings.Write();
        }
    }

    public class WirelessMechChargerSettings : ModSettings
    {
        /// <summary>
        /// Static so the building reads them without a settings instance; ExposeData still loads
        /// and saves them through the instance.
        /// </summary>
        public static float chargeMultiplier = 4f;
        public static float wasteMultiplier = 1f;

        public override void ExposeData()
        {
            // Missing keys fall back to 4 and 1.
            Scribe_Values.Look(ref chargeMultiplier, "chargeMultiplier", 4f);
            Scribe_Values.Look(ref wasteMultiplier, "wasteMultiplier", 1f);
            base.ExposeData();
        }
    }
}
