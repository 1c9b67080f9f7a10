/*
 * Draws a short-lived explosion as a Godot node. _Ready seeds particle lists from the configured
 * properties, _Process moves them every frame and frees the node once Elapsed reaches Duration,
 * and _Draw renders layered effects from those shared lists and the progress ratio
 * Elapsed/Duration. When EnemyTexture is set, the enemy is split into a grid of tinted polygon
 * fragments that fly outward and leave smoke puffs, and the effect is stretched to four to five
 * seconds. All properties, AlphaGrid included, must be set before the node enters the tree,
 * because _Ready reads them only once.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Explosion pixel art that destroys into fragments on death,
/// with fire and smoke trails.
/// </summary>
public partial class Explosion : Node2D
{
    /// <summary>
    /// Scales the core, shockwave, debris speed and size, and the particle counts; with an enemy
    /// texture it is raised to at least 1.5 times EnemyDrawSize.
    /// </summary>
    public float MaxRadius { get; set; } = 24f;
    /// <summary>
    /// Lifetime in seconds. _Ready overrides it: 0.35 for Shield, then a random 4 to 5 with a
    /// texture, and the texture branch wins because it runs second.
    /// </summary>
    public float Duration { get; set; } = 0.5f;
    /// <summary>
    /// Accumulated in _Process; the draw methods use Elapsed/Duration as their progress value.
    /// </summary>
    public float Elapsed { get; set; } = 0f;

    public enum Mode { Fire, Shield }
    public Mode ExplosionMode { get; set; } = Mode.Fire;

    public Texture2D EnemyTexture { get; set; } = null;
    /// <summary>
    /// On-screen size of the enemy, where 0 means the texture's larger dimension is used. It also
    /// sets the base fragment speed.
    /// </summary>
    public float EnemyDrawSize { get; set; } = 0f;
    public bool IsRocketExplosion { get; set; } = false;
    /// <summary>
    /// Write-only. Holds one flag per fragment grid cell in row-major order, and a false flag
    /// suppresses the fragment for that cell.
    /// </summary>
    public Godot.Collections.Array AlphaGrid
    {
        set
        {
            // Cleared first so that a second assignment replaces the grid instead of appending to
            // it.
            _alphaGrid.Clear();
            foreach (var a in value)
                _alphaGrid.Add((bool)a);
        }
    }

    /// <summary>
    /// Each debris entry uses the keys posX, posY, velX, velY, life, maxLife and size; sparks omit
    /// size, and fire particles add flicker.
    /// </summary>
    private List<Dictionary<string, float>> _debris = new();
    private List<Dictionary<string, float>> _sparks = new();
    private List<FragmentData> _fragments = new();
    private List<SmokeData> _smokeTrails = new();
    private List<Dictionary<string, float>> _fireParticles = new();
    private List<bool> _alphaGrid = new();

    private Color _colorCore = Colors.White;
    private Color _colorMid = new Color("#FF4400");
    private Color _colorOuter = new Color("#CC2200");
    private Color _colorEdge = new Color("#881100");

    /// <summary>
    /// Points are polygon vertices around the fragment's own origin, rotated by Angle when drawn;
    /// FireFlicker is the phase that drives its two flame blobs.
    /// </summary>
    private class FragmentData
    {
        public Vector2 Pos;
        public Vector2 Vel;
        public float Life;
        public float MaxLife;
        public float Size;
        public float Angle;
        public float AngularVel;
        public float SmokeTimer;
        public float FireFlicker;
        public Vector2[] Points;
    }

    /// <summary>
    /// A stationary smoke puff that fades and is removed from the list once Life reaches zero.
    /// </summary>
    private class SmokeData
    {
        public Vector2 Pos;
        public float Life;
        public float MaxLife;
        public float Size;
    }

    public override void _Ready()
    {
        // Shield swaps in its own palette and a shorter duration. A texture set afterwards still
        // overrides the duration.
        if (ExplosionMode == Mode.Shield)
        {
            _colorCore = new Color("#FFFFFF");
            _colorMid = new Color("#00E5FF");
            _colorOuter = new Color("#00B0FF");
            _colorEdge = new Color("#0077CC");
            Duration = 0.35f;
        }

        if (EnemyTexture != null)
        {
            GenerateFragments();
            // Fragments live 1.5 to 3 seconds, and the node frees itself at Duration, so the
            // longer duration lets them finish.
            Duration = (float)GD.RandRange(4.0, 5.0);
            if (EnemyDrawSize > 0)
                MaxRadius = Mathf.Max(MaxRadius, EnemyDrawSize * 1.5f);
        }

        if (IsRocketExplosion)
            GenerateFireParticles();

        // Example: MaxRadius 24 gives (int)14.4 + 4 = 18, which is capped to 10. A radius near
        // zero still yields 4.
        int debrisCount = Mathf.Min((int)(MaxRadius * 0.6f) + 4, 10);
        for (int i = 0; i < debrisCount; i++)
        {
            float ang = GD.Randf() * Mathf.Tau;
            // With MaxRadius 24, debris speeds fall between 30 and 96 pixels per second.
            float spd = (float)GD.RandRange(30.0, MaxRadius * 4.0);
            // The upper life bound is min(0.9 × Duration, 1): 0.45 with the default duration and
            // 0.315 for Shield.
            float life = (float)GD.RandRange(0.3, Mathf.Min(Duration * 0.9f, 1.0f));
            _debris.Add(new Dictionary<string, float>
            {
                { "posX", 0 }, { "posY", 0 },
                { "velX", Mathf.Cos(ang) * spd },
                { "velY", Mathf.Sin(ang) * spd },
                { "life", life }, { "maxLife", life },
                { "size", (float)GD.RandRange(1.5, MaxRadius * 0.15) },
            });
        }

        // Example: MaxRadius 24 gives 9 + 3 = 12, which is capped to 8 sparks.
        int sparkCount = Mathf.Min((int)(MaxRadius * 0.4f) + 3, 8);
        for (int i = 0; i < sparkCount; i++)
        {
            float ang = GD.Randf() * Mathf.Tau;
            float spd = (float)GD.RandRange(MaxRadius * 3.0, MaxRadius * 8.0);
            // With the default 0.5 s duration, spark lives range from 0.1 to 0.25 s.
            float life = (float)GD.RandRange(0.1, Mathf.Min(Duration * 0.5f, 0.5f));
            _sparks.Add(new Dictionary<string, float>
            {
                { "posX", 0 }, { "posY", 0 },
                { "velX", Mathf.Cos(ang) * spd },
                { "velY", Mathf.Sin(ang) * spd },
                { "life", life }, { "maxLife", life },
            });
        }
    }

    /// <summary>
    /// Only the grid geometry comes from the texture. Each kept cell becomes an irregular polygon
    /// roughly the size of an ellipse inscribed in the cell, scaled to draw size, and is drawn as a
    /// flat tint rather than with texture pixels.
    /// </summary>
    private void GenerateFragments()
    {
        int texW = EnemyTexture.GetWidth();
        int texH = EnemyTexture.GetHeight();
        int maxDim = Mathf.Max(texW, texH);
        float drawSize = EnemyDrawSize > 0 ? EnemyDrawSize : maxDim;

        // Larger enemies break into more pieces: a draw size of 40 gives 2×2, 60 gives 3×3 and 80
        // gives 4×4.
        int gridS = drawSize < 50 ? 2 : (drawSize < 70 ? 3 : 4);

        float fragW = (float)texW / gridS;
        float fragH = (float)texH / gridS;

        // Converts texture pixels to screen pixels; for example, a 32 px texture drawn at 64 gives
        // a factor of 2.
        float scaleFactor = EnemyDrawSize > 0 && maxDim > 0
            ? EnemyDrawSize / maxDim : 1f;
        float fragSize = Mathf.Max(fragW, fragH) * scaleFactor;

        for (int gy = 0; gy < gridS; gy++)
        {
            for (int gx = 0; gx < gridS; gx++)
            {
                int idx = gy * gridS + gx;
                // Cells past the end of a short or empty AlphaGrid are kept, so an unset grid
                // produces every fragment.
                if (_alphaGrid.Count > idx && !_alphaGrid[idx])
                    continue;

                Vector2 vel = Vector2.FromAngle(GD.Randf() * Mathf.Tau);
                // The base speed is at least 80. With EnemyDrawSize 64 it is 160, so launch speeds
                // range from 96 to 288.
                float speed = Mathf.Max(EnemyDrawSize * 2.5f, 80f);
                float velMag = (float)GD.RandRange(speed * 0.6, speed * 1.8);
                float life = (float)GD.RandRange(1.5, 3.0);

                // The integer overload includes both bounds, giving 5 to 8 vertices.
                int vertCount = GD.RandRange(5, 8);
                var verts = new Vector2[vertCount];
                float halfFragW = fragW * 0.5f;
                float halfFragH = fragH * 0.5f;
                for (int v = 0; v < vertCount; v++)
                {
                    // Vertices sit at evenly increasing angles with positive radii jittered to
                    // 60–100%, so the outline never crosses itself, which DrawPolygon needs.
                    float a = (float)v / vertCount * Mathf.Tau;
                    float d = (float)GD.RandRange(0.6, 1.0);
                    verts[v] = new Vector2(
                        Mathf.Cos(a) * halfFragW * d,
                        Mathf.Sin(a) * halfFragH * d) * scaleFactor;
                }

                _fragments.Add(new FragmentData
                {
                    Pos = Vector2.Zero, Vel = vel * velMag,
                    Life = life, MaxLife = life,
                    Size = fragSize, Angle = GD.Randf() * Mathf.Tau,
                    AngularVel = (float)GD.RandRange(-4.0, 4.0),
                    Points = verts, SmokeTimer = 0f,
                    FireFlicker = GD.Randf() * Mathf.Tau,
                });
            }
        }
    }

    private void GenerateFireParticles()
    {
        // The integer range gives 6 to 11 particles.
        int count = GD.RandRange(6, 11);
        for (int i = 0; i < count; i++)
        {
            float ang = GD.Randf() * Mathf.Tau;
            float spd = (float)GD.RandRange(40.0, 120.0);
            float life = (float)GD.RandRange(0.3, 0.7);
            _fireParticles.Add(new Dictionary<string, float>
            {
                { "posX", 0 }, { "posY", 0 },
                { "velX", Mathf.Cos(ang) * spd },
                { "velY", Mathf.Sin(ang) * spd },
                { "life", life }, { "maxLife", life },
                { "size", (float)GD.RandRange(2.0, 5.0) },
                { "flicker", GD.Randf() * Mathf.Tau },
            });
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        Elapsed += dt;
        // Freeing happens before any update, so the last frame does no wasted work.
        if (Elapsed >= Duration)
        {
            QueueFree();
            return;
        }

        // Dead debris keeps moving, but DrawDebris skips it. Damping is applied once per frame, so
        // at 60 fps speed drops to about 0.92^60 ≈ 0.7% after one second.
        foreach (var d in _debris)
        {
            d["posX"] += d["velX"] * dt;
            d["posY"] += d["velY"] * dt;
            d["velX"] *= 0.92f; d["velY"] *= 0.92f;
            d["life"] -= dt;
        }
        foreach (var s in _sparks)
        {
            s["posX"] += s["velX"] * dt;
            s["posY"] += s["velY"] * dt;
            s["velX"] *= 0.88f; s["velY"] *= 0.88f;
            s["life"] -= dt;
        }
        // Dead fragments are skipped entirely, so they also stop emitting smoke.
        foreach (var f in _fragments)
        {
            if (f.Life <= 0) continue;
            f.Pos += f.Vel * dt;
            f.Vel *= 0.998f;
            f.Life -= dt;
            f.Angle += f.AngularVel * dt;
            f.FireFlicker += dt * 12f;
            f.SmokeTimer += dt;
            // Each fragment emits a puff every 0.06 s, up to 80 live puffs in total. While the cap
            // is full, the timer keeps growing, so a puff spawns on the first frame a slot frees
            // up.
            if (f.SmokeTimer >= 0.06f && _smokeTrails.Count < 80)
            {
                f.SmokeTimer = 0f;
                float life = (float)GD.RandRange(0.4, 0.9);
                _smokeTrails.Add(new SmokeData
                {
                    Pos = f.Pos, Life = life, MaxLife = life,
                    Size = (float)GD.RandRange(2.5, 6.0),
                });
            }
        }
        foreach (var fp in _fireParticles)
        {
            if (fp["life"] <= 0) continue;
            fp["posX"] += fp["velX"] * dt;
            fp["posY"] += fp["velY"] * dt;
            fp["velX"] *= 0.9f; fp["velY"] *= 0.9f;
            fp["life"] -= dt;
            fp["flicker"] += dt * 15f;
        }

        // Iterating backwards keeps RemoveAt from shifting entries that have not been visited yet.
        for (int i = _smokeTrails.Count - 1; i >= 0; i--)
        {
            _smokeTrails[i].Life -= dt;
            if (_smokeTrails[i].Life <= 0)
                _smokeTrails.RemoveAt(i);
        }

        // _Draw only runs again when a redraw is requested, so this keeps the animation moving.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // t runs from 0 toward 1; it never reaches 1 here because the node is freed first.
        float t = Elapsed / Duration;

        // Calls are ordered back to front: smoke under fragments, under the core, shockwave,
        // debris, fire and sparks.
        DrawSmokeTrails(t);
        if (EnemyTexture != null)
            DrawFragments(t);
        DrawCore(t);
        DrawShockwave(t);
        DrawDebris(t);
        DrawFireParticles(t);
        DrawSparks(t);
    }

    private void DrawSmokeTrails(float t)
    {
        foreach (var s in _smokeTrails)
        {
            if (s.Life <= 0) continue;
            // sp falls from 1 to 0, so a puff lightens from 0.3 to 0.55 grey, loses alpha and
            // shrinks to half its size.
            float sp = s.Life / s.MaxLife;
            float alpha = sp * 0.55f;
            float radius = s.Size * (0.5f + sp * 0.5f);
            DrawCircle(s.Pos, radius,
                new Color(Mathf.Lerp(0.55f, 0.3f, sp),
                          Mathf.Lerp(0.55f, 0.3f, sp),
                          Mathf.Lerp(0.55f, 0.3f, sp),
                          alpha));
        }
    }

    private void DrawFragments(float t)
    {
        if (EnemyTexture == null) return;

        foreach (var f in _fragments)
        {
            if (f.Life <= 0) continue;
            float lp = f.Life / f.MaxLife;
            // The 0.4 power keeps fragments large for most of their life; at half life, scale is
            // 0.5^0.4 ≈ 0.76.
            float scale = Mathf.Pow(lp, 0.4f);
            if (f.Size * scale < 0.3f) continue;

            // glow rises from 0 to 1, so red fades quadratically and green fades linearly. Alpha
            // stays full until half life, then falls; at lp 0.25, alpha is 0.5.
            float glow = 1f - lp;
            float r = Mathf.Lerp(0.85f, 0.1f, glow * glow);
            float g = Mathf.Lerp(0.6f, 0f, glow);
            float alpha = Mathf.Clamp(lp * 2f, 0f, 1f);
            Color tintC = new Color(r, g, 0f, alpha);

            // The following draws are placed in the fragment's local space. The transform is reset
            // below so that other fragments and later effects are not offset.
            DrawSetTransform(f.Pos, f.Angle);
            var polyPts = new Vector2[f.Points.Length];
            var polyColors = new Color[f.Points.Length];
            for (int i = 0; i < f.Points.Length; i++)
            {
                polyPts[i] = f.Points[i] * scale;
                polyColors[i] = tintC;
            }
            DrawPolygon(polyPts, polyColors);

            for (int k = 0; k < 2; k++)
            {
                // Two flame blobs, 2.1 radians apart in phase, drift around the fragment center at
                // different rates on each axis.
                float ph = f.FireFlicker + k * 2.1f;
                float flicker = 0.4f + 0.6f * Mathf.Sin(ph);
                float fr = f.Size * 0.15f * scale * flicker;
                Vector2 fp = new Vector2(
                    Mathf.Cos(ph * 0.7f) * f.Size * 0.2f,
                    Mathf.Sin(ph * 1.3f) * f.Size * 0.2f) * scale;
                float rr = Mathf.Lerp(1f, 0.9f, flicker);
                float gg = Mathf.Lerp(0.8f, 0.2f, glow);
                float bb = Mathf.Lerp(0.1f, 0f, flicker);
                DrawCircle(fp, fr,
                    new Color(rr, gg, bb, lp * 0.8f * flicker));
            }

            DrawSetTransform(Vector2.Zero, 0);
        }
    }

    private void DrawFireParticles(float t)
    {
        foreach (var fp in _fireParticles)
        {
            if (fp["life"] <= 0) continue;
            // Radius and alpha both shrink linearly with remaining life, while the green channel
            // flickers between orange and yellow.
            float lp = fp["life"] / fp["maxLife"];
            var sz = fp["size"] * lp;
            float flicker = 0.5f + 0.5f * Mathf.Sin(fp["flicker"]);
            DrawCircle(
                new Vector2(fp["posX"], fp["posY"]),
                sz,
                new Color(1f,
                    Mathf.Lerp(0.3f, 0.8f, flicker),
                    0.1f,
                    lp * 0.9f));
        }
    }

    private void DrawCore(float t)
    {
        // With a texture, the core lasts 30% of Duration (1.2 to 1.5 s) but grows 1.8 times
        // larger.
        float coreDur = EnemyTexture != null ? 0.3f : 0.5f;
        float coreMax = EnemyTexture != null ? 1.8f : 0.6f;

        if (t > coreDur) return;
        float ct = t / coreDur;
        // Grows linearly over the first 20% of the phase, then shrinks to zero. Example: no
        // texture and MaxRadius 24 peak at 14.4 when ct is 0.2.
        float rad = ct < 0.2f
            ? MaxRadius * coreMax * (ct / 0.2f)
            : MaxRadius * coreMax * (1f - (ct - 0.2f) / 0.8f);
        float alpha = (1f - ct) * 0.95f;

        DrawCircle(Vector2.Zero, rad * 1.5f,
            new Color(_colorOuter.R, _colorOuter.G, _colorOuter.B, alpha * 0.35f));
        DrawCircle(Vector2.Zero, rad,
            new Color(_colorMid.R, _colorMid.G, _colorMid.B, alpha * 0.7f));
        // The white center appears only during the first 40% of the core phase, fading as ct
        // rises.
        if (ct < 0.4f)
        {
            float cp = (0.4f - ct) / 0.4f;
            DrawCircle(Vector2.Zero, rad * 0.5f,
                new Color(_colorCore.R, _colorCore.G, _colorCore.B, cp * 0.95f));
        }
    }

    private void DrawShockwave(float t)
    {
        float swDur = EnemyTexture != null ? 0.5f : 0.7f;
        float swMax = EnemyTexture != null ? 2.5f : 1.2f;
        float swW = EnemyTexture != null ? 3f : 2f;

        if (t > swDur) return;
        // The ring grows linearly to MaxRadius × swMax while its width thins to 30% of swW; for
        // example, 2 thins to 0.6.
        float swT = t / swDur;
        float swR = MaxRadius * swMax * swT;
        float alpha = (1f - swT) * 0.7f;
        float sw = Mathf.Max(swW - swT * swW * 0.7f, 0.5f);

        // Shield draws a second, fainter inner ring at 70% radius; Fire draws a single ring.
        if (ExplosionMode == Mode.Shield)
        {
            DrawArc(Vector2.Zero, swR, 0, Mathf.Tau, 24,
                new Color(_colorMid.R, _colorMid.G, _colorMid.B, alpha), sw);
            DrawArc(Vector2.Zero, swR * 0.7f, 0, Mathf.Tau, 20,
                new Color(_colorOuter.R, _colorOuter.G, _colorOuter.B, alpha * 0.5f),
                sw * 0.7f);
        }
        else
        {
            DrawArc(Vector2.Zero, swR, 0, Mathf.Tau, 24,
                new Color(_colorOuter.R, _colorOuter.G, _colorOuter.B, alpha), sw);
        }
    }

    private void DrawDebris(float t)
    {
        foreach (var d in _debris)
        {
            if (d["life"] <= 0) continue;
            float lp = d["life"] / d["maxLife"];
            Color col;
            // Fire debris cools from orange to dark red. Shield debris fades from the mid palette
            // color toward dark blue.
            if (ExplosionMode == Mode.Fire)
                col = new Color(
                    Mathf.Lerp(0.3f, 1f, lp),
                    Mathf.Lerp(0.05f, 0.25f, lp), 0f, lp * 0.9f);
            else
                col = new Color(
                    Mathf.Lerp(0.1f, _colorMid.R, lp),
                    Mathf.Lerp(0.3f, _colorMid.G, lp),
                    Mathf.Lerp(0.5f, _colorMid.B, lp),
                    lp * 0.8f);
            DrawCircle(new Vector2(d["posX"], d["posY"]), d["size"] * lp, col);
        }
    }

    private void DrawSparks(float t)
    {
        foreach (var s in _sparks)
        {
            if (s["life"] <= 0) continue;
            float lp = s["life"] / s["maxLife"];
            Color col;
            if (ExplosionMode == Mode.Fire)
                col = new Color(1f,
                    Mathf.Lerp(0.15f, 0.4f, lp),
                    Mathf.Lerp(0f, 0.1f, lp), lp);
            else
                col = new Color(
                    Mathf.Lerp(0.3f, 1f, lp),
                    Mathf.Lerp(0.7f, 1f, lp),
                    1f, lp);
            // Sparks are fixed 1.5 px dots that shrink and fade with remaining life.
            DrawCircle(new Vector2(s["posX"], s["posY"]), 1.5f * lp, col);
        }
    }
}
