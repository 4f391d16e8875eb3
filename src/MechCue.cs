namespace FennoVio
{
    /// <summary>
    /// The mechanoid's voice clips. Each member names its file, voice/mechanoid/&lt;member&gt;.wav
    /// beside the plug-in; values run from 0 up, since Sfx indexes its clips by (int)cue.
    /// </summary>
    internal enum MechCue
    {
        Roar, Roar1, Roar2, BerserkRoar, Rage, Transformation,
        Impact, Impact1, Impact2, Impact3, Slam, Crunch, MetalBreak,
        Cannon, BeamRoot, BeamImpact, MissileLaunch, MissileImpact, PackLaunch,
        Thruster, RocketGrab, CableLaunch, CableSnap, Feint
    }
}
