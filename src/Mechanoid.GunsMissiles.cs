/*
 * Runs the mechanoid's two weapon pods and its close-range hits. GunsTick checks each idle pod
 * every frame, aims it, and may start a Laser or Salvo coroutine kept in gunCo. That coroutine
 * owns gun[i] until it sets the pod back to Idle and pushes gunReady[i] forward. Both attacks draw
 * on the shared gunEnergy: a salvo costs 5 per missile and a laser costs 15. Salvo adds entries to
 * the missiles list, which MissilesTick steers and moves each frame, calling Boom when a missile
 * arrives, reaches the ground or times out. The remaining methods choose and apply arm, leg and
 * tail strikes, pick a limb to grab, and position a held titan.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
        /// <summary>
        /// Stops both pods at once. Max keeps any later ready time and otherwise delays pod 0 by
        /// 1.5 s and pod 1 by 2.5 s, so the pods do not fire again together.
        /// </summary>
        void GunsOff(){
            for(int i=0;i<2;i++){
                if(gunCo[i]!=null) StopCoroutine(gunCo[i]);
                gunCo[i]=null;gun[i]=Gun.Idle;podGlow[i]=0f;
                gunReady[i]=Mathf.Max(gunReady[i],Time.time+1.5f+i);}
            stormGuns=false;
        }
        /// <summary>
        /// True while any live foe is a titan. GunsTick uses it to hold energy back from small
        /// targets.
        /// </summary>
        bool TitanAbout(){
            for(int i=0;i<foes.Count;i++)
                if(foes[i].unit!=null&&!foes[i].Dead&&IsTitan(foes[i]))return true;
            return false;
        }
        /// <summary>
        /// Checks run in order per pod. Aim is updated before the cooldown, energy, battle and
        /// range checks, so a pod keeps tracking its target while it cannot fire.
        /// </summary>
        void GunsTick(float dt){
            float now=Time.time;bool titan=TitanAbout();
            for(int i=0;i<2;i++){
                if(gun[i]!=Gun.Idle)continue;
                UnitRef pick=PickTarget(i);
                if(pick!=null)podAim[i]=Aim(pick)-podT[i].position;
                else podAim[i]=fwd;
                if(pick==null||now<gunReady[i])continue;
                if(gunEnergy<5)continue;
                if(!Game.BattleRunning)continue;
                if((Aim(pick)-chest).magnitude>80f*S)continue;
                bool titanTarget=IsTitan(pick);
                int crowd=Crowd(Foot(pick),7f*S);
                // Number of missiles the current energy pays for. For example, 23 energy gives 4.
                int avail=(int)(gunEnergy/5f);
                if(titanTarget){
                    // A titan more than 40*S away, or one Reachable rejects, raises the laser
                    // chance from 25% to 60%. Otherwise the pod fires 3 or 4 missiles, because the
                    // int Random.Range excludes its upper bound, and never more than avail.
                    bool far=(Aim(pick)-chest).magnitude>40f*S||!Reachable(pick);
                    if(gunEnergy>=15f && Random.value<(far?0.6f:0.25f))
                        gunCo[i]=StartCoroutine(Laser(i,pick));
                    else gunCo[i]=StartCoroutine(
                        Salvo(i,pick,Mathf.Min(avail,Random.Range(3,5)),false));
                } else {
                    // While a titan is about and energy is 30 or less, small targets are skipped
                    // for one second so energy stays available for the titan.
                    if(titan&&gunEnergy<=30f){gunReady[i]=now+1f;continue;}
                    // Crowd size picks the attack. With 8 foes near the target there is a 50%
                    // laser chance if 15 energy is left, otherwise a salvo of up to 5. With 4
                    // foes, up to 4 missiles. With fewer than 3, a 2-missile salvo only when
                    // energy is above 40 and no titan is about; otherwise the pod retries in one
                    // second.
                    if(crowd>=6&&gunEnergy>=15f && Random.value<0.5f)
                        gunCo[i]=StartCoroutine(Laser(i,pick));
                    else if(crowd>=3) gunCo[i]=StartCoroutine(
                        Salvo(i,pick,Mathf.Min(avail,Mathf.Min(5,crowd)),false));
                    else if(gunEnergy>40f&&!titan)gunCo[i]=StartCoroutine(
                        Salvo(i,pick,Mathf.Min(avail,2),false));
                    else gunReady[i]=now+1f;
                }
            }
        }
        /// <summary>
        /// Pod 0 always takes the main target. Pod 1 scores foes within 80*S and falls back to the
        /// main target if none qualifies.
        /// </summary>
        UnitRef PickTarget(int i){
            if(i==0||foes.Count<2)return target;
            UnitRef best=null;float bestS=-1000f;
            for(int k=0;k<foes.Count;k++){
                UnitRef f=foes[k];if(f.unit==null||f.Dead)continue;
                float dist=(Aim(f)-chest).magnitude;if(dist>80f*S)continue;
                // A titan scores 100, others score 10 per nearby foe, minus 0.2 per unit of
                // distance, and the main target loses 5 so pod 1 tends to split fire. A titan 50
                // away scores 90, and a foe with 9 neighbours at 10 away scores 88.
                float s=(IsTitan(f)?100f:Crowd(f.Center,7f*S)*10f)-dist*0.2f
                        +(f==target?-5f:0f);
                if(s>bestS){bestS=s;best=f;}
            }
            return best??target;
        }
        /// <summary>
        /// Answers an attacker with a quick 2-missile salvo, only when the pod is idle, the listed
        /// flags allow it, and at least 10 energy pays for both missiles.
        /// </summary>
        void Counter(UnitRef a,int i){
            if(a==null||a.unit==null||a.Dead||gone[0]||packOff||gun[i]!=Gun.Idle
                ||downT>0f||gunEnergy<10f)return;
            gunCo[i]=StartCoroutine(Salvo(i,a,2,true));
        }
        IEnumerator Laser(int i,UnitRef t){
            // The charge phase lasts 1.3 s and the beam lasts 1.25 s. The full 15 energy is taken
            // up front, floored at zero.
            gun[i]=Gun.Charging;gunEnergy=Mathf.Max(0f,gunEnergy-15f);Vector3 aimPt=Aim(t);
            Titans.Warn(t,u,muzzle[i]);
            if(t.hydra!=null)t.hydra.RayWarning();
            float tt=0f,fxT=0f;
            while(tt<1.3f){
                float dt=Time.deltaTime;tt+=dt;float a=tt/1.3f;
                // Follows the target while it lives. Once it dies, the last aim point is kept.
                if(t.unit!=null&&!t.Dead)aimPt=Aim(t);
                podAim[i]=aimPt-podT[i].position;podGlow[i]=a;
                fxT-=dt;
                // The effect key is instance ID*8+6+pod, so each pod has its own charge slot,
                // separate from the beam slot +3+pod.
                VfxKit.Charge(muzzle[i],podDir[i],a,0.5f*S,BeamStyle.Laser,
                    GetInstanceID()*8+6+i);
                if(fxT<=0f){
                    fxT=0.04f;
                    Vector3 m=muzzle[i];
                    Fx.Star(m,(0.6f+2.6f*a)*S,MePal.BeamCore,0.06f);
                    for(int k=0;k<2;k++){
                        // Streaks start 6*S from the muzzle at the start of the charge and 2*S at
                        // the end, so they converge as the charge builds.
                        Vector3 o=m+Random.onUnitSphere*((6f-4f*a)*S);
                        Fx.Line(o,Vector3.Lerp(o,m,0.7f),0.12f*S,
                            Pal.A(MePal.Beam,0.7f),0.08f,true);
                    }
                    if(Random.value<0.35f)
                        Fx.Ring(m,Fx.Rot(podDir[i],Vector3.up),(3.5f-2.5f*a)*S,
                            0.4f*S,0.16f,Pal.A(MePal.Beam,0.6f),true,true);
                    if(a>0.7f)Fx3D.Sparks(m,podDir[i],3,6f,MePal.BeamCore,MePal.Beam,
                        0.04f);
                }
                yield return null;
            }
            Sfx.MechSound(MechCue.Cannon,muzzle[i],1f);
            gun[i]=Gun.Firing;recoil[i]=1f;
            Fx3D.Flash(muzzle[i],MePal.Beam,40f*S,6f,0.25f);
            Fx.Ring(muzzle[i],Fx.Rot(podDir[i],Vector3.up),0.5f*S,8f*S,0.3f,
                Pal.A(MePal.BeamCore,0.8f),true,true);
            ScreenFx.Shake(1.2f,0.4f);
            float tick=0f,ringT=0f,scorchT=0f;tt=0f;
            while(tt<1.25f){
                float dt=Time.deltaTime;tt+=dt;
                Vector3 m=muzzle[i];
                // An evader redirects the beam to its decoy and the beam ends exactly there.
                // Without an evader, the aim slides toward the target at 32*S per second, so a
                // fast target can outrun the beam.
                IBeamEvader evade=Titans.Evader(t);
                Vector3 want=evade!=null?evade.Decoy
                    :(t.unit!=null&&!t.Dead?Aim(t):aimPt);
                if(evade!=null)evade.BeamOn(m,MePal.Beam);
                aimPt=evade!=null?want:Vector3.MoveTowards(aimPt,want,32f*S*dt);
                podAim[i]=aimPt-podT[i].position;
                Vector3 dir=aimPt-m;dir=dir.sqrMagnitude>1e-4f?dir.normalized:podDir[i];
                float dist=95f*S;
                // Beam reach is 95*S, cut short where a downward beam meets groundY. With the
                // muzzle 20 above ground and dir.y of -0.5, the beam is 40 long.
                if(dir.y<-0.02f)dist=Mathf.Min(dist,(m.y-groundY)/-dir.y);
                Vector3 end=evade!=null?aimPt:m+dir*dist;
                // A levi may hold the beam on its shield point. While held, the beam leaves no
                // scorch and the held target takes no tick damage.
                bool hold=evade==null&&t.levi!=null&&t.levi.TurnBeam(u,m);
                if(hold)end=t.levi.ShieldPoint;
                float wob=1f+0.15f*Mathf.Sin(tt*40f);
                // Width stays full until the last 0.2 s, then falls linearly to zero at 1.25 s.
                float fade=Mathf.Min(1f,(1.25f-tt)/0.2f);
                VfxBeam.Draw(BeamStyle.Laser,m,end,0.9f*S*wob*fade,
                    GetInstanceID()*8+3+i);
                ringT-=dt;
                if(ringT<=0f){
                    ringT=0.05f;float len=(end-m).magnitude;
                    for(int k=0;k<3;k++){
                        // Three rings run along the beam a third of its length apart, each
                        // covering the full length in 1/1.6 s.
                        float ph=Mathf.Repeat(tt*1.6f+k/3f,1f);
                        Fx.Ring(m+dir*(len*ph),Fx.Rot(dir,Vector3.up),
                            1.4f*S,3.2f*S,0.1f,Pal.A(MePal.Beam,0.5f),true,true);
                    }
                    Fx3D.Flash(end,MePal.Beam,22f*S,4f,0.08f);
                    Fx3D.Sparks(end,-dir+Vector3.up,8,13f,
                        MePal.BeamCore,MePal.Beam,0.06f);
                    Fx.Blast(end,6f*S,6f);
                }
                scorchT-=dt;
                if(scorchT<=0f&&!hold){
                    scorchT=0.08f;Vector3 g=OnGround(end);
                    // Scorch marks only appear when the beam end lies within 3*S of the ground
                    // below it.
                    if(Mathf.Abs(g.y-end.y)<3f*S){
                        Fx.GroundCrack(g,Vector3.up,2.6f*S,true,false,false);
                        Fx.Scorch(g,Vector3.up,2f*S);
                        Fx3D.DustPuff(g+Vector3.up*0.5f,2.6f*S);
                        Fx3D.Fireball(g+Vector3.up*S,1.1f*S,false);
                    }
                }
                tick+=dt;
                // Damage ticks every 0.1 s, about twelve over the beam. Subtracting 0.1 rather
                // than zeroing keeps the leftover time, so long frames do not drop ticks.
                if(tick>=0.1f){tick-=0.1f;
                    if(hold)t.levi.Turned(MePal.Beam,MePal.BeamCore,1.4f*S,85f);
                    for(int k=0;k<foes.Count;k++){UnitRef f=foes[k];
                        if(f.unit==null||f.Dead)continue;
                        if(hold&&f==t)continue;
                        // Hit width around the beam segment is 3.2*S for giants and 1.9*S plus 0.3
                        // per size for other foes.
                        if(SegDist(Aim(f),m,end)>(f.Giant?3.2f*S
                            :1.9f*S+0.3f*Hydra.SizeOf(f)))continue;
                        if(IsTitan(f))Hurt(f,85f,Vector3.zero);
                        else Hurt(f,75f,dir*5f+Vector3.up*5f);
                    }
                } else if(hold) t.levi.Turned(MePal.Beam,MePal.BeamCore,1.4f*S,0f);
                yield return null;
            }
            // Cooldown after a laser is 7 to 10 s.
            podGlow[i]=0f;gun[i]=Gun.Idle;gunCo[i]=null;
            gunReady[i]=Time.time+Random.Range(7f,10f);
        }
        IEnumerator Salvo(int i,UnitRef t,int n,bool quick){
            // Re-clamps the count to what energy pays for. With zero, the coroutine ends without
            // firing and leaves gun[i] Idle.
            n=Mathf.Min(n,(int)(gunEnergy/5f));
            if(n<=0){gunCo[i]=null;yield break;}
            gun[i]=Gun.Salvo;gunEnergy=Mathf.Max(0f,gunEnergy-5f*n);
            // Windup is 0.12 s for a quick counter and 0.35 s otherwise. The pod tilts upward
            // while glow ramps to 0.4.
            float tt=0f;float wind=quick?0.12f:0.35f;
            while(tt<wind){
                tt+=Time.deltaTime;
                Vector3 dir=t.unit!=null?Aim(t)-podT[i].position:podDir[i];
                podAim[i]=(dir.normalized+Vector3.up*0.6f).normalized;
                podGlow[i]=0.4f*tt/wind;
                if(Random.value<0.5f)
                    Fx.Star(podTop[i]+Random.insideUnitSphere*0.5f*S,0.6f*S,MePal.Missile,0.06f);
                yield return null;
            }
            List<UnitRef>near=new List<UnitRef>();
            bool titan=IsTitan(t);
            // Against a non-titan, missiles are shared round-robin among non-titan foes within 8*S
            // flat distance of the target. If none is found, all go to the target itself.
            if(!titan)for(int k=0;k<foes.Count;k++){UnitRef f=foes[k];if(f.unit==null||f.Dead)continue;
                if(!IsTitan(f)&&t.unit!=null&&Hydra.Flat(f.Center,t.Center)<8f*S)near.Add(f);}
            if(near.Count==0)near.Add(t);
            for(int k=0;k<n;k++){
                Quaternion qpod=podT[i].rotation;
                // Launch points alternate sides by 0.3*S and step along the pod every two
                // missiles, cycling over five rows. Missiles 0 and 1 start at -1.1088*S, and
                // missiles 2 and 3 start at -0.4158*S.
                Vector3 origin=podT[i].position
                    +qpod*new Vector3((k%2==0?-0.3f:0.3f)*S,KiryuRest.PodTop.y*S,
                    Mathf.Lerp(-1.1088f,1.6632f,(k/2%5)/4f)*S);
                Vector3 dir=(Vector3.up*1.2f+podDir[i]*0.4f
                    +right*Random.Range(-0.7f,0.7f)-fwd*0.3f).normalized;
                UnitRef tt2=titan?t:near[k%near.Count];
                Sfx.MechSound(MechCue.MissileLaunch,origin,0.5f);
                missiles.Add(new Missile{p=origin,last=origin,v=dir*(20f*S),t=tt2,
                    aimAt=tt2.unit!=null?(tt2.Giant?Aim(tt2):tt2.Center):origin+podDir[i]*20f});
                recoil[i]=0.35f;
                Fx.Star(origin,1f*S,MePal.Missile,0.08f);
                Fx3D.Steam(origin,2,0.9f*S);
                // Waits 0.07 s between launches.
                float w=0f;while(w<0.07f){w+=Time.deltaTime;yield return null;}
            }
            podGlow[i]=0f;gun[i]=Gun.Idle;gunCo[i]=null;
            // Cooldown is 4 s after a counter salvo and 6 to 9 s otherwise.
            gunReady[i]=Time.time+(quick?4f:Random.Range(6f,9f));
        }
        void MissilesTick(float dt){
            // Iterates backwards so RemoveAt does not skip the next missile.
            for(int i=missiles.Count-1;i>=0;i--){
                Missile m=missiles[i];
                m.age+=dt;
                if(m.t!=null&&m.t.unit!=null&&!m.t.Dead)
                    m.aimAt=m.t.Giant?Aim(m.t):m.t.Center;
                Vector3 want=m.aimAt-m.p;
                // Speed ramps from 20*S to 50*S over 0.7 s. Turn rate ramps from 1.5 to 9 rad/s
                // between 0.15 s and 0.75 s of age, so launches arc before homing; at age 0.45 the
                // rate is 5.25.
                float speed=Mathf.Lerp(20f,50f,Mathf.Clamp01(m.age/0.7f))*S;
                float rate=Mathf.Lerp(1.5f,9f,Mathf.Clamp01((m.age-0.15f)/0.6f));
                m.v=Vector3.RotateTowards(m.v,want.sqrMagnitude>1e-4f?want.normalized*speed:m.v,
                    rate*dt,40f*S*dt);
                // Renormalising fixes the speed whatever RotateTowards returned. Black hole pull
                // is added afterwards, so it can bend and speed the missile, and a missile
                // swallowed by it vanishes without exploding.
                m.v=m.v.normalized*speed;
                if(BlackHole.Active!=null){
                    m.v+=BlackHole.Accel(m.p)*dt;
                    if(BlackHole.Inside(m.p)){missiles.RemoveAt(i);continue;}
                }
                m.last=m.p;
                m.p+=m.v*dt;
                // The identity hash times 4 gives each missile its own trail keys, key and key+1.
                int key=RuntimeHelpers.GetHashCode(m)*4;
                Vector3 back=-m.v.normalized;
                VfxTrails.Push(key,m.p,0.35f*S,new Color(0.78f,0.77f,0.76f,0.5f),1.6f,false,3.5f);
                VfxTrails.Push(key+1,m.p,0.22f*S,Pal.A(MePal.Missile,0.95f),0.14f,true,0f);
                Glyphs.Glow(m.p,0f,0.7f*S,Pal.A(MePal.Missile,0.9f),0f,true);
                Glyphs.Glow(m.p+back*0.25f*S,0f,0.35f*S,Color.white,0f,true);
                Fx.Line(m.p,m.p+back*1.2f*S,0.3f*S,Pal.A(MePal.Missile,0.8f),0f,true);
                m.fxT-=dt;
                if(m.fxT<=0f){m.fxT=0.08f;Fx3D.Steam(m.p,1,0.7f*S);}
                float r=m.t!=null&&m.t.Giant?2.8f*S:1.2f*S;
                // Ground contact only counts after 0.3 s, so missiles launched near the ground are
                // not detonated at once. Any missile explodes after 4.5 s.
                bool ground=m.p.y<groundY+0.3f&&m.age>0.3f;
                if((m.aimAt-m.p).magnitude<r||ground||m.age>4.5f){Boom(m);missiles.RemoveAt(i);}
            }
        }
        void Boom(Missile m){
            Vector3 o=m.p;Sfx.MechSound(MechCue.MissileImpact,o,0.55f);
            VfxKit.Explosion(o,1.05f*S,BlastKind.Ordnance,m.v);
            Fx.Blast(o,5f*S,6f);
            UnitRef d=m.t;
            // Titan damage goes only to the missile's own target, and only within 6*S for giants
            // or 3.5*S otherwise. Ult missiles take their own hit path; others apply Share.
            if(d!=null&&d.unit!=null&&!d.Dead&&(Aim(d)-o).magnitude<(d.Giant?6f:3.5f)*S
                &&IsTitan(d)){
                if(m.ult){UltMissileHit(d,o,m.v);}
                else Share(d,m.share);
            }
            if(m.wreck)KaijuWorld.Hit(o,3.6f*S,55f,
                m.v.sqrMagnitude>1e-4f?m.v.normalized:Vector3.down,Harm.Fire,Blow.Crush);
            // Splash hits every live non-titan within 3.2*S plus 0.3 per size. Knockback is 8
            // horizontally away from the blast plus 8 upward, or straight up at the center.
            for(int i=0;i<foes.Count;i++){UnitRef f=foes[i];
                if(f.unit==null||f.Dead)continue;
                if(IsTitan(f))continue;
                Vector3 dlt=f.Center-o;
                if(dlt.magnitude>3.2f*S+0.3f*Hydra.SizeOf(f))continue;
                dlt.y=0f;Hurt(f,m.dmg,
                    (dlt.sqrMagnitude>1e-4f?dlt.normalized:Vector3.up)*8f+Vector3.up*8f);
            }
        }
/// <summary>
/// Boosted strikes run at 0.55 of normal timing.
/// </summary>
float Tempo{get{return boosted?0.55f:1f;}}
        void BoostFx(){
            jet=JetsOk?1f:0f; Rush(fwd,7f);
bool hyper=raging||berserk;
            // Raging or berserk raises the afterimage chance from 25% to 45% per call.
            if(Random.value<(hyper?0.45f:0.25f))
                Ghost(hyper?0.3f:0.18f,
                    Pal.A(hyper?MePal.Rage:MePal.Jet,0.3f));
        }
        /// <summary>
        /// Prefers the arm on the target's side, with a 30% chance of swapping. Falls back to the
        /// other arm, and returns -1 when neither works.
        /// </summary>
        int PickArm(UnitRef t){
            int si=(Vector3.Dot(Foot(t)-pos,right)>=0f)?1:0;
            if(Random.value<0.3f)si=1-si;
            if(!ArmOk(si)){if(!ArmOk(1-si))return -1;return 1-si;}
            return si;
        }
        int PickLeg(){
            int i=(Random.value<0.5f)?0:1;
            if(!LegOk(i)){ if(!LegOk(1-i))return -1;return 1-i; }
            return i;
        }
        /// <summary>
        /// All choices share one roll r, so Stomp (r below 0.35) is only reached when a tail swing
        /// is not possible. Legs are offered only while both work. Titans are never stomped and get
        /// a lower kick chance.
        /// </summary>
        IEnumerator BasicStrike(UnitRef t,int near){
            bool titan=IsTitan(t);
            boosted=JetsOk&&Random.value<0.3f;
            float r=Random.value;
            int arm=PickArm(t);int leg=(LegOk(0)&&LegOk(1))?PickLeg():-1;
            if(TailOk&&near>=3&&Time.time-lastSwing>5f&&r<0.6f)
                return TailSwing(t);
            else if(!titan&&leg>=0&&r<0.35f) return Stomp(leg,t);
            else if(leg>=0&&r<(titan?0.3f:0.5f)) return Kick(leg,t);
            else if(arm>=0) return ArmStrike(arm,t,Random.value<0.5f,1f);
            else if(leg>=0) return Kick(leg,t);
            else if(TailOk) return TailSwing(t);
            // With no usable limb, striking is put off for one second.
            nextStrikeAt=Time.time+1f;
            return Wait(0.3f);
        }

        void ArmHit(int side,UnitRef main,float dmg,float power,bool punch){
            // An extended active blade doubles damage. S_ is the side sign that pushes a slashed
            // foe outward: -1 for the left arm.
            bool hot=bladesOn&&bladeOut[side]>0.5f;
            float S_=side==0?-1f:1f;
            float mult=(hot?2f:1f)*power;
            Vector3 nock=handPos[side];Vector3 tip=BladeTip(side);
            Fx.Clash(tip,fwd,hot||power>1.2f);
            Fx3D.Sparks(tip,fwd+Vector3.up,8,10f,Color.white,
                hot?MePal.Gold:MePal.Hazard,0.05f);
            ScreenFx.Shake(0.35f+0.3f*power,0.15f);
            if(hot||power>1.2f) ScreenFx.Hitstop(0.05f,0.05f);
            bool caught=false;
            for(int i=0;i<foes.Count;i++){
                UnitRef f=foes[i];if(f.unit==null||f.Dead)continue;
                bool titan=IsTitan(f);
                if(titan&&f!=main)continue;
                Vector3 cp=Aim(f);
                // Tests distance to the hand-to-blade-tip segment. Only the main titan can be hit,
                // within 5*S; others are hit within 2*S, or 2.6*S with a hot blade, plus 0.3 per
                // size.
                if(SegDist(cp,nock,tip)>(titan?5f*S:(hot?2.6f:2f)*S+0.3f*Hydra.SizeOf(f)))continue;
                caught=true;
                Vector3 vel=titan?Vector3.zero
                    :(punch? fwd*15f+Vector3.up*6f
                        : (-right*(S_*10f)+fwd*6f+Vector3.up*6f));
                // Titans take an extra 1.5% of max health and no knockback. With 20 damage against
                // 4000 max health, a hot hit deals (20+60)*2 = 160.
                Hurt(f,(titan?dmg+0.015f*f.MaxHealth:dmg)*mult,vel);
                if(hot){
                    Vector3 ap=Aim(f);
                    for(int k=0;k<3;k++)
                        Zap(tip,ap+Random.insideUnitSphere*(0.5f*Hydra.SizeOf(f)+0.5f),
                            0.14f*S,0.12f,MePal.Gold);
                    Fx3D.Flash(ap,MePal.Gold,10f*S,3f,0.1f);
                }
            }
            if(caught)ImpactSound(tip);
            if(caught&&hot)Fx.Star(tip,2.2f*S,MePal.Gold,0.1f);
        }
        void FootHit(Vector3 at,UnitRef main,float dmg,Vector3 vel,float radius){
            bool any=false;
            Fx.Clash(at,fwd,true);
            Fx3D.Sparks(at,fwd+Vector3.up,8,10f,Color.white,MePal.Hazard,0.05f);
            ScreenFx.Shake(0.6f,0.18f);
            for(int i=0;i<foes.Count;i++){UnitRef f=foes[i];
                if(f.unit==null||f.Dead)continue;
                bool titan=IsTitan(f);
                if(titan&&f!=main)continue;
                Vector3 cp=Aim(f);
                // Uses a sphere around the foot with the same titan rule as ArmHit. The impact
                // sound plays once, on the first foe hit.
                if((cp-at).magnitude>(titan?5.5f*S:radius*S+0.3f*Hydra.SizeOf(f)))continue;
                if(!any)ImpactSound(at);
                any=true;
                Hurt(f,titan?dmg+0.015f*f.MaxHealth:dmg,titan?Vector3.zero:vel);
                if(!titan)Crater.Track(f,Hydra.SizeOf(f));
            }
        }
        Vector3 HandFor(int k){
            // Picks hand points below the hand, alternating arms when both work: k 0 and 1 sit
            // 0.4*S down and k 2 and 3 sit 0.8*S down. Otherwise every point uses whichever arm
            // works, or arm 1 if ArmOk(0) fails.
            int arm=(ArmOk(0)&&ArmOk(1))?k%2:(ArmOk(0)?0:1);
            return handPos[arm]-Vector3.up*((0.4f+0.4f*(k/2))*S);}
        Vector3 LimbGuess(UnitRef t){
            // For a titan, the guess is its foot raised by height; a giant's foot point is also
            // pushed 1.6*S toward the mech.
            if(t==null||t.unit==null)return tailAim;
            if(!IsTitan(t)) return t.Center;
            Vector3 f=Foot(t);
            Vector3 away=pos-f;away.y=0f;
            away=away.sqrMagnitude>1e-4f?away.normalized:-fwd;
            return f+away*(t.Giant?1.6f*S:0f)
                +Vector3.up*(t.Giant?2.2f*S:0.5f*Hydra.SizeOf(t));
        }
        void GraspPick(UnitRef t){
            // For giants, reads the first non-null body component's "root" by reflection and grabs
            // the nearest active shin, shank or lower bone. For other units, grabs the rigidbody
            // closest to the guess.
            graspT=null;graspOn=t;
            if(t==null||t.unit==null)return;
            Vector3 guess=LimbGuess(t);
            if(t.Giant){
                Component big=t.hydra!=null?(Component)t.hydra
                    :t.beast!=null?(Component)t.beast
                    :t.levi!=null?(Component)t.levi
                    :t.phoenix!=null?(Component)t.phoenix
                    :t.orga!=null?(Component)t.orga
                    :t.gigan!=null?(Component)t.gigan
                    :t.mothra!=null?(Component)t.mothra
                    :t.sgod!=null?(Component)t.sgod
                    :t.bio!=null?(Component)t.bio
                    :(Component)t.mech;
                Transform rt=big!=null?Reflect.Get(big,"root") as Transform:null;Transform best=null;
                if(rt!=null){
                    float bd=float.MaxValue;
                    foreach(Transform k in rt.GetComponentsInChildren<Transform>(false)){
                        string nm=k.name;
                        if(nm!="shin"&&nm!="shank"&&nm!="lower")continue;
                        Vector3 c=k.position+k.forward*(0.12f*Hydra.SizeOf(t));
                        float d=(c-pos).sqrMagnitude;
                        if(d<bd){bd=d;best=k;guess=c;}
                    }
                }
                graspT=best;
            } else if(t.rigs!=null){
                float bd=float.MaxValue;
                for(int i=0;i<t.rigs.Length;i++){
                    Rigidbody r=t.rigs[i];if(r==null)continue;
                    float d=(r.position-guess).sqrMagnitude;
                    if(d<bd){bd=d;graspT=r.transform;}
                }
                if(graspT!=null)guess=graspT.position;
            }
            // Storing the grab point in bone space lets LimbOf follow the bone as it moves.
            if(graspT!=null)graspLocal=graspT.InverseTransformPoint(guess);
        }
        Vector3 LimbOf(UnitRef t){
            // Uses the stored bone only while it belongs to the current grasp target, is active,
            // and that target is alive.
            if(graspT!=null&&t==graspOn&&graspT.gameObject.activeInHierarchy
                &&t.unit!=null&&!t.Dead)return graspT.TransformPoint(graspLocal);
            return LimbGuess(t);
        }
        static float TitanScale(UnitRef t){
            if(t==null)return 1f;
            if(t.beast!=null)return t.beast.Scale;
            if(t.hydra!=null)return t.hydra.Scale;
            if(t.levi!=null)return t.levi.Scale;
            if(t.phoenix!=null)return t.phoenix.Scale;
            if(t.mech!=null)return t.mech.Scale;
            if(t.orga!=null)return t.orga.Scale;
            if(t.gigan!=null)return t.gigan.Scale;
            if(t.mothra!=null)return t.mothra.Scale;
            if(t.sgod!=null)return t.sgod.Scale;
            if(t.bio!=null)return t.bio.Scale;
            // Without a known body component, scale comes from size, floored at 0.5. A size of 4
            // gives 1.2.
            return Mathf.Max(0.5f,Hydra.SizeOf(t)*0.3f);
        }
        void Pin(UnitRef t,bool held,Vector3 chestAt,Vector3 headWay,float writhe){
            // Acts only on the current prey while it is held. A beast poses itself; others are
            // kept 1.5 scale units above the ground under chestAt.
            if(!held||t==null||t.unit==null||prey!=t)return;
            if(t.beast!=null){t.beast.PinnedPose(chestAt,headWay,writhe);preyAt=Aim(t);return;}
            Keep(t,OnGround(chestAt)+Vector3.up*(1.5f*TitanScale(t)),180f+writhe);
        }
        void Jolt(UnitRef t,bool held,float k){
            if(t==null||t.unit==null)return;
            if(held&&t.beast!=null){t.beast.PinnedJolt(k);return;}
            if(t.hydra!=null&&Random.value<0.5f)t.hydra.Thrash();
        }
        Vector3 MountSeat(UnitRef t,bool held,Vector3 pinAt,Vector3 headWay){
            // The seat sits behind the pin point, or the target's ground point when not held, by
            // 2.2 titan scale plus 0.6*S along headWay.
            return (held?pinAt:OnGround(Aim(t)))
                -headWay*(2.2f*TitanScale(t)+0.6f*S);
        }
    }
}
