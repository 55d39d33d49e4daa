// Stand-in for the game's start-up: the platform user, the language, and a world (hosted or joined).
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public static class World
{
    /// <summary>At game start: who the local platform user is, and the language chosen in the settings.</summary>
    public static void StartGame(string steamId, string language)
    {
        PlatformManager.Initialize(steamId == null ? null : new LocalPlatform(new PlatformUserID("Steam", steamId)));
        Localization.instance.SetLanguage(language);
    }

    /// <summary>
    /// Starts a world: a listen server on the port (with the host's own player), or a client joined
    /// to host:port. The world has the game's assets, UI, console and the local player.
    /// </summary>
    public static void Start(int serverPort, string connectHost, int connectPort)
    {
        var netScene = new GameObject("_NetScene");
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
        var net = netScene.AddComponent<ZNet>();

        var burning = ScriptableObject.CreateInstance<StatusEffect>();
        burning.name = "Burning";
        burning.m_name = "$se_burning_name";
        burning.m_ttl = 5f;
        burning.m_startEffects.m_effectPrefabs = new[] { "vfx_burning", "sfx_burning" };
        burning.m_stopEffects.m_effectPrefabs = new[] { "vfx_burning_end" };
        new GameObject("_GameMain").AddComponent<ObjectDB>().m_StatusEffects.Add(burning);
        ScriptableObject.CreateInstance<TMP_FontAsset>().name = "Valheim-Norsebold";

        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("Minimap").AddComponent<Minimap>();
        new GameObject("Console").AddComponent<Console>();
        new GameObject("Chat").AddComponent<Chat>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

        string hostName = PlatformManager.DistributionPlatform?.LocalUser.PlatformUserID.ToString() ?? "";
        if (connectHost == null) net.StartServer(serverPort, hostName);
        else net.Connect(connectHost, connectPort, hostName);
    }

    /// <summary>Leaves the world: every object is destroyed, oldest first (a GameObject takes its parts along).</summary>
    public static void Stop()
    {
        foreach (var o in new System.Collections.Generic.List<Object>(Object.Live)) Object.Destroy(o);
    }
}
