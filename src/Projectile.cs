/*
 * A 2D shot that moves by Velocity each frame, steers toward a live HomingTarget with a sine
 * wobble when it is a rocket, and frees itself once it leaves a fixed coordinate box or its
 * Lifetime runs out. SetupDirection sets Velocity and colour from a target point before flight.
 * SpriteTexture may be set before or after _Ready; either way the Sprite2D child is scaled to a
 * fixed size for each kind. _Draw picks one procedural style by flag priority: rocket, then
 * machinegun, then energy bolt, then laser. The rocket, bullet and laser shapes are skipped when a
 * texture is set, but the rocket trail and the energy bolt always draw.
 */
using System.Collections.Generic;
using Godot;

public partial class Projectile : Node2D
{
    public Vector2 Velocity { get; set; } = new Vector2(400, 0);
    public float Damage { get; set; } = 5f;
    public string DamageType { get; set; } = "laser";
    public float Speed { get; set; } = 400f;
    public bool IsEnemyProjectile { get; set; } = false;
    public bool IsRocket { get; set; } = false;
    public bool IsMachinegun { get; set; } = false;
    public Node2D? HomingTarget { get; set; } = null;
    public Color ProjectileColor { get; set; } = new Color("#ff6d00");
    public float Lifetime { get; set; } = 8f;
    public float SpreadAngle { get; set; } = 0f;
    public bool HitTarget { get; set; } = false;
    public bool IsEnergyBolt { get; set; } = false;

    /// <summary>
    /// Assigned only in _Ready, so the setter and SyncSpriteSize check it for null first.
    /// </summary>
    private Sprite2D _spriteNode = null!;

    private Texture2D? _spriteTexture;
    public Texture2D? SpriteTexture
    {
        get => _spriteTexture;
        set
        {
            // Before _Ready the value is only stored here, and _Ready applies it later.
            _spriteTexture = value;
            if (_spriteNode != null)
            {
                _spriteNode.Texture = value;
                SyncSpriteSize();
            }
        }
    }

    public override void _Ready()
    {
        // Needs a child named Sprite2D.
        _spriteNode = GetNode<Sprite2D>("Sprite2D");
        if (_spriteTexture != null)
        {
            _spriteNode.Texture = _spriteTexture;
            SyncSpriteSize();
        }
    }

    /// <summary>
    /// Scales any texture to a fixed box, e.g. a 48x12 texture at the default 24x6 target gets
    /// scale (0.5, 0.5). Machinegun is tested before rocket, so a shot with both flags gets 10x10.
    /// The zero-size check avoids dividing by zero.
    /// </summary>
    private void SyncSpriteSize()
    {
        if (_spriteNode == null || _spriteTexture == null) return;
        float texW = _spriteTexture.GetWidth();
        float texH = _spriteTexture.GetHeight();
        if (texW <= 0 || texH <= 0) return;
        float targetW = 24f, targetH = 6f;
        if (IsMachinegun)
        {
            targetW = 10f;
            targetH = 10f;
        }
        else if (IsRocket)
        {
            targetW = 18f;
            targetH = 8f;
        }
        _spriteNode.Scale = new Vector2(targetW / texW, targetH / texH);
    }
    private float _wobbleTime = 0f;
    private float _trailTimer = 0f;

    /// <summary>
    /// A fromPos of Vector2.Zero, including the default, means start from GlobalPosition, so an
    /// explicit origin at exactly zero can't be told apart.
    /// </summary>
    public void SetupDirection(Vector2 targetPos, Vector2 fromPos = default)
    {
        Vector2 oldPos = fromPos == Vector2.Zero ? GlobalPosition : fromPos;
        if (fromPos == Vector2.Zero && oldPos == Vector2.Zero) oldPos = GlobalPosition;

        // If the target equals the origin, the direction is a zero vector and the shot does not
        // move until Lifetime runs out.
        var dir = (targetPos - oldPos).Normalized();
        if (SpreadAngle > 0)
        {
            // A uniform random offset in radians, within plus or minus SpreadAngle.
            float angle = (float)GD.RandRange(-SpreadAngle, SpreadAngle);
            dir = dir.Rotated(angle);
        }
        // Every branch sets the same velocity and only the colour differs. Enemy is checked first,
        // so an enemy machinegun shot takes the enemy colour, and rockets fall through to the last
        // branch.
        if (IsEnemyProjectile)
        {
            Velocity = dir * Speed;
            ProjectileColor = new Color("#00ff00");
        }
        else if (IsMachinegun)
        {
            Velocity = dir * Speed;
            ProjectileColor = new Color("#ffab00");
        }
        else if (IsEnergyBolt)
        {
            Velocity = dir * Speed;
            ProjectileColor = new Color("#e040fb");
        }
        else
        {
            Velocity = dir * Speed;
            ProjectileColor = new Color("#ff1111");
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;

        // Once the target is freed, the rocket keeps flying straight along its last velocity.
        if (IsRocket && HomingTarget != null && GodotObject.IsInstanceValid(HomingTarget))
        {
            _wobbleTime += dt;
            Vector2 targetDir = (HomingTarget.GlobalPosition - GlobalPosition).Normalized();
            Vector2 currentDir = Velocity.Normalized();
            float wobble = Mathf.Sin(_wobbleTime * 8f) * 0.3f;
            // The weight 2*dt turns the rocket gradually: at dt about 0.0167 it moves about 3%
            // toward the target each frame.
            Vector2 newDir = currentDir.Lerp(targetDir, 2.0f * dt);
            newDir = newDir.Rotated(wobble * dt);
            // Lerping between unit vectors shortens the result, so it is normalized again to keep
            // Speed constant.
            Velocity = newDir.Normalized() * Speed;
        }

        Position += Velocity * dt;
        Lifetime -= dt;

        if (IsRocket) UpdateRocketTrail(dt);

        if (_spriteNode != null && _spriteTexture != null)
        {
            _spriteNode.Rotation = Velocity.Angle();
        }

        QueueRedraw();

        // The box is X from -200 to 2100 and Y from -200 to 1300, tested in global coordinates.
        if (GlobalPosition.X > 2100 || GlobalPosition.X < -200 || GlobalPosition.Y < -200 || GlobalPosition.Y > 1300 || Lifetime <= 0)
        {
            QueueFree();
        }
    }

    /// <summary>
    /// Each entry holds worldPos, life, maxLife and size, and readers cast them back to exactly
    /// these types.
    /// </summary>
    public List<Dictionary<string, object>> TrailParticles { get; set; } = new();

    public override void _Draw()
    {
        if (IsRocket)
        {
            DrawRocket();
            return;
        }

        if (IsMachinegun)
        {
            DrawBullet();
            return;
        }

        if (IsEnergyBolt)
        {
            DrawEnergyBolt();
            return;
        }

        DrawLaser();
    }

    private void UpdateRocketTrail(float dt)
    {
        // Emits at most one particle every 0.03 s and keeps at most 10 alive. With lives of 0.3 to
        // 0.5 s, ten or more would be alive at once, so the cap usually limits emission.
        _trailTimer -= dt;
        if (_trailTimer <= 0)
        {
            _trailTimer = 0.03f;
            int maxParticles = 10;
            if (TrailParticles.Count < maxParticles)
            {
                float life = (float)GD.RandRange(0.3, 0.5);
                TrailParticles.Add(new Dictionary<string, object>
                {
                    { "worldPos", GlobalPosition },
                    { "life", life },
                    { "maxLife", life },
                    { "size", (float)GD.RandRange(2, 4) }
                });
            }
        }

        // Iterating backwards lets RemoveAt run without skipping entries.
        for (int i = TrailParticles.Count - 1; i >= 0; i--)
        {
            TrailParticles[i]["life"] = (float)TrailParticles[i]["life"] - dt;
            if ((float)TrailParticles[i]["life"] <= 0)
            {
                TrailParticles.RemoveAt(i);
            }
        }
    }

    private void DrawRocketTrail()
    {
        foreach (var p in TrailParticles)
        {
            float life = (float)p["life"];
            if (life <= 0) continue;
            // f falls from 1 to 0 over a particle's life, so it shrinks, fades, and shifts from r
            // 1, g 0.5 toward r 0.8, g 0.1.
            float f = life / (float)p["maxLife"];
            var wp = (Vector2)p["worldPos"];
            // Subtracting GlobalPosition makes the stored world points stay put while the rocket
            // moves.
            Vector2 localPos = wp - GlobalPosition;
            float r = Mathf.Lerp(0.8f, 1f, f);
            float g = Mathf.Lerp(0.1f, 0.5f, f);
            DrawCircle(localPos, (float)p["size"] * f, new Color(r, g, 0, f * 0.7f));
        }
    }

    private void DrawBullet()
    {
        if (_spriteTexture != null) return;

        var dir = Velocity.Normalized();
        Vector2 startPos = -dir * 6;
        Vector2 endPos = dir * 2;

        DrawLine(startPos, endPos, new Color(1f, 0.85f, 0.3f, 0.9f), 1.0f);
        DrawCircle(endPos, 0.8f, new Color(1f, 1f, 0.8f, 1));
    }

    private void DrawEnergyBolt()
    {
        var dir = Velocity.Normalized();
        Vector2 startPos = -dir * 8;
        Vector2 endPos = dir * 4;

        // Three stacked lines form a wide faint halo, a mid layer and a bright narrow core.
        DrawLine(startPos * 1.3f, endPos, new Color(0.88f, 0.25f, 0.98f, 0.15f), 8f);
        DrawLine(startPos, endPos, new Color(0.88f, 0.25f, 0.98f, 0.5f), 4f);
        DrawLine(startPos * 0.5f, endPos * 0.8f, new Color(1f, 0.7f, 1f, 0.9f), 2f);
        DrawCircle(endPos, 2f, new Color(1f, 0.7f, 1f, 0.8f));
    }

    private void DrawLaser()
    {
        if (_spriteTexture != null) return;

        var dir = Velocity.Normalized();
        Vector2 startPos = -dir * 10;
        Vector2 endPos = dir * 5;

        Color c = IsEnemyProjectile ? new Color(0f, 1f, 0f, 1) : new Color(1f, 0.1f, 0.1f, 1);
        DrawLine(startPos * 1.2f, endPos, new Color(c.R, c.G, c.B, 0.15f), 6f);
        DrawLine(startPos, endPos, new Color(c.R, c.G, c.B, 0.5f), 3f);

        Color innerC = IsEnemyProjectile ? new Color(0.7f, 1f, 0.7f, 1) : new Color(1f, 0.7f, 0.7f, 1);
        DrawLine(startPos * 0.6f, endPos * 0.8f, innerC, 1.5f);
    }

    private void DrawRocket()
    {
        DrawRocketTrail();

        if (_spriteTexture != null) return;

        Vector2 dir = Velocity.Normalized();
        // dir turned 90 degrees, used to offset points sideways.
        Vector2 perp = new Vector2(-dir.Y, dir.X);

        Vector2 p1 = dir * 8;
        Vector2 p2 = -dir * 6 + perp * 3;
        Vector2 p3 = -dir * 6 - perp * 3;
        Vector2 p4 = -dir * 8 + perp * 4;
        Vector2 p5 = -dir * 8 - perp * 4;

        Color c = new Color("#ff4444");
        // The vertices trace the nose p1, one side, both fins p4 and p5 at the rear, and the other
        // side, pinching in at -5 between body and fins.
        DrawColoredPolygon(new Vector2[] { p1, p2, -dir * 5 + perp * 2.5f, p4, p5, -dir * 5 - perp * 2.5f, p3 }, c, null);

        // Exhaust glow drawn 10 px behind the centre.
        Vector2 p8 = -dir * 10;
        DrawCircle(p8, 3f, new Color(1f, 0.6f, 0, 0.6f));
        DrawCircle(p8, 1.5f, new Color(1f, 1f, 0.5f, 0.8f));
    }
}
