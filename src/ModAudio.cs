/*
 * Plays a clip in 3D through the game's Sound object, so the game's mixer and falloff settings
 * apply. It falls back to a self-built AudioSource when AudioManager is missing, Sound.Play throws
 * or Sound.Play returns no source. DefaultRange turns the requested range into a multiplier of the
 * game's default source range. Non-looping fallback sources destroy themselves, while any source
 * Play returned can be ended early with Stop.
 */
using System;
using UnityEngine;

namespace LoudMouthMod
{
    /// <summary>
    /// Routes mod audio through the game's own pipeline: Sound.Play with SpatialBlend = 1,
    /// so clips get spatial panning and distance attenuation from the player's AudioListener, and the game's
    /// audio mixer groups control loudness like every other sound.
    /// Falls back to a plain spatial AudioSource if AudioManager isn't available.
    /// </summary>
    internal static class ModAudio
    {
        /// <summary>
        /// Cached max distance of the game's default AudioSource; -1 means not yet read.
        /// </summary>
        static float _defaultRange = -1f;

        static float DefaultRange()
        {
            if (_defaultRange > 0f) return _defaultRange;
            AudioManager m = AudioManager.instance;
            AudioSource src = (m != null && m.AudioDefault != null) ? m.AudioDefault.GetComponent<AudioSource>() : null;
            // Only a usable value above 1 m is cached; until AudioManager is ready, 30 is returned
            // uncached, so later calls still pick up the real value.
            if (src != null && src.maxDistance > 1f) _defaultRange = src.maxDistance;
            return _defaultRange > 0f ? _defaultRange : 30f;
        }

        /// <param name="range">Distance in meters at which the sound reaches near-silence (the game's default "Sound Range" is 30 m).</param>
        /// <param name="reverbMix">0..1, how much of the sound feeds the game's reverb zones (1 = normal).</param>
        internal static AudioSource Play(AudioClip clip, Transform follow, Vector3 position, float volume, float range,
            float pitch = 1f, float reverbMix = 1f, bool loop = false)
        {
            if (clip == null) return null;
            // The follow target's current position is also where a fallback source starts.
            if (follow != null) position = follow.position;

            AudioManager m = AudioManager.instance;
            if (m != null)
            {
                try
                {
                    // FalloffMultiplier is the requested range over the default range: with a 30 m
                    // default, range 60 gives 2 and range 1 gives 0.033, which is raised to the
                    // 0.05 floor.
                    Sound sound = new Sound
                    {
                        Sounds = new AudioClip[] { clip },
                        Type = AudioManager.AudioType.Sound,
                        Volume = volume,
                        VolumeRandom = 0f,
                        Pitch = pitch,
                        PitchRandom = 0f,
                        SpatialBlend = 1f,
                        Doppler = 0f,
                        ReverbMix = reverbMix,
                        FalloffMultiplier = Mathf.Max(0.05f, range / DefaultRange()),
                        OffscreenVolume = 1f,
                        OffscreenFalloff = 1f,
                        LowPassIgnoreColliders = new System.Collections.Generic.List<Collider>()
                    };
                    AudioSource src = follow != null ? sound.Play(follow, 1f, 1f, 1f, 1f) : sound.Play(position, 1f, 1f, 1f, 1f);
                    // A null source falls through to the fallback just as an exception does.
                    if (src != null)
                    {
                        src.loop = loop;
                        return src;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[ModAudio] game Sound.Play failed, using fallback: " + e.Message);
                }
            }

            return Fallback(clip, follow, position, volume, range, pitch, reverbMix, loop);
        }

        static AudioSource Fallback(AudioClip clip, Transform follow, Vector3 position, float volume, float range,
            float pitch, float reverbMix, bool loop)
        {
            GameObject go = new GameObject("ModSound_" + clip.name);
            go.transform.position = position;
            if (follow != null) go.transform.SetParent(follow, true);
            AudioSource s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.volume = volume;
            s.pitch = pitch;
            s.spatialBlend = 1f;
            s.dopplerLevel = 0f;
            s.reverbZoneMix = reverbMix;
            s.loop = loop;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            // Logarithmic rolloff from 8% of the range out to the full range: range 30 gives 2.4
            // m, while range 10 would give 0.8 and is raised to 1 m.
            s.minDistance = Mathf.Max(1f, range * 0.08f);
            s.maxDistance = range;
            AudioManager m = AudioManager.instance;
            if (m != null)
            {
                AudioSource proto = m.AudioDefault != null ? m.AudioDefault.GetComponent<AudioSource>() : null;
                // Uses the default source's mixer group, else the master sound group, so the
                // game's volume settings apply; with no AudioManager no group is set.
                s.outputAudioMixerGroup = (proto != null && proto.outputAudioMixerGroup != null) ? proto.outputAudioMixerGroup : m.SoundMasterGroup;
            }
            s.Play();
            // Lifetime is the clip length divided by pitch plus half a second: a 2 s clip at pitch
            // 0.5 lives 4.5 s. The 0.1 floor keeps a zero or negative pitch from breaking the
            // division; looping sources live until Stop.
            if (!loop) UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
            return s;
        }

        internal static void Stop(AudioSource source)
        {
            if (source == null) return;
            source.Stop();
            // Destroys the whole GameObject the source sits on, not only the component.
            UnityEngine.Object.Destroy(source.gameObject);
        }
    }
}
