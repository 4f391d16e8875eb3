using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Shared enums and the interfaces other parts of the mod target.

    internal enum BlastKind { Fire, Atomic, Electric, Plasma, Ordnance, Crimson, Frost, Water, Air, Golden }
    internal enum Blow { Crush, Swipe, Blast, Beam, Press }
    internal enum DeForm { Perfect, Flying, Aggregate, Crawl }
    internal enum Element { Steel, Water, Flame, Still, Divine }
    internal enum GroundHit { Drop, Stomp, Fall, Plough, Crash, Sweep, Leap }
    internal enum Harm { Blunt, Fire, Ice }

    // What a giant exposes to the fight.
    internal interface IGiant
    {
        bool Fighting { get; }
        float Hp { get; }
        float MusicMaximum { get; }
        float MusicHealth { get; }
        float Scale { get; }
        float Girth { get; }
        float Room { get; }
        bool Aloft { get; }
        bool FloorDown { get; }
        bool Bleeds { get; }
        bool Machine { get; }
        Vector3 BodyCenter { get; }
        Vector3 GroundPos { get; }
        Vector3 FacePoint { get; }
        Vector3 Facing { get; }
        Transform VisualRoot { get; }
        int Voice { get; }
        void LoseShare(float frac);
        void Bleed(float frac);
        void Mend(float frac);
        void Hinder(float seconds);
        void Freeze(float seconds);
        void Encased(float seconds);
        bool CarryBy();
        void CarryPose(Vector3 at, float rollDeg, float flipDeg);
        void CarryEnd(Vector3 vel, bool down);
        void Knock(Vector3 away);
        bool StaggerBy(Vector3 away);
        void Pushed(Vector3 delta);
        void Cry(Vector3 at, float gain);
    }

    // What a kaiju needs to hurt and find foes.
    internal interface IKaiju
    {
        void Hurt(UnitRef t, float dmg, Vector3 vel);
        /// <summary>
        /// Units in skip are left out of the search.
        /// </summary>
        UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip);
        void NoteHit(int part, Collision c);
    }

    // Something that can dodge a beam by offering a decoy point.
    internal interface IBeamEvader
    {
        bool Evading { get; }
        Vector3 Decoy { get; }
        /// <summary>
        /// The evader is told where the beam comes from and its colour.
        /// </summary>
        void BeamOn(Vector3 from, Color col);
    }

    // One side of a clash between two ultimate casts.
    internal interface IClashRole
    {
        float ClashWeight { get; }
        float ClashReach { get; }
        /// <summary>
        /// front is the meeting point of the two casts. This runs on each clash step.
        /// </summary>
        void ClashTick(UltCast me, UltCast foe, Vector3 front, float push,
                       float grow, float dt);
        /// <summary>
        /// Win and lose return enumerators, so they can be stepped over several frames as Unity
        /// coroutines.
        /// </summary>
        IEnumerator ClashWin(UltCast me, UltCast foe, Vector3 front);
        IEnumerator ClashLose(UltCast me, UltCast foe, Vector3 front);
    }

    // Clears what lies at a point during a clash.
    internal interface IClashSwatter
    {
        /// <summary>
        /// Called with a point of the clash to clear whatever is there.
        /// </summary>
        void Swat(Vector3 at);
    }
}
