/*
 * Builds the game's sound effects and plays them in 3D. Init synthesises short effects from
 * filtered noise, sine partials and pitch glides into mono 44.1 kHz sample arrays, which Clip
 * normalises and wraps as AudioClips. It also loads WAV files from voice subfolders of the plugin
 * directory through LoadWav. Named kaiju calls sit in a jagged array indexed by the integer value
 * of a KaijuCue and are reached through Cue, Clip(KaijuCue), the per-owner cooldown class Calls
 * and the rate-limited impact helpers. Playback uses either a fresh self-destroying source
 * (HydraSound) or a ring of sixteen pooled sources (Play), both scaled by the SfxVol setting.
 * Generated noise comes from one fixed-seed generator, so it repeats for the same build order.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Game sounds synthesised from noise, filters, envelopes and FM, plus WAV voice
    /// clips loaded from the plugin folder.
    /// </summary>
    internal static class Sfx
    {
        /// <summary>
        /// Two-pole resonator computing y = g·x + a1·y1 + a2·y2, with pole radius r = exp(−π·bw/SR)
        /// and pole angle 2π·f/SR. For f = 700 and bw = 110, r ≈ 0.992, so an impulse rings for
        /// hundreds of samples at 700 Hz. The input gain 1 − r shrinks as the band narrows.
        /// </summary>
        private class Res // second-order resonator (one formant)
        {
            /// <summary>
            /// The previous two outputs plus the coefficients; each instance filters exactly one
            /// signal.
            /// </summary>
            private float y1, y2, a1, a2, g;
            public Res(float f, float bw)
            {
                float r = Mathf.Exp(-Mathf.PI * bw / SR);
                a1 = 2 * r * Mathf.Cos(2 * Mathf.PI * f / SR); a2 = -r * r; g = 1 - r;
            }
            /// <summary>
            /// Advances one sample per call, so calls must come in sample order.
            /// </summary>
            public float Do(float x) { float y = g * x + a1 * y1 + a2 * y2; y2 = y1; y1 = y; return y; }
        }
        /// <summary>
        /// One-pole smoother y += a·(x − y) with a = 1 − exp(−2π·fc/SR); fc = 1000 gives a ≈ 0.133.
        /// Input minus output gives a high-pass, and the difference of two of these gives a
        /// band-pass.
        /// </summary>
        private class LP // one-pole low-pass, cutoff settable per sample
        {
            private float y, a;
            public LP(float fc) { Set(fc); }
            /// <summary>
            /// The 5 Hz floor keeps a above zero, so the filter never freezes.
            /// </summary>
            public void Set(float fc) { a = 1 - Mathf.Exp(-2 * Mathf.PI * Mathf.Max(5f, fc) / SR); }
            public float Do(float x) { y += a * (x - y); return y; }
        }

        /// <summary>
        /// Filled by Init and null before it; the WAV-backed clips stay null when their file is
        /// missing or unreadable.
        /// </summary>
        public static AudioClip Boom, RayClip;
        public static AudioClip HydraBeamA, HydraBeamB, HydraSlam, HydraTail, HydraLoss;
        public static AudioClip HydraCharge, HydraAlphaCall, Crunch, RoarClip;
        public static AudioClip HydraIntro, BeIntro, BePain;
        public static AudioClip BeBite, BeClaw, BeBlast, BeCharge, BeBreath;
        /// <summary>
        /// Built lazily by PilotVoice and PilotScream rather than by Init.
        /// </summary>
        private static AudioClip[][] pilot; private static AudioClip pilotScream;
        public static AudioClip Whoosh, WaterSlash, Splash, FlameSlash, FireBurst;
        public static AudioClip Thump, Dash;
        /// <summary>
        /// Fixed seed, so the noise drawn during Init is the same on every run.
        /// </summary>
        static readonly System.Random rng = new System.Random(7);
        const int SR = 44100;

        /// <summary>
        /// Uniform white noise in [−1, 1).
        /// </summary>
        private static float N() { return (float)(rng.NextDouble() * 2 - 1); }
        /// <summary>
        /// Calls f once per sample, in order from sample 0, with time in seconds and progress k in
        /// [0, 1); the length truncates, so 0.32 s gives 14112 samples. The fixed order is what
        /// lets the lambdas carry filter and phase state.
        /// </summary>
        private static float[] Gen(float seconds, System.Func<float, float, float> f)
        {
            int len = (int)(seconds * SR); var d = new float[len];
            for (int i = 0; i < len; i++) d[i] = f(i / (float)SR, (float)i / len);
            return d;
        }
        /// <summary>
        /// The result is as long as the longer input, and the shorter one counts as silence past
        /// its end.
        /// </summary>
        private static float[] Mix(float[] a, float ga, float[] b, float gb)
        {
            var d = new float[Mathf.Max(a.Length, b.Length)];
            for (int i = 0; i < d.Length; i++) d[i] = (i < a.Length ? a[i] * ga : 0) + (i < b.Length ? b[i] * gb : 0);
            return d;
        }
        /// <summary>
        /// Scales d in place to a 0.9 peak. The 0.0001 floor stops an all-silent array from
        /// dividing by zero. It then fades the last 400 samples (about 9 ms) to zero so the clip
        /// ends without a click.
        /// </summary>
        private static AudioClip Clip(string name, float[] d)
        {
            float peak = 0.0001f; for (int i = 0; i < d.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(d[i]));
            float g = 0.9f / peak;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
            int f = Mathf.Min(400, d.Length);
            // i = 0 is the final sample, which is multiplied by 0.
            for (int i = 0; i < f; i++) d[d.Length - 1 - i] *= i / (float)f;
            var c = AudioClip.Create(name, d.Length, 1, SR, false); c.SetData(d, 0); return c;
        }
        /// <summary>
        /// Band-passed noise whose centre glides f0→f1 over the first half and f1→f2 over the
        /// second, with band edges at 0.6 and 1.6 times the centre. The envelope sin(πk)^sharp gets
        /// narrower as sharp grows. For Whoosh at k = 0.25, the centre is Lerp(500, 2600, 0.5) =
        /// 1550, giving a band of 930–2480 Hz.
        /// </summary>
        private static float[] Sweep(float seconds, float f0, float f1, float f2, float sharp)
        {
            var hi = new LP(100); var lo = new LP(100);
            return Gen(seconds, (t, k) =>
            {
                float f = k < 0.5f ? Mathf.Lerp(f0, f1, k * 2f) : Mathf.Lerp(f1, f2, (k - 0.5f) * 2f);
                hi.Set(f * 1.6f); lo.Set(f * 0.6f);
                // Both filters read the same noise sample, so their difference is a true band-pass
                // of one signal.
                float n = N();
                return (hi.Do(n) - lo.Do(n)) * Mathf.Pow(Mathf.Sin(Mathf.PI * k), sharp);
            });
        }
        /// <summary>
        /// Adds count sine blips at random starts. Each blip lasts 700–1899 samples, rises up to
        /// 80% in pitch and has a sine-window envelope. Overlapping blips sum.
        /// </summary>
        private static float[] Bubbles(float seconds, int count, float fLow, float fHigh)
        {
            var d = new float[(int)(seconds * SR)];
            for (int b = 0; b < count; b++)
            {
                // Starts are kept 2000 samples from the end so most blips fit. Max(1, …) keeps
                // Next valid for clips shorter than that, where every start is 0.
                int start = rng.Next(0, Mathf.Max(1, d.Length - 2000));
                float f0 = Mathf.Lerp(fLow, fHigh, (float)rng.NextDouble());
                int len = rng.Next(700, 1900); float ph = 0;
                for (int i = 0; i < len && start + i < d.Length; i++)
                {
                    float k = i / (float)len;
                    // The phase is counted in cycles, so one sample advances it by frequency/SR.
                    ph += f0 * (1 + k * 0.8f) / SR;
                    d[start + i] += Mathf.Sin(ph * 2 * Mathf.PI) * Mathf.Sin(Mathf.PI * k) * 0.5f;
                }
            }
            return d;
        }
        /// <summary>
        /// Each sample fires a pop with probability density/SR, so density is roughly pops per
        /// second. Each pop resets env to 1, and env then decays by 0.995 per sample, halving after
        /// about 138 samples (3 ms).
        /// </summary>
        private static float[] Crackle(float seconds, float density, float decay)
        {
            var hp = new LP(1800); float env = 0;
            return Gen(seconds, (t, k) =>
            {
                if (rng.NextDouble() < density / SR) env = 1f;
                env *= 0.995f;
                float n = N();
                // Noise minus its 1800 Hz low-pass is high-passed noise, faded overall by
                // exp(−decay·t).
                return (n - hp.Do(n)) * env * Mathf.Exp(-decay * t);
            });
        }
        /// <summary>
        /// Sum of exponentially decaying sine partials plus a noise strike that fades at 220/s.
        /// decays and gains are indexed alongside freqs, so they need at least as many entries.
        /// </summary>
        private static float[] Bell(float seconds, float[] freqs, float[] decays, float[] gains)
        {
            return Gen(seconds, (t, k) =>
            {
                float s = 0;
                for (int i = 0; i < freqs.Length; i++) s += Mathf.Sin(2 * Mathf.PI * freqs[i] * t) * Mathf.Exp(-decays[i] * t) * gains[i];
                return s + N() * Mathf.Exp(-220f * t) * 0.6f;
            });
        }
        /// <summary>
        /// The frequency follows sqrt(k), so most of the fall comes early. For Thump (130→42 Hz),
        /// the frequency is already 86 Hz at k = 0.25.
        /// </summary>
        private static float[] Drop(float seconds, float f0, float f1, float decay)
        {
            float ph = 0;
            return Gen(seconds, (t, k) =>
            {
                ph += Mathf.Lerp(f0, f1, Mathf.Sqrt(k)) / SR;
                return Mathf.Sin(ph * 2 * Mathf.PI) * Mathf.Exp(-decay * t) + N() * Mathf.Exp(-160f * t) * 0.4f;
            });
        }
        /// <summary>A sawtooth voice source with breath noise through three formant
        /// resonators, with a gliding pitch and a fast attack.</summary>
        private static float[] Shout(float seconds, float pitch0, float pitch1, float F1, float F2)
        {
            // Two formants set by the caller plus a fixed third one at 2700 Hz; wider bandwidths
            // on the higher formants damp them faster.
            float ph = 0; var r1 = new Res(F1, 110); var r2 = new Res(F2, 140); var r3 = new Res(2700, 220);
            var breath = new LP(3500);
            return Gen(seconds, (t, k) =>
            {
                // The pitch glides along k², so it stays near pitch0 at first. A 1.5% wobble at 40
                // rad/s (about 6.4 Hz) rides on top.
                float pitch = Mathf.Lerp(pitch0, pitch1, k * k) * (1f + 0.015f * Mathf.Sin(t * 40f));
                // Wrapping keeps 2·ph − 1 a sawtooth in [−1, 1].
                ph += pitch / SR; if (ph > 1f) ph -= 1f;
                float glottal = (2f * ph - 1f) * 0.8f + breath.Do(N()) * (0.35f + 0.4f * k);
                // The attack reaches full level at k ≈ 0.056, then the voice decays as (1 −
                // k)^0.6.
                return (r1.Do(glottal) + 0.7f * r2.Do(glottal) + 0.35f * r3.Do(glottal))
                       * Mathf.Min(1f, k * 18f) * Mathf.Pow(1f - k, 0.6f);
            });
        }

        /// <summary>
        /// Each row lists the WAV variants of one call. Row position is what (int)cue indexes in
        /// calls, Clip, Cue and Calls, and each name is loaded as name + ".wav".
        /// </summary>
        private static readonly string[][] callNames =
        {
            new[] { "rodan_roar1", "rodan_roar2", "rodan_roar3", "rodan_roar4" },
            new[] { "rodan_pain1", "rodan_pain2" },
            new[] { "rodan_growl1", "rodan_growl2" },
            new[] { "anguirus_roar1", "anguirus_roar2" },
            new[] { "anguirus_pain1", "anguirus_pain2" },
            new[] { "takeoff" },
            new[] { "regrowth" },
            new[] { "stomp" },
            new[] { "smack", "smack2" },
            new[] { "bio_roar" }, new[] { "bio_pain" }, new[] { "bio_death" }, new[] { "bio_dig" }, new[] { "bio_acid_roar" }, new[] { "bio_acid_impact" },
            new[] { "gigan_roar1", "gigan_roar2" }, new[] { "gigan_grunt1", "gigan_grunt2" }, new[] { "gigan_pain" }, new[] { "gigan_charge" }, new[] { "gigan_teleport" }, new[] { "gigan_saw" },
            new[] { "mothra_roar" }, new[] { "mothra_pain" }, new[] { "mothra_death" }, new[] { "mothra_godray" }, new[] { "mothra_silk" },
            new[] { "orga_roar" }, new[] { "orga_pain" }, new[] { "orga_death" }, new[] { "orga_beam" }, new[] { "orga_mutate" }, new[] { "orga_grunt" },
            new[] { "sgod_roar1", "sgod_roar2" }, new[] { "sgod_grunt" }, new[] { "sgod_beam" }, new[] { "sgod_death" }, new[] { "sgod_tk" },
            new[] { "explosion_large" }, new[] { "power_blast" }, new[] { "sword_clang" }, new[] { "sword_swing" },
            new[] { "behemoth_intro", "godzilla_roar2" }, new[] { "behemoth_pain", "godzilla_pain1", "godzilla_pain2" }, new[] { "godzilla_growl1", "godzilla_growl2" },
            new[] { "des_roar1", "des_roar2" }, new[] { "des_power_roar" }, new[] { "des_growl" }, new[] { "des_pain" },
            new[] { "des_small_roar1", "des_small_roar2" }, new[] { "des_small_pain" },
            new[] { "des_beam_charge" }, new[] { "des_beam_loop" },
            new[] { "ult_spacegodzilla" }, new[] { "ult_ghidorah" }, new[] { "ult_godzilla_pulse" }, new[] { "ult_orga_slam" },
            new[] { "metal_clash" }, new[] { "grapple_impact" }, new[] { "des_beam_explosion" }, new[] { "des_blade_cut" }, new[] { "des_blade_deploy" },
            new[] { "clash_explosion" }, new[] { "kaiju_dash" }, new[] { "huge_impact" }, new[] { "des_ult_beam" },
            new[] { "ground_impact1", "ground_impact2" }, new[] { "ghidorah_bite" }, new[] { "ghidorah_ult_impact" }, new[] { "ghidorah_intimidate" }
        };
        /// <summary>
        /// Rows stay null until LoadCalls runs; entries inside a row are null for files that failed
        /// to load.
        /// </summary>
        private static readonly AudioClip[][] calls = new AudioClip[callNames.Length][];
        /// <summary>
        /// Kept separate from rng, so variant picks at play time consume none of the synthesis
        /// noise.
        /// </summary>
        private static readonly System.Random callRng = new System.Random();
        /// <summary>
        /// Times of the last grapple, ground and thrown-landing sounds; −10 lets the first of each
        /// play at once.
        /// </summary>
        private static float lastMeet = -10f, lastGround = -10f, lastThrown = -10f;

        /// <summary>Generated ray (band-passed noise over a rising two-partial tone) and a long,
        /// soft-clipped boom.</summary>
        private static void BuildBehemothSynth()
        {
            // The ray lasts 1.6 s; band-passing noise between the 900 and 5200 Hz low-passes gives
            // its hiss.
            int n = (int)(1.6f * SR); var d = new float[n];
            var hi = new LP(5200); var lo = new LP(900); float ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR, k = t / 1.6f;
                float noise = N();
                float band = hi.Do(noise) - lo.Do(noise);
                ph += Mathf.Lerp(90f, 150f, k) / SR;
                // The second partial sits at 2.01 times the fundamental, so it beats slowly
                // against the first.
                float tone = Mathf.Sin(ph * Mathf.PI * 2f) + 0.5f * Mathf.Sin(ph * Mathf.PI * 4.02f);
                // Fades in over 30 ms and out over the last 25% of the clip (0.4 s).
                float gate = Mathf.Min(1f, t / 0.03f) * Mathf.Min(1f, (1f - k) / 0.25f);
                // Adds a 15% amplitude ripple at 180 rad/s.
                d[i] = (band * 1.6f + tone * 0.5f) * gate * (0.85f + 0.15f * Mathf.Sin(t * 180f));
            }
            RayClip = Clip("tae_be_ray", d);

            n = (int)(4.2f * SR); d = new float[n];
            var rumble = new LP(900); ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                // The rumble cutoff falls from 1400 to 70 Hz over the first 1.2 s, so the boom
                // darkens quickly.
                rumble.Set(Mathf.Lerp(1400f, 70f, Mathf.Clamp01(t / 1.2f)));
                ph += Mathf.Lerp(62f, 30f, Mathf.Clamp01(t / 2f)) / SR;
                // The sharp crack decays with a time constant of about 17 ms, while the body and
                // the sub-bass tone last seconds.
                float crack = N() * Mathf.Exp(-60f * t);
                float body = rumble.Do(N()) * Mathf.Exp(-1.1f * t) * 3f;
                float sub = Mathf.Sin(ph * Mathf.PI * 2f) * Mathf.Exp(-1.6f * t) * 1.4f;
                d[i] = crack + body + sub;
            }
            // x / (1 + 0.7|x|) squashes peaks before normalisation: 3 becomes about 0.97 and 0.5
            // becomes about 0.37.
            for (int i = 0; i < n; i++) d[i] /= 1f + Mathf.Abs(d[i]) * 0.7f; // soft clip
            Boom = Clip("tae_boom", d);
        }

        /// <summary>
        /// Loads name.wav from directory for every named WAV in this class, not only the Hydra
        /// ones. It returns null and logs when the file is missing or loading throws. LoadWav also
        /// returns null without logging for unsupported data.
        /// </summary>
        private static AudioClip HydraClip(string directory, string name)
        {
            try
            {
                string file = Path.Combine(directory, name + ".wav");
                if (File.Exists(file)) return LoadWav(file);
                Plugin.Log.LogWarning("Missing hydra sound: " + file);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Hydra sound " + name + ": " + e.Message); }
            return null;
        }

        private static void LoadHydraAudio(string pluginDir)
        {
            // A null pluginDir gives the relative path voice/hydra.
            string dir = Path.Combine(Path.Combine(pluginDir ?? "", "voice"), "hydra");
            HydraBeamA = HydraClip(dir, "beam_a");
            HydraBeamB = HydraClip(dir, "beam_b");
            HydraSlam = HydraClip(dir, "thunder_slam");
            HydraTail = HydraClip(dir, "tail_spin");
            HydraLoss = HydraClip(dir, "head_loss");
            HydraCharge = HydraClip(dir, "charge");
            HydraAlphaCall = HydraClip(dir, "alpha_call");
        }
        /// <summary>Plays a clip once from a temporary 3D source at a position, optionally
        /// parented; the source is destroyed when the clip ends.</summary>
        public static AudioSource HydraSound(AudioClip clip, Vector3 position,
            Transform parent = null, float gain = 1f)
        {
            // Returns null when there is no clip or the scaled volume is effectively zero, so
            // callers must allow a null source.
            if (clip == null) return null;
            float volume = Mathf.Clamp01(Plugin.SfxVol.Value * gain);
            if (volume <= 0.001f) return null;
            var host = new GameObject("TAE_HydraSound_" + clip.name);
            // Parenting without keeping the world position and then setting the position places
            // the source at the given point and lets it follow the parent afterwards.
            if (parent != null) host.transform.SetParent(parent, false);
            host.transform.position = position;
            var source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Uses a wider rolloff (15–250) than the pooled sources (8–150), so these clips carry
            // further.
            source.spatialBlend = 0.8f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 15f; source.maxDistance = 250f;
            source.dopplerLevel = 0;
            source.pitch = 1f;
            source.volume = volume;
            source.clip = clip;
            source.Play();
            // The pitch stays at 1, so clip length plus 0.15 s covers the whole playback before
            // the object is removed.
            UnityEngine.Object.Destroy(host, clip.length + 0.15f);
            return source;
        }

        /// <summary>
        /// Generated crunch (short bright clicks over a falling low body) and a
        /// three-voice driven roar.
        /// </summary>
        private static void BuildHydraSynth()
        {
            // The crunch lasts 0.42 s and is built from 11 short bursts of noise mixed with a
            // 900–3500 Hz sine.
            int n = (int)(0.42f * SR); var d = new float[n];
            for (int click = 0; click < 11; click++)
            {
                // Click 0 is the loud attack at time zero. Later clicks land between 12 ms and a
                // window that widens with the click index; click 10 can land as late as about 0.25
                // s.
                int start = click == 0 ? 0 : (int)((0.012f + 0.2f * (float)rng.NextDouble() * (click / 11f + 0.3f)) * SR);
                float g = click == 0 ? 1f : 0.25f + 0.5f * (float)rng.NextDouble();
                float f = 900f + 2600f * (float)rng.NextDouble();
                float decay = click == 0 ? 90f : 160f + 200f * (float)rng.NextDouble();
                for (int i = 0, len = (int)(0.05f * SR); i < len && start + i < n; i++)
                {
                    // Here k is seconds since this click started, not progress.
                    float k = i / (float)SR;
                    d[start + i] += g * Mathf.Exp(-decay * k) * (0.65f * N() + 0.35f * Mathf.Sin(k * f * 2 * Mathf.PI));
                }
            }
            for (int i = 0; i < n; i++) // the body: downward FM
            {
                float k = i / (float)SR;
                // The phase 2π(150 − 180k)k gives an instantaneous frequency of 150 − 360k Hz. It
                // starts at 150 Hz and reaches about 0 by the clip's end, fading at 28/s.
                d[i] += 0.55f * Mathf.Sin(2 * Mathf.PI * (150f - 180f * k) * k) * Mathf.Exp(-28f * k);
            }
            Crunch = Clip("tae_crunch", d);

            // Each voice runs 2.7 s after its lag of 0, 60 or 120 ms, so the last one ends at 2.82
            // s, inside the 2.9 s buffer.
            n = (int)(2.9f * SR); d = new float[n];
            for (int voice = 0; voice < 3; voice++) // three throat voices, fractionally offset
            {
                // The three voices are pitched at 0.93, 1.00 and 1.07 times the contour.
                float pitchMul = 1f + (voice - 1) * 0.07f;
                float ph = 0, mph = 0;
                int lag = (int)(voice * 0.06f * SR); var throat = new LP(1100);
                for (int i = lag; i < n; i++)
                {
                    float t = (i - lag) / (float)SR, k = t / 2.7f;
                    if (k >= 1f) break;
                    // The pitch rises 62→118 Hz over the first 18% of the voice, then falls to 54
                    // Hz, before the voice offset is applied.
                    float f = (k < 0.18f ? Mathf.Lerp(62f, 118f, k / 0.18f) : Mathf.Lerp(118f, 54f, (k - 0.18f) / 0.82f)) * pitchMul;
                    ph += f / SR; mph += f * 6.03f / SR;
                    // A sawtooth from the fractional phase, swelling between 0.6 and 1.0. The
                    // voice index shifts the swell so the voices don't move together.
                    float song = (2 * (ph - Mathf.Floor(ph)) - 1) * (0.6f + 0.4f * Mathf.Sin(169.646f * t + voice));
                    // A sine at 6.03 times the fundamental adds a metallic edge. It is at full
                    // level until k ≈ 0.25 and gone by k ≈ 0.67.
                    float tremolo = Mathf.Sin(mph * 2 * Mathf.PI) * (0.5f + 0.5f * Mathf.Sin(56.54867f * t + voice * 2)) * 0.4f
                        * Mathf.Clamp01(1.6f - k * 2.4f);
                    // 80 ms attack, then a (1 − k)^0.7 decay.
                    float gate = Mathf.Min(1f, t / 0.08f) * Mathf.Pow(1f - k, 0.7f);
                    d[i] += (song * 0.8f + tremolo + throat.Do(N()) * 0.9f) * gate;
                }
            }
            for (int i = 0; i < n; i++) d[i] /= 1f + Mathf.Abs(d[i]) * 0.8f; // soft clip
            RoarClip = Clip("tae_hy_roar", d);
        }

        /// <summary>The named kaiju calls plus the Hydra/Behemoth voice clips, all from
        /// the voice/kaiju folder.</summary>
        private static void LoadKaijuAudio(string pluginDir)
        {
            // A null pluginDir gives the relative path voice/kaiju.
            string kaijuDir = Path.Combine(Path.Combine(pluginDir ?? "", "voice"), "kaiju");
            LoadCalls(kaijuDir);
            HydraIntro = HydraClip(kaijuDir, "hydra_intro");
            BeIntro = HydraClip(kaijuDir, "behemoth_intro");
            BePain = HydraClip(kaijuDir, "behemoth_pain");
            BeBite = HydraClip(kaijuDir, "bite");
            BeClaw = HydraClip(kaijuDir, "claw");
            BeBlast = HydraClip(kaijuDir, "blast");
            BeCharge = HydraClip(kaijuDir, "ray_charge");
            BeBreath = HydraClip(kaijuDir, "ray");
        }

        /// <summary>Load (or re-load) every playable named call from the kaiju directory.</summary>
        internal static void LoadCalls(string dir)
        {
            // Replaces every row, so calling again reloads all calls. ConvertAll keeps a slot for
            // each name even when its clip is null.
            for (int i = 0; i < calls.Length; i++)
                calls[i] = Array.ConvertAll(callNames[i], name => HydraClip(dir, name));
        }

        /// <summary>
        /// Returns a random variant, or null if the calls are not loaded; the chosen entry itself
        /// can also be null.
        /// </summary>
        internal static AudioClip Clip(KaijuCue cue)
        {
            var clips = calls[(int)cue];
            return clips == null || clips.Length == 0 ? null : clips[callRng.Next(clips.Length)];
        }

        /// <summary>Grapple impact: a thud every time two kaiju tie up, plus
        /// a metal clash when either of them is a mech or Gigan.</summary>
        internal static void GrappleMeet(Vector3 at, UnitRef a, UnitRef b)
        {
            // A single 0.5 s throttle shared by all grapples, whoever they involve.
            if (Time.time - lastMeet < 0.5f) return;
            lastMeet = Time.time;
            Cue(KaijuCue.GrappleImpact, at, 1f);
            if (IsMetal(a) || IsMetal(b)) Cue(KaijuCue.MetalClash, at, 0.9f);
        }
        internal static void GroundHit(Vector3 at, float gain = 1f)
        { if (Time.time - lastGround >= 0.3f) { lastGround = Time.time; Cue(KaijuCue.GroundImpact, at, gain); } }
        /// <summary>Landing of a thrown body: a huge impact when thrown high, a ground
        /// impact otherwise.</summary>
        internal static void ThrownLands(Vector3 at, bool high)
        {
            if (Time.time - lastThrown < 0.35f) return;
            // Setting lastGround holds off a GroundHit for 0.3 s, so a landing doesn't sound
            // twice.
            lastThrown = Time.time; lastGround = Time.time; // also holds off a GroundHit right after
            Cue(high ? KaijuCue.HugeImpact : KaijuCue.GroundImpact, at, high ? 0.5f : 0.55f);
        }
        /// <summary>
        /// A null unit counts as not metal.
        /// </summary>
        internal static bool IsMetal(UnitRef t) =>
            t != null && (t.mech != null || t.gigan != null);

        /// <summary>Plays a random variant of a call at a position; no cooldown.</summary>
        internal static void Cue(KaijuCue cue, Vector3 at, float gain = 0.85f)
        {
            // Same checks as Clip; a null variant passes through and HydraSound ignores it.
            var clips = calls[(int)cue];
            if (clips == null || clips.Length == 0) return;
            HydraSound(clips[callRng.Next(clips.Length)], at,
                gain: gain);
        }

        /// <summary>
        /// A cooldown per call, at least the length of the clip played. Variants rotate
        /// so the same variant never plays twice in a row. Cooldowns are set before playing.
        /// </summary>
        internal sealed class Calls
        {
            /// <summary>
            /// Stores pick + 1 per call, so 0 means nothing has played yet.
            /// </summary>
            readonly int[] last = new int[callNames.Length];
            /// <summary>
            /// Time.time from which each call may play again; 0 at first.
            /// </summary>
            readonly float[] due = new float[callNames.Length];
            internal void Play(KaijuCue cue, Vector3 at, float cooldown = 0.4f, float gain = 0.85f)
            {
                int i = (int)cue;
                var clips = Sfx.calls[i];
                // A skipped play leaves last and due unchanged.
                if (clips == null || Time.time < due[i]) return;
                // With the previous pick p, the next pick is (p + 1 + r) mod n with r in [0, n −
                // 2], so it can never be p. For n = 4 and p = 2, the possible picks are 3, 0 and
                // 1.
                int pick = last[i] == 0 || clips.Length == 1 ? Sfx.callRng.Next(clips.Length)
                    : (last[i] + Sfx.callRng.Next(clips.Length - 1)) % clips.Length;
                last[i] = pick + 1;
                float length = clips[pick] != null ? clips[pick].length : 0;
                // The cooldown is at least 95% of the clip length: a 2 s clip with the default 0.4
                // s cooldown blocks the call for 1.9 s.
                due[i] = Time.time + Mathf.Max(cooldown, length * 0.95f);
                HydraSound(clips[pick], at, gain: gain);
            }
        }

        // ---- Mechanoid voice clips, one WAV per cue -----
        static readonly AudioClip[] mechClips = new AudioClip[Enum.GetValues(typeof(MechCue)).Length];
        /// <summary>
        /// Each MechCue loads its own name + ".wav". A missing file throws from ReadAllBytes and is
        /// caught per cue, leaving that slot null and the other cues loading.
        /// </summary>
        private static void LoadMechAudio(string pluginDir)
        {
            string mechDir = Path.Combine(Path.Combine(pluginDir ?? "", "voice"), "mechanoid");
            foreach (MechCue cue in Enum.GetValues(typeof(MechCue)))
                try { mechClips[(int)cue] = LoadWav(Path.Combine(mechDir, cue + ".wav")); }
                catch (Exception e) { Plugin.Log.LogWarning("Mechanoid sound " + cue + ": " + e.Message); }
        }
        /// <summary>
        /// A null slot makes HydraSound return without playing.
        /// </summary>
        internal static void MechSound(MechCue cue, Vector3 at, float gain = 1f) => HydraSound(mechClips[(int)cue], at, gain: gain);

        // ---- Pilot voice: short synthesised syllables in three moods ----------------------
        // Harmonics shaped by two vowel formants, with vibrato, tremolo and a pitch arc
        // per mood; eight syllables per mood.
        /// <summary>Resonance curve of one formant.</summary>
        private static float Peak(float f, float centre, float width)
        {
            // 1 at the centre, 0.5 at one width away, falling off quadratically beyond.
            float r = (f - centre) / width; return 1f / (1f + r * r);
        }
        /// <summary>
        /// Additive syllable for mood 0, 1 or 2 and consonant kind 0–3. Harmonics of the gliding
        /// pitch are weighted by two formant peaks, then tremolo and an edge gate are applied.
        /// </summary>
        private static float[] Syllable(float f0, float f1, float f2, int cons, int mood, float dur)
        {
            int n = (int)(dur * SR); var d = new float[n]; float phase = 0;
            float vibHz = mood == 2 ? 13f : (mood == 1 ? 9f : 7.5f);
            float vibDepth = mood == 2 ? 0.14f : (mood == 1 ? 0.08f : 0.11f);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR, k = t / dur;
                // Mood 2 rises 25% mid-syllable, mood 1 falls from 1.06 to 0.86, and mood 0 arches
                // up to about 12% at the midpoint while drifting down.
                float arc = mood == 2 ? 1f + 0.25f * Mathf.Sin(k * Mathf.PI)
                    : (mood == 1 ? 1.06f - 0.2f * k : 1f + 0.16f * Mathf.Sin(k * Mathf.PI) - 0.08f * k);
                float f = f0 * arc * (1f + vibDepth * Mathf.Sin(2 * Mathf.PI * vibHz * t));
                phase += 2 * Mathf.PI * f / SR;
                // Consonant at the front: formants glide in from a closed shape.
                float c = cons == 2 ? Mathf.Clamp01(t / 0.045f) : (cons == 1 ? Mathf.Clamp01(t / 0.03f) : 1f);
                // At c = 0 the formants start at 260/700 Hz and reach the vowel's values once c
                // hits 1 (30 ms for kind 1, 45 ms for kind 2).
                float ff1 = Mathf.Lerp(260f, f1, c), ff2 = Mathf.Lerp(700f, f2, c);
                float s = 0;
                for (int h = 1; h <= 12; h++)
                {
                    // Harmonics above 4500 Hz are dropped. Near a 520 Hz peak pitch, only 8
                    // harmonics remain.
                    float hf = h * f; if (hf > 4500f) break;
                    // Mood 1 divides by h^0.45 instead of h^0.75, so its upper harmonics are
                    // stronger; 0.04 is a floor between the formants.
                    float form = (Peak(hf, ff1, 110f) + 0.6f * Peak(hf, ff2, 160f) + 0.04f) / Mathf.Pow(h, mood == 1 ? 0.45f : 0.75f);
                    s += form * Mathf.Sin(h * phase);
                }
                if (cons == 3 && t < 0.025f) s *= 0.4f; // the light breath at the start
                float tremolo = 0.78f + 0.22f * Mathf.Sin(2 * Mathf.PI * (vibHz * 1.6f) * t);
                // 12 ms fade-in and 35 ms fade-out; at 0.08 s these take up most of a mood 2
                // syllable.
                float gate = Mathf.Min(1f, t / 0.012f) * Mathf.Min(1f, (dur - t) / 0.035f);
                float o = s * 0.5f * tremolo * gate;
                // Mood 1 is boosted and hard-limited to ±0.8.
                if (mood == 1) o = Mathf.Clamp(o * 1.6f, -0.8f, 0.8f);
                d[i] = o;
            }
            return d;
        }
        /// <summary>A shriek: high, falling, wavering, breathy.</summary>
        private static float[] Scream()
        {
            // Rebuilt from scratch on each call; it uses UnityEngine.Random noise, not the seeded
            // generator.
            int n = (int)(2.2f * SR); var d = new float[n]; float phase = 0, smooth = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR, k = t / 2.2f;
                // The pitch falls 640→170 Hz along k². The vibrato deepens from 4% to 20% and
                // speeds up from 8 to 14 Hz.
                float f = Mathf.Lerp(640f, 170f, k * k) * (1f + (0.04f + 0.16f * k) * Mathf.Sin(2 * Mathf.PI * (8f + 6f * k) * t));
                phase += 2 * Mathf.PI * f / SR;
                float fa = Mathf.Lerp(900f, 400f, k), fb = Mathf.Lerp(1500f, 800f, k);
                float s = 0;
                for (int h = 1; h <= 14; h++)
                {
                    float hf = h * f; if (hf > 6000f) break;
                    s += (Peak(hf, fa, 160f) + 0.7f * Peak(hf, fb, 220f) + 0.06f) / Mathf.Pow(h, 0.5f) * Mathf.Sin(h * phase);
                }
                s += (UnityEngine.Random.value * 2 - 1) * 0.08f * (1f - k);
                float gate = Mathf.Min(1f, t / 0.05f) * Mathf.Pow(1f - k, 1.6f);
                // The smoothing coefficient drops from 0.9 to 0.08, so the one-pole filter darkens
                // the shriek as it fades.
                float a = Mathf.Lerp(0.9f, 0.08f, k);
                smooth += (s - smooth) * a;
                d[i] = Mathf.Clamp(smooth * 0.55f * gate, -0.9f, 0.9f);
            }
            int e1 = (int)(0.105f * SR);           // two fading echoes
            // Running backwards reads each delayed sample before it is changed, so this pass adds
            // a single echo rather than feedback. The second pass also echoes the first echo.
            for (int i = n - 1; i >= e1; i--) d[i] += d[i - e1] * 0.45f;
            int e2 = (int)(0.215f * SR);
            for (int i = n - 1; i >= e2; i--) d[i] += d[i - e2] * 0.22f;
            for (int i = 0; i < n; i++) d[i] = Mathf.Clamp(d[i], -0.95f, 0.95f);
            return d;
        }
        private static void BuildPilot()
        {
            // Five vowel formant pairs, indexed by vowel below.
            float[] f1 = { 330f, 480f, 640f, 800f, 560f }, f2 = { 850f, 900f, 1150f, 1250f, 1850f };
            int[] vowel = { 0, 1, 2, 3, 1, 4, 0, 2 };
            int[] cons = { 1, 2, 1, 3, 2, 1, 2, 1 };           // consonant-kind variety per syllable
            float[] moodPitch = { 290f, 240f, 360f }, moodDur = { 0.1f, 0.09f, 0.08f };
            pilot = new AudioClip[3][];
            for (int m = 0; m < 3; m++)
            {
                pilot[m] = new AudioClip[vowel.Length];
                for (int v = 0; v < vowel.Length; v++)
                {
                    // v % 3 scales the pitch by 0.95, 1.00 or 1.05, so neighbouring syllables
                    // differ.
                    float jitter = 1f + 0.05f * (v % 3 - 1);
                    pilot[m][v] = Clip("tae_pilot_" + m + "_" + v,
                        Syllable(moodPitch[m] * jitter, f1[vowel[v]], f2[vowel[v]], cons[v], m, moodDur[m]));
                }
            }
        }
        /// <summary>
        /// Mood is clamped only for indexing; the volume check uses the raw value. Play adds its
        /// own ±6% to the 0.94–1.07 pitch.
        /// </summary>
        internal static void PilotVoice(int mood, Vector3 at)
        {
            if (pilot == null) BuildPilot();
            var clips = pilot[Mathf.Clamp(mood, 0, 2)];
            Play(clips[UnityEngine.Random.Range(0, clips.Length)], at,
                mood == 1 ? 0.35f : 0.275f, UnityEngine.Random.Range(0.94f, 1.07f));
        }
        internal static void PilotScream(Vector3 at)
        {
            if (pilotScream == null) pilotScream = Clip("tae_pilot_scream", Scream());
            Play(pilotScream, at, 0.35f);
        }

        public static void Init(string pluginDir)
        {
            // Sweeps carry every swing of a blade; crackle gives the fire-slash bite;
            // bubbles sell water. Kept short and gathering-then-releasing.
            Whoosh = Clip("whoosh", Sweep(0.32f, 500f, 2600f, 900f, 1.6f));
            // Each synthesised effect is normalised by Clip, so its Mix gains set only the balance
            // within one effect.
            Dash = Clip("dash", Sweep(0.22f, 1200f, 5200f, 2400f, 1.2f));
            // A 0.55 s water slash: a mid sweep, bubbles at half level, and a bright high sweep at
            // 0.35.
            WaterSlash = Clip("waterslash", Mix(Mix(Sweep(0.55f, 350f, 1900f, 500f, 1.2f), 1f, Bubbles(0.55f, 12, 500f, 1500f), 0.5f), 1f,
                Sweep(0.55f, 2500f, 6000f, 3000f, 2.5f), 0.35f));
            // A falling 2600→300 Hz sweep, bubbles, and a 140→50 Hz drop under the first 0.35 s.
            Splash = Clip("splash", Mix(Mix(Sweep(0.9f, 2600f, 900f, 300f, 0.5f), 1f, Bubbles(0.9f, 26, 300f, 1300f), 0.55f), 1f,
                Drop(0.35f, 140f, 50f, 9f), 0.9f));
            FlameSlash = Clip("flameslash", Mix(Mix(Sweep(0.6f, 180f, 700f, 240f, 0.9f), 1f,
                Crackle(0.6f, 260f, 3f), 0.8f), 1f, Sweep(0.4f, 900f, 3200f, 1200f, 1.8f), 0.5f));
            // A 1 s low drop, a falling sweep and dense crackle make a heavy burst.
            FireBurst = Clip("fireburst", Mix(Mix(Drop(1f, 95f, 34f, 4.5f), 1f, Sweep(1f, 900f, 350f, 120f, 0.45f), 0.9f), 1f,
                Crackle(1f, 420f, 2.5f), 0.7f));
            Thump = Clip("thump", Drop(0.32f, 130f, 42f, 12f));
            // The WAV loaders catch their own failures and the two synth builds are wrapped here,
            // so a failure leaves those clips null instead of stopping Init.
            LoadHydraAudio(pluginDir);
            try { BuildHydraSynth(); } catch (Exception e) { Plugin.Log.LogWarning("Hydra sounds could not be built: " + e.Message); }
            try { BuildBehemothSynth(); } catch (Exception e) { Plugin.Log.LogWarning("Behemoth sounds could not be built: " + e.Message); }
            LoadMechAudio(pluginDir);
            LoadKaijuAudio(pluginDir);
        }

        /// <summary>
        /// 8-bit / 16-bit / 24-bit integer and 32-bit float PCM WAVs of any plausible
        /// rate. Malformed or odd-sized chunks are skipped rather than trusted.
        /// </summary>
        private static AudioClip LoadWav(string path)
        {
            // Throws when the file cannot be read; HydraClip and LoadMechAudio catch that.
            var b = File.ReadAllBytes(path);
            // 44 bytes is the smallest canonical header; only the RIFF tag is checked, not the
            // WAVE form type.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
            // Scanning starts past the 12-byte RIFF header. Without a fmt chunk the data is read
            // as mono 16-bit PCM at 44.1 kHz.
            int p = 12, channels = 1, rate = SR, bits = 16, format = 1, dataPos = -1, dataLen = 0;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4); p += 8;
                // Format tag 1 is integer PCM and 3 is float; bits per sample sits at offset 14 of
                // the chunk.
                if (id == "fmt " && p + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, p);
                    channels = BitConverter.ToUInt16(b, p + 2);
                    rate = BitConverter.ToInt32(b, p + 4);
                    bits = BitConverter.ToUInt16(b, p + 14);
                }
                else if (id == "data") { dataPos = p; dataLen = Mathf.Min(size < 0 ? int.MaxValue : size, b.Length - p); break; }
                // Odd-sized chunks are followed by a pad byte, so odd sizes advance one extra.
                if (size < 0) break; p += size + (size & 1); // chunks are word aligned
            }
            if (dataPos < 0 || channels < 1 || channels > 8) return null;
            int bytes = bits / 8; if (bytes < 1 || bytes > 4) return null;
            // Despite the name, frames counts interleaved samples, trimmed to a whole number of
            // channels. For stereo 16-bit data of 1003 bytes: 501 samples, trimmed to 500, giving
            // 250 sample frames.
            int frames = dataLen / bytes; frames -= frames % channels;
            if (frames <= 0) return null;
            var d = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                int o = dataPos + i * bytes;
                switch (bits)
                {
                    // 8-bit WAV is unsigned and centred on 128.
                    case 8: d[i] = (b[o] - 128) / 128f; break;
                    case 16: d[i] = BitConverter.ToInt16(b, o) / 32768f; break;
                    // 24-bit little-endian; casting the top byte to sbyte carries the sign.
                    case 24: d[i] = (b[o] | (b[o + 1] << 8) | ((sbyte)b[o + 2] << 16)) / 8388608f; break;
                    case 32: d[i] = format == 3 ? BitConverter.ToSingle(b, o) : BitConverter.ToInt32(b, o) / 2147483648f; break;
                    // Depths such as 12 pass the byte-count check but end up here and return null.
                    default: return null;
                }
            }
            // The clip length is in sample frames; SetData takes the interleaved samples as they
            // are.
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames / channels, channels, rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        // ---- playback: small pool of 3D sources ----
        static AudioSource[] pool; static int next;

        /// <summary>
        /// The pool is rebuilt if its first source has been destroyed, which Unity's null check
        /// reports. DontDestroyOnLoad keeps the pool across scene loads.
        /// </summary>
        static void EnsurePool()
        {
            if (pool != null && pool[0] != null) return;
            var host = new GameObject("TAE_Audio");
            UnityEngine.Object.DontDestroyOnLoad(host);
            pool = new AudioSource[16];
            for (int i = 0; i < pool.Length; i++)
            {
                var go = new GameObject("src" + i); go.transform.SetParent(host.transform, false);
                var a = go.AddComponent<AudioSource>();
                a.playOnAwake = false; a.spatialBlend = 0.8f; a.rolloffMode = AudioRolloffMode.Linear;
                a.minDistance = 8f; a.maxDistance = 150f; a.dopplerLevel = 0f;
                pool[i] = a;
            }
        }

        /// <summary>
        /// Sources are used round-robin, so the 17th overlapping sound cuts off the oldest.
        /// </summary>
        public static void Play(AudioClip clip, Vector3 pos, float volume = 1f, float pitch = 1f)
        {
            // The generated dash is replaced by the loaded kaiju dash call when there is one.
            if (clip != null && clip == Dash)
            {
                var owned = Clip(KaijuCue.KaijuDash);
                // The pitch is pulled toward 1: 1 stays 1.0, 0.5 becomes 0.925, and the result is
                // clamped to 0.9–1.15.
                if (owned != null) { clip = owned; pitch = Mathf.Clamp(0.85f + 0.15f * pitch, 0.9f, 1.15f); }
            }
            if (clip == null) return;
            float mul = Mathf.Clamp01(Plugin.SfxVol.Value);
            if (mul <= 0.001f) return;
            EnsurePool();
            // next wraps at 16 and is shared by all callers.
            var src = pool[next]; next = (next + 1) % pool.Length;
            src.transform.position = pos;
            // Adds a random ±6% to the pitch so repeated plays of one clip vary.
            src.clip = clip; src.volume = Mathf.Clamp01(volume * mul); src.pitch = pitch * UnityEngine.Random.Range(0.94f, 1.06f);
            src.Play();
        }
    }
}
