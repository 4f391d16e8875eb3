namespace FennoVio
{
    /// <summary>
    /// The named kaiju calls, one per row of Sfx.callNames and in the same order, since Sfx
    /// indexes its clip rows by (int)cue.
    /// </summary>
    internal enum KaijuCue
    {
        RodanRoar, RodanPain, RodanGrowl,
        AnguirusRoar, AnguirusPain,
        Takeoff, Regrow, Stomp, Smack,
        BioRoar, BioPain, BioDeath, BioDig, BioAcidRoar, BioAcidImpact,
        GiganRoar, GiganGrunt, GiganPain, GiganCharge, GiganTeleport, GiganSaw,
        MothraRoar, MothraPain, MothraDeath, MothraGodray, MothraSilk,
        OrgaRoar, OrgaPain, OrgaDeath, OrgaBeam, OrgaMutate, OrgaGrunt,
        SgodRoar, SgodGrunt, SgodBeam, SgodDeath, SgodTk,
        Explosion, PowerBlast, SwordClang, SwordSwing,
        GodzillaRoar, GodzillaPain, GodzillaGrowl,
        DesRoar, DesPowerRoar, DesGrowl, DesPain,
        DesSmallRoar, DesSmallPain,
        DesBeamCharge, DesBeamLoop,
        UltSpaceGodzilla, UltGhidorah, UltGodzillaPulse, UltOrgaSlam,
        MetalClash, GrappleImpact, DesBeamExplosion, DesBladeCut, DesBladeDeploy,
        ClashExplosion, KaijuDash, HugeImpact, DesUltBeam,
        GroundImpact, GhidorahBite, GhidorahUltImpact, GhidorahIntimidate
    }
}
