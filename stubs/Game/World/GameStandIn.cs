// Has no counterpart in the game (stand-in only): it does the game's own start — the start screen with the player prefab, then the
// world of a local server (this process is the server, its player an admin) in the game's order — spawns the local player and
// other peers' players, types console lines, and keeps the messages the game shows (message HUD, console, chat) for the host and tests.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameStandIn
{
    public static readonly List<string> Messages = new List<string>();

    public static event Action<string> Shown;

    private const float SeaLevel = -30f;

    private static GameObject s_playerPrefab;

    public static void StartLocalServer()
    {
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        s_playerPrefab = BuildPlayerPrefab(prefabs.transform);

        GameObject start = Inactive("_StartScreen");
        start.AddComponent<FejdStartup>().m_playerPrefab = s_playerPrefab;
        start.SetActive(true);
        UnityEngine.Object.Destroy(start);

        var main = new GameObject("_GameMain");
        AddTo<ZNet>(main, "_NetworkManager");
        GameObject sceneObject = Inactive("_ZNetScene");
        sceneObject.transform.SetParent(main.transform, false);
        ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(s_playerPrefab);
        // The game's crafting stations that the plug-in's recipes and build piece name.
        scene.m_prefabs.Add(CraftingStationPrefab(prefabs.transform, "piece_workbench", "$piece_workbench"));
        scene.m_prefabs.Add(CraftingStationPrefab(prefabs.transform, "piece_cauldron", "$piece_cauldron"));
        AddGamePrefabs(scene, prefabs.transform);
        sceneObject.SetActive(true);
        AddTo<ObjectDB>(main, "_ObjectDB");
        AddTo<MaterialMan>(main, "_MaterialMan");
        Localization.instance.SetLanguage("English");
        GameObject gameObject = Inactive("_Game");
        gameObject.transform.SetParent(main.transform, false);
        Game game = gameObject.AddComponent<Game>();
        game.m_playerPrefab = s_playerPrefab;
        game.m_playerProfile = new PlayerProfile();
        gameObject.SetActive(true);
        AddTo<EnvMan>(main, "_EnvMan");
        // The stand-in world is dry, flat land at y = 0 with the sea below it (tests that need water raise the level).
        AddTo<ZoneSystem>(main, "_ZoneSystem").m_waterLevel = SeaLevel;
        Floating.s_waterLevel = SeaLevel;

        var gui = new GameObject("GUI");
        gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        AddUi<Hud>(gui, "hud");
        AddUi<EnemyHud>(gui, "EnemyHud");
        AddUi<DamageText>(gui, "DamageText");
        AddUi<MessageHud>(gui, "MessageHud");
        AddUi<Chat>(gui, "Chat");
        AddUi<Console>(gui, "Console");
        AddUi<InventoryGui>(gui, "Inventory_screen");
        AddUi<StoreGui>(gui, "Store_Screen");
        AddUi<Minimap>(gui, "Minimap");
        AddUi<Menu>(gui, "Menu");
        AddUi<TextInput>(gui, "TextInput");

        var camera = new GameObject("Main Camera");
        camera.transform.SetParent(main.transform, false);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
    }

    public static Player SpawnLocalPlayer(string name = "Player")
    {
        Player player = SpawnPlayer(name, ZNet.GetUID());
        ZNet.instance.SetCharacterID(player.GetZDOID());
        player.OnSpawned(false);
        return player;
    }

    public static Player AddRemotePlayer(string name, long peerId)
    {
        Player player = SpawnPlayer(name, peerId);
        var peer = new ZNetPeer(new ZSocket2(name), false)
        {
            m_uid = peerId,
            m_playerName = name,
            m_characterID = player.GetZDOID(),
            m_refPos = player.transform.position
        };
        ZNet.instance.AddPeer(peer);
        return player;
    }

    // The peer leaves: its player goes and so does its entry in the peer list.
    public static void RemoveRemotePlayer(Player player)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_characterID == player.GetZDOID());
        if (peer != null)
        {
            ZNet.instance.RemovePeer(peer);
        }
        UnityEngine.Object.DestroyImmediate(player.gameObject);
    }

    public static void RunConsole(string line)
    {
        Console.instance.TryRunCommand(line);
    }

    // Types a line into the chat's input field and sends it, as pressing Enter in the chat does.
    public static void SendChat(string line)
    {
        Chat.instance.m_input.text = line;
        Chat.instance.InputText();
        Chat.instance.m_input.text = "";
    }

    // An RPC as another peer would send it: the handler sees that peer's id as sender.
    public static void InvokeRoutedRPCFrom(long sender, string methodName, params object[] parameters)
    {
        ZRoutedRpc.instance.Deliver(sender, methodName, parameters);
    }

    public static void InvokeRPCFrom(ZNetView view, long sender, string method, params object[] parameters)
    {
        view.Deliver(sender, method, parameters);
    }

    internal static void Show(string channel, string text)
    {
        string line = "[" + channel + "] " + text;
        Messages.Add(line);
        Shown?.Invoke(line);
    }

    private static Player SpawnPlayer(string name, long owner)
    {
        Vector3 position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
        GameObject go = UnityEngine.Object.Instantiate(s_playerPrefab, position, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        ZDO zdo = player.m_nview.GetZDO();
        zdo.SetOwner(owner);
        player.m_name = name;
        player.m_playerName = name;
        player.m_playerID = owner * 1000 + Player.s_players.Count;
        zdo.Set("playerName", name);
        zdo.Set(ZDOVars.s_playerID, player.m_playerID);
        return player;
    }

    // The game loads its player prefab from its assets; here it is a copy of the rig, kept under an inactive holder so it never wakes.
    // Like the game's, it fights bare-handed with a PlayerUnarmed weapon (blank, with a blunt damage).
    private static GameObject BuildPlayerPrefab(Transform holder)
    {
        Player rig = PlayerRig.Create("Player", 0L);
        GameObject prefab = UnityEngine.Object.Instantiate(rig.gameObject, holder);
        prefab.name = "Player";
        UnityEngine.Object.DestroyImmediate(rig.gameObject);
        var fists = new GameObject("PlayerUnarmed");
        fists.transform.SetParent(holder, false);
        ItemDrop unarmed = fists.AddComponent<ItemDrop>();
        unarmed.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        unarmed.m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;
        unarmed.m_itemData.m_shared.m_damages.m_blunt = 10f;
        prefab.GetComponent<Player>().m_unarmedWeapon = unarmed;
        return prefab;
    }

    // The game's own prefabs that the plug-in looks up by name, as blank placeholders with only the parts it reads: the creatures whose
    // Visual (a renderer and an Animator, as a creature rig) the plug-in copies, the staff whose roots it copies, the rocks it throws
    // and the cultist whose attack clips it plays.
    private static void AddGamePrefabs(ZNetScene scene, Transform holder)
    {
        foreach (string name in new[] { "Ghost", "Bjorn", "Ulv" })
        {
            var creature = new GameObject(name);
            creature.transform.SetParent(holder, false);
            var visual = new GameObject("Visual");
            visual.transform.SetParent(creature.transform, false);
            visual.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            visual.AddComponent<Animator>();
            scene.m_prefabs.Add(creature);
        }
        var staff = new GameObject("staff_greenroots_tentaroot");
        staff.transform.SetParent(holder, false);
        BlankMesh(staff.transform, "Visual", new Vector3(0.2f, 1.6f, 0.2f));
        scene.m_prefabs.Add(staff);
        foreach (string place in new[] { "mountain", "coast" })
        {
            for (int i = 1; i <= 4; i++)
            {
                scene.m_prefabs.Add(BlankMesh(holder, "rock" + i + "_" + place, Vector3.one * i));
            }
        }
        var cultist = new GameObject("Fenring_Cultist");
        cultist.transform.SetParent(holder, false);
        var controller = new RuntimeAnimatorController { name = "Fenring_Cultist" };
        controller.animationClips = new[]
        {
            new AnimationClip { name = "attack_nova", length = 1.5f },
            new AnimationClip { name = "Fenring Cultist Flame Spell Attack", length = 1.4f }
        };
        cultist.AddComponent<Animator>().runtimeAnimatorController = controller;
        scene.m_prefabs.Add(cultist);
    }

    // A blank model: a child with a mesh of the given size (no vertices) and a renderer with a blank material, both under its name.
    internal static GameObject BlankMesh(Transform parent, string name, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return go;
    }

    private static GameObject CraftingStationPrefab(Transform holder, string name, string displayName)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(holder, false);
        prefab.AddComponent<CraftingStation>().m_name = displayName;
        return prefab;
    }

    private static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static T AddTo<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    private static T AddUi<T>(GameObject gui, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(gui.transform, false);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return go.AddComponent<T>();
    }
}
