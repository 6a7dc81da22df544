namespace MerchantSignposts;

/// <summary>What resolving a signpost declaration established about the pair.</summary>
internal enum ResolvedOutcome
{
    /// <summary>Both members are expected to have pieces present.</summary>
    Placed,

    /// <summary>The expected instance, zone, or surveyed geometry is not available yet.</summary>
    Pending,

    /// <summary>The merchant is not present in this world.</summary>
    Omitted,

    /// <summary>The saved site is obstructed; the record is kept but the pair is no
    /// longer restorable.</summary>
    RetainedObstructed,
}
