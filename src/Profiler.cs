/*
 * Times named code sections, records frame times and entity counts, draws an overlay panel toggled
 * by F3, and posts JSON telemetry over HTTP. Callers wrap code in Begin and End with the same key,
 * and End folds the elapsed microseconds into a per-key record of the latest, smoothed average and
 * peak values. Each frame, _Process writes the frame duration into a 120-slot ring buffer and
 * keeps a timing snapshot of the worst frame. It also sends a snapshot on a periodic timer or
 * after a slow frame, and each snapshot drains the queued errors and resets the worst-frame
 * capture. Snapshots, session start and session end share one HttpRequest and are dropped unless
 * it is disconnected, while error reports use a second one.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;

/// <summary>
/// Performance profiler with custom timing system, entity counting, and telemetry.
/// Toggle with F3 in-game.
/// Sends periodic telemetry to backend for player-side performance data collection.
/// </summary>
public partial class Profiler : CanvasLayer
{
	/// <summary>
	/// Running timers keyed by section key; each value holds the "start" tick in microseconds, set
	/// in Begin and removed in End, so End without a prior Begin is ignored.
	/// </summary>
	private readonly Dictionary _timers = new();
	/// <summary>
	/// Per-key records with current_us, avg_us, peak_us, label and category; they are never removed
	/// and feed the panel, snapshots and worst-frame capture.
	/// </summary>
	private readonly Dictionary _results = new();

	/// <summary>
	/// Filled by SetCount; a copy goes into each snapshot and the panel lists the keys
	/// alphabetically.
	/// </summary>
	public Dictionary EntityCounts { get; set; } = new();

	// Rolling frame time history for graph
	private readonly List<float> _frameTimes = [];
	/// <summary>
	/// Ring buffer capacity; at 60 fps this is about two seconds of frames.
	/// </summary>
	private const int FrameHistory = 120;
	/// <summary>
	/// Next slot to write; once the buffer is full it also points at the oldest sample, which is
	/// where the graph starts reading.
	/// </summary>
	private int _frameTimeIndex;

	// Smoothing factor for the running average (higher = smoother, slower to react)
	private const float AvgSmoothing = 0.95f;

	/// <summary>
	/// Toggled by F3; when this and _telemetryEnabled are both false, Begin and End return at once.
	/// </summary>
	private bool _visible;
	private Control _panel;

	// Telemetry
	private float _telemetryTimer;
	/// <summary>
	/// Seconds between periodic snapshots; the timer starts at zero, so the first periodic attempt
	/// happens on the first processed frame.
	/// </summary>
	private float _telemetryInterval = 5.0f;
	public string SessionId { get; private set; } = "";
	public const string TelemetryUrl = "https://telemetry.example/api/telemetry";
	private bool _telemetryEnabled = true;
	/// <summary>
	/// Kept apart from _httpRequest so an error report is not blocked by a snapshot already in
	/// flight.
	/// </summary>
	private HttpRequest _errorHttpRequest;
	// Accumulated errors (sent with next snapshot)
	private readonly Array<string> _errorLog = [];
	private HttpRequest _httpRequest;
	/// <summary>
	/// Unix time at _Ready, used for uptime and for the relative timestamps on queued error lines.
	/// </summary>
	private double _sessionStartTime;
	private const int MaxErrorLog = 50;
	private string _gameVersion = "dev";
	/// <summary>
	/// Frames longer than this, roughly a 30 fps frame, count as spikes.
	/// </summary>
	private const float SpikeThresholdMs = 33.3f;
	/// <summary>
	/// Seconds until another spike snapshot may go out; set to 2 after each spike.
	/// </summary>
	private float _spikeCooldown;

	// Worst-frame capture
	private float _worstFrameMs;
	/// <summary>
	/// Captured together with _worstFrameMs and cleared after it is sent in a snapshot.
	/// </summary>
	private Dictionary _worstFrameTiming = new();

	// ═══════════════════ CATEGORY CONSTANTS ═══════════════════
	public const string CatProcess = "Process";
	public const string CatDraw = "Draw";
	public const string CatOther = "Other";

	// Colours
	private static readonly Color ColBg = new(0.05f, 0.05f, 0.1f, 0.88f);
	private static readonly Color ColHeader = new(0, 0.9f, 1, 1);
	private static readonly Color ColLabel = new(0.7f, 0.8f, 0.85f, 1);
	private static readonly Color ColValue = new(1, 1, 1, 1);
	/// <summary>
	/// The fast, medium and slow colours serve as the green, yellow and red levels for FPS text,
	/// timing bars, graph segments and the budget line.
	/// </summary>
	private static readonly Color ColBarFast = new(0.1f, 0.8f, 0.3f, 0.7f);
	private static readonly Color ColBarMed = new(1, 0.8f, 0.1f, 0.7f);
	private static readonly Color ColBarSlow = new(1, 0.2f, 0.1f, 0.7f);
	private static readonly Color ColGraphBg = new(0.05f, 0.08f, 0.15f, 0.6f);
	private static readonly Color ColGrid = new(0.2f, 0.3f, 0.4f, 0.3f);
	private static readonly Color ColDim = new(0.4f, 0.5f, 0.6f, 0.8f);

	/// <summary>
	/// Builds the hidden overlay, reads the version, creates the session id and both HTTP nodes,
	/// then defers the session start post.
	/// </summary>
	public override void _Ready()
	{
		Layer = 200; // Above everything
		_panel = new Control();
		_panel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_panel.Visible = false;
		// Ignore lets mouse input pass through the full-screen overlay to the game beneath.
		_panel.MouseFilter = Control.MouseFilterEnum.Ignore;
		AddChild(_panel);
		// All panel drawing happens in OnPanelDraw, triggered by QueueRedraw from _Process only
		// while visible.
		_panel.Draw += OnPanelDraw;

		// Read game version from version.cfg
		if (FileAccess.FileExists("res://version.cfg"))
		{
			FileAccess vf = FileAccess.Open("res://version.cfg", FileAccess.ModeFlags.Read);
			// If the open fails, the version stays "dev".
			if (vf != null) { _gameVersion = vf.GetAsText().StripEdges(); vf.Close(); }
		}

		// Generate session ID
		SessionId = GenerateSessionId();
		_sessionStartTime = Time.GetUnixTimeFromSystem();

		// Setup HTTP request for snapshots
		_httpRequest = new HttpRequest { Timeout = 5.0 };
		// HttpRequest is a node and is added as a child so it sits in the scene tree.
		AddChild(_httpRequest);

		// Setup separate HTTP request for error reports (fire-and-forget)
		_errorHttpRequest = new HttpRequest { Timeout = 5.0 };
		AddChild(_errorHttpRequest);

		// Send session start event
		CallDeferred(MethodName.SendSessionStart);
	}

	/// <summary>
	/// Two random values are each masked to 16 bits and printed as four lowercase hex digits with
	/// leading zeros, so the suffix is always eight characters; 0xAF and 0x1234 give "00af1234".
	/// </summary>
	private string GenerateSessionId()
	{
		// Format: YYYYMMDD_HHMMSS_XXXXXXXX (XXXXXXXX = 8 hex chars for uniqueness)
		string datetime = Time.GetDatetimeStringFromSystem(false, false).Replace(":", "").Replace("-", "").Replace("T", "_");
		string suffix = $"{GD.Randi() & 0xFFFF:x4}{GD.Randi() & 0xFFFF:x4}";
		return datetime + "_" + suffix;
	}

	/// <summary>
	/// Posts one device description at startup; if the shared request is busy it returns and does
	/// not retry.
	/// </summary>
	private void SendSessionStart()
	{
		if (_httpRequest == null) return;
		// An HttpRequest node handles one request at a time, so a busy node means this event is
		// skipped.
		if (_httpRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected) return;

		Dictionary startData = new()
		{
			{ "session_id", SessionId },
			{ "version", _gameVersion },
			{ "trigger", "session_start" },
			{ "timestamp", Time.GetUnixTimeFromSystem() },
			{ "os", OS.GetName() },
			{ "os_version", OS.GetVersion() },
			{ "locale", OS.GetLocaleLanguage() },
			{ "gpu_name", RenderingServer.GetVideoAdapterName() },
			{ "gpu_vendor", RenderingServer.GetVideoAdapterVendor() },
			{ "display_size", $"{DisplayServer.ScreenGetSize().X}x{DisplayServer.ScreenGetSize().Y}" },
			{ "display_dpi", DisplayServer.ScreenGetDpi() },
			{ "processor_count", OS.GetProcessorCount() },
			{ "static_mem_mb", Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576.0 },
			{ "game_version", _gameVersion },
		};
		var headers = new[] { "Content-Type: application/json" };
		string json = Json.Stringify(startData);
		_httpRequest.Request(TelemetryUrl, headers, HttpClient.Method.Post, json);
	}

// ═══════════════════ PUBLIC API ═══════════════════

/// <summary>
/// Report an error — sent immediately via a separate HTTP request.
/// </summary>
	public void LogError(string errorText)
	{
		// Only the first 50 errors between snapshots are queued; errors past the cap are still
		// sent immediately below.
		if (_errorLog.Count < MaxErrorLog)
		{
			// Seconds since session start with one decimal, so an error 12.34 s in is queued as
			// "[12.3s] text".
			string timestamp = $"{Time.GetUnixTimeFromSystem() - _sessionStartTime:F1}";
			_errorLog.Add($"[{timestamp}s] {errorText}");
		}
		SendErrorImmediately(errorText);
	}

	/// <summary>
	/// Posts one error at once; if the error request is still busy with an earlier report, this one
	/// is not sent now and reaches the backend only through the queued log.
	/// </summary>
	private void SendErrorImmediately(string errorText)
	{
		if (_errorHttpRequest == null) return;
		if (_errorHttpRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected) return;
		Dictionary errorData = new()
		{
			{ "session_id", SessionId },
			{ "version", _gameVersion },
			{ "trigger", "error" },
			{ "timestamp", Time.GetUnixTimeFromSystem() },
			{ "error", errorText },
			{ "os", OS.GetName() },
			{ "gpu", RenderingServer.GetVideoAdapterName() },
		};
		var headers = new[] { "Content-Type: application/json" };
		string json = Json.Stringify(errorData);
		_errorHttpRequest.Request(TelemetryUrl, headers, HttpClient.Method.Post, json);
	}

	/// <summary>
	/// When the window close is requested, the session end event is posted.
	/// </summary>
	public override void _Notification(int what)
	{
		if (what == NotificationWMCloseRequest)
		{
			SendSessionEnd();
		}
	}

	private void SendSessionEnd()
	{
		if (_httpRequest == null) return;
		// The OrNull lookup lets the end event go out without GameState, using 0, 1 and 0 as
		// fallbacks.
		GameState gsEnd = GetNodeOrNull<GameState>("/root/GameState");
		Dictionary endData = new()
		{
			{ "session_id", SessionId },
			{ "version", _gameVersion },
			{ "trigger", "session_end" },
			{ "timestamp", Time.GetUnixTimeFromSystem() },
			{ "uptime_s", Time.GetUnixTimeFromSystem() - _sessionStartTime },
			{ "distance", gsEnd?.Distance ?? 0 },
			{ "difficulty", gsEnd?.Difficulty ?? 1 },
			{ "prestige_count", gsEnd?.TotalPrestiges ?? 0 },
		};
		var headers = new[] { "Content-Type: application/json" };
		string json = Json.Stringify(endData);
		// Sent only if the shared request is idle; otherwise the end event is dropped.
		if (_httpRequest.GetHttpClientStatus() == HttpClient.Status.Disconnected)
			_httpRequest.Request(TelemetryUrl, headers, HttpClient.Method.Post, json);
	}

	public override void _Input(InputEvent @event)
	{
		// Requiring Pressed and not Echo makes a held F3 toggle only once.
		if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F3 })
		{
			_visible = !_visible;
			_panel.Visible = _visible;
			// Marks the key as handled so no other node reacts to the same F3 press.
			GetViewport().SetInputAsHandled();
		}
	}

	/// <summary>
	/// Runs every frame whether or not the panel is shown: ring buffer, worst frame, spike and
	/// periodic telemetry, then a redraw only when visible.
	/// </summary>
	public override void _Process(double delta)
	{
		float fdelta = (float)delta;
		// A delta of 0.0166 s gives 16.6 ms.
		float frameMs = fdelta * 1000f;

		// Record frame time for graph
		if (_frameTimes.Count < FrameHistory)
			_frameTimes.Add(frameMs);
		else
			_frameTimes[_frameTimeIndex] = frameMs;
		// While filling, the index equals Count after the Add; once full, index 119 wraps to 0 so
		// the oldest slot is overwritten next.
		_frameTimeIndex = (_frameTimeIndex + 1) % FrameHistory;

		// Track worst frame (capture timing snapshot when worst frame hits)
		if (frameMs > _worstFrameMs)
		{
			_worstFrameMs = frameMs;
			// The snapshot holds each key's most recent End result, which may come from this frame
			// or from earlier ones.
			_worstFrameTiming = SnapshotCurrentTiming();
		}

		// Frame-spike trigger (fire-and-forget telemetry on jank)
		_spikeCooldown -= fdelta;
		// The cooldown keeps falling below zero between spikes, so the first spike after a quiet
		// stretch is sent at once.
		if (frameMs > SpikeThresholdMs && _spikeCooldown <= 0f && _telemetryEnabled)
		{
			_spikeCooldown = 2.0f;
			SendTelemetrySnapshot("spike");
		}

		// Telemetry countdown (independent of panel visibility)
		_telemetryTimer -= fdelta;
		if (_telemetryTimer <= 0f && _telemetryEnabled)
		{
			_telemetryTimer = _telemetryInterval;
			SendTelemetrySnapshot("periodic");
		}

		if (!_visible) return; // Panel only visible, not profiling guard
		_panel.QueueRedraw();
	}

/// <summary>
/// Begin timing a named section. Call End() with the same key when done.
/// </summary>
	public void Begin(string key, string label = "", string category = CatProcess)
	{
		// Begin restarts the timer if called again for the same key before End.
		if (!_visible && !_telemetryEnabled) return;
		_timers[key] = new Dictionary { { "start", (long)Time.GetTicksUsec() } };
		// Label and category are fixed by the first Begin for a key; later values passed for that
		// key are ignored.
		if (!_results.ContainsKey(key))
		{
			_results[key] = new Dictionary
			{
				{ "current_us", 0 }, { "avg_us", 0.0f }, { "peak_us", 0 },
				{ "label", label != "" ? label : key }, { "category", category },
			};
		}
	}

/// <summary>
/// End timing a section started with Begin().
/// </summary>
	public void End(string key)
	{
		if (!_visible && !_telemetryEnabled) return;
		if (!_timers.ContainsKey(key)) return;

		// Elapsed microseconds between this call and the stored start tick.
		long current = (long)Time.GetTicksUsec() - (long)((Dictionary)_timers[key])["start"];
		_timers.Remove(key);

		if (!_results.ContainsKey(key))
			_results[key] = new Dictionary
			{
				{ "current_us", 0 }, { "avg_us", 0.0f }, { "peak_us", 0 },
				{ "label", key }, { "category", CatProcess },
			};

		Dictionary result = (Dictionary)_results[key];
		result["current_us"] = (int)current;
		// Exponential moving average weighting the new sample by 0.05: old 1000 µs and current
		// 2000 µs give 1050; from zero, about 45 calls bring it to 90% of a steady value.
		result["avg_us"] = (float)result["avg_us"] * AvgSmoothing + current * (1.0f - AvgSmoothing);
		// The peak only rises until ResetPeaks sets it back to zero.
		if (current > (int)result["peak_us"])
			result["peak_us"] = (int)current;
	}

/// <summary>
/// Set an entity count. Displayed in separate section.
/// </summary>
	public void SetCount(string key, int value) => EntityCounts[key] = value;

/// <summary>
/// Reset all peak values to zero.
/// </summary>
	public void ResetPeaks()
	{
		// Only peaks are cleared; current and average values are kept.
		foreach (string key in _results.Keys)
			((Dictionary)_results[key])["peak_us"] = 0;
	}

	/// <summary>
	/// Capture current timing values for worst-frame recording.
	/// </summary>
	private Dictionary SnapshotCurrentTiming()
	{
		var snapshot = new Dictionary();
		foreach (string key in _results.Keys)
		{
			var data = (Dictionary)_results[key];
			// Keeps just the label and the current time in milliseconds rounded to 0.01, e.g. 1234
			// µs becomes 1.23.
			snapshot[key] = new Dictionary
			{
				{ "label", data["label"] },
				{ "current_ms", Mathf.Snapped((int)data["current_us"] / 1000f, 0.01f) },
			};
		}
		return snapshot;
	}

	/// <summary>
	/// Builds and posts a full snapshot; the early returns leave the error log and worst-frame data
	/// in place for the next successful build.
	/// </summary>
	private void SendTelemetrySnapshot(string trigger = "periodic")
	{
		if (_httpRequest == null || _results.Count == 0) return;
		if (_httpRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected) return;

		GameState gs = GetNode<GameState>("/root/GameState");
		var snapshot = new Dictionary
		{
			{ "session_id", SessionId },
			{ "version", _gameVersion },
			{ "trigger", trigger },
			{ "timestamp", Time.GetUnixTimeFromSystem() },
			{ "uptime_s", Time.GetUnixTimeFromSystem() - _sessionStartTime },
			{ "fps", Performance.GetMonitor(Performance.Monitor.TimeFps) },
			{ "frame_ms", Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000 },
			{ "draw_calls", (int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame) },
			{ "objects_drawn", (int)Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame) },
			{ "nodes", (int)Performance.GetMonitor(Performance.Monitor.ObjectNodeCount) },
			{ "orphan_nodes", (int)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount) },
			{ "static_mem_mb", Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576.0 },
			{ "platform", OS.GetName() },
			{ "gpu", RenderingServer.GetVideoAdapterName() },
		};

		// Entity counts
		snapshot["entities"] = EntityCounts.Duplicate();

		// Game state (read-only)
		snapshot["game"] = new Dictionary
		{
			{ "distance", gs.Distance },
			{ "difficulty", gs.Difficulty },
			{ "scrap", gs.Scrap },
			{ "is_dead", gs.IsDead },
			{ "prestige_count", gs.TotalPrestiges },
		};

		// Timing data
		var timingList = new Godot.Collections.Array<Dictionary>();
		// Each section is converted to milliseconds rounded to 0.01, e.g. avg_us 1234.5 becomes
		// 1.23.
		foreach (string key in _results.Keys)
		{
			var data = (Dictionary)_results[key];
			timingList.Add(new Dictionary
			{
				{ "key", key },
				{ "label", data["label"] },
				{ "category", data["category"] },
				{ "avg_ms", Mathf.Snapped((float)data["avg_us"] / 1000f, 0.01f) },
				{ "peak_ms", Mathf.Snapped((int)data["peak_us"] / 1000f, 0.01f) },
				{ "current_ms", Mathf.Snapped((int)data["current_us"] / 1000f, 0.01f) },
			});
		}
		timingList.Sort();
		snapshot["timing"] = timingList;

		// Frame stats
		if (_frameTimes.Count > 0)
		{
			// Minimum, mean and maximum over whatever the ring buffer holds, rounded to 0.1 ms.
			float min = float.PositiveInfinity, max = 0f, sum = 0f;
			foreach (float ft in _frameTimes)
			{
				min = Mathf.Min(min, ft);
				max = Mathf.Max(max, ft);
				sum += ft;
			}
			snapshot["frame_stats"] = new Dictionary
			{
				{ "min_ms", Mathf.Snapped(min, 0.1f) },
				{ "avg_ms", Mathf.Snapped(sum / _frameTimes.Count, 0.1f) },
				{ "max_ms", Mathf.Snapped(max, 0.1f) },
				{ "samples", _frameTimes.Count },
			};
		}

		// Errors and warnings
		if (_errorLog.Count > 0)
		{
			// The copy keeps the lines in the payload after the log is cleared, so each queued
			// error is sent in one snapshot only.
			snapshot["errors"] = _errorLog.Duplicate();
			_errorLog.Clear();
		}

		// Worst frame timing
		if (_worstFrameMs > 0)
		{
			// Covers the worst frame since the last snapshot was built; resetting starts a fresh
			// window.
			snapshot["worst_frame"] = new Dictionary
			{
				{ "frame_ms", Mathf.Snapped(_worstFrameMs, 0.1f) },
				{ "timing", _worstFrameTiming },
			};
			_worstFrameMs = 0f;
			_worstFrameTiming = new Dictionary();
		}

		string json = Json.Stringify(snapshot);
		var headers = new[] { "Content-Type: application/json" };
		_httpRequest.Request(TelemetryUrl, headers, HttpClient.Method.Post, json);
	}

	// ═══════════════════ DRAWING ═══════════════════

	private void OnPanelDraw()
	{
		if (!_visible) return;

		var font = ThemeDB.FallbackFont;
		float panelWidth = 400;
		// The panel's right edge sits 250 px from the viewport's right edge; a 1920 px viewport
		// gives x = 1920 - 240 - 400 - 10 = 1270.
		float x = GetViewport().GetVisibleRect().Size.X - 240 - panelWidth - 10; // Left of stats panel
		float y = 10;
		float lh = 14; // Line height
		int fs = 11; // Font size

		// Count visible rows
		int rows = 1 + 12 + EntityCounts.Count; // FPS + monitors + entity header + entities
		// Count timing rows
		string[] cats = [CatProcess, CatDraw, CatOther];
		foreach (string cat in cats)
		{
			int count = 0;
			foreach (string key in _results.Keys)
				if ((string)((Dictionary)_results[key])["category"] == cat) count++;
			// Each category with entries adds a row per entry plus two for its header and spacing.
			if (count > 0) rows += count + 2; // +2 for header and spacing
		}
		rows += 4; // Frame time graph + footer

		// An estimate of height: with no entities or results, rows = 1 + 12 + 4 = 17, so height =
		// 10 + 17 * 14 + 80 = 328.
		float panelHeight = y + rows * lh + 80; // Extra for bars
		_panel.DrawRect(new Rect2(x - 5, y - 5, panelWidth + 10, panelHeight), ColBg, filled: true);

		// === HEADER ===
		_panel.DrawString(font, new Vector2(x, y + 10), "PERFORMANCE [F3]",
			HorizontalAlignment.Left, -1, 13, ColHeader);
		y += lh + 4;

		// FPS with color coding
		float fps = (float)Performance.GetMonitor(Performance.Monitor.TimeFps);
		float frameMs = (float)Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000;
		// 55 fps or more is green, 30 or more yellow, below 30 red.
		Color fpsCol = fps >= 55 ? ColBarFast : fps >= 30 ? ColBarMed : ColBarSlow;
		y += lh;
		_panel.DrawString(font, new Vector2(x, y), $"FPS: {fps:F0}", HorizontalAlignment.Left, -1, 14, fpsCol);
		_panel.DrawString(font, new Vector2(x + 100, y), $"Frame: {frameMs:F2} ms", HorizontalAlignment.Left, -1, fs, ColValue);
		y += lh + 4;

// === STATIC MONITORS ===
		_panel.DrawString(font, new Vector2(x, y), "--- Godot Monitors ---", HorizontalAlignment.Left, -1, fs, ColHeader);
		y += lh;

		(string, Performance.Monitor)[] monitors =
		[
			("Draw calls", Performance.Monitor.RenderTotalDrawCallsInFrame),
			("Objects drawn", Performance.Monitor.RenderTotalObjectsInFrame),
			("Nodes", Performance.Monitor.ObjectNodeCount),
			("Orphan nodes", Performance.Monitor.ObjectOrphanNodeCount),
			("Resources", Performance.Monitor.ObjectResourceCount),
			("Static mem", Performance.Monitor.MemoryStatic),
		];
		foreach ((string label, Performance.Monitor monitor) in monitors)
		{
			float val = (float)Performance.GetMonitor(monitor);
			// The static memory monitor reports bytes and is shown in MB; the rest are shown as
			// whole numbers.
			string valStr = label == "Static mem" ? $"{val / 1048576f:F1} MB" : $"{(int)val}";
			_panel.DrawString(font, new Vector2(x + 4, y), label + ":", HorizontalAlignment.Left, -1, fs, ColLabel);
			_panel.DrawString(font, new Vector2(x + 140, y), valStr, HorizontalAlignment.Left, -1, fs, ColValue);
			y += lh;
		}
		y += 4;

// === ENTITY COUNTS ===
		if (EntityCounts.Count > 0)
		{
			_panel.DrawString(font, new Vector2(x, y), "--- Entity Counts ---", HorizontalAlignment.Left, -1, fs, ColHeader);
			y += lh;
			// Sorting keeps entity rows in a stable order between redraws.
			var sortedKeys = new List<string>();
			foreach (string key in EntityCounts.Keys) sortedKeys.Add(key);
			sortedKeys.Sort();
			foreach (string key in sortedKeys)
			{
				_panel.DrawString(font, new Vector2(x + 4, y), key + ":", HorizontalAlignment.Left, -1, fs, ColLabel);
				_panel.DrawString(font, new Vector2(x + 140, y), $"{EntityCounts[key]}", HorizontalAlignment.Left, -1, fs, ColValue);
				y += lh;
			}
			y += 4;
		}

		// === TIMING SECTIONS ===
		float barMaxUs = 5000; // 5ms = full bar width
		float barW = 160;
		// Bars are right-aligned inside the panel: x + 400 - 160 - 10 = x + 230.
		float barX = x + panelWidth - barW - 10;
		foreach (string cat in cats)
		{
			var entries = new List<Dictionary>();
			foreach (string key in _results.Keys)
			{
				var data = (Dictionary)_results[key];
				if ((string)data["category"] == cat)
				{
					// The duplicate gets the extra "key" entry so the stored record is left
					// unchanged.
					var entry = data.Duplicate();
					entry["key"] = key;
					entries.Add(entry);
				}
			}
			if (entries.Count == 0) continue;

			// Descending by average, so the most expensive sections in each category come first.
			entries.Sort((a, b) => ((float)b["avg_us"]).CompareTo((float)a["avg_us"]));

			_panel.DrawString(font, new Vector2(x, y), $"--- {cat} Timing ---", HorizontalAlignment.Left, -1, fs, ColHeader);
			y += lh;

			foreach (Dictionary data in entries)
			{
				float avgMs = (float)data["avg_us"] / 1000f;
				float peakMs = (int)data["peak_us"] / 1000f;

				_panel.DrawString(font, new Vector2(x + 4, y), (string)data["label"], HorizontalAlignment.Left, -1, fs, ColLabel);
				_panel.DrawString(font, new Vector2(x + 150, y), $"{avgMs:F2}", HorizontalAlignment.Left, -1, fs, ColValue);
				_panel.DrawString(font, new Vector2(x + 195, y), $"(pk {peakMs:F1})", HorizontalAlignment.Left, -1, 9, ColDim);

				// Bar
				float barPct = Mathf.Clamp((float)data["avg_us"] / barMaxUs, 0f, 1f);
				// The bar fills in proportion to the average over 5000 µs, clamped to full, so
				// 2500 µs fills half; colour turns yellow at 1 ms and red at 3 ms.
				Color barCol = avgMs < 1f ? ColBarFast : avgMs < 3f ? ColBarMed : ColBarSlow;
				_panel.DrawRect(new Rect2(barX, y - 9, barW, 10), ColGraphBg, filled: true);
				_panel.DrawRect(new Rect2(barX, y - 9, barW * barPct, 10), barCol, filled: true);
				y += lh;
			}
			y += 4;
		}

// === FRAME TIME GRAPH ===
		if (_frameTimes.Count > 1)
		{
			_panel.DrawString(font, new Vector2(x, y), "--- Frame Time Graph ---", HorizontalAlignment.Left, -1, fs, ColHeader);
			y += lh;
			float graphX = x, graphY = y;
			float graphW = panelWidth, graphH = 50;
			_panel.DrawRect(new Rect2(graphX, graphY, graphW, graphH), ColGraphBg, filled: true);

			// 60fps line (16.67ms)
			float maxMs = 50f;
			// The graph spans 0 to 50 ms from bottom to top, so 16.67 ms sits a third of the way
			// up and 33.33 ms two thirds.
			float line60Y = graphY + graphH - (16.67f / maxMs) * graphH;
			float line30Y = graphY + graphH - (33.33f / maxMs) * graphH;
			_panel.DrawLine(new Vector2(graphX, line60Y), new Vector2(graphX + graphW, line60Y), ColGrid, 1f);
			_panel.DrawLine(new Vector2(graphX, line30Y), new Vector2(graphX + graphW, line30Y), ColGrid, 1f);
			_panel.DrawString(font, new Vector2(graphX + graphW - 40, line60Y - 2), "60fps", HorizontalAlignment.Left, -1, 8, ColDim);
			_panel.DrawString(font, new Vector2(graphX + graphW - 40, line30Y - 2), "30fps", HorizontalAlignment.Left, -1, 8, ColDim);

			// Plot
			int count = _frameTimes.Count;
			// The step is based on the full capacity, not the sample count, so a partly filled
			// buffer plots from the left and spans the full width only at 120 samples; 400 / 119
			// is about 3.36 px.
			float xStep = graphW / (FrameHistory - 1);
			Vector2 prev = Vector2.Zero;
			for (int i = 0; i < count; i++)
			{
				// Starting at _frameTimeIndex puts the oldest sample on the left once the buffer
				// is full; while filling, the index equals count, so idx is simply i.
				int idx = (_frameTimeIndex + i) % count;
				float ms = _frameTimes[idx];
				float px = graphX + i * xStep;
				// Frames over 50 ms are clamped to the top edge of the graph.
				float py = graphY + graphH - Mathf.Clamp(ms / maxMs, 0f, 1f) * graphH;
				Vector2 pt = new(px, py);
				// The first point has no predecessor; each segment takes the colour of its newer
				// sample.
				if (i > 0)
				{
					Color c = ms < 16.67f ? ColBarFast : ms < 33.33f ? ColBarMed : ColBarSlow;
					_panel.DrawLine(prev, pt, c, 1.5f);
				}
				prev = pt;
			}
			y += graphH + 4;
		}

// === FOOTER ===
		float processTotalUs = 0, drawTotalUs = 0;
		// Sums the smoothed averages by category; sections in Other are not counted in either
		// total.
		foreach (string key in _results.Keys)
		{
			var data = (Dictionary)_results[key];
			if ((string)data["category"] == CatProcess) processTotalUs += (float)data["avg_us"];
			else if ((string)data["category"] == CatDraw) drawTotalUs += (float)data["avg_us"];
		}
		y += lh;
		_panel.DrawString(font, new Vector2(x, y), $"Total _process: {processTotalUs / 1000f:F2} ms | Total _draw: {drawTotalUs / 1000f:F2} ms", HorizontalAlignment.Left, -1, fs, ColHeader);
		y += lh;

		// Budget health (use total measured time: _process + _draw categories)
		float totalMeasuredUs = processTotalUs + drawTotalUs;
		// Measured time as a share of a 16667 µs frame: 10000 µs gives 60%, shown yellow since
		// green needs under 60.
		float budgetPct = (totalMeasuredUs / 16667f) * 100f;
		Color budgetCol = budgetPct < 60 ? ColBarFast : budgetPct < 90 ? ColBarMed : ColBarSlow;
		_panel.DrawString(font, new Vector2(x, y), $"Frame budget: {budgetPct:F0}% of 16.67ms (60fps)", HorizontalAlignment.Left, -1, fs, budgetCol);
	}
}
