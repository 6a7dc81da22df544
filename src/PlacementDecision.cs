/*
 * Carries one sign's placement result: identity, location prefab, fingerprint, positions, outcome
 * and flags.
 */
namespace MerchantSignposts;


internal sealed class PlacementDecision
{
    internal string Identity;
    internal string LocationPrefab;
    internal string Fingerprint;
    internal UnityEngine.Vector3 Target;
    internal UnityEngine.Vector3 Anchor;
    internal UnityEngine.Vector3 Position;
    internal ResolvedOutcome Outcome;
    internal bool Found;
    internal bool Retired;
}
