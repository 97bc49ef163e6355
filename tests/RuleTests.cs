// The rules under the jobs, where a fault would hide, through the plugin as the host runs it.
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace LoudMouthTests
{
    public class RuleTests
    {
        [Fact]
        public void Load_MissingClipIsWarnedAboutAndLeftOut()
        {
            // The clip file sits next to the plugin assembly. It is moved back in finally, so a
            // failed assert cannot leave it missing for later tests.
            string clip = Path.Combine(Path.GetDirectoryName(typeof(LoudMouthMod.LoudMouthPlugin).Assembly.Location), "bike-fart.ogg");
            File.Move(clip, clip + ".away");
            try
            {
                Level level = new Level();
                level.Run(0.1f);
                Assert.Contains("missing sound file " + clip, level.Log);
                // Only the other two clips report being loaded.
                Assert.Equal(2, level.Count("] loaded "));
            }
            finally { File.Move(clip + ".away", clip); }
        }

        [Fact]
        public void Threshold_Cooldown_PlayableLevelAndEnabledAvatar()
        {
            Level level = new Level();
            // 10^(-16.1/20) is about 0.157, just under the -16 dB threshold, so nothing fires.
            level.AddRecorder((float)Math.Pow(10, -16.1 / 20), 0f);
            level.Run(0.2f);
            Assert.Equal(0, level.Count("BLOW-OUT #"));
            // About 0.160, just over the threshold. The recorder stays loud, so the cooldown alone
            // spaces the blow-outs: one within 5.5 s and the next within the following second.
            level.AddRecorder((float)Math.Pow(10, -15.9 / 20), 0f);
            level.Run(5.5f);
            Assert.Equal(1, level.Count("BLOW-OUT #"));
            level.Run(1f);
            Assert.Equal(2, level.Count("BLOW-OUT #"));

            // Each action alone makes the level unplayable. The end of the loop undoes all four,
            // so each case starts from a playable level.
            Action[] unplayable =
            {
                () => LevelGenerator.Instance.Generated = false,
                () => SemiFunc.runIsLevel = false,
                () => GameDirector.instance.currentState = GameDirector.gameState.Outro,
                () => level.Avatar.isDisabled = true,
            };
            foreach (Action spoil in unplayable)
            {
                spoil();
                // 7 s is longer than the cooldown seen above, so only the spoiled condition can
                // hold a blow-out back.
                level.Run(7f);
                Assert.Equal(2, level.Count("BLOW-OUT #"));
                // The meter is still drawn only in the disabled-avatar case. The other three
                // spoiled states hide it.
                Assert.Equal(spoil == unplayable[3], GUI.drawn.Any());
                LevelGenerator.Instance.Generated = SemiFunc.runIsLevel = true;
                GameDirector.instance.currentState = GameDirector.gameState.Main;
                level.Avatar.isDisabled = false;
            }
        }

        /// <summary>
        /// Amp 0.5, recorder average 0.1 (-20 dB) and peak 0.5 (-6 dB), and game loudness 0.05 (-26
        /// dB). Auto takes the recorder when there is one. In multiplayer without a recorder it has
        /// no source. Game and Recorder force their source, and Recorder gets no level without one.
        /// </summary>
        [Theory]
        [InlineData("Auto", "Average", false, true, "MIC -20 dB  (blow out at -16)  [recorder]")]
        [InlineData("Auto", "Average", true, false, "MIC: no source")]
        [InlineData("Game", "Average", false, true, "MIC -26 dB  (blow out at -16)  [game]")]
        [InlineData("Recorder", "Peak", false, true, "MIC -6 dB  (blow out at -16)  [recorder]")]
        [InlineData("Recorder", "Average", false, false, "MIC: no source")]
        public void Source_IsChosenAsTheConfigSays(string source, string metric, bool multiplayer, bool recorder, string meter)
        {
            Level level = new Level("[Loudness]", "Source = " + source, "Metric = " + metric);
            if (multiplayer) level.Multiplayer(master: true);
            if (recorder) level.AddRecorder(0.1f, 0.5f);
            level.Avatar.voiceChat.clipLoudness = 0.05f;
            level.Amp = 0.5f;
            level.Run(10f);
            Assert.Equal(meter, level.Meter);
            // The "no microphone level yet" line is logged once in a 10 s run, not once per frame.
            Assert.Equal(meter == "MIC: no source" ? 1 : 0, level.Count($"no microphone level yet (source={source}"));
            // The own microphone captures only under Auto in singleplayer without a recorder.
            Assert.Equal(source == "Auto" && !multiplayer && !recorder, Microphone.IsRecording("Test Mic"));
        }

        [Fact]
        public void OwnMic_MatchesTheSelectedNameExactlyThenBySubstringElseTakesTheDefault()
        {
            Level level = new Level();
            // Two devices, one name a prefix of the other, so an exact match must win over a
            // substring match.
            Microphone.plugged.Add(("USB Headset Pro", t => 0f));
            Microphone.plugged.Add(("USB Headset", t => 0f));
            level.Avatar.voiceChat.currentDeviceName = "USB Headset";
            level.Run(0.1f);
            Assert.Contains("capturing microphone 'USB Headset' (game setting: 'USB Headset'", level.Log);

            DataDirector.instance = new GameObject("Data").AddComponent<DataDirector>();
            // No device has this name exactly. Both contain a part of it if case is ignored, and
            // 'USB Headset Pro' is the expected pick. The DataDirector setting replaces the voice
            // chat's device name, and the change is logged.
            DataDirector.instance.micDevice = "usb headset pro (2)";
            level.Run(3.1f);
            Assert.Contains("selected microphone changed ('USB Headset' -> 'usb headset pro (2)')", level.Log);
            Assert.Contains("capturing microphone 'USB Headset Pro'", level.Log);

            DataDirector.instance.micDevice = "Gone";
            level.Run(3.1f);
            // An unknown name falls back to the default device, the first in the list. The warning
            // appears once, even after another unknown name is set.
            Assert.Equal(1, level.Count("selected microphone 'Gone' is not in Unity's device list (Test Mic | USB Headset Pro | USB Headset), using the default one"));
            Assert.Contains("capturing microphone 'default' (game setting: 'Gone'", level.Log);
            Assert.True(Microphone.IsRecording("Test Mic"));
            DataDirector.instance.micDevice = "Gone Too";
            level.Run(3.1f);
            Assert.Contains("capturing microphone 'default' (game setting: 'Gone Too'", level.Log);
            Assert.Equal(1, level.Count("is not in Unity's device list"));
        }

        [Fact]
        public void OwnMic_StepsAsideForThePreviewAndRestartsAfterAStop()
        {
            Level level = new Level();
            level.Run(0.1f);
            // The audio settings page holds the microphone while its preview owner is set, so
            // capture stops and resumes within 3 s after it is cleared.
            MenuSliderMicrophone.microphonePreviewOwner = new GameObject("Audio Settings").AddComponent<MenuSliderMicrophone>();
            level.Run(0.1f);
            Assert.False(Microphone.IsRecording("Test Mic"));
            Assert.Contains("(source=Auto, audio settings page is open)", level.Log);
            MenuSliderMicrophone.microphonePreviewOwner = null;
            level.Run(3f);
            Assert.True(Microphone.IsRecording("Test Mic"));

            // Ending the capture from outside: no new capture within 0.1 s, one more within 3 s.
            Microphone.End("Test Mic");
            level.Run(0.1f);
            Assert.Equal(2, level.Count("capturing microphone"));
            level.Run(3f);
            Assert.Equal(3, level.Count("capturing microphone"));
        }

        [Fact]
        public void OwnMic_ReportsADeviceTheGameHoldsUnlessForced()
        {
            Level level = new Level();
            // The game already captures 'Test Mic', so Auto declines and logs why. Source =
            // Microphone captures anyway.
            Microphone.Start("Test Mic", true, 1, 16000);
            level.Run(10f);
            Assert.Contains("(source=Auto, microphone is already in use by the game)", level.Log);
            Assert.DoesNotContain("capturing microphone", level.Log);

            level = new Level("[Loudness]", "Source = Microphone");
            Microphone.Start("Test Mic", true, 1, 16000);
            level.Run(0.1f);
            Assert.Contains("capturing microphone 'default'", level.Log);
        }

        [Fact]
        public void FloorRay_PassesOverPlayersGrabsAndEnemiesAndTakesTheNearestFloor()
        {
            Level level = new Level();
            // The camera's ray down from y = 1.6 crosses, in order: the local avatar's body (0 to
            // 1.8), the other player (1.35 to 1.45), the grab (1.1 to 1.3), the enemy body under
            // an EnemyParent (0.9 to 1.1) and the controller (0.7 to 0.9). All of these must be
            // passed over, so the first surface taken is the Step's top at 0.3, above the Rug's at
            // 0.1.
            Level.Box("Grab", new Vector3(0f, 1.2f, 0f), new Vector3(0.2f, 0.2f, 0.2f)).AddComponent<PhysGrabObject>();
            GameObject enemy = new GameObject("Enemy");
            enemy.AddComponent<EnemyParent>();
            Level.Box("Enemy Body", new Vector3(0f, 1f, 0f), new Vector3(0.2f, 0.2f, 0.2f)).transform.SetParent(enemy.transform, true);
            Level.Box("Controller", new Vector3(0f, 0.8f, 0f), new Vector3(0.2f, 0.2f, 0.2f)).AddComponent<PlayerController>();
            Level.Box("Other Player", new Vector3(0f, 1.4f, 0f), new Vector3(0.1f, 0.1f, 0.1f)).AddComponent<PlayerAvatar>();
            Level.Box("Step", new Vector3(0f, 0.15f, 0f), new Vector3(0.5f, 0.3f, 0.5f));
            Level.Box("Rug", new Vector3(0f, 0.05f, 0f), new Vector3(1f, 0.1f, 1f));
            level.Shout();
            Level.Near(new Vector3(0f, 0.3f, 0f), SemiFunc.investigated.Single().position);
        }

        [Fact]
        public void Splats_NeedAFloorUnderThem_AndTheSpillFallsBackBelowTheCamera()
        {
            Level level = new Level();
            // The small floor spans x -1 to 1 and z -4 to 0. The alert spot at its edge still
            // counts, but splats without floor under them are dropped, leaving 10 to 59.
            UnityEngine.Object.Destroy(Resources.FindObjectsOfTypeAll<Collider>().First(c => c.name == "Floor").gameObject);
            Level.Box("Small Floor", new Vector3(0f, -0.5f, -2f), new Vector3(2f, 1f, 4f));
            level.Shout();
            Level.Near(Vector3.zero, SemiFunc.investigated.Single().position);
            Assert.InRange(Level.Splats.Length, 10, 59);
            Assert.All(Level.Splats, s => Assert.True(Math.Abs(s.transform.position.x) <= 1f && s.transform.position.z <= 0f));

            // No floor lies under (10, 10), so the alert falls back to 1.2 m below the 1.6 m
            // camera. 7 s first clears the cooldown.
            level.Camera.transform.position = new Vector3(10f, 1.6f, 10f);
            level.Run(7f);
            level.Shout();
            Level.Near(new Vector3(10f, 0.4f, 10f), SemiFunc.investigated.Last().position);

            // Looking straight down, the spray goes behind the avatar's facing.
            level = new Level();
            UnityEngine.Object.Destroy(Resources.FindObjectsOfTypeAll<Collider>().First(c => c.name == "Floor").gameObject);
            // This floor spans x -4 to 0 and z -1 to 1, and the avatar is turned 90 degrees about
            // up.
            Level.Box("Small Floor", new Vector3(-2f, -0.5f, 0f), new Vector3(4f, 1f, 2f));
            level.Camera.transform.rotation = Quaternion.AngleAxis(90f, new Vector3(1f, 0f, 0f));
            level.Avatar.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            level.Shout();
            Assert.InRange(Level.Splats.Length, 10, 59);
            Assert.All(Level.Splats, s => Assert.True(s.transform.position.x <= 0f && Math.Abs(s.transform.position.z) <= 1f));
        }

        [Fact]
        public void Splats_FadeInAfterTheirDelay_FadeOutAndGoAfterSpillSeconds()
        {
            Level level = new Level("[Spill]", "SpillSeconds = 4");
            level.Amp = 0.5f;
            while (Level.Splats.Length == 0) level.Run(1f / 60f);
            Assert.All(Level.Splats, s => Assert.False(s.enabled));
            level.Amp = 0f;
            // Visible within 0.8 s, fading by 3.2 s, and all gone by 4.8 s, with SpillSeconds 4.
            level.Run(0.8f);
            Assert.All(Level.Splats, s => Assert.True(s.enabled && s.color.a > 0.85f));
            level.Run(2.4f);
            Assert.All(Level.Splats, s => Assert.InRange(s.color.a, 0.01f, 0.8f));
            level.Run(1.6f);
            Assert.Empty(Level.Splats);
        }

        [Fact]
        public void Splats_AreCappedAt450_AndWipedWhenTheLevelChanges()
        {
            // 200 splats per blow-out with a 0.5 s cooldown. Loud for 2 s, that makes 4 blow-outs
            // and 800 splats, capped at 450.
            Level level = new Level("[Spill]", "SplatCount = 200", "[Loudness]", "CooldownSeconds = 0.5");
            level.Amp = 0.5f;
            level.Run(2f);
            Assert.Equal(4, level.Count("BLOW-OUT #"));
            Assert.Equal(450, Level.Splats.Length);
            // A new LevelGenerator instance counts as a level change, and the splats are wiped on
            // the next frame.
            LevelGenerator.Instance = new GameObject("Next Level").AddComponent<LevelGenerator>();
            level.Run(1f / 60f);
            Assert.Empty(Level.Splats);
        }

        [Fact]
        public void Explosion_TakesALiveEffectThenAPrefabThenAnExplosiveItem()
        {
            Level level = new Level();
            // Removes the level's live effect. A live effect then wins over a prefab, and once
            // both are gone an item's effect is used.
            UnityEngine.Object.Destroy(level.Blast.gameObject);
            ParticleScriptExplosion prefab = GameObject.Prefab("Prefab Blast").AddComponent<ParticleScriptExplosion>();
            ParticleScriptExplosion live = new GameObject("Live Blast").AddComponent<ParticleScriptExplosion>();
            Assert.Same(live, Blast(level));
            UnityEngine.Object.Destroy(live.gameObject);
            Assert.Same(prefab, Blast(level));
            UnityEngine.Object.Destroy(prefab.gameObject);

            StatsManager.instance = new GameObject("Stats").AddComponent<StatsManager>();
            ParticleScriptExplosion explosive = null;
            // The item prefabs are built only when the lambda is called. The cart has no effect,
            // and of the three with one the expected pick is the explosive grenade's.
            foreach (string name in new[] { "Item Cart", "Item Grenade Shockwave", "Item Grenade Explosive", "Item Mine" })
                StatsManager.instance.itemDictionary[name] = new Item
                {
                    prefab = new PrefabRef(() =>
                    {
                        GameObject item = GameObject.Prefab(name);
                        if (name == "Item Cart") return item;
                        GameObject child = GameObject.Prefab(name + " Blast");
                        child.transform.SetParent(item.transform, false);
                        ParticleScriptExplosion e = child.AddComponent<ParticleScriptExplosion>();
                        if (name.EndsWith("Explosive")) explosive = e;
                        return item;
                    })
                };
            ParticleScriptExplosion used = Blast(level);
            Assert.Same(explosive, used);
        }

        // Another player's explosion, some seconds later; returns the effect that was spawned.
        static ParticleScriptExplosion Blast(Level level)
        {
            level.Run(2.1f);
            Level.Receive(Level.Payload(1, Vector3.zero, true));
            level.Run(1f);
            // Single holds because each effect used earlier is destroyed before the next call.
            return Resources.FindObjectsOfTypeAll<ParticleScriptExplosion>().Single(e => e.spawned.Count > 0);
        }

        [Fact]
        public void Explosion_DamageLeavesOneHealth()
        {
            Level level = new Level("[Explosion]", "ExplodeChance = 1");
            // Health 20 against 30 damage: 19 is dealt, leaving 1. The second blow-out, after 6 s,
            // deals 0 but still sets 3.5 s of invincibility.
            level.Avatar.playerHealth.health = 20;
            level.Shout();
            level.Run(1f);
            Assert.Equal(1, level.Avatar.playerHealth.health);
            Assert.Contains("wanted 30 damage, dealt 19 (health now 1)", level.Log);
            level.Run(6f);
            level.Shout();
            level.Run(1f);
            Assert.Equal(1, level.Avatar.playerHealth.health);
            Assert.Contains("wanted 30 damage, dealt 0 (health now 1)", level.Log);
            Assert.Equal(3.5f, level.Avatar.playerHealth.invincibleTimer);
        }

        [Fact]
        public void Alerts_OnlyOnTheMasterOrInSingleplayer_AndNoneAfterTheLevelEnds()
        {
            Level level = new Level();
            level.Multiplayer(master: false);
            // A client that is not the master alerts no enemies.
            Level.Receive(Level.Payload(1, Vector3.zero, false));
            level.Run(6f);
            Assert.Empty(SemiFunc.investigated);

            SemiFunc.masterClient = true;
            Level.Receive(Level.Payload(1, Vector3.zero, false));
            // The alert on receipt still happens, but the level ends at once, so the later ones do
            // not, leaving one.
            GameDirector.instance.currentState = GameDirector.gameState.Outro;
            level.Run(6f);
            Assert.Single(SemiFunc.investigated);
        }

        [Fact]
        public void Events_OtherCodesAndPayloadsAreIgnored_AShortOneIsLogged_NoFlagStillSpills()
        {
            Level level = new Level();
            // Code 180 and a payload that is not an array are ignored without spilling.
            Level.Receive(Level.Payload(1, Vector3.zero, false), 180);
            Level.Receive("not an array");
            Assert.Empty(Level.Splats);
            // Five fields are too few: the error is logged and nothing spills.
            Level.Receive(new object[] { 1, 0f, 0f, 0f, 0f });
            Assert.Contains("[Error  :Loud Mouth] [LoudMouth] event 181: System.IndexOutOfRangeException", level.Log);
            Assert.Empty(Level.Splats);
            // Nine fields, without the explode flag, still spill the usual 60 splats.
            Level.Receive(Level.Payload(1, Vector3.zero, false).Take(9).ToArray());
            Assert.Equal(60, Level.Splats.Length);
        }

        [Fact]
        public void Events_ARemoteExplosionIsAtTheirAvatarAndLeavesLocalHealthAlone()
        {
            Level level = new Level();
            level.Multiplayer(master: true);
            PlayerAvatar other = Level.AddAvatar(2, new Vector3(8f, 0f, 0f));
            Level.Receive(Level.Payload(2, new Vector3(8f, 0f, 0f), true));
            level.Run(1f);
            // The remote effect appears at (8, 0.3, 0), near the other avatar. No health changes,
            // and the local avatar does not tumble.
            Level.Near(new Vector3(8f, 0.3f, 0f), level.Blast.spawned.Single());
            Assert.Equal(100, level.Avatar.playerHealth.health);
            Assert.Equal(100, other.playerHealth.health);
            Assert.False(level.Avatar.tumble.isTumbling);
        }

        [Fact]
        public void Sound_FallsBackToItsOwnSourceWithoutAnAudioManager()
        {
            Level level = new Level();
            // Removed after the plugin's Awake has run. The sound then uses its own source named
            // ModSound_, with the same 45 m range, no mixer group and 3.6 m minimum distance, and
            // that source is gone within 2 s.
            AudioManager.instance = null;
            level.Shout();
            AudioSource sound = Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.name.StartsWith("ModSound_"));
            Assert.Equal(3.6f, sound.minDistance, 3);
            Assert.Equal(45f, sound.maxDistance);
            Assert.Same(level.Camera.transform, sound.transform.parent);
            Assert.Null(sound.outputAudioMixerGroup);
            level.Run(2f);
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.name.StartsWith("ModSound_"));
        }
    }
}
