using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace FennoVio {
    /// <summary>
    /// One head of the hydra and its state. Timers at -1 mean idle; positive means running.
    /// </summary>
    internal class HyHead {
        public int index;
        public bool alive = true;
        public float grow = 1f;          // 0 bare stump .. 1 full head
        public float regrowAt = -1f;     // >=0: detached, crawling home, rebuilding on arrival
        // While a head is rebuilding it gives up its bite, so a player who
        // strikes down the heads that are still here, the ones still biting,
        // gets to work on the ones that cannot answer instead of throwing
        // their shots into the bit of the row that is about to come back up.
        public bool busy;
        public float busyK;              // 0..1, eased so the stop and the restart are not a switch
        public float hp;
        public float max;
        public float charge;             // ramps up while it holds the listen pose
        public float primeT = -1f;       // >0: holding the pose; aiming begins when it runs out
        public float beamT = -1f;        // >0: the beam is on and following the target
        public float zapT;
        public float hurtT;
        /// <summary>
        /// -100 marks a head that has never been struck.
        /// </summary>
        public float hurtAt = -100f;     // when it was last struck (the bar's flash)
        public float jaw;
        public float jawWant;
        public float phase;
        public float poise = 1f;         // 0..1, 0 staggers
        public float evadeAt;
        public float biteAt;
        public bool big;
        public bool placed;
        public bool growing;
        public bool gripped;
        public bool solo;                // following a lone creature rather than the body
        public Vector3 pos;
        public Vector3 aim;
        public Vector3 look;
        public Vector3 basePos;          // its station on the body
        public Vector3 beamAt;
        public Vector3 vel;              // what it is doing, for the ones holding it
        public UnitRef beamTarget;
        public UnitRef coil;             // being held in a spinning wrap it will not leave until this lets go
        public UnitRef latch;            // held against the body rather than in flight
        public Vector3 latchAt;
        public float latchK;
        public bool latchOn;
        public Vector3 latchN = Vector3.up;
        public HyBolt bolt;
        public Renderer barBg, barFill, barCharge, barPoise;
        /// <summary>
        /// Read-only reference; emptied, never swapped.
        /// </summary>
        public readonly List<UnitRef> held = new List<UnitRef>();
        public Vector3 dir = Vector3.forward;
    }
}
