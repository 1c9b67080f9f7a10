/*
 * Plays background music as an endless, reshuffled-once playlist in which the first listed track
 * always opens and the remaining tracks follow in a random order that then repeats. Tracks are
 * loaded on a background thread through ResourceLoader, and _Process polls those requests. While
 * one track plays, the next is requested ahead of time so it can start at once when the current
 * one finishes. Each new track fades in from silence to the volume stored on the GameState node,
 * and that node is read again on every start.
 */
using Godot;
using System.Collections.Generic;

public partial class MusicManager : Node
{
    /// <summary>
    /// Emitted with the display name each time PlayTrack is entered, including for a track that is
    /// then skipped because its file does not exist.
    /// </summary>
    [Signal]
    public delegate void TrackChangedEventHandler(string trackName);
    /// <summary>
    /// Index 0 is always placed first in the playlist; every later index is shuffled.
    /// </summary>
    private static readonly string[] TrackPaths = new string[]
    {
        "res://assets/sounds/music/void_drift.ogg",
        "res://assets/sounds/music/stellar_cartography.ogg",
        "res://assets/sounds/music/track_06_stellar_wake.ogg",
        "res://assets/sounds/music/track_07_ion_cascade.ogg",
        "res://assets/sounds/music/track_08_warp_shadow.ogg",
        "res://assets/sounds/music/track_09_gravity_well.ogg",
        "res://assets/sounds/music/track_11_quantum_hum.ogg",
        "res://assets/sounds/music/track_12_solar_flare.ogg",
        "res://assets/sounds/music/track_13_deep_space.ogg",
        "res://assets/sounds/music/track_14_star_forge.ogg",
        "res://assets/sounds/music/track_15_null_sector.ogg",
        "res://assets/sounds/music/track_16_photon_rain.ogg",
        "res://assets/sounds/music/track_17_event_surge.ogg",
        "res://assets/sounds/music/track_18_cold_orbit.ogg",
        "res://assets/sounds/music/track_19_plasma_tide.ogg",
        "res://assets/sounds/music/track_20_neutron_pulse.ogg",
        "res://assets/sounds/music/track_21_dark_current.ogg",
        "res://assets/sounds/music/track_22_zero_point.ogg",
        "res://assets/sounds/music/track_23_stellar_haze.ogg",
        "res://assets/sounds/music/track_24_void_pulse.ogg",
        "res://assets/sounds/music/track_25_cosmic_wake.ogg",
        "res://assets/sounds/music/track_26_warp_field.ogg",
        "res://assets/sounds/music/track_27_ion_trail.ogg",
        "res://assets/sounds/music/track_28_dark_nebula.ogg",
        "res://assets/sounds/music/track_29_gravity_surge.ogg",
        "res://assets/sounds/music/track_30_quantum_rift.ogg",
        "res://assets/sounds/music/track_31_solar_tide.ogg",
        "res://assets/sounds/music/track_32_null_space.ogg",
        "res://assets/sounds/music/track_33_photon_drift.ogg",
        "res://assets/sounds/music/track_34_event_wave.ogg",
        "res://assets/sounds/music/track_35_plasma_field.ogg",
        "res://assets/sounds/music/track_36_neutron_wake.ogg",
        "res://assets/sounds/music/track_37_cold_signal.ogg",
        "res://assets/sounds/music/track_38_stellar_drift.ogg",
        "res://assets/sounds/music/track_39_void_current.ogg",
        "res://assets/sounds/music/track_40_cosmic_haze.ogg",
        "res://assets/sounds/music/track_41_warp_pulse.ogg",
        "res://assets/sounds/music/track_42_ion_surge.ogg",
        "res://assets/sounds/music/track_43_dark_field.ogg",
        "res://assets/sounds/music/track_44_gravity_haze.ogg",
        "res://assets/sounds/music/track_45_quantum_tide.ogg",
        "res://assets/sounds/music/track_46_solar_drift.ogg",
        "res://assets/sounds/music/track_47_null_orbit.ogg",
        "res://assets/sounds/music/track_48_photon_surge.ogg",
        "res://assets/sounds/music/track_49_event_drift.ogg",
        "res://assets/sounds/music/track_51_plasma_echo.ogg",
        "res://assets/sounds/music/track_52_neutron_drift.ogg",
        "res://assets/sounds/music/track_53_cold_nebula.ogg",
        "res://assets/sounds/music/track_54_stellar_surge.ogg",
        "res://assets/sounds/music/track_55_void_field.ogg",
        "res://assets/sounds/music/track_56_cosmic_pulse.ogg",
        "res://assets/sounds/music/track_57_warp_current.ogg",
        "res://assets/sounds/music/track_58_ion_drift.ogg",
        "res://assets/sounds/music/track_59_dark_orbit.ogg",
        "res://assets/sounds/music/track_60_gravity_drift.ogg",
        "res://assets/sounds/music/track_61_quantum_echo.ogg",
        "res://assets/sounds/music/track_62_solar_haze.ogg",
        "res://assets/sounds/music/track_63_null_pulse.ogg",
        "res://assets/sounds/music/track_64_photon_wave.ogg",
        "res://assets/sounds/music/track_65_event_horizon.ogg",
        "res://assets/sounds/music/track_66_deep_orbit.ogg",
        "res://assets/sounds/music/track_67_plasma_wake.ogg",
        "res://assets/sounds/music/track_68_neutron_haze.ogg",
        "res://assets/sounds/music/track_69_cold_current.ogg",
        "res://assets/sounds/music/track_70_stellar_rift.ogg",
        "res://assets/sounds/music/track_71_void_tide.ogg",
        "res://assets/sounds/music/track_72_cosmic_signal.ogg",
        "res://assets/sounds/music/track_73_warp_echo.ogg",
        "res://assets/sounds/music/track_74_ion_field.ogg",
        "res://assets/sounds/music/track_75_dark_drift.ogg",
        "res://assets/sounds/music/track_76_gravity_pulse.ogg",
        "res://assets/sounds/music/track_77_quantum_wake.ogg",
        "res://assets/sounds/music/track_78_solar_echo.ogg",
        "res://assets/sounds/music/track_79_null_drift.ogg",
        "res://assets/sounds/music/track_80_photon_haze.ogg",
        "res://assets/sounds/music/track_81_event_tide.ogg",
        "res://assets/sounds/music/track_82_deep_signal.ogg",
        "res://assets/sounds/music/track_83_plasma_rift.ogg",
        "res://assets/sounds/music/track_84_neutron_field.ogg",
        "res://assets/sounds/music/track_85_cold_wake.ogg",
        "res://assets/sounds/music/track_86_stellar_tide.ogg",
        "res://assets/sounds/music/track_87_void_orbit.ogg",
        "res://assets/sounds/music/track_88_cosmic_rift.ogg",
        "res://assets/sounds/music/track_89_warp_tide.ogg",
        "res://assets/sounds/music/track_90_ion_echo.ogg",
        "res://assets/sounds/music/track_91_dark_wake.ogg",
        "res://assets/sounds/music/track_92_gravity_signal.ogg",
        "res://assets/sounds/music/track_93_quantum_field.ogg",
    };

    /// <summary>
    /// The single player reused for every track; it is created in _Ready, so members that touch it
    /// before then guard against null.
    /// </summary>
    private AudioStreamPlayer _player;
    /// <summary>
    /// Position in _playlist, not in TrackPaths; _playlist maps this position to a TrackPaths
    /// index.
    /// </summary>
    private int _playlistIndex;
    private bool _fadingIn;
    private float _fadeElapsed;
    private float _targetDb;
    /// <summary>
    /// Counts consecutive tracks whose file was missing, so that PlayTrack can stop once every
    /// track has been tried.
    /// </summary>
    private int _skipCount = 0;
    private const float FadeDuration = 3f;
    private readonly List<int> _playlist = new List<int>();
    private AudioStream _preloadedStream = null;
    /// <summary>
    /// TrackPaths index of the outstanding or completed threaded load, or -1 when there is none.
    /// </summary>
    private int _preloadedIndex = -1;
    private bool _preloadPending = false;
    /// <summary>
    /// True when the pending load is the track that should be playing now, so CheckPreload plays it
    /// instead of storing it.
    /// </summary>
    private bool _waitingForCurrent = false;
    private float _preloadCheckTimer = 0f;
    private const float PreloadCheckInterval = 0.1f; // check every 100ms — doesn't fire every frame
    public override void _Ready()
    {
        // Always keeps _Process, and with it fading and load polling, running while the scene tree
        // is paused.
        ProcessMode = ProcessModeEnum.Always;

        _player = MakePlayer();
        AddChild(_player);
        _player.Finished += OnTrackFinished;

        // Deferred so the GameState node at /root/GameState is reached only after the tree has
        // finished its current setup.
        CallDeferred(nameof(ApplyPersistedState));
    }

    private AudioStreamPlayer MakePlayer() => new()
    {
        Bus    = "Master",
        VolumeDb = -80f,
    };
    public override void _Process(double delta)
    {
        float dt = (float)delta;

        // ── Preload poll — throttled to every PreloadCheckInterval seconds ──
        if (_preloadPending)
        {
            // The timer starts at 0, so the first poll after a request happens on the next frame
            // and later polls are 0.1 s apart.
            _preloadCheckTimer -= dt;
            if (_preloadCheckTimer <= 0f)
            {
                _preloadCheckTimer = PreloadCheckInterval;
                CheckPreload();
            }
        }

        // ── Fade in ───────────────────────────────────────────────────────────
        if (_fadingIn)
        {
            _fadeElapsed += dt;
            // The fade is linear in decibels; with a 0 dB target, 1.5 s into the 3 s fade gives t
            // = 0.5 and a volume of -40 dB.
            float t = Mathf.Clamp(_fadeElapsed / FadeDuration, 0f, 1f);
            _player.VolumeDb = Mathf.Lerp(-80f, _targetDb, t);
            // Once the fade ends, SetVolume writes volume changes straight to the player.
            if (t >= 1f) _fadingIn = false;
        }

    }

    private void ApplyPersistedState()
    {
        SetVolume(GetNode<GameState>("/root/GameState").MusicVolume);
        StartPlayback();
    }

    private void StartPlayback()
    {
        // The playlist is rebuilt from scratch, so a second call starts again at index 0 with a
        // new order.
        _playlist.Clear();
        _playlist.Add(0);

        var shuffled = new List<int>();
        for (int i = 1; i < TrackPaths.Length; i++)
            shuffled.Add(i);

        // Fisher–Yates shuffle; for i = 3, j is drawn from 0..3 and the two entries swap.
        for (int i = shuffled.Count - 1; i > 0; i--)
        {
            int j = (int)(GD.Randi() % (uint)(i + 1));
            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
        }

        _playlist.AddRange(shuffled);
        _playlistIndex = 0;
        PlayTrack(_playlist[0]);
    }

    private void NextTrack()
    {
        _playlistIndex++;
        // Wraps to the start of the same order, so the sequence repeats rather than being
        // reshuffled.
        if (_playlistIndex >= _playlist.Count)
            _playlistIndex = 0;
        PlayTrack(_playlist[_playlistIndex]);
    }

    public void SkipTrack() => NextTrack();

    private void PlayTrack(int index)
    {
        EmitSignal(SignalName.TrackChanged, TrackDisplayName(index));
        // We already have this track loaded — just play it directly
        if (_preloadedIndex == index && _preloadedStream != null)
        {
            var stream = _preloadedStream;
            _preloadedStream = null;
            _preloadedIndex = -1;
            PlayStream(stream, index);
            return;
        }

        // Queue a load but don't touch _player
        string path = TrackPaths[index];
        // A missing file skips straight to the next playlist entry, recursing through NextTrack.
        if (!ResourceLoader.Exists(path))
        {
            _skipCount++;
            // After as many consecutive misses as there are tracks, playback gives up quietly and
            // the counter is reset.
            if (_skipCount >= TrackPaths.Length)
            {
                _skipCount = 0;
                return;
            }
            NextTrack();
            return;
        }
        _skipCount = 0;
        // CacheMode.Reuse lets a repeat request for the same path reuse the cached resource.
        ResourceLoader.LoadThreadedRequest(path, "AudioStreamOggVorbis", false, ResourceLoader.CacheMode.Reuse);
        _preloadedIndex = index;
        _preloadPending = true;
        _waitingForCurrent = true;
        // _process poll will call PlayStream when ready
    }

    private void PlayStream(AudioStream stream, int index)
    {
        if (stream is AudioStreamOggVorbis ogg)
        {
            // Shallow-duplicated before Loop is changed, so the cached resource is left untouched;
            // looping is turned off so Finished fires and advances the playlist.
            ogg = (AudioStreamOggVorbis)ogg.Duplicate(false);
            ogg.Loop = false;
            _player.Stream = ogg;
        }
        else
        {
            _player.Stream = stream;
        }
        // The target is re-read from GameState for each track, so a volume set in the meantime
        // applies to the next fade.
        _targetDb = LinToDb(GetNode<GameState>("/root/GameState").MusicVolume);
        _player.VolumeDb = -80f;
        _fadeElapsed = 0f;
        _fadingIn = true;
        _player.Play(0f);
        // The read-ahead overwrites _preloadedIndex. With a one-entry playlist it targets the same
        // track that is playing.
        PreloadNextTrack();
    }

    private void PreloadNextTrack()
    {
        if (_playlist.Count == 0) return;
        int nextIndex = (_playlistIndex + 1) % _playlist.Count;
        int nextTrackIndex = _playlist[nextIndex];
        string path = TrackPaths[nextTrackIndex];
        // A missing next file is not requested here; PlayTrack handles the skip when that entry
        // comes up.
        if (!ResourceLoader.Exists(path)) return;

        ResourceLoader.LoadThreadedRequest(path, "AudioStreamOggVorbis", false, ResourceLoader.CacheMode.Reuse);
        _preloadedIndex = nextTrackIndex;
        _preloadPending = true;
    }
    private void CheckPreload()
    {
        if (!_preloadPending) return;

        // Polls by path, so it always checks whichever request _preloadedIndex currently names.
        string path = TrackPaths[_preloadedIndex];
        var status = ResourceLoader.LoadThreadedGetStatus(path);

        if (status == ResourceLoader.ThreadLoadStatus.Loaded)
        {
            // LoadThreadedGet is called only after the status reports Loaded, so it does not block
            // the frame.
            var stream = (AudioStream)ResourceLoader.LoadThreadedGet(path);
            _preloadPending = false;
            if (_waitingForCurrent)
            {
                _waitingForCurrent = false;
                int idx = _preloadedIndex;
                _preloadedIndex = -1;
                PlayStream(stream, idx);
            }
            else
            {
                _preloadedStream = stream;
            }
        }
        else if (status == ResourceLoader.ThreadLoadStatus.Failed)
        {
            _preloadPending = false;
            _preloadedStream = null;
            // A failed read-ahead is simply dropped, but a failed load of the track that should be
            // playing advances the playlist.
            if (_waitingForCurrent)
            {
                _waitingForCurrent = false;
                NextTrack();
            }
        }
    }

    private void OnTrackFinished()
    {
        // Fires only when a track ends on its own, because PlayStream turns looping off.
        NextTrack();
    }

    public void SetVolume(float linear)
    {
        linear = Mathf.Clamp(linear, 0f, 1f);
        // The clamped value is stored on GameState as well, so it persists and is used by later
        // PlayStream calls.
        GetNode<GameState>("/root/GameState").MusicVolume = linear;
        _targetDb = LinToDb(linear);
        // During a fade only the target moves, and the fade then ends at the new level.
        if (_player != null && !_fadingIn)
            _player.VolumeDb = _targetDb;
    }

    /// <summary>
    /// Zero maps to -80 dB, the same floor the fade starts from, instead of the negative infinity a
    /// true conversion gives; 0.5 gives about -6 dB.
    /// </summary>
    private static float LinToDb(float linear) => linear <= 0f ? -80f : Mathf.LinearToDb(linear);

    public void Pause()
    {
        if (_player?.Playing == true)
            _player.StreamPaused = true;
        // Stopping the fade leaves the volume wherever it had reached; Resume carries it on.
        _fadingIn = false;  // stop fade-in loop too
    }

    public void Resume()
    {
        if (_player?.StreamPaused == true)
            _player.StreamPaused = false;
        // Continues an interrupted fade from the elapsed time it had reached; a fade that had
        // already finished stays off.
        _fadingIn = _fadeElapsed < FadeDuration;
    }

    public bool IsPlaying() => _player?.Playing == true;

    public string GetCurrentTrackName()
    {
        // Returns an empty string before StartPlayback has filled the playlist.
        if (_playlist.Count == 0 || _playlistIndex < 0 || _playlistIndex >= _playlist.Count)
            return "";
        return TrackDisplayName(_playlist[_playlistIndex]);
    }
    public string GetCurrentTrackFile()
    {
        if (_playlist.Count == 0 || _playlistIndex < 0 || _playlistIndex >= _playlist.Count)
            return "";
        // The bare file name without its extension, unlike the display name, which removes the
        // numeric prefix and reformats the words.
        return TrackPaths[_playlist[_playlistIndex]].GetFile().GetBaseName();
    }

    private static string TrackDisplayName(int index)
    {
        string filename = TrackPaths[index].GetFile().GetBaseName();  // "track_08", "void_drift" etc.

        // Numbered tracks: strip "track_NN_" prefix so we get just the semantic name
        if (filename.StartsWith("track_") && filename.Length > 9 && filename[8] == '_')
            filename = filename.Substring(9);  // removes "track_NN_"

        // Convert snake_case to Title Case for all tracks
        return filename.Replace("_", " ").Capitalize();
    }
}
