using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// One running band of Gigan's saw teeth, read from GiganTeeth.gz: an arm chain (mode 0) laid
    /// round a flat racetrack, or the buzz blade's open column (mode 1). It keeps the rest-space
    /// frame it runs along, the links it carries, its mesh and its motion-blur band.
    /// </summary>
    internal sealed class Loop
    {
        public int mode, bone, side;
        // Frame in the bone's rest space: origin, along, up and sideways axes.
        public Vector3 o, a, b, n;
        // Start offset, straight length, turn radius and the full period a link travels.
        public float s0, L, h, per;
        // An optional contour the column follows instead of the straight frame.
        public Vector3[] cp, cn;
        // Each link's rest place along the loop, its vertices and colours.
        public float[] u0;
        public Vector3[][] lv;
        public Color32[][] lc;
        public List<Vector3> v;
        public Mesh mesh;
        public KaijuLighting lit;
        public Renderer r;
        public Transform t;
        // How far the links have run, and how fast they run now and want to.
        public float phase, speed, speedWant;
        public bool fast;
        // The links' half height and half width, which size the blur band.
        public float yE, zE;
        public Vector3[] bandV;
        public Color[] bandC;
        public Mesh band;
        public Renderer bandR;
    }
}
