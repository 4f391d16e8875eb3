/*
 * Builds the faction that every kaiju unit joins by copying a loaded faction asset through
 * reflection, giving the copy its own ID, name, icon and an empty unit list, and entering it in
 * the faction table, the asset loader table and the hotbar list. TryRegister calls this before any
 * unit is added, and the result is kept in kaijuFaction so later calls return at once. KaijuId
 * derives the new ID from the source's ID, with GenerateNewID and MakeId as fallbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FennoVio
{
    // Creates the Kaiju faction once: a copy of an existing faction with its own
    // ID, name and icon and an empty unit list, registered in the databases.
    internal static partial class Game
    {
        private static bool PrepareKaijuFaction(object full, object database)
        {
            if (kaijuFaction != null) return true;
            if (tFaction == null) return false;
            IDictionary factions = FindDict(database, tFaction, "m_factions");
            if (factions == null || factions.Count == 0) return false;

            UnityEngine.Object source = null, existing = null;
            // An asset already named TAE_Kaiju is reused instead of building a second one.
            // Otherwise the source is the first non-null faction, replaced by any later one whose
            // name contains Asia, so the last such match wins.
            foreach (UnityEngine.Object f in factions.Values)
            {
                if (f == null) continue;
                if (f.name == "TAE_Kaiju") { existing = f; break; }
                if (source == null || Has(f.name, "Asia")) source = f;
            }
            if (existing != null) { kaijuFaction = existing; return true; }
            if (source == null) return false;

            // Every return false below leaves kaijuFaction unset, so the finally block destroys
            // this copy; once kaijuFaction holds it, the copy is kept.
            var fresh = UnityEngine.Object.Instantiate(source);
            try
            {
                object oldEntity = Reflect.Get(fresh, "Entity");
                // The copy needs its own entity object; if it is the same reference as the
                // source's, renaming it would rename the source faction too.
                if (oldEntity == null || oldEntity == Reflect.Get(source, "Entity")) return false;
                object oldId = Reflect.Get(oldEntity, "GUID");
                object newId = KaijuId(oldId);
                if (newId == null || !Reflect.Set(oldEntity, newId, "GUID", "m_GUID"))
                {
                    Reflect.Call(oldEntity, "GenerateNewID");
                    newId = Reflect.Get(oldEntity, "GUID");
                    if (newId == null || object.Equals(oldId, newId))
                    {
                        newId = MakeId(oldId?.GetType());
                        if (newId == null || !Reflect.Set(oldEntity, newId, "GUID", "m_GUID")) return false;
                    }
                }
                if (factions.Contains(newId) || !Reflect.Set(oldEntity, "Kaiju", "Name", "m_name"))
                {
                    return false;
                }
                var icon = Icon.MakeBeast();
                if (!Reflect.Set(oldEntity, icon, "SpriteIcon", "m_spriteIcon", "m_sprite"))
                    Reflect.Call(oldEntity, "SetSpriteIcon", icon);
                // A struct entity comes back boxed, so the ID, name and icon edits live only in
                // that box until it is written back here.
                if (oldEntity.GetType().IsValueType) Reflect.Set(fresh, oldEntity, "Entity", "m_entity");
                object unitsValue = Reflect.Get(fresh, "Units", "m_units");
                IList units = unitsValue as IList;
                if (units == null) return false;
                Array unitsArray = unitsValue as Array;
                if (unitsArray != null)
                {
                    if (!Reflect.Set(fresh, Array.CreateInstance(unitsArray.GetType().GetElementType(), 0),
                        "Units", "m_units")) return false;
                }
                else
                {
                    // Clearing a list shared with the source would empty the source faction's unit
                    // list.
                    if (unitsValue == Reflect.Get(source, "Units", "m_units")) return false;
                    units.Clear();
                }
                fresh.name = "TAE_Kaiju";
                fresh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                object loader = Reflect.Get(full, "AssetLoader") ?? Reflect.GetByTypeName(full, "AssetLoader");
                if (Reflect.Get(loader, "m_nonStreamableAssets") is IDictionary asl)
                    asl[newId] = fresh;
                factions[newId] = fresh;
                kaijuFaction = fresh;
                // Also list the faction among the default hotbar factions.
                if (Reflect.Get(database, "m_defaultHotbarFactionIds") is IList hot && !hot.Contains(newId))
                    hot.Add(newId);
                KaijuMenu.Install();
                return true;
            }
            finally { if (kaijuFaction != fresh) UnityEngine.Object.Destroy(fresh); }
        }

        private static object KaijuId(object like)
        {
            if (like == null) return null;
            try
            {
                Type t = like.GetType();
                FieldInfo id = t.GetField("m_ID",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (id == null || id.FieldType != typeof(int)) return null;
                object other = Activator.CreateInstance(t);
                foreach (FieldInfo f in t.GetFields(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    f.SetValue(other, f.GetValue(like));
                // Every other field is copied from the source ID and only the int m_ID is replaced
                // by a fixed value, so the same source ID always yields the same faction ID. If
                // the source already held that value, the copy equals it and null is returned.
                id.SetValue(other, 0x4B41494A);
                return object.Equals(other, like) ? null : other;
            }
            catch { return null; }
        }
    }
}
