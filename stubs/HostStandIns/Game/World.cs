// Stands in for the game's session: the start menu (FejdStartup), character profiles saved to files
// (PlayerProfile), worlds, Game (spawns the local player, saves and logs out), ZoneSystem and Heightmap on flat
// ground, and the world objects the plug-in names only as types.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A character: its name and the player data (custom data and items) last saved, kept in characters/&lt;filename&gt;.fch under the working directory.</summary>
public class PlayerProfile
{
    public static string SaveDirectory => Path.Combine(Directory.GetCurrentDirectory(), "characters");

    private readonly string m_filename;
    private string m_playerName;
    private byte[] m_playerData;

    public PlayerProfile(string filename, string playerName = null)
    {
        m_filename = filename;
        m_playerName = playerName ?? filename;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    private string FilePath => Path.Combine(SaveDirectory, m_filename + ".fch");

    /// <summary>Gives the player this profile's name and saved data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        player.m_playerName = m_playerName;
        // A new character has nothing saved yet and loads empty lists of custom data and items.
        player.Load(new ZPackage(m_playerData ?? new byte[8]));
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void SavePlayerToDisk()
    {
        Directory.CreateDirectory(SaveDirectory);
        using var writer = new BinaryWriter(File.Create(FilePath));
        writer.Write(m_playerName);
        writer.Write(m_playerData?.Length ?? -1);
        if (m_playerData != null) writer.Write(m_playerData);
    }

    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        using var reader = new BinaryReader(File.OpenRead(FilePath));
        m_playerName = reader.ReadString();
        int length = reader.ReadInt32();
        m_playerData = length < 0 ? null : reader.ReadBytes(length);
        return true;
    }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        if (!Directory.Exists(SaveDirectory)) return new List<PlayerProfile>();
        return Directory.GetFiles(SaveDirectory, "*.fch").OrderBy(f => f)
            .Select(f => new PlayerProfile(Path.GetFileNameWithoutExtension(f))).Where(p => p.Load()).ToList();
    }
}

/// <summary>A world: only its name, kept as worlds/&lt;name&gt;.fwl under the working directory.</summary>
public class World
{
    public static string SaveDirectory => Path.Combine(Directory.GetCurrentDirectory(), "worlds");

    public string m_name;

    public World(string name) => m_name = name;

    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(SaveDirectory);
        File.WriteAllText(Path.Combine(SaveDirectory, m_name + ".fwl"), m_name);
    }

    public static List<World> GetWorldList() =>
        Directory.Exists(SaveDirectory)
            ? Directory.GetFiles(SaveDirectory, "*.fwl").OrderBy(f => f).Select(f => new World(File.ReadAllText(f).Trim())).ToList()
            : new List<World>();
}

/// <summary>
/// The start menu. Steps: OnStartGame (reads the profiles and worlds), SetSelectedProfile(filename),
/// OnCharacterStart, m_world, OnWorldStart (builds the game objects and spawns the player).
/// </summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;

    private List<PlayerProfile> m_profiles = new();
    private List<World> m_worlds = new();
    private PlayerProfile m_profile;
    private World m_world;

    public void Awake()
    {
        instance = this;
        m_mainMenu = new GameObject("MainMenu");
        m_mainMenu.transform.SetParent(transform, false);
        if (Console.instance == null) new GameObject("_Console").AddComponent<Console>();
    }

    public void OnStartGame()
    {
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
        m_worlds = World.GetWorldList();
        m_mainMenu.SetActive(false);
    }

    private void SetSelectedProfile(string filename) => m_profile = m_profiles.FirstOrDefault(p => p.GetFilename() == filename);

    public void OnCharacterStart() => Game.SetProfile(m_profile);

    /// <summary>Starts the stored world: the game objects come up and Game spawns the local player.</summary>
    public void OnWorldStart()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<Minimap>();
        main.AddComponent<InventoryGui>();
        main.AddComponent<EnemyHud>();
        main.AddComponent<Chat>();
        main.AddComponent<Menu>();
        main.AddComponent<DamageText>();
        // The camera has its own object under the game's, so following the player moves nothing else.
        var camera = new GameObject("GameCamera");
        camera.transform.SetParent(main.transform, false);
        camera.AddComponent<GameCamera>();
        main.AddComponent<Game>().m_world = m_world;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_playerDamageRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_adrenalineRate = 1f;

    private static PlayerProfile m_profile;

    /// <summary>The spawned player's health.</summary>
    private const float BaseHealth = 100f;

    public World m_world;
    public Vector3 m_spawnPoint;
    private bool m_shuttingDown;
    private bool m_firstSpawn = true;

    public static void SetProfile(PlayerProfile profile) => m_profile = profile;
    public PlayerProfile GetPlayerProfile() => m_profile;

    public void Awake() => instance = this;

    /// <summary>Called each frame by the host: brings the local player in, and back after a death.</summary>
    public void Update()
    {
        if (Player.m_localPlayer == null && !m_shuttingDown && m_profile != null) SpawnPlayer();
    }

    /// <summary>Makes the local player at the spawn point and gives it the profile's data; after a death it comes back
    /// with the soft-death status (No Skill Drain).</summary>
    public Player SpawnPlayer()
    {
        var go = new GameObject("Player");
        go.transform.position = m_spawnPoint;
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<CapsuleCollider>().center = Vector3.up;
        // The body's hands, held in front of the chest.
        var vis = go.AddComponent<VisEquipment>();
        vis.m_rightHand = new GameObject("RightHand").transform;
        vis.m_rightHand.SetParent(go.transform, false);
        vis.m_rightHand.localPosition = new Vector3(0.3f, 1.3f, 0.3f);
        vis.m_leftHand = new GameObject("LeftHand").transform;
        vis.m_leftHand.SetParent(go.transform, false);
        vis.m_leftHand.localPosition = new Vector3(-0.3f, 1.3f, 0.3f);
        // The body's animator, with the triggers the plug-in's swings and emotes name, and its network sync.
        go.AddComponent<Animator>()._triggers.AddRange(new[] { "atgeir_secondary", "emote_roar", "emote_challenge", "emote_flex" });
        go.AddComponent<ZSyncAnimation>();
        vis.m_bodyModel = VisEquipment.MakeBody(go.transform, "Player");
        var player = go.AddComponent<Player>();
        player.m_health = BaseHealth;
        player.m_skillLevelupEffects.m_effectPrefabs = new[] { "vfx_skill_levelup", "sfx_skill_levelup" }
            .Select(n => new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab(n) }).ToArray();
        Player.m_localPlayer = player;
        m_profile.LoadPlayerData(player);
        if (!m_firstSpawn) player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectSoftDeath, true);
        m_firstSpawn = false;
        return player;
    }

    /// <summary>Enemies deal their plain damage: a single player adds no difficulty.</summary>
    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => 1f;

    /// <summary>Stores the local player's data in the profile and writes the profile file.</summary>
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (Player.m_localPlayer != null) m_profile.SavePlayerData(Player.m_localPlayer);
        m_profile.SavePlayerToDisk();
    }

    /// <summary>Saves, removes the player and the game objects, and goes back to the main menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        if (save) SavePlayerProfile(true);
        m_shuttingDown = true;
        if (Player.m_localPlayer != null) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        Destroy(gameObject);
        instance = null;
        if (changeToStartScene && FejdStartup.instance != null) FejdStartup.instance.m_mainMenu.SetActive(true);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>The world's ground comes up with it: a wide terrain slab whose top is at height 0.</summary>
    public void Awake()
    {
        instance = this;
        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.SetParent(transform, false);
        var box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(4000f, 10f, 4000f);
        box.center = new Vector3(0f, -5f, 0f);
    }

    /// <summary>The ground is flat at height 0.</summary>
    public float GetSolidHeight(Vector3 p) => 0f;
}

public class Heightmap
{
    public enum Biome { Meadows = 1 }
}

public class Container : MonoBehaviour { }

// World objects the plug-in only names, as types or as patch targets.
public class StaticTarget : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class LevelEffects : MonoBehaviour { }
public class SmokeSpawner : MonoBehaviour { }

// Things that take hits: health lowered by each hit's total, removed at zero. Each declares its own Damage.
public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => StructureHit.Apply(this, ref m_health, hit);
}
public class TreeBase : MonoBehaviour
{
    public float m_health = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => StructureHit.Apply(this, ref m_health, hit);
}
public class TreeLog : MonoBehaviour
{
    public float m_health = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => StructureHit.Apply(this, ref m_health, hit);
}
public class MineRock : MonoBehaviour
{
    public float m_health = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => StructureHit.Apply(this, ref m_health, hit);
}
public class MineRock5 : MonoBehaviour
{
    public float m_health = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => StructureHit.Apply(this, ref m_health, hit);
}

internal static class StructureHit
{
    internal static void Apply(Component target, ref float health, HitData hit)
    {
        health -= hit.GetTotalDamage();
        if (health <= 0f) ZNetScene.instance.Destroy(target.gameObject);
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_fuel;

    public bool IsBurning() => m_fuel > 0f;
}

public class SpawnSystem : MonoBehaviour
{
    /// <summary>Spawns nothing: creatures come from the host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawning() { }
}

public class CreatureSpawner : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawner() { }
}

public class RandEventSystem : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartRandomEvent() => false;
}
