// Stand-in for the game's own classes (global namespace): only what the plugin reads or calls. The host
// sets the fields; a call that asks the game to act prints one line and is kept for the host to read.
// The game's logic (levels, enemies, players, damage) is not rebuilt.
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main, Outro }
    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
}

public static class SemiFunc
{
    // Host side: the run's state.
    public static bool runIsLevel, multiplayer, masterClient;
    public static Camera mainCamera;
    public static readonly List<(Vector3 position, float range)> investigated = new List<(Vector3, float)>();

    public static bool RunIsLevel() => runIsLevel;
    public static bool IsMultiplayer() => multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !multiplayer || masterClient;
    public static Camera MainCamera() => mainCamera;

    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly)
    {
        investigated.Add((position, range));
        Console.WriteLine($"[Game] enemies within {range:0} m investigate {position}");
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isDisabled;
    public PlayerVoiceChat voiceChat;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
}

public class PlayerController : MonoBehaviour { }
public class PhysGrabObject : MonoBehaviour { }
public class EnemyParent : MonoBehaviour { }

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public float invincibleTimer;

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        health -= damage;
        Console.WriteLine($"[Game] player hurt by {damage}, health {health}");
    }

    public void InvincibleSet(float time)
    {
        invincibleTimer = time;
        Console.WriteLine($"[Game] player invincible for {time:0.0} s");
    }
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public float overrideTime;
    public Vector3 force, torque;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        this.isTumbling = isTumbling;
        Console.WriteLine($"[Game] tumble {(isTumbling ? "started" : "released")}");
    }

    public void TumbleOverrideTime(float time) { overrideTime = time; }

    public void TumbleForce(Vector3 force)
    {
        this.force = force;
        Console.WriteLine($"[Game] player launched with {force}");
    }

    public void TumbleTorque(Vector3 torque) { this.torque = torque; }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public Recorder recorder;
    public float clipLoudness;
    public string currentDeviceName;
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    public string micDeviceCurrent;
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string micDevice;
}

public class MenuSliderMicrophone : MonoBehaviour
{
    public static MenuSliderMicrophone microphonePreviewOwner;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
}

public class Item
{
    public PrefabRef prefab;
}

// Loads its prefab when first asked for it, so an item's prefab is not loaded before then.
public class PrefabRef
{
    readonly Func<GameObject> _load;
    GameObject _prefab;
    public PrefabRef(Func<GameObject> load) { _load = load; }
    public bool IsValid() => _load != null;
    public GameObject Prefab => _prefab ?? (_prefab = _load());
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public readonly List<Vector3> spawned = new List<Vector3>();

    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti, bool onlyParticleEffect, bool disableSound, float shakeMulti, float hurtMulti)
    {
        spawned.Add(position);
        Console.WriteLine($"[Game] explosion '{name}' of size {size:0.0} at {position}");
    }
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Sound, Music, Voice }
    public static AudioManager instance;
    public GameObject AudioDefault;
    public AudioMixerGroup SoundMasterGroup;
}

// A sound as the game plays it: a spatial AudioSource on a new object, set from these fields and the
// default source's range and mixer group.
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend, Doppler, ReverbMix, FalloffMultiplier = 1f, OffscreenVolume, OffscreenFalloff;
    public List<Collider> LowPassIgnoreColliders;

    public AudioSource Play(Transform followTransform, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier) =>
        Play(followTransform.position, followTransform, volumeMultiplier, falloffMultiplier);

    public AudioSource Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier) =>
        Play(position, null, volumeMultiplier, falloffMultiplier);

    AudioSource Play(Vector3 position, Transform follow, float volumeMultiplier, float falloffMultiplier)
    {
        AudioSource proto = AudioManager.instance.AudioDefault.GetComponent<AudioSource>();
        GameObject go = new GameObject("Sound");
        go.transform.position = position;
        if (follow != null) go.transform.SetParent(follow, true);
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        s.volume = Volume * volumeMultiplier;
        s.pitch = Pitch;
        s.spatialBlend = SpatialBlend;
        s.dopplerLevel = Doppler;
        s.reverbZoneMix = ReverbMix;
        s.minDistance = proto.minDistance;
        s.maxDistance = proto.maxDistance * FalloffMultiplier * falloffMultiplier;
        s.outputAudioMixerGroup = proto.outputAudioMixerGroup;
        s.Play();
        UnityEngine.Object.Destroy(go, s.clip.length / s.pitch);
        return s;
    }
}
