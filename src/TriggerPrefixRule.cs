/*
 * Accepts a trimmed prefix only when it is non-blank and starts with a symbol rather than a letter
 * or digit. An invalid value is warned about once until the value changes or becomes valid.
 */
namespace MerchantSignposts;

/// <summary>Validates the signpost command prefix.</summary>
internal static class TriggerPrefixRule
{
    private static string? _warned;

    internal static bool TryGet(string? configured, out string prefix)
    {
        configured ??= "";
        prefix = configured.Trim();
        // "!sp" passes, while "sp" or an all-space value fails.
        if (prefix.Length > 0 && !char.IsLetterOrDigit(prefix[0]))
        {
            _warned = null;
            return true;
        }
        if (_warned != configured)
        {
            _warned = configured;
            MerchantSignpostsPlugin.Log.LogWarning(
                $"[MerchantSignposts] invalid [Trigger] TriggerPrefix '{configured}': it must not be blank and must begin with a symbol such as '!'. The sign trigger is off until it is fixed.");
        }
        return false;
    }

    internal static void Reset() => _warned = null;
}
