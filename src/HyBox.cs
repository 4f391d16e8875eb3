/*
 * Passes each collision to owner.NoteHit, tagged with this part's index, and drops it while no
 * owner is set.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace FennoVio
{
    internal class HyBox : MonoBehaviour {
        public IKaiju owner;
        public int part;
        private void OnCollisionEnter(Collision c) { if (owner != null) owner.NoteHit(part, c); }
    }
}
