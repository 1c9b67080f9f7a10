/*
 * Spawns the combat visuals (floating text, explosion and shield bursts, debris chips), resolves
 * projectile hits and draws the manager's beams and overlays. Each spawner checks a shared counter
 * against its cap, raises the counter and lowers it again from the child's TreeExiting handler, so
 * the caps count nodes still in the tree. RebuildCollisionGrid fills the spatial grid that
 * GetTargetsInRange reads, so it must run before CheckCollisions in a frame. Enemy shots are
 * tested against drones, then the shield ellipse, then ship tiles; player shots against enemy
 * rockets, then nearby enemies. _Draw layers every effect in a fixed order, scaling line widths by
 * _zoomInv.
 */
using Godot;
using System.Collections.Generic;

public partial class CombatManager : Node2D
{
	private void SpawnPpPopup(Vector2 pos, int amount)
	{
		// Past the cap the popup is dropped, not queued, so at most _maxFloatingText texts exist
		// at once.
		if (_floatingTextCount >= _maxFloatingText)
			return;

		var ppPopup = new FloatingText();
		ppPopup.ZAsRelative = false;
		ppPopup.ZIndex = 14;
		ppPopup.Position = ToLocal(pos + new Vector2(0, -60));
		ppPopup.Text = $"+{amount} PP";
		ppPopup.FontColor = new Color("#e040fb");
		ppPopup.FontSize = 18;
		// Deferred so the child is added safely even when called mid-physics or mid-iteration; the
		// counter still rises at once, so later calls in the same frame see the cap.
		CallDeferred(Node.MethodName.AddChild, ppPopup);
		_floatingTextCount++;
		// The guard stops the handler touching this manager after it has been freed.
		ppPopup.TreeExiting += () => { if (GodotObject.IsInstanceValid(this)) _floatingTextCount--; };
	}

	private void SpawnFloatingText(Vector2 pos, string text)
	{
		if (_floatingTextCount >= _maxFloatingText)
			return;

		var floatText = new FloatingText();
		floatText.ZAsRelative = false;
		floatText.ZIndex = 14;
		floatText.Position = ToLocal(pos + new Vector2(0, -20));
		floatText.Text = text;
		CallDeferred(Node.MethodName.AddChild, floatText);
		_floatingTextCount++;
		floatText.TreeExiting += () => { if (GodotObject.IsInstanceValid(this)) _floatingTextCount--; };
	}

	/// <summary>
	/// Damage below 1 makes no number; fractional damage is truncated, so 12.9 shows as "-12".
	/// </summary>
	private void SpawnDamageNumber(Vector2 pos, float damage, bool hitShield = false)
	{
		if (damage < 1) return;
		if (_floatingTextCount >= _maxFloatingText)
			return;

		var dmgNum = new FloatingText();
		dmgNum.ZAsRelative = false;
		dmgNum.ZIndex = 14;
		// Random sideways jitter of up to 10 px keeps rapid hits from stacking on one spot.
		dmgNum.Position = ToLocal(pos + new Vector2(GD.RandRange(-10, 10), -15));
		dmgNum.Text = $"-{(int)damage}";
		dmgNum.FontColor = hitShield ? new Color("#4488ff") : new Color("#ff4444");
		dmgNum.FontSize = 11;
		CallDeferred(Node.MethodName.AddChild, dmgNum);
		_floatingTextCount++;
		dmgNum.TreeExiting += () => { if (GodotObject.IsInstanceValid(this)) _floatingTextCount--; };
	}

	private void SpawnFireEffect(Vector2 pos, float radius, bool rocket = false)
	{
		if (_activeEffectExplosionCount >= _maxEffectExplosions)
			return;

		// Impact and shield bursts share _activeEffectExplosionCount; death explosions have their
		// own budget.
		var explosion = ExplosionScene.Instantiate<Explosion>();
		explosion.ZAsRelative = false;
		explosion.ZIndex = 12;
		explosion.Position = ToLocal(pos);
		explosion.MaxRadius = radius;
		// Duration scales with radius and is clamped: radius 14 gives 0.28 s, radius 8 gives 0.16
		// s raised to 0.2, and radius 50 gives 1.0 capped at 0.8.
		explosion.Duration = Mathf.Clamp(radius * 0.02f, 0.2f, 0.8f);
		explosion.IsRocketExplosion = rocket;
		_activeEffectExplosionCount++;
		explosion.TreeExiting += () => { if (GodotObject.IsInstanceValid(this)) _activeEffectExplosionCount--; };
		CallDeferred(Node.MethodName.AddChild, explosion);
	}

	private void SpawnDeathExplosion(Vector2 pos, float radius, Texture2D enemyTex, float enemySize, Godot.Collections.Array enemyAlphaGrid = null)
	{
		// Cap global concurrent death explosions
		if (_activeDeathExplosionCount >= MaxDeathExplosions)
			return;

		var explosion = ExplosionScene.Instantiate<Explosion>();
		explosion.ZAsRelative = false;
		explosion.ZIndex = 12;
		explosion.Position = ToLocal(pos);
		explosion.MaxRadius = radius;
		// Longer range than impacts: radius 28 gives 0.56 s, and anything below 15 is held at 0.3
		// s.
		explosion.Duration = Mathf.Clamp(radius * 0.02f, 0.3f, 1.0f);
		// Without a texture the explosion plays without the enemy image; the alpha grid is only
		// passed along with a texture.
		if (enemyTex != null)
		{
			explosion.EnemyTexture = enemyTex;
			explosion.EnemyDrawSize = enemySize;
			if (enemyAlphaGrid != null)
			explosion.AlphaGrid = enemyAlphaGrid;
		}
		_activeDeathExplosionCount++;
		explosion.TreeExiting += () => { if (GodotObject.IsInstanceValid(this)) _activeDeathExplosionCount--; };
		CallDeferred(Node.MethodName.AddChild, explosion);
	}

	private void SpawnShieldEffect(Vector2 pos, float radius)
	{
		if (_activeEffectExplosionCount >= _maxEffectExplosions)
			return;

		var explosion = ExplosionScene.Instantiate<Explosion>();
		explosion.ZAsRelative = false;
		explosion.ZIndex = 12;
		explosion.Position = ToLocal(pos);
		explosion.MaxRadius = radius;
		explosion.ExplosionMode = Explosion.Mode.Shield;
		_activeEffectExplosionCount++;
		explosion.TreeExiting += () => { if (GodotObject.IsInstanceValid(this)) _activeEffectExplosionCount--; };
		CallDeferred(Node.MethodName.AddChild, explosion);
	}

	/// <summary>
	/// One death explosion followed by 2 to 5 smaller fire bursts; the follow-ups use
	/// SpawnFireEffect, so they count against the effect cap, not the death cap.
	/// </summary>
	private void StartChainExplosion(Vector2 pos, float radius, Texture2D enemyTex, float enemySize, Godot.Collections.Array enemyAlphaGrid = null)
	{
		SpawnDeathExplosion(pos, radius, enemyTex, enemySize, enemyAlphaGrid);
		int chainCount = GD.RandRange(2, 5);
		for (int i = 0; i < chainCount; i++)
		{
			// Bursts are spaced 0.1 s apart starting 0.1 s in, so the delays are 0.1, 0.2, 0.3…
			float delay = 0.1f + i * 0.1f;
			// Each burst lands within half the radius on each axis and is 30 to 60 percent of its
			// size: radius 28 gives offsets up to ±14 px and sub-radii of 8.4 to 16.8.
			var offset = new Vector2((float)GD.RandRange(-radius * 0.5f, radius * 0.5f), (float)GD.RandRange(-radius * 0.5f, radius * 0.5f));
			float subRadius = radius * (float)GD.RandRange(0.3, 0.6);
			var capturedPos = pos;
			var capturedOffset = offset;
			var capturedSubRadius = subRadius;
			// The true argument lets the timer run while the tree is paused; the validity check
			// covers the manager being freed before it fires.
			GetTree().CreateTimer(delay, true).Timeout += () =>
			{
				if (!GodotObject.IsInstanceValid(this))
					return;
				SpawnFireEffect(capturedPos + capturedOffset, capturedSubRadius);
			};
		}
	}

	private void SpawnHitDebris(Vector2 pos, Color enemyColor)
	{
		// Chips are plain dictionaries in _hitChips, not nodes, so no cap applies here.
		int chipCount = GD.RandRange(2, 5);
		for (int i = 0; i < chipCount; i++)
		{
			float angle = GD.Randf() * Mathf.Pi * 2f;
			float speed = (float)GD.RandRange(60.0, 150.0);
			float life = (float)GD.RandRange(0.3, 0.8);
			float size = (float)GD.RandRange(1.0, 2.5);
			var chipColor = enemyColor.Lightened((float)GD.RandRange(0.0, 0.3));
			// Lightened keeps the source alpha, so it is forced to 1; _Draw then fades it by life
			// over max_life.
			chipColor.A = 1f;
			// Subtracting GlobalPosition stores the position relative to this node, matching the
			// space _Draw uses; each chip starts 3 px out along its flight direction.
			_hitChips.Add(new Godot.Collections.Dictionary
			{
				{ "pos", pos + Vector2.FromAngle(angle) * 3f - GlobalPosition },
				{ "vel", Vector2.FromAngle(angle) * speed },
				{ "color", chipColor },
				{ "life", life },
				{ "max_life", life },
				{ "size", size }
			});
		}
	}

	private void SpawnShieldBreakSparks(Vector2 pos, float radius)
	{
		// Sparks are spread evenly around the circle with ±0.2 rad jitter, e.g. 8 sparks sit about
		// 0.785 rad apart; each uses the effect cap, so fewer may appear.
		int sparkCount = GD.RandRange(6, 11);
		for (int i = 0; i < sparkCount; i++)
		{
			float angle = (float)i / sparkCount * Mathf.Pi * 2f + (float)GD.RandRange(-0.2, 0.2);
			var sparkPos = pos + Vector2.FromAngle(angle) * radius;
			SpawnShieldEffect(sparkPos, 8);
		}
	}

	private void RebuildCollisionGrid()
	{
		// Both tables are rebuilt from scratch, so they only reflect enemies that were alive at
		// this call.
		_collisionGrid.Clear();
		_frameTargetCache.Clear();

		foreach (var child in Enemies)
		{
			if (!GodotObject.IsInstanceValid(child) || child.CurrentHp <= 0)
				continue;

			var pos = child.GlobalPosition;
			// The int cast truncates toward zero, so cell 0 spans both sides of the origin, e.g.
			// with a cell size of 100, x = 250 maps to 2 and x = -50 to 0.
			var cell = new Vector2I((int)(pos.X / CollisionCellSize), (int)(pos.Y / CollisionCellSize));

			if (!_collisionGrid.ContainsKey(cell))
				_collisionGrid[cell] = new Godot.Collections.Array();
			((Godot.Collections.Array)_collisionGrid[cell]).Add(child);

			// Cache per-frame data so projectile checks avoid re-reading live properties
			_frameTargetCache[child.GetInstanceId()] = new Godot.Collections.Dictionary
			{
				{ "pos", pos },
				{ "sc", (int)(child?.SizeClass ?? 0) },
				{ "hp", child.CurrentHp },
				{ "shield", child?.CurrentShield ?? 0f }
			};
		}
	}

	private List<Enemy> GetTargetsInRange(Vector2 pos, float maxRange)
	{
		var nearby = new List<Enemy>();
		// The extra +1 ring widens the scan past maxRange, e.g. a range of 64 with a 64 px cell
		// gives cellRange 2, a 5×5 block of cells.
		int cellRange = (int)Mathf.Ceil(maxRange / CollisionCellSize) + 1;
		var origin = new Vector2I((int)(pos.X / CollisionCellSize), (int)(pos.Y / CollisionCellSize));

		for (int dx = -cellRange; dx <= cellRange; dx++)
		{
			for (int dy = -cellRange; dy <= cellRange; dy++)
			{
				var cell = origin + new Vector2I(dx, dy);
				if (_collisionGrid.ContainsKey(cell))
				{
					foreach (GodotObject obj in (Godot.Collections.Array)_collisionGrid[cell])
					{
						var enemy = obj as Enemy;
						if (GodotObject.IsInstanceValid(enemy))
							nearby.Add(enemy);
					}
				}
			}
		}
		// The list is a coarse candidate set in cell scan order and may hold enemies beyond
		// maxRange; callers do the exact distance test.
		return nearby;
	}

	private Vector2 GetShieldRadii(Godot.Collections.Dictionary bounds)
	{
		// Starts at 1.3 times the ship's half-extents plus ShieldPadMin, e.g. radius_x 100 with a
		// pad of 10 gives 140.
		float rx = bounds["radius_x"].AsSingle() * 1.3f + ShieldPadMin;
		float ry = bounds["radius_y"].AsSingle() * 1.3f + ShieldPadMin;
		if (ShipGrid != null)
		{
			// Grows both radii by 5 percent per step until every active tile fits, at most
			// MaxShieldExpand steps: 140 becomes 147, then 154.35.
			for (int i = 0; !VerifyShieldCoverage(bounds, rx, ry) && i < MaxShieldExpand; i++)
			{
				rx *= 1.05f;
				ry *= 1.05f;
			}
		}
		return new Vector2(rx, ry);
	}

	private void UpdateShieldRadiiCache()
	{
		if (ShipGrid == null)
			return;
		var bounds = ShipGrid.GetShipBounds();
		_cachedShieldRadii = GetShieldRadii(bounds);
		_cachedShieldBoundsCenter = (Vector2)bounds["center"];
		// Clearing the flag means IsInsideShield reuses these radii until something else marks
		// them dirty again.
		_shieldRadiiDirty = false;
	}

	private bool VerifyShieldCoverage(Godot.Collections.Dictionary bounds, float rx, float ry)
	{
		var center = (Vector2)bounds["center"];
		var grid = ShipGrid.Grid;
		float ts = ShipGrid.CellSize;
		float tileSize = ts - ShipGrid.TileGap;
		float bobTime = ShipGrid.BobTime;
		float bobPeriod = ShipGrid.BobPeriod;
		float bobAmp = ShipGrid.BobAmplitude;
		// Tile positions include the ship's current bob offset, so coverage is tested only at this
		// moment's bob phase.
		float bobOffset = Mathf.Sin(bobTime * Mathf.Tau / bobPeriod) * bobAmp;
		foreach (Vector2I key in grid.Keys)
		{
			var tileData = (Godot.Collections.Dictionary)grid[key];
			string tileState = tileData["state"].ToString();
			// Only tiles in these three states must be covered; any other state is ignored.
			if (tileState == "unlocked" || tileState == "occupied" || tileState == "damaged")
			{
				var tileCenter = ShipGrid.GlobalPosition + new Vector2(key.X * ts + tileSize * 0.5f, key.Y * ts + tileSize * 0.5f + bobOffset);
				float dx = (tileCenter.X - center.X) / rx;
				float dy = (tileCenter.Y - center.Y) / ry;
				// Normalised ellipse test: a tile at (rx, 0) from the center scores exactly 1 and
				// still counts as inside.
				if (dx * dx + dy * dy > 1.0f)
					return false;
			}
		}
		return true;
	}

	private bool IsInsideShield(Vector2 projPos)
	{
		if (ShipGrid == null)
			return false;
		// Radii are rebuilt lazily on the first query after they go dirty, not every call.
		if (_shieldRadiiDirty)
			UpdateShieldRadiiCache();
		var boundsCenter = _cachedShieldBoundsCenter;
		var radii = _cachedShieldRadii;
		float dx = (projPos.X - boundsCenter.X) / radii.X;
		float dy = (projPos.Y - boundsCenter.Y) / radii.Y;
		return (dx * dx + dy * dy) <= 1.0f;
	}

	private void CheckCollisions()
	{
		var gs = GetNode<GameState>("/root/GameState");
		var sound = GetNode<SoundManager>("/root/SoundManager");

		// 28 squared is 784, the distance-squared threshold used for every tile test below.
		float tileHalfDiag = 28f; // conservative: fewer false positives, slight miss margin
		float tileHalfDiagSq = tileHalfDiag * tileHalfDiag;

		var tileCenters = new List<Vector2>();
		Vector2 shipOrigin = Vector2.Zero;
		if (ShipGrid != null)
		{
			if (ShipGrid.TileCentersDirty)
				ShipGrid.RebuildTileCenterCache();
			tileCenters = ShipGrid.CachedTileCenters;
			shipOrigin = ShipGrid.GlobalPosition;
		}

		Rect2 shipBounds = new Rect2();
		bool hasTiles = false;

		if (ShipGrid != null && tileCenters.Count > 0)
		{
			var firstCenter = shipOrigin + tileCenters[0];
			shipBounds = new Rect2(firstCenter, Vector2.Zero);
			foreach (var tc in tileCenters)
				shipBounds = shipBounds.Expand(shipOrigin + tc);
			// The box around all tile centers is grown by the tile radius so it contains every hit
			// the per-tile test can make.
			shipBounds = shipBounds.Grow(tileHalfDiag);
			hasTiles = true;
		}

		float maxEnemyReach = 64f;

		// Collision checks — iterate backwards
		for (int i = Projectiles.Count - 1; i >= 0; i--)
		{
			// Freed projectiles stay in the list here and are only skipped; QueueFree below does
			// not remove them.
			var proj = Projectiles[i];
			if (!GodotObject.IsInstanceValid(proj))
				continue;
			var projPos = proj.GlobalPosition;
			string projDamageType = proj.DamageType;

			if (proj.IsEnemyProjectile)
			{
				// Enemy → player: check drone hit first, then shield/tiles
				bool droneHit = false;
				foreach (var drone in ActiveDrones)
				{
					if ((bool)drone["alive"] && projPos.DistanceTo((Vector2)drone["pos"]) < DroneHitRadius)
					{
						// Drone hp lives in its dictionary; a kill clears its waypoints and adds
						// one to its group's build_queue when group_index is in range.
						drone["hp"] = (float)drone["hp"] - proj.Damage;
						if ((float)drone["hp"] <= 0)
						{
							drone["alive"] = false;
							drone["waypoints"] = new Godot.Collections.Array<Vector2>();
							int groupIdx = (int)drone["group_index"];
							if (groupIdx >= 0 && groupIdx < DroneGroups.Count)
								DroneGroups[groupIdx]["build_queue"] = (int)DroneGroups[groupIdx]["build_queue"] + 1;
							SpawnFireEffect((Vector2)drone["pos"], 8);
						}
						proj.HitTarget = true;
						proj.QueueFree();
						droneHit = true;
						// A projectile hits at most one drone and then skips the shield and tile
						// checks.
						break;
					}
				}
				if (droneHit)
					continue;

				// Shield direct hit
				if (gs.CurrentShield > 0 && !gs.ShieldDown && gs.ShieldCount > 0 && IsInsideShield(projPos))
				{
					// Shield hits route through GameState.TakeDamage with the damage type; tiles
					// are not touched.
					gs.TakeDamage(proj.Damage, projDamageType);
					SpawnShieldEffect(projPos, 14);
					SpawnDamageNumber(projPos, proj.Damage, true);
					sound.PlayShieldHit();
					proj.HitTarget = true;
					proj.QueueFree();
					continue;
				}

				// Skip tile check entirely if projectile is outside ship bounds
				if (ShipGrid == null || (hasTiles && !shipBounds.HasPoint(projPos)))
					continue;

				// Tile check — tight bounding-box pre-filter + distance_squared
				foreach (var tileCenter in tileCenters)
				{
					var tileWorldPos = shipOrigin + tileCenter;
					// Only tiles whose center is under 28 px away count as struck.
					if (projPos.DistanceSquaredTo(tileWorldPos) >= tileHalfDiagSq)
						continue;

					// Damage goes to the nearest active tile, which may differ from the matched
					// one; the (-999, -999) sentinel means none, so the hull takes it through
					// GameState instead.
					var nearestCoord = ShipGrid.GetNearestActiveTile(projPos);
					if (nearestCoord != new Vector2I(-999, -999))
						ShipGrid.DamageTile(nearestCoord, proj.Damage, projDamageType);
					else
						gs.TakeDamage(proj.Damage, projDamageType);
					SpawnFireEffect(projPos, 14);
					SpawnDamageNumber(projPos, proj.Damage);
					sound.PlayHullHit();
					proj.HitTarget = true;
					proj.QueueFree();
					// Only the first matching tile is handled per projectile.
					break;
				}
			}
			else
			{
				// Player → enemy: dart vs rocket collision first
				if (proj.IsMachinegun)
				{
					bool dartHit = false;
					const float hitRadiusSq = RocketHitRadius * RocketHitRadius; // 64 squared distance
					foreach (var enemyRocket in EnemyRockets)
					{
						if (!GodotObject.IsInstanceValid(enemyRocket))
							continue;
						if (projPos.DistanceSquaredTo(enemyRocket.GlobalPosition) < hitRadiusSq)
						{
							enemyRocket.HitTarget = true;
							SpawnFireEffect(enemyRocket.GlobalPosition, 10, rocket: true);
							enemyRocket.QueueFree();
							proj.HitTarget = true;
							proj.QueueFree();
							dartHit = true;
							break;
						}
					}
					if (dartHit)
						continue;
				}

				// The first enemy in cell scan order whose Size circle contains the projectile
				// takes the hit, then the loop stops.
				foreach (var enemy in GetTargetsInRange(projPos, maxEnemyReach))
				{
					if (!GodotObject.IsInstanceValid(enemy))
						continue;
					float hitRadius = enemy.Size;
					float hitRadiusSq = hitRadius * hitRadius;
					if (projPos.DistanceSquaredTo(enemy.GlobalPosition) < hitRadiusSq)
					{
						// Captured before damage, so an enemy whose shield absorbs this hit still
						// shows shield effects.
						bool hadShield = enemy.CurrentShield > 0;
						enemy.TakeDamage(proj.Damage, projDamageType);
						bool killed = enemy.CurrentHp <= 0;
						// Effect size by case: a kill 28, otherwise rocket 22, machine gun 6,
						// anything else 14.
						float effectRadius = killed ? 28f : (proj.IsRocket ? 22f : (proj.IsMachinegun ? 6f : 14f));
						// Shield wins over kill, so killing a shielded enemy plays the shield
						// burst and no chain explosion.
						if (hadShield)
						{
							SpawnShieldEffect(projPos, effectRadius * 0.8f);
							sound.PlayShieldHit();
						}
						else if (killed)
						{
							StartChainExplosion(projPos, effectRadius, enemy.SpriteTexture, enemy.Size * 2.5f, enemy.AlphaGrid);
							sound.PlayHullHit();
						}
						else
						{
							SpawnFireEffect(projPos, effectRadius);
							SpawnHitDebris(projPos, enemy.EnemyColor);
							sound.PlayHullHit();
							enemy.AddBurnMark(projPos);
						}
						SpawnDamageNumber(projPos, proj.Damage, hadShield);
						if (killed && proj.IsRocket)
							SpawnFireEffect(projPos + new Vector2(10, 5), 30f, true);
						proj.HitTarget = true;
						proj.QueueFree();
						break;
					}
				}
			}
		}
	}

	public override void _Draw()
	{
		var profiler = GetNode<Profiler>("/root/Profiler");
		long drawStart = (long)Time.GetTicksUsec();
		profiler.Begin("cm_draw_total", "CombatMgr draw", "Draw");
		float zoom = GameCamera != null ? GameCamera.Zoom.X : 1f;
		const float minWidthZoom = 0.1f;
		// Line widths are divided by zoom to keep their on-screen thickness: zoom 0.5 gives 2, and
		// zooms under 0.1 are held at 0.1, so widths grow at most tenfold.
		_zoomInv = 1f / Mathf.Max(zoom, minWidthZoom);

		// Later draws paint over earlier ones, so this sequence sets the layering, with hit chips
		// on top.
		profiler.Begin("cm_draw_tractor", "Draw tractor", "Draw");
		DrawTractorBeams();
		profiler.End("cm_draw_tractor");

		profiler.Begin("cm_draw_weapons", "Draw weapon beams", "Draw");
		DrawWeaponBeams();
		profiler.End("cm_draw_weapons");

		profiler.Begin("cm_draw_chain", "Draw chain lightning", "Draw");
		DrawChainLightning();
		profiler.End("cm_draw_chain");

		profiler.Begin("cm_draw_poison", "Draw poison clouds", "Draw");
		DrawPoisonClouds();
		profiler.End("cm_draw_poison");

		profiler.Begin("cm_draw_slow", "Draw slow fields", "Draw");
		DrawSlowFields();
		profiler.End("cm_draw_slow");

		profiler.Begin("cm_draw_stasis", "Draw stasis beam", "Draw");
		DrawStasisBeam();
		profiler.End("cm_draw_stasis");

		profiler.Begin("cm_draw_drones", "Draw drones", "Draw");
		DrawDrones();
		profiler.End("cm_draw_drones");

		profiler.Begin("cm_draw_repair", "Draw repair beams", "Draw");
		DrawRepairBeamsVisual();
		profiler.End("cm_draw_repair");

		profiler.Begin("cm_draw_boarding", "Draw boarding pods", "Draw");
		DrawBoardingPods();
		profiler.End("cm_draw_boarding");

		profiler.Begin("cm_draw_shield", "Draw shield bubble", "Draw");
		DrawShieldBubble();
		profiler.End("cm_draw_shield");

		profiler.Begin("cm_draw_pd", "Draw point defense", "Draw");
		DrawPointDefenseLines();
		profiler.End("cm_draw_pd");

		// Player hit chips
		foreach (var chip in _hitChips)
		{
			float lifeFrac = (float)chip["life"] / (float)chip["max_life"];
			var chipColor = (Color)chip["color"];
			// A chip at half its life draws at 50 percent opacity.
			chipColor.A = Mathf.Clamp(lifeFrac, 0f, 1f);
			DrawCircle((Vector2)chip["pos"], (float)chip["size"], chipColor);
		}

		profiler.End("cm_draw_total");
		// Total draw time in microseconds, stored alongside the profiler sections.
		PerfTimings["draw"] = (long)Time.GetTicksUsec() - drawStart;
	}

	private void DrawFocusTargetIndicator()
	{
		if (GetNode<GameState>("/root/GameState").IsDead) return;
		if (GameOverOverlay != null && GameOverOverlay.Visible) return;
		if (FocusTarget == null || !GodotObject.IsInstanceValid(FocusTarget) || FocusOverlay == null)
			return;
		var overlay = FocusOverlay;
		// Drawn onto FocusOverlay, so positions are made relative to that node, not this one.
		var localPos = FocusTarget.GlobalPosition - overlay.GlobalPosition;
		float effectiveSize = FocusTarget.Size;
		effectiveSize += 24f;
		string label = "TARGET";
		// Pulse swings between 0.5 and 1.0, driving the alpha of every part of the marker.
		float pulse = Mathf.Sin(FocusPulseTime * 3f) * 0.25f + 0.75f;
		float rot = FocusPulseTime * 0.8f;
		float cornerLen = 16f;
		float cornerWidth = 3f;
		var col = new Color(1, 0.1f, 0.1f, pulse);

		// Rotating corner brackets
		var corners = new[]
		{
			new Vector2(-1, -1), new Vector2(1, -1),
			new Vector2(1, 1), new Vector2(-1, 1)
		};
		foreach (var corner in corners)
		{
			// Each bracket sits at a corner of a square of half-side effectiveSize rotated by rot,
			// with two 16 px arms pointing back along that corner's x and y axes.
			var basePos = localPos + (corner * effectiveSize).Rotated(rot);
			var dx = new Vector2(corner.X, 0).Rotated(rot) * cornerLen;
			var dy = new Vector2(0, corner.Y).Rotated(rot) * cornerLen;
			overlay.DrawLine(basePos, basePos + dx, col, cornerWidth);
			overlay.DrawLine(basePos, basePos + dy, col, cornerWidth);
		}

		// Filled ring around target
		float ringAlpha = pulse * 0.15f;
		overlay.DrawCircle(localPos, effectiveSize * 0.9f, new Color(1, 0.05f, 0.05f, ringAlpha));

		// Small rotating sub-arcs
		float subRadius = effectiveSize * 0.5f;
		var subCol = new Color(1, 0.2f, 0.2f, pulse * 0.5f);
		for (int i = 0; i < 4; i++)
		{
			// Four spokes from 0.3 to 0.5 of the size, 90° apart, turning twice as fast as the
			// brackets.
			float a1 = rot * 2f + i * Mathf.Pi * 0.5f;
			var p1 = localPos + Vector2.FromAngle(a1) * (effectiveSize * 0.3f);
			var p2 = localPos + Vector2.FromAngle(a1) * subRadius;
			overlay.DrawLine(p1, p2, subCol, 1.5f);
		}

		// Label text above target
		var font = ThemeDB.FallbackFont;
		float labelWidth = font.GetStringSize(label, HorizontalAlignment.Left, -1, 12).X;
		var labelColor = new Color(1, 0.2f, 0.2f, pulse);
		// The label is centred by half its measured width and placed 8 px above the ring.
		overlay.DrawString(font, localPos + new Vector2(-labelWidth * 0.5f, -effectiveSize - 8), label, HorizontalAlignment.Left, -1, 12, labelColor);
	}

	private void DrawTractorBeams()
	{
		var beamColor = new Color(0.48f, 0.70f, 0.26f, 0.35f);
		var glowColor = new Color(0.48f, 0.70f, 0.26f, 0.15f);
		// Beam alpha pulses between 0.8 and 1.0.
		float alpha = Mathf.Sin(BeamPulseTime * 6f) * 0.1f + 0.9f;
		float widthScale = _zoomInv;
		foreach (var beam in ActiveBeams)
		{
			var fromGlobal = (Vector2)beam["from"];
			var toGlobal = (Vector2)beam["to"];
			var from = fromGlobal - GlobalPosition;
			var to = toGlobal - GlobalPosition;
			// Wide glow
			DrawLine(from, to, glowColor * new Color(1, 1, 1, alpha), 6f * widthScale);
			// Bright beam
			DrawLine(from, to, beamColor * new Color(1, 1, 1, alpha), 2f * widthScale);
			// Muzzle flash at tractor source
			DrawCircle(from, 3f * widthScale, new Color(0.48f, 0.70f, 0.26f, 0.5f * alpha));
		}
	}

	private void DrawWeaponBeams()
	{
		// Three stacked lines of 8, 3 and 1.5 px, widest and faintest first, with alpha pulsing
		// between 0.7 and 1.0.
		float alpha = Mathf.Sin(BeamPulseTime * 8f) * 0.15f + 0.85f;
		float widthScale = _zoomInv;
		foreach (var beam in ActiveWeaponBeams)
		{
			var fromGlobal = (Vector2)beam["from"];
			var toGlobal = (Vector2)beam["to"];
			var from = fromGlobal - GlobalPosition;
			var to = toGlobal - GlobalPosition;
			DrawLine(from, to, new Color(0.13f, 0.59f, 0.95f, 0.2f * alpha), 8f * widthScale);
			DrawLine(from, to, new Color(0.13f, 0.59f, 0.95f, 0.5f * alpha), 3f * widthScale);
			DrawLine(from, to, new Color(0.8f, 0.95f, 1.0f, 0.8f * alpha), 1.5f * widthScale);
		}
	}
	private void DrawChainLightning()
	{
		float widthScale = _zoomInv;
		foreach (var arc in ActiveChainArcs)
		{
			var fromGlobal = (Vector2)arc["from"];
			var toGlobal = (Vector2)arc["to"];
			var from = fromGlobal - GlobalPosition;
			var to = toGlobal - GlobalPosition;
			// Arcs fade over 0.1 s of remaining life.
			float lifeFrac = Mathf.Clamp((float)arc["life"] / 0.1f, 0f, 1f);
			// Two random zig-zag midpoints for erratic look
			var mid1 = from.Lerp(to, 0.33f) + new Vector2(GD.RandRange(-8, 8), GD.RandRange(-8, 8));
			var mid2 = from.Lerp(to, 0.66f) + new Vector2(GD.RandRange(-8, 8), GD.RandRange(-8, 8));
			// Outer glow
			DrawLine(from, mid1, new Color(0.31f, 0.76f, 0.97f, 0.3f * lifeFrac), 6f * widthScale);
			DrawLine(mid1, mid2, new Color(0.31f, 0.76f, 0.97f, 0.3f * lifeFrac), 6f * widthScale);
			DrawLine(mid2, to, new Color(0.31f, 0.76f, 0.97f, 0.3f * lifeFrac), 6f * widthScale);
			// Bright core
			DrawLine(from, mid1, new Color(0.8f, 0.95f, 1f, 0.9f * lifeFrac), 2f * widthScale);
			DrawLine(mid1, mid2, new Color(0.8f, 0.95f, 1f, 0.9f * lifeFrac), 2f * widthScale);
			DrawLine(mid2, to, new Color(0.8f, 0.95f, 1f, 0.9f * lifeFrac), 2f * widthScale);
		}
	}

	private void DrawPoisonClouds()
	{
		foreach (var cloud in PoisonClouds)
		{
			var centerGlobal = (Vector2)cloud["pos"];
			var center = centerGlobal - GlobalPosition;
			// Opacity follows the timer over 5, e.g. 2.5 s left gives half of the 0.08 outer and
			// 0.18 inner alphas.
			float lifeFrac = (float)cloud["timer"] / 5f;
			float range = (float)cloud["range"];
			DrawCircle(center, range, new Color(0.46f, 1f, 0.01f, 0.08f * lifeFrac));
			DrawCircle(center, range * 0.4f, new Color(0.46f, 1f, 0.01f, 0.18f * lifeFrac));
		}
	}
}
