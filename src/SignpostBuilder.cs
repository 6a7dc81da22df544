/*
 * Measures pole and sign prefabs from their non-trigger colliders, then spawns a pole sunk into
 * the ground and a sign board hung below its top, with the board turned to run horizontally toward
 * a target. TryEnvelope repeats the same height and offset arithmetic without spawning anything,
 * giving a world box the pair would occupy. TryPlace does the spawning and then tags each object's
 * ZDO with the location, target, origin, pole name and a stamp string. If tagging fails on either
 * object, both are destroyed and placement reports failure. The stamp joins the build version,
 * prefab names, placement settings and sign text; CurrentStamp and PluginFingerprint rebuild it
 * from the current settings.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MerchantSignposts;

internal static class SignpostBuilder
{
    internal const string SeenKey = "MerchantSignposts.seen";
    internal const string RetiredKey = "MerchantSignposts.retired";
    internal const string LocationKey = "MerchantSignposts.location";
    internal const string TargetKey = "MerchantSignposts.target";
    internal const string PointingTargetKey = "MerchantSignposts.pointingTarget";
    internal const string OriginKey = "MerchantSignposts.origin";
    internal const string IdentityKey = "MerchantSignposts.identity";
    internal const string AnchorKey = "MerchantSignposts.clearanceAnchor";
    internal const string PoleKey = "MerchantSignposts.pole";
    internal const string StampKey = "MerchantSignposts.stamp";
    internal const string ManualKey = "MerchantSignposts.manual";
    internal const float MinPoleHeight = 1f;
    // Margin added around the measured signpost on every side.
    internal const float ReadingSpace = 0.5f;

    /// <summary>
    /// Filled only when TryPlace succeeds; the positions and rotation are the computed values
    /// passed to Instantiate.
    /// </summary>
    internal struct Result
    {
        public GameObject Pole;
        public GameObject Sign;
        public Vector3 PolePosition;
        public Vector3 SignPosition;
        public Quaternion SignRotation;
    }

    // Local-space bounds of the collider geometry. Triggers are ignored.
    internal static bool TryMeasure(GameObject prefab, out Bounds local)
    {
        // The first corner seeds the bounds with zero size, so the prefab's own origin is not
        // forced into the result.
        local = default;
        Transform root = prefab.transform;
        bool found = false;
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>())
        {
            // Colliders whose shape TryLocalBox does not handle are skipped like triggers, so a
            // prefab with only such colliders measures as not found.
            if (collider.isTrigger || !TryLocalBox(collider, out Vector3 center, out Vector3 half)) { continue; }
            // The low three bits of i pick the sign per axis; for example i=5 (binary 101) gives
            // (+x, -y, +z), so the loop visits all eight box corners.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y,
                    (i & 4) == 0 ? -half.z : half.z);
                // The corner goes from the collider's local space to world and back into the
                // root's local space, so nested child transforms and rotations are folded in.
                Vector3 point = root.InverseTransformPoint(collider.transform.TransformPoint(center + corner));
                if (!found) { local = new Bounds(point, Vector3.zero); found = true; }
                else { local.Encapsulate(point); }
            }
        }
        // False when no non-trigger collider of a handled shape exists; callers treat that as an
        // unusable prefab.
        return found;
    }

    private static bool TryLocalBox(Collider collider, out Vector3 center, out Vector3 half)
    {
        switch (collider)
        {
            case BoxCollider box:
                center = box.center;
                half = box.size * 0.5f;
                return true;
            case CapsuleCollider capsule:
                center = capsule.center;
                // The capsule reaches half its height along its axis but never less than its
                // radius; with height 1 and radius 0.8 the long half-extent is max(0.5, 0.8) =
                // 0.8.
                float length = Mathf.Max(capsule.height * 0.5f, capsule.radius);
                half = new Vector3(capsule.radius, capsule.radius, capsule.radius);
                // Direction 0, 1 and 2 are the X, Y and Z axes, so only the axis the capsule runs
                // along gets the longer half-extent.
                if (capsule.direction == 0) { half.x = length; }
                else if (capsule.direction == 1) { half.y = length; }
                else { half.z = length; }
                return true;
            case SphereCollider sphere:
                center = sphere.center;
                half = new Vector3(sphere.radius, sphere.radius, sphere.radius);
                return true;
            // A mesh collider uses its mesh's own bounds; one with no shared mesh falls through to
            // the default case and is skipped.
            case MeshCollider mesh when mesh.sharedMesh != null:
                center = mesh.sharedMesh.bounds.center;
                half = mesh.sharedMesh.bounds.extents;
                return true;
            default:
                center = default;
                half = default;
                return false;
        }
    }

    /// <summary>
    /// Fields are joined with '|' in a fixed order with the text last; numbers go through
    /// InvariantNumbers.Format, so the string does not vary with the host's culture.
    /// </summary>
    internal static string Stamp(string poleName, string text)
    {
        return string.Join("|",
            ModBuildVersion.Value, poleName, MerchantSignpostsPlugin.SignPrefab.Value,
            InvariantNumbers.Format(MerchantSignpostsPlugin.PoleEmbedDepth.Value),
            InvariantNumbers.Format(MerchantSignpostsPlugin.SignInnerEndOffset.Value),
            InvariantNumbers.Format(MerchantSignpostsPlugin.SignDropBelowPoleTop.Value),
            MerchantSignpostsPlugin.FlipFace.Value ? "flipped" : "facing", text);
    }

    internal static string CurrentStamp(string locationPrefab, string label)
    {
        return Stamp(Merchants.PoleFor(locationPrefab), Merchants.SignText(locationPrefab, label));
    }

    internal static string PluginFingerprint(string locationPrefab)
    {
        // Same fields as CurrentStamp but with empty text, so it changes only when the build,
        // prefabs or placement settings change.
        return Stamp(Merchants.PoleFor(locationPrefab), "");
    }

    // World-space box around the pole and sign as they would be placed at origin,
    // widened by ReadingSpace.
    internal static bool TryEnvelope(Vector3 origin, float groundY, string locationPrefab, out Bounds envelope)
    {
        envelope = default;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) { return false; }
        GameObject pole = scene.GetPrefab(Merchants.PoleFor(locationPrefab));
        GameObject sign = scene.GetPrefab(MerchantSignpostsPlugin.SignPrefab.Value);
        if (pole == null || sign == null) { return false; }
        if (!TryMeasure(pole, out Bounds pb) || !TryMeasure(sign, out Bounds sb)) { return false; }
        if (pb.max.y - pb.min.y < MinPoleHeight) { return false; }
        float poleDrop = MerchantSignpostsPlugin.PoleEmbedDepth.Value;
        // Root height that puts the collider bottom PoleEmbedDepth below ground; with groundY 30,
        // depth 0.5 and pb.min.y -0.1 the root sits at 29.6 and the bottom at 29.5.
        float poleBase = groundY - poleDrop - pb.min.y;
        float signDrop = MerchantSignpostsPlugin.SignDropBelowPoleTop.Value;
        // Sign root height that puts the board's top SignDropBelowPoleTop below the pole's top,
        // matching TryPlace.
        float signY = poleBase + pb.max.y - signDrop - sb.max.y;
        // Same near-end choice as TryPlace, so signForward is the distance from the pole axis to
        // the board's root along the pointing direction.
        float minX = MerchantSignpostsPlugin.FlipFace.Value ? -sb.max.x : sb.min.x;
        float signForward = MerchantSignpostsPlugin.SignInnerEndOffset.Value - minX;
        // The pole can be spun to any yaw, so its footprint is taken as its largest absolute x or
        // z extent.
        float horizontal = Mathf.Max(
            Mathf.Max(Mathf.Abs(pb.min.x), Mathf.Abs(pb.max.x)),
            Mathf.Max(Mathf.Abs(pb.min.z), Mathf.Abs(pb.max.z)));
        // signSpan is how far the board reaches out along the direction and signSide its depth
        // across it.
        float signSpan = Mathf.Abs(signForward)
            + Mathf.Max(Mathf.Abs(sb.min.x), Mathf.Abs(sb.max.x));
        float signSide = Mathf.Max(Mathf.Abs(sb.min.z), Mathf.Abs(sb.max.z));
        // Their hypotenuse covers the board at any yaw; with signSpan 3 and signSide 4 the reach
        // is 5, plus ReadingSpace gives radius 5.5 and a box 11 wide in x and z.
        float radius = Mathf.Max(horizontal, Mathf.Sqrt(signSpan * signSpan + signSide * signSide))
            + ReadingSpace;
        // Vertical extent covers whichever of pole or board reaches lowest and highest, widened by
        // ReadingSpace at both ends.
        float lower = Mathf.Min(poleBase + pb.min.y, signY + sb.min.y) - ReadingSpace;
        float upper = Mathf.Max(poleBase + pb.max.y, signY + sb.max.y) + ReadingSpace;
        envelope = new Bounds(
            new Vector3(origin.x, (lower + upper) * 0.5f, origin.z),
            new Vector3(radius * 2f, upper - lower, radius * 2f));
        return true;
    }

    internal static bool TryPlace(Vector3 origin, float groundY, Vector3 target, string locationPrefab,
        string text, bool manual, out Result result, Vector3? pointingTarget = null)
    {
        // Shorter overload: no identity and no clearance anchor, so Tag writes neither key.
        return TryPlace(origin, groundY, target, locationPrefab, text, manual, out result, pointingTarget, null, null);
    }

    internal static bool TryPlace(Vector3 origin, float groundY, Vector3 target, string locationPrefab,
        string text, bool manual, out Result result, Vector3? pointingTarget, string identity, Vector3? clearanceAnchor)
    {
        result = default;
        ManualLogSource log = MerchantSignpostsPlugin.Log;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) { log.LogWarning("[MerchantSignposts] no ZNetScene"); return false; }

        string poleName = Merchants.PoleFor(locationPrefab);
        string signName = MerchantSignpostsPlugin.SignPrefab.Value;
        GameObject pole = scene.GetPrefab(poleName);
        GameObject signPrefab = scene.GetPrefab(signName);
        if (pole == null)
        {
            // A missing pole refreshes the merchant table and fails without logging, unlike the
            // other checks below.
            Merchants.Refresh();
            return false;
        }
        if (signPrefab == null)
        {
            log.LogError($"[MerchantSignposts] sign prefab '{signName}' not found");
            return false;
        }
        // Both roots need a persistent ZNetView because Tag writes everything into their ZDOs.
        if (!CanPersist(pole) || !CanPersist(signPrefab))
        {
            log.LogError("[MerchantSignposts] both prefabs must have a persistent root ZNetView");
            return false;
        }
        // The text is stored under ZDOVars.s_text on the sign's ZDO, so the sign prefab's root
        // needs a Sign component to show it.
        if (signPrefab.GetComponent<Sign>() == null)
        {
            log.LogError($"[MerchantSignposts] '{signName}' has no root Sign component to display text");
            return false;
        }

        if (!TryMeasure(pole, out Bounds pb)) { log.LogError($"[MerchantSignposts] '{poleName}' has no collider to measure"); return false; }
        if (!TryMeasure(signPrefab, out Bounds sb)) { log.LogError($"[MerchantSignposts] '{signName}' has no collider to measure"); return false; }
        float poleHeight = pb.max.y - pb.min.y;
        if (poleHeight < MinPoleHeight)
        {
            log.LogError($"[MerchantSignposts] '{poleName}' measures {poleHeight:F2} m tall (bounds min={Format(pb.min)} max={Format(pb.max)}), "
                + $"less than the {MinPoleHeight:F1} m a post needs; choose another PolePrefabs entry");
            return false;
        }

        // Aim at pointingTarget when given, otherwise at target, with height dropped so both
        // objects stay upright.
        Vector3 direction = (pointingTarget ?? target) - origin;
        direction.y = 0f;
        // When origin and aim coincide horizontally the direction would be zero, so it defaults to
        // world forward.
        direction = direction.sqrMagnitude < 1e-6f ? Vector3.forward : direction.normalized;
        Quaternion poleRot = Quaternion.LookRotation(direction, Vector3.up);

        float depth = MerchantSignpostsPlugin.PoleEmbedDepth.Value;
        var polePos = new Vector3(origin.x, groundY - depth - pb.min.y, origin.z);
        float poleTop = polePos.y + pb.max.y;

        // The board runs along the pointing direction; FlipFace turns it around.
        bool flipFace = MerchantSignpostsPlugin.FlipFace.Value;
        // Looking along cross(direction, up) turns the board's local +x axis onto direction, or
        // onto -direction when flipped.
        Quaternion signRot = Quaternion.LookRotation(Vector3.Cross(flipFace ? -direction : direction, Vector3.up), Vector3.up);
        // The board's end nearest the pole sits SignInnerEndOffset out along the direction.
        float bottomX = flipFace ? -sb.max.x : sb.min.x;
        float dropBelowTop = MerchantSignpostsPlugin.SignDropBelowPoleTop.Value;
        // With sb.min.x -1 and SignInnerEndOffset 0.2 the board root moves 1.2 out along
        // direction, putting its near end 0.2 from the pole axis.
        var signPos = new Vector3(origin.x, poleTop - dropBelowTop - sb.max.y, origin.z)
            + direction * (MerchantSignpostsPlugin.SignInnerEndOffset.Value - bottomX);

        if (MerchantSignpostsPlugin.LogGeometry.Value)
        {
            log.LogInfo($"[MerchantSignposts] {poleName} local bounds min={Format(pb.min)} max={Format(pb.max)}");
            log.LogInfo($"[MerchantSignposts] {signName} local bounds min={Format(sb.min)} max={Format(sb.max)}");
            log.LogInfo($"[MerchantSignposts] dir={Format(direction)} pole@{Format(polePos)} top={poleTop:F2} sign@{Format(signPos)} yaw={signRot.eulerAngles.y:F1}");
        }

        GameObject poleGo = Object.Instantiate(pole, polePos, poleRot);
        GameObject signGo = Object.Instantiate(signPrefab, signPos, signRot);
        string stamp = Stamp(poleName, text);

        // The sign is tagged only if the pole's tagging succeeded; either failure removes both
        // spawned objects so no half signpost is left.
        if (!Tag(poleGo, locationPrefab, target, pointingTarget ?? target, origin, poleName, stamp, manual, null, identity, clearanceAnchor)
            || !Tag(signGo, locationPrefab, target, pointingTarget ?? target, origin, poleName, stamp, manual, text, identity, clearanceAnchor))
        {
            DestructionAttribution.Expect(poleGo);
            DestructionAttribution.Expect(signGo);
            scene.Destroy(poleGo);
            scene.Destroy(signGo);
            return false;
        }

        result = new Result
        {
            Pole = poleGo,
            Sign = signGo,
            PolePosition = polePos,
            SignPosition = signPos,
            SignRotation = signRot
        };
        return true;
    }

    /// <summary>
    /// Only the root's ZNetView counts; a persistent one on a child does not.
    /// </summary>
    private static bool CanPersist(GameObject prefab)
    {
        ZNetView view = prefab.GetComponent<ZNetView>();
        return view != null && view.m_persistent;
    }

    private static bool Tag(GameObject go, string locationPrefab, Vector3 target, Vector3 pointingTarget,
        Vector3 origin, string poleName, string stamp, bool manual, string text,
        string identity, Vector3? clearanceAnchor)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // A view without a ZDO yields null here, which is treated the same as no view.
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null)
        {
            MerchantSignpostsPlugin.Log.LogWarning($"[MerchantSignposts] {go.name} has no ZDO; it will not persist");
            return false;
        }
        zdo.Set(LocationKey, locationPrefab);
        // PieceIndex.Add runs after LocationKey is set and before the other keys are written.
        PieceIndex.Add(zdo);
        zdo.Set(TargetKey, target);
        zdo.Set(PointingTargetKey, pointingTarget);
        zdo.Set(OriginKey, origin);
        zdo.Set(PoleKey, poleName);
        zdo.Set(StampKey, stamp);
        // Identity, anchor and manual flag are written only when present, so absent ones stay
        // unset on the ZDO.
        if (!string.IsNullOrEmpty(identity)) { zdo.Set(IdentityKey, identity); }
        if (clearanceAnchor.HasValue) { zdo.Set(AnchorKey, clearanceAnchor.Value); }
        if (manual) { zdo.Set(ManualKey, true); }
        // The pole is tagged with null text, so only the sign's ZDO gets display text.
        if (text != null) { zdo.Set(ZDOVars.s_text, text); }
        WearNTear wnt = go.GetComponent<WearNTear>();
        // Called after all keys are written, for objects that carry a WearNTear.
        if (wnt != null) { wnt.OnPlaced(); }
        return true;
    }

    private static string Format(Vector3 v) => $"({v.x:F2}, {v.y:F2}, {v.z:F2})";
}
