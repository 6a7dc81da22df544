namespace MerchantSignposts;

/// <summary>When a destroyed signpost pair may be automatically restored.</summary>
internal enum Restoration
{
    /// <summary>No automatic restoration.</summary>
    Never,

    /// <summary>Restored when the server next starts.</summary>
    NextServerStart,

    /// <summary><c>DestroyedSignRestorationDelayHours</c> of in-game time has elapsed
    /// since the first failure of the pair.</summary>
    AfterDelay,
}
