using Retheme.Core;
using Retheme.Plugin;
using Retheme.Plugin.Ui;
using UnityEngine;
using Xunit;

namespace Retheme.Tests;

/// <summary>The plug-in's static state and the stand-ins' world are process-wide: these tests run alone, one at a time.</summary>
[CollectionDefinition("plugin", DisableParallelization = true)]
public sealed class PluginCollection { }

/// <summary>
/// The plug-in's parts, run through its own classes, patches and commands, with a local
/// player made on the stand-ins.
/// </summary>
[Collection("plugin")]
public sealed class PluginJobTests : IDisposable
{
    private readonly TextWriter _stdout = System.Console.Out;
    private readonly StringWriter _out = new();
    private readonly List<GameObject> _made = new();
    private readonly Player _player;

    static PluginJobTests() => LoadPlugin();

    /// <summary>
    /// Loaded once, as BepInEx does: Awake binds the config, registers the commands and applies the patches.
    /// Its config stays in a folder of its own, which no test deletes.
    /// </summary>
    internal static void LoadPlugin()
    {
        if (RethemePlugin.Instance is not null) return;
        var cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("retheme-plugin-").FullName);
        try { new GameObject("BepInEx_Manager").AddComponent<RethemePlugin>(); }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    public PluginJobTests()
    {
        if (Console.instance == null) Make("Console").AddComponent<Console>();
        // The plug-in's own reset: a fresh level 1 Mage.
        Console.instance!.TryRunCommand("retheme_reset", skipAllowedCheck: true);
        _player = Make("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        _player.m_health = 100f;
        Player.m_localPlayer = _player;
        System.Console.SetOut(_out);
    }

    public void Dispose()
    {
        System.Console.SetOut(_stdout);
        Player.m_localPlayer = null!;
        foreach (var go in _made) UnityEngine.Object.DestroyImmediate(go);
    }

    private GameObject Make(string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        _made.Add(go);
        return go;
    }

    /// <summary>A character of the class at the level with the picks made, as the plug-in's state.</summary>
    private static CharacterState Use(string cls, int level, params (int tier, string pick)[] picks)
    {
        var s = CoreProgressionTests.At(cls, level);
        foreach (var (tier, pick) in picks) Assert.True(s.SelectTalent(tier, pick, true).Ok);
        return RethemePlugin.State = s;
    }

    private string Shown => _out.ToString();

    /// <summary>One frame with the key pressed: the plug-in's Update reads it.</summary>
    private static void Press(KeyCode key)
    {
        HostLoop.SetKey(key, true);
        HostLoop.Tick(1f / 30f);
        HostLoop.SetKey(key, false);
    }

    [Fact]
    public void MageUltimateWithoutEnoughEitrReportsTheEitrMessageAndStartsNoCooldown()
    {
        var s = Use("mage", 50, (50, "cataclysm"));
        _player.m_maxEitr = 100f;
        MageUltimate.Cast(_player);
        Assert.Contains("Not enough Eitr", Shown);
        Assert.Equal(0, s.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow));
    }

    [Fact]
    public void KillByThePlayerWithRestedXpBankedGrantsTheBonusAndSpendsThePool()
    {
        var s = Use("mage", 5);
        var now = DateTimeOffset.UtcNow;
        s.StampLogout(now.AddHours(-10));
        s.ApplyOfflineAccrual(now);
        int pool = s.RestedPool, xp = s.ActiveState!.ClassXp;
        var boar = Make("Boar", typeof(ZNetView), typeof(Character)).GetComponent<Character>();
        boar.m_health = 100f;
        var hit = new HitData();
        hit.m_damage.m_damage = 500f;
        hit.SetAttacker(_player);
        boar.Damage(hit);
        HostLoop.Tick(1f / 30f);   // the boar at zero health dies in its next update
        // 100 health at the kill multiplier 1.3 is 130 XP; rested doubles it out of the pool.
        Assert.Equal((false, 130), KillCredit.LastAward);
        Assert.Equal(pool - 130, s.RestedPool);
        Assert.Equal(xp + 260, s.ActiveState.ClassXp);
    }

    [Fact]
    public void HuntsEndRefusalsOnCooldownAndWithoutArrowsShowTheirOwnWording()
    {
        var s = Use("ranger", 50, (50, "pack_attack"));
        _player.m_maxEitr = _player.m_eitr = 1000f;
        _player.EquipItem(new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Bow, m_skillType = Skills.SkillType.Bows } });
        // The camera at the origin looks along +z at a creature 10 m away.
        Make("Camera").AddComponent<GameCamera>();
        var prey = Make("Neck", typeof(ZNetView), typeof(CapsuleCollider), typeof(Character));
        prey.layer = LayerMask.NameToLayer("character");
        prey.transform.position = new Vector3(0f, 0f, 10f);

        s.TryStartUltimateCooldown(60, DateTimeOffset.UtcNow);
        HuntsEnd.Cast(_player);
        Assert.Contains("Hunt's End: on cooldown (", Shown);
        s.ResetUltimateCooldown();
        HuntsEnd.Cast(_player);
        Assert.Contains("Hunt's End: not enough arrows", Shown);
        Assert.Equal(0, s.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow));
    }

    [Fact]
    public void NecromancerUltimateOnCooldownShowsItsMessage()
    {
        var s = Use("necromancer", 50, (50, "lich_form"));
        s.TryStartUltimateCooldown(60, DateTimeOffset.UtcNow);
        NecromancerGame.CastUltimate(_player);
        Assert.Contains("Ultimate: on cooldown (", Shown);
        Assert.False(NecromancerGame.LichActive);
    }

    [Fact]
    public void HoldToRaiseWaitsOutTheRaiseIntervalSilently()
    {
        Use("necromancer", 5);
        NecromancerGame.OnLeft();
        Make("_NetScene").AddComponent<ZNetScene>();
        double now = NecromancerGame.Now;
        NecromancerGame.TapK(_player, now);
        _out.GetStringBuilder().Clear();
        // The hold's quiet raise inside the interval is refused as too soon and says nothing.
        Assert.False(NecromancerGame.TryRaiseOne(_player, NecromancerGame.Build, now, true, out var why));
        Assert.Equal(NecromancerFailure.RaiseTooSoon, why);
        Assert.DoesNotContain("Raise:", Shown);
        NecromancerGame.OnLeft();
    }

    [Fact]
    public void BerserkerFrenzyIsRefusedBelowTwentyFuryAndAHitTakenChargesIt()
    {
        Use("berserker", 1);
        BerserkerGame.Kit.Reset();
        Make("Chat").AddComponent<Chat>();
        // The bolt key casts Frenzy for the Berserker.
        Press(KeyCode.G);
        Assert.Contains("frenzy: not enough Fury", Shown);
        // A hit for 25% of max health gives 25 Fury.
        var hit = new HitData();
        hit.m_damage.m_damage = 25f;
        _player.Damage(hit);
        Assert.Equal(25, BerserkerGame.Meter.Value);
        Press(KeyCode.G);
        Assert.True(BerserkerGame.Kit.FrenzyActive(BerserkerGame.Now));
        Assert.Equal(0, BerserkerGame.Meter.Value);
    }

    [Fact]
    public void ChangingTheLevel50PickDuringItsCooldownIsRefusedWithItsOwnText()
    {
        var s = Use("mage", 50, (1, "caster"), (50, "cataclysm"));
        s.TryStartUltimateCooldown(60, DateTimeOffset.UtcNow);
        SpellbookDialog.ForceResting = true;
        try
        {
            SpellbookDialog.Open(Make("Inventory").AddComponent<InventoryGui>());
            SpellbookDialog.SelectTab(0);
            Assert.True(SpellbookDialog.Click("Lv 50") && SpellbookDialog.Click("Avatar") && SpellbookDialog.Click("Confirm Avatar"));
            Assert.True(SpellbookDialog.Has("Skill cannot be changed while on cooldown."));
            Assert.Equal("cataclysm", s.UltimatePick);
        }
        finally
        {
            SpellbookDialog.ForceResting = false;
            SpellbookDialog.Close();
        }
    }
}
