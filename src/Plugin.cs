/*
 * Loads the mod's settings, starts its helper components, registers the kaiju units with the game
 * and installs the damage hooks. Awake binds every setting into a static ConfigEntry field, then
 * creates the Harmony instance. It adds each helper component inside its own try block and finally
 * starts the Boot coroutine. Boot retries Game.TryRegister until registration succeeds or gives
 * up, then calls Game.Scan and RoarCinema.Consider every 0.3 real seconds for as long as the
 * plugin lives. HookDamage patches a health type's damage method with one of two prefixes. Each
 * prefix passes the incoming amount through KaijuStatus.Incoming and then through the first kaiju
 * registry that knows the health component.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// BepInEx reads the identity, display name and version from these three constants; Guid is
    /// also reused as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names the plugin's config file after this identifier, so changing it starts a
        /// fresh config file and leaves every saved setting behind; it also changes the Harmony id
        /// the patches are filed under.
        /// </summary>
        public const string Guid = "fennovio.renravex";
        public const string ModName = "FennoVio";
        public const string Version = "1.30.1";

        /// <summary>
        /// Holds the running plugin instance once Awake has run; it is null before that.
        /// </summary>
        internal static Plugin I;
        /// <summary>
        /// Static helpers such as WarnOnce and TryPatch log through this, so they depend on Awake
        /// having assigned it first.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Created in Awake; HookDamage patches through it, so a hook requested before Awake cannot
        /// be installed.
        /// </summary>
        internal static Harmony harmony;
        /// <summary>
        /// Becomes true as soon as either damage prefix is installed on any method, and nothing in
        /// this class sets it back to false.
        /// </summary>
        internal static bool DamageHooked;

        // settings
        internal static ConfigEntry<string> BaseUnit;
        internal static ConfigEntry<float> Smoke;
        internal static ConfigEntry<string> VfxQualityCfg;
        internal static ConfigEntry<float> VfxBudget, VfxDistance, ShakeStrength, BeRegrowCooldown;
        internal static ConfigEntry<int> VfxMaxLights, VfxPhysicsDebris;
        internal static ConfigEntry<bool> BeRegrow, BeRise, KaijuTabRemoved, Ultimates;
        internal static ConfigEntry<float> SfxVol, Flash;
        internal static ConfigEntry<bool> ImpactFrames, HitStop, Shake, FlipClashPanels, Lights, Effects3D;
        internal static ConfigEntry<bool> TrueColors;
        internal static ConfigEntry<int> HydraCost;
        internal static ConfigEntry<string> HydraName, HydraBaseUnit, HydraFaction;
        internal static ConfigEntry<float> HydraHeadHealth, HydraTorsoHealth, HydraScale, HydraDamage, HydraRegrow, HydraBeamCharge;
        internal static ConfigEntry<bool> HydraEnabled;
        internal static ConfigEntry<bool> BeEnabled, BeCinema;
        internal static ConfigEntry<bool> LeEnabled;
        internal static ConfigEntry<string> LeName, LeBaseUnit, LeFaction;
        internal static ConfigEntry<float> LeHealth, LeScale, LeDamage, LeUpright, LeUprightCooldown, LeDeflectCooldown;
        internal static ConfigEntry<float> PhHealth, PhScale, PhDamage;
        internal static ConfigEntry<bool> PhEnabled;
        internal static ConfigEntry<bool> MeEnabled, MePilot;
        internal static ConfigEntry<string> MeName, MeBaseUnit, MeFaction;
        internal static ConfigEntry<float> MeHealth, MeScale, MeDamage;
        internal static ConfigEntry<int> MeCost;
        internal static ConfigEntry<string> PhName, PhBaseUnit, PhFaction;
        internal static ConfigEntry<int> PhCost, LeCost;
        internal static ConfigEntry<string> BeName, BeBaseUnit, BeFaction;
        internal static ConfigEntry<float> BeHealth, BeScale, BeDamage, BeRayCharge;
        internal static ConfigEntry<int> BeCost;
        internal static ConfigEntry<bool> KaijuBars;
        /// <summary>
        /// A null entry counts as on, so code that asks before Awake has bound the setting still
        /// gets health bars.
        /// </summary>
        internal static bool KaijuBarsOn => KaijuBars == null || KaijuBars.Value;

        internal static ConfigEntry<bool> OrEnabled;
        internal static ConfigEntry<string> OrName, OrBaseUnit, OrFaction;
        internal static ConfigEntry<float> OrHealth, OrScale, OrDamage, OrCannonCharge;
        internal static ConfigEntry<int> OrCost;

        internal static ConfigEntry<bool> GiEnabled;
        internal static ConfigEntry<string> GiName, GiBaseUnit, GiFaction;
        internal static ConfigEntry<float> GiHealth, GiScale, GiDamage, GiEyeCharge, GiTeleportCooldown;
        internal static ConfigEntry<int> GiCost;

        internal static ConfigEntry<bool> MoEnabled;
        internal static ConfigEntry<string> MoName, MoBaseUnit, MoFaction;
        internal static ConfigEntry<float> MoHealth, MoScale, MoDamage;
        internal static ConfigEntry<int> MoCost;

        internal static ConfigEntry<bool> SgEnabled;
        internal static ConfigEntry<string> SgName, SgBaseUnit, SgFaction;
        internal static ConfigEntry<float> SgHealth, SgScale, SgDamage;
        internal static ConfigEntry<int> SgCost;

        internal static ConfigEntry<float> HyTitanDropCd, BeamClashMinDistance;
        internal static ConfigEntry<int> MaxInteractions;
        internal static ConfigEntry<bool> Showdowns;

        internal static ConfigEntry<bool> WdEnabled, WdBreakThrough, WdTerrain, WdSounds;
        internal static ConfigEntry<int> WdDebris, WdRubble;

        internal static ConfigEntry<bool> BiEnabled;
        internal static ConfigEntry<string> BiName, BiBaseUnit, BiFaction;
        internal static ConfigEntry<float> BiHealth, BiScale, BiDamage, BiTitanDamage, BiRegen, BiCooldown, BiCorrosion;
        internal static ConfigEntry<int> BiCost;

        internal static ConfigEntry<bool> DeEnabled, DeDivide;
        internal static ConfigEntry<string> DeName, DeBaseUnit, DeFaction;
        internal static ConfigEntry<float> DeHealth, DeScale, DeDamage, DeTitanDamage, DeRegen, DeCooldown;
        internal static ConfigEntry<float> DeTransformCooldown, DeColdDamage, DeColdRegen, DeDeterioration;
        internal static ConfigEntry<float> DeEnergyRate, DeBeamPower, DeDamageTaken;
        internal static ConfigEntry<int> DeCost;

        /// <summary>
        /// Binds all settings, applies the saved-name replacements, sets up the helper components
        /// and then starts Boot. Each fragile setup step is wrapped so that one failure only logs a
        /// warning and Awake still reaches the coroutine.
        /// </summary>
        void Awake()
        {
            // These are assigned before anything else because every later step, and any WarnOnce
            // call, logs through Log.
            I = this; Log = Logger;
            // Called before any setting is bound or any component added.
            BattleClock.Ensure();
            // Config.Bind returns the value already saved under this section and key, and writes
            // the default only when none exists. Renaming a section or key therefore silently
            // drops the user's saved value.
            BaseUnit = Config.Bind("Unit", "BaseUnit", "Samurai",
                "Last-resort vanilla unit a kaiju is built on if none of its own preferred ones exist.");
            ImpactFrames = Config.Bind("Screen", "ImpactFrames", true, "Full-screen impact frames on heavy hits. Turn off if you are sensitive to flashing.");
            // The range given in the description is only text. No acceptable-value range is passed
            // to Bind, so the file can hold values outside it.
            Flash = Config.Bind("Screen", "FlashStrength", 1f, "0 to 1. Opacity of impact frames.");
            HitStop = Config.Bind("Screen", "HitStop", true, "Brief freeze on hits.");
            Shake = Config.Bind("Screen", "CameraShake", true, "Camera shake on heavy hits.");
            // The same entry backs KaijuBarsOn, which treats an unbound entry as on.
            KaijuBars = Config.Bind("Kaiju", "HealthBars", true,
                "Health bars over the kaiju. Also switched with the Health bars ON/OFF button on the Kaiju placement tab.");
            BeamClashMinDistance = Config.Bind("Kaiju", "BeamClashMinDistance", 30f,
                "Beam clashes only start when the two kaiju are at least this many metres apart (ground distance).");
            Ultimates = Config.Bind("Kaiju", "Ultimates", true,
                "Ultimate abilities: Godzilla's nuclear pulse, Anguirus's spine storm, Rodan's volcanic dive, Mothra's final flight and King Ghidorah's lightning release (once a battle each, below half health).");
            KaijuTabRemoved = Config.Bind("Kaiju", "KaijuTabRemoved", false,
                "Set by the game when you take the Kaiju faction off your faction bar, so it is not put back. Add it again from the + panel like any faction (or set this to false).");
            // The default of 2 caps how many kaiju-on-kaiju interactions run at once. This Bind
            // call puts no lower or upper limit on the number.
            MaxInteractions = Config.Bind("Kaiju", "MaxInteractions", 2,
                "How many kaiju-on-kaiju interactions (lock-ups, grabs, throws, pins, beam contests) may run at the same time across the field. Others wait their turn.");
            Showdowns = Config.Bind("Kaiju", "Showdowns", true,
                "The opening showdown cinematic (solo cuts, split panels, roars, eyes) when Godzilla, King Ghidorah and Kiryu first face each other.");
            SfxVol = Config.Bind("Audio", "EffectsVolume", 0.8f, "0 to 1.");
            FlipClashPanels = Config.Bind("Deadlock", "FlipCloseUps", false, "Turn this on if the close-up pictures appear upside down.");
            Lights = Config.Bind("Screen", "EffectLights", true,
                "Sparks, fire and water cast real light on the scene.");
            Smoke = Config.Bind("Screen", "SmokeAmount", 0.7f,
                "How much smoke and dust the effects make. 1 is what the mod used to do, 0.7 a little less, 0 none.");
            Effects3D = Config.Bind("Screen", "Effects3D", true,
                "Solid 3D sparks, water drops, fireballs and smoke on top of the painted effects. Turn off if battles get slow.");
            // Stored as free text; the four level names exist only in the description, and this
            // file does not check the value against them.
            VfxQualityCfg = Config.Bind("Effects", "Quality", "High",
                "Low, Medium, High or Cinematic. Sets the detail of every effect, how many effect pieces may exist at once, how many real lights and how many physical rocks. Drop it if big battles get slow.");
            VfxBudget = Config.Bind("Effects", "ParticleBudget", 1f,
                "0.1 to 3. Multiplies how many pieces every effect is made of, on top of the quality setting.");
            VfxDistance = Config.Bind("Effects", "EffectDistance", 320f,
                "Metres. Effects further than this from the camera are not made; between 60 metres and this they are made with fewer pieces.");
            VfxMaxLights = Config.Bind("Effects", "MaxLights", 8, "The most real lights effects may use at once (the quality setting may allow fewer).");
            VfxPhysicsDebris = Config.Bind("Effects", "MaxPhysicsRocks", 30,
                "The most bouncing, colliding rocks at once (the quality setting may allow fewer). The rest of the debris is drawn without physics.");
            ShakeStrength = Config.Bind("Effects", "CameraShakeStrength", 0.8f,
                "0 to 2. How strong camera shake is (it also falls off with distance from what caused it). 0 turns it off.");
            TrueColors = Config.Bind("Look", "TrueColors", true,
                "Paint the outfit and effects in their intended, richer colours. Turn off for the paler look of earlier versions.");
            HydraEnabled = Config.Bind("Hydra", "Enabled", true, "Add the third unit, the three-headed storm hydra.");
            HydraName = Config.Bind("Hydra", "Name", "King Ghidorah", "Name shown in the unit list.");
            // A saved name equal to "Tatsumaki" is overwritten with the current default, and
            // setting Value writes the change back to the entry. Any other custom name is left
            // alone, so a user's own choice survives.
            if (HydraName.Value == "Tatsumaki") HydraName.Value = "King Ghidorah";
            HydraBaseUnit = Config.Bind("Hydra", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside the hydra so the game has something to target and hit. Its looks do not matter.");
            HydraFaction = Config.Bind("Hydra", "Faction", "Dynasty", "Faction tab the hydra is added to.");
            HydraHeadHealth = Config.Bind("Hydra", "HealthPerHead", 2600f, "Hit points of each of the three heads.");
            HydraTorsoHealth = Config.Bind("Hydra", "TorsoHealth", 3200f,
                "How much his body can take. Damage to the body cannot kill him: it opens a wound in his side, and below 35% he cannot fly until it has healed back above 60%.");
            HydraCost = Config.Bind("Hydra", "Cost", 20000, "Price in the unit list.");
            HydraScale = Config.Bind("Hydra", "Scale", 1f,
                "Overall size. At 1 he stands about nine metres tall on two legs with a wingspan of about twenty.");
            HydraDamage = Config.Bind("Hydra", "DamageMultiplier", 1f, "Scales all the damage the hydra deals.");
            HydraRegrow = Config.Bind("Hydra", "HeadRegrowSeconds", 28f,
                "How long the stump of a lost head waits before a new head starts to grow from it (the growing itself takes about 7 more seconds), as long as another head is alive.");
            MeEnabled = Config.Bind("Mechanoid", "Enabled", true, "Add the seventh unit, the mechanoid: a walking war machine with two shoulder cannons.");
            MeName = Config.Bind("Mechanoid", "Name", "Kiryu", "Name shown in the unit list.");
            // Same replacement as for the hydra: only the exact text "Mechanoid" is swapped for
            // the current default name.
            if (MeName.Value == "Mechanoid") MeName.Value = "Kiryu";
            MeBaseUnit = Config.Bind("Mechanoid", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside the mechanoid so the game has something to target and hit. Its looks do not matter.");
            MeFaction = Config.Bind("Mechanoid", "Faction", "Dynasty", "Faction tab the mechanoid is added to.");
            MeHealth = Config.Bind("Mechanoid", "Health", 8500f, "Its hit points.");
            MeCost = Config.Bind("Mechanoid", "Cost", 18000, "Price in the unit list.");
            MeScale = Config.Bind("Mechanoid", "Scale", 1f, "Overall size. At 1 it is about ten metres tall to the tops of its cannon pods.");
            MeDamage = Config.Bind("Mechanoid", "DamageMultiplier", 1f, "Scales all the damage the mechanoid deals (the 10%-of-a-titan missile hits are not scaled).");
            MePilot = Config.Bind("Mechanoid", "Pilot", true,
                "The pilot: the red text box over the mechanoid's head, and her voice. (Her voice also follows the SfxVolume setting.)");
            OrEnabled = Config.Bind("Orga", "Enabled", true,
                "Add the eighth unit: Orga, who takes what the other kaiju are made of and grows it on himself.");
            OrName = Config.Bind("Orga", "Name", "Orga", "Name shown in the unit list.");
            OrBaseUnit = Config.Bind("Orga", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside Orga so the game has something to target and hit. Its looks do not matter.");
            OrFaction = Config.Bind("Orga", "Faction", "Dynasty", "Faction tab Orga is added to.");
            OrHealth = Config.Bind("Orga", "BodyHealth", 25650f,
                "His hit points (the body of him). Each part of him has its own share of this on top, and he only dies once every part has been torn away.");
            OrCost = Config.Bind("Orga", "Cost", 22000, "Price in the unit list.");
            OrScale = Config.Bind("Orga", "Scale", 1f, "Overall size. At 1 he stands about as tall as Godzilla.");
            OrDamage = Config.Bind("Orga", "DamageMultiplier", 1f,
                "Scales all the damage Orga deals (the shares of a titan's health his contests take are not scaled).");
            OrCannonCharge = Config.Bind("Orga", "CannonChargeSeconds", 26f,
                "How long the cannon in his shoulder takes to fill, in seconds of fighting.");
            GiEnabled = Config.Bind("Gigan", "Enabled", true,
                "Add the ninth unit: Gigan, the cyborg with the scythe arms, who cuts what he fights to pieces and enjoys it.");
            GiName = Config.Bind("Gigan", "Name", "Gigan", "Name shown in the unit list.");
            GiBaseUnit = Config.Bind("Gigan", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside Gigan so the game has something to target and hit. Its looks do not matter.");
            GiFaction = Config.Bind("Gigan", "Faction", "Dynasty", "Faction tab Gigan is added to.");
            GiHealth = Config.Bind("Gigan", "Health", 8200f,
                "His hit points. His metal parts (visor, head, blades, chainsaws, buzzsaw) take 30% less from a blow.");
            GiCost = Config.Bind("Gigan", "Cost", 20000, "Price in the unit list.");
            GiScale = Config.Bind("Gigan", "Scale", 1f, "Overall size. At 1 he stands about as tall as Godzilla.");
            GiDamage = Config.Bind("Gigan", "DamageMultiplier", 1f,
                "Scales all the damage Gigan deals (the shares of a titan's health his contests take, and bleeding, are not scaled).");
            GiEyeCharge = Config.Bind("Gigan", "EyeChargeSeconds", 26f,
                "How long the visor's shotgun blast takes to charge, in seconds of fighting.");
            GiTeleportCooldown = Config.Bind("Gigan", "TeleportRechargeSeconds", 6f,
                "How long after one teleport before he can teleport again (he uses it to slip beams and heavy blows, and to get behind a titan).");
            MoEnabled = Config.Bind("Mothra", "Enabled", true,
                "Add the tenth unit: Mothra, the guardian - fast, precise, nearly always in the air; she binds with silk, blinds with light, heals her own side, and gives what is left of her to them when she dies.");
            MoName = Config.Bind("Mothra", "Name", "Mothra", "Name shown in the unit list.");
            MoBaseUnit = Config.Bind("Mothra", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside Mothra so the game has something to target and hit. Its looks do not matter.");
            MoFaction = Config.Bind("Mothra", "Faction", "Dynasty", "Faction tab Mothra is added to.");
            MoHealth = Config.Bind("Mothra", "Health", 6500f,
                "Her hit points. A blow on a wing tears the wing, and only about half of it reaches her.");
            MoCost = Config.Bind("Mothra", "Cost", 20000, "Price in the unit list.");
            MoScale = Config.Bind("Mothra", "Scale", 1f,
                "Overall size. At 1 her wings span about one and a half times Godzilla's height (she was made 70% of her old size in 1.22.1).");
            MoDamage = Config.Bind("Mothra", "DamageMultiplier", 1f,
                "Scales all the damage Mothra deals (the shares of a titan's health her abilities take are not scaled).");
            SgEnabled = Config.Bind("SpaceGodzilla", "Enabled", true,
                "Add the eleventh unit: SpaceGodzilla - arrogant and tactical; he levitates, grows crystals that feed and shield him, throws titans about with his mind, fires the curving Corona Beam, and takes a crystalline flight form. Break his shoulder crystals to weaken him.");
            SgName = Config.Bind("SpaceGodzilla", "Name", "SpaceGodzilla", "Name shown in the unit list.");
            SgBaseUnit = Config.Bind("SpaceGodzilla", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside SpaceGodzilla so the game has something to target and hit. Its looks do not matter.");
            SgFaction = Config.Bind("SpaceGodzilla", "Faction", "Dynasty", "Faction tab SpaceGodzilla is added to.");
            SgHealth = Config.Bind("SpaceGodzilla", "Health", 9000f,
                "His hit points. His shoulder crystals, forehead crystal, arms, tail and tail crystals wear down as they are struck, and can break.");
            SgCost = Config.Bind("SpaceGodzilla", "Cost", 22000, "Price in the unit list.");
            SgScale = Config.Bind("SpaceGodzilla", "Scale", 1f, "Overall size. At 1 he stands a little taller than Godzilla.");
            SgDamage = Config.Bind("SpaceGodzilla", "DamageMultiplier", 1f,
                "Scales the damage SpaceGodzilla deals to soldiers (the shares of a titan's health his moves and abilities take are not scaled).");
            HyTitanDropCd = Config.Bind("Ghidorah", "DropOfGhidorahCooldown", 120f,
                "Seconds between Ghidorah's Drop of Ghidorah on Godzilla (lunging onto him from the air, his tails round his throat, carrying him up and dropping him). His ordinary carry-and-drop of soldiers is not affected.");
            BiEnabled = Config.Bind("Biollante", "Enabled", true,
                "Add the twelfth unit: Biollante - a hill of vine and bark with a crocodile's head, an amber core, and four great vines that each end in a mouth and each fight on their own account. She cannot be thrown or lifted, her acid eats what it lands on, and she heals and regrows what is torn off her for as long as her core stands.");
            BiName = Config.Bind("Biollante", "Name", "Biollante", "Name shown in the unit list.");
            BiBaseUnit = Config.Bind("Biollante", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside Biollante so the game has something to target and hit. Its looks do not matter.");
            BiFaction = Config.Bind("Biollante", "Faction", "Dynasty", "Faction tab Biollante is added to.");
            BiHealth = Config.Bind("Biollante", "Health", 9500f,
                "Her hit points. Her head, lower jaw, core, roots, and each vine and each vine's head have health of their own on top of this, and can be destroyed (and, all but the core, grow back).");
            BiCost = Config.Bind("Biollante", "Cost", 22000, "Price in the unit list.");
            BiScale = Config.Bind("Biollante", "Scale", 1f, "Overall size.");
            BiDamage = Config.Bind("Biollante", "DamageMultiplier", 1f, "Scales the damage Biollante deals to soldiers.");
            BiTitanDamage = Config.Bind("Biollante", "TitanDamageMultiplier", 1f,
                "Scales every share of a titan's health her attacks, abilities and matchup specials take (1 = the designed percentages: Acid Torrent 14%, Entanglement 15%, Planetary Overgrowth 22%, and so on).");
            BiRegen = Config.Bind("Biollante", "RegenerationMultiplier", 1f,
                "Scales her healing (3% of her health every 3 seconds at 1), her Rapid Cellular Bloom, and how fast destroyed heads, vines, jaw and roots grow back.");
            BiCooldown = Config.Bind("Biollante", "CooldownMultiplier", 1f,
                "Scales the cooldowns of all her abilities and matchup specials (2 = half as often).");
            BiCorrosion = Config.Bind("Biollante", "CorrosionMultiplier", 1f,
                "Scales how fast her acid fills the corrosion meters of what it lands on.");
            DeEnabled = Config.Bind("Destoroyah", "Enabled", true,
                "Add the thirteenth unit: Destoroyah - a hive of micro-organisms in the shape of a winged demon. Perfect Form fights with claws, horn, tail pincer, the Micro-Oxygen Beam and the Variable Slicer; it can divide into two Flying Forms, six Aggregate Forms, fourteen Crawl Forms or a mix of them (42 points of biomass between them, health and energy shared out, never created), and they can come back together. Cold is his weakness.");
            DeName = Config.Bind("Destoroyah", "Name", "Destoroyah", "Name shown in the unit list.");
            DeBaseUnit = Config.Bind("Destoroyah", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside each of Destoroyah's organisms so the game has something to target and hit. Its looks do not matter.");
            DeFaction = Config.Bind("Destoroyah", "Faction", "Dynasty", "Faction tab Destoroyah is added to.");
            DeHealth = Config.Bind("Destoroyah", "Health", 12500f,
                "The whole hive's hit points (Perfect Form's). When it divides, each organism gets its share of what is left: a Flying Form half, an Aggregate Form a sixth, a Crawl Form a fourteenth.");
            DeCost = Config.Bind("Destoroyah", "Cost", 30000, "Price in the unit list.");
            DeScale = Config.Bind("Destoroyah", "Scale", 1f, "Overall size. At 1 Perfect Form stands about fourteen metres to the tip of his horn - a little taller than Godzilla.");
            DeDamage = Config.Bind("Destoroyah", "DamageMultiplier", 1f, "Scales the damage Destoroyah deals to soldiers.");
            DeTitanDamage = Config.Bind("Destoroyah", "TitanDamageMultiplier", 1f,
                "Scales every share of a titan's health his attacks, abilities, cinematics and ultimate take (1 = the designed percentages: Variable Slicer 18%, Executioner's Tail 17%, Absolute Extinction up to 50%, and so on).");
            DeRegen = Config.Bind("Destoroyah", "RegenerationMultiplier", 1f,
                "Scales his healing (at 1, three quarters of Godzilla's: 3.75% of each organism's health every 2 seconds) and how fast destroyed parts grow back.");
            DeCooldown = Config.Bind("Destoroyah", "CooldownMultiplier", 1f, "Scales the cooldowns of all his abilities (2 = half as often).");
            DeTransformCooldown = Config.Bind("Destoroyah", "TransformCooldown", 40f,
                "Seconds the whole hive must wait between one division or recombination and the next.");
            DeDivide = Config.Bind("Destoroyah", "AllowDivision", true,
                "Whether the hive divides and recombines at all (off: Perfect Form fights alone, and dies like any titan).");
            DeColdDamage = Config.Bind("Destoroyah", "ColdDamageMultiplier", 1.5f,
                "What freezing attacks (Kiryu's Absolute Zero, anything that shuts him in ice) take from him, against what they would take from another titan.");
            DeColdRegen = Config.Bind("Destoroyah", "ColdRegenerationMultiplier", 0.25f,
                "How fast he heals while chilled, against normal (0.25: 75% slower).");
            DeDeterioration = Config.Bind("Destoroyah", "DeteriorationMultiplier", 1f,
                "Scales how fast Micro-Oxygen fills the deterioration meters of what it strikes.");
            DeEnergyRate = Config.Bind("Destoroyah", "EnergyRegenerationMultiplier", 1f,
                "Scales how fast each organism's energy (for beams, abilities, the ultimate) comes back.");
            DeDamageTaken = Config.Bind("Destoroyah", "DamageTakenMultiplier", 0.5f,
                "Everything that hurts him (every organism, every form, contests included) is scaled by this (0.5: he takes half).");
            DeBeamPower = Config.Bind("Destoroyah", "BeamClashPower", 1.25f,
                "How much his Micro-Oxygen Beam counts for in a beam clash, against the health that decides one (1 = an even contest; 1.25 a solid advantage, never a certain win).");
            WdEnabled = Config.Bind("Destruction", "Enabled", true,
                "The kaiju can wreck the map: on any map, buildings, walls, towers, trees, posts, carts and crates break under their blows, beams and bodies (blasts cut holes, beams burn tunnels, a charging kaiju goes straight through). Everything is put back when the battle is reset.");
            WdBreakThrough = Config.Bind("Destruction", "KaijuWalkThroughBuildings", true,
                "Kaiju plan their routes straight through anything they can smash, instead of walking round it.");
            WdTerrain = Config.Bind("Destruction", "TerrainCraters", true,
                "Heavy stomps, slams, falls, blasts and beams dig real craters and trenches into the ground, with fractured rims and slabs forced up, that units can walk down into (the ground is copied first; the map itself is never changed). Steep, cliff-heavy ground is left alone.");
            WdSounds = Config.Bind("Destruction", "CollapseSound", true, "A low thud when something big comes down.");
            WdDebris = Config.Bind("Destruction", "MaxFlyingPieces", 120,
                "Shared by every kaiju: the most broken-off sections of buildings tumbling with real physics at once (everything smaller is particles). Over it, the oldest resting pieces settle first. Lower it if big battles in towns get slow.");
            WdRubble = Config.Bind("Destruction", "MaxRubble", 400,
                "The most settled pieces waiting to be merged into rubble heaps (rubble on the ground is merged into static heaps after a few seconds; this caps what is left lying on buildings). The oldest are cleared first.");
            PhEnabled = Config.Bind("Phoenix", "Enabled", true,
                "Add the sixth unit, the phoenix: a giant bird of prey that fights from the air.");
            PhName = Config.Bind("Phoenix", "Name", "Rodan", "Name shown in the unit list.");
            // Only the exact saved text "Phoenix" is swapped for the current default; other names
            // stay as the user set them.
            if (PhName.Value == "Phoenix") PhName.Value = "Rodan";
            PhBaseUnit = Config.Bind("Phoenix", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside the phoenix so the game has something to target and hit. Its looks do not matter.");
            PhFaction = Config.Bind("Phoenix", "Faction", "Dynasty", "Faction tab the phoenix is added to.");
            PhHealth = Config.Bind("Phoenix", "Health", 7400f, "His hit points (a little less than the leviathan's).");
            PhCost = Config.Bind("Phoenix", "Cost", 16000, "Price in the unit list.");
            PhScale = Config.Bind("Phoenix", "Scale", 1f,
                "Overall size. At 1 he stands about seven metres to the top of his head, with wings some twenty-five metres from tip to tip.");
            PhDamage = Config.Bind("Phoenix", "DamageMultiplier", 1f, "Scales all the damage the phoenix deals.");
            LeEnabled = Config.Bind("Leviathan", "Enabled", true,
                "Add the fifth unit, the leviathan: an armoured land crocodile that fights on all fours or on his hind legs.");
            LeName = Config.Bind("Leviathan", "Name", "Anguirus", "Name shown in the unit list.");
            // Only the exact saved text "Leviathan" is replaced; comparison is case-sensitive, so
            // "leviathan" would be kept.
            if (LeName.Value == "Leviathan") LeName.Value = "Anguirus";
            LeBaseUnit = Config.Bind("Leviathan", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside the leviathan so the game has something to target and hit. Its looks do not matter.");
            LeFaction = Config.Bind("Leviathan", "Faction", "Dynasty", "Faction tab the leviathan is added to.");
            LeHealth = Config.Bind("Leviathan", "Health", 8000f, "His hit points.");
            LeCost = Config.Bind("Leviathan", "Cost", 16000, "Price in the unit list.");
            LeScale = Config.Bind("Leviathan", "Scale", 1f,
                "Overall size. At 1 he is about five metres at the top of his shield on all fours, twice that standing, and over twenty long, tail included.");
            LeDamage = Config.Bind("Leviathan", "DamageMultiplier", 1f, "Scales all the damage the leviathan deals.");
            LeUpright = Config.Bind("Leviathan", "UprightSeconds", 7f, "How long he can stay up on his hind legs before he has to come down.");
            LeUprightCooldown = Config.Bind("Leviathan", "UprightCooldown", 22f, "Seconds before he can stand up again after coming down.");
            LeDeflectCooldown = Config.Bind("Leviathan", "DeflectCooldown", 28f, "Seconds between the times he can get his shield ready for a beam he sees being charged.");
            BeEnabled = Config.Bind("Behemoth", "Enabled", true, "Add the fourth unit, the behemoth.");
            BeName = Config.Bind("Behemoth", "Name", "Godzilla", "Name shown in the unit list.");
            // Only the exact saved text "Behemoth" is replaced by the current default name.
            if (BeName.Value == "Behemoth") BeName.Value = "Godzilla";
            BeBaseUnit = Config.Bind("Behemoth", "BaseUnit", "Squire",
                "Vanilla unit that is hidden inside the behemoth so the game has something to target and hit. Its looks do not matter.");
            BeFaction = Config.Bind("Behemoth", "Faction", "Dynasty", "Faction tab the behemoth is added to.");
            BeHealth = Config.Bind("Behemoth", "Health", 9000f, "His hit points.");
            BeCost = Config.Bind("Behemoth", "Cost", 22000, "Price in the unit list.");
            BeScale = Config.Bind("Behemoth", "Scale", 1f,
                "Overall size. At 1 he stands about eight metres to the tips of his horns, a little shorter than the hydra.");
            BeDamage = Config.Bind("Behemoth", "DamageMultiplier", 1f, "Scales all the damage the behemoth deals.");
            BeRegrow = Config.Bind("Behemoth", "Regeneration", true,
                "He loses arms, legs, his tail, chunks of his body and the quills on his back, and grows them back.");
            BeRegrowCooldown = Config.Bind("Behemoth", "RegrowCooldownSeconds", 7f,
                "Seconds between two limbs (or his tail, or a wound in his body) growing back.");
            BeRise = Config.Bind("Behemoth", "RiseAgain", true,
                "Once a battle, the blow that should kill him does not: he goes down, everything he has lost grows back at once, and he gets up again.");
            BeRayCharge = Config.Bind("Behemoth", "RayChargeSeconds", 45f,
                "How long his ray takes to build at full health. It builds up to 1.8 times faster as he is hurt.");
            BeCinema = Config.Bind("Behemoth", "StareDown", true,
                "The short cinematic (close-ups of both pairs of eyes, then both roar) the first time he and a hydra see each other.");
            // Bound after the behemoth's settings but in the hydra's section, so in the config
            // file it still sits with the other hydra entries.
            HydraBeamCharge = Config.Bind("Hydra", "BreathChargeSeconds", 14f,
                "How long a head takes to charge its storm breath at full health. It charges up to 2.6 times faster as he is hurt.");
            // This must follow the TrueColors binding above. Linear ends up true only when
            // TrueColors is on and Unity is rendering in linear colour space; any exception from
            // either read leaves it false.
            try { MB.Linear = TrueColors.Value && QualitySettings.activeColorSpace == ColorSpace.Linear; }
            catch { MB.Linear = false; }

            // Created before any HookDamage call can patch. Using Guid as the id keeps this
            // plugin's patches grouped under its own identity.
            harmony = new Harmony(Guid);
            // Info.Location is the plugin assembly's path, so audio is set up from the folder the
            // DLL sits in. A failure here only logs a warning.
            try { Sfx.Init(Path.GetDirectoryName(Info.Location)); }
            catch (Exception e) { Log.LogWarning("Audio setup failed: " + e.Message); }
            try
            {
                // Added to the plugin's own GameObject, so the component lives as long as the
                // plugin does; it gets the same DLL folder as the audio setup.
                var km = gameObject.AddComponent<KaijuMusic>();
                km.Setup(this, Path.GetDirectoryName(Info.Location));
            }
            catch (Exception e) { Log.LogWarning("Kaiju soundtrack setup: " + e.Message); }
            // Each helper component has its own try block, so one failing AddComponent does not
            // stop the ones after it.
            try { gameObject.AddComponent<KaijuWounds>(); }
            catch (Exception e) { Log.LogWarning("Kaiju wounds setup: " + e.Message); }
            try { gameObject.AddComponent<Fallen>(); }
            catch (Exception e) { Log.LogWarning("Fallen tracker setup: " + e.Message); }
            try { gameObject.AddComponent<Corrosion>(); }
            catch (Exception e) { Log.LogWarning("Corrosion setup: " + e.Message); }
            // Both components share one try block: if adding MicroOxygen throws, HiveKeeper is
            // never added, and only one warning is logged.
            try { gameObject.AddComponent<MicroOxygen>(); gameObject.AddComponent<HiveKeeper>(); }
            catch (Exception e) { Log.LogWarning("Micro-Oxygen setup: " + e.Message); }
            // Writes a fixed build marker to the log so the running build can be identified from a
            // log file.
            Log.LogInfo("FennoVio source build 2026-12-10 15:10 (KaijuTABS 1.30.1: clash win opens the black hole)");
            // Started last, so every setting and helper component already exists when registration
            // is attempted.
            StartCoroutine(Boot());
        }

        /// <summary>
        /// Registration phase first: it waits 1.5 real seconds, then tries Game.TryRegister once
        /// per second until Game.Registered, a stop signal, or 120 attempts. After that it enters
        /// an endless polling phase. Real-time waits keep both phases running at the same pace
        /// whatever Time.timeScale is set to.
        /// </summary>
        IEnumerator Boot()
        {
            yield return new WaitForSecondsRealtime(1.5f);
            // err keeps the last reason returned by TryRegister so the final error line can report
            // it; it stays "not tried" if the game was already registered.
            int tries = 0;
            string err = "not tried";
            // Bounded at 120 attempts, roughly two minutes at one-second spacing plus the time
            // each call takes.
            while (!Game.Registered && tries < 120)
            {
                tries++;
                // A thrown exception is turned into a string starting with "!" so it can be told
                // apart from an ordinary wait reason.
                try { err = Game.TryRegister(); }
                catch (Exception e) { err = "!" + e; }
                // A null reason or an exception stops the retries at once; only a non-null reason
                // without "!" means "not ready yet, try again". Whether the attempt actually
                // worked is read from Game.Registered below, not from err.
                if (err == null || err.StartsWith("!")) break;
                // Logs on attempts 1, 11, 21 and so on, so a long wait leaves about one line per
                // ten seconds instead of one per second.
                if (tries % 10 == 1) Log.LogInfo("Waiting to add the unit: " + err);
                yield return new WaitForSecondsRealtime(1f);
            }
            // Example: if TryRegister throws on the third attempt, the loop stops and the error
            // line carries "!" followed by the full exception text.
            if (Game.Registered) Log.LogInfo("Kaiju added to the game.");
            else Log.LogError("Could not add the kaiju (" + err + ").");

            // One wait object is created and reused on every pass of the endless loop rather than
            // allocating a new one each time.
            var wait = new WaitForSecondsRealtime(0.3f);
            // Runs for the plugin's whole lifetime, and it also runs when registration failed.
            while (true)
            {
                // Scan and the showdown check each have their own try block, so a failing scan
                // does not skip the showdown check. WarnOnce with separate keys logs only the
                // first failure of each; later failures pass silently.
                try { Game.Scan(); }
                catch (Exception e) { WarnOnce("scan", "Unit scan failed: " + e); }
                try { RoarCinema.Consider(); }
                catch (Exception e) { WarnOnce("showdown", "Showdown: " + e); }
                yield return wait;
            }
        }

        // ---- damage hooks: every unit hands its incoming health damage over
        internal static void WarnOnce(string key, string msg)
        { if (warned.Add(key)) Log.LogWarning(msg); }
        /// <summary>
        /// Never cleared, so a key that has warned once stays silent until the game restarts.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> warned = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Methods are added here before any patch is attempted, so a method whose patching failed
        /// is not tried again on a later call.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<System.Reflection.MethodBase> hooked
            = new System.Collections.Generic.HashSet<System.Reflection.MethodBase>();

        /// <summary>
        /// Finds the damage method for healthType and patches it once. It prefers PrefixFull when
        /// the method has at least three parameters, the second is a Vector3 and the third is a
        /// reference type passed by value. Otherwise, or when that patch fails, it falls back to
        /// PrefixSimple, which only needs the first parameter. Example: TakeDamage(float, Vector3,
        /// SomeClass) gets the full hook, while TakeDamage(float) gets the simple one.
        /// </summary>
        internal static void HookDamage(Type healthType)
        {
            var m = Game.TakeDamageMethod(healthType);
            // No method found: one shared warning, keyed "nodmg", is logged however many health
            // types fail this way.
            if (m == null) { WarnOnce("nodmg", "No TakeDamage method found - parries fall back to health tracking."); return; }
            // A second request for the same method, even from a different health type, does
            // nothing.
            if (!hooked.Add(m)) return;
            var ps = m.GetParameters();
            // The prefixes are looked up by their name strings. Renaming PrefixFull or
            // PrefixSimple without changing these strings breaks the hook.
            if (ps.Length >= 3 && ps[1].ParameterType == typeof(Vector3) && !ps[2].ParameterType.IsValueType && !ps[2].ParameterType.IsByRef
                && TryPatch(m, typeof(Plugin).GetMethod("PrefixFull", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static), "Full damage hook"))
            { DamageHooked = true; return; }
            // Also reached when the full-signature patch threw, so the simple prefix is the
            // fallback in both cases.
            if (TryPatch(m, typeof(Plugin).GetMethod("PrefixSimple", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static), "Simple damage hook"))
            { DamageHooked = true; return; }
            // Both attempts failed: DamageHooked keeps whatever value an earlier successful hook
            // gave it.
            Log.LogWarning("Damage hook unavailable - parries fall back to health tracking.");
        }

        /// <summary>
        /// Applies one prefix and reports success. On failure it tries to remove that prefix again,
        /// so a half-applied patch is not left behind; any error from the removal is swallowed, and
        /// false is returned.
        /// </summary>
        static bool TryPatch(System.Reflection.MethodBase m, System.Reflection.MethodInfo prefix, string what)
        {
            try { harmony.Patch(m, prefix: new HarmonyMethod(prefix)); Log.LogInfo(what + " installed."); return true; }
            catch (Exception e)
            { Log.LogWarning(what + " failed (" + e.Message + ")."); try { harmony.Unpatch(m, prefix); } catch { } return false; }
        }

        /// <summary>
        /// A Harmony prefix that returns void, so the original method always runs afterwards, using
        /// whatever amount is left in __0. It does nothing for an instance that is not a Component,
        /// or when the damage is zero or negative. The hit's position and the third argument are
        /// passed to the handlers as a two-element object array.
        /// </summary>
        static void PrefixFull(object __instance, ref float __0, Vector3 __1, object __2)
        {
            try
            {
                var comp = __instance as Component;
                if (comp == null || __0 <= 0f) return;
                // KaijuStatus gets the first say on every hit; if it brings the amount down to
                // zero or below, no kaiju handler is asked.
                __0 = KaijuStatus.Incoming(comp, __0, new object[] { __1, __2 });
                if (__0 <= 0f) return;
                // The health component's instance id is the key each kaiju type's ByHealth
                // dictionary is indexed by.
                int id = comp.GetInstanceID();
                // Registries are checked in a fixed order, and the first one holding this id
                // decides the final amount and ends the search. Example: 300 incoming, KaijuStatus
                // returns 150, and only Leviathan.ByHealth holds the id, so __0 becomes whatever
                // the leviathan's OnIncomingDamage returns for 150. A null entry is skipped and
                // the search goes on to the next registry.
                Hydra h; if (Hydra.ByHealth.TryGetValue(id, out h) && h != null) { __0 = h.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                Behemoth b; if (Behemoth.ByHealth.TryGetValue(id, out b) && b != null) { __0 = b.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                Leviathan l; if (Leviathan.ByHealth.TryGetValue(id, out l) && l != null) { __0 = l.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                Phoenix p; if (Phoenix.ByHealth.TryGetValue(id, out p) && p != null) { __0 = p.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                Mechanoid mec; if (Mechanoid.ByHealth.TryGetValue(id, out mec) && mec != null) { __0 = mec.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                Orga or_; if (Orga.ByHealth.TryGetValue(id, out or_) && or_ != null) { __0 = or_.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                Gigan gi; if (Gigan.ByHealth.TryGetValue(id, out gi) && gi != null) { __0 = gi.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                Mothra mo; if (Mothra.ByHealth.TryGetValue(id, out mo) && mo != null) { __0 = mo.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                SpaceGodzilla sg; if (SpaceGodzilla.ByHealth.TryGetValue(id, out sg) && sg != null) { __0 = sg.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                Biollante bi; if (Biollante.ByHealth.TryGetValue(id, out bi) && bi != null) { __0 = bi.OnIncomingDamage(__0, new object[] { __1, __2 }); return; }
                // The last registry in the chain, so it needs no return; if no registry holds the
                // id, the amount from KaijuStatus stands.
                Destoroyah de; if (Destoroyah.ByHealth.TryGetValue(id, out de) && de != null) __0 = de.OnIncomingDamage(__0, new object[] { __1, __2 });
            }
            catch (Exception e) { WarnOnce("incoming", "Damage hook error: " + e); }
        }

        /// <summary>
        /// Used for damage methods whose other parameters are unknown. It passes null for args, so
        /// every handler reached this way must cope with a null argument array.
        /// </summary>
        static void PrefixSimple(object __instance, ref float __0) { Incoming(__instance, ref __0, null); }

        /// <summary>
        /// Does the same work as PrefixFull but takes the argument array from its caller; here that
        /// array is always null.
        /// </summary>
        static void Incoming(object instance, ref float damage, object[] args)
        {
            try
            {
                var comp = instance as Component;
                if (comp == null || damage <= 0f) return;
                // KaijuStatus sees the amount first, exactly as in the full prefix, and a result
                // of zero or less stops the chain.
                damage = KaijuStatus.Incoming(comp, damage, args);
                if (damage <= 0f) return;
                int id = comp.GetInstanceID();
                // The registry order matches PrefixFull's, so a component known to more than one
                // registry is handled by the same type whichever hook is installed.
                Hydra h; if (Hydra.ByHealth.TryGetValue(id, out h) && h != null) { damage = h.OnIncomingDamage(damage, args); return; }
                Behemoth b; if (Behemoth.ByHealth.TryGetValue(id, out b) && b != null) { damage = b.OnIncomingDamage(damage, args); return; }
                Leviathan l; if (Leviathan.ByHealth.TryGetValue(id, out l) && l != null) { damage = l.OnIncomingDamage(damage, args); return; }
                Phoenix p; if (Phoenix.ByHealth.TryGetValue(id, out p) && p != null) { damage = p.OnIncomingDamage(damage, args); return; }
                Mechanoid mec; if (Mechanoid.ByHealth.TryGetValue(id, out mec) && mec != null) { damage = mec.OnIncomingDamage(damage, args); return; }
                Orga or_; if (Orga.ByHealth.TryGetValue(id, out or_) && or_ != null) { damage = or_.OnIncomingDamage(damage, args); return; }
                Gigan gi; if (Gigan.ByHealth.TryGetValue(id, out gi) && gi != null) { damage = gi.OnIncomingDamage(damage, args); return; }
                Mothra mo; if (Mothra.ByHealth.TryGetValue(id, out mo) && mo != null) { damage = mo.OnIncomingDamage(damage, args); return; }
                SpaceGodzilla sg; if (SpaceGodzilla.ByHealth.TryGetValue(id, out sg) && sg != null) { damage = sg.OnIncomingDamage(damage, args); return; }
                Biollante bi; if (Biollante.ByHealth.TryGetValue(id, out bi) && bi != null) { damage = bi.OnIncomingDamage(damage, args); return; }
                // With no matching registry, damage stays at the KaijuStatus result and the
                // original method applies that amount.
                Destoroyah de; if (Destoroyah.ByHealth.TryGetValue(id, out de) && de != null) damage = de.OnIncomingDamage(damage, args);
            }
            catch (Exception e) { WarnOnce("incoming", "Damage hook error: " + e); }
        }
    }
}
