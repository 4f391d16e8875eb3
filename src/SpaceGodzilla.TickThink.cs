/*
 * Drives one Space Godzilla kaiju each frame and picks its attacks. Update wraps Tick, which
 * stages the body before battle, plays out death, keeps its own hp synced to the host unit,
 * updates frustration and levitation strain, and then either lets Think start a move coroutine
 * through Run or falls back to Idle. Think sorts situations by priority and hands off to
 * MeleeMove, BrawlPower, TitanMove or ArmyMove. These return an IEnumerator, or null to retry
 * shortly. FixedUpdate pulls the host's rigidbodies toward the posed body. The silk-binding flags
 * gate which moves are allowed. OnIncomingDamage routes battle damage into TakeHit.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;
namespace FennoVio
{
    internal partial class SpaceGodzilla:MonoBehaviour,IKaiju,IBeamEvader,IClashRole
    {
        /// <summary>
        /// The requested stance is filtered first: Flight drops to Levitate when FlightAllowed is
        /// false, and any airborne stance drops to Ground when wings are bound or levStrain is
        /// above 0.85. For example, asking for Flight with flight disallowed and strain 0.9 ends at
        /// Ground. Effects and foot resets fire only on a real change.
        /// </summary>
        void SetStance(Stance s)
        {
            if(s==Stance.Flight&&!FlightAllowed)s=Stance.Levitate;
            if(s!=Stance.Ground&&(CrystalsTied||levStrain>0.85f))s=Stance.Ground;
            if(s==stance)return;
            var was=stance;stance=s;
            if(s==Stance.Flight){FlightFormFx(true);flightSince=Time.time;}
            else if(was==Stance.Flight)FlightFormFx(false);
            // Dust bursts only when lifting off from the ground. Feet are reset both when leaving
            // and when landing.
            if(was==Stance.Ground){Fx3D.DustBlast(GroundPos,2.2f*S*Titans.Smoke);ResetFeet();}
            if(s==Stance.Ground)ResetFeet();
            altWant=s==Stance.Levitate?LevH:s==Stance.Ground?StandH:FlyH;
        }
        /// <summary>
        /// The same shoulder-tip burst plays when entering and when leaving flight. Only the ring's
        /// outer size differs, 16*S versus 9*S. Shoulders marked gone are skipped.
        /// </summary>
        void FlightFormFx(bool on)
        {
            for(int i=0;i<2;i++)if(!shoulderGone[i])
            {var tip=ShoulderTip(i);Fx.Star(tip,4f*S,SgPal.Crystal,0.25f);
                for(int k=0;k<8;k++)Chunks.Emit(ChunkKind.Spark,tip,Random.insideUnitSphere*6f,SgPal.Crystal,SgPal.Psy,0.12f*S,0.02f,0.9f,0,1,groundY);}
            Fx.Ring(C,Fx.Rot(fwd,Vector3.up),1*S,(on?16f:9f)*S,0.5f,Pal.A(SgPal.Psy,0.5f),true,true);
            Fx3D.Flash(C,SgPal.Psy,30f*S,3,0.3f);
        }
        /// <summary>
        /// Runs only on frames when no move is busy. Settle first clears every pose driver, so idle
        /// motion starts from a neutral pose.
        /// </summary>
        void Idle(float dt)
        {
            Settle();
            if(retreating){IdleRetreat(dt);return;}
            // With no live target it just slides to a stop, shedding 10*S of speed per second.
            if(target==null||target.unit==null)
            {vel=Vector3.MoveTowards(vel,Vector3.zero,10*S*dt);pos+=vel*dt;return;}
            Vector3 tf=Foot(target);float d=Hydra.Flat(tf,pos);
            bool gi=target.Giant;float now=Time.time;
            if(stance==Stance.Ground)
            {
                // Stopping distance on foot. With S=1 and a giant of girth 4 it stops at 9+4=13; a
                // non-giant is stopped at 5.
                float close=(gi?9:5)*S+(gi?KaijuOps.Girth(target):0);
                if(d>close){MoveTo(tf,5*S,dt,true);}
                else{TurnTo(tf,70,dt);vel=Vector3.MoveTowards(vel,Vector3.zero,12*S*dt);pos+=vel*dt;}
            }
            else
            {
                // Every 3 to 7 seconds the orbit has a coin-flip chance of reversing direction.
                if(now>orbitFlipAt){orbitFlipAt=now+Random.Range(3f,7f);if(Random.value<0.5f)orbitDir=-orbitDir;}
                Vector3 fromT=pos-tf;fromT.y=0;
                float radius=stance==Stance.Flight?34*S:(gi?24f:18f)*S+(gi?KaijuOps.Girth(target):0);
                if(Desperate)radius*=0.6f;
                // The current bearing from target to self is advanced by orbitDir times 0.8 rad/s
                // in flight or 0.35 rad/s levitating. The spot on the circle of that radius is
                // what MoveTo chases, so the body circles the target. A Desperate state tightens
                // the radius to 60%.
                float bearing=Mathf.Atan2(fromT.x,fromT.z)+orbitDir*dt*(stance==Stance.Flight?0.8f:0.35f);
                // Height bobs around FlyH by 3*S or around LevH by 1*S on a slow sine.
                float wantY=stance==Stance.Flight?FlyH+Mathf.Sin(now*0.7f)*3*S:LevH+Mathf.Sin(now*1.1f)*1*S;
                Vector3 spot=new Vector3(tf.x+Mathf.Sin(bearing)*radius,groundY+wantY,tf.z+Mathf.Cos(bearing)*radius);
                MoveTo(spot,(stance==Stance.Flight?26f:11f)*S,dt,stance==Stance.Flight);
                if(stance==Stance.Levitate)TurnTo(tf,140,dt);
                // Levitating rubble trail: debris spirals up in his wind and continues after.
                if(stance==Stance.Levitate&&Titans.Smoke>0.35f)
                {
                    // One rock is emitted every 0.18 s, and only while levitating with
                    // Titans.Smoke above 0.35.
                    debrisT-=dt;
                    if(debrisT<=0f)
                    {
                        debrisT=0.18f;
                        // The rock starts at a random angle, 2 to 7*S out from the ground
                        // position. It is snapped just above the terrain there and launched
                        // upward.
                        Vector3 at=GroundPos+Quaternion.Euler(0,Random.Range(0f,360f),0)*Vector3.forward*(Random.Range(2f,7f)*S);
                        at.y=GroundAt(at)+0.2f;
                        Chunks.Emit(ChunkKind.Rock,at,Vector3.up*Random.Range(1.5f,3.5f)*S+Random.insideUnitSphere*1f,
                            Vfx.Dust(at),Pal.Ink,0.22f*S,0.12f*S,2.4f,-0.6f,0.6f,groundY);
                    }
                }
            }
            // Separation from nearby units applies only when a target exists. The retreat and
            // no-target branches return before reaching it.
            pos=Titans.Apart(u,pos,3f*S,dt);
        }
        void IdleRetreat(float dt)
        {
            // Retreat ends when there are no crystals left, the time runs out, or hp climbs above
            // 55% of max.
            if(crystals.Count==0||Time.time>retreatUntil||hp>0.55f*maxHp){retreating=false;return;}
            if(stance==Stance.Ground)SetStance(Stance.Levitate);
            Vector3 home=TerritoryCentre();
            // The home point is pushed 6*S along Flat(home minus the target's foot), so it sits on
            // the far side of the territory centre from the target.
            if(target!=null&&target.unit!=null)home+=Flat(home-Foot(target))*(6f*S);
            home.y=groundY+LevH;
            MoveTo(home,16f*S,dt,false);
            if(target!=null&&target.unit!=null)TurnTo(Foot(target),120,dt);
        }
        /// <summary>
        /// Resets every per-frame pose driver to rest. tailStiff goes back to 1 rather than 0.
        /// Moves and idle must re-assert their pose values after this each frame.
        /// </summary>
        void Settle()
        {
            pitchAdd=0;bankAdd=0;poseOwn=false;poseOwnLegs=false;
            lean=0;crouch=0;jawWant=0;eyeK=0;mouthK=0;roarK=0;psyK=0;charge=0;
            tailSwing=0;tailLift=0;tailWhip=0;tailAimW=0;twist=0;tailStiff=1;tailCurveW=0;
            for(int i=0;i<2;i++){armW[i]=0;armDir[i]=Vector3.zero;armRaise[i]=0f;}headBusy=false;
        }
        /// <summary>
        /// Nothing runs until inited. Any exception from Tick is logged once under the key "sgtick"
        /// instead of every frame.
        /// </summary>
        void Update()
        {
            if(!inited)return;
            try{Tick(Time.deltaTime);}
            catch(Exception e){Plugin.WarnOnce("sgtick","SpaceGodzilla error: "+e);}
        }
        // Never let an error in one step stop the rest of the frame's updates.
        void Guard(string key,Action a){try{a();}catch(Exception e){Plugin.WarnOnce(key,"SpaceGodzilla error ("+key+"): "+e);}}
        void Tick(float dt)
        {
            // Once the host unit is gone, this component removes itself.
            if(u==null||u.unit==null){Destroy(this);return;}
            if(dt<=0||root==null)return;
            float now=Time.time;
            // HideHost is retried every 0.25 unscaled seconds, up to 40 times, so for roughly ten
            // seconds.
            if(hideTries<40&&Time.unscaledTime>=hideT)
            {hideT=Time.unscaledTime+0.25f;hideTries++;HideHost();}
            // Create-Titan staging
            if(!Game.BattleRunning&&!started)
            {
                // Before the battle starts, the body is snapped to the unit's centre with the
                // ground sampled from 2 units above. Only pose and bars update in this state.
                Vector3 c=u.Center;pos=c;
                groundY=Fx.Ground(c+Vector3.up*2f).y;alt=StandH;altWant=alt;
                lastHealth=u.Health;
                Settle();Guard("sgpose",()=>UpdatePose(dt));Guard("sgbars",UpdateBars);return;
            }
            if(!started)
            {
                // On the first battle frame the first move waits 1.5 s and the body turns to face
                // the current target.
                started=true;nextMoveAt=now+1.5f;RefreshFoes();
                if(target!=null)
                {Vector3 to=Foot(target)-pos;if(to.sqrMagnitude>1)yaw=Mathf.Atan2(to.x,to.z)*Mathf.Rad2Deg;}
            }
            if(dead||dying)
            {
                // While dead or dying, pose and moves keep ticking so the death sequence plays
                // out, and altitude still eases toward altWant.
                deathT+=dt;alt=Mathf.Lerp(alt,altWant,Damp(4f,dt));
                Guard("sgpose",()=>UpdatePose(dt));
                Guard("sgmoves",()=>MovesTick(dt));
                Guard("sgbars",UpdateBars);return;
            }
            if(u.Dead){BeginDeath(null);return;}
            // Without the damage hook, damage is inferred from the host's health dropping more
            // than 0.5 since last frame.
            if(!Plugin.DamageHooked)
            {
                float drop=lastHealth-u.Health;
                if(drop>0.5f)TakeHit(drop,null);
            }
            // TakeHit above may have started dying.
            if(dying)return;
            // A fight frozen at 0 HP would deadlock: force the death.
            if(KaijuOps.StuckAtNothing(ref zeroFor,hp,maxHp,crystals.Count>0,dt))hp=0;
            if(hp<=0f){BeginDeath(null);return;}
            // Keep the game's health readout roughly aligned without fighting mid-move.
            if(Mathf.Abs(u.Health-hp)>0.5f)u.Health=hp;
            // lastHealth tracks hp after the sync, so the next frame's drop check measures only
            // outside damage.
            lastHealth=hp;
            if(hurtT>0)hurtT-=dt;
            // Recent damage drains away over time.
            recent=Mathf.Max(0f,recent-maxHp*0.05f*dt);
            RefreshFoes();
            SpaceCrystal.Prune(crystals);
            DominionTick(dt);
            Guard("sgult",()=>UltTick(dt));
            if(healT>0)healT-=dt;
            float hp01=hp/maxHp;
            float tgt01=target!=null&&target.unit!=null&&target.Giant?Health01(target):1f;
            // Frustration rises as the enemy giant outlasts him: health gap times 2.5, plus 0.35
            // below 30% hp, 0.35 after a recent crystal loss, and 0.2 with any shoulder lost. With
            // target at 0.3 and self at 0.25 it gives 0.125+0.35=0.475.
            frustration=Mathf.Clamp01((tgt01-hp01)*2.5f+(hp01<0.3f?0.35f:0)+(now<crystalLossT?0.35f:0)
                +(ShouldersLost>0?0.2f:0));
            // Strain recovers by 0.035 per second. While airborne above 0.05 it costs hp, e.g.
            // strain 0.5 with maxHp 1000 costs 1 hp per second, but it is floored at 1 so strain
            // alone never kills.
            levStrain=Mathf.Max(0,levStrain-0.035f*dt);
            if(stance!=Stance.Ground&&levStrain>0.05f)
                hp=Mathf.Max(1f,hp-maxHp*0.002f*levStrain*dt);
            // The forced landing waits until no move is busy.
            if(stance!=Stance.Ground&&!busy)
            {if(levStrain>0.85f||CrystalsTied)SetStance(Stance.Ground);}
            SpaceCrystal.Hunt(u,foes,crystals,hp01);
            // Roughly a 25% chance per second when frustration is over 0.6, followed by a 9 second
            // lockout.
            if(!busy&&Time.time>fumeAt&&frustration>0.6f&&target!=null&&target.unit!=null
                &&Random.value<dt*0.25f){fumeAt=Time.time+9;StartCoroutine(Run(Fume(target),false,false));}
            if(!busy)
            {
                // Think runs only during battle and once nextMoveAt has passed. Idle covers any
                // frame where Think did not start a move.
                if(Game.BattleRunning&&now>=nextMoveAt)Think();
                if(!busy)Idle(dt);
            }
            alt=Mathf.Lerp(alt,altWant,Damp(stance==Stance.Flight?1.6f:2.4f,dt));
            // altWant is pinned to StandH after the lerp, so it takes effect from the next frame.
            if(stance==Stance.Ground&&!busy)altWant=StandH;
            Guard("sgpose",()=>UpdatePose(dt));
            Guard("sgmoves",()=>MovesTick(dt));
            Guard("sgbars",UpdateBars);
        }
        void FixedUpdate()
        {
            // PlaceBoxes runs even before the battle starts. The body-following below waits for
            // start.
            if(!inited||u==null||u.unit==null)return;
            if(!dead)PlaceBoxes();
            if(!started||dead||dying||u.rigs==null)return;
            // The target centre is joint[1] once a pose exists, otherwise 1.2 above ground under
            // pos. It is never allowed below that height.
            Vector3 wantC=poseSet?joint[1]:new Vector3(pos.x,groundY+1.2f,pos.z);
            if(wantC.y<groundY+1.2f)wantC.y=groundY+1.2f;
            Vector3 diff=wantC-u.Center;
            // If the gap exceeds 10 units (squared 100), the host is teleported and transforms
            // synced instead of chased.
            if(diff.sqrMagnitude>100f){u.go.transform.position+=diff;Physics.SyncTransforms();diff=Vector3.zero;}
            // Otherwise non-kinematic rigs get 70% of the way each step toward ten times the gap,
            // capped at 60. A 2-unit gap gives a chase speed of 20.
            Vector3 chase=Vector3.ClampMagnitude(diff*10f,60f);
            for(int i=0;i<u.rigs.Length;i++)
            {var r=u.rigs[i];if(r!=null&&!r.isKinematic)r.velocity=Vector3.Lerp(r.velocity,chase,0.7f);}
            // Carried Titan dangles from the fist until that fist moves on again.
            for(int i=0;i<carried.Count;i++)if(carried[i].unit!=null)Hydra.Carry(carried[i],carryAt[i]);
        }
        // AI
        void Think()
        {
            // The checks run in priority order: desperate lash-out, retreat, clash, stance change,
            // crystal growth, melee, charge pivot, then ranged picks. Each branch that starts a
            // coroutine returns at once.
            float now=Time.time;
            var t=target;
            // With no live target it retries in 0.4 s and drops out of flight.
            if(t==null||t.unit==null||t.Dead){nextMoveAt=now+0.4f;if(stance==Stance.Flight)SetStance(Stance.Levitate);return;}
            IEnumerator pick=null;
            pickedPhysical=false;
            bool gi=t.Giant;
            float d=Hydra.Flat(Foot(t),pos);
            // For example, a giant of girth 4 with S=1 gives a reach of 15; a non-giant gives 7.
            float reach=(gi?11f:7f)*S+(gi?KaijuOps.Girth(t):0);
            int nSec=crystals.Count;
            // Growing needs fewer than 12 crystals, an expired genesis lock and free arms.
            bool grow=now>genesisLockUntil&&nSec<12&&!HandsTied;
            float hp01=hp/maxHp;
            bool advancing=gi&&Closing(t);
            // With reach 11, a giant counts as brawling within 19.8, within 28.6 if it is
            // advancing, or within 60*S once no crystals remain.
            bool brawl=gi&&(d<reach*1.8f||(advancing&&d<reach*2.6f)||(nSec==0&&d<60*S));
            // Desperate lash-out
            if(Desperate)
            {
                // A desperate airborne body has a 70% chance per decision to land.
                if(stance!=Stance.Ground&&Random.value<0.7f)SetStance(Stance.Ground);
                if(gi&&d>reach*1.3f&&now-lastCorona>Cd(5)&&!MouthTied&&Random.value<0.3f)pick=CoronaBeam(t);
                else pick=MeleeMove(t,d,reach,now,true);
                if(pick!=null){StartCoroutine(Run(pick,pickedPhysical,true));return;}
                // The desperate branch always returns here, so nothing below runs while Desperate.
                nextMoveAt=now+0.25f;return;
            }
            // Fall back home to regrow
            if(!retreating&&!brawl&&hp01<0.35f&&nSec>=2&&now-lastRetreat>25
                &&Hydra.Flat(TerritoryCentre(),pos)>20*S&&!CrystalsTied)
            {lastRetreat=now;retreating=true;retreatUntil=now+8;nextMoveAt=now+2.5f;return;}
            // Corona clash against a giant at mid range
            if(gi&&!MouthTied&&now-lastClash>24f&&d>14*S&&d<90*S&&CanClash(t)&&Random.value<0.6f)
            {StartCoroutine(Run(CoronaClash(t),false,false));return;}
            // Stance is reconsidered at most every 2.5 s, and any change costs a 0.45 s pause
            // before the next move.
            if(now-lastStance>2.5f)
            {
                lastStance=now;
                var want=stance;
                if(CrystalsTied||levStrain>0.85f)want=Stance.Ground;
                else if(stance==Stance.Flight&&now-flightSince>14)want=Stance.Levitate;
                else if(brawl&&Random.value<0.85f)want=Stance.Ground;
                else if(!brawl&&stance==Stance.Ground&&Random.value<0.75f)want=Stance.Levitate;
                if(want!=stance){SetStance(want);nextMoveAt=now+0.45f;return;}
            }
            if(grow)
            {
                // The genesis cooldown grows with crystal count: 3.5 below 4 crystals, 5.5 below
                // 8, then 8, each scaled by Cd.
                bool spent=now-lastGenesis<=Cd(nSec<4?3.5f:nSec<8?5.5f:8);
                // In a brawl closer than 0.8 reach, growth is chosen only 65% of the time.
                if(!spent&&d<140*S&&(!brawl||d>=reach*0.8f||Random.value>=0.35f))
                {StartCoroutine(Run(Genesis(t),false,true));return;}
            }
            // Engaged → melee mix
            if(gi&&brawl)
            {
                if(advancing&&d>reach*1.1f&&now-lastWall>Cd(18)&&grow&&nSec<11&&Random.value<0.3f)
                    pick=CrystalWall(t);
                else if(now-lastMass>Cd(35)&&!HandsTied&&TitansNear(55*S)>=2&&Random.value<0.35f)
                    pick=MassLift();
                else
                {
                    // after a physical move, power ~65%; otherwise 20%
                    if(Random.value<(lastWasPhysical?0.65f:0.20f))pick=BrawlPower(t,d,nSec,now,grow);
                    // BrawlPower may return null when its roll fails or all its weights are zero,
                    // so melee is the fallback.
                    if(pick==null)pick=MeleeMove(t,d,reach,now,false);
                }
            }
            // Titan still approaching while nothing lands — pivot to a power move
            else if(gi&&!lastWasPhysical&&lastKindSet&&d<70*S&&!LegsTied&&Random.value<0.4f)
            {
                if(stance!=Stance.Ground&&!CrystalsTied&&Random.value<0.6f)SetStance(Stance.Ground);
                // A giant still closing with nothing physical landed draws a charge, usually
                // landing first.
                pickedPhysical=true;pick=Charge(t);
            }
            else
            {
                if(grow&&now-lastGenesis>Cd(nSec<4?4:7)&&d<160*S)pick=Genesis(t);
                else if(nSec>=8&&ShouldersLost==0&&!HandsTied&&now-lastCataclysm>Cd(70)&&TitansNear(70*S)>0&&Random.value<0.5f)pick=Cataclysm();
                else if(hp01<0.65f&&nSec>=2&&!HandsTied&&now-lastAbsorb>Cd(35)&&Random.value<0.6f)pick=Absorption();
                else if(gi)pick=TitanMove(t,d,reach,nSec,now);
                else pick=ArmyMove(t,d,nSec,now);
            }
            // The physical flag is passed on through Run. If nothing was picked, Think tries again
            // in 0.25 s.
            if(pick!=null)StartCoroutine(Run(pick,pickedPhysical,true));
            else nextMoveAt=now+0.25f;
        }

        /// <summary>
        /// Weighted roulette. Each weight is zero when its gate fails, and null comes back only if
        /// every weight is zero. With w0=6, w1=2 and the rest 0, r spans 0 to 8, so Genesis wins
        /// 75% and TeleStrike 25%. Few crystals double the genesis weight.
        /// </summary>
        IEnumerator BrawlPower(UnitRef t,float d,int n,float now,bool canGrow)
        {
            bool cl=!HandsTied,sl=!MouthTied,fl=!CrystalsTied;
            float w0=canGrow&&now-lastGenesis>Cd(n<4?4:7)?(n<4?6:3.5f):0f;
            float w1=cl&&now-lastTele>Cd(9)&&Combat.Free(t)?2f:0f;
            float w2=sl&&now-lastCorona>Cd(7)&&t.mothra==null?1.6f:0f;
            float w3=fl&&now-lastShots>Cd(7)?1.4f:0f;
            float w4=cl&&now-lastTornado>Cd(28)&&Combat.Free(t)?0.8f:0f;
            float w5=now-lastPulse>Cd(20)&&d<26*S?0.8f:0f;
            float sum=w0+w1+w2+w3+w4+w5;
            if(sum<=0)return null;
            float r=Random.value*sum;
            if((r-=w0)<0)return Genesis(t);
            if((r-=w1)<0)return TeleStrike(t);
            if((r-=w2)<0)return CoronaBeam(t);
            if((r-=w3)<0)return CrystalShots(t);
            if((r-=w4)<0)return GravityTornado(t);
            return Hurricane(t,false);
        }

        // Mouth gagged by silk.
        bool MouthTied=>Silk.Bound(u,Silk.Part.Mouth);
        // Arms bound → no claw or crystal swings.
        bool HandsTied=>Silk.Bound(u,Silk.Part.Arms);
        // Legs bound → no tail moves or charges.
        bool LegsTied=>Silk.Bound(u,Silk.Part.Legs);
        // Wings bound → crystals can't carry him; he stays on the ground.
        bool CrystalsTied=>Silk.Bound(u,Silk.Part.Wings);
        // Called when silk lands on a body part.
        internal void Webbed(Silk.Part part)
        {
            // Ignored outside a fight. Any silk hit recoils him and sets frustration to full, legs
            // included.
            if(!Fighting)return;
            Recoil(-fwd,0.4f);
            if(part==Silk.Part.Wings)
            {
                // His crystals are his flight: the shield drops and he comes down.
                ShieldOff(true);
                if(stance!=Stance.Ground)
                {
                    // A running move is interrupted unless it is marked staying.
                    if(!busy||!staying)Interrupt();
                    // Flight ends with a knockback. Levitation sets Ground directly, skipping
                    // SetStance and its dust and transition effects.
                    if(stance==Stance.Flight)Knock(-fwd);
                    else{stance=Stance.Ground;altWant=StandH;ResetFeet();}
                }
            }
            else if(part==Silk.Part.Mouth)
            {
                // Gagged mouth: the glow dies and a move in progress is cut.
                mouthK=0f;
                if(busy&&!staying)Interrupt();
            }
            else if(part==Silk.Part.Arms)
            {
                // Bound arms drop the club before cutting a non-staying move.
                DropClub();
                if(busy&&!staying)Interrupt();
            }
            frustration=1f;
        }

        /// <summary>
        /// Counts foes that are giant and not dead within flat distance r of pos.
        /// </summary>
        int TitansNear(float r){int c=0;for(int i=0;i<foes.Count;i++)if(foes[i].Giant&&!foes[i].Dead&&Hydra.Flat(Foot(foes[i]),pos)<r)c++;return c;}

        IEnumerator MeleeMove(UnitRef t,float d,float reach,float now,bool desperate)
        {
            // Every result counts as physical except TeleStrike, which clears the flag.
            bool g=t.Giant;pickedPhysical=true;
            if(!g)
            {
                // Against non-giants: charge beyond 12*S, then a tail swing on a 60% roll, then
                // the claw if arms are free, else the tail.
                if(d>12*S)return Charge(t);
                if(now-lastTail>2.5f&&!LegsTied&&Random.value<0.6f)return TailSwing(t,false);
                if(!HandsTied)return SpaceClaw(t,false);
                return TailSwing(t,false);
            }
            // Beyond 1.05 reach the only option is to charge in.
            if(d>reach*1.05f)return Charge(t);
            bool cat=!tailHurt&&!LegsTied,claw=!HandsTied;
            bool mech=KaijuAid.Machine(t);
            // Tail moves need a healthy tail and free legs; claw moves need free arms. Impale is
            // weighted 3.5 against machines. The club uses a raw 26 s gap rather than Cd and needs
            // clubHp at zero.
            float wTail=cat&&now-lastTail>Cd(3.5f)?3.2f:0,
                  wSmash=cat&&now-lastSmash>Cd(6)?2.2f:0,
                  wStab=cat&&now-lastImpale>Cd(8)?(mech?3.5f:1.6f):0,
                  wCombo=claw&&cat&&now-lastCombo>Cd(6)?3f:0,
                  wClaw=claw?1.6f:0,
                  wGrab=claw&&now-lastGrab>Cd(12)&&Combat.Free(t)?1.1f:0,
                  wTele=claw&&now-lastTele>Cd(9)&&Combat.Free(t)?(desperate?0.5f:1.2f):0,
                  wClub=claw&&now-lastClub>26&&clubHp<=0?0.7f:0;
            float sum=wTail+wSmash+wStab+wCombo+wClaw+wGrab+wTele+wClub;
            // If every weight is zero, it charges.
            if(sum<=0)return Charge(t);
            float r=Random.value*sum;
            if((r-=wTail)<0)return TailSwing(t,false);
            if((r-=wSmash)<0)return TailSmash(t);
            if((r-=wStab)<0)return TailImpale(t);
            if((r-=wCombo)<0)return Combo(t);
            if((r-=wClaw)<0)return SpaceClaw(t,false);
            if((r-=wGrab)<0)return SpaceClaw(t,true);
            if((r-=wTele)<0){pickedPhysical=false;return TeleStrike(t);}
            return CrystalClub(t);
        }
        IEnumerator TitanMove(UnitRef t,float d,float reach,int n,float now)
        {
            bool cl=!HandsTied,sl=!MouthTied,fl=!CrystalsTied;
            // Special move (needs hands free)
            if(cl&&now-lastSpecial>Cd(55)&&Combat.Free(t)&&Random.value<0.35f)
            {var sp=Special(t,d);if(sp!=null)return sp;}
            // A target with mothra set is never given the corona beam or convergence, and gets
            // crystal shots on a shorter Cd(5).
            bool g=t.mothra!=null;
            // Lock onto the bio unit at mid range
            if(t.bio!=null&&now-lastLockBio>Cd(16)&&d>14*S&&d<50*S&&CanLockBio(t)&&Random.value<0.6f)
                return LockBio(t);
            if(now-lastGauntlet>Cd(24)&&GauntletCan(t,d)&&Random.value<0.4f)
                return CrystalGauntlet(t);
            // Standoff at mid range, not while flying
            if(cl&&stance!=Stance.Flight&&now-lastStandoff>Cd(18)&&d>12*S&&d<55*S&&Combat.Free(t)&&Random.value<0.55f)
            {var so=Standoff(t);if(so!=null)return so;}
            if(stance==Stance.Flight)
            {
                if(now-lastHurricane>Cd(30)&&d<60*S&&Random.value<(KaijuAid.Machine(t)?0.6f:0.3f))return Hurricane(t,true);
                if(now-lastCollide>Cd(10)&&Random.value<0.5f)return AerialCollision(t);
                if(sl&&now-lastBomb>Cd(12)&&Random.value<0.5f)return Bombardment(t);
                // A sky duel starts here directly and returns null. The duel gap is a raw 50 s,
                // not scaled by Cd.
                if(now-lastDuel>50&&SkyDuel.Can(u,t)&&Random.value<0.3f)
                {lastDuel=now;SkyDuel.Begin(u,t);return null;}
                if(sl&&!g)return CoronaBeam(t);
                // In flight this branch always returns, falling through to collision or shots.
                if(!fl)return AerialCollision(t);
                return CrystalShots(t);
            }
            if(cl&&now-lastMass>Cd(35)&&TitansNear(60*S)>=2&&Random.value<0.4f)return MassLift();
            if(sl&&n>=3&&now-lastConverge>Cd(32)&&d>15*S&&d<90*S&&!g&&Random.value<0.4f)return Convergence(t);
            if(cl&&n>=2&&now-lastGhost>Cd(26)&&d<80*S&&Random.value<0.35f)return HomingGhost(t);
            if(cl&&now-lastPrison>Cd(30)&&d<60*S&&n<9&&now>genesisLockUntil&&Combat.Free(t)&&Random.value<0.3f)return Prison(t);
            if(cl&&now-lastTornado>Cd(28)&&d<45*S&&Combat.Free(t)&&Random.value<0.3f)return GravityTornado(t);
            if(fl&&FlightAllowed&&now-lastHurricane>Cd(30)&&KaijuAid.Machine(t)&&d<55*S&&Random.value<0.4f)
                return Hurricane(t,false);
            // Taking to the air needs more than 30 s since the last flight began.
            if(fl&&FlightAllowed&&now-flightSince>30&&Random.value<0.18f)
            {SetStance(Stance.Flight);return AerialCollision(t);}
            if(g&&fl&&now-lastShots>Cd(5))return CrystalShots(t);
            if(sl&&now-lastCorona>Cd(6)&&Random.value<0.55f)return CoronaBeam(t);
            if(fl&&now-lastShots>Cd(7)&&Random.value<0.6f)return CrystalShots(t);
            if(cl&&now-lastTele>Cd(10)&&d<45*S&&Combat.Free(t)&&Random.value<0.4f)return TeleStrike(t);
            if(now-lastPulse>Cd(22)&&d<26*S&&Random.value<0.3f)return Hurricane(t,false);
            if(Random.value<0.35f){pickedPhysical=true;return Charge(t);}
            return null;
        }
        IEnumerator ArmyMove(UnitRef t,float d,int n,float now)
        {
            // CountIn is taken within 12*S of the target's foot and gates the crowd attacks.
            int around=CountIn(Foot(t),12*S);
            bool cl=!HandsTied,sl=!MouthTied;
            if(stance==Stance.Flight)
            {
                if(sl&&now-lastBomb>Cd(8)&&around>=3)return Bombardment(t);
                if(now-lastHurricane>Cd(26)&&around>=8)return Hurricane(t,true);
                // In flight without a crowd worth bombing, it drops to levitation and continues
                // down the ground list.
                SetStance(Stance.Levitate);
            }
            if(cl&&now-lastErupt>Cd(12)&&around>=5&&Random.value<0.5f)return Eruption(t);
            if(cl&&now-lastThrow>Cd(8)&&around>=2&&Random.value<0.5f)return TeleThrow(t);
            if(sl&&now-lastCorona>Cd(5)&&Random.value<0.5f)return CoronaBeam(t);
            if(now-lastPulse>Cd(20)&&CountIn(pos,16*S)>=8)return Hurricane(t,false);
            if(!CrystalsTied&&now-lastShots>Cd(6)&&Random.value<0.4f)return CrystalShots(t);
            if(d<9*S&&now-lastTail>2.5f&&!LegsTied)return TailSwing(t,false);
            if(d<7*S&&cl)return SpaceClaw(t,false);
            // Never returns null: the last resort is Charge with bound arms, TeleThrow otherwise.
            if(!cl)return Charge(t);
            return TeleThrow(t);
        }
        // Did this target gain ground on us since we last measured?
        bool Closing(UnitRef t)
        {
            float d=Hydra.Flat(Foot(t),pos);
            float prev;
            // The first measurement only stores the distance and reports false. After that each
            // call compares with the previous call, then overwrites it.
            if(!lastDist.TryGetValue(t.id,out prev)){lastDist[t.id]=d;return false;}
            lastDist[t.id]=d;
            // The target must have closed by more than 0.5*S to count.
            return d<prev-0.5f*S;
        }
        // During a running fight all incoming damage goes through TakeHit; outside it the raw value passes.
        public float OnIncomingDamage(float damage,object[] args)
        {
            // Held at death: take nothing.
            if(deathHold)return 0f;

            // Damage passes through unchanged when raw mode is set, before init, after death, or
            // outside a running battle.
            if(takeRaw||!inited||dead||dying||!Game.BattleRunning)return damage;
            UnitRef attacker=null;
            // The last argument that is a unit-type component decides the attacker.
            if(args!=null)for(int i=0;i<args.Length;i++)
            {
                Component c=args[i] as Component;
                if(c!=null&&Game.tUnit!=null&&Game.tUnit.IsInstanceOfType(c))attacker=Game.Lookup(c);
            }
            // Hits from himself or from a non-enemy are cancelled.
            if(attacker!=null&&(attacker==u||!u.IsEnemyOf(attacker)))return 0f;
            TakeHit(damage,attacker);
            // The game's own damage is zeroed. TakeHit changes hp, and Tick later writes hp back
            // to the unit.
            return 0f;
        }
        // Dominion resistance against incoming hits.
        float Through(bool energy){return 1f-DomResist;}
    }
}
