// The start: does the host's part for the plugin on one playable level, through the stand-ins in
// stubs/. BepInEx adds the plugin, the game sets up the level, the default microphone hears an Ogg
// file, and Unity runs 60 frames a second through it and 6 seconds more, then quits.
using System;
using System.IO;
using System.Linq;
using LoudMouthMod;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

// As the microphone: the default device hears the file.
string file = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "microphone.ogg"));
UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType.OGGVORBIS);
req.SendWebRequest();
if (req.result != UnityWebRequest.Result.Success) { Console.Error.WriteLine($"cannot read {file}: {req.error}"); return 1; }
AudioClip heard = DownloadHandlerAudioClip.GetContent(req);
float[] samples = new float[heard.samples * heard.channels];
heard.GetData(samples, 0);
Microphone.plugged.Add(("Default Microphone", t =>
{
    long i = (long)(t * heard.frequency) * heard.channels;
    return i < samples.Length ? samples[i] : 0f;
}));

// As the game: one playable level in singleplayer.
GameObject floor = new GameObject("Floor");
floor.transform.position = new Vector3(0f, -0.5f, 0f);
floor.AddComponent<Collider>().size = new Vector3(40f, 1f, 40f);
LevelGenerator.Instance = new GameObject("Level Generator").AddComponent<LevelGenerator>();
LevelGenerator.Instance.Generated = true;
SemiFunc.runIsLevel = true;
GameDirector.instance = new GameObject("Game Director").AddComponent<GameDirector>();
GameDirector.instance.currentState = GameDirector.gameState.Main;
SemiFunc.mainCamera = new GameObject("Main Camera").AddComponent<Camera>();
SemiFunc.mainCamera.transform.position = new Vector3(0f, 1.6f, 0f);

GameObject player = new GameObject("Player");
Collider body = player.AddComponent<Collider>();
body.center = new Vector3(0f, 0.9f, 0f);
body.size = new Vector3(0.6f, 1.8f, 0.6f);
PlayerAvatar.instance = player.AddComponent<PlayerAvatar>();
PlayerAvatar.instance.playerHealth = player.AddComponent<PlayerHealth>();
PlayerAvatar.instance.tumble = player.AddComponent<PlayerTumble>();
PlayerAvatar.instance.voiceChat = PlayerVoiceChat.instance = player.AddComponent<PlayerVoiceChat>();
new GameObject("Grenade Explosion").AddComponent<ParticleScriptExplosion>();

AudioManager.instance = new GameObject("Audio Manager").AddComponent<AudioManager>();
AudioManager.instance.SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
AudioManager.instance.AudioDefault = new GameObject("Audio Default");
AudioSource defaultSource = AudioManager.instance.AudioDefault.AddComponent<AudioSource>();
defaultSource.maxDistance = 30f;
defaultSource.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;

// As BepInEx: the plugin on its own object.
LoudMouthPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<LoudMouthPlugin>();

// As Unity: the frames, printing once a second what the screen shows.
int frames = (int)((heard.length + 6f) * 60f);
for (int frame = 1; frame <= frames; frame++)
{
    UnityHost.Frame(1f / 60f);
    if (frame % 60 != 0) continue;
    string meter = GUI.drawn.Select(d => d.text).LastOrDefault(t => t != null) ?? "(no meter)";
    int splats = Resources.FindObjectsOfTypeAll<SpriteRenderer>().Count(r => r.enabled && r.color.a > 0f);
    Console.WriteLine($"[Screen {frame / 60,2} s] {meter}   oil splats visible: {splats}");
}
UnityHost.Quit();
UnityEngine.Object.Destroy(plugin.gameObject);
return 0;
