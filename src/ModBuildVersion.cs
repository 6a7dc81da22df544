namespace MerchantSignposts;

/// <summary>The mod's build version string.</summary>
internal static class ModBuildVersion
{
    /// <summary>
    /// A const is copied into the code that uses it, so that code must be rebuilt to see a change.
    /// </summary>
    internal const string Value = "0.2.0";
}
