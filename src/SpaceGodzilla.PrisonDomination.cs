namespace FennoVio {
    using UnityEngine;
    using System.Collections;
    using System.Collections.Generic;
    internal partial class SpaceGodzilla:MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
        IEnumerator Prison(UnitRef t){
        calls.Play(KaijuCue.SgodTk,C,1f,1f);
        // The move's cooldown is stamped before the per-target check, so a refused cage still
        // spends it.
        lastPrison=Time.time;
        // the same target is not caged again within 25s
        if(lastPrisoned.TryGetValue(t.id,out float last)&&Time.time-last<25f){yield break;}
        Vector3 at=Foot(t);
        // his hands reach down at the ground under the target as the cage is called up
        var grip=new GroundGrip{owner=this,t=t,at=at};
        yield return Over(0.6f,grip.Grip);
        // The target can die or be freed during the 0.6s reach; bailing here leaves its 25s timer
        // unset.
        if(t.unit==null||t.Dead||!Combat.Free(t)){yield break;}
        // the cage seals
        lastPrisoned[t.id]=Time.time;
        // Any earlier cage is removed before the new bars are added to prisonBars.
        ClearPrison(false);
        float gi=KaijuOps.Girth(t);
        Vector3 foot=Foot(t),fwdT=KaijuOps.Facing(t);
        // Cross(up, facing) is the target's right, so layout x is sideways and y is forward.
        Vector3 rT=Vector3.Cross(Vector3.up,fwdT);
        // the prison sizes itself by the creature
        float span=Mathf.Max(5f*S,Behemoth.Aim(t).y-foot.y);
        // Each entry holds a sideways and a forward offset in girths and a height as a share of
        // span; w goes to SpaceCrystal.Make as is.
        var layout=new List<Vector4>();
        if(t.hydra!=null){
            for(int i=0;i<3;i++){layout.Add(new Vector4((i-1)*1.1f,1.2f,1.6f,30f));}
            layout.Add(new Vector4(-1.6f,-0.2f,1.4f,38f));layout.Add(new Vector4(1.6f,-0.2f,1.4f,38f));
            layout.Add(new Vector4(0,-1.4f,1f,25f));
        } else if(t.mothra!=null||t.phoenix!=null){
            // around the wings, not across them
            layout.Add(new Vector4(-1.9f,0.4f,1.3f,42f));layout.Add(new Vector4(1.9f,0.4f,1.3f,42f));
            layout.Add(new Vector4(-1.7f,-0.8f,1.1f,42f));layout.Add(new Vector4(1.7f,-0.8f,1.1f,42f));
        } else if(t.levi!=null){
            // six bars in a ring around the body
            for(int i=0;i<6;i++){float a=i*60f*Mathf.Deg2Rad;layout.Add(new Vector4(Mathf.Sin(a)*1.3f,Mathf.Cos(a)*1.5f,0.9f,28f));}
        } else {
            layout.Add(new Vector4(-1.05f,0.5f,0.7f,20f));layout.Add(new Vector4(1.05f,0.5f,0.7f,20f));
            layout.Add(new Vector4(-1.05f,-0.6f,0.7f,20f));layout.Add(new Vector4(1.05f,-0.6f,0.7f,20f));
            layout.Add(new Vector4(-1.4f,0.1f,1.25f,34f));layout.Add(new Vector4(1.4f,0.1f,1.25f,34f));
        }
        // the bars share one pool, a small share of his own health
        prisonPool=new SpaceCrystal.Pool{max=0.06f*maxHp,who=t};prisonPool.hp=prisonPool.max;
        // With girth 3 and x = -1.05, a bar stands 3.15 to the target's left; with span 12 and z =
        // 0.7 it is 8.4 tall.
        for(int i=0;i<layout.Count;i++){Vector4 L=layout[i];
            Vector3 at2=OnGround(foot+rT*(L.x*gi)+fwdT*(L.y*gi));
            // each bar leans in toward the prisoner
            Vector3 lean=Flat(foot-at2);SpaceCrystal sc=SpaceCrystal.Make(this,u,at2,L.z*span,1f,lean,L.w);
            // Every bar drains the one pool, so damage to any bar counts against the whole cage.
            sc.pool=prisonPool;prisonBars.Add(sc);}
        ScreenFx.Shake(1f,0.3f);
        if(!Wins(t)){
            // lost the contest: the cage breaks after an instant and the
            // backlash costs him health and staggers him
            yield return Wait(0.35f);
            ClearPrison(true);
            // The target can be gone after the wait, so the backlash only applies while it exists.
            if(t.unit!=null){KaijuOps.Reel(t,Flat(pos-Foot(t)));
                Lose(0.08f*maxHp*Through(false),Aim(t),t);
                StaggerBy(Flat(pos-Foot(t)));}
            yield return Over(0.3f,grip.Release);yield break;
        }
        // The hold lasts 7s, anchored where the target stood once the cage sealed.
        prisoner=t;prisonAt=Time.time;prisonUntil=Time.time+7f;prisonAnchor=Foot(t);
        ForceShare(t,0.07f);
        KaijuOps.Reel(t,Vector3.zero);
        Fx.Star(Aim(t),6f*S,SgPal.Crystal,0.25f);
        yield return Over(0.4f,grip.Fade);
    }

        IEnumerator PsychicDomination(UnitRef t){
        calls.Play(KaijuCue.SgodTk,C,1f,1f);
        lastSpecial=Time.time;
        if(stance==Stance.Flight){SetStance(Stance.Levitate);}
        // shoulders go HIGH and stay there while the gaze holds
        // his hands reach out and close on the target from afar
        var lift=new LiftScope{owner=this,t=t,at=Aim(t)};
        yield return Over(0.6f,lift.seizeStep??(lift.seizeStep=lift.Seize));
        if(!Seize(t)){yield break;}
        // The contest is settled before the lift, so the lift plays out either way.
        bool broke=Wins(t);
        // Ground point and girth are taken once; the lift, blasts and throw all use them even if
        // the target moves.
        Vector3 g0=OnGround(Foot(t));float girth=KaijuOps.Girth(t);
        lift.g0=g0;lift.girth=girth;
        // he is raised off the ground into the air over where he stood
        yield return Over(0.8f,lift.raiseStep??(lift.raiseStep=lift.Raise));
        if (!broke) {
            // lost the contest: the hold blows up in his face
            Vector3 atm = Aim(t);
            VfxKit.Explosion(atm, 4f*S, BlastKind.Atomic);
            Fx.Ring(atm, Fx.Rot(Vector3.up, Vector3.forward), girth, 30f*S, 0.5f, Pal.A(BePal.Ray,0.7f),
                true, true);
            Fx3D.Flash(atm, BePal.Ray, 60f*S, 6f, 0.4f);
            ScreenFx.Shake(1.6f, 0.4f);
            Unseize(t,Vector3.down*4,false);LoseContest(0.12f*maxHp*Through(true),atm,t);
            if(!dying){Knock(Flat(pos-Foot(t)));}
            yield break;
        }
        // the seizure holds: two blasts slam down where he is held
        var blast=new CollapseBlastScope{lift=lift,top=g0+Vector3.up*(girth+10f*S)};
        for (int i = 0; i < 2; i++) {
            yield return Over(0.2f, blast.dropStep ?? (blast.dropStep = blast.Drop));
            KaijuWorld.Hit(g0, 2.4f*girth, 40f, Vector3.down, Harm.Blunt, Blow.Crush);
            Fx.Blast(g0, 6f*girth, 24f);
            ScreenFx.Shake(1.4f, 0.35f);ScreenFx.Hitstop(0.08f,0.05f);
            // The pause falls only between the two blasts: he is hauled back up for the second,
            // which runs straight into the burn.
            if (i == 0) { yield return Over(0.45f, blast.liftStep ?? (blast.liftStep = blast.Lift)); }
        }
        // then he is held down low and burned with the corona
        lift.lie=g0+Vector3.up*girth*0.6f;
        yield return Over(0.9f,lift.burnStep??(lift.burnStep=lift.Burn));
        mouthK=0;Unseize(t,Vector3.down*2,true);EnergyShare(t,0.15f);
    }

        IEnumerator ShoulderAgony(int s,Vector3 from){
        var loss=new ShoulderLossScope{owner=this,s=s,b=s==0?ShL:ShR,away=Flat(C-from)};
        downT=2.6f;
        // he reels from the blow, clutches at the broken spike, then roars
        yield return Over(0.4f,loss.flinchStep??(loss.flinchStep=loss.Flinch));
        yield return Over(0.9f,loss.tendStep??(loss.tendStep=loss.Tend));
        // bloom of energy at the spike
        Fx.Star(from,7*S,new Color(0.3f,0.85f,1f),0.15f);
        yield return Over(1.2f,loss.roarStep??(loss.roarStep=loss.Roar));
    }

                IEnumerator SpaceClaw(UnitRef t, bool grab=false){
        calls.Play(KaijuCue.SgodGrunt,C,2.5f,0.7f);lastClaw=Time.time;if(grab){lastGrab=Time.time;}
        var strike=new StrikeMove{t=t,owner=this,giant=t.Giant};
        bool giant = strike.giant;
        // With S = 1 and girth 3, a giant is swung at from 10; anything else from 4.5.
        float reach=(giant?7f:4.5f)*S+(giant?KaijuOps.Girth(t):0);
        strike.reach=reach;
        // close to reach first
        yield return Close(t,reach,2.5f);
        if(t.unit==null||t.Dead){yield break;}
        // a grab on a giant with the right arm sound and a real hold turns into the grip zap
        if(grab&&giant&&!armHurt[1]&&KaijuOps.Take(t)){yield return GripZap(t);yield break;}
        // a hurt arm leaves a single swing
        int grabs=armHurt[0]||armHurt[1]?1:2;
        for(int gi=0;gi<grabs;gi++){
            // The right arm goes first and the arms alternate; a hurt arm leaves the other, and if
            // both are hurt the left swings.
            int s=!armHurt[1]&&(armHurt[0]||(gi%2)==0)?1:0;
            var swing=new SwingMove{strike=strike,s=s,sg=Side(s),landed=false};
            // If the target is gone, he swings at a point straight ahead at reach.
            swing.at=t.unit!=null?Aim(t):C+fwd*reach;headBusy=true;
            yield return Over(gi==0?0.42f:0.3f,swing.windUpStep??(swing.windUpStep=swing.WindUp));
            swing.from=Hand(s);
            yield return Over(0.17f,swing.swingStep??(swing.swingStep=swing.Swing));
            yield return Over(0.32f,swing.settleStep??(swing.settleStep=swing.Settle));
        }
        twist=0;
    }

                IEnumerator SystemCollapse(UnitRef t){
        lastSpecial=Time.time;if(stance==Stance.Flight){SetStance(Stance.Levitate);}
        Vector3 at=Aim(t);
        yield return Over(0.5f,(f,dt)=>{Reach(at+Vector3.up*(1+f),f,dt);});
        if(!Seize(t)){yield break;}
        bool broke=Wins(t);
        // the hold lifts him from above his centre
        Vector3 p0=Aim(t)+Vector3.up*(3f*S);
        float zapT=0;
        // A won contest holds the target for 2.2s; a lost one lets go after 1.2s.
        yield return Over(broke?2.2f:1.2f, (f,_)=>{
            Reach(p0+Vector3.up*(2f+f*4),1f,Time.deltaTime);
            KaijuOps.Hold(t,p0+Vector3.up*(2+f*4),0f,0f);zapT-=Time.deltaTime;
            // A zap flash fires every 0.15s of the hold.
            if(zapT<=0){Discharge(p0+Vector3.up*(2+f*4),.8f);zapT=.15f;}});
        if(!broke){
            Vector3 p=Aim(t);
            yield return Over(0.6f,(_,_)=>{});
            Unseize(t,Vector3.down*4,false);LoseContest(0.12f*maxHp*Through(true),p,t);
            if(!dying){StaggerBy(Flat(pos-Foot(t)));}
            yield break;}
        Unseize(t,Vector3.down*10,true);EnergyShare(t,0.15f);KaijuAid.Hinder(t,6f);
        // then the target is sapped, blinded and slowed for six seconds
        KaijuAid.SapBeam(t);KaijuStatus.Blind(t,6f);KaijuStatus.Slow(t,6f,0.5f);
    }
    }
}
