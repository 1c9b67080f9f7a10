/*
 * A pause overlay that builds its whole UI in code when ready and starts hidden. Escape toggles it
 * through unhandled input, except while the player is dead. Showing it pauses the scene tree and
 * loads the three sliders from GameState. Moving a slider sends the new volume to SoundManager or
 * MusicManager. Hiding it unpauses the tree and saves persistent state. Slider positions of 0–100
 * map to stored volumes of 0–0.5, and _updatingSliders keeps the loading step from writing values
 * back.
 */
using Godot;

/// <summary>
/// Pause menu accessible via ESC with dim background and volume sliders.
/// </summary>
public partial class SettingsOverlay : Control
{
    private HSlider _masterSlider = null!;
    private HSlider _sfxSlider = null!;
    private HSlider _musicSlider = null!;
    /// <summary>
    /// True only while SyncSliderValues moves the sliders from code. The ValueChanged handlers
    /// check it and return early, so loading stored values does not echo back to the audio managers
    /// as new volumes.
    /// </summary>
    private bool _updatingSliders;
    private Label _masterPctLabel = null!;
    private Label _sfxPctLabel = null!;
    private Label _musicPctLabel = null!;

    private static readonly Color ColorBg = new(0f, 0f, 0f, 0.7f);
    private static readonly Color ColorPanel = new(0.04f, 0.06f, 0.10f, 1f);
    private static readonly Color ColorBorder = new("#1a2332");
    private static readonly Color ColorCyan = new("#00e5ff");
    private static readonly Color ColorText = new("#e2e8f0");
    private static readonly Color ColorButton = new("#1a2332");
    private static readonly Color ColorButtonHover = new("#253345");

    public override void _Ready()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        // With Always, this node keeps processing while ShowSettings has the tree paused. Without
        // it, _UnhandledInput and the buttons would stop responding, and Escape could not close
        // the overlay.
        ProcessMode = ProcessModeEnum.Always;

        BuildUi();
    }

    private void BuildUi()
    {
        // Dim background.
        var dim = new ColorRect
        {
            Color = ColorBg,
            AnchorsPreset = (int)LayoutPreset.FullRect,
            MouseFilter = MouseFilterEnum.Stop
        };
        // Any left click on the dim backdrop closes the overlay. OnDimInput filters for that case.
        dim.GuiInput += OnDimInput;
        AddChild(dim);

        // Centered panel.
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(380f, 260f),
            AnchorsPreset = (int)LayoutPreset.Center,
            OffsetLeft = -190f,
            OffsetTop = -130f,
            OffsetRight = 190f,
            OffsetBottom = 130f
        };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = ColorPanel,
            BorderColor = ColorCyan,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3,
            CornerRadiusBottomRight = 3,
            ContentMarginLeft = 20f,
            ContentMarginTop = 16f,
            ContentMarginRight = 20f,
            ContentMarginBottom = 16f
        });
        // The panel is a child of the full-screen dim rect. Its Center anchor with offsets of ±190
        // and ±130 places a 380×260 box in the middle of the screen.
        dim.AddChild(panel);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 12);
        panel.AddChild(vbox);

        // Header.
        var header = new Label
        {
            Text = "SETTINGS",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        header.AddThemeFontSizeOverride("font_size", 14);
        header.AddThemeColorOverride("font_color", ColorCyan);
        vbox.AddChild(header);

        vbox.AddChild(new HSeparator { Modulate = new Color(1f, 1f, 1f, 0.15f) });

        // Volume sliders.
        _masterSlider = new HSlider();
        _masterPctLabel = new Label();
        // The slider and label are created here and passed in, so the fields keep references to
        // the same controls that AddVolumeGroup styles and adds to the row.
        AddVolumeGroup(vbox, "MASTER VOLUME", _masterSlider, _masterPctLabel);
        _sfxSlider = new HSlider();
        _sfxPctLabel = new Label();
        AddVolumeGroup(vbox, "SFX VOLUME", _sfxSlider, _sfxPctLabel);
        _musicSlider = new HSlider();
        _musicPctLabel = new Label();
        AddVolumeGroup(vbox, "MUSIC VOLUME", _musicSlider, _musicPctLabel);

        // Handlers are attached after AddVolumeGroup has set each slider's range. Any value change
        // during setup therefore reaches no handler.
        _masterSlider.ValueChanged += OnMasterChanged;
        _sfxSlider.ValueChanged += OnSfxChanged;
        _musicSlider.ValueChanged += OnMusicChanged;

        // Spacer.
        var spacer = new Control { CustomMinimumSize = new Vector2(0f, 4f) };
        vbox.AddChild(spacer);

        // Close button.
        var closeBtn = new Button
        {
            Text = "CLOSE",
            CustomMinimumSize = new Vector2(0f, 32f),
            FocusMode = FocusModeEnum.All
        };
        closeBtn.AddThemeFontSizeOverride("font_size", 10);
        closeBtn.AddThemeColorOverride("font_color", ColorText);
        closeBtn.AddThemeStyleboxOverride("normal", new StyleBoxFlat
        {
            BgColor = ColorButton,
            BorderColor = ColorBorder,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2
        });
        closeBtn.AddThemeStyleboxOverride("hover", new StyleBoxFlat
        {
            BgColor = ColorButtonHover,
            BorderColor = ColorCyan,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2
        });
        closeBtn.Pressed += OnClosePressed;
        vbox.AddChild(closeBtn);
    }

    private void AddVolumeGroup(VBoxContainer parent, string labelText, HSlider slider, Label pctLabel)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        parent.AddChild(row);

        var label = new Label
        {
            Text = labelText,
            CustomMinimumSize = new Vector2(110f, 0f)
        };
        label.AddThemeFontSizeOverride("font_size", 10);
        label.AddThemeColorOverride("font_color", ColorText);
        row.AddChild(label);

        // The slider works in whole percent. The change handlers divide by 100 and scale by 0.5 to
        // get the stored volume, and SyncSliderValues does the reverse.
        slider.MinValue = 0;
        slider.MaxValue = 100;
        slider.Step = 1;
        slider.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        slider.CustomMinimumSize = new Vector2(0f, 14f);
        slider.ProcessMode = ProcessModeEnum.Always;
        row.AddChild(slider);

        // Percentage label.
        pctLabel.Text = "0%";
        pctLabel.AddThemeFontSizeOverride("font_size", 10);
        pctLabel.AddThemeColorOverride("font_color", ColorCyan);
        pctLabel.CustomMinimumSize = new Vector2(40f, 0f);
        pctLabel.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(pctLabel);

        // Spacer between rows (inside vbox).
        var spacer = new Control { CustomMinimumSize = new Vector2(0f, 12f) };
        // Each call adds both a row and a 12-pixel spacer to the parent VBox. With the VBox
        // separation of 12, the rows end up further apart than the other items.
        parent.AddChild(spacer);
    }

    private StyleBoxLine MakeSeparatorStyle()
    {
        return new StyleBoxLine { Color = ColorBorder, Thickness = 1 };
    }

    private void SyncSliderValues()
    {
        var gs = GetNode<GameState>("/root/GameState");
        _updatingSliders = true;
        // A stored volume is divided by 0.5, clamped to 0–1, then turned into a percent. For
        // example, 0.25 becomes 0.5 and then 50. Any stored value at or above 0.5 shows as 100,
        // and any negative value shows as 0.
        _masterSlider.Value = Mathf.Clamp(gs.MasterVolume / 0.5f, 0f, 1f) * 100f;
        _sfxSlider.Value = Mathf.Clamp(gs.SfxVolume / 0.5f, 0f, 1f) * 100f;
        _musicSlider.Value = Mathf.Clamp(gs.MusicVolume / 0.5f, 0f, 1f) * 100f;
        // The labels are set here directly because the change handlers return before updating them
        // while the flag is set.
        _masterPctLabel.Text = $"{(int)_masterSlider.Value}%";
        _sfxPctLabel.Text = $"{(int)_sfxSlider.Value}%";
        _musicPctLabel.Text = $"{(int)_musicSlider.Value}%";
        _updatingSliders = false;
    }

    private void OnMasterChanged(double value)
    {
        if (_updatingSliders) return;
        var sm = GetNode<SoundManager>("/root/SoundManager");
        // This is the inverse of the sync mapping. A slider value of 50 becomes 0.5 × 0.5 = 0.25,
        // and 100 becomes 0.5.
        sm.SetMasterVolume((float)(value / 100.0) * 0.5f);
        _masterPctLabel.Text = $"{(int)value}%";
    }

    private void OnSfxChanged(double value)
    {
        if (_updatingSliders) return;
        var sm = GetNode<SoundManager>("/root/SoundManager");
        sm.SetSfxVolume((float)(value / 100.0) * 0.5f);
        _sfxPctLabel.Text = $"{(int)value}%";
    }

    private void OnMusicChanged(double value)
    {
        if (_updatingSliders) return;
        var mm = GetNode<MusicManager>("/root/MusicManager");
        mm.SetVolume((float)(value / 100.0) * 0.5f);
        _musicPctLabel.Text = $"{(int)value}%";
    }

    private void OnClosePressed()
    {
        var sm = GetNode<SoundManager>("/root/SoundManager");
        // The confirm sound plays only on the Close button path. Clicking the backdrop or pressing
        // Escape hides the overlay silently.
        sm.PlayUiConfirm();
        HideSettings();
    }

    private void OnDimInput(InputEvent @event)
    {
        // Close when clicking outside the panel (on the dim area).
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
        {
            // Only the press of the left button triggers this. The release and other buttons are
            // ignored.
            HideSettings();
        }
    }

    public void ShowSettings()
    {
        Visible = true;
        // The tree is paused before the sliders are synced. Since this node runs with ProcessMode
        // Always, the overlay stays interactive while the rest of the game stops.
        GetTree().Paused = true;
        SyncSliderValues();
    }

    public void HideSettings()
    {
        Visible = false;
        GetTree().Paused = false;
        var gs = GetNode<GameState>("/root/GameState");
        // Saving happens on every close path: the Close button, a backdrop click or Escape. Slider
        // changes made while the overlay was open are persisted each time it is dismissed.
        gs.SavePersistent();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // _UnhandledInput only sees keys no control has taken. Echo is filtered so holding Escape
        // does not toggle repeatedly.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            // Don't open pause if dead.
            var gs = GetNode<GameState>("/root/GameState");
            // While dead, Escape neither opens nor closes the overlay. The event is also left
            // unhandled here, so other nodes can still receive it.
            if (gs.IsDead) return;

            if (Visible)
                HideSettings();
            else
                ShowSettings();

            // Marking the event handled stops other nodes' _UnhandledInput from also reacting to
            // the same Escape press.
            GetViewport().SetInputAsHandled();
        }
    }
}
