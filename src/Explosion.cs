/*
 * Plays a borrowed game explosion at a point, deals capped damage and invincibility, and flings a
 * player into a timed tumble. Spawn looks up the effect lazily through FindSource and caches it in
 * shared static state. A failed Spawn clears the cache so the next call searches again. Launch is
 * an IEnumerator that waits with WaitForSeconds, so it only works when run as a coroutine.
 */
using System;
using System.Collections;
using UnityEngine;

namespace LoudMouthMod;

internal static class Explosion
{
    /// <summary>
    /// Cached effect, reused by every Spawn until a Spawn throws.
    /// </summary>
    private static ParticleScriptExplosion _source;
    /// <summary>
    /// FindSource skips searching until Time.time reaches this value. If a search fails at t=10,
    /// calls before t=12 return null at once.
    /// </summary>
    private static float _nextTry;
    /// <summary>
    /// Makes the missing-effect warning appear only once per run.
    /// </summary>
    private static bool _warned;

    // A vanilla ParticleScriptExplosion to reuse for the blast. Live scene instances come first,
    // then any loaded prefab, then explosive items from the item dictionary with the "explosive"
    // ones ranked ahead. Searches are retried at most every 2 seconds.
    private static ParticleScriptExplosion FindSource()
    {
        if (_source != null) return _source;
        if (Time.time < _nextTry) return null;
        _nextTry = Time.time + 2f;

        ParticleScriptExplosion best = null;
        string why = "";

        foreach (var e in Resources.FindObjectsOfTypeAll<ParticleScriptExplosion>())
        {
            if (e == null) continue;
            // Prefab assets have no valid scene, so this check picks out live instances. The loop
            // stops at the first live instance.
            if (e.gameObject.scene.IsValid()) { best = e; why = "live '" + e.name + "'"; break; }
            // The first prefab is kept, but the loop keeps going in case a live instance turns up
            // later.
            if (best == null) { best = e; why = "loaded prefab '" + e.name + "'"; }
        }
        // The item dictionary is only searched when nothing loaded was found. Any exception is
        // logged and counts as not found.
        if (best == null) try
        {
            var dict = StatsManager.instance != null ? StatsManager.instance.itemDictionary : null;
            if (dict != null)
            {
                foreach (var kv in dict)
                {
                    var item = kv.Value;
                    if (item == null || item.prefab == null || !item.prefab.IsValid()) continue;
                    var prefab = item.prefab.Prefab;
                    if (prefab == null) continue;
                    var e = prefab.GetComponentInChildren<ParticleScriptExplosion>(true);
                    if (e == null) continue;
                    best = e;
                    why = "item '" + kv.Key + "'";
                    // If no key contains "explosive", the last matching item in enumeration order
                    // wins.
                    if (kv.Key.IndexOf("explosive", StringComparison.OrdinalIgnoreCase) >= 0) break;
                }
            }
        }
        catch (Exception ex) { LoudMouthPlugin.Log.LogWarning("[LoudMouth] item search for an explosion failed: " + ex.Message); }

        if (best != null)
        {
            _source = best;
            LoudMouthPlugin.Log.LogInfo("[LoudMouth] explosion effect borrowed from " + why);
        }
        return _source;
    }

    // Spawn the borrowed ParticleScriptExplosion at pos; false means no
    // vanilla one was found yet and the bang will be skipped.
    internal static bool Spawn(Vector3 pos)
    {
        var src = FindSource();
        if (src == null)
        {
            if (!_warned)
            {
                _warned = true;
                LoudMouthPlugin.Log.LogWarning("[LoudMouth] no vanilla explosion found yet, the bang will be skipped (the launch still happens)");
            }
            return false;
        }
        try
        {
            src.Spawn(pos, LoudMouthPlugin.cfgExplodeSize.Value, 0, 0, 1f, true, false, 1f, 0f);
            return true;
        }
        catch (Exception e)
        {
            LoudMouthPlugin.Log.LogError("[LoudMouth] explosion Spawn failed: " + e);
            _source = null; // re-pick on the next call
            return false;
        }
    }

    // Damage is never lethal: it is capped so at least 1 health remains.
    internal static void HurtSafe(PlayerAvatar av)
    {
        var h = av != null ? av.playerHealth : null;
        if (h == null) return;
        int want = LoudMouthPlugin.cfgExplodeDamage.Value;
        // With 30 wanted and 20 health, room is 19, leaving 1 health. At 1 health room is 0, so no
        // Hurt happens, but invincibility is still set.
        int room = Mathf.Min(want, h.health - 1);
        if (room > 0)
        {
            h.invincibleTimer = 0f; // the blast shouldn't be swallowed by invincibility
            h.Hurt(room, false, -1, false);
        }
        // Cover the tumble window (plus a second) against further damage.
        h.InvincibleSet(LoudMouthPlugin.cfgTumbleSeconds.Value + 1f);
        // Room is negative when health is 0 or the configured damage is negative, so the logged
        // amount is clamped to 0.
        LoudMouthPlugin.Log.LogInfo("[LoudMouth] exploded: wanted " + want + " damage, dealt " + Mathf.Max(0, room) + " (health now " + h.health + ")");
    }

    // Ask for a tumble, guard it with an override time, fling the player up and back
    // with some spin, then hand control back once the tumble time is over.
    // A dead or disabled avatar gets nothing.
    internal static IEnumerator Launch(PlayerAvatar av, Vector3 back)
    {
        float force = LoudMouthPlugin.cfgLaunchForce.Value;
        if (force <= 0f || av == null) yield break;
        var tumble = av.tumble;
        if (tumble == null) yield break;
        // Even a zero or negative config value gives a tumble of at least half a second.
        float secs = Mathf.Max(0.5f, LoudMouthPlugin.cfgTumbleSeconds.Value);

        tumble.TumbleRequest(true, false);       // normal priority
        tumble.TumbleOverrideTime(secs);         // explicitly setting the timer always wins
        yield return new WaitForSeconds(0.1f);
        // The avatar is checked again after each wait because it may have been destroyed or
        // disabled in the meantime.
        if (av == null || tumble == null || av.isDisabled) yield break;
        // up first, then back out along the shockwave; torque for the spin.
        tumble.TumbleForce((Vector3.up + back * 0.35f) * force);
        tumble.TumbleTorque(UnityEngine.Random.onUnitSphere * force * 0.5f);
        yield return new WaitForSeconds(secs);
        // The tumble is released only for an avatar that still exists and is enabled.
        if (av != null && tumble != null && !av.isDisabled) tumble.TumbleRequest(false, false);
    }
}
