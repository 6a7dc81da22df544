// Stand-in for the game's player and piece components, so that the plug-in runs here.
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>The local player's id is its name.</summary>
    private string m_name = "Player";

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string GetPlayerName() => m_name;
}

/// <summary>Marks a piece that shows its object's text.</summary>
public class Sign : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    /// <summary>The time the piece was placed, on the world clock.</summary>
    public double m_placedTime;

    public void OnPlaced() => m_placedTime = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
}

public class CraftingStation : MonoBehaviour
{
    /// <summary>The radius within which building counts as near the station.</summary>
    public float m_rangeBuild = 20f;
}
