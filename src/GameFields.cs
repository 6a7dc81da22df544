using HarmonyLib;

namespace MerchantSignposts;

/// <summary>Private engine fields read by the mod.</summary>
internal static class GameFields
{
    /// <summary>
    /// The engine fields are looked up by name when this class is first used; a rename in the
    /// engine breaks every reader here.
    /// </summary>
    internal static AccessTools.FieldRef<ZDOMan, System.Collections.Generic.List<ZDO>[]> Sectors =
        AccessTools.FieldRefAccess<ZDOMan, System.Collections.Generic.List<ZDO>[]>("m_objectsBySector");

    /// <summary>
    /// This value can be null, and callers check it before use.
    /// </summary>
    internal static AccessTools.FieldRef<ZDOMan,
        System.Collections.Generic.Dictionary<ZoneSystem.SectorIndex, System.Collections.Generic.List<ZDO>>> Portals =
        AccessTools.FieldRefAccess<ZDOMan,
            System.Collections.Generic.Dictionary<ZoneSystem.SectorIndex, System.Collections.Generic.List<ZDO>>>(
            "m_portalObjects");

    /// <summary>The set of zones the world has generated. Read-only access; do not write.</summary>
    internal static AccessTools.FieldRef<ZoneSystem, System.Collections.Generic.HashSet<Vector2s>> GeneratedZones =
        AccessTools.FieldRefAccess<ZoneSystem, System.Collections.Generic.HashSet<Vector2s>>("m_generatedZones");
}
