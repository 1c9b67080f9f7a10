/*
 * Plays the game's sound effects through a fixed pool of 24 one-shot players plus two looping
 * players for the tractor beam and the ion beam. Public Play methods feed PlaySfx, which first
 * applies a per-type cooldown and then asks GetSlot for a player, taking an idle one or evicting
 * an older sound of equal or lower priority. The Master bus starts at -80 dB in _Ready and gets
 * the GameState volume only after ten processed frames. SetMasterVolume and SetSfxVolume store the
 * new values in GameState and apply them at once.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;

public partial class SoundManager : Node
{
	// ---- Sound resources ------------------------------------------------
	private static readonly AudioStream SfxEnemyFire =
		GD.Load<AudioStream>("res://assets/sounds/sfx/enemy_fire.ogg");
	/// <summary>
	/// These streams are static, so they load once and every player only references them.
	/// </summary>
	private static readonly AudioStream SfxHit =
		GD.Load<AudioStream>("res://assets/sounds/sfx/hit.ogg");
	private static readonly AudioStream SfxShieldHit =
		GD.Load<AudioStream>("res://assets/sounds/sfx/shield_hit.ogg");
	private static readonly AudioStream SfxShieldBreak =
		GD.Load<AudioStream>("res://assets/sounds/sfx/shield_break.ogg");
	private static readonly AudioStream SfxShieldUp =
		GD.Load<AudioStream>("res://assets/sounds/sfx/shield_up.ogg");
	private static readonly AudioStream SfxShieldDown =
		GD.Load<AudioStream>("res://assets/sounds/sfx/shield_down.ogg");
	private static readonly AudioStream SfxRocketFire =
		GD.Load<AudioStream>("res://assets/sounds/sfx/rocket_fire.ogg");
	private static readonly AudioStream SfxTractorCollect =
		GD.Load<AudioStream>("res://assets/sounds/sfx/tractor_collect.ogg");
	private static readonly AudioStream SfxScrapCollect =
		GD.Load<AudioStream>("res://assets/sounds/sfx/scrap_collect.ogg");
	private static readonly AudioStream SfxErrorBuzz =
		GD.Load<AudioStream>("res://assets/sounds/sfx/error_buzz.ogg");
	private static readonly AudioStream SfxUiConfirm =
		GD.Load<AudioStream>("res://assets/sounds/sfx/ui_confirm.ogg");
	private static readonly AudioStream SfxPlaceModule =
		GD.Load<AudioStream>("res://assets/sounds/sfx/place_module.ogg");
	/// <summary>
	/// PlayRand picks from these at random for hull hits, explosions and rocket explosions; with
	/// nine entries the index runs from 0 to 8.
	/// </summary>
	private static readonly AudioStream[] ExplosionSounds =
	[
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_1.ogg"),
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_2.ogg"),
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_3.ogg"),
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_4.ogg"),
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_5.ogg"),
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_6.ogg"),
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_8.ogg"),
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_10.ogg"),
		GD.Load<AudioStream>("res://assets/sounds/sfx/explosion_11.ogg"),
	];
	private static readonly AudioStream SfxLaserFire =
		GD.Load<AudioStream>("res://assets/sounds/sfx/laser_1.ogg");
	private static readonly AudioStream SfxMachinegunFire =
		GD.Load<AudioStream>("res://assets/sounds/sfx/machinegun_fire.ogg");
	private static readonly AudioStream SfxIonFire =
		GD.Load<AudioStream>("res://assets/sounds/sfx/laser_3.ogg");
	private static readonly AudioStream SfxBeamFire =
		GD.Load<AudioStream>("res://assets/sounds/sfx/beam_1.ogg");
	private static readonly AudioStream SfxChainFire =
		GD.Load<AudioStream>("res://assets/sounds/sfx/laser_5.ogg");
	private static readonly AudioStream SfxBoardingLaunch =
		GD.Load<AudioStream>("res://assets/sounds/sfx/player_fire.ogg");

	/// <summary>
	/// Entry i matches _playerPriority[i] and _playerStartTime[i], so the three lists must stay the
	/// same length and order.
	/// </summary>
	private readonly List<AudioStreamPlayer> _players = [];
	/// <summary>
	/// Both _Ready and GetSlot use this as the loop bound, so it must not exceed the number of
	/// entries built in _Ready.
	/// </summary>
	private int _playerCount = 24;

	// Cooldown state keyed by sound type string
	private readonly Dictionary _cooldownState = new();

	// Cooldown values (seconds) per type
	private static readonly Dictionary Cooldowns = new()
	{
		{"machinegun_fire", 0.06f},
		{"enemy_fire",    0.04f},
		{"shield_hit",    0.05f},
		{"hull_hit",      0.08f},
		{"explosion",     0.1f},
		{"ion_fire",      0.15f},
		{"chain_fire",    0.15f},
		{"rocket_fire",   0.2f},
		{"beam_fire",     0.2f},
		{"scrap_collect", 0.1f},
		{"player_fire",   0.1f},
	};

	// Silent frames before volume is applied (avoids startup pop)
	private bool _audioWarmedUp;
	private int _warmupFrames;

	// Per-player tracking for priority/eviction-resistant allocation
	private readonly List<int> _playerPriority = [];
	/// <summary>
	/// Start time in seconds from Time.GetTicksMsec; GetSlot uses it to pick the oldest sound among
	/// equal priorities.
	/// </summary>
	private readonly List<float> _playerStartTime = [];

	// Looping SFX players
	private AudioStreamPlayer? _tractorPlayer;
	/// <summary>
	/// The looping players sit outside the pool, so GetSlot never hands them out or evicts them.
	/// </summary>
	private AudioStreamPlayer? _ionBeamPlayer;

	/// <summary>
	/// GetSlot compares these as ints: a higher value resists eviction, and a playing Critical
	/// sound is never evicted.
	/// </summary>
	private enum Priority
	{
		Free = 0,
		Low = 1,
		High = 2,
		Critical = 3,
	}

	public override void _Ready()
	{
		// With Always, _Process runs while the tree is paused, and the child players inherit the
		// mode by default.
		ProcessMode = ProcessModeEnum.Always;

		// Hide Master bus at startup — prevents volume 0 → -80 transition sound
		AudioServer.SetBusVolumeDb(
			AudioServer.GetBusIndex("Master"), -80.0f);

		// Create pool of 24 AudioStreamPlayers, each on "Master" bus
		for (var i = 0; i < _playerCount; i++)
		{
			var p = new AudioStreamPlayer
			{
				Bus = "Master",
			};
			AddChild(p);
			_players.Add(p);
			_playerPriority.Add((int)Priority.Free);
			_playerStartTime.Add(0f);
		}

		// Tractor beam looping player — no built-in loop; set Loop=true on stream
		var gs = GetNode<GameState>("/root/GameState");
		_tractorPlayer = new AudioStreamPlayer { Bus = "Master" };
		// The duplicate gets its own Loop flag, so the shared stream used by the one-shot
		// PlayTractorCollect stays non-looping. The cast throws if the loaded stream is not Ogg
		// Vorbis.
		var tractorStream = (AudioStreamOggVorbis)SfxTractorCollect.Duplicate();
		tractorStream.Loop = true;
		_tractorPlayer.Stream = tractorStream;
		_tractorPlayer.VolumeDb = LinToDb(gs.SfxVolume);
		AddChild(_tractorPlayer);

		// Ion beam looping player — no built-in loop; set Loop=true on stream
		_ionBeamPlayer = new AudioStreamPlayer { Bus = "Master" };
		var ionStream = (AudioStreamOggVorbis)GD.Load<AudioStream>("res://assets/sounds/sfx/ion_beam.ogg").Duplicate();
		ionStream.Loop = true;
		_ionBeamPlayer.Stream = ionStream;
		_ionBeamPlayer.VolumeDb = LinToDb(gs.SfxVolume);
		AddChild(_ionBeamPlayer);
	}

	/// <summary>
	/// Works only during warmup: on the tenth call it applies the GameState volumes once, and every
	/// later call returns at once.
	/// </summary>
	public override void _Process(double delta)
	{
		if (_audioWarmedUp) return;
		_warmupFrames++;
		if (_warmupFrames < 10) return;

		// Apply volume to bus only after warmup
		var gs = GetNode<GameState>("/root/GameState");
		// The volume stored in GameState is set here, replacing the -80 dB set in _Ready;
		// SetMasterVolume may already have written the same value.
		AudioServer.SetBusVolumeDb(
			AudioServer.GetBusIndex("Master"), LinToDb(gs.MasterVolume));

		// Apply SFX volume to all sound player nodes
		var sfxDb = LinToDb(gs.SfxVolume);
		foreach (var p in _players) p.VolumeDb = sfxDb;
		if (_tractorPlayer != null) _tractorPlayer.VolumeDb = sfxDb;
		if (_ionBeamPlayer != null) _ionBeamPlayer.VolumeDb = sfxDb;

		_audioWarmedUp = true;
	}

	/// <summary>
	/// The bus changes at once, even during warmup, and warmup later applies the same stored value.
	/// </summary>
	public void SetMasterVolume(float linear)
	{
		// For example, 1.5 becomes 1 (0 dB), and -0.2 becomes 0, which LinToDb turns into -80 dB.
		var clamped = Mathf.Clamp(linear, 0f, 1f);
		var gs = GetNode<GameState>("/root/GameState");
		gs.MasterVolume = clamped;
		AudioServer.SetBusVolumeDb(
			AudioServer.GetBusIndex("Master"), LinToDb(clamped));
	}

	/// <summary>
	/// Sounds that are already playing change level at once, because every pooled and looping
	/// player is updated.
	/// </summary>
	public void SetSfxVolume(float linear)
	{
		var clamped = Mathf.Clamp(linear, 0f, 1f);
		var gs = GetNode<GameState>("/root/GameState");
		gs.SfxVolume = clamped;
		var db = LinToDb(clamped);
		foreach (var p in _players) p.VolumeDb = db;
		if (_tractorPlayer != null) _tractorPlayer.VolumeDb = db;
		if (_ionBeamPlayer != null) _ionBeamPlayer.VolumeDb = db;
	}

	/// <summary>
	/// Zero or below gives -80 dB instead of the negative infinity a logarithm would give;
	/// otherwise 0.5 gives about -6.02 dB and 1.0 gives 0 dB.
	/// </summary>
	private static float LinToDb(float linear) =>
		linear <= 0f ? -80f : Mathf.LinearToDb(linear);

	// ---- Stop all currently playing one-shot SFX -------------------------
	public void StopAll()
	{
		// Every slot goes back to Free with start time 0, and clearing the cooldowns lets the next
		// sound of any type play at once.
		for (var i = 0; i < _players.Count; i++)
		{
			if (_players[i].Playing)
				_players[i].Stop();
			_playerPriority[i] = (int)Priority.Free;
			_playerStartTime[i] = 0f;
		}
		// Reset cooldowns
		_cooldownState.Clear();
		// Stop looping players too
		if (_tractorPlayer is { Playing: true }) _tractorPlayer.Stop();
		if (_ionBeamPlayer is { Playing: true }) _ionBeamPlayer.Stop();
	}

	// ---- Find a free player slot, evicting lower-pri if need be --------
	// Free slots are taken first; otherwise the lowest-priority (then oldest)
	// non-critical sound is replaced.
	private AudioStreamPlayer? GetSlot(int pri)
	{
		var now = Time.GetTicksMsec() * 0.001f;

		// First pass: find a free slot
		for (var i = 0; i < _playerCount; i++)
		{
			// Idleness comes from the player's own Playing flag, not from the stored priority, so
			// a finished sound frees its slot without any bookkeeping.
			if (!_players[i].Playing)
			{
				_playerPriority[i] = pri;
				_playerStartTime[i] = now;
				return _players[i];
			}
		}

		// Second pass: evict lowest-priority active sound
		// If tied priority, evict the oldest (lower startTime)
		var targetIdx = -1;
		// Starting the search at the requested priority lets only slots at or below it qualify.
		// Equal slots qualify because targetTime starts at infinity. A Low request with every slot
		// busy evicts the oldest Low sound, never a High one.
		var targetPri = pri;
		var targetTime = float.PositiveInfinity;
		for (var i = 0; i < _playerCount; i++)
		{
			var slotPri = _playerPriority[i];
			if (slotPri >= (int)Priority.Critical) continue;
			// A strictly lower priority restarts the comparison at that level, so the result is
			// the lowest priority first and then the oldest within it.
			if (slotPri < targetPri)
			{
				targetPri = slotPri;
				targetTime = _playerStartTime[i];
				targetIdx = i;
			}
			else if (slotPri == targetPri && _playerStartTime[i] < targetTime)
			{
				targetTime = _playerStartTime[i];
				targetIdx = i;
			}
		}

		if (targetIdx >= 0)
		{
			_playerPriority[targetIdx] = pri;
			_playerStartTime[targetIdx] = now;
			return _players[targetIdx];
		}

		// Every playing slot outranked the request or was Critical, so the caller drops the sound.
		return null;
	}

	// ---- Generic play helper -------------------------------------------
	// pMin/pMax set the pitch scale range; both 1.0 = no variation.
	private void PlaySfx(AudioStream stream, string type, int pri,
						float vol = 0.0f, float pMin = 1.0f,
						float pMax = 1.0f)
	{
		// Cooldown check
		if (type != "" && Cooldowns.ContainsKey(type))
		{
			// An empty type, or one absent from Cooldowns such as "repair" or "boarding_launch",
			// skips throttling.
			var now = Time.GetTicksMsec() * 0.001f;
			// The Godot Dictionary holds Variants, so the end time is cast back to float; a type
			// never played counts as ended at 0.
			float cooldownEnd = _cooldownState.ContainsKey(type) ? (float)_cooldownState[type] : 0f;
			if (now < cooldownEnd) return;
			// The window is claimed before a slot is found, so a sound dropped for lack of a slot
			// still blocks its type. Example: machinegun_fire at 10.00 s sets the end to 10.06 s,
			// so a call at 10.03 s is ignored and one at 10.07 s plays.
			_cooldownState[type] = now + (float)Cooldowns[type];
		}

		// Find a free slot
		var p = GetSlot(pri);
		if (p == null) return;

		p.Stream = stream;
		// vol is a dB offset on top of the SFX volume, so the default 0 plays at exactly the SFX
		// level.
		p.VolumeDb = vol + LinToDb(GetNode<GameState>("/root/GameState").SfxVolume);
		// Randf lies in [0, 1], so with 0.8 and 1.2 a roll of 0.5 gives pitch 1.0.
		p.PitchScale = pMin != pMax
			? GD.Randf() * (pMax - pMin) + pMin
			: pMin;
		p.Play(); // no delay — instant start
	}

	/// <summary>
	/// Randi is unsigned, so for a non-empty array the modulo gives an index from 0 to Length - 1;
	/// the defaults vary pitch by ±10%.
	/// </summary>
	private void PlayRand(AudioStream[] streams, string type, int pri,
						   float vol = 0.0f, float mn = 0.9f, float mx = 1.1f)
		=> PlaySfx(streams[GD.Randi() % streams.Length], type, pri, vol, mn, mx);

	// ---- Player ship fire ----------------------------------------------
	public void PlayPlayerFire()
		=> PlaySfx(SfxLaserFire, "player_fire", (int)Priority.High,
			pMin: 0.95f,
			pMax: 1.05f);

	// ---- Enemy ship fire -----------------------------------------------
	public void PlayEnemyFire()
		=> PlaySfx(SfxEnemyFire, "enemy_fire", (int)Priority.Low,
			pMin: 0.85f,
			pMax: 1.05f);

	// Called for other enemy weapon types
	public void PlayEnemyFireByType(string weaponType)
	{
		switch (weaponType)
		{
			case "kinetic": PlayMachinegunFire(); break;
			case "rocket": PlayRocketFire(); break;
			case "ion": PlayIonFire(); break;
			// Any other name, null included, falls back to the generic enemy sound; the other
			// cases reuse the player weapons' cooldown keys and priorities.
			default: PlayEnemyFire(); break;
		}
	}

	// ---- Hits ----------------------------------------------------------
	public void PlayHit()
		=> PlaySfx(SfxHit, "", (int)Priority.High,
			pMin: 0.8f,
			pMax: 1.2f);

	/// <summary>
	/// It uses the explosion sounds but its own "hull_hit" key at High priority, so the explosion
	/// cooldown does not block it.
	/// </summary>
	public void PlayHullHit()
		=> PlayRand(ExplosionSounds, "hull_hit", (int)Priority.High,
			mn: 0.8f,
			mx: 1.2f);

	/// <summary>
	/// At Low priority, fire and hit sounds can evict this when the pool is full; PlayRocketExplode
	/// shares its "explosion" cooldown.
	/// </summary>
	public void PlayExplosion()
		=> PlayRand(ExplosionSounds, "explosion", (int)Priority.Low,
			mn: 0.8f,
			mx: 1.0f);

	// ---- Shields -------------------------------------------------------
	public void PlayShieldHit()
		=> PlaySfx(SfxShieldHit, "shield_hit", (int)Priority.High,
			pMin: 0.8f,
			pMax: 1.2f);

	/// <summary>
	/// Critical with no cooldown: every call plays unless all 24 slots hold Critical sounds.
	/// </summary>
	public void PlayShieldBreak()
		=> PlaySfx(SfxShieldBreak, "", (int)Priority.Critical);

	public void PlayShieldUp()
		=> PlaySfx(SfxShieldUp, "", (int)Priority.Critical);

	public void PlayShieldDown()
		=> PlaySfx(SfxShieldDown, "", (int)Priority.Critical);

	// ---- Rocket / missile launcher -------------------------------------
	public void PlayRocketFire()
		=> PlaySfx(SfxRocketFire, "rocket_fire", (int)Priority.High,
			pMin: 0.85f,
			pMax: 1.0f);

	// Rocket explosion (shares the explosion cooldown key)
	public void PlayRocketExplode()
		=> PlayRand(ExplosionSounds, "explosion", (int)Priority.High,
			mn: 0.7f,
			mx: 0.9f);

	// ---- Tractor collect (one-shot) ------------------------------------
	public void PlayTractorCollect()
		=> PlaySfx(SfxTractorCollect, "scrap_collect", (int)Priority.Low,
			pMin: 0.9f,
			pMax: 1.1f);

	// ---- Tractor beam looping (plays _tractorPlayer) -------------------
	public void PlayTractorBeam()
	{
		// Repeated calls do not restart the loop; a new pitch from 0.95 to 1.05 is picked only
		// when the loop starts from silence.
		if (_tractorPlayer != null && !_tractorPlayer.Playing)
		{
			// Pitch range 0.95-1.05 for tractor beam
			_tractorPlayer.PitchScale = GD.Randf() * 0.1f
				+ 0.95f;
			_tractorPlayer.Play();
		}
	}

	public void StopTractorBeam()
	{
		if (_tractorPlayer is { Playing: true }) _tractorPlayer.Stop();  // instant stop — DO NOT use fade
	}

	// ---- Ion beam looping (plays _ionBeamPlayer) ----------------------
	// Separate from one-shot PlayIonFire
	public void PlayIonBeam()
	{
		// Same start-once rule as the tractor loop; it keeps running until StopIonBeam or StopAll,
		// apart from PlayIonFire's one-shot cooldown.
		if (_ionBeamPlayer != null && !_ionBeamPlayer.Playing)
		{
			_ionBeamPlayer.PitchScale = GD.Randf() * 0.1f
				+ 0.95f;
			_ionBeamPlayer.Play();
		}
	}

	public void StopIonBeam()
	{
		if (_ionBeamPlayer is { Playing: true }) _ionBeamPlayer.Stop();  // instant stop — DO NOT use fade
	}

	// ---- Scrap collect (one-shot, uses scrap_collect) ------------------
	public void PlayScrapCollect()
		=> PlaySfx(SfxScrapCollect, "scrap_collect", (int)Priority.Low,
			pMin: 0.95f,
			pMax: 1.05f);

	// ---- Weapon-specific fire ------------------------------------------
	public void PlayMachinegunFire()
		=> PlaySfx(SfxMachinegunFire, "machinegun_fire", (int)Priority.Low,
			pMin: 0.95f,
			pMax: 1.05f);

	public void PlayBeamFire()
		=> PlaySfx(SfxBeamFire, "beam_fire", (int)Priority.Low,
			pMin: 0.95f,
			pMax: 1.05f);

	/// <summary>
	/// High priority with a 0.15 s cooldown, where the other weapon fire sounds here are Low.
	/// </summary>
	public void PlayIonFire()
		=> PlaySfx(SfxIonFire, "ion_fire", (int)Priority.High,
			pMin: 0.95f,
			pMax: 1.05f);

	public void PlayChainFire()
		=> PlaySfx(SfxChainFire, "chain_fire", (int)Priority.Low,
			pMin: 0.95f,
			pMax: 1.05f);

	/// <summary>
	/// "boarding_launch" has no Cooldowns entry, so every call tries to play.
	/// </summary>
	public void PlayBoardingLaunch()
		=> PlaySfx(SfxBoardingLaunch, "boarding_launch", (int)Priority.Low,
			pMin: 0.95f,
			pMax: 1.05f);

	// ---- UI / Upgrades -------------------------------------------------
	public void PlayUpgrade()
		=> PlaySfx(SfxUiConfirm, "", (int)Priority.Critical);

	/// <summary>
	/// These UI sounds are Critical with no cooldown, so each rapid call takes a slot, and once
	/// playing it cannot be evicted.
	/// </summary>
	public void PlayErrorBuzz()
		=> PlaySfx(SfxErrorBuzz, "", (int)Priority.Critical);

	// ---- UI confirm ------------------------------------------------------
	public void PlayUiConfirm()
		=> PlaySfx(SfxUiConfirm, "", (int)Priority.Critical);

	// ---- Repair / module placement -------------------------------------
	public void PlayRepair()
		=> PlaySfx(SfxPlaceModule, "repair", (int)Priority.High,
			pMin: 0.7f,
			pMax: 0.85f);

	/// <summary>
	/// Same stream as PlayRepair, but Critical with no cooldown and near-normal pitch; PlayRepair
	/// plays it lower, at 0.7 to 0.85.
	/// </summary>
	public void PlayPlaceModule()
		=> PlaySfx(SfxPlaceModule, "", (int)Priority.Critical,
			pMin: 0.95f,
			pMax: 1.05f);
}
