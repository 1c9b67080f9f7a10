/*
 * Collectible asteroid node that drifts left with a sinusoidal vertical wobble while its sprite
 * tumbles, until StartPull switches it to flying straight at a target point. Once within 20 units
 * of that point it emits Collected with ScrapValue and frees itself. AsteroidSize picks one of
 * three shared textures and the sprite scale in _Ready, so it should be set before the node enters
 * the tree.
 */
using Godot;

public partial class Asteroid : Node2D
{
    [Signal] public delegate void CollectedEventHandler(int scrapValue);

    public float DriftSpeed { get; set; } = 50f;
    public float YWobbleSpeed { get; set; } = 0.3f;
    public float YWobbleAmp { get; set; } = 15f;
    public int ScrapValue { get; set; } = 10;
    public float AsteroidSize { get; set; } = 14f;
    /// <summary>
    /// _Ready overwrites any preset value with a random starting phase.
    /// </summary>
    public float WobbleOffset { get; set; }
    public bool BeingPulled { get; set; } = false;
    public Vector2 PullTarget { get; set; }
    public float PullSpeed { get; set; } = 120f;

    private static readonly Color ColorRock = new Color("#6a7a8a");

    private static readonly Texture2D TexSmall =
        GD.Load<Texture2D>("res://assets/textures/asteroids/asteroid_small.png");

    private static readonly Texture2D TexMedium =
        GD.Load<Texture2D>("res://assets/textures/asteroids/asteroid_medium.png");

    private static readonly Texture2D TexLarge =
        GD.Load<Texture2D>("res://assets/textures/asteroids/asteroid_large.png");

    private Sprite2D _spriteNode;
    private Texture2D _spriteTexture;

    public int ShapeSeed { get; set; }
    public float RotationSpeed { get; set; } = 0.5f;   // tumble speed
    public float CurrentRotation { get; set; }          // accumulated tumble angle

    public override void _Ready()
    {
        _spriteNode = GetNode<Sprite2D>("Sprite2D");
        // Random shape seed per spawn
        ShapeSeed = (int)GD.Randi() & 0x7FFFFFFF;
        // Y-wobble: random starting phase
        WobbleOffset = GD.Randf() * Mathf.Pi * 2f;
        // Random tumble speed and direction
        RotationSpeed = (float)GD.RandRange(0.3, 1.0) * (GD.Randf() > 0.5f ? 1f : -1f);

        // Size bands: 12 or less uses the small texture, up to 18 the medium one, so the default
        // 14 gets the medium one.
        if (AsteroidSize <= 12f)
            _spriteTexture = TexSmall;
        else if (AsteroidSize <= 18f)
            _spriteTexture = TexMedium;
        else
            _spriteTexture = TexLarge;

        if (_spriteNode != null && _spriteTexture != null)
        {
            _spriteNode.Texture = _spriteTexture;
            float texSize = _spriteTexture.GetWidth();
            if (texSize > 0f)
            {
                // Scales the sprite so its width is 2.2 times AsteroidSize; for example, size 14
                // on a 64-pixel texture gives 30.8 / 64, about 0.48.
                var scale = (AsteroidSize * 2.2f) / texSize;
                _spriteNode.Scale = new Vector2(scale, scale);
            }
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;

        // Tumble
        CurrentRotation += RotationSpeed * dt;
        if (_spriteNode != null && _spriteTexture != null)
        {
            _spriteNode.Rotation = CurrentRotation;
        }

        if (BeingPulled)
        {
            // Fly toward ship
            Vector2 dir = (PullTarget - GlobalPosition).Normalized();
            // PullTarget is not refreshed here, so the asteroid heads for wherever the target was
            // when StartPull was last called.
            GlobalPosition += dir * PullSpeed * dt;

            // Collect when close
            if (GlobalPosition.DistanceTo(PullTarget) < 20f)
            {
                EmitSignal(SignalName.Collected, ScrapValue);
                QueueFree();
                // Returning skips the redraw and off-screen check for a node already queued for
                // freeing.
                return;
            }
        }
        else
        {
            // Horizontal drift to the left
            Vector2 pos = Position;
            pos.X -= DriftSpeed * dt;

            // Y-wobble
            WobbleOffset += YWobbleSpeed * dt;
            // The sine term is scaled by dt, so it acts as a vertical speed peaking at YWobbleAmp
            // per second; the default speed of 0.3 gives a period of about 3.3 seconds.
            pos.Y += Mathf.Sin(WobbleOffset * Mathf.Pi * 2f) * YWobbleAmp * dt;

            Position = pos;
        }

        QueueRedraw();

        // Free when well off left edge
        if (GlobalPosition.X < -100f)
            QueueFree();
    }

    public void StartPull(Vector2 targetPos, float speed = 120f)
    {
        BeingPulled = true;
        PullTarget = targetPos;
        PullSpeed = speed;
    }

    /// <summary>
    /// PullTarget is kept, and drifting resumes from the current position.
    /// </summary>
    public void StopPull() => BeingPulled = false;

    public override void _Draw()
    {
        // The plain circle is drawn only when no texture was chosen.
        if (_spriteTexture == null)
        {
            DrawCircle(Vector2.Zero, AsteroidSize, ColorRock);
        }
    }
}
