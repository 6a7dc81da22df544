/*
 * Binds two float settings shared by the maintenance loop: seconds between sign sweeps and hours
 * before a destroyed signpost is rebuilt. Each has a default and an inclusive range, and BepInEx's
 * AcceptableValueRange clamps values outside it to the nearest limit.
 */
using System;
using BepInEx.Configuration;

namespace MerchantSignposts;

/// <summary>The shared maintenance cadence and recovery-delay declarations.</summary>
internal static class SweepSettings
{
    /// <summary>
    /// Two seconds between sweeps unless configured, within 0.5 to 60 seconds.
    /// </summary>
    internal const float SweepIntervalDefault = 2f;
    internal const float SweepIntervalMinimum = 0.5f;
    internal const float SweepIntervalMaximum = 60f;
    /// <summary>
    /// Twenty-four world-clock hours unless configured, within 0.1 to 100,000 hours.
    /// </summary>
    internal const float RestorationDelayDefault = 24f;
    internal const float RestorationDelayMinimum = 0.1f;
    internal const float RestorationDelayMaximum = 100000f;

    /// <summary>Sign trigger polling.</summary>
    internal static ConfigEntry<float> BindSweepInterval(ConfigFile config) => config.Bind(
        "Trigger",
        "SweepInterval",
        SweepIntervalDefault,
        new ConfigDescription(
            "Seconds between sweeps of the world's sign objects for triggers and commitment sightings. Range: 0.5–60 inclusive; values outside it are clamped to the nearest limit.",
            new AcceptableValueRange<float>(SweepIntervalMinimum, SweepIntervalMaximum)));

    /// <summary>Delay before a destroyed signpost is rebuilt automatically.</summary>
    internal static ConfigEntry<float> BindRestorationDelay(ConfigFile config)
    {
        var entry = config.Bind(
            "Placement",
            "DestroyedSignRestorationDelayHours",
            RestorationDelayDefault,
            new ConfigDescription(
                "Hours on the world clock, which advances only while the server runs, before AfterDelay rebuilds a destroyed signpost. Measured from the first break of the pair. Range: 0.1–100,000 inclusive; values outside it are clamped to the nearest limit. Each rebuild is another payout of the signpost's materials, so the delay caps each signpost at one payout per delay.",
                new AcceptableValueRange<float>(RestorationDelayMinimum, RestorationDelayMaximum)));
        // Every reload of the file writes the entries' current values back to it; each call of
        // this method adds one more such handler.
        config.ConfigReloaded += (_, __) => config.Save();
        return entry;
    }
}
