// Stand-in for the Godot engine's C# API (GodotSharp): AudioStreamPlayer and AudioServer. Nothing sounds; players keep their state.
using System;
using System.Collections.Generic;

namespace Godot
{
    public partial class AudioStreamPlayer : Node
    {
        public new class MethodName : Node.MethodName { public static readonly StringName Play = "play", Stop = "stop"; }
        public new class PropertyName : Node.PropertyName { public static readonly StringName VolumeDb = "volume_db", PitchScale = "pitch_scale"; }
        public new class SignalName : Node.SignalName { public static readonly StringName Finished = "finished"; }
        public event Action Finished { add => Connect(SignalName.Finished, Callable.From(value)); remove => Disconnect(SignalName.Finished, Callable.From(value)); }

        public AudioStream Stream { get; set; }
        public float VolumeDb { get; set; }
        public float PitchScale { get; set; } = 1;
        public StringName Bus { get; set; } = "Master";
        public bool Autoplay { get; set; }
        public bool StreamPaused { get; set; }
        public bool Playing { get; private set; }
        private double _pos;

        public void Play(float fromPosition = 0) { if (Stream == null) return; Playing = true; _pos = fromPosition; }
        public void Stop() { Playing = false; _pos = 0; }

        public override void _Ready() { if (Autoplay) Play(); }
        /// <summary>Advances the play position by game time; a stream of known length that does not loop ends and emits finished.</summary>
        public override void _Process(double delta)
        {
            if (!Playing || StreamPaused || Stream == null) return;
            // Position advances only in _Process, by frame delta times PitchScale; Godot's audio
            // server plays the stream apart from frames.
            _pos += delta * PitchScale;
            double len = Stream.GetLength();
            // Only the Ogg Vorbis Loop flag counts here, so a looping MP3 or WAV ends and emits
            // finished, unlike Godot.
            bool loop = Stream is AudioStreamOggVorbis { Loop: true };
            if (len <= 0 || _pos < len) return;
            if (loop) { _pos %= len; return; }
            Playing = false;
            _pos = 0;
            EmitSignal(SignalName.Finished);
        }
    }

    public static partial class AudioServer
    {
        private static readonly List<string> Buses = new() { "Master", "Music", "SFX" };
        private static readonly Dictionary<int, float> Volumes = new();
        public static int GetBusIndex(StringName busName) => Buses.IndexOf(busName);
        public static void SetBusVolumeDb(int busIdx, float volumeDb) => Volumes[busIdx] = volumeDb;
        public static float GetBusVolumeDb(int busIdx) => Volumes.TryGetValue(busIdx, out var v) ? v : 0;
    }
}
