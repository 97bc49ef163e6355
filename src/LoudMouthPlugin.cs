/*
 * Watches the microphone level every frame while a level is playable. When the level reaches the
 * configured dB threshold outside the cooldown, it fires one spill event. Update reads the level
 * from the voice recorder, the game's voice chat or the mod's own capture. Trigger packs position,
 * direction, clip index, a random seed and an explode flag into an object array. Broadcast applies
 * that array locally and sends it to the other players, so every machine runs the same OnSpill: it
 * plays the clip, sprays seeded splats, may explode the shouter and, on the master, alerts
 * enemies. Splats live in a static list that Update fades and removes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;

namespace LoudMouthMod
{
    [BepInPlugin(Guid, "Loud Mouth", "1.0.0")]
    public class LoudMouthPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.owner.loudmouth";

        /// <summary>
        /// Event code used by both the sender and the receivers of a blow-out; OnPhotonEvent drops
        /// any event with a different code.
        /// </summary>
        private const byte EvtSpill = 181;

        internal static ManualLogSource Log;
        internal static LoudMouthPlugin I;

        private static ConfigEntry<float> cfgThresholdDb;
        private static ConfigEntry<float> cfgCooldown;
        private static ConfigEntry<LoudnessSource> cfgSource;
        private static ConfigEntry<LevelMetric> cfgMetric;
        private static ConfigEntry<bool> cfgMeter;

        private static ConfigEntry<float> cfgSpillSeconds;
        private static ConfigEntry<float> cfgSpillSize;
        internal static ConfigEntry<float> cfgExplodeSize;
        internal static ConfigEntry<float> cfgLaunchForce;
        internal static ConfigEntry<float> cfgTumbleSeconds;
        internal static ConfigEntry<int> cfgExplodeDamage;
        private static ConfigEntry<float> cfgVolume;
        /// <summary>
        /// One gain entry per clip, indexed like ClipFiles and Clips, so OnSpill can look up the
        /// gain from the clip index it received.
        /// </summary>
        private static readonly ConfigEntry<float>[] cfgGainDb = new ConfigEntry<float>[3];
        private static ConfigEntry<float> cfgSoundRange;
        private static ConfigEntry<float> cfgAlertRange;
        private static ConfigEntry<int> cfgSplats;
        private static ConfigEntry<float> cfgMasterGainDb;
        private static ConfigEntry<float> cfgExplodeChance;
        private static ConfigEntry<float> cfgExplodeDelay;

        // Clips must end up at these fixed indexes on every machine: the index is sent with the spill event.
        private static readonly string[] ClipFiles = { "nuclear-diarrhea.ogg", "echo-fart.ogg", "bike-fart.ogg" };
        /// <summary>
        /// Filled asynchronously by LoadClip. A slot stays null when its file is missing or fails
        /// to load, and both PickClip and OnSpill skip null slots.
        /// </summary>
        private static readonly AudioClip[] Clips = new AudioClip[ClipFiles.Length];

        /// <summary>
        /// Time.time before which no new blow-out may fire; only Trigger moves it forward.
        /// </summary>
        private static float _nextAllowed;
        /// <summary>
        /// Rate-limit timestamps: repeated Update errors log at most every 5 seconds and
        /// missing-source warnings at most every 15.
        /// </summary>
        private static float _nextErrLog;
        private static float _nextNoSourceLog;
        private static int _triggers;

        // live level readings, rewritten every Update (whether a blow-out fires or not) so the on-screen
        // meter always shows what the game thinks and what OUR OWN microphone hears at the same time
        private static int _levelKey = int.MinValue;
        /// <summary>
        /// -100 dB is the "no reading" value used throughout. ToDb also bottoms out at -100, so
        /// silence and no source look alike to the threshold test and the meter.
        /// </summary>
        private static float _dbNow = -100f;
        private static float _recDb = -100f, _gameDb = -100f, _micDb = -100f;
        private static string _srcNow = "none";
        /// <summary>
        /// Built lazily in OnGUI because GUI.skin is only available while OnGUI runs.
        /// </summary>
        private GUIStyle _style;

        // oil splats ----------------------------------------------------------
        //
        // Each blob is a flat sprite laid on the surface it hit.
        private const int MaxDecals = 450;
        /// <summary>
        /// Six shared sprites built once by BuildBlobSprites; each splat picks one of them at
        /// random.
        /// </summary>
        private static Sprite[] _blobs;

        /// <summary>
        /// born is the Time.time at which the splat appears, which is its creation time plus its
        /// spray delay. life counts from born, and alpha is the full opacity it fades in to and
        /// back out from.
        /// </summary>
        private class Decal
        {
            public GameObject go;
            public SpriteRenderer sr;
            public float born;
            public float life;
            public float alpha;
        }

        private static readonly List<Decal> Decals = new List<Decal>();

        // ---------------------------------------------------------------------

        private void Awake()
        {
            I = this;
            Log = Logger;

            cfgThresholdDb = Config.Bind("Loudness", "ThresholdDb", -16f,
                "Mic level (dBFS, 0 = loudest possible, normal speech is about -35, shouting about -15) at which you blow out. " +
                "Raise it (e.g. -10) to make it harder, lower it (e.g. -22) to make it easier. Use the on-screen meter to find your value.");
            cfgCooldown = Config.Bind("Loudness", "CooldownSeconds", 6f, "Minimum seconds between two blow-outs.");

            cfgSource = Config.Bind("Loudness", "Source", LoudnessSource.Auto,
                "Where the loudness comes from. Every option uses the microphone selected in the game's audio settings. " +
                "Recorder = the voice chat recorder's level meter. Game = the game's own PlayerVoiceChat.clipLoudness. " +
                "Microphone = the mod opens the selected microphone itself. Auto = Recorder when the game has voice chat " +
                "running, otherwise Microphone in singleplayer. (Forcing Microphone in a lobby can fight the voice chat " +
                "for the device, so only use it if Auto shows no source.)");
            cfgMetric = Config.Bind("Loudness", "Metric", LevelMetric.Average,
                "Average = the recorder's smoothed level (ignores a single click or bump). Peak = its short-term peak (reacts " +
                "faster, easier to trigger). Only used with the Recorder source.");
            cfgMeter = Config.Bind("Loudness", "ShowMeter", true, "Show a small mic level meter (with the trigger line) at the top left while in a level.");

            cfgSpillSeconds = Config.Bind("Spill", "SpillSeconds", 20f, "How long the oil stays on the floor before it disappears.");
            cfgSpillSize = Config.Bind("Spill", "SpillSize", 1f, "Size multiplier for the oil splats.");
            cfgSplats = Config.Bind("Spill", "SplatCount", 60, "How many oil splats one blow-out sprays (more = bigger spray, costs a little more performance).");
            cfgVolume = Config.Bind("Audio", "Volume", 1.2f, "Volume of the blow-out sound.");

            cfgSoundRange = Config.Bind("Audio", "RangeMetres", 45f, "How far away (m) the sound can still be heard.");
            // Each recording has its own loudness, so each gets its own gain in dB.
            cfgGainDb[0] = Config.Bind("Audio", "NuclearDiarrheaGainDb", -14f, "Gain in dB for the nuclear-diarrhea clip (negative = quieter). It is recorded far louder than the others.");
            cfgGainDb[1] = Config.Bind("Audio", "EchoFartGainDb", 0f, "Gain in dB for the echo-fart clip.");
            cfgGainDb[2] = Config.Bind("Audio", "BikeFartGainDb", 0f, "Gain in dB for the bike-fart clip.");
            // Applied on top of the per-clip values above, to every clip equally.
            cfgMasterGainDb = Config.Bind("Audio", "MasterGainDb", -5f, "Extra gain in dB applied to every blow-out sound on top of the per-clip gains (negative = quieter).");

            cfgExplodeChance = Config.Bind("Explosion", "ExplodeChance", 0.10f, "Chance (0-1) that a blow-out also makes you explode. 0.1 = 1 in 10, 0 = never.");
            cfgExplodeDelay = Config.Bind("Explosion", "ExplodeDelaySeconds", 0.8f, "Seconds between the sound starting and the explosion.");
            cfgExplodeSize = Config.Bind("Explosion", "ExplosionSize", 1.5f, "Size of the explosion effect (vanilla grenades are roughly 1 to 3).");
            cfgExplodeDamage = Config.Bind("Explosion", "ExplosionDamage", 30, "Health you lose when you explode. It can never kill you: it is cut down so you always keep at least 1 HP. 0 = no damage.");
            cfgLaunchForce = Config.Bind("Explosion", "LaunchForce", 14f, "How hard the explosion throws you (upwards, and a bit backwards). 0 = no launch. Tune this if you fly too far or not at all.");
            cfgTumbleSeconds = Config.Bind("Explosion", "TumbleSeconds", 2.5f, "How long you stay ragdolled (and protected from damage) after exploding.");

            cfgAlertRange = Config.Bind("Enemies", "AlertRangeMetres", 40f, "Enemies within this distance (m) of you come to investigate when you blow out.");

            // The sprites are built before any spill can arrive, because AddDecal indexes _blobs
            // directly.
            BuildBlobSprites();

            // Sound files are looked up beside the plugin assembly. Each load runs as its own
            // coroutine and writes only its own index, so the order in which they finish does not
            // matter.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            for (int i = 0; i < ClipFiles.Length; i++)
                StartCoroutine(LoadClip(Path.Combine(dir, ClipFiles[i]), i));

            // Remote spills arrive through this handler, which stays subscribed until OnDestroy.
            PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
            Log.LogInfo($"Loud Mouth loaded. Threshold {cfgThresholdDb.Value:0.0} dB, spill {cfgSpillSeconds.Value:0} s.");
        }

        private void OnDestroy()
        {
            // The unsubscribe is wrapped so that a failure there cannot keep OwnMic.Stop from
            // running.
            try { PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEvent; } catch { }
            OwnMic.Stop();
        }

        private void OnApplicationQuit()
        {
            OwnMic.Stop();
        }

        private IEnumerator LoadClip(string path, int index)
        {
            // A missing file only logs a warning; its slot stays null and the other clips still
            // load.
            if (!File.Exists(path)) { Log.LogWarning($"[LoudMouth] missing sound file {path}"); yield break; }

            float t0 = Time.realtimeSinceStartup;
            // The request needs a URI, so the local path is turned into a file URI. The using
            // block disposes the request on every exit, including the early yield breaks.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning($"[LoudMouth] could not load {path}: {req.error}");
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) { Log.LogWarning($"[LoudMouth] clip was null for {path}"); yield break; }
                clip.name = Path.GetFileNameWithoutExtension(path);
                Clips[index] = clip;
                Log.LogInfo($"[LoudMouth] loaded {clip.name} ({clip.length:0.00}s) in {(Time.realtimeSinceStartup - t0) * 1000f:0} ms");
            }
        }

        // -- detection ------------------------------------------------------

        private void Update()
        {
            try
            {
                // _levelKey starts at int.MinValue, so the first frame always counts as a change.
                // Any change of LevelGenerator instance, including to none (0), counts as a new
                // level and wipes all splats, so oil never carries over between levels.
                int key = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
                if (key != _levelKey) { _levelKey = key; ClearDecals(); }

                MeasureAndTrigger();
                UpdateDecals();
            }
            catch (Exception e)
            {
                // Errors are swallowed so one bad frame cannot stop later frames, and each one is
                // logged at most every 5 seconds.
                if (Time.time >= _nextErrLog) { _nextErrLog = Time.time + 5f; Log.LogError($"[LoudMouth] Update error: {e}"); }
            }
        }

        // Playable means: the level is generated, the run is in an actual level, and the game director
        // is in its main state.
        private static bool Playable()
        {
            // All three checks must hold. MeasureAndTrigger, OnGUI, the delayed explosion and the
            // repeated alerts all gate on this.
            LevelGenerator lg = LevelGenerator.Instance;
            if (lg == null || !lg.Generated) return false;
            if (!SemiFunc.RunIsLevel()) return false;
            GameDirector gd = GameDirector.instance;
            return gd != null && gd.currentState == GameDirector.gameState.Main;
        }

        private static int LocalActor()
        {
            // Singleplayer always reports actor 1, and FindAvatar ignores the number there anyway.
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null) return PhotonNetwork.LocalPlayer.ActorNumber;
            return 1;
        }

        private static PlayerAvatar FindAvatar(int actor)
        {
            // In singleplayer the actor number is ignored and the only avatar is returned. In
            // multiplayer the avatar is matched by its PhotonView owner, and null means that
            // player is not in the list.
            if (!SemiFunc.IsMultiplayer()) return PlayerAvatar.instance;
            List<PlayerAvatar> list = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            if (list == null) return null;
            foreach (PlayerAvatar p in list)
                if (p != null && p.photonView != null && p.photonView.OwnerActorNr == actor) return p;
            return null;
        }

        private static Transform FollowTarget(int actor)
        {
            PlayerAvatar p = FindAvatar(actor);
            if (p == null) return null;
            // For the local player the camera is followed, so the sound sits at the listener's
            // head; a remote player's sound follows their avatar.
            if (p == PlayerAvatar.instance)
            {
                Camera cam = SemiFunc.MainCamera();
                return cam != null ? cam.transform : p.transform;
            }
            return p.transform;
        }

        private static Vector3 CamPos()
        {
            Camera cam = SemiFunc.MainCamera();
            if (cam != null) return cam.transform.position;
            // Falls back to the avatar's position, then to the world origin, when there is no main
            // camera.
            return PlayerAvatar.instance != null ? PlayerAvatar.instance.transform.position : Vector3.zero;
        }

        // Closest thing with a collider going down that is not the player, a grab, or an enemy
        private static bool GroundRay(Vector3 origin, float dist, out RaycastHit best)
        {
            best = default(RaycastHit);
            // RaycastAll returns hits in no set order, so the loop keeps the nearest hit that
            // passes the filters. Trigger colliders are ignored and all layers are tested.
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                // A distance of zero comes from a collider the ray starts inside; it is skipped
                // rather than taken as the floor.
                if (hit.distance <= 0f || hit.distance >= bestDist) continue;
                Collider c = hit.collider;
                // Players, their controller, grabbable objects and enemies are skipped, so splats
                // and the spill origin land on level geometry rather than on whatever stands on
                // it.
                if (c.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (c.GetComponentInParent<PlayerController>() != null) continue;
                if (c.GetComponentInParent<PhysGrabObject>() != null) continue;
                if (c.GetComponentInParent<EnemyParent>() != null) continue;
                bestDist = hit.distance;
                best = hit;
                found = true;
            }
            return found;
        }

        private static float ToDb(float amp)
        {
            // Converts amplitude to dBFS, with amplitude floored at 0.00001 so that zero gives
            // -100 dB instead of negative infinity. For example, 1.0 gives 0 dB, 0.1 gives -20 dB
            // and 0.0316 gives about -30 dB.
            return 20f * Mathf.Log10(Mathf.Max(amp, 0.00001f));
        }

        // Returns true when at least one loudness source gave a reading (fills _recDb/_gameDb/_micDb
        // as it goes, so the overlay can show all of them side by side).
        private static bool ReadLevel()
        {
            PlayerAvatar local = PlayerAvatar.instance;
            // Prefers the local avatar's voice chat and falls back to the static
            // PlayerVoiceChat.instance.
            PlayerVoiceChat vc = local != null && local.voiceChat != null ? local.voiceChat : PlayerVoiceChat.instance;

            bool haveRec = false, haveGame = false, haveMic = false;
            float recAmp = 0f, gameAmp = 0f, micAmp = 0f;

            if (vc != null)
            {
                Photon.Voice.Unity.Recorder rec = vc.recorder;
                Photon.Voice.AudioUtil.ILevelMeter meter = rec != null ? rec.LevelMeter : null;
                if (meter != null)
                {
                    // Metric picks the recorder's peak or average amplitude; without a level meter
                    // the recorder counts as missing.
                    recAmp = cfgMetric.Value == LevelMetric.Peak ? meter.CurrentPeakAmp : meter.CurrentAvgAmp;
                    haveRec = true;
                }
                // clipLoudness counts as a reading whenever a voice chat object exists, even when
                // it is zero.
                gameAmp = vc.clipLoudness;
                haveGame = true;
            }

            LoudnessSource src = cfgSource.Value;
            // The mod's own microphone is read only when forced, or under Auto in singleplayer
            // with no recorder. In every other case OwnMic.Stop is called, every frame.
            bool wantMic = src == LoudnessSource.Microphone ||
                           (src == LoudnessSource.Auto && !haveRec && !SemiFunc.IsMultiplayer());
            if (wantMic) haveMic = OwnMic.Read(vc, cfgMetric.Value == LevelMetric.Peak, src == LoudnessSource.Microphone, out micAmp);
            else OwnMic.Stop();

            // All three readings are stored even when unused, so the blow-out log line can show
            // them side by side.
            _recDb = haveRec ? ToDb(recAmp) : -100f;
            _gameDb = haveGame ? ToDb(gameAmp) : -100f;
            _micDb = haveMic ? ToDb(micAmp) : -100f;

            // The recorder wins for Recorder and Auto. The game value is used only when Game is
            // chosen, so Auto never falls back to it, and the own mic comes last. A chosen source
            // without a reading returns false even if another source has a value.
            if ((src == LoudnessSource.Recorder || src == LoudnessSource.Auto) && haveRec) { _dbNow = _recDb; _srcNow = "recorder"; return true; }
            if (src == LoudnessSource.Game && haveGame) { _dbNow = _gameDb; _srcNow = "game"; return true; }
            if (wantMic && haveMic) { _dbNow = _micDb; _srcNow = "mic: " + OwnMic.DeviceLabel; return true; }
            return false;
        }

        private void MeasureAndTrigger()
        {
            // Outside a playable level the reading is forced to -100 dB, so nothing can trigger.
            if (!Playable()) { _dbNow = -100f; return; }

            if (!ReadLevel())
            {
                _dbNow = -100f;
                _srcNow = "none";
                // While the source stays missing, the warning repeats at most every 15 seconds.
                if (Time.time >= _nextNoSourceLog)
                {
                    _nextNoSourceLog = Time.time + 15f;
                    Log.LogWarning($"[LoudMouth] no microphone level yet (source={cfgSource.Value}, {OwnMic.Status})");
                }
                return;
            }

            PlayerAvatar me = PlayerAvatar.instance;
            // A disabled avatar never blows out, though the reading above is still kept for the
            // meter.
            if (me == null || me.isDisabled) return;
            // With the default -16 dB threshold, a reading of -14 dB fires and -17 dB does not.
            // After a blow-out, the next one can fire no sooner than CooldownSeconds later,
            // floored at 0.5 s.
            if (_dbNow >= cfgThresholdDb.Value && Time.time >= _nextAllowed) Trigger(me);
        }

        private void Trigger(PlayerAvatar me)
        {
            // The cooldown is set first, so an exception further down still cannot fire this again
            // on the next frame.
            _nextAllowed = Time.time + Mathf.Max(0.5f, cfgCooldown.Value);
            _triggers++;

            Camera cam = SemiFunc.MainCamera();
            Vector3 camPos = CamPos();
            // yaw only
            Vector3 back = -(cam != null ? cam.transform.forward : me.transform.forward);
            back.y = 0f;
            // Looking straight up or down leaves almost no horizontal part, so the reverse of the
            // avatar's facing is used instead before normalising.
            if (back.sqrMagnitude < 0.001f) back = -me.transform.forward;
            back.Normalize();

            // The default spill point is 1.2 m below the camera; a floor hit within 4 m below the
            // camera replaces it.
            Vector3 origin = new Vector3(camPos.x, camPos.y - 1.2f, camPos.z);
            RaycastHit hit;
            if (GroundRay(camPos, 4f, out hit)) origin = hit.point;

            int clip = PickClip();
            // One seed drives the whole spray layout on every machine, so all players see the same
            // splats as long as their spill settings and floors match.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            // The chance is clamped to 0..1, so 0 or less never explodes. The roll happens once
            // here, and receivers use the sent flag instead of rolling themselves.
            bool explode = UnityEngine.Random.value < Mathf.Clamp01(cfgExplodeChance.Value);

            Log.LogInfo($"[LoudMouth] BLOW-OUT #{_triggers}{(explode ? " (EXPLODES)" : "")}: {_dbNow:0.0} dB via {_srcNow} " +
                        $"(recorder {_recDb:0.0} dB, game {_gameDb:0.0} dB, mic {_micDb:0.0} dB, threshold {cfgThresholdDb.Value:0.0} dB) clip={clip}");

            // the spill runs here locally, the other clients are told by event
            Broadcast(EvtSpill, new object[] { LocalActor(), origin.x, origin.y, origin.z, back.x, back.y, back.z, clip, seed, explode });
        }

        private static int PickClip()
        {
            // Only loaded clips are candidates, each equally likely. -1 means none are loaded,
            // which OnSpill turns into a silent spill.
            List<int> avail = new List<int>();
            for (int i = 0; i < Clips.Length; i++) if (Clips[i] != null) avail.Add(i);
            if (avail.Count == 0) return -1;
            return avail[UnityEngine.Random.Range(0, avail.Count)];
        }

        // -- spill ------------------------------------------------------------

        private static void OnSpill(int actor, Vector3 pos, Vector3 back, int clipIdx, int seed, bool explode)
        {
            // The sound and the explosion fallback sit half a metre above the spill point; the
            // spray itself uses pos directly.
            Vector3 at = pos + Vector3.up * 0.5f;

            // The index may come from another machine, so it is range-checked and the local slot
            // must be loaded. Otherwise only the sound is skipped, and the spray, explosion and
            // alerts still run.
            if (clipIdx >= 0 && clipIdx < Clips.Length && Clips[clipIdx] != null)
            {
                Transform follow = FollowTarget(actor);
                // Gain is Volume times the summed dB turned into a linear factor. With defaults
                // for clip 0: -14 + -5 = -19 dB, 10^(-19/20) ≈ 0.112, times 1.2 ≈ 0.135. For the
                // other clips, -5 dB ≈ 0.562, times 1.2 ≈ 0.67.
                float gain = cfgVolume.Value * Mathf.Pow(10f, (cfgGainDb[clipIdx].Value + cfgMasterGainDb.Value) / 20f);
                ModAudio.Play(Clips[clipIdx], follow, at, gain, cfgSoundRange.Value, 1f, 1f, false);
            }
            else Log.LogWarning($"[LoudMouth] spill {actor}: clip {clipIdx} not loaded, silent spill");

            Spray(pos, back, seed);

            // Every client runs the routine so everyone sees the blast, but ExplodeRoutine only
            // hurts and launches when the actor is this machine's own avatar.
            if (explode) I.StartCoroutine(I.ExplodeRoutine(actor, pos, back));

            // only the master client (or singleplayer) alerts the enemies, a few passes spaced out
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Alerts fire now and again after 2 and 5 seconds; a later pass is skipped if the
                // level is no longer playable by then.
                Alert(pos);
                I.StartCoroutine(I.AlertAgain(pos, 2f));
                I.StartCoroutine(I.AlertAgain(pos, 5f));
            }
        }

        private IEnumerator ExplodeRoutine(int actor, Vector3 fallbackPos, Vector3 back)
        {
            // Negative delays count as zero. The level is checked again afterwards because the run
            // may have ended during the wait.
            yield return new WaitForSeconds(Mathf.Max(0f, cfgExplodeDelay.Value));
            if (!Playable()) yield break;

            PlayerAvatar av = FindAvatar(actor);
            Vector3 at = fallbackPos + Vector3.up * 0.5f;
            // The blast appears half a metre below the camera for the local player, 0.3 m above
            // the avatar for a remote player, and at the spill point plus 0.5 m when the avatar
            // cannot be found.
            if (av != null) at = av == PlayerAvatar.instance ? CamPos() + Vector3.down * 0.5f : av.transform.position + Vector3.up * 0.3f;

            bool bang = Explosion.Spawn(at);
            Log.LogInfo($"[LoudMouth] actor {actor} exploded at {at} (effect {(bang ? "played" : "skipped")})");

            // Damage and launch are applied only by the avatar's owner, so each client acts on its
            // own player exactly once.
            if (av != null && av == PlayerAvatar.instance && !av.isDisabled)
            {
                Explosion.HurtSafe(av);
                StartCoroutine(Explosion.Launch(av, back));
            }
        }

        private static void Alert(Vector3 pos)
        {
            // Failures are logged and swallowed, so a failed alert cannot stop the rest of the
            // spill.
            try { SemiFunc.EnemyInvestigate(pos, cfgAlertRange.Value, false); }
            catch (Exception e) { Log.LogError($"[LoudMouth] EnemyInvestigate failed: {e}"); }
        }

        private IEnumerator AlertAgain(Vector3 pos, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (Playable()) Alert(pos);
        }

        // -- networking --------------------------------------------------------

        // Photon does not echo raised events back to the sender, so the caller applies its own copy here.
        private static void Broadcast(byte code, object[] data)
        {
            // The local copy runs first and a failure in it is only logged, so the event is still
            // sent to the others.
            try { Handle(code, data); } catch (Exception e) { Log.LogError($"[LoudMouth] local handle {code}: {e}"); }
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                // Sent reliably to everyone else only; in singleplayer or outside a room, the
                // local call above is the whole effect.
                PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
        }

        private static void OnPhotonEvent(EventData e)
        {
            // Every event code reaches this handler, so any other code is ignored and a payload
            // that is not an object array is dropped.
            if (e.Code != EvtSpill) return;
            object[] d = e.CustomData as object[];
            if (d == null) return;
            try { Handle(e.Code, d); }
            catch (Exception ex) { Log.LogError($"[LoudMouth] event {e.Code}: {ex}"); }
        }

        /// <summary>
        /// Convert accepts any boxed numeric type, so a value still reads correctly if it arrives
        /// as a different numeric type than it was sent as.
        /// </summary>
        private static float F(object o) { return Convert.ToSingle(o); }
        private static int N(object o) { return Convert.ToInt32(o); }

        private static void Handle(byte code, object[] d)
        {
            // The payload order is fixed by Trigger: actor, origin x/y/z, back x/y/z, clip index,
            // seed, explode flag. An array shorter than nine entries throws here and the caller
            // logs it.
            if (code == EvtSpill)
                // d[9] was added with the self-explosion; ignore it when missing so an older build on
                // another machine cannot throw here.
                OnSpill(N(d[0]), new Vector3(F(d[1]), F(d[2]), F(d[3])), new Vector3(F(d[4]), F(d[5]), F(d[6])), N(d[7]), N(d[8]), d.Length > 9 && Convert.ToBoolean(d[9]));
        }

        // -- oil splats -----------------------------------------------------
        //
        // Procedural blobs, generated once at load: a central disc with irregular lobes round it (so no
        // two are the same shape), a soft edge, and a small highlight. Drawn as one flat quad each.
        private static void BuildBlobSprites()
        {
            // Each variant uses a fixed seed, so the six shapes are the same on every run and
            // every machine.
            _blobs = new Sprite[6];
            for (int v = 0; v < _blobs.Length; v++)
            {
                System.Random rnd = new System.Random(4200 + v * 31);
                // Adds 7 to 12 lobes around the central disc. Index 0 holds the disc itself, with
                // a radius of 0.24 to 0.30 of the texture width.
                int n = 7 + rnd.Next(6);
                float[] cx = new float[n + 1], cy = new float[n + 1], cr = new float[n + 1];
                cx[0] = 0.5f; cy[0] = 0.5f; cr[0] = 0.24f + (float)rnd.NextDouble() * 0.06f;
                for (int i = 1; i <= n; i++)
                {
                    double ang = rnd.NextDouble() * Math.PI * 2d;
                    // Lobe centres sit 0.16 to 0.36 from the middle and have radii of 0.04 to
                    // 0.15, so lobes poke out past the disc's edge.
                    float dist = 0.16f + (float)rnd.NextDouble() * 0.20f;
                    cx[i] = 0.5f + (float)Math.Cos(ang) * dist;
                    cy[i] = 0.5f + (float)Math.Sin(ang) * dist;
                    cr[i] = 0.04f + (float)rnd.NextDouble() * 0.11f;
                }

                const int SZ = 96;
                Color32[] px = new Color32[SZ * SZ];
                for (int y = 0; y < SZ; y++)
                {
                    for (int x = 0; x < SZ; x++)
                    {
                        float fx = x / (float)(SZ - 1), fy = y / (float)(SZ - 1);
                        float m = 0f;
                        for (int i = 0; i <= n; i++)
                        {
                            float dd = Mathf.Sqrt((fx - cx[i]) * (fx - cx[i]) + (fy - cy[i]) * (fy - cy[i]));
                            // Each circle is fully opaque out to 65% of its radius and fades
                            // linearly to zero at its edge; the pixel takes the strongest circle.
                            // For r = 0.27, it is opaque up to 0.1755, half at about 0.223 and
                            // clear at 0.27.
                            m = Mathf.Max(m, Mathf.Clamp01((cr[i] - dd) / (cr[i] * 0.35f)));
                        }
                        float hot = Mathf.Sqrt((fx - 0.40f) * (fx - 0.40f) + (fy - 0.62f) * (fy - 0.62f));
                        // The highlight is a radial falloff centred at (0.40, 0.62) with radius
                        // 0.12 that adds up to 55 to each colour channel, so colours range from
                        // near black to about 61.
                        byte hl = (byte)(Mathf.Clamp01(1f - hot / 0.12f) * 55f);
                        px[y * SZ + x] = new Color32((byte)(6 + hl), (byte)(5 + hl), (byte)(7 + hl), (byte)(m * 255));
                    }
                }

                Texture2D tex = new Texture2D(SZ, SZ, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "LoudMouth Oil Blob" };
                tex.SetPixels32(px);
                tex.Apply();
                // HideAndDontSave keeps the textures and sprites out of the hierarchy and out of
                // scene unloads; nothing here destroys them.
                tex.hideFlags = HideFlags.HideAndDontSave;
                // Pixels-per-unit equal to the texture size makes each sprite exactly one world
                // unit across before AddDecal scales it.
                _blobs[v] = Sprite.Create(tex, new Rect(0, 0, SZ, SZ), new Vector2(0.5f, 0.5f), SZ);
                _blobs[v].hideFlags = HideFlags.HideAndDontSave;
            }
        }

        // Mostly a cone along the back direction with some width to the sides, plus a scatter around the
        // feet. Splats get smaller further out.
        private static void Spray(Vector3 pos, Vector3 back, int seed)
        {
            // Seeded from the event, so every client draws the same random sequence.
            System.Random rnd = new System.Random(seed);
            float size = Mathf.Max(0.2f, cfgSpillSize.Value);
            float life = Mathf.Max(1f, cfgSpillSeconds.Value);
            // Angle of the back direction in the XZ plane, so cos and sin of it below point along
            // back.
            float fan = Mathf.Atan2(back.z, back.x);
            // The count is clamped to 5..200, and the scatter at the feet takes a tenth of it, at
            // least 3. The default of 60 gives 6 at the feet and 54 in the cone; a count of 5
            // gives 3 and 2.
            int count = Mathf.Clamp(cfgSplats.Value, 5, 200);
            int tail = Mathf.Max(3, count / 10);

            // At the feet: without these there is always a gap between where you stand and the first
            // splat in the cone, which reads as bare floor right under you.
            for (int i = 0; i < tail; i++)
            {
                float a0 = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float d0 = (float)rnd.NextDouble() * 0.5f;
                // Feet splats land within 0.5 m, at 0.9 to 1.8 times the size, and appear within
                // 0.15 s.
                AddDecal(pos + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * d0, (0.9f + (float)rnd.NextDouble() * 0.9f) * size, (float)rnd.NextDouble() * 0.15f, life, rnd);
            }

            for (int i = tail; i < count; i++)
            {
                // The sum of two uniforms minus one gives a triangular spread from -1 to 1 that
                // peaks at 0. Most splats therefore stay near the centre line of a cone reaching
                // 1.05 radians, about 60°, to each side.
                float t = ((float)rnd.NextDouble() + (float)rnd.NextDouble() - 1f) * 1.05f;
                float ang = fan + t;
                // Raising a uniform to the power 1.4 biases it toward 0, so more splats land
                // close. For example, 0.5 gives about 0.379: a distance of about 2.58 m, a delay
                // of about 0.29 s and a base size of about 0.77 before the 0.7 to 1.3 random
                // factor.
                float fall = Mathf.Pow((float)rnd.NextDouble(), 1.4f);
                float dist = 0.5f + fall * 5.5f;
                float s = Mathf.Lerp(1.1f, 0.22f, fall) * (0.7f + (float)rnd.NextDouble() * 0.6f) * size;
                // The delay grows with distance at about 9 m/s, so the spray seems to travel
                // outwards; the farthest splat, at 6 m, appears after about 0.67 s.
                float delay = dist / 9f;
                AddDecal(pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist, s, delay, life, rnd);
            }
        }

        private static void AddDecal(Vector3 around, float size, float delay, float life, System.Random rnd)
        {
            // MaxDecals caps splats from all players together. Over the cap, a splat is dropped
            // before any raycast or object is made, until UpdateDecals removes expired ones.
            if (Decals.Count >= MaxDecals) return;
            // Probes from 0.8 m above the target point down 3.5 m, so floors from 0.8 m above to
            // 2.7 m below the spill height are found.
            Vector3 probe = new Vector3(around.x, around.y + 0.8f, around.z);
            RaycastHit hit;
            // A normal.y of 0.5 allows slopes up to 60 degrees. A rejected splat returns before
            // drawing from rnd, so later splats only match other clients when both sides rejected
            // the same ones.
            if (!GroundRay(probe, 3.5f, out hit) || hit.normal.y < 0.5f) return; // need a flat floor and a real surface under it

            GameObject go = new GameObject("LoudMouth Oil");
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = _blobs[rnd.Next(_blobs.Length)];
            // Starts fully transparent and disabled; UpdateDecals enables it and fades it in once
            // its delay has passed.
            sr.color = new Color(1f, 1f, 1f, 0f);
            sr.enabled = false;
            // Each blob gets its own sorting order, so overlapping ones stack in a varied order instead of
            // flickering against each other.
            sr.sortingOrder = rnd.Next(0, 8);

            // Lifted 1.2 to 2 cm off the surface along its normal, so the quad does not sit
            // exactly in the floor's plane.
            go.transform.position = hit.point + hit.normal * (0.012f + (float)rnd.NextDouble() * 0.008f);
            // Lay the sprite flat on the surface, with a random turn about the normal so the splats are
            // not all stamped the same way round.
            go.transform.rotation = Quaternion.AngleAxis((float)rnd.NextDouble() * 360f, hit.normal) * Quaternion.FromToRotation(Vector3.back, hit.normal);
            go.transform.localScale = Vector3.one * size;

            // born includes the spray delay, so life and the fade both count from when the splat
            // appears, not from when it was made.
            Decals.Add(new Decal { go = go, sr = sr, born = Time.time + delay, life = life, alpha = 0.88f + (float)rnd.NextDouble() * 0.10f });
        }

        private static void UpdateDecals()
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = Decals.Count - 1; i >= 0; i--)
            {
                Decal d = Decals[i];
                // Unity's null check also catches a splat object destroyed elsewhere, such as one
                // destroyed with its scene; its entry is simply dropped.
                if (d.go == null) { Decals.RemoveAt(i); continue; }
                float age = Time.time - d.born;
                // Not visible yet: the splat is still waiting out its spray delay.
                if (age < 0f) continue;

                if (age >= d.life)
                {
                    Destroy(d.go); // only ever one splat, made by this mod
                    Decals.RemoveAt(i);
                    continue;
                }
                if (!d.sr.enabled) d.sr.enabled = true; // stays hidden until its delay has passed
                // Snaps in but fades over the last couple of seconds, rather than vanishing between
                // two frames
                float fade = Mathf.Clamp01(age / 0.08f) * Mathf.Clamp01((d.life - age) / 2.5f);
                // With a life of 20 s, opacity is half 0.04 s in and full at 0.08 s, starts fading
                // at 17.5 s, is half at 18.75 s and is removed at 20 s.
                d.sr.color = new Color(1f, 1f, 1f, d.alpha * fade);
            }
        }

        private static void ClearDecals()
        {
            // Called on a level change; destroys every splat at once, whatever its age.
            foreach (Decal d in Decals) if (d.go != null) Destroy(d.go);
            Decals.Clear();
        }

        // -- overlay ------------------------------------------------------------

        private void OnGUI()
        {
            // Hidden when the meter is off or the level is not playable, so the meter only shows
            // during a live level.
            if (!cfgMeter.Value || !Playable()) return;

            if (_style == null) _style = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };

            // Same comparison as MeasureAndTrigger but without the cooldown, so the meter turns
            // red whenever the level is over the threshold, even if no blow-out fires.
            bool triggered = _dbNow >= cfgThresholdDb.Value;
            string line = _srcNow == "none"
                ? "MIC: no source"
                : $"MIC {_dbNow:0} dB  (blow out at {cfgThresholdDb.Value:0})  [{_srcNow}]";

            Color prev = GUI.color;
            // The text is drawn twice, first black one pixel down and right, then in colour,
            // giving a drop shadow.
            GUI.color = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(17f, 17f, 420f, 22f), line, _style);
            GUI.color = triggered ? new Color(1f, 0.35f, 0.2f, 1f) : new Color(0.9f, 0.95f, 0.9f, 0.9f);
            GUI.Label(new Rect(16f, 16f, 420f, 22f), line, _style);

            // the bar covers -60..0 dB
            Texture2D white = Texture2D.whiteTexture;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(16f, 40f, 220f, 10f), white);
            // Maps -60..0 dB onto the 220 px bar: -15 dB fills 0.75, which is 165 px, and anything
            // at or below -60 shows empty.
            float fill = Mathf.Clamp01((_dbNow + 60f) / 60f);
            GUI.color = triggered ? new Color(1f, 0.3f, 0.15f, 0.95f) : new Color(0.4f, 0.9f, 0.45f, 0.9f);
            GUI.DrawTexture(new Rect(16f, 40f, 220f * fill, 10f), white);
            // The threshold mark uses the same scale: -16 dB lands at about 0.733, around 161 px
            // along the bar, drawn as a 2 px line centred there.
            float mark = Mathf.Clamp01((cfgThresholdDb.Value + 60f) / 60f);
            GUI.color = new Color(1f, 1f, 1f, 0.95f);
            GUI.DrawTexture(new Rect(16f + 220f * mark - 1f, 37f, 2f, 16f), white);
            // Restores the previous colour so that later GUI drawing is not tinted.
            GUI.color = prev;
        }
    }
}
