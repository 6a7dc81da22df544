/*
 * Polls, on the server, for signs whose text begins with a valid trigger prefix and turns each new
 * text into a signpost request. The argument after the prefix names a merchant, the nearest
 * instance of its location is looked up, and a signpost pointing at it is built at the sign's
 * ground height, after which the trigger sign is destroyed. Failures are written back onto the
 * sign as a short reply. The sign list gathered in each sweep is then handed to
 * Commitment.Observe, and Handled remembers the data revision last read for each sign.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MerchantSignposts;

/// <summary>Server-side polling for signs carrying a configured prefix.
///
/// One sweep feeds both trigger handling and commitment observation. Commitment
/// observation consumes the same snapshot. Interval is measured in seconds rather
/// than frame ticks: sweeps cost a scan of every sign object in the world, which is
/// not free and does not depend on frame rate.</summary>
internal static class SignTrigger
{
    // A sign holds at most 50 characters.
    private const int SignTextLimit = 50;

    /// <summary>
    /// Shared by every sweep; both branches of Update clear it before filling it.
    /// </summary>
    private static readonly List<ZDO> Buffer = new();
    /// <summary>
    /// Keyed by sign id; a sign is read again only when its DataRevision differs from the value
    /// stored here.
    /// </summary>
    private static readonly Dictionary<ZDOID, uint> Handled = new();
    private static float _nextSweep;

    internal static void Update()
    {
        // The next sweep time is set before the server checks, so a client or a server that is not
        // ready yet also waits a full interval before trying again.
        if (Time.time < _nextSweep) return;
        _nextSweep = Time.time + MerchantSignpostsPlugin.SweepInterval.Value;

        var net = ZNet.instance;
        if (net == null || !net.IsServer()) return;
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;

        // An invalid prefix makes TryGet return false, which takes the same else branch as a
        // disabled trigger.
        if (MerchantSignpostsPlugin.TriggerEnabled.Value &&
            TriggerPrefixRule.TryGet(MerchantSignpostsPlugin.TriggerPrefix.Value, out var prefix))
        {
            // This list holds every sign of the prefab, not only trigger signs, and all of them
            // later reach Commitment.Observe.
            ZdoSweep.Collect(MerchantSignpostsPlugin.SignPrefab.Value, Buffer);
            foreach (var sign in Buffer)
            {
                // Signs placed by the mod itself are not triggers.
                if (sign.GetString(SignpostBuilder.LocationKey, "").Length > 0) continue;
                var text = sign.GetString(ZDOVars.s_text, "");
                if (string.IsNullOrEmpty(text)) continue;
                // The match ignores case, so with prefix "!sp" the text "!SP foo " yields the
                // argument "foo" after Substring and Trim.
                if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (Handled.TryGetValue(sign.m_uid, out uint revision) &&
                    revision == sign.DataRevision) continue; // nothing new to read
                // The revision is recorded before Handle runs, so the same text is not handled
                // again on later sweeps even when handling fails.
                Handled[sign.m_uid] = sign.DataRevision;
                Handle(sign, prefix, text.Substring(prefix.Length).Trim());
            }
        }
        else
        {
            // With the trigger off, the list stays empty unless commitment and world placement are
            // both on, and then it comes from PieceIndex rather than a world sweep.
            Buffer.Clear();
            if (MerchantSignpostsPlugin.CommitmentEnabled.Value &&
                MerchantSignpostsPlugin.WorldPlacement.Value)
            {
                Buffer.AddRange(PieceIndex.Find(new[] { MerchantSignpostsPlugin.SignPrefab.Value }));
            }
        }

        // Called on every sweep that passes the server checks, even with an empty list.
        Commitment.Observe(Buffer);

        // Forget signs that have gone, so the table cannot grow without bound.
        if (Handled.Count > 0)
        {
            // Stale ids are gathered first because removing keys from a dictionary while
            // enumerating it throws.
            var gone = new List<ZDOID>();
            foreach (var uid in Handled.Keys)
                if (ZDOMan.instance.GetZDO(uid) == null) gone.Add(uid);
            foreach (var uid in gone) Handled.Remove(uid);
        }
    }

    private static void Handle(ZDO sign, string prefix, string argument)
    {
        var log = MerchantSignpostsPlugin.Log;
        var author = sign.GetString(ZDOVars.s_author, "");
        var signAt = sign.GetPosition();
        log.LogInfo($"[MerchantSignposts] trigger '{argument}' on sign {sign.m_uid} at {Format(signAt)} by '{author}'");

        // The admin check goes by the author name stored on the sign; a blank author is never
        // treated as an admin.
        if (MerchantSignpostsPlugin.RequireAdmin.Value && !IsAdmin(author))
        {
            Reply(sign, "signpost: admins only");
            return;
        }
        if (argument.Length == 0)
        {
            Reply(sign, $"usage: {prefix} <merchant>");
            return;
        }
        if (!Merchants.TryFind(argument, out var merchant))
        {
            Reply(sign, $"signpost: unknown '{argument}'");
            return;
        }

        if (!Merchants.TryNearestInstance(merchant.LocationPrefab, signAt,
                out var at, out var placed, out var remaining))
        {
            Reply(sign, $"signpost: no {merchant.Label} in world");
            return;
        }

        // Uses the surveyed ground height only when the world generator and zone system both
        // exist; otherwise falls back to the sign's own height.
        float ground = WorldGenerator.instance != null && ZoneSystem.instance != null
            ? BuildGround.Height(signAt) : signAt.y;
        float distance = Vector3.Distance(signAt, at);
        log.LogInfo($"[MerchantSignposts] {merchant.Label}: nearest instance at {Format(at)}, {distance:F0} m, " +
                    $"placed={placed}, remaining={remaining}; ground={ground:F2} signY={signAt.y:F2}");

        var text = Merchants.SignText(merchant.LocationPrefab, merchant.Label);
        if (!SignpostBuilder.TryPlace(signAt, ground, at, merchant.LocationPrefab, text,
                true, out var result))
        {
            Reply(sign, "signpost: failed, see server log");
            return;
        }
        log.LogInfo($"[MerchantSignposts] placed '{text}' yaw={result.SignRotation.eulerAngles.y:F0} " +
                    $"pole={Format(result.PolePosition)} sign={Format(result.SignPosition)}");
        // Reached only after a successful placement; on every failure path the trigger sign stays
        // and carries a reply instead.
        DestructionAttribution.Destroy(sign);
    }

    private static bool IsAdmin(string author)
    {
        if (string.IsNullOrEmpty(author)) return false;
        return ZNet.instance.IsAdmin(author);
    }

    private static void Reply(ZDO sign, string message)
    {
        // Replies are cut to the 50-character sign limit, e.g. a 60-character message keeps its
        // first 50 characters.
        if (message.Length > SignTextLimit) message = message.Substring(0, SignTextLimit);
        MerchantSignpostsPlugin.Log.LogInfo($"[MerchantSignposts] reply on sign {sign.m_uid}: {message}");
        // The server takes ownership of the sign with its own session id before writing the reply
        // text.
        sign.SetOwner(ZDOMan.GetSessionID());
        sign.Set(ZDOVars.s_text, message);
    }

    private static string Format(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";
}
