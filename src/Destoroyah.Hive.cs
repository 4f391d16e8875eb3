/*
 * Runs the optional behaviours of this giant: cutscene holds, flight holds driven from outside,
 * hive division, mitosis, recombination and regrowth, fragments drawn back into the core, and
 * gripping a foe. CinemaHold and SkyHold each set a flag and start a coroutine. The coroutine ends
 * the hold unless CinemaPose or CinemaRoar, or SkyPose, refreshes its timestamp in time. The
 * Release and Fall methods clear the flag at once. HiveTick and MitosisTick are throttled timers
 * that choose when Division, Recombine, Mitosis or Regrowth coroutines start. GripStart fills the
 * grip state; GripDrive and GripFollow then clamp the held point to the limb's reach and move the
 * foe each frame through Place_.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        // =====================================================================
        // CUTSCENE TOOLS: let him hold an action (look at something, snarl,
        // roar) for a moment while a cutscene plays, and be let go after.
        // =====================================================================
        /// <summary>Begin a cutscene hold: look ahead and stop.
        /// Returns false if he cannot be held right now.</summary>
        internal bool CinemaHold()
        {
            // Refuses when he is not fighting, is downed, is held by something else, or is not in
            // the Perfect form. In those states the pose loop would conflict with other control.
            if (!Fighting || downT > 0f || held || form != DeForm.Perfect) return false;
            if (!Combat.May(u)) return false;
            // Stops any running action first, so that it does not keep steering the body against
            // the hold loop.
            if (busy) Interrupt();
            // A cineRoar below zero means the snarl branch runs. cineAt uses unscaled time, so the
            // 1.5 s timeout still passes when Time.timeScale is lowered.
            cineAt = Time.unscaledTime; cineRoar = -1f;
            // Default gaze point until CinemaPose supplies one: 30 scaled units ahead of the
            // chest.
            cineLook = Chest + Fwd * 30f * S;
            StartCoroutine(Run(CinemaHeld(), false));
            Combat.Bind(u, Combat.Kind.Cinema);
            return true;
        }
        private IEnumerator CinemaHeld()
        {
            cineHeld = true; staying = true;
            // The hold lapses after 1.5 s of real time without a refresh from CinemaPose or
            // CinemaRoar, or when CinemaRelease clears cineHeld.
            while (cineHeld && Fighting && Time.unscaledTime - cineAt < 1.5f)
            {
                float dt = Time.deltaTime;
                headBusy = true;
                TurnTo(cineLook, 60f, dt);
                headLook = cineLook;
                // Bleeds off any motion at 10*S per second, so he comes to a stop instead of
                // sliding.
                vel = Vector3.MoveTowards(vel, Vector3.zero, 10f * S * dt);
                // The snarl pose scales with cineSnarl. For example, a snarl of 1 gives wingSpread
                // 0.9, wingRaise 10, lean 10 and eyeK 1, while a snarl of 0 leaves only wingSpread
                // 0.5 and eyeK 0.5.
                if (cineRoar < 0f) { wingSpread = 0.5f + 0.4f * cineSnarl; wingRaise = 10f * cineSnarl; lean = 10f * cineSnarl;
                    crouch = 0.2f * cineSnarl; jawWant = 0.2f * cineSnarl; eyeK = 0.5f + 0.5f * cineSnarl; hornK = 0.3f * cineSnarl; }
                else
                {
                    // cineRoar counts up from 0 after CinemaRoar. Nothing resets it inside the
                    // loop, so once roaring he stays in the roar pose until the hold ends.
                    cineRoar += dt; float a = Fx.SS(0f, 0.3f, cineRoar);
                    roarK = a; jawWant = a; wingSpread = 1f; wingRaise = 40f * a; lean = -14f * a; eyeK = 1f; hornK = a; charge = a;
                    // The chance per frame is dt*20. At 60 fps that is a 1 in 3 chance, which
                    // averages about 20 bolts a second.
                    if (UnityEngine.Random.value < dt * 20f)
                        Glyphs.Bolt(Chest + UnityEngine.Random.insideUnitSphere * GirthM * 1.5f,
                                    Chest + UnityEngine.Random.insideUnitSphere * GirthM * 2f,
                                    0.1f * S, Pal.A(DePal.Violet, 0.8f), DePal.Core, 0.6f * S, 1, 0.08f, 0);
                }
                yield return null;
            }
            // Runs on every exit path of the loop, so the next hold starts from the snarl branch
            // with staying cleared.
            cineHeld = false; cineRoar = -1f; staying = false;
        }
        /// <summary>Refresh what he looks at and how hard he snarls while held.
        /// No-op outside a held cutscene.</summary>
        internal void CinemaPose(Vector3 look, float snarl, bool roaring)
        {
            if (!cineHeld) return;
            // Moving cineAt forward restarts the 1.5 s window, so an outside driver must call this
            // at least that often to keep him held.
            cineAt = Time.unscaledTime; cineLook = look; cineSnarl = snarl;
        }
        /// <summary>Play a roar; while held, also kick the body into the
        /// open-jaw roar pose.</summary>
        internal void CinemaRoar()
        {
            // The roar sound always plays. The body pose, flash and ring follow only during a
            // hold.
            Roar(Chest, 1f, true); if (!cineHeld) return;
            // Setting cineRoar to 0 switches CinemaHeld into its roar branch on the next frame and
            // also refreshes the timeout.
            cineAt = Time.unscaledTime; cineRoar = 0f;
            Jolt(-Fwd, 0.5f); Fx3D.Flash(Chest, DePal.Crimson, 40f * S, 4f, 0.4f);
            Fx.Ring(HeadPos, Fx.Rot(Fwd, Vector3.up), 1f * S, 22f * S, 0.6f, Pal.A(DePal.Crimson, 0.5f), true, true);
        }
        internal void CinemaRelease()
        {
            // CinemaHeld sees the flag on its next frame, leaves its loop and resets cineRoar and
            // staying.
            cineHeld = false;
        }
        internal void CinemaBurst()
        {
            // One-shot effects only: ring, mouth bolt, ground dust and horn star. No hold is
            // needed, and no state changes.
            Fx.Ring(Chest, Fx.Rot(Fwd, Vector3.up), 1f * S, 18f * S, 0.4f,
                Pal.A(UnityEngine.Random.value < 0.5f ? DePal.Violet : DePal.Crimson, 0.5f), true, true);
            Glyphs.Bolt(Mouth, Mouth + UnityEngine.Random.onUnitSphere * (6f * S),
                        0.12f * S, Pal.A(DePal.Magenta, 0.9f), DePal.Core, 0.8f * S, 1, 0.12f, 0);
            Fx3D.DustPuff(GroundPos + UnityEngine.Random.insideUnitSphere * 6f * S + Vector3.up * 0.3f,
                          2.4f * S * Titans.Smoke);
            if (HornUp) Fx.Star(HornTip, 2.5f * S, DePal.BladeHot, 0.12f);
        }
        /// <summary>Eye position and the direction the head faces (falls back
        /// to the body's forward when no pose is set).</summary>
        internal void EyeView(out Vector3 eye, out Vector3 outward)
        {
            eye = HeadPos;
            // Takes the head bone's world rotation only when a pose has been applied, a rig exists
            // and the head bone index is valid.
            outward = poseSet && rig != null && bHead >= 0
                ? (rig.world[bHead] * Vector3.forward).normalized : Fwd;
        }

        // =====================================================================
        // FLIGHT: a held flight pose driven from outside, frame by frame.
        // =====================================================================
        internal bool SkyCapable { get { return Fighting && form == DeForm.Perfect && !WingsCrippled; } }
        /// <summary>
        /// Stricter than SkyCapable: he must also be idle, not downed, not held, and not in a
        /// cutscene hold.
        /// </summary>
        internal bool SkyReady { get { return SkyCapable && !busy && downT <= 0f && !held && !cineHeld; } }
        /// <summary>
        /// Reads false as soon as he stops fighting, even if skyHeld is still set.
        /// </summary>
        internal bool SkyHeld { get { return skyHeld && Fighting; } }
        /// <summary>Start the flight hold. Without a pose refresh it lets go
        /// after a second. `self` skips the combat binding.</summary>
        internal bool SkyHold(bool self)
        {
            // Crippled wings, a non-Perfect form or not fighting rule out flight on both paths.
            if (!SkyCapable) return false;
            // Only the outside path asks Combat for permission and interrupts the current action.
            // A self-started hold keeps whatever is running.
            if (!self) {
                if (!Combat.May(u)) return false; Interrupt();
            }
            // skyAt starts the 1 s window that SkyHeldOn measures against.
            aloft = true; skyHeld = true; skyAt = Time.time;
            // The hold starts once it is flagged: its first step runs at once and would otherwise
            // find nothing held.
            if (!self) { StartCoroutine(Run(SkyHeldOn(), false)); Combat.Bind(u, Combat.Kind.Sky); }
            // When self is true no timeout coroutine starts, so the hold lasts until SkyRelease or
            // SkyFall clears skyHeld.
            return true;
        }
        private IEnumerator SkyHeldOn()
        {
            while (skyHeld && Fighting && Time.time - skyAt < 1f) yield return null;
            // The window runs on scaled Time.time, unlike the cinema hold's unscaled timer. Each
            // SkyPose call pushes skyAt forward.
            skyHeld = false;
        }
        /// <summary>One pose frame for the held flight: body position, yaw,
        /// bank, pitch, wingbeat, and a strike toward `strikeAt`.</summary>
        internal void SkyPose(Vector3 chest, float yawDeg, float rollDeg, float pitchDeg,
                              float fly, float flap, float strike, Vector3 strikeAt)
        {
            if (!skyHeld) return;
            // Each pose frame renews the 1 s window and keeps him flagged aloft.
            skyAt = Time.time; aloft = true;
            // The chest point the caller passes sits 3.5*S above the placed position.
            Place(chest - Vector3.up * 3.5f * S);
            yaw = yawDeg; poseOwn = true;
            // fly blends the base pitch from 30° to 65° and pitchDeg is added on top. For example,
            // fly 0.5 with pitchDeg 5 gives 52.5°.
            pitchAdd = Mathf.Lerp(30f, 65f, fly) + pitchDeg;
            // Strips whole turns and keeps the sign. For example, 450° becomes 90°, and -725°
            // loses -720° to give -5°.
            float wholeBanks = Mathf.Floor(Mathf.Abs(rollDeg) / 360f) * 360f * Mathf.Sign(rollDeg);
            bankAdd = Mathf.Clamp(rollDeg - wholeBanks, -360f, 360f);
            headBusy = true; headLook = strikeAt;
            // The wingbeat never drops below 0.4, and a flap of 0.6 or more saturates it at 1.
            wingSpread = 1f; wingBeat = Mathf.Clamp01(flap + 0.4f);
            for (int i = 0; i < 2; i++)
            {
                // strike blends each arm from a rest point 3*S to its side toward a point 6*S from
                // the chest in the strike direction. At 0 the arms stay at the sides; at 1 they
                // reach toward strikeAt.
                armAim[i] = Vector3.Lerp(Chest + Right * Side(i) * (3f * S),
                                         Chest + (strikeAt - Chest).normalized * (6f * S), strike);
                armW[i] = strike; armSnap[i] = strike;
            }
            // Tail and horn join only in strong strikes. The tail weight peaks at 0.7.
            if (strike > 0.6f) { tailAim = strikeAt; tailAimW = strike * 0.7f; hornK = strike; }
            if (strike > 0.8f && PerF(0.3f))
                Glyphs.Bolt(Mouth, strikeAt + UnityEngine.Random.insideUnitSphere * (2f * S),
                            0.1f * S, Pal.A(DePal.Magenta, 0.8f), DePal.Core, 0.6f * S, 1, 0.1f, 0);
        }
        internal void SkyRelease()
        {
            // SkyHeldOn exits on its next frame. Clearing poseOwn stops treating the yaw set by
            // SkyPose as owned.
            skyHeld = false;
            poseOwn = false;
        }
        /// <summary>End the flight hold with a knockback in `dir`.</summary>
        internal void SkyFall(Vector3 dir)
        {
            skyHeld = false;
            // Zeroing invulnUntil ends any invulnerability window before the knockback lands.
            poseOwn = false; invulnUntil = 0f;
            Knock(dir);
        }
        private void HiveTick(float dt)
        {
            // Only the hive's core runs this, and only while idle, not downed and not held.
            if (hive == null || hive.Core != this || busy || downT > 0f || held) return;
            hiveT -= dt; if (hiveT > 0f) return;
            // The timer resets before the setting and battle checks, so the decision runs at most
            // every 0.5 s.
            hiveT = 0.5f;
            if(!Plugin.DeDivide.Value || !Game.BattleRunning) return;
            // A Perfect core weighs division or regrowth. Any other form instead needs four things
            // to recombine: the cooldown passed, at least two living members with hive.Alive at
            // least 28, no member frozen or under noDivideUntil, and WantRecombine's roll.
            if(form==DeForm.Perfect)
            {
                if(aloft) return;
                // If splitting is blocked, he may still rebuild lost mass.
                if(!CanDivide) { RegrowCheck(); return; }
                DeForm[] plan=PlanDivision();
                // Returns right after starting a division, so regrowth is not tried on the same
                // tick.
                if(plan!=null) { StartCoroutine(Run(Division(plan,false),false)); return; }
                RegrowCheck();
            }
            else if(RecombineReady&&hive.Living>=2&&hive.Alive>=28f&&!AnyFrozen&&WantRecombine())
                StartCoroutine(Run(Recombine(),false));
        }
        private void MitosisTick(float dt)
        {
            // Only non-Perfect fragments in the hive take part, and only when idle, not frozen and
            // past noDivideUntil.
            if(form==DeForm.Perfect||hive==null||!Fighting||busy||downT>0f||held||Frozen||Time.time<noDivideUntil||!Plugin.DeDivide.Value) return;
            // Rolls a new interval of 1 to 2 s after each check.
            mitosisT-=dt; if(mitosisT>0f) return; mitosisT=UnityEngine.Random.Range(1f,2f);
            // Below 40% health a fragment does not spend itself on mitosis.
            if(hp<maxHp*0.4f) return;
            // It copies its own form when the hive's lost biomass covers that form's cost (the
            // 0.01 absorbs float error) and the form is below its cap.
            DeForm want=form; bool divide=hive.lost>=Hive.Cost(form)-0.01f&&hive.Count(form)<Hive.Most(form);
            // Otherwise only an Aggregate can still act, by budding a Crawl when a crawler is
            // affordable and under its cap.
            if(!divide&&(form!=DeForm.Aggregate||hive.lost<Hive.Cost(DeForm.Crawl)-0.01f||hive.Count(DeForm.Crawl)>=Hive.Most(DeForm.Crawl))) return;
            if(!divide) want=DeForm.Crawl;
            // The 'mitosis' gate is shared by the whole hive, so all fragments together start at
            // most one mitosis per gate period.
            if(!hive.Ready("mitosis",4f)) return;
            // Spawning must be allowed for this unit's blueprint and team, or the new body could
            // not be created.
            if(!HiveKeeper.CanSpawn(Reflect.Get(u.unit,"unitBlueprint"),u.team)) return;
            hive.Use("mitosis"); StartCoroutine(Run(Mitosis(want),false));
        }
        /// <summary>
        /// Merges the setting, the hive's transform cooldown, noDivideUntil, frozen and ult state,
        /// and spawn permission.
        /// </summary>
        private bool CanDivide { get { return Plugin.DeDivide.Value && hive!=null && hive.TransformReady && Time.time>noDivideUntil && !Frozen && !ultOn && HiveKeeper.CanSpawn(Reflect.Get(u.unit,"unitBlueprint"),u.team); } }
        /// <summary>
        /// Members still under noDivideUntil count as frozen here, so a recent split also blocks
        /// recombination.
        /// </summary>
        private bool AnyFrozen { get { for(int i=0;i<hive.members.Count;i++) if(hive.members[i]!=null&&hive.members[i].Living&&(hive.members[i].Frozen||Time.time<hive.members[i].noDivideUntil)) return true; return false; } }

        /// <summary>Decide whether the whole body should split now, and into what.</summary>
        private DeForm[] PlanDivision()
        {
            if(target==null||UltWanted) return null;
            // cover counts titans within 90*S. local counts living, non-giant foes within 70*S on
            // the ground plane.
            float sp=bodyBio; int cover=TitansNear(90f*S),local=0;
            for(int i = 0; i < foes.Count; i++)
                if(!foes[i].Giant && !foes[i].Dead && Hydra.Flat(foes[i].Center,pos)<70f*S) local++;
            float health=hp/maxHp;
            float roll = UnityEngine.Random.value;
            // Desperation split: under 30% health, more than 12% of maxHp taken recently, hurt
            // within 1.5 s, and a 20% roll.
            if(health<0.3f&&recent>0.12f*maxHp&&Time.time-lastHurtAt<1.5f&&roll<0.2f)
                return Plan(sp, UnityEngine.Random.value<0.5f ? "crawl" : "agg");
            // Swarm split: no titans near, 40 or more small foes close by, and a 4% roll on each
            // half-second check.
            if(cover == 0 && local >= 40 && roll < 0.04f) return Plan(sp,"agg");
            
            return null;
        }
        /// <summary>The division planner: spends the body's biomass on the
        /// forms of the chosen kind (flyer 21, aggregate 7), then fills the
        /// rest with crawlers (3 each, at most 14). Fewer than two bodies is no split.</summary>
        private static DeForm[] Plan(float B,string kind)
        {
            // left is the biomass still unspent. For example, "agg" with 42 gives 6 aggregates and
            // nothing left. "aggcrawl" with 42 gives 3 aggregates and then 7 crawlers from the
            // remaining 21.
            var l=new List<DeForm>(); float left=B;
            switch(kind)
            {
            case"air":for(int i=0;i<2&&left>=21f;i++){l.Add(DeForm.Flying);left-=21f;}break;
            case"mixed":if(left>=21f){l.Add(DeForm.Flying);left-=21f;}for(int i=0;i<3&&left>=7f;i++){l.Add(DeForm.Aggregate);left-=7f;}break;
            case"agg":for(int i=0;i<6&&left>=7f;i++){l.Add(DeForm.Aggregate);left-=7f;}break;
            case"aggcrawl":for(int i=0;i<3&&left>=7f;i++){l.Add(DeForm.Aggregate);left-=7f;}break;
            }
            // Crawlers take whatever remains, at most 14. A remainder under 3 is simply not used:
            // 30 under "agg" gives 4 aggregates and leaves 2.
            while(left>=3f&&CountOf(l,DeForm.Crawl)<14) { l.Add(DeForm.Crawl); left-=3f; }
            // A single body is no split. For example, 5 biomass under "agg" makes one crawler and
            // returns null.
            return l.Count<2?null:l.ToArray();
        }
        private static int CountOf(List<DeForm> l,DeForm f) { int n=0; for(int i=0;i<l.Count;i++) if(l[i]==f) n++; return n; }
        private bool WantRecombine()
        {
            // bio is the hive's total health as a fraction of the configured full health. The
            // floor of 1 guards against a zero setting.
            float since = Time.time - hive.lastTransform,
                  bio = hive.TotalHp / Mathf.Max(1f, Plugin.DeHealth.Value);
            int cover = TitansNear(60f * S);
            // After 40 s apart, the hive always recombines.
            if(since > 40f) return true;
            // With no titan within 60*S, there is a 60% chance on each half-second check.
            if(cover == 0) return UnityEngine.Random.value < 0.6f;
            // Otherwise it needs 15 s apart, more than a quarter of full health, and a 30% roll.
            return since > 15f && bio > 0.25f && UnityEngine.Random.value < 0.3f;
        }
        /// <summary>
        /// The cooldown is 35% of the configured transform cooldown, but at least 8 s. A setting of
        /// 30 gives 10.5 s.
        /// </summary>
        private bool RecombineReady { get { return Time.time - hive.lastTransform >= Mathf.Max(8f, Plugin.DeTransformCooldown.Value * 0.35f); } }

        // --- the tissue bridge: a cluster of red-black fibrous strands between
        // two points. Drawing only. A degenerate span draws nothing.
        private void TissueStrands(Vector3 a, Vector3 b, float k, int count)
        {
            float d = (b - a).magnitude;
            // Skips spans shorter than 0.2*S, and spans whose midpoint Vfx.Seen rejects.
            if(d < 0.2f * S || !Vfx.Seen((a + b) * 0.5f,d)) return;
            for(int s = 0; s < count; s++)
            {
                // The offset depends only on the strand index and id01, not on time, so each
                // strand keeps the same shape from frame to frame.
                Vector3 phase = new Vector3(Mathf.Sin(s * 2.1f + id01 * 6f),Mathf.Cos(s * 1.7f),Mathf.Sin(s * 3.3f)) * (0.35f * S * Girth01);
                Vector3 localFrom = a + phase * 0.5f;
                for(int j = 1; j <= 5; j++)
                {
                    float t = j / 5f;
                    // Each strand sags by sin(πt)·d·0.12·(0.5+k). At mid-span, with d 10 and k
                    // 0.5, that is 1.2 units down.
                    Vector3 np = Vector3.Lerp(a + phase * 0.5f,b + phase * 0.3f,t) + Vector3.down * (Mathf.Sin(t * Mathf.PI) * d * 0.12f * (0.5f + k)) + phase * Mathf.Sin(t * Mathf.PI) * 0.5f;
                    // Strands thin toward the middle. At t 0.5 the width factor is 0.6, and at the
                    // ends it is 1.
                    float strand = Mathf.Lerp(0.05f, 0.35f, k) * S * Mathf.Max(0.4f, Girth01) * (1f - 0.4f * Mathf.Sin(t * Mathf.PI));
                    // The first strand of each bundle is drawn darker than the rest.
                    Glyphs.Line(localFrom,np,strand,s==0 ? new Color(0.35f,0.04f,0.07f,0.95f) : new Color(0.5f,0.07f,0.1f,0.85f),0f,false);
                    localFrom=np;
                }
            }
        }
        // A faint mist visible between the fragments.
        private void DivisionMist(Vector3 c, float q)
        {
            // Random reddish smoke and small bolts rise around c, offset 2 to 3*S upward.
            if(PerF(0.6f)) Chunks.Emit(ChunkKind.Smoke,c+UnityEngine.Random.insideUnitSphere*5f*S+Vector3.up*2f*S,Vector3.up*1.5f+UnityEngine.Random.insideUnitSphere,new Color(.45f,.06f,.1f,.5f),new Color(.2f,.02f,.05f,0f),2f*S,4f*S,1.6f,-0.3f,0.5f,float.NaN);
            if(PerF(0.4f)) Glyphs.Bolt(c+UnityEngine.Random.insideUnitSphere*4f*S+Vector3.up*2f*S,c+UnityEngine.Random.insideUnitSphere*4f*S+Vector3.up*3f*S,0.08f*S,Pal.A(DePal.Magenta,.8f),DePal.Core,.5f*S,0,0.06f,0);
        }

        // Emergency split of the whole body when it is hard pressed.
        private bool TryEmergency(UnitRef by)
        {
            // && binds tighter than ||, so a busy body is refused only while it is also staying.
            if(form!=DeForm.Perfect||hive==null||!Plugin.DeDivide.Value||busy&&staying) return false;
            // At least 60 s must pass since the hive's last emergency split.
            if(Time.time-hive.lastEmergency<60f||Frozen||Time.time<noDivideUntil) return false;
            if(!HiveKeeper.CanSpawn(Reflect.Get(u.unit,"unitBlueprint"),u.team)) return false;
            DeForm[] p=Plan(bodyBio,UnityEngine.Random.value<0.5f?"aggcrawl":"agg"); if(p==null) return false;
            // Keeps him above zero health so the split starts from a living body.
            hp=Mathf.Max(hp,1f);
            Interrupt();
            StartCoroutine(Run(Division(p,true),false));
            return true;
        }
        // --- whether any living hive member is chilled.
        private bool AnyChilled()
        {
            for(int i=0;i<hive.members.Count;i++) if(hive.members[i]!=null&&hive.members[i].Living&&hive.members[i].Chilled) return true;
            return false;
        }

        // A fragment seeking the core, then being drawn into it while the
        // core absorbs.
        private IEnumerator Converge(Destoroyah core)
        {
            // absorbing starts false, so the gathering branch below waits until the core's absorb
            // loop sets it.
            staying = true; absorbing = false;
            float until = Time.time + 5f;
            while(Time.time < until && core != null && core.Fighting)
            {
                float dt=Time.deltaTime;
                // Airborne fragments aim at half their rest altitude above the core instead of its
                // ground point.
                Vector3 dest = core.GroundPos + (Airborne ? Vector3.up * (RestAlt * 0.5f) : Vector3.zero);
                // He moves at 1.3 times his normal speed. The first phase ends once MoveTo returns
                // under 5*S, or after 5 s.
                if(MoveTo(dest, (Airborne ? FlySpeed : WalkSpeed) * 1.3f, dt, true) < 5f * S) break;
                jawWant = 0.4f;
                yield return null;
            }
            // The gathering phase may last until 4 s after the first phase's deadline, so the
            // whole routine takes at most 9 s.
            float hold=until+4f;
            while(core != null && core.Fighting && !gone && Time.time < hold && (absorbing || core.staying))
            {
                float dt=Time.deltaTime; jawWant = 0.3f + 0.3f * Mathf.Sin(Time.time * 9f + id01);
                if(absorbing && absorbInto == core)   // the core's absorb loop gathers us in
                {
                    Vector3 into = core.GroundPos + Vector3.up * 1.5f * S * core.Girth01;
                    // Closes 1−e^(−2.5·dt) of the remaining gap each frame, about 4% at 60 fps,
                    // which gives the same pull at any frame rate.
                    Place(Vector3.Lerp(P3, into, 1f - Mathf.Exp(-2.5f * dt)));
                    massK = Mathf.MoveTowards(massK, 1f, dt * 2f);
                    // absorbK reaches 1 over the core's absorbSpan seconds, and never faster than
                    // 0.5 s.
                    absorbPivot = into; absorbK = Mathf.MoveTowards(absorbK, 1f, dt / Mathf.Max(0.5f, core.absorbSpan));
                    if(PerF(0.3f)) Chunks.Emit(ChunkKind.Blood,Chest,(into-Chest).normalized*6f,DePal.Crimson,DePal.Black,.2f*S*Girth01,.08f*S,.5f,0f,0.3f,groundY);
                }
                yield return null;
            }
            // The reset runs whether the fragment was taken in or the routine timed out.
            absorbing = false; absorbInto = null; massK = 0f; absorbK = 0f;
        }
        private void Vanish()
        {
            // Repeated calls do nothing after the first.
            if(gone) return; gone = true;
            // Marking him busy and removing him from the member list keeps the hive ticks and
            // counts from using him again.
            busy=true; StopBeamSound(); hp = 0f; if(hive != null) hive.members.Remove(this);
            if(root!=null) root.gameObject.SetActive(false);
            // A failure to destroy the unit object is logged once under a fixed key and does not
            // break the caller.
            try { if(u!=null && u.go!=null) Destroy(u.go, 0.05f); }
            catch(Exception ex){ Plugin.WarnOnce("devanish","Destoroyah could not take an absorbed organism out: "+ex.Message); }
        }
        // --- regrowth: rebuilding lost mass ------------------------------------
        private void RegrowCheck()
        {
            // He needs at least 3 lost biomass, the regrow cooldown ready, to be idle, no titan
            // within 40*S, at least 25% health and 25 energy.
            if(hive.lost < 3f || !Ready("regrow",25f) || busy || TitansNear(40f * S) > 0
               || hp < maxHp * 0.25f || !HasEnergy(25f)) return;
            // Only a 40% chance on each passing check.
            if(UnityEngine.Random.value > 0.4f) return;
            StartCoroutine(Run(Regrowth(),false));
        }
        private IEnumerator Regrowth()
        {
            Use("regrow"); regrowing = true; regrowBroken = false;
            // The Perfect form regains up to 7 at once. Fragments regain 7 half the time when 7 or
            // more is lost, else 3, always capped by hive.lost. For example, 5 lost on a fragment
            // gives 3.
            float n = Mathf.Min(hive.lost, form == DeForm.Perfect ? 7f : (hive.lost >= 7f && UnityEngine.Random.value < 0.5f) ? 7f : 3f);
            // The health cost is 6% of maxHp per 3 biomass, so 7 costs 14%.
            float cost = maxHp * 0.06f * (n / 3f);
            // The cooldown is already used at this point. The routine aborts if the energy cannot
            // be spent or the cost would leave him under 15%.
            if(!Spend(25f) || hp - cost < maxHp * 0.15f) { regrowing = false; yield break; }
            hp -= cost;
            calls.Play(KaijuCue.Regrow, Chest, 1f, 0.9f);
            // ~3 s: the body neither walks nor acts while it draws the parts
            // back.
            {
                var roar = Over(3f, (q, dt) =>
                {
                    crouch = 0.35f + 0.1f * Mathf.Sin(Time.time * 5f); jawWant = 0.4f; charge = q;
                    Recoil(UnityEngine.Random.onUnitSphere, 0.03f * Mathf.Min(1f,dt*60f));
                    if(Per(0.5f,dt)) Chunks.Emit(ChunkKind.Blood,Chest+UnityEngine.Random.insideUnitSphere*GirthM,UnityEngine.Random.insideUnitSphere*2f,DePal.Blood,DePal.Ichor,.25f*S*Girth01,.1f*S,1f,6f,0.3f,groundY);
                    if(Per(0.3f,dt)) Glyphs.Glow(Chest,0.5f*S,3f*S*Girth01,Pal.A(DePal.Violet,0.3f),0.2f,true);
                });
                // Steps the 3 s pose by hand so a set regrowBroken can stop it between frames.
                while(roar.MoveNext()) { if(regrowBroken) break; yield return null; }
            }
            regrowing = false;
            if(regrowBroken)
            {
                Fx3D.Sparks(Chest,Vector3.up,12,8f,DePal.Violet,DePal.Crimson,.05f);
                Plugin.Log.LogInfo("Destoroyah's regrowth was broken off."); yield break;
            }
            if(form == DeForm.Perfect)   // mend the body and grow a missing part back
            {
                hive.lost = Mathf.Max(0f, hive.lost - n);
                bodyBio = Mathf.Min(42f, bodyBio + n);
                // maxHp scales with biomass against 42. For example, 35 biomass gives 35/42 of the
                // configured health, and never less than 100 as the base. Current hp is not
                // raised.
                maxHp = Mathf.Max(100f, Plugin.DeHealth.Value) * bodyBio / 42f;
                int[] order = { 0, 7, 2, 3, 6, 5, 4, 8 };
                // Mends only the first broken part in this order, at 0.6.
                foreach(int p in order) if(PartBroken(p)) { RegrowPart(p,0.6f); break; }
                // Clamps any negative part maximum to zero.
                for(int i = 0; i < PartN; i++) partMax[i] = Mathf.Max(partMax[i], 0f);
            }
            else
            {
                // A fragment buds an Aggregate for 7 biomass, otherwise a Crawl.
                DeForm child = n >= 7f ? DeForm.Aggregate : DeForm.Crawl;
                // The child's health is 60% of its biomass share of full health, but never more
                // than 35% of the parent's current health.
                float ccost = Mathf.Min(hp * 0.35f, Plugin.DeHealth.Value * Hive.Cost(child) / 42f * 0.6f);
                // The child spawns 3*S behind him, facing the opposite way.
                Destoroyah c; Vector3 at = pos - Fwd * 3f * S;
                // Health and lost biomass are deducted only when the spawn succeeds.
                if(HiveKeeper.Spawn(this,child,ccost,maxEnergy*0.2f,at,yaw + 180f,out c)) { hp -= ccost; hive.lost = Mathf.Max(0f,hive.lost-Hive.Cost(child)); }
            }
            Fx.Ring(Chest, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 8f * S, 0.4f, Pal.A(DePal.Crimson, 0.5f), true, true);
            // The log reports the hive's biomass against the full 42.
            Plugin.Log.LogInfo("Destoroyah regrew biomass: hive now " + (42f - hive.lost) + "/42.");
        }
        // --- dispersal: nearby crawlers scatter --------------------------------
        private void HiveDisperse(Vector3 from)
        {
            if(hive==null) return;
            for(int i=0;i<hive.members.Count;i++)
            {
                Destoroyah c = hive.members[i];
                // Only fighting crawlers within 14*S that are not clinging to something qualify.
                if(c==null||!c.Fighting||c.form!=DeForm.Crawl||c.clingOn != null||Hydra.Flat(c.pos,from)>=14f*S) continue;
                // Each qualifying crawler scatters with an 80% chance, so some hold their ground.
                if(UnityEngine.Random.value<0.8f) c.Disperse(from);
            }
        }

        // --- the grip: a foe held by the pincer, the claws or the legs ---------
        private bool GripOn { get { return gripOn != null && gripBy != GripBy.None; } }
        private Vector3 GripSocket
        {
            get
            {
                switch(gripBy)
                {
                // The pincer and the claws have their own sockets. Legs and anything else fall
                // back to the contact point.
                case GripBy.Pincer: return PincerTip;
                case GripBy.Claws: return (Claw(0) + Claw(1)) * 0.5f;
                default: return GripContact;
                }
            }
        }
        /// <summary>
        /// The contact sits above the grip centre by a share of the foe's girth: 0.45 for the
        /// pincer, 0.4 otherwise. Any struggle jitter is added.
        /// </summary>
        private Vector3 GripContact { get { return gripC + Vector3.up * (gripGirth * (gripBy == GripBy.Pincer ? 0.45f : 0.4f)) + JoltOffset; } }
        private Vector3 JoltOffset
        {
            get
            {
                // The sine frequencies 41, 37 and 43 differ, so the shake does not repeat in step.
                // Its size is 0.25*S times gripJolt.
                return gripJolt > 0f
                    ? new Vector3(Mathf.Sin(Time.time * 41f), Mathf.Sin(Time.time * 37f) * 0.5f, Mathf.Cos(Time.time * 43f)) * (0.25f * S * gripJolt)
                    : Vector3.zero;
            }
        }
        private void GripStart(UnitRef t, GripBy by, float resist)
        {
            gripOn = t; gripBy = by; gripped = t;
            // grippedByTail is true only for the pincer grip.
            grippedByTail = by == GripBy.Pincer;
            // Girth is floored at 1, so the lift and the claw spacing never collapse.
            gripGirth = Mathf.Max(1f, KaijuOps.Girth(t));
            gripResist = Mathf.Clamp01(resist);
            // Starting gripLastC equal to gripC makes the first velocity sample zero.
            gripC = gripLastC = Aim(t);
            gripVel = Vector3.zero;
            gripRoll = gripFlip = gripRollWant = gripFlipWant = 0f;
            // The first struggle waits a random 0.3 to 0.6 s.
            gripStruggleT = UnityEngine.Random.Range(0.3f, 0.6f);
            gripJolt = 0f;
            gripDrivenAt = Time.time;
            Vector3 at = GripContact;
            Chunks.Emit(ChunkKind.Blood,at,UnityEngine.Random.insideUnitSphere*3f,DePal.Crimson,DePal.Black,.2f*S,.08f*S,.7f,9f,0.3f,groundY);
            Fx3D.Sparks(at,Vector3.up,6,7f*S,DePal.BladeHot,DePal.Sheath,.08f*S);
            if(by == GripBy.Pincer) tailWhip = Mathf.Max(tailWhip, 0.4f);
            // Aims the limb at the contact before pinning the foe in place, with no roll or flip.
            AimAppendage();
            KaijuOps.Hold(t, gripC, 0f, 0f);
        }
        private void GripDrive(Vector3 want, float roll = 0f, float flip = 0f, float steer = 1f)
        {
            if(!GripOn) return;
            // Roll is limited to ±60° and flip to ±45°.
            gripRollWant = Mathf.Clamp(roll, -60f, 60f);
            gripFlipWant = Mathf.Clamp(flip, -45f, 45f);
            gripC = ClampToReach(want);
            gripDrivenAt = Time.time;
            AimAppendage();
            // Moves the foe in the same call, so the hold point and the limb aim stay in step.
            Place_();
        }
        private void GripFollow(float roll = 0f, float flip = 0f)
        {
            if(!GripOn) return;
            // Subtracting the pincer lift means GripContact, which adds it back, lands on tailAim,
            // apart from jitter.
            GripDrive(tailAim - Vector3.up * (gripGirth * 0.45f), roll, flip, 1f);
        }
        // Keep the held point within reach of the gripping limb.
        private Vector3 ClampToReach(Vector3 want)
        {
            // Clamping is done on the lifted contact point, the one the limb actually reaches, and
            // the lift is removed again on return.
            float lift = gripGirth * (gripBy == GripBy.Pincer ? 0.45f : 0.4f);
            Vector3 p = want + Vector3.up * lift;
            Vector3 root0; float reach;
            // Only the pincer with a tail chain, and the claws in the Perfect form with both arms,
            // are clamped. Other grips return want unchanged.
            if(gripBy == GripBy.Pincer && bTail.Length != 0)
            {
                root0 = rig.joint[bTail[0]];
                // Reaches use 96% for the tail and 92% for the arms, so the limb is not stretched
                // to full length.
                reach = TailReach * 0.96f;
            }
            else if(gripBy == GripBy.Claws && form == DeForm.Perfect && bArm[0] != null && bArm[1] != null)
            {
                root0 = (rig.joint[bArm[0][0]] + rig.joint[bArm[1][0]]) * 0.5f;
                reach = ArmReach * 0.92f;
            }
            else return want;
            Vector3 off = p - root0;
            // Projects onto the reach sphere around the limb root. For example, a point 12 units
            // out with a reach of 10 is pulled in to 10. A reach under 0.5*S disables the clamp.
            if(reach > 0.5f * S && off.magnitude > reach) p = root0 + off.normalized * reach;
            return p - Vector3.up * lift;
        }
        private float TailReach
        {
            get
            {
                float len = 0f;
                // Sums the rest lengths of the tail chain's segments, adds the tip offset, then
                // scales by S.
                for(int i = 1; i < bTail.Length; i++) len += (rig.restHead[bTail[i]] - rig.restHead[bTail[i - 1]]).magnitude;
                return (len + TailTipRest.magnitude) * S;
            }
        }
        private float ArmReach
        {
            get
            {
                int[] arm = bArm[0];
                if(arm == null) return 0f;
                // Two rest segment lengths are scaled by S. The claw offset is measured between
                // world positions and is added as it is.
                return ((rig.restHead[arm[1]] - rig.restHead[arm[0]]).magnitude + (rig.restHead[arm[2]] - rig.restHead[arm[1]]).magnitude) * S
                       + (Claw(0) - rig.joint[arm[2]]).magnitude;
            }
        }
        private void AimAppendage()
        {
            Vector3 at = GripContact;
            switch(gripBy)
            {
            case GripBy.Pincer:
                // The pincer both aims and pins the tail at the contact, at full weight.
                tailAim = at; tailAimW = 1f; tailPin = at; tailPinW = 1f;
                return;
            case GripBy.Claws:
                // The claws straddle the contact, each set 0.3 girths to its side.
                for(int i = 0; i < 2; i++) { armAim[i] = at + Right * (Side(i) * gripGirth * 0.3f); armW[i] = 1f; }
                return;
            case GripBy.Legs:
                // The legs reach fully toward the contact.
                legAim = at; legReach = 1f;
                return;
            default:
                return;
            }
        }
        // Move the held foe to the grip point, with roll, flip and struggle jolt.
        private void Place_()
        {
            // The floor on dt keeps the velocity division below finite.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            gripRoll = Mathf.Lerp(gripRoll, gripRollWant, Damp(8f, dt));
            gripFlip = Mathf.Lerp(gripFlip, gripFlipWant, Damp(8f, dt));
            // The struggle adds up to ±10° of roll per unit of gripJolt, swinging at a steady
            // rate.
            float shake = gripJolt * 10f * Mathf.Sin(Time.time * 23f);
            // Beasts and hydras are kept from flipping, while other foes take the flip angle.
            bool upright = gripOn.beast != null || gripOn.hydra != null;
            KaijuOps.Hold(gripOn, gripC + JoltOffset * 0.5f, gripRoll + shake, upright ? 0f : gripFlip);
            // Velocity is a smoothed estimate from how far gripC moved since the last frame.
            gripVel = Vector3.Lerp(gripVel, (gripC - gripLastC) / dt, Damp(10f, dt));
            gripLastC = gripC;
        }
    }
}
