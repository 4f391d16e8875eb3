/*
 * Adds the kaiju units to the game's content database at run time and gives each spawned kaiju its
 * behaviour component. TryRegister resolves the game types, finds the unit dictionary, prepares
 * the Kaiju faction and then calls AddUnit once per enabled kaiju, keeping each resulting
 * blueprint in a static field. Scan runs repeatedly: it refreshes the UnitRef tables from the live
 * units and passes each unit to Decide, which compares its blueprint with the stored ones or their
 * asset names and attaches the matching component. BattleRunning and Phase ask the game's state
 * manager and fall back to unit movement when it cannot be read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FennoVio
{
    // Everything that touches the game's classes goes through reflection, so this
    // keeps working when Landfall changes those classes, and this DLL never needs
    // a reference to Assembly-CSharp at compile time. Every method fails soft.
    internal static partial class Game
    {
        /// <summary>
        /// Blueprint asset names; Decide matches a unit's blueprint by StartsWith on these as well
        /// as by reference, so a name with a suffix still matches.
        /// </summary>
        public const string HydraBpName = "TAE_Hydra";
        public const string BeBpName = "TAE_Behemoth";
        public const string LeBpName = "TAE_Leviathan";
        public const string PhBpName = "TAE_Phoenix";
        public const string MeBpName = "TAE_Mechanoid";
        public const string OrBpName = "TAE_Orga";
        public const string GiBpName = "TAE_Gigan";
        public const string MoBpName = "TAE_Mothra";
        public const string SgBpName = "TAE_SpaceGodzilla";
        public const string BiBpName = "TAE_Biollante";
        public const string DeBpName = "TAE_Destoroyah";

        /// <summary>
        /// Resolved by InitTypes and null until found; later code tests tUnit and tFaction for null
        /// before use.
        /// </summary>
        public static Type tUnit, tBlueprint, tFaction, tData, tHealth;
        public static UnityEngine.Object MyBlueprint;
        public static UnityEngine.Object FistBlueprint;
        public static UnityEngine.Object HydraBlueprint;
        public static UnityEngine.Object BeBlueprint;
        public static UnityEngine.Object LeBlueprint;
        public static UnityEngine.Object PhBlueprint;
        public static UnityEngine.Object MeBlueprint;
        public static UnityEngine.Object OrBlueprint;
        public static UnityEngine.Object GiBlueprint;
        public static UnityEngine.Object MoBlueprint;
        public static UnityEngine.Object SgBlueprint;
        public static UnityEngine.Object BiBlueprint;
        public static UnityEngine.Object DeBlueprint;
        /// <summary>
        /// Set once the database and faction are ready, before any unit is added, and not reset
        /// when a single unit fails.
        /// </summary>
        public static bool Registered;
        public static string FallbackHost = "";

        /// <summary>
        /// Rebuilt from byId by each Scan; Lookup also appends new refs between scans.
        /// </summary>
        public static readonly List<UnitRef> Units = new List<UnitRef>();
        /// <summary>
        /// Keyed by the unit component's instance ID.
        /// </summary>
        private static readonly Dictionary<int, UnitRef> byId = new Dictionary<int, UnitRef>();
        /// <summary>
        /// Keyed by collider instance ID; a null value records a collider that belongs to no unit,
        /// so it is not searched again.
        /// </summary>
        private static readonly Dictionary<int, UnitRef> byCollider = new Dictionary<int, UnitRef>();
        /// <summary>
        /// Holds null too, so types with no usable TakeDamage are not searched again.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> dmgMethods = new Dictionary<Type, MethodInfo>();
        /// <summary>
        /// Reused buffer so byId is not modified while being enumerated.
        /// </summary>
        private static readonly List<int> stale = new List<int>();
        /// <summary>
        /// Scan generation; an entry whose stamp differs after a scan was not found and is dropped.
        /// </summary>
        private static int stamp;
        private static bool anyMoved;
        /// <summary>
        /// Starts at -1 so the first read of BattleRunning always queries.
        /// </summary>
        private static int cachedFrame = -1;
        private static bool cachedRunning;
        private static Type tGsm;
        private static object gsm;
        /// <summary>
        /// Once true, QueryState returns -1 for the rest of the session.
        /// </summary>
        private static bool gsmFailed;
        /// <summary>
        /// Throttles the search for the state manager to once per second of unscaled time.
        /// </summary>
        private static float gsmNextTry;

        // ------------------------------------------------------------ registration

        private static bool InitTypes()
        {
            // Each type is looked up only while still null, so later calls retry only the missing
            // ones. Success needs only the unit and blueprint types; the faction, data and health
            // types are optional.
            if (tUnit == null) tUnit = Reflect.FindType(typeof(MonoBehaviour), "Landfall.TABS.Unit", "Unit");
            if (tBlueprint == null) tBlueprint = Reflect.FindType(typeof(ScriptableObject), "Landfall.TABS.UnitBlueprint", "UnitBlueprint");
            if (tFaction == null) tFaction = Reflect.FindType(typeof(ScriptableObject), "Landfall.TABS.Faction", "Faction");
            if (tData == null) tData = Reflect.FindType(typeof(MonoBehaviour), "Landfall.TABS.DataHandler", "DataHandler");
            if (tHealth == null) tHealth = Reflect.FindType(typeof(MonoBehaviour), "Landfall.TABS.HealthHandler", "HealthHandler");
            return tUnit != null && tBlueprint != null;
        }

        private static string EntityName(object owner)
        {
            object entity = Reflect.Get(owner, "Entity");
            if (entity == null) return null;
            return Reflect.Get(entity, "Name") as string;
        }

        private static bool Has(string s, string want)
        {
            // Case-insensitive substring test; false when either string is null or empty.
            return !string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(want)
                && s.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Exact name wins, then a name that merely contains the wanted word.
        // Shorter names lose, which keeps the size classes apart.
        private static int Score(string name, string want)
        {
            // Lower scores win. For want Squire: Squire gives 0, Squires gives 10 + 7 = 17,
            // SquireBig gives 10 + 9 = 19, so the shorter containing name beats the longer one.
            if (string.IsNullOrEmpty(name)) return int.MaxValue;
            if (string.Equals(name, want, StringComparison.OrdinalIgnoreCase)) return 0;
            if (Has(name, want)) return 10 + name.Length;
            return int.MaxValue;
        }

        // The list is looked up by name first. Field names have changed between
        // versions, so this also falls back to scanning the fields.
        private static IDictionary FindDict(object owner, Type valueType, string preferred)
        {
            IDictionary d = Reflect.Get(owner, preferred) as IDictionary;
            if (d != null) return d;
            // The fallback takes the first field whose generic type has exactly two arguments with
            // the second equal to valueType, so a dictionary keyed by ID with blueprint values
            // qualifies; a subclass or base value type does not.
            foreach (FieldInfo f in Reflect.Fields(owner.GetType()))
            {
                if (!f.FieldType.IsGenericType) continue;
                Type[] a = f.FieldType.GetGenericArguments();
                if (a.Length != 2 || a[1] != valueType) continue;
                d = f.GetValue(owner) as IDictionary;
                if (d != null) return d;
            }
            return null;
        }

        // A brand new ID has to differ from the unit it is copied from, or the asset
        // loader and the editor tree treat the two as the same unit.
        private static object MakeId(Type idType)
        {
            // A null type yields null, and so does any exception, which callers treat as no ID.
            if (idType == null) return null;
            try
            {
                foreach (MethodInfo m in idType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    // The first static parameterless method returning the ID type is taken as a
                    // factory; IsSpecialName skips property getters and operators.
                    if (m.ReturnType == idType && m.GetParameters().Length == 0 && !m.IsSpecialName)
                        return m.Invoke(null, null);
                }
                object id = Activator.CreateInstance(idType);
                var r = new System.Random();
                foreach (FieldInfo f in idType.GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Without a factory every int field gets a random value from 100000000 up to
                    // int.MaxValue minus one, since Next excludes its upper bound; other fields
                    // keep their defaults.
                    if (f.FieldType == typeof(int)) f.SetValue(id, r.Next(100000000, int.MaxValue));
                }
                return id;
            }
            catch { return null; }
        }

        private static void ClearArray(object owner, string name)
        {
            try
            {
                Array old = Reflect.Get(owner, name) as Array;
                // Missing or already empty arrays are left as they are; any error is swallowed.
                if (old == null || old.Length == 0) return;
                Reflect.Set(owner, Array.CreateInstance(old.GetType().GetElementType(), 0), name);
            }
            catch { }
        }

        private static bool AppendUnit(UnityEngine.Object faction, UnityEngine.Object bp)
        {
            object list = Reflect.Get(faction, "Units", "m_units");
            Array arr = list as Array;
            if (arr != null)
            {
                // Arrays cannot grow, so a new one is built and written back: three units become
                // an array of four with bp at index 3.
                Array bigger = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length + 1);
                Array.Copy(arr, bigger, arr.Length);
                bigger.SetValue(bp, arr.Length);
                return Reflect.Set(faction, bigger, "Units", "m_units");
            }
            IList il = list as IList;
            // A list is extended in place; any other value returns false.
            if (il != null) { il.Add(bp); return true; }
            return false;
        }

        // Returns null on success, otherwise the reason it did not happen. Safe to
        // call several times.
        public static string TryRegister()
        {
            // Each failure returns a reason instead of throwing, so the caller can call again
            // later.
            if (!InitTypes())
            {
                Reflect.ResetTypeScan();
                return "game code not loaded yet";
            }

            Type tDb = Reflect.FindType(null,
                "Landfall.TABS.ContentDatabase", "ContentDatabase");
            if (tDb == null)
            {
                Reflect.ResetTypeScan();
                return "content database type not found";
            }
            object full = Reflect.CallStatic(tDb, "Instance");
            if (full == null) return "content database not ready";

            // Falls back to the top-level database itself when no nested one is found.
            object lf = Reflect.Get(full, "LandfallContentDatabase");
            if (lf == null) lf = Reflect.GetByTypeName(full, "LandfallContentDatabase");
            if (lf == null) lf = full;

            IDictionary units = FindDict(lf, tBlueprint, "m_unitBlueprints");
            // An empty dictionary counts as not loaded yet.
            if (units == null || units.Count == 0) return "unit list not loaded yet";
            // Must run before the units, because AddUnit appends every Kaiju unit to kaijuFaction.
            if (!PrepareKaijuFaction(full, lf)) return "Kaiju faction database not ready";

            Registered = true;

            // Each kaiju follows the same steps: wanted bodies in order are the configured base,
            // four fixed names, then the global base; exceptions are caught per unit so one
            // failure leaves the rest untouched. The hydra's health is three times the head health
            // floored at 100, so 50 gives 300 and 400 gives 1200.
            if (Plugin.HydraEnabled.Value)
            {
                UnityEngine.Object hydra = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.HydraBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        HydraBpName, Plugin.HydraName.Value,
                        3f * Mathf.Max(100f, Plugin.HydraHeadHealth.Value), Plugin.HydraCost.Value,
                        "Kaiju", false, out hydra);
                }
                catch (Exception ex) { why = ex.Message; }

                // Success means AddUnit returned no reason and produced a blueprint; the size and
                // mass changes are set afterwards and their failures ignored.
                if (why == null && hydra != null)
                {
                    HydraBlueprint = hydra;
                    // Real size up.
                    try { Reflect.Set(hydra, 2.2f, "sizeMultiplier"); Reflect.Set(hydra, 6f, "massMultiplier"); }
                    catch { }
                    // Logged only once it really exists, so the log never claims success
                    // for a unit that never spawns.
                    Plugin.Log.LogInfo("Unit '" + Plugin.HydraName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add the hydra (" + why + "). The other units are not affected.");
            }

            // Health here is the configured value floored at 100, so 40 becomes 100; the same rule
            // holds for every kaiju after the hydra.
            if (Plugin.BeEnabled.Value)
            {
                UnityEngine.Object beast = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.BeBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        BeBpName, Plugin.BeName.Value,
                        Mathf.Max(100f, Plugin.BeHealth.Value), Plugin.BeCost.Value,
                        "Kaiju", false, out beast);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && beast != null)
                {
                    BeBlueprint = beast;
                    try { Reflect.Set(beast, 2.2f, "sizeMultiplier"); Reflect.Set(beast, 6f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.BeName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add the behemoth (" + why + "). The other units are not affected.");
            }

            if (Plugin.LeEnabled.Value)
            {
                UnityEngine.Object levi = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.LeBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        LeBpName, Plugin.LeName.Value,
                        Mathf.Max(100f, Plugin.LeHealth.Value), Plugin.LeCost.Value,
                        "Kaiju", false, out levi);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && levi != null)
                {
                    LeBlueprint = levi;
                    try { Reflect.Set(levi, 2.2f, "sizeMultiplier"); Reflect.Set(levi, 6f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.LeName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add the leviathan (" + why + "). The other units are not affected.");
            }

            if (Plugin.PhEnabled.Value)
            {
                UnityEngine.Object phoenix = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.PhBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        PhBpName, Plugin.PhName.Value,
                        Mathf.Max(100f, Plugin.PhHealth.Value), Plugin.PhCost.Value,
                        "Kaiju", false, out phoenix);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && phoenix != null)
                {
                    PhBlueprint = phoenix;
                    // The phoenix gets a smaller 1.8 size and 4 mass instead of the 2.2 and 6 used
                    // by most kaiju.
                    try { Reflect.Set(phoenix, 1.8f, "sizeMultiplier"); Reflect.Set(phoenix, 4f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.PhName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add the phoenix (" + why + "). The other units are not affected.");
            }

            if (Plugin.MeEnabled.Value)
            {
                UnityEngine.Object mech = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.MeBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        MeBpName, Plugin.MeName.Value,
                        Mathf.Max(100f, Plugin.MeHealth.Value), Plugin.MeCost.Value,
                        "Kaiju", false, out mech);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && mech != null)
                {
                    MeBlueprint = mech;
                    try { Reflect.Set(mech, 2.2f, "sizeMultiplier"); Reflect.Set(mech, 6f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.MeName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add the mechanoid (" + why + "). The other units are not affected.");
            }

            if (Plugin.OrEnabled.Value)
            {
                UnityEngine.Object orga = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.OrBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        OrBpName, Plugin.OrName.Value,
                        Mathf.Max(100f, Plugin.OrHealth.Value), Plugin.OrCost.Value,
                        "Kaiju", false, out orga);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && orga != null)
                {
                    OrBlueprint = orga;
                    try { Reflect.Set(orga, 2.2f, "sizeMultiplier"); Reflect.Set(orga, 6f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.OrName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add Orga (" + why + "). The other units are not affected.");
            }

            if (Plugin.GiEnabled.Value)
            {
                UnityEngine.Object gigan = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.GiBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        GiBpName, Plugin.GiName.Value,
                        Mathf.Max(100f, Plugin.GiHealth.Value), Plugin.GiCost.Value,
                        "Kaiju", false, out gigan);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && gigan != null)
                {
                    GiBlueprint = gigan;
                    try { Reflect.Set(gigan, 2.2f, "sizeMultiplier"); Reflect.Set(gigan, 6f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.GiName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add Gigan (" + why + "). The other units are not affected.");
            }

            if (Plugin.MoEnabled.Value)
            {
                UnityEngine.Object mothra = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.MoBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        MoBpName, Plugin.MoName.Value,
                        Mathf.Max(100f, Plugin.MoHealth.Value), Plugin.MoCost.Value,
                        "Kaiju", false, out mothra);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && mothra != null)
                {
                    MoBlueprint = mothra;
                    // Mothra shares the phoenix's 1.8 size and 4 mass.
                    try { Reflect.Set(mothra, 1.8f, "sizeMultiplier"); Reflect.Set(mothra, 4f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.MoName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add Mothra (" + why + "). The other units are not affected.");
            }

            if (Plugin.SgEnabled.Value)
            {
                UnityEngine.Object sgod = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.SgBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        SgBpName, Plugin.SgName.Value,
                        Mathf.Max(100f, Plugin.SgHealth.Value), Plugin.SgCost.Value,
                        "Kaiju", false, out sgod);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && sgod != null)
                {
                    SgBlueprint = sgod;
                    try { Reflect.Set(sgod, 2.2f, "sizeMultiplier"); Reflect.Set(sgod, 6f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.SgName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add SpaceGodzilla (" + why + "). The other units are not affected.");
            }

            if (Plugin.BiEnabled.Value)
            {
                UnityEngine.Object bio = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.BiBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        BiBpName, Plugin.BiName.Value,
                        Mathf.Max(100f, Plugin.BiHealth.Value), Plugin.BiCost.Value,
                        "Kaiju", false, out bio);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && bio != null)
                {
                    BiBlueprint = bio;
                    try { Reflect.Set(bio, 2.2f, "sizeMultiplier"); Reflect.Set(bio, 6f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.BiName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add Biollante (" + why + "). The other units are not affected.");
            }

            if (Plugin.DeEnabled.Value)
            {
                UnityEngine.Object dest = null;
                string why = null;
                try
                {
                    why = AddUnit(full, lf, units,
                        new[] { Plugin.DeBaseUnit.Value, "Squire", "Halfling", "Clubber",
                                Plugin.BaseUnit.Value, "Samurai" },
                        DeBpName, Plugin.DeName.Value,
                        Mathf.Max(100f, Plugin.DeHealth.Value), Plugin.DeCost.Value,
                        "Kaiju", false, out dest);
                }
                catch (Exception ex) { why = ex.Message; }

                if (why == null && dest != null)
                {
                    DeBlueprint = dest;
                    try { Reflect.Set(dest, 2.2f, "sizeMultiplier"); Reflect.Set(dest, 6f, "massMultiplier"); }
                    catch { }
                    Plugin.Log.LogInfo("Unit '" + Plugin.DeName.Value + "' added to the game.");
                }
                else Plugin.Log.LogWarning(
                    "Could not add Destoroyah (" + why + "). The other units are not affected.");
            }

            // Reached even when some or all units failed; those failures are only logged.
            return null;
        }

        // Copies the body of an existing unit, gives the copy a new identity, and adds
        // it to the unit list. Faction membership is a separate step so an existing
        // blueprint never has its own list edited.
        private static string AddUnit(object fullDb, object lfDb, IDictionary unitDict,
            string[] wants, string bpName, string shown, float health, int cost,
            string factionName, bool fist, out UnityEngine.Object result)
        {
            // result stays null on every failing path, which the callers read as failure.
            result = null;
            UnityEngine.Object source = null;

            // Pick the best match for each wanted name, not merely the first name that matches.
            foreach (string want in wants)
            {
                // Empty wants are skipped. The loop stops after the first want that matched
                // anything, and ties keep the earlier blueprint because the test is strictly less.
                if (string.IsNullOrEmpty(want)) continue;
                int best = int.MaxValue;
                foreach (object v in unitDict.Values)
                {
                    UnityEngine.Object c = v as UnityEngine.Object;
                    if (c == null) continue;
                    // A blueprint scores by the better of its asset name and its entity name.
                    int s = Math.Min(Score(c.name, want), Score(EntityName(c), want));
                    if (s < best) { best = s; source = c; }
                }
                if (source != null) break;
            }
            if (source == null)
            {
                // With no match for any want, the first non-null blueprint in the dictionary is
                // used.
                foreach (object v in unitDict.Values)
                { source = v as UnityEngine.Object; if (source != null) break; }
            }
            if (source == null) return "!no unit blueprint to copy";
            Plugin.Log.LogInfo("'" + shown + "' borrows the body of '" + source.name + "'.");

            // The name is set for Decide's name test, and the hide flag keeps the copy loaded
            // though no scene refers to it.
            UnityEngine.Object copy = UnityEngine.Object.Instantiate(source);
            copy.name = bpName;
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;

            object entity = Reflect.Get(copy, "Entity");
            if (entity == null) entity = Reflect.GetByTypeName(copy, "DatabaseEntity");
            if (entity == null) { UnityEngine.Object.Destroy(copy); return "!blueprint has no Entity"; }
            // A shared reference entity would carry every edit below into the original; a struct
            // entity is a separate copy, so the test is skipped for it.
            if (!entity.GetType().IsValueType && entity == Reflect.Get(source, "Entity"))
            { UnityEngine.Object.Destroy(copy); return "!blueprint identity is shared with the original, refusing to edit it"; }

            object oldId = Reflect.Get(entity, "GUID");
            // GenerateNewID is tried first; if the GUID is null or unchanged, MakeId supplies one,
            // and if it still equals the old one the copy is destroyed.
            try { Reflect.Call(entity, "GenerateNewID"); } catch { }
            object newId = Reflect.Get(entity, "GUID");
            if (newId == null || newId.Equals(oldId))
            {
                object made = MakeId(oldId != null ? oldId.GetType() : null);
                if (made != null) { Reflect.Set(entity, made, "GUID", "m_GUID"); newId = Reflect.Get(entity, "GUID"); }
            }
            if (newId == null || newId.Equals(oldId))
            { UnityEngine.Object.Destroy(copy); return "!could not create a new unit ID"; }

            Reflect.Set(entity, shown, "Name", "m_name");
            // Own icon for every unit, so each can be told apart in the placement
            // menu. If this fails the unit still works with the copied icon.
            try
            {
                // Chosen by blueprint name; a name outside the list gets the moon icon when fist
                // is set and the default icon otherwise.
                Sprite icon = bpName == HydraBpName ? Icon.MakeHydra()
                            : bpName == BeBpName ? Icon.MakeBeast()
                            : bpName == LeBpName ? Icon.MakeLevi()
                            : bpName == PhBpName ? Icon.MakePhoenix()
                            : bpName == MeBpName ? Icon.MakeMech()
                            : bpName == OrBpName ? Icon.MakeOrga()
                            : bpName == GiBpName ? Icon.MakeGigan()
                            : bpName == MoBpName ? Icon.MakeMothra()
                            : bpName == SgBpName ? Icon.MakeSpaceGodzilla()
                            : bpName == BiBpName ? Icon.MakeBiollante()
                            : bpName == DeBpName ? Icon.MakeDestoroyah()
                            : fist ? Icon.MakeMoon() : Icon.Make();
                if (!Reflect.Set(entity, icon, "SpriteIcon", "m_spriteIcon", "m_sprite"))
                    Reflect.Call(entity, "SetSpriteIcon", icon);
            }
            catch { }
            // Must come after the ID, name and icon edits, which changed only the boxed copy of a
            // struct entity.
            if (entity.GetType().IsValueType) Reflect.Set(copy, entity, "Entity");

            Reflect.Set(copy, health, "health");
            Reflect.Set(copy, cost, "forceCost");

            // The copy must not inherit the original's held items or character data.
            ClearArray(copy, "m_props");
            ClearArray(copy, "m_propData");
            // The indexer overwrites any entry with the same key; on failure the copy is
            // destroyed.
            try { unitDict[newId] = copy; }
            catch (Exception ex) { UnityEngine.Object.Destroy(copy); return "!could not add to the unit list: " + ex.Message; }

            // The game builds a second lookup table and prefers it over the dictionary.
            // Without this, saved battles and the editor fail to find our unit.
            object loader = Reflect.Get(fullDb, "AssetLoader");
            if (loader == null) loader = Reflect.GetByTypeName(fullDb, "AssetLoader");
            // A missing loader or table only produces a warning; the unit stays registered.
            if (loader != null)
            {
                IDictionary asl = Reflect.Get(loader, "m_nonStreamableAssets") as IDictionary;
                if (asl != null) { try { asl[newId] = copy; } catch { } }
                else Plugin.Log.LogWarning("Asset loader table not found; the unit may not load from saved battles.");
            }

            if (factionName == "Kaiju")
            {
                // Every call in this file passes Kaiju, so this branch is the one that runs; on a
                // failed append result stays null and the caller logs a warning.
                if (!AppendUnit(kaijuFaction, copy)) return "!could not append " + shown + " to Kaiju";
                result = copy;
                return null;
            }

            UnityEngine.Object faction = null;
            List<UnityEngine.Object> all = new List<UnityEngine.Object>();
            IDictionary fd = tFaction != null ? FindDict(lfDb, tFaction, "m_factions") : null;
            if (fd != null)
                foreach (object v in fd.Values) { UnityEngine.Object fo = v as UnityEngine.Object; if (fo != null) all.Add(fo); }
            // Falls back to every loaded faction object, assets included, when the database yields
            // none.
            if (all.Count == 0 && tFaction != null) all.AddRange(Resources.FindObjectsOfTypeAll(tFaction));

            // A faction name mentioning Dynasty or Asia also accepts either word; otherwise only
            // the name itself is tried.
            foreach (string want in Has(factionName, "Dynasty") || Has(factionName, "Asia")
                ? new[] { factionName, "Dynasty", "Asia" } : new[] { factionName })
            {
                foreach (UnityEngine.Object ob in all)
                {
                    if (Has(ob.name, want) || Has(EntityName(ob), want)) { faction = ob; break; }
                }
                if (faction != null) break;
            }
            if (faction == null)
            {
                foreach (UnityEngine.Object ob in all)
                {
                    // Arrays implement IList, so this finds the source's faction whether units are
                    // stored as an array or a list.
                    IList un = Reflect.Get(ob, "Units") as IList;
                    if (un != null && un.Contains(source)) { faction = ob; break; }
                }
            }
            // Last resort is the first faction; a failed append only warns and the method still
            // reports success.
            if (faction == null && all.Count > 0) faction = all[0];
            if (faction == null || !AppendUnit(faction, copy))
                Plugin.Log.LogWarning("Could not add the unit to a faction tab. It exists, but may not be visible in the list.");
            else Plugin.Log.LogInfo("'" + shown + "' added to faction '" + faction.name + "'.");
            result = copy;
            return null;
        }

        // ------------------------------------------------------------ damage

        // Walks up the chain until a class declares a concrete TakeDamage whose first
        // parameter is a number, and takes the overload with the most parameters.
        public static MethodInfo TakeDamageMethod(Type t)
        {
            MethodInfo cached;
            // Results, null included, are cached per type.
            if (dmgMethods.TryGetValue(t, out cached)) return cached;
            MethodInfo best = null;
            // The walk stops at MonoBehaviour or after the first class that declares a match, so a
            // derived TakeDamage wins over a base one with more parameters. Within one class
            // TakeDamage(float) loses to TakeDamage(float, Vector3).
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && best == null; c = c.BaseType)
            {
                foreach (MethodInfo m in c.GetMethods(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != "TakeDamage" || m.IsAbstract || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    // The first parameter must be exactly float.
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(float)) continue;
                    if (best == null || ps.Length > best.GetParameters().Length) best = m;
                }
            }
            dmgMethods[t] = best;
            return best;
        }

        // ------------------------------------------------------------ tracking

        public static UnitRef Lookup(Component unit)
        {
            if (unit == null) return null;
            int id = unit.GetInstanceID();
            UnitRef r;
            // A new ref gets the current stamp, so it survives until a later Scan fails to find
            // it.
            if (!byId.TryGetValue(id, out r)) { r = new UnitRef(unit); r.stamp = stamp; byId[id] = r; Units.Add(r); }
            return r;
        }

        // Several callers check this for every unit, several times a frame. The
        // answer never changes for a given collider, so it is worth remembering
        // outside the battle too. Bounded, because many callers test the ground
        // and the walls and those are not units.
        public static UnitRef UnitOf(Collider c)
        {
            // Returns null until InitTypes has found the unit type.
            if (c == null || tUnit == null) return null;
            int id = c.GetInstanceID();
            UnitRef r;
            if (byCollider.TryGetValue(id, out r))
            {
                // A cached ref whose unit was destroyed reads as null through Unity's null test.
                if (r == null || r.unit == null) return null;
                return r;
            }
            // Searches the collider's own object and its parents, so a limb collider maps to its
            // unit.
            Component u = c.GetComponentInParent(tUnit);
            r = u != null ? Lookup(u) : null;
            // The whole cache is dropped once it passes 30000 entries.
            if (byCollider.Count > 30000) byCollider.Clear();
            byCollider[id] = r;
            return r;
        }

        private static void Decide(UnitRef r)
        {
            // Each unit is set up at most once.
            if (r.decided) return;
            r.scans++;
            object bp = Reflect.Get(r.unit, "unitBlueprint");
            if (bp == null) bp = Reflect.GetByTypeName(r.unit, "UnitBlueprint");
            // Waits up to 12 scans for the blueprint; if it appears on the fifth, setup goes ahead
            // then, and after the twelfth the unit is marked decided with nothing attached.
            if (bp == null && r.scans < 12) return;
            r.decided = true;
            if (bp == null) return;
            KaijuWorld.Ensure();

            UnityEngine.Object o = bp as UnityEngine.Object;
            string bpName = o != null ? o.name : "";
            // Each branch checks the stored blueprint by reference first, then the name prefix;
            // the prefixes share no start, so at most one branch applies. The GetComponent test
            // keeps a second component from being added.
            if ((HydraBlueprint != null && bp == (object)HydraBlueprint) || bpName.StartsWith(HydraBpName))
            {
                if (r.go.GetComponent<Hydra>() == null) { r.hydra = r.go.AddComponent<Hydra>(); r.hydra.Init(r); }
            }
            else if ((DeBlueprint != null && bp == (object)DeBlueprint) || bpName.StartsWith(DeBpName))
            {
                // Only the Destoroyah component is also stored in r.ext.
                if (r.go.GetComponent<Destoroyah>() == null) { r.dest = r.go.AddComponent<Destoroyah>(); r.ext = r.dest; r.dest.Init(r); }
            }
            else if ((BiBlueprint != null && bp == (object)BiBlueprint) || bpName.StartsWith(BiBpName))
            {
                if (r.go.GetComponent<Biollante>() == null) { r.bio = r.go.AddComponent<Biollante>(); r.bio.Init(r); }
            }
            else if ((SgBlueprint != null && bp == (object)SgBlueprint) || bpName.StartsWith(SgBpName))
            {
                if (r.go.GetComponent<SpaceGodzilla>() == null) { r.sgod = r.go.AddComponent<SpaceGodzilla>(); r.sgod.Init(r); }
            }
            else if ((MoBlueprint != null && bp == (object)MoBlueprint) || bpName.StartsWith(MoBpName))
            {
                if (r.go.GetComponent<Mothra>() == null) { r.mothra = r.go.AddComponent<Mothra>(); r.mothra.Init(r); }
            }
            else if ((GiBlueprint != null && bp == (object)GiBlueprint) || bpName.StartsWith(GiBpName))
            {
                if (r.go.GetComponent<Gigan>() == null) { r.gigan = r.go.AddComponent<Gigan>(); r.gigan.Init(r); }
            }
            else if ((OrBlueprint != null && bp == (object)OrBlueprint) || bpName.StartsWith(OrBpName))
            {
                if (r.go.GetComponent<Orga>() == null) { r.orga = r.go.AddComponent<Orga>(); r.orga.Init(r); }
            }
            else if ((MeBlueprint != null && bp == (object)MeBlueprint) || bpName.StartsWith(MeBpName))
            {
                if (r.go.GetComponent<Mechanoid>() == null) { r.mech = r.go.AddComponent<Mechanoid>(); r.mech.Init(r); }
            }
            else if ((PhBlueprint != null && bp == (object)PhBlueprint) || bpName.StartsWith(PhBpName))
            {
                if (r.go.GetComponent<Phoenix>() == null) { r.phoenix = r.go.AddComponent<Phoenix>(); r.phoenix.Init(r); }
            }
            else if ((LeBlueprint != null && bp == (object)LeBlueprint) || bpName.StartsWith(LeBpName))
            {
                if (r.go.GetComponent<Leviathan>() == null) { r.levi = r.go.AddComponent<Leviathan>(); r.levi.Init(r); }
            }
            else if ((BeBlueprint != null && bp == (object)BeBlueprint) || bpName.StartsWith(BeBpName))
            {
                if (r.go.GetComponent<Behemoth>() == null) { r.beast = r.go.AddComponent<Behemoth>(); r.beast.Init(r); }
            }
        }

        public static void Scan()
        {
            if (!InitTypes()) return;
            // Unity's FindObjectsOfType returns only active objects, so inactive units count as
            // unseen and are dropped.
            stamp++;
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(tUnit))
            {
                Component u = o as Component;
                if (u == null) continue;
                Lookup(u).stamp = stamp;
            }
            stale.Clear();
            foreach (var kv in byId)
                if (kv.Value.stamp != stamp || kv.Value.unit == null) stale.Add(kv.Key);
            foreach (int id in stale) byId.Remove(id);

            Units.Clear();
            bool any = false;
            foreach (var kv in byId)
            {
                UnitRef r = kv.Value;
                Units.Add(r);
                r.RefreshTeam();
                // A unit counts as moved once its center is more than 1.5 units from its first
                // position, since 1.5 squared is 2.25; the flag then stays set.
                if (!r.moved && (r.Center - r.firstPos).sqrMagnitude > 2.25f)
                    r.moved = true;
                if (r.moved && !r.Dead) any = true;
            }
            // True when at least one unit that has moved is still alive; BattleRunning uses it
            // when the game state cannot be read.
            anyMoved = any;
            for (int i = 0; i < Units.Count; i++)
            {
                try { Decide(Units[i]); }
                catch (Exception ex) { Units[i].decided = true; Plugin.WarnOnce("decide", "Could not set up a kaiju: " + ex); }
            }
        }

        // The battle can start after the kaiju spawned, so watching for arrivals
        // always looks like combat. Ask the game whether it is actually running.
        private static int QueryState()
        {
            // Returns -1 for unknown, 0 for placement, 1 for battle.
            if (gsmFailed) return -1;
            try
            {
                if (tGsm == null)
                {
                    tGsm = Reflect.FindType(null,
                        "Landfall.TABS.GameState.GameStateManager", "GameStateManager");
                    // A missing manager type, or any exception below, disables the query for good.
                    if (tGsm == null) { gsmFailed = true; return -1; }
                }

                UnityEngine.Object uo = gsm as UnityEngine.Object;
                // A destroyed Unity object is not a C# null, so the cast to UnityEngine.Object
                // catches it.
                if (gsm == null || (gsm is UnityEngine.Object && uo == null))
                {
                    gsm = null;
                    if (Time.unscaledTime < gsmNextTry) return -1;
                    gsmNextTry = Time.unscaledTime + 1f;
                    if (typeof(UnityEngine.Object).IsAssignableFrom(tGsm))
                        gsm = UnityEngine.Object.FindObjectOfType(tGsm);
                    if (gsm == null)
                    {
                        Type tSl = Reflect.FindType(null,
                            "Landfall.TABS.ServiceLocator", "ServiceLocator");
                        // Falls back to a static generic GetService with no parameters, called
                        // with the manager type.
                        if (tSl != null)
                            foreach (MethodInfo m in tSl.GetMethods(
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                            {
                                if (m.Name != "GetService" || !m.IsGenericMethodDefinition
                                    || m.GetParameters().Length != 0) continue;
                                gsm = m.MakeGenericMethod(tGsm).Invoke(null, null);
                                break;
                            }
                    }
                    if (gsm == null) return -1;
                }

                object state = Reflect.Get(gsm, "GameState");
                if (state == null) return -1;
                string s = state.ToString();
                // Battle is tested first, so a state name containing both words counts as battle;
                // names with neither give -1.
                if (s.IndexOf("Battle", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
                if (s.IndexOf("Placement", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
                return -1;
            }
            catch { gsmFailed = true; return -1; }
        }

        // Cached per frame. A unit would otherwise ask several times every frame.
        public static bool BattleRunning
        {
            get
            {
                if (cachedFrame == Time.frameCount) return cachedRunning;
                cachedFrame = Time.frameCount;
                int q = QueryState();
                // With q = -1 the movement fallback decides, so unknown state and a moving unit
                // read as running.
                cachedRunning = q >= 0 ? q == 1 : anyMoved;
                return cachedRunning;
            }
        }

        // -1 unknown, 0 placement, 1 battle. Uncached.
        public static int Phase { get { return QueryState(); } }

        /// <summary>
        /// Null until PrepareKaijuFaction builds or finds the faction; AddUnit appends every Kaiju
        /// unit to it.
        /// </summary>
        internal static UnityEngine.Object kaijuFaction;
    }
}
