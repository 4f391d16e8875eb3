/*
 * Plays a signature theme for whichever kaiju currently dominates a battle, loaded from
 * per-character folders on disk. Setup must run first: it binds the settings, creates a
 * non-spatial AudioSource and starts LoadBank, which fills bank[voice, tier] over several frames.
 * Game hooks call the static Before, Hit and Moment to feed the shared KaijuScore through the
 * single instance. Update samples that score every 0.45 s of game time, lets Choose pick a desired
 * leader with hysteresis, and fades, swaps or restarts cues. OnGUI adds menu toggles for this and
 * two other settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace FennoVio
{
    internal sealed class KaijuMusic : MonoBehaviour
    {
        /// <summary>
        /// Position in this array is the voice number from KaijuScore.Voice, and it names each
        /// character's config key and default folder.
        /// </summary>
        private static readonly string[] names = {"Godzilla", "Ghidorah", "Rodan", "Orga", "Gigan", "Mothra", "SpaceGodzilla", "Biollante", "Destoroyah"};
        /// <summary>
        /// Tier 0 is lead, 1 surge and 2 climax; Play picks one by rank.
        /// </summary>
        private static readonly string[] tiers = {"lead", "surge", "climax"};
        private static KaijuMusic instance;
        private const int Voices = 9;
        /// <summary>
        /// Clips per [voice, tier]; a plain theme file appears in all three lists of its voice.
        /// </summary>
        private readonly List<AudioClip>[,] bank = new List<AudioClip>[Voices, 3];
        /// <summary>
        /// Round-robin position per [voice, tier], so repeated plays cycle through a pool.
        /// </summary>
        private readonly int[,] cursor = new int[Voices, 3];
        private ConfigEntry<bool> enabledSetting;
        private ConfigEntry<float> level;
        private AudioSource source;
        private readonly KaijuScore score = new KaijuScore();
        /// <summary>
        /// leader is the record whose music plays or fades; desired is the one Update should move
        /// to, or null for silence.
        /// </summary>
        private KaijuScore.Record leader, desired;
        private bool battle, paused, leaving, deathFade;
        /// <summary>
        /// endUntil of 0 means no end-of-battle fade is running; quietUntil holds a short silence
        /// after a death fade.
        /// </summary>
        private float nextSample, lastSample, lastSwitch = -100f, quietUntil, endUntil;
        private int playingTier;

        internal void Setup(Plugin plugin, string directory)
        {
            instance = this;
            enabledSetting = plugin.Config.Bind("KaijuMusic", "Enabled", true, "Enable the battle soundtrack.");
            level = plugin.Config.Bind("KaijuMusic", "Volume", 0.58f, "Signature music volume, 0 to 1.");
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = false; source.spatialBlend = 0f; source.priority = 40;
            var folders = new string[Voices];
            for (int i = 0; i < Voices; i++)
            {
                string configured = plugin.Config.Bind("KaijuMusic", names[i] + "Folder", "KaijuThemes/" + names[i],
                    "Cue folder, absolute or relative to the DLL.").Value;
                // Example: the default KaijuThemes/Godzilla resolves under the given directory,
                // while an absolute path is kept as it is.
                folders[i] = Path.IsPathRooted(configured) ? configured : Path.Combine(directory, configured);
                for (int tier = 0; tier < 3; tier++) bank[i, tier] = new List<AudioClip>();
            }
            StartCoroutine(LoadBank(folders));
        }

        internal static bool Listening(UnitRef who)
        {
            // True only for a known character voice (Voice >= 0) while the music setting is on and
            // a battle is running.
            return instance != null && instance.enabledSetting.Value && who != null && KaijuScore.Voice(who) >= 0 && Game.BattleRunning;
        }
        /// <summary>
        /// Called before damage: returns the target's health only for a listening attacker hitting
        /// an enemy, else 0, which Hit then treats as nothing to score.
        /// </summary>
        internal static float Before(UnitRef from, UnitRef target)
        {
            try { return Listening(from) && target != null && from.IsEnemyOf(target) ? KaijuScore.Health(target) : 0f; }
            catch (Exception e) { Plugin.WarnOnce("scoreBefore", e.Message); return 0f; }
        }
        internal static void Hit(UnitRef from, UnitRef target, float before)
        {
            // Scoring failures are reported once per key and swallowed so they do not escape into
            // the calling hit code.
            try { if (instance != null && before > 0f) instance.score.Hit(from, target, before); }
            catch (Exception e) { Plugin.WarnOnce("scoreAfter", e.Message); }
        }
        internal static void Moment(UnitRef winner, bool transformation = false)
        {
            if (Listening(winner)) instance.score.Moment(winner, transformation);
        }

        private void ResetBattle()
        {
            // Volume 0 and a null clip make the next Play start from silence; lastSample =
            // Time.time starts the first sample span at the reset.
            source.Stop(); source.clip = null; source.volume = 0f;
            leader = desired = null; score.Clear();
            leaving = deathFade = paused = false;
            quietUntil = nextSample = endUntil = 0f; lastSwitch = -100f; lastSample = Time.time;
        }

        private bool Available(int voice)
        {
            // Passed to score.Best so characters with no loaded clip are not picked.
            for (int tier = 0; tier < 3; tier++) if (bank[voice, tier].Count > 0) return true;
            return false;
        }
        private void Choose(float now)
        {
            // The exceptional flag is consumed here, so one exceptional event lifts the six-second
            // guard for a single decision.
            bool exceptional = score.exceptionalSwitch; score.exceptionalSwitch = false;
            float runnerScore;
            KaijuScore.Record best = score.Best(Available, out runnerScore);
            float bestRank = score.Rank(best);
            // Starting music needs rank 15 and a 15% lead; e.g. a best of 20 over a runner-up of
            // 18 fails, as 20 < 20.7.
            if (leader == null) { desired = best != null && bestRank >= 15f && bestRank >= runnerScore * 1.15f ? best : null; return; }
            if (now - lastSwitch < 6f && !exceptional) return;
            // A challenger needs rank 18 and more than 1.32 times the leader's rank plus 3: with
            // the leader at 30, above 42.6. A leader below 6 fades to silence.
            if (best != null && best != leader && bestRank >= 18f && bestRank > score.Rank(leader) * 1.32f + 3f) desired = best;
            else if (score.Rank(leader) < 6f) desired = null;
            else desired = leader;
        }

        private void Play(KaijuScore.Record r)
        {
            int voice = KaijuScore.Voice(r.unit);
            float rank = score.Rank(r);
            // An active peak or rank 108 picks climax, rank 42 picks surge, anything lower picks
            // lead.
            int tier = r.peakUntil > Time.time || rank >= 108f ? 2 : rank >= 42f ? 1 : 0;
            List<AudioClip> pool = bank[voice, tier];
            // An empty tier falls back to the next lower tier, wrapping: climax tries surge then
            // lead, lead tries climax then surge.
            if (pool.Count == 0) for (int fallback = 1; fallback <= 2; fallback++)
                { pool = bank[voice, (tier + 3 - fallback) % 3]; if (pool.Count > 0) break; }
            if (pool.Count == 0) return;
            // The requested tier's cursor indexes whichever pool was found, and the modulo keeps
            // it in range; a pool of several clips skips the clip that just played.
            int i = cursor[voice, tier] % pool.Count;
            if (pool.Count > 1 && pool[i] == source.clip) i = (i + 1) % pool.Count;
            cursor[voice, tier] = (i + 1) % pool.Count;
            // Starts silent for Update to ramp up; playingTier records the requested tier even
            // when a fallback pool was used.
            source.clip = pool[i]; source.volume = 0f; source.Play(); playingTier = tier;
        }

        private void Update()
        {
            if (source == null) return;
            float now = Time.unscaledTime;
            // Turning the setting off mid-battle stops the music at once.
            if (!enabledSetting.Value) { if (battle) ResetBattle(); battle = false; return; }
            if (!Game.BattleRunning)
            {
                if (battle)
                {
                    if (endUntil == 0f)
                        endUntil = now + (leader != null && leader.peakUntil > Time.time && KaijuScore.Active(leader.unit) ? 3.2f : 0.55f);
                    // Slow at 0.08 per second until the last 0.6 s, then 2 per second; e.g. from
                    // 0.58 over 3.2 s it drops about 0.21, then reaches 0 in the final stretch.
                    source.volume = Mathf.MoveTowards(source.volume, 0f, Time.unscaledDeltaTime * (endUntil - now > 0.6f ? 0.08f : 2f));
                    if (now >= endUntil) { ResetBattle(); battle = false; }
                }
                return;
            }
            // A battle that starts during an end fade cuts that fade short and starts clean.
            if (endUntil > 0f) ResetBattle();
            battle = true;
            // A paused game (time scale near zero) pauses the track, so fades do not run on
            // unscaled time.
            if (Time.timeScale <= 0.00001f) { if (!paused) { source.Pause(); paused = true; } return; }
            if (paused) { source.UnPause(); paused = false; }
            if (leader != null && !KaijuScore.Active(leader.unit) && !deathFade)
            {
                // A leader that stops being active triggers the faster death fade.
                desired = null; leaving = deathFade = true;
            }
            if (Time.time >= nextSample)
            {
                // Scoring runs on game time every 0.45 s, with the span since the last sample;
                // Choose is skipped while a fade is under way.
                score.Sample(Mathf.Max(0f, Time.time - lastSample)); lastSample = Time.time;
                nextSample = Time.time + 0.45f;
                if (!deathFade && !leaving) Choose(now);
            }
            // A desired unit that is no longer active is dropped before its music can start.
            if (desired != null && !KaijuScore.Active(desired.unit)) desired = null;
            // Same character in a new body: keep its music playing.
            if (leader != null && desired != null && leader != desired && KaijuScore.Voice(leader.unit) == KaijuScore.Voice(desired.unit))
            {
                // Adopting the new record without setting leaving keeps the current clip playing
                // and restarts the switch guard.
                leader = desired; lastSwitch = now;
            }
            if (leader != desired && leader != null) leaving = true;
            // A peak during a calmer cue fades it out so the climax cue can start.
            if (leader != null && leader == desired && playingTier < 2 && leader.peakUntil > Time.time && source.isPlaying &&
                source.time >= 6f && source.clip.length - source.time > 2f) leaving = true;
            // Fading runs on unscaled time at 2.9 per second after a death, 0.95 otherwise; each
            // frame returns early until the source is silent or stopped.
            if (leaving)
            {
                source.volume = Mathf.MoveTowards(source.volume, 0f, Time.unscaledDeltaTime * (deathFade ? 2.9f : 0.95f));
                if (source.volume > 0.001f && source.isPlaying) return;
                source.Stop();
                // After a death, 0.9 s of silence follows, and nextSample = 0 forces a fresh score
                // sample and choice on the next frame.
                if (deathFade) { quietUntil = now + 0.9f; desired = null; nextSample = 0f; }
                leader = null; leaving = deathFade = false;
            }
            if (now < quietUntil || desired == null) return;
            // A new leader starts at once; for an existing leader whose clip has ended, Play picks
            // the next clip by its current rank.
            if (leader == null) { leader = desired; lastSwitch = now; Play(leader); }
            else if (!source.isPlaying) Play(leader);
            // During an accent the music plays at full configured volume and ramps at 1.8 per
            // second, otherwise at 79% of it and 0.72 per second; accentUntil is compared with
            // unscaled time, peakUntil with game time.
            float target = Mathf.Clamp01(level.Value) * (leader.accentUntil > now ? 1f : 0.79f);
            source.volume = Mathf.MoveTowards(source.volume, target, Time.unscaledDeltaTime * (leader.accentUntil > now ? 1.8f : 0.72f));
        }

        private void OnGUI()
        {
            if (enabledSetting == null || !KaijuMenu.Visible) return;
            // Buttons stack upward from a 196x36 box near the bottom-right corner, and each toggle
            // saves the config at once.
            Rect box = new Rect(Mathf.Max(8, Screen.width - 210), Mathf.Max(8, Screen.height - 173), 196, 36);
            if (GUI.Button(box, enabledSetting.Value ? "Kaiju music   ON" : "Kaiju music   OFF"))
            { enabledSetting.Value = !enabledSetting.Value; Plugin.I.Config.Save(); }
            if (Plugin.KaijuBars != null && GUI.Button(new Rect(box.x, box.y - box.height - 6, box.width, box.height),
                Plugin.KaijuBars.Value ? "Health bars   ON" : "Health bars   OFF"))
            { Plugin.KaijuBars.Value = !Plugin.KaijuBars.Value; Plugin.I.Config.Save(); }
            if (Plugin.WdEnabled != null && GUI.Button(new Rect(box.x, box.y - 2 * (box.height + 6), box.width, box.height),
                Plugin.WdEnabled.Value ? "Map destruction   ON" : "Map destruction   OFF"))
            { Plugin.WdEnabled.Value = !Plugin.WdEnabled.Value; Plugin.I.Config.Save(); }
        }

        /// <summary>
        /// Matches a stem equal to a tier name or starting with it and a hyphen: surge-2.ogg serves
        /// tier 1, while surgeon.ogg serves none.
        /// </summary>
        private sealed class ThemeFile { public string stem; internal bool Tier(string t) { return stem == t || stem.StartsWith(t + "-", StringComparison.Ordinal); } }
        private IEnumerator LoadBank(string[] folders)
        {
            for (int voice = 0; voice < Voices; voice++)
            {
                string[] paths;
                // The case-insensitive sort makes each pool cycle in file-name order; a missing or
                // unreadable folder skips that voice with one warning.
                try { paths = Directory.GetFiles(folders[voice]); Array.Sort(paths, StringComparer.OrdinalIgnoreCase); }
                catch (Exception e) { Plugin.WarnOnce("themeFolder" + voice, names[voice] + " music: " + e.Message); continue; }
                foreach (string path in paths)
                {
                    var file = new ThemeFile();
                    string extension = Path.GetExtension(path).ToLowerInvariant();
                    file.stem = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                    if (extension != ".ogg" && extension != ".wav") continue;
                    int configured = Array.FindIndex(tiers, file.Tier);
                    // Files named neither for a tier nor as theme are ignored.
                    if (configured < 0 && file.stem != "theme") continue;
                    // A tier-named file serves its own tier; a plain theme file serves every tier.
                    using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(path)).AbsoluteUri,
                        extension == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV))
                    {
                        // Yielding per file spreads loading over frames, so pools may still be
                        // filling when a battle first asks for music.
                        yield return request.SendWebRequest();
                        if (request.isNetworkError || request.isHttpError) { Plugin.WarnOnce(path, request.error); continue; }
                        try
                        {
                            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                            // Clips under one second are dropped.
                            if (clip == null || clip.length < 1f) continue;
                            clip.name = file.stem;
                            if (configured >= 0) bank[voice, configured].Add(clip);
                            else for (int tier = 0; tier < 3; tier++) bank[voice, tier].Add(clip);
                        }
                        catch (Exception e) { Plugin.WarnOnce(path, "Theme decode: " + e.Message); }
                    }
                }
            }
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
            var cleaned = new HashSet<AudioClip>();
            // A theme clip sits in three pools, so the set makes sure each clip is destroyed only
            // once.
            foreach (var pool in bank) if (pool != null) foreach (AudioClip clip in pool) if (cleaned.Add(clip)) Destroy(clip);
        }
    }
}
