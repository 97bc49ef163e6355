// One test a job of the plugin (shared/JOBS.md), each through the plugin as the host runs it.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace LoudMouthTests
{
    /// <summary>
    /// Runs each job end to end. A new Level clears what earlier tests left, builds the scene and
    /// adds the plugin. The test then sets the microphone amplitude, config lines or network state,
    /// runs frames, and checks the console log, the GUI drawn in the last frame, and the splats,
    /// sounds, alerts and events that were produced.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Load_WritesEveryEntry_UsesTheFile_LoadsTheClips()
        {
            // The threshold line is in the file before load. The plugin must keep it and add every
            // other key, each directly below a line starting with "## ".
            Level level = new Level("[Loudness]", "ThresholdDb = -30");
            string cfg = File.ReadAllText(Level.ConfigPath);
            foreach (string key in new[] { "ThresholdDb", "CooldownSeconds", "Source", "Metric", "ShowMeter", "SpillSeconds", "SpillSize", "SplatCount",
                         "Volume", "RangeMetres", "NuclearDiarrheaGainDb", "EchoFartGainDb", "BikeFartGainDb", "MasterGainDb", "ExplodeChance",
                         "ExplodeDelaySeconds", "ExplosionSize", "ExplosionDamage", "LaunchForce", "TumbleSeconds", "AlertRangeMetres" })
                Assert.Matches("\n## .+\n" + key + " = ", cfg);
            Assert.Contains("ThresholdDb = -30\n", cfg);
            // -30.0 comes from the file. Spill 20 s is what the plugin uses when no line sets
            // SpillSeconds.
            Assert.Contains("Loud Mouth loaded. Threshold -30.0 dB, spill 20 s.", level.Log);
            // The clip lines are checked after six frames of 1/60 s. Each clip is 1.50 s long.
            level.Run(0.1f);
            foreach (string clip in new[] { "nuclear-diarrhea", "echo-fart", "bike-fart" }) Assert.Contains($"loaded {clip} (1.50s)", level.Log);
        }

        [Fact]
        public void Meter_ShowsTheLevelAndTurnsRedAtTheThreshold()
        {
            Level level = new Level("[Loudness]", "ThresholdDb = -10");
            // A sine of amplitude 0.1 has an RMS of 0.0707, or -23 dB, which is below the -10 dB
            // threshold, so the text is still green.
            level.Amp = 0.1f;
            level.Run(0.5f);
            Assert.Equal("MIC -23 dB  (blow out at -10)  [mic: default]", level.Meter);
            Rect[] bars = GUI.drawn.Where(d => d.text == null).Select(d => d.rect).ToArray();
            // Bar 1 is the level: -23 dB lies 37 dB above -60, and 60 dB span 220 px, so about
            // 135.7 px. Bar 2 is the threshold mark, 50 dB up the same scale, 16 px in and 1 px to
            // the left, about 198.3.
            Assert.Equal(220f * 37f / 60f, bars[1].width, 0);
            Assert.Equal(16f + 220f * 50f / 60f - 1f, bars[2].x, 0);
            Assert.True(GUI.drawn.Last(d => d.text != null).color.g > 0.9f);
            // Amplitude 0.5 gives an RMS of 0.354, or -9 dB. That is above -10, so the green of
            // the text drops to 0.35.
            level.Amp = 0.5f;
            level.Run(0.3f);
            Assert.Equal("MIC -9 dB  (blow out at -10)  [mic: default]", level.Meter);
            Assert.Equal(0.35f, GUI.drawn.Last(d => d.text != null).color.g, 3);

            // With ShowMeter off nothing at all is drawn. GUI.drawn holds only the last frame,
            // since each frame clears it.
            new Level("[Loudness]", "ShowMeter = false").Run(0.1f);
            Assert.Empty(GUI.drawn);
        }

        [Fact]
        public void OwnMic_CapturesTheDeviceSelectedInTheGame()
        {
            Level level = new Level();
            // 'Laptop Mic' is placed first and is silent, so the one blow-out shows the shout was
            // heard through the selected 'Test Mic'.
            Microphone.plugged.Insert(0, ("Laptop Mic", t => 0f));
            SessionManager.instance = new GameObject("Session").AddComponent<SessionManager>();
            SessionManager.instance.micDeviceCurrent = "Test Mic";
            level.Shout();
            Assert.Contains("capturing microphone 'Test Mic'", level.Log);
            Assert.EndsWith("[mic: Test Mic]", level.Meter);
            Assert.Equal(1, level.Count("BLOW-OUT #"));
        }

        [Fact]
        public void BlowOut_FiresOnceAndSpillsOnTheFloorUnderTheCamera()
        {
            Level level = new Level();
            level.Shout();
            level.Run(0.1f);
            Assert.Equal(1, level.Count("BLOW-OUT #"));
            // The own microphone reads -9.0 dB at amplitude 0.5. The recorder and game read -100.0
            // dB, as this level has no recorder and no game loudness set. -16.0 dB is the
            // threshold when the config sets none.
            Assert.Matches(@"BLOW-OUT #\d+: -9\.0 dB via mic: default \(recorder -100\.0 dB, game -100\.0 dB, mic -9\.0 dB, threshold -16\.0 dB\) clip=[012]", level.Log);
            // The alert lies on the floor top at y = 0, straight below the camera at (0, 1.6, 0).
            // 60 splats is the spill size when the config sets none.
            Level.Near(Vector3.zero, SemiFunc.investigated.Single().position);
            Assert.Equal(60, Level.Splats.Length);
        }

        [Fact]
        public void Spill_PlaysTheClipWithItsGainAndSpraysSplatsOnTheFloor()
        {
            // Volume 2 and a master gain of -6.0206 dB (x0.5) cancel out, so each clip plays at
            // its own gain: -20 dB gives 0.1, 0 dB gives 1, and -6.0206 dB gives 0.5.
            Level level = new Level("[Audio]", "Volume = 2", "NuclearDiarrheaGainDb = -20", "EchoFartGainDb = 0", "BikeFartGainDb = -6.0206", "MasterGainDb = -6.0206");
            level.Shout();
            // The clip index, 0 to 2, comes from the log and selects the expected volume.
            int clip = int.Parse(Regex.Match(level.Log, @"clip=(\d)").Groups[1].Value);
            // Leaves out the game's AudioDefault object, which holds a source too.
            AudioSource sound = Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.gameObject != AudioManager.instance.AudioDefault);
            Assert.Equal(new[] { 0.1f, 1f, 0.5f }[clip], sound.volume, 3);
            // 45 m, not the 30 m of the game's default source the Level sets up.
            Assert.Equal(45f, sound.maxDistance, 3);
            Assert.Equal(1f, sound.spatialBlend);
            Assert.Same(level.Camera.transform, sound.transform.parent);
            Assert.Equal("Sound Master", sound.outputAudioMixerGroup.name);
            level.Run(1f);
            Assert.Equal(60, Level.Splats.Length);
            // After a second every splat is visible and lies 0.011 to 0.021 above the floor top at
            // y = 0.
            Assert.All(Level.Splats, s => Assert.True(s.enabled && s.color.a > 0.85f && s.transform.position.y > 0.011f && s.transform.position.y < 0.021f));
        }

        [Fact]
        public void Explosion_SpawnsTheEffectHurtsCappedAndTumbles()
        {
            Level level = new Level("[Explosion]", "ExplodeChance = 1");
            level.Shout();
            level.Run(0.8f);
            // The effect appears at (0, 1.1, 0), above the avatar at the origin. 30 damage taken
            // from 100 leaves 70.
            Level.Near(new Vector3(0f, 1.1f, 0f), level.Blast.spawned.Single());
            Assert.Equal(70, level.Avatar.playerHealth.health);
            Assert.Equal(3.5f, level.Avatar.playerHealth.invincibleTimer);
            Assert.True(level.Avatar.tumble.isTumbling);
            // The push is 14 up and 4.9 along -z, against the +z facing of the unrotated camera.
            Level.Near(new Vector3(0f, 14f, -4.9f), level.Avatar.tumble.force);
            level.Run(2.5f);
            Assert.False(level.Avatar.tumble.isTumbling);
        }

        [Fact]
        public void EnemyAlert_NowAfterTwoAndAfterFiveSeconds()
        {
            Level level = new Level("[Enemies]", "AlertRangeMetres = 25");
            level.Shout();
            // One alert at once with the configured 25 m range. The Run totals are 2.5 s and then
            // 5.5 s after the shout began, and each adds one alert.
            Assert.Equal(25f, SemiFunc.investigated.Single().range);
            level.Run(2f);
            Assert.Equal(2, SemiFunc.investigated.Count);
            level.Run(3f);
            Assert.Equal(3, SemiFunc.investigated.Count);
        }

        [Fact]
        public void Multiplayer_RaisesTheBlowOutAndReplaysAnotherPlayersOne()
        {
            Level level = new Level();
            level.Multiplayer(master: true);
            // A recorder average of 0.5 is about -6 dB, above the -16 dB threshold, so the master
            // raises one event within 0.2 s.
            level.AddRecorder(0.5f, 0.5f);
            level.Run(0.2f);
            var sent = PhotonNetwork.raised.Single();
            object[] data = (object[])sent.content;
            Assert.Equal((byte)181, sent.code);
            Assert.Equal(ReceiverGroup.Others, sent.options.Receivers);
            Assert.True(sent.sendOptions.Reliability);
            // The first payload field is the sender's actor number, 1 for the local avatar.
            Assert.Equal(1, data[0]);
            Vector3[] mine = Level.Splats.Select(s => s.transform.position).ToArray();

            PlayerAvatar other = Level.AddAvatar(2, new Vector3(8f, 0f, 0f));
            // Replayed as actor 2 with x set to 8. The receiver must spray exactly the same
            // pattern shifted by 8 m, so the spray repeats from the same payload.
            data[0] = 2;
            data[1] = 8f;
            Level.Receive(data);
            Vector3[] theirs = Level.Splats.Select(s => s.transform.position).Skip(mine.Length).ToArray();
            Assert.Equal(mine.Length, theirs.Length);
            for (int i = 0; i < mine.Length; i++) Level.Near(mine[i] + new Vector3(8f, 0f, 0f), theirs[i]);
            // The replayed sound hangs on the other player's avatar.
            Assert.Contains(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.transform.parent == other.transform);
        }

        [Fact]
        public void UnloadAndQuit_StopTheCaptureAndTheEvents()
        {
            Level level = new Level();
            level.Run(0.1f);
            // In singleplayer without a recorder the plugin captures its own microphone.
            Assert.True(Microphone.IsRecording("Test Mic"));
            UnityHost.Quit();
            Assert.False(Microphone.IsRecording("Test Mic"));
            // After Quit the capture comes back within 3.1 s of frames.
            level.Run(3.1f);
            Assert.True(Microphone.IsRecording("Test Mic"));
            // Destroy is immediate in this host, so the capture must already be stopped on the
            // next line.
            UnityEngine.Object.Destroy(level.Plugin.gameObject);
            Assert.False(Microphone.IsRecording("Test Mic"));
            // An event after unload spills nothing.
            Level.Receive(Level.Payload(1, Vector3.zero, false));
            Assert.Empty(Level.Splats);
        }
    }
}
