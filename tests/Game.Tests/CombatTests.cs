using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;
using static Host;
using GDict = Godot.Collections.Dictionary;

/// <summary>Combat, death and the next run, music and sound, played in the running game; then the rules they rest on.</summary>
public class CombatTests : NoErrorsLogged
{
    private const string Sub = "HBoxContainer/GameView/SubViewport/";

    private static T Part<T>(Host h, string name) where T : Node => h.Main.GetNode<T>(Sub + name);

    /// <summary>Clicks the tile on the screen, after picking the module in the build menu if one is named.</summary>
    private static void Build(Host h, int x, int y, string module = null)
    {
        if (module != null)
            h.Click(Find<Button>(h.Main.GetNode("HBoxContainer/BuildMenu"), b => (string)b.GetMeta("module_type", "") == module));
        h.ClickAt(h.TileAt(x, y));
    }

    private static GDict Tile(Host h, int x, int y) => (GDict)Part<ShipGrid>(h, "ShipGrid").Grid[new Vector2I(x, y)];

    private static void Press(Node root, string text)
    {
        var b = Find<Button>(root, x => x.Text == text);
        Assert.True(b.IsVisibleInTree(), text);
        b.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>Every enemy the spawner announces from now on, as CombatManager registers them.</summary>
    private static List<Enemy> Spawned(Host h)
    {
        var list = new List<Enemy>();
        Part<EnemySpawner>(h, "EnemySpawner").EnemySpawned += e => list.Add((Enemy)e);
        return list;
    }

    /// <summary>The sound files the SoundManager's players are playing now.</summary>
    private static IEnumerable<string> Sounding(Host h) =>
        h.Get<SoundManager>("SoundManager").GetChildren().OfType<AudioStreamPlayer>().Where(p => p.Playing && p.Stream != null).Select(p => p.Stream.ResourcePath.GetFile().GetBaseName());

    [Fact]
    public void Combat_PlacedWeaponsDestroyEnemiesForScrap_TheShieldTakesHits_TheTractorBringsInAsteroids()
    {
        using var h = Play();
        var gs = h.State;
        Build(h, 1, -1);
        Build(h, 1, -1, "weapon");
        Build(h, -1, -1, "shield");
        Build(h, 0, 1, "tractor");
        Assert.Equal(("weapon", "shield", "tractor"), ((string)Tile(h, 1, -1)["module"], (string)Tile(h, -1, -1)["module"], (string)Tile(h, 0, 1)["module"]));
        Assert.Equal(1, gs.ShieldCount);

        var enemies = Spawned(h);
        int reward = 0, shieldHits = 0, asteroidScrap = 0;
        Part<EnemySpawner>(h, "EnemySpawner").EnemySpawned += e => ((Enemy)e).Destroyed += (_, scrap) => reward += scrap;
        gs.ShieldHit += _ => shieldHits++;
        var combat = Part<CombatManager>(h, "CombatManager");
        var hooked = new HashSet<Asteroid>();
        void Step()
        {
            h.Step();
            foreach (var a in combat.Asteroids.Where(hooked.Add))
                a.Collected += v => asteroidScrap += v;
        }
        gs.Distance = 60; // asteroids come every few seconds from 50 ly
        int scrap = gs.Scrap;
        for (int f = 0; f < 30 * 60; f++) Step();
        Assert.True(enemies.Count(e => !GodotObject.IsInstanceValid(e)) >= 5 && reward > 0);
        Assert.True(shieldHits > 0 && gs.CurrentHp > 0);

        // An asteroid drifting past the idle tractor is pulled in and its scrap paid.
        for (int f = 0; f < 20 * 60 && (combat.Asteroids.Count == 0 || combat.Asteroids.Any(a => a.BeingPulled)); f++) Step();
        var rock = combat.Asteroids[0];
        rock.GlobalPosition = Part<ShipGrid>(h, "ShipGrid").ToGlobal(new Vector2(24, 74)) + new Vector2(60, 0);
        int value = rock.ScrapValue, before = asteroidScrap;
        for (int f = 0; f < 4 * 60; f++) Step();
        Assert.False(GodotObject.IsInstanceValid(rock));
        Assert.True(asteroidScrap - before >= value);
        Assert.Equal(scrap + reward + asteroidScrap, gs.Scrap);
    }

    private static Dictionary<string, int> Levels(GameState gs) => gs.PrestigeUpgrades.Keys.Select(k => (string)k).ToDictionary(k => k, gs.GetPrestigeLevel);

    /// <summary>Clicks the shop's first tile and checks that exactly one prestige level rose, its price was paid and the level saved.</summary>
    private static string BuyFirstTile(Host h, Node overlay)
    {
        var before = Levels(h.State);
        var prices = before.Keys.ToDictionary(k => k, h.State.GetPrestigeCost);
        int pp = h.State.PrestigePoints;
        h.Click(All(overlay).OfType<Control>().First(c => c.HasMeta("grid_idx") && c.IsVisibleInTree()));
        string key = Assert.Single(before.Keys, k => h.State.GetPrestigeLevel(k) != before[k]);
        Assert.Equal((before[key] + 1, pp - prices[key]), (h.State.GetPrestigeLevel(key), h.State.PrestigePoints));
        Assert.Equal(before[key] + 1, Saved(h, "prestige_upgrades").GetProperty(key).GetInt32());
        return key;
    }

    [Fact]
    public void Death_InCombatEndsTheRun_TheShopSellsByClick_ContinueStartsTheNextRun_WhichFightsOnWithThePrestigeKept()
    {
        using var h = Play();
        var gs = h.State;
        var music = h.Get<MusicManager>("MusicManager").GetChild<AudioStreamPlayer>(0);
        int startMaxHp = gs.MaxHp;
        gs.ResearchPoints = 100;
        Assert.True(gs.BuyUpgrade("damage"));
        gs.Distance = 5000;
        for (int f = 0; f < 5 * 60 * 60 && !gs.IsDead; f++) h.Step();
        Assert.True(gs.IsDead);
        var oldMain = h.Main;
        var overlay = oldMain.GetNode<GameOverOverlay>("OverlayLayer/GameOverOverlay");
        Assert.True(overlay.Visible && music.StreamPaused && Find<Label>(overlay, l => l.Text == "HULL BREACH").IsVisibleInTree());
        Assert.Equal(Node.ProcessModeEnum.Disabled, oldMain.FindChild("SubViewport", true, false).ProcessMode);
        int pp = gs.PrestigePoints;
        Assert.True(pp >= 50);

        h.Step(200); // the freeze and the explosion, then the stats with OK
        h.Click(Find<Button>(overlay, b => b.Text == "OK"));
        Assert.True(Find<Label>(overlay, l => l.Text == "PRESTIGE SHOP").IsVisibleInTree());
        string key = BuyFirstTile(h, overlay);
        int cost = pp - gs.PrestigePoints;
        h.Click(Find<Button>(overlay, b => b.Text == "CONTINUE  [ESC]"));
        h.Step();
        Assert.NotSame(oldMain, h.Main);
        Assert.False(GodotObject.IsInstanceValid(oldMain) || gs.IsDead || music.StreamPaused);
        // Prestige is kept, the run (research upgrades, scrap, distance, hull) starts again, with the bought hull bonus.
        Assert.Equal((1, pp - cost, 1, 0), (gs.TotalPrestiges, gs.PrestigePoints, gs.GetPrestigeLevel(key), gs.GetUpgradeLevel("damage")));
        Assert.Equal((100, startMaxHp + gs.GetPrestigeHullBonus(), gs.MaxHp), (gs.Scrap, gs.MaxHp, gs.CurrentHp));
        Assert.True(gs.Distance < 1);

        // The new scene's weapons fight: its CombatManager was set up again.
        var enemies = Spawned(h);
        h.Step(30 * 60);
        Assert.Contains(enemies, e => !GodotObject.IsInstanceValid(e));
        Assert.True(gs.Scrap > 100 && !gs.IsDead);
    }

    [Fact]
    public void MusicAndSound_TheFirstTrackPlays_EachFinishedTrackGivesTheNext_GameEventsPlayTheirEffects()
    {
        using var h = Play();
        var music = h.Get<MusicManager>("MusicManager");
        Assert.Equal("Void Drift", music.GetCurrentTrackName());
        Assert.True(music.IsPlaying());
        var player = music.GetChild<AudioStreamPlayer>(0);
        music.Pause(); // during the fade-in, which goes on after the resume
        music.Resume();
        float db = player.VolumeDb;
        h.Step();
        Assert.True(player.VolumeDb > db);
        var tracks = new List<string>();
        music.TrackChanged += tracks.Add;

        var heard = new HashSet<string>();
        Build(h, 1, -1);
        heard.UnionWith(Sounding(h));
        Build(h, 1, -1, "weapon");
        heard.UnionWith(Sounding(h));
        for (int f = 0; f < 15 * 60; f++)
        {
            h.Step();
            heard.UnionWith(Sounding(h));
        }
        // The placeholder tracks last half a second: the stand-in player emits finished and the shuffled playlist moves on.
        Assert.True(tracks.Count >= 20 && music.IsPlaying());
        Assert.Equal(tracks.Count, tracks.Distinct().Count());
        Assert.DoesNotContain("Void Drift", tracks);
        Assert.Subset(heard, new HashSet<string> { "ui_confirm", "place_module", "machinegun_fire" });
        Assert.Contains(heard, s => s.StartsWith("explosion_")); // hull hits on the enemies
    }

    [Fact]
    public void Enemy_ShieldTakesHitsByType_TheRestReachesTheHull_AndAKillPaysOnce()
    {
        using var h = Play();
        var gs = h.State;
        var e = EnemySpawner.EnemySceneRef.Instantiate<Enemy>();
        e.MaxHp = e.CurrentHp = 20;
        e.MaxShield = e.CurrentShield = 10;
        e.Position = new Vector2(1400, 100);
        int paid = 0;
        e.Destroyed += (_, scrap) => paid += scrap;
        Part<EnemySpawner>(h, "EnemySpawner").AddChild(e);
        e.TakeDamage(10, "energy"); // no effect on shields, so nothing gets through
        e.TakeDamage(3, "laser"); // x2 on the shield
        Assert.Equal((4f, 20f), (e.CurrentShield, e.CurrentHp));
        e.TakeDamage(4, "laser"); // 2 of the 4 break the shield, the other 2 reach the hull at x0.05
        Assert.Equal(0f, e.CurrentShield);
        Assert.Equal(19.9f, e.CurrentHp, 3);
        e.TakeDamage(100, "ion"); // x0 on the hull
        Assert.Equal(19.9f, e.CurrentHp, 3);
        int scrap = gs.Scrap;
        e.TakeDamage(10, "energy"); // x2: dead
        e.TakeDamage(10, "kinetic"); // a second hit in the same frame pays nothing more
        int reward = (int)(Mathf.Sqrt(20) * 4.5f);
        Assert.Equal((reward, scrap + reward), (paid, gs.Scrap));
        h.Step();
        Assert.False(GodotObject.IsInstanceValid(e));
    }

    /// <summary>An enemy added and announced by the spawner, as its waves are, in the given attack-run state.</summary>
    private static Enemy Enlist(Host h, Vector2 at, string state)
    {
        var e = EnemySpawner.EnemySceneRef.Instantiate<Enemy>();
        e.Position = at;
        e.State = state;
        e.MaxHp = e.CurrentHp = 1e6f;
        var spawner = Part<EnemySpawner>(h, "EnemySpawner");
        spawner.AddChild(e);
        spawner.EmitSignal(EnemySpawner.SignalName.EnemySpawned, e);
        return e;
    }

    [Fact]
    public void EnemyRuns_ASlowFieldSlowsThoseInRange_AndABreakAwayAtTheScreenEdgeEndsInARegroup()
    {
        using var h = Play();
        var gs = h.State;
        gs.PrestigePoints = 1;
        Assert.True(gs.UnlockModulePrestige("slow_field"));
        h.Step(); // the build menu adds its button
        Build(h, 0, 1, "slow_field");
        var grid = Part<ShipGrid>(h, "ShipGrid");
        var slowed = Enlist(h, grid.ToGlobal(new Vector2(24, 74)) + new Vector2(60, 0), "attack_run");
        slowed.RunDirection = new Vector2(0, 1);
        h.Step(3); // the combat manager's target grid picks it up
        float y = slowed.GlobalPosition.Y;
        h.Step();
        Assert.Equal(slowed.Speed * slowed.RunSpeedMult * 0.6f / 60f, slowed.GlobalPosition.Y - y, 3); // tier 1 takes 40% off

        // Near the top edge the break heads outward, past the 50 px line the enemies keep below.
        var top = Enlist(h, new Vector2(grid.GlobalPosition.X + 300, 60), "attack_run");
        top.RunDirection = new Vector2(0, -1);
        top.DiveTimer = top.RunDurationMax;
        for (int f = 0; f < 10 * 60 && top.State != "regroup"; f++) h.Step();
        Assert.Equal("regroup", top.State);
    }

    [Fact]
    public void Spawner_BelowDistance100OnlyMiniSwarmerGroups_FromDistance200EveryEnemyHasAFullShield()
    {
        using var h = Play();
        var gs = h.State;
        var spawned = Spawned(h);
        gs.Distance = 50;
        h.Step(20 * 60);
        Assert.True(spawned.Count >= 6);
        Assert.All(spawned, e => Assert.Equal((2, 0f), (e.Behavior, e.MaxShield)));

        spawned.Clear();
        gs.Distance = 250;
        h.Step(20 * 60);
        Assert.True(spawned.Count >= 2);
        Assert.All(spawned, e => Assert.True(e.MaxShield == e.MaxHp && e.ShieldRegen > 0));
    }

    [Fact]
    public void Boss_SpawnsOnceWhereTheSectorEnds_HoldsTheDistance_AndItsDefeatOpensTheChoiceOfTheNextSector()
    {
        using var h = Play();
        var gs = h.State;
        var bosses = new List<Enemy>();
        Part<EnemySpawner>(h, "EnemySpawner").EnemySpawned += e => { if (((Enemy)e).IsBoss) bosses.Add((Enemy)e); };
        gs.SectorDistance = GameState.SectorLength - 0.5f;
        for (int f = 0; f < 10 * 60 && bosses.Count == 0; f++)
        {
            Assert.False(gs.BossActive);
            h.Step();
        }
        Assert.True(gs.BossActive && gs.SectorDistance >= GameState.SectorLength);
        float distance = gs.Distance;
        h.Step(120);
        Assert.Equal((1, distance), (bosses.Count, gs.Distance));
        var stats = h.Main.GetNode("HBoxContainer/StatsPanel");
        Assert.True(Find<Label>(stats, l => l.Text == "BOSS FIGHT!").IsVisibleInTree());

        var boss = bosses[0];
        Assert.True(boss.IsInsideTree() && boss.CurrentShield > 0);
        boss.TakeDamage(1e6f, "ion");
        boss.TakeDamage(1e6f, "kinetic");
        h.Step(60);
        Assert.Equal((false, true, 1), (gs.BossActive, gs.BossDefeated, bosses.Count));
        Press(stats, "Sec 2-B");
        h.Step();
        Assert.Equal((2, "right", false, 2f), (gs.CurrentSector, gs.SectorPath[0], gs.BossDefeated, gs.GetSectorDifficultyMult()));
        Assert.True(gs.SectorDistance < 1);
    }

    [Fact]
    public void HullHits_TakeTheModuleThenTheTile_ShipHpFollowsTheTiles_AndClicksRepairThemForScrap()
    {
        using var h = Play(); // enemies are still far off in the first seconds
        var gs = h.State;
        var grid = Part<ShipGrid>(h, "ShipGrid");
        int ShipHp()
        {
            var tiles = grid.Grid.Values.Select(v => (GDict)v).Where(t => t.ContainsKey("hp") && (string)t["state"] != "destroyed").ToList();
            return (int)((float)tiles.Sum(t => (int)t["hp"]) / tiles.Sum(t => (int)t["max_hp"]) * gs.MaxHp);
        }
        var gun = new Vector2I(2, 0);
        float dps = gs.Dps;
        grid.DamageTile(gun, 10.9f, "kinetic"); // whole points only
        Assert.Equal((25, "occupied"), ((int)Tile(h, 2, 0)["hp"], (string)Tile(h, 2, 0)["state"]));
        Assert.Equal(ShipHp(), gs.CurrentHp);

        grid.DamageTile(gun, 100f, "kinetic");
        Assert.Equal(("damaged", "", "machinegun"), ((string)Tile(h, 2, 0)["state"], (string)Tile(h, 2, 0)["module"], (string)Tile(h, 2, 0)["destroyed_module"]));
        Assert.Empty(grid.GetModulesOfType("machinegun"));
        Assert.True(gs.Dps < dps); // the lost gun no longer counts
        Assert.Equal(ShipHp(), gs.CurrentHp);

        gs.Scrap = 500;
        int cost = Math.Max(gs.GetModuleCost("machinegun") / 2, 5);
        Build(h, 2, 0); // a click repairs the damaged tile, without its module
        Assert.Equal(("unlocked", 20, 500 - cost), ((string)Tile(h, 2, 0)["state"], (int)Tile(h, 2, 0)["hp"], gs.Scrap));

        int tiles = gs.ActiveTileCount, scrap = gs.Scrap;
        grid.DamageTile(gun, 25f, "kinetic");
        Assert.Equal(("destroyed", tiles - 1), ((string)Tile(h, 2, 0)["state"], gs.ActiveTileCount));
        Assert.Equal(ShipHp(), gs.CurrentHp);
        cost = gs.GetTileCost();
        Build(h, 2, 0); // restoring a destroyed tile costs a tile unlock
        Assert.Equal(("unlocked", scrap - cost), ((string)Tile(h, 2, 0)["state"], gs.Scrap));

        // Losing one part of a broadside battery takes all three parts (10 dps each) offline.
        gs.PrestigePoints = 3;
        Assert.True(gs.UnlockModulePrestige("broadside_battery"));
        Build(h, 1, -1);
        Build(h, -1, -1, "broadside_battery");
        dps = gs.Dps;
        grid.DamageTile(new Vector2I(0, -1), 100f, "kinetic");
        Assert.Equal(dps - 30f, gs.Dps, 3);
    }

    [Fact]
    public void Shield_ABreakKeepsItDownFiveSeconds_ThenItComesBackAndRegenerates()
    {
        using var h = Play();
        var gs = h.State;
        Build(h, -1, -1, "shield");
        h.Step(60);
        Assert.True(gs.CurrentShield > 0);
        gs.TakeDamage(gs.CurrentShield / 0.5f, "kinetic"); // exactly what the shield holds, nothing left for the hull
        Assert.Equal((0f, true), (gs.CurrentShield, gs.ShieldDown));
        Assert.Contains("shield_down", Sounding(h));
        h.Step(290);
        Assert.Equal((0f, true), (gs.CurrentShield, gs.ShieldDown));
        for (int f = 0; f < 20 && gs.ShieldDown; f++) h.Step();
        Assert.False(gs.ShieldDown);
        Assert.Contains("shield_up", Sounding(h));
        float hits = 0;
        gs.ShieldHit += a => hits += a;
        h.Step(120); // 1.5 a second from one module, less what the enemies shoot off
        Assert.Equal(3f, gs.CurrentShield + hits, 2);
    }

    [Fact]
    public void Sfx_ASoundWithinItsCooldownIsDropped_AndAFullPoolGivesWayOnlyToAHigherPriority()
    {
        using var h = new Host(game: false);
        var sm = h.Get<SoundManager>("SoundManager");
        int Count(string name) => Sounding(h).Count(s => s == name);
        sm.PlayMachinegunFire();
        sm.PlayMachinegunFire();
        Assert.Equal(1, Count("machinegun_fire"));

        for (int i = 0; i < 30; i++) sm.PlayBoardingLaunch(); // low priority, no cooldown: fills the 24 players, then replaces the oldest low ones
        Assert.Equal(24, Count("player_fire"));
        sm.PlayUpgrade(); // critical: takes the oldest low sound's player
        Assert.Equal((23, 1), (Count("player_fire"), Count("ui_confirm")));
        for (int i = 0; i < 30; i++) sm.PlayUpgrade();
        Assert.Equal(24, Count("ui_confirm"));
        sm.PlayShieldDown(); // critical sounds are never cut off, so this one is dropped
        Assert.Equal(0, Count("shield_down"));
    }
}
