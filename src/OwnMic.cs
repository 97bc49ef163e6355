/*
 * Measures microphone loudness by recording the device chosen in the game's settings into a
 * looping clip and taking RMS or peak over the newest samples. Read is the per-frame entry. It
 * yields while the game's mic preview is open, restarts capture when the chosen device changes or
 * recording stops, and calls Start lazily. Start is throttled and matches the device name against
 * Unity's list. All state is static and shared, and Status describes the last outcome.
 */
using UnityEngine;

namespace LoudMouthMod
{
    public enum LevelMetric { Average, Peak }
    public enum LoudnessSource { Auto, Recorder, Game, Microphone }

    /// <summary>
    /// Fallback meter that opens the microphone itself for the firing side when Photon's recorder still reads 0.
    /// It steps aside while the game's microphone preview is open and restarts the capture if something else stops it.
    /// Device choice follows the game's mic setting: SessionManager.micDeviceCurrent holds the
    /// device string; DataDirector.micDevice stores the same string.
    /// </summary>
    internal static class OwnMic
    {
        const int LoopSeconds = 10;
        const int Rate = 44100;

        static AudioClip _clip;
        static string _dev;
        static string _wanted;
        static float _retryAt;
        /// <summary>
        /// Last computed levels, returned again whenever no new window could be read.
        /// </summary>
        static float _lastRms, _lastPeak;
        /// <summary>
        /// Resized to one window times the channel count when the sizes differ.
        /// </summary>
        static float[] _buf = new float[Rate / 10];
        /// <summary>
        /// Never cleared, so the missing-device warning appears once per session.
        /// </summary>
        static bool _warnedMissing;

        internal static string Status = "not started";
        internal static string DeviceLabel { get { return string.IsNullOrEmpty(_dev) ? "default" : _dev; } }

        internal static string SelectedName(PlayerVoiceChat vc)
        {
            // Tries the session's current device, then the saved setting, then the voice chat's
            // current device; null or empty means Unity's default device.
            string d = null;
            SessionManager sm = SessionManager.instance;
            if (sm != null) d = sm.micDeviceCurrent;
            if (string.IsNullOrEmpty(d)) { DataDirector dd = DataDirector.instance; if (dd != null) d = dd.micDevice; }
            if (string.IsNullOrEmpty(d) && vc != null) d = vc.currentDeviceName;
            return d;
        }

        /// <summary>Amplitude of our own capture. Returns false (and keeps retrying) if the device is unavailable.</summary>
        internal static bool Read(PlayerVoiceChat vc, bool peak, bool force, out float amp)
        {
            amp = 0f;
            if (MenuSliderMicrophone.microphonePreviewOwner != null)
            {
                // The game is using the mic for its "Microphone Preview" in the audio settings menu; opening the device
                // ourselves now would fight it for the input.
                Stop();
                Status = "audio settings page is open";
                return false;
            }
            string want = SelectedName(vc);
            // Compared with the name the capture was started for, so any change, including to or
            // from empty, restarts it.
            if (_clip != null && want != _wanted)
            {
                LoudMouthPlugin.Log.LogInfo("[LoudMouth] selected microphone changed ('" + _wanted + "' -> '" + want + "'), restarting capture");
                Stop();
            }
            if (_clip == null && !Start(want, force)) return false;
            if (!Microphone.IsRecording(_dev))
            {
                Stop();
                Status = "capture stopped by something else, will retry";
                return false;
            }
            int cc = Mathf.Max(1, _clip.channels);
            // A window is a tenth of the frequency in samples per channel: at 44100 Hz that is 4410
            // samples, a tenth of a second, with 256 as a floor.
            int window = Mathf.Max(256, _clip.frequency / 10);
            int pos = Microphone.GetPosition(_dev);
            if (pos < 0) { Status = "waiting for the microphone to start"; return false; }
            int start = pos - window;           // may be negative near the start; then nothing gets read yet, try again next frame
            if (start >= 0)
            {
                if (_buf.Length != window * cc) _buf = new float[window * cc];
                if (_clip.GetData(_buf, start))
                {
                    float sum = 0f, pk = 0f;
                    for (int i = 0; i < _buf.Length; i++)
                    {
                        float v = _buf[i];
                        sum += v * v;
                        float a = v < 0f ? -v : v;
                        if (a > pk) pk = a;
                    }
                    _lastRms = Mathf.Sqrt(sum / _buf.Length);
                    _lastPeak = pk;
                }
            }
            Status = "recording";
            // Returns true even when no new window was read this frame, giving the previous
            // levels, which are 0 right after a restart.
            amp = peak ? _lastPeak : _lastRms;
            return true;
        }

        static bool Start(string want, bool force)
        {
            // The retry time moves 3 s ahead before any check, so every failure, including no
            // devices or a busy device, waits 3 s before the next attempt.
            if (Time.unscaledTime < _retryAt) return false;
            _retryAt = Time.unscaledTime + 3f;
            string[] devs = Microphone.devices;
            if (devs == null || devs.Length == 0)
            {
                Status = "no microphone devices found";
                return false;
            }
            string dev = null;
            if (!string.IsNullOrEmpty(want))
            {
                // Exact match first, then a case-insensitive substring match in either direction;
                // if neither matches, dev stays null and Unity's default device is used.
                foreach (string d in devs) if (d == want) { dev = d; break; }
                if (dev == null)
                    foreach (string d in devs) if (d.IndexOf(want, System.StringComparison.OrdinalIgnoreCase) >= 0 || want.IndexOf(d, System.StringComparison.OrdinalIgnoreCase) >= 0) { dev = d; break; }
                if (dev == null && !_warnedMissing)
                {
                    _warnedMissing = true;
                    LoudMouthPlugin.Log.LogWarning("[LoudMouth] selected microphone '" + want + "' is not in Unity's device list (" + string.Join(" | ", devs) + "), using the default one");
                }
            }
            // With force set, capture starts even while the device is already recording.
            if (!force && Microphone.IsRecording(dev))
            {
                // The game has the device open; report this rather than
                // failing with a misleading "Microphone.Start failed".
                Status = "microphone is already in use by the game";
                return false;
            }
            // A looping 10 s clip at 44100 Hz; Read samples it just behind the current write
            // position.
            AudioClip c = Microphone.Start(dev, true, LoopSeconds, Rate);
            if (c == null) { Status = "Microphone.Start failed"; return false; }
            _clip = c;
            _dev = dev;
            _wanted = want;
            _lastRms = _lastPeak = 0f;
            Status = "starting";
            LoudMouthPlugin.Log.LogInfo("[LoudMouth] capturing microphone '" + DeviceLabel + "' (game setting: '" + want + "', " + c.frequency + " Hz, " + c.channels + " ch)");
            return true;
        }

        internal static void Stop()
        {
            if (_clip == null) return;
            // Errors from ending the device are swallowed, so the clip is still destroyed and the
            // state reset.
            try { Microphone.End(_dev); } catch { }
            UnityEngine.Object.Destroy(_clip);
            _clip = null;
            _dev = null;
            _wanted = null;
            Status = "stopped";
        }
    }
}
