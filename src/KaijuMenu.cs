/*
 * Uses Harmony to add a Kaiju faction button to the game's placement faction bars and to track
 * whether a kaiju unit is being drawn. Install finds the bar and placement types by name and
 * attaches postfixes to Spawn, RegisterFactionButton and UnregisterButton on the bar, and to
 * DrawFactionUnit on the placement panel. The register and unregister postfixes set
 * Plugin.KaijuTabRemoved, and BarReady checks it before adding the faction, so a removed tab is
 * not added back while the flag is set. DrawUnit stores the selection and the panel that Visible
 * reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FennoVio {
    internal static class KaijuMenu {
        private static Component panel;
        private static bool selected;

        internal static void Install() {
            Type bar = Reflect.FindType(typeof(Component), new[] { "PlacementFactionBar" });
            Type placement = Reflect.FindType(typeof(Component), new[] { "PlacementUI" });
            // The overload is chosen by its parameter types (Game.tBlueprint, bool). This hook is
            // attached even when the bar type is not found, because only the three bar hooks need
            // it.
            if (placement != null) Hook(placement.GetMethod("DrawFactionUnit", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[]{Game.tBlueprint, typeof(bool)}, null), "DrawUnit");
            if (bar == null) return;
            Hook(bar.GetMethod("Spawn", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "BarReady");
            Hook(bar.GetMethod("UnregisterButton", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public), "BarRemoved");
            Hook(bar.GetMethod("RegisterFactionButton", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public), "BarAdded");
            // Bars that already exist ran Spawn before the postfix was attached, so each one is
            // passed to BarReady directly.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(bar)) BarReady((Component)o);
        }

        private static void Hook(MethodInfo method, string handler) {
            if (method == null) { Plugin.WarnOnce(handler, "Missing placement UI method for " + handler); return; }
            // Each handler is attached as a postfix and looked up by name among this class's
            // private static methods. Harmony fills __instance with the patched object and __0
            // with the first argument. A failure is only reported through Plugin.WarnOnce, keyed
            // by the handler name.
            try { Plugin.harmony.Patch(method, null, new HarmonyMethod(typeof(KaijuMenu).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static))); }
            catch (Exception e) { Plugin.WarnOnce(handler, e.Message); }
        }

        /// <summary>
        /// Compares by reference: a button counts as kaiju only when its GetFaction result is the
        /// same object as Game.kaijuFaction. A null button never counts.
        /// </summary>
        private static bool IsKaiju(object button) { return button != null && Reflect.Call(button, "GetFaction", new object[0]) == (object)Game.kaijuFaction; }

        private static void BarReady(object __instance) {
            if (Game.kaijuFaction == null || Plugin.KaijuTabRemoved.Value) return;
            try {
                if (!(Reflect.Get(__instance, new[] { "factionButtons" }) is System.Collections.IList)) return;
                object placed = Reflect.Call(__instance, "IsFactionOnBar", new object[] { Game.kaijuFaction });
                // Only a returned true skips the add. A null or non-bool result from
                // IsFactionOnBar goes on to AddFactionShard.
                if (placed is bool && (bool)placed) return;
                Behaviour widget = __instance as Behaviour;
                // Inactive bars are skipped, but a bar that is not a Behaviour still gets the
                // faction.
                if (widget != null && !widget.isActiveAndEnabled) return;
                Reflect.Call(__instance, "AddFactionShard", new object[] { Game.kaijuFaction });
            }
            catch (Exception e) { Plugin.WarnOnce("kaijuTab", "Could not add the Kaiju faction to the bar: " + e.Message); }
        }

        /// <summary>
        /// Stores whether the kaiju button was taken off the bar, and BarReady reads this flag on
        /// the next Spawn.
        /// </summary>
        private static void BarRemoved(object __0) { if (IsKaiju(__0)) Plugin.KaijuTabRemoved.Value = true; }
        private static void BarAdded(object __0) { if (IsKaiju(__0)) Plugin.KaijuTabRemoved.Value = false; }

        private static void DrawUnit(object __instance, object __0) {
            // True only when the drawn blueprint is the same object as one of these eleven Game
            // fields; drawing any other blueprint clears the flag.
            selected = __0 == (object)Game.BeBlueprint || __0 == (object)Game.LeBlueprint || __0 == (object)Game.PhBlueprint || __0 == (object)Game.HydraBlueprint || __0 == (object)Game.MeBlueprint || __0 == (object)Game.OrBlueprint || __0 == (object)Game.GiBlueprint || __0 == (object)Game.MoBlueprint || __0 == (object)Game.SgBlueprint || __0 == (object)Game.BiBlueprint || __0 == (object)Game.DeBlueprint;
            // Uses the unitLayoutGroup component when it is one, and otherwise the placement
            // object itself; Visible then checks that object's activeInHierarchy.
            panel = (Reflect.Get(__instance, new[] { "unitLayoutGroup" }) as Component) ?? __instance as Component;
        }

        // Shown while a kaiju blueprint is highlighted and no battle is running.
        internal static bool Visible { get { return selected && panel != null && panel.gameObject.activeInHierarchy && !Game.BattleRunning; } }
    }
}
