// Stand-in for the game itself, so that the plug-in runs here: its content (pieces, vegetation,
// zone controller, the merchants' locations), a listen server session on a world with a local
// player, and the host actions behind the game's console commands.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Game
{
    private static GameObject _session;
    private static GameObject _player;
    private static World _world;
    private static long _sessions;

    public static Terminal Console { get; private set; }

    /// <summary>False once the session has ended.</summary>
    public static bool Running { get; private set; }

    /// <summary>Starts a listen server on the world, with a local player at its centre, and generates its locations.</summary>
    public static void Start(string worldName, string seedName)
    {
        _world = new World { m_name = worldName, m_seedName = seedName, m_seed = seedName.GetStableHashCode() };
        new WorldGenerator(_world.m_seed);
        Application.Reset();
        Open(null, null, 0);
        ZoneSystem.instance.GenerateLocations();
        Console = new GameObject("Console").AddComponent<Terminal>();
        Running = true;
    }

    /// <summary>Runs frames of game time.</summary>
    public static void Run(float seconds) => EngineLoop.Run(seconds);

    /// <summary>The plug-in is unloaded, a new session opens on the same world, and the plug-in loads again.</summary>
    public static void Restart()
    {
        Chainloader.Unload();
        ZoneSystem zones = ZoneSystem.instance;
        ZDOMan objects = ZDOMan.instance;
        double time = ZNet.instance.GetTimeSeconds();
        Vector3 where = Player.m_localPlayer.transform.position;
        Object.Destroy(_player);
        Object.Destroy(_session);
        Open(objects, zones, time);
        Player.m_localPlayer.transform.position = where;
        Chainloader.Reload();
    }

    /// <summary>Ends the session: the plug-in is unloaded and the world closed.</summary>
    public static void Quit()
    {
        Chainloader.Unload();
        Object.Destroy(_player);
        Object.Destroy(_session);
        Running = false;
    }

    public static Vector3 MovePlayer(float x, float z)
    {
        var point = new Vector3(x, 0f, z);
        float limit = WorldGenerator.WorldRadius + 400f;
        if (point.magnitude > limit) point = point * (limit / point.magnitude);
        ZoneSystem.instance.FindFloor(point, out point.y);
        Player.m_localPlayer.transform.position = point;
        return point;
    }

    /// <summary>The local player places a sign where it stands and writes on it.</summary>
    public static ZDO WriteSign(string text)
    {
        Transform player = Player.m_localPlayer.transform;
        GameObject sign = Object.Instantiate(ZNetScene.instance.GetPrefab("sign"), player.position, Quaternion.identity);
        ZDO zdo = sign.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_text, text);
        zdo.Set(ZDOVars.s_author, Player.m_localPlayer.GetPlayerName());
        zdo.Set(ZDOVars.s_authorDisplayName, Player.m_localPlayer.GetPlayerName());
        return zdo;
    }

    /// <summary>The local player builds a piece as a client would: the server receives its object data.</summary>
    public static ZDO BuildAsClient(string prefab)
    {
        GameObject piece = ZNetScene.instance.GetPrefab(prefab);
        if (piece == null || piece.GetComponent<WearNTear>() == null) return null;
        var client = new ZDO(new ZDOID(-_sessions - 1000, (uint)(ZNet.instance.GetTimeSeconds() * 1000)), Player.m_localPlayer.transform.position);
        client.SetPrefab(prefab.GetStableHashCode());
        var pkg = new ZPackage();
        client.Serialize(pkg);
        pkg.SetPos(0);
        return ZDOMan.instance.RPC_ZDOData(client.m_uid, pkg);
    }

    /// <summary>The local player breaks the nearest piece within four metres.</summary>
    public static string BreakNearest()
    {
        Vector3 at = Player.m_localPlayer.transform.position;
        ZDO nearest = null;
        string name = null;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Where(p => p.GetComponent<WearNTear>() != null))
        {
            var found = new List<ZDO>();
            for (int index = 0; !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab.name, found, ref index);) { }
            foreach (ZDO zdo in found)
                if (Vector3.Distance(zdo.GetPosition(), at) < (nearest == null ? 4f : Vector3.Distance(nearest.GetPosition(), at)))
                    (nearest, name) = (zdo, prefab.name);
        }
        if (nearest == null) return null;
        ZDOMan.instance.DestroyZDO(nearest);
        return $"{name} {nearest.m_uid}";
    }

    private static void Open(ZDOMan objects, ZoneSystem zones, double time)
    {
        _sessions++;
        new ZDOMan(_sessions * 1000003, objects);
        _session = new GameObject("_GameMain");
        _session.AddComponent<ZNet>().Open(_world, time);
        ZNetScene scene = _session.AddComponent<ZNetScene>();
        ZoneSystem system = _session.AddComponent<ZoneSystem>();
        Content.Fill(scene, system);
        if (zones != null) system.Continue(zones);
        Vector3 spawn = Vector3.zero;
        system.FindFloor(spawn, out spawn.y);
        _player = new GameObject("Player");
        _player.AddComponent<Player>().transform.position = spawn;
    }
}

/// <summary>The game's content, named as the plug-in's defaults name it.</summary>
internal static class Content
{
    internal static void Fill(ZNetScene scene, ZoneSystem zones)
    {
        scene.m_prefabs.Add(Piece("wood_pole2", new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, 0.2f)));
        scene.m_prefabs.Add(Piece("wood_pole_log", new Vector3(0f, 2f, 0f), new Vector3(0.4f, 4f, 0.4f)));
        scene.m_prefabs.Add(Piece("darkwood_pole", new Vector3(0f, 1.5f, 0f), new Vector3(0.3f, 3f, 0.3f)));
        GameObject sign = Piece("sign", Vector3.zero, new Vector3(1.6f, 0.6f, 0.1f));
        sign.AddComponent<Sign>();
        scene.m_prefabs.Add(sign);
        GameObject workbench = Piece("piece_workbench", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f));
        workbench.AddComponent<CraftingStation>().m_rangeBuild = 20f;
        scene.m_prefabs.Add(workbench);

        var tree = new GameObject("tree", true);
        tree.AddComponent<ZNetView>().m_persistent = true;
        CapsuleCollider trunk = tree.AddComponent<CapsuleCollider>();
        trunk.center = new Vector3(0f, 4f, 0f);
        trunk.height = 8f;
        trunk.radius = 0.5f;
        var bush = new GameObject("bush", true);
        bush.AddComponent<SphereCollider>().radius = 0.7f;
        scene.m_prefabs.Add(tree);
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = tree, m_scaleMin = 0.8f, m_scaleMax = 1.3f, m_perZone = 24,
            m_biome = Heightmap.Biome.BlackForest | Heightmap.Biome.Mistlands | Heightmap.Biome.Swamp | Heightmap.Biome.Meadows });
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = bush, m_perZone = 10, m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains });

        zones.m_zoneCtrlPrefab = new GameObject("_ZoneCtrl", true);
        zones.m_zoneCtrlPrefab.AddComponent<ZNetView>().m_persistent = true;
        scene.m_prefabs.Add(zones.m_zoneCtrlPrefab);
        var compiler = new GameObject("_TerrainCompiler", true);
        compiler.AddComponent<ZNetView>().m_persistent = true;
        compiler.AddComponent<TerrainComp>();
        scene.m_prefabs.Add(compiler);

        zones.m_locations.Add(Location("Vendor_BlackForest", Heightmap.Biome.BlackForest, 20f, 8f, true, 5));
        zones.m_locations.Add(Location("Hildir_camp", Heightmap.Biome.Meadows, 25f, 10f, true, 4));
        zones.m_locations.Add(Location("BogWitch_Camp", Heightmap.Biome.Swamp, 20f, 8f, true, 5));
        zones.m_locations.Add(Location("StoneCircle", Heightmap.Biome.Meadows, 12f, 0f, false, 30));
    }

    private static GameObject Piece(string name, Vector3 center, Vector3 size)
    {
        var piece = new GameObject(name, true);
        piece.AddComponent<ZNetView>().m_persistent = true;
        piece.AddComponent<WearNTear>();
        BoxCollider box = piece.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return piece;
    }

    private static ZoneSystem.ZoneLocation Location(string name, Heightmap.Biome biome, float exterior, float interior, bool unique, int quantity) =>
        new ZoneSystem.ZoneLocation
        {
            m_prefabName = name, m_biome = biome, m_exteriorRadius = exterior, m_interiorRadius = interior, m_unique = unique,
            m_quantity = quantity, m_group = unique ? "merchants" : "", m_minDistance = unique ? 900f : 300f, m_minDistanceFromSimilar = unique ? 1500f : 400f,
        };
}
