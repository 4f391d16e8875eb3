/*
 * Holds the state of one ultimate cast: the caster, two colours, a name, a time value, an open
 * flag, pose and place callbacks, and links to a clash. At returns the caster's midpoint, or the
 * origin when no unit is attached.
 */
using System;
using UnityEngine;

namespace FennoVio;

internal sealed class UltCast
{
    public UnitRef who;

    public IKaiju kaiju;

    public Color col;

    public Color core;

    public string name;

    public float since;

    public bool open = true;

    public Action<Vector3, float> pose;

    public Action<Vector3, Vector3, float> place;

    public UltimateClash clash;

    public IClashRole role;

    public Vector3 At
    {
        get
        {
            if (who == null || !(who.unit != null))
            {
                return Vector3.zero;
            }
            return Ultimate.Mid(who);
        }
    }
}
