// The tests' host: one playable singleplayer level through the stand-ins, as the game sets it up, with
// the plugin added as BepInEx adds it and a microphone whose loudness the test sets.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using LoudMouthMod;
using Photon.Pun;
using Photon.Voice.AudioUtil;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoudMouthTests
{
    internal sealed class Level
    {
        internal const string ConfigPath = "BepInEx/config/com.owner.loudmouth.cfg";
        /// <summary>
        /// Each Level redirects the console to its own writer, so a Level built earlier in the same
        /// test stops receiving log lines.
        /// </summary>
        readonly StringWriter _out = new StringWriter();

        internal LoudMouthPlugin Plugin;
        internal PlayerAvatar Avatar;
        internal Camera Camera;
        internal ParticleScriptExplosion Blast;
        // Amplitude of the 441 Hz sine that the microphone "Test Mic" hears.
        internal float Amp;

        // Config lines are written after "ExplodeChance = 0", so a test's own lines win.
        internal Level(params string[] config)
        {
            // Children go with their root, as destroying an object destroys its child objects too.
            // Prefab roots are destroyed as well.
            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>()) if (t != null && t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            Console.SetOut(_out);
            // Moves time past every cooldown and retry an earlier test left.
            UnityHost.Frame(20f);
            SemiFunc.runIsLevel = true;
            SemiFunc.multiplayer = SemiFunc.masterClient = PhotonNetwork.InRoom = false;
            SemiFunc.investigated.Clear();
            PhotonNetwork.raised.Clear();
            // Stops every capture an earlier test left running before the device list is rebuilt.
            foreach (string device in Microphone.devices) Microphone.End(device);
            Microphone.plugged.Clear();
            // The lambda reads the Amp field at each sample, so a test can change the loudness
            // between frames. At Amp 0.5 the RMS is 0.354, about -9 dB.
            Microphone.plugged.Add(("Test Mic", t => Amp * (float)Math.Sin(2d * Math.PI * 441d * t)));
            MenuSliderMicrophone.microphonePreviewOwner = null;
            SessionManager.instance = null;
            DataDirector.instance = null;
            StatsManager.instance = null;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // A test's lines fall under [Explosion] unless they start with their own section
            // header, as in "[Loudness]", "ThresholdDb = -30".
            File.WriteAllLines(ConfigPath, new[] { "[Explosion]", "ExplodeChance = 0" }.Concat(config));

            // A 40 x 1 x 40 box centred at y = -0.5, so its top is the floor at y = 0.
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            // Generated, runIsLevel and the Main state, together with an enabled avatar, make the
            // level playable. RuleTests spoils each one in turn.
            LevelGenerator.Instance = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            LevelGenerator.Instance.Generated = true;
            GameDirector.instance = new GameObject("Game Director").AddComponent<GameDirector>();
            GameDirector.instance.currentState = GameDirector.gameState.Main;
            Camera = SemiFunc.mainCamera = new GameObject("Main Camera").AddComponent<Camera>();
            // Eye height 1.6 above the floor, so a ray straight down meets y = 0.
            Camera.transform.position = new Vector3(0f, 1.6f, 0f);
            // GameDirector.instance must exist first, since AddAvatar adds the avatar to its
            // PlayerList.
            Avatar = PlayerAvatar.instance = AddAvatar(1, Vector3.zero);
            PlayerVoiceChat.instance = Avatar.voiceChat;
            Blast = new GameObject("Live Blast").AddComponent<ParticleScriptExplosion>();
            AudioManager.instance = new GameObject("Audio Manager").AddComponent<AudioManager>();
            AudioManager.instance.SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
            AudioManager.instance.AudioDefault = new GameObject("Audio Default");
            AudioSource source = AudioManager.instance.AudioDefault.AddComponent<AudioSource>();
            // 30 m on the game's default source lets the tests tell it apart from the plugin's 45
            // m sounds.
            source.maxDistance = 30f;
            source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;

            // Added last, because AddComponent calls Awake at once.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<LoudMouthPlugin>();
        }

        internal string Log => _out.ToString();
        internal int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;
        /// <summary>
        /// GUI.drawn is cleared at the start of each OnGUI pass, so this is the last text of the
        /// latest frame, or null when nothing was written.
        /// </summary>
        internal string Meter => GUI.drawn.Select(d => d.text).LastOrDefault(t => t != null);
        internal static SpriteRenderer[] Splats => Resources.FindObjectsOfTypeAll<SpriteRenderer>();

        internal void Run(float seconds)
        {
            // Whole frames at 60 per second, rounded: 0.5 s gives 30 frames and 0.1 s gives 6.
            for (int i = 0; i < Math.Round(seconds * 60f); i++) UnityHost.Frame(1f / 60f);
        }

        // Loud for half a second, then quiet.
        internal void Shout()
        {
            Amp = 0.5f;
            // 30 loud frames at about -9 dB, above the -16 dB threshold used when the config sets
            // none.
            Run(0.5f);
            Amp = 0f;
        }

        internal static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, got {actual}");

        internal static GameObject Box(string name, Vector3 centre, Vector3 size)
        {
            GameObject go = new GameObject(name);
            go.transform.position = centre;
            // The collider's center stays zero, so the box is centred on the object's position.
            go.AddComponent<Collider>().size = size;
            return go;
        }

        internal static PlayerAvatar AddAvatar(int actor, Vector3 at)
        {
            GameObject go = new GameObject("Player " + actor);
            go.transform.position = at;
            Collider body = go.AddComponent<Collider>();
            // Raised by half its 1.8 m height, so the body spans from the feet at `at` up to 1.8
            // m.
            body.center = new Vector3(0f, 0.9f, 0f);
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            avatar.tumble = go.AddComponent<PlayerTumble>();
            avatar.voiceChat = go.AddComponent<PlayerVoiceChat>();
            avatar.photonView = go.AddComponent<PhotonView>();
            // The actor number that payloads name.
            avatar.photonView.OwnerActorNr = actor;
            GameDirector.instance.PlayerList.Add(avatar);
            return avatar;
        }

        internal void Multiplayer(bool master)
        {
            SemiFunc.multiplayer = PhotonNetwork.InRoom = true;
            SemiFunc.masterClient = master;
        }

        internal Recorder AddRecorder(float avg, float peak)
        {
            Recorder rec = Avatar.voiceChat.recorder = Avatar.gameObject.AddComponent<Recorder>();
            // Fixed amplitudes: for example 0.1 reads -20 dB and 0.5 reads -6 dB.
            rec.LevelMeter = new FixedLevelMeter { CurrentAvgAmp = avg, CurrentPeakAmp = peak };
            return rec;
        }

        // Another player's blow-out, as the network hands it in.
        internal static void Receive(object payload, byte code = 181) =>
            PhotonNetwork.NetworkingClient.Receive(new EventData { Code = code, CustomData = payload });

        /// <summary>
        /// Field 0 is the actor, fields 1 to 3 the position and the last the explode flag, as the
        /// tests that change them show. The other fields stay fixed.
        /// </summary>
        internal static object[] Payload(int actor, Vector3 at, bool explode) =>
            new object[] { actor, at.x, at.y, at.z, 0f, 0f, 1f, 1, 4242, explode };
    }
}
