using Godot;
using System.Collections.Generic;

public partial class Starfield : Node2D
{
	// Tile size — bigger than screen so stars are never absent at edges
	private float _tileW = 2880f;
	/// <summary>
	/// Nebula tiles are twice the star tile size, so their repetition is less noticeable.
	/// </summary>
	private float _tileH = 2160f;
	private float _nebTileW = 5760f;
	private float _nebTileH = 4320f;

	private const float StarBaseSpeed = 80f;

	private float _starScrollOffset = 0f;
	private float _nebScrollOffset = 0f;

	private const float FarScrollMult = 0.6f;   // far layer: 0.6x base speed
	private const float NearScrollMult = 1.0f;  // near layer: 1.0x base speed
	private const float NebScrollMult = 0.2f;

	private int _farStarCount = 400;
	private int _nearStarCount = 225;
	private int _nebulaCount = 8;

	private List<StarData> _farStars = new();
	private List<StarData> _nearStars = new();
	private List<NebulaData> _nebulae = new();

	private class StarData
	{
		public Vector2 Pos;
		public float Size;
		public float Brightness;
		public Color StarColor;
	}

	private class NebulaData
	{
		public Vector2 Pos;
		public float Radius;
		public Color NebulaColor;
	}

	public override void _Ready()
	{
		// Generate nebulae — positions in tile space
		for (int i = 0; i < _nebulaCount; i++)
		{
			_nebulae.Add(new NebulaData
			{
				Pos = new Vector2(GD.Randf() * _nebTileW, GD.Randf() * _nebTileH),
				Radius = GD.RandRange(200, 600),
				NebulaColor = new Color(
					(float)GD.RandRange(0.02, 0.06),
					(float)GD.RandRange(0.03, 0.10),
					(float)GD.RandRange(0.08, 0.18),
					(float)GD.RandRange(0.03, 0.08)
				)
			});
		}

		// Generate far-layer stars — positions in tile space
		for (int i = 0; i < _farStarCount; i++)
		{
			_farStars.Add(new StarData
			{
				Pos = new Vector2(GD.Randf() * _tileW, GD.Randf() * _tileH),
				Size = (float)GD.RandRange(0.8, 1.2),
				Brightness = (float)GD.RandRange(0.3, 0.6),
				StarColor = GetRandomStarColor()
			});
		}

		// Generate near-layer stars — positions in tile space
		for (int i = 0; i < _nearStarCount; i++)
		{
			_nearStars.Add(new StarData
			{
				Pos = new Vector2(GD.Randf() * _tileW, GD.Randf() * _tileH),
				Size = (float)GD.RandRange(1.2, 2.0),
				Brightness = (float)GD.RandRange(0.6, 1.0),
				StarColor = GetRandomStarColor()
			});
		}
	}

	private static Color GetRandomStarColor()
	{
		float r = GD.Randf();
		// 70% of stars are near white, 20% blue and 10% warm.
		if (r < 0.7f) return new Color(0.85f, 0.88f, 0.95f, 1f);
		if (r < 0.9f) return new Color(0.6f, 0.7f, 1.0f, 1f);
		return new Color(1.0f, 0.9f, 0.7f, 1f);
	}

	public override void _Process(double delta)
	{
		float dt = (float)delta;

		// The GameState autoload must exist at /root, or this lookup fails every frame.
		var state = GetNode<GameState>("/root/GameState");

		// effectiveMult scales with speed: 0 at speed 0, ~1.0 at baseline (60)
		// Only accumulate offset when thrusters are active (speed > 0)
		float effectiveMult = state.CurrentSpeed > 0f
			? Mathf.Clamp(state.CurrentSpeed / 60f, 0f, 3f)
			: 0f;

		if (effectiveMult > 0f)
		{
			// Above baseline the star speed grows with the square root, so at 3x speed (180) stars
			// scroll about 1.73x, or roughly 139 px/s for the near layer.
			float speedMult = effectiveMult > 1f ? Mathf.Sqrt(effectiveMult) : effectiveMult;
			_starScrollOffset += StarBaseSpeed * speedMult * dt;
			// Wrapping by five tile widths keeps the offset bounded; the near layer then moves by 5
			// tiles and the far layer (0.6x) by 3, so the drawn stars of both stay unchanged.
			if (_starScrollOffset > _tileW * 5f)
				_starScrollOffset -= _tileW * 5f;

			// Nebulae scroll much slower and independently
			_nebScrollOffset += 5f * effectiveMult * dt;
			// Wrapping keeps the offset between 0 and _nebTileW, so the tile range computed in
			// DrawTiledNebulae stays small.
			if (_nebScrollOffset > _nebTileW)
				_nebScrollOffset -= _nebTileW;
		}

		// Redraw is queued even when idle because the camera may still move.
		QueueRedraw();
	}

	public override void _Draw()
	{
		var vp = GetViewportRect().Size;
		// The inverse canvas transform maps screen corners to local space, so camera pan and zoom
		// are followed.
		var invTransform = GetCanvasTransform().AffineInverse();
		Vector2 worldTL = invTransform * Vector2.Zero;
		Vector2 worldBR = invTransform * vp;

		float visL = worldTL.X;
		float visR = worldBR.X;
		float visT = worldTL.Y;
		float visB = worldBR.Y;

		// Background
		DrawRect(new Rect2(visL, visT, visR - visL, visB - visT),
			new Color(0.02f, 0.02f, 0.04f, 1f), true);

		// Nebulae first (behind stars)
		DrawTiledNebulae(visL - 600f, visR + 600f,
						 visT - 600f, visB + 600f);

		// Far stars
		DrawTiledStars(_farStars, _tileW, _tileH, _starScrollOffset * FarScrollMult,
					   visL - 5, visR + 5, visT - 5, visB + 5);

		// Near stars
		DrawTiledStars(_nearStars, _tileW, _tileH, _starScrollOffset * NearScrollMult,
					   visL - 5, visR + 5, visT - 5, visB + 5);
	}

	private void DrawTiledStars(List<StarData> stars, float tileW, float tileH,
								float scrollOffset, float visL, float visR, float visT, float visB)
	{
		float normOffset = -scrollOffset;

		// Calculate which tiles are needed to fill the visible rect
		int tileStartX = Mathf.FloorToInt((visL - normOffset) / tileW);
		int tileEndX   = Mathf.FloorToInt((visR - normOffset) / tileW);
		int tileStartY = Mathf.FloorToInt(visT / tileH);
		int tileEndY   = Mathf.FloorToInt(visB / tileH);

		for (int ty = tileStartY; ty <= tileEndY; ty++)
		{
			float tileWorldY = ty * tileH;
			for (int tx = tileStartX; tx <= tileEndX; tx++)
			{
				float tileWorldX = normOffset + tx * tileW;

				foreach (var star in stars)
				{
					float wx = star.Pos.X + tileWorldX;
					float wy = star.Pos.Y + tileWorldY;

					// Frustum cull
					if (wx < visL || wx > visR || wy < visT || wy > visB) continue;

					DrawCircle(new Vector2(wx, wy), star.Size,
						new Color(star.StarColor.R, star.StarColor.G, star.StarColor.B, star.Brightness));
				}
			}
		}
	}

	private void DrawTiledNebulae(float visL, float visR, float visT, float visB)
	{
		float normOffset = -_nebScrollOffset;

		// Calculate which tiles are needed to fill the visible rect
		int tileStartX = Mathf.FloorToInt((visL - normOffset) / _nebTileW);
		int tileEndX   = Mathf.FloorToInt((visR - normOffset) / _nebTileW);
		int tileStartY = Mathf.FloorToInt(visT / _nebTileH);
		int tileEndY   = Mathf.FloorToInt(visB / _nebTileH);

		for (int ty = tileStartY; ty <= tileEndY; ty++)
		{
			float tileWorldY = ty * _nebTileH;
			for (int tx = tileStartX; tx <= tileEndX; tx++)
			{
				float tileWorldX = normOffset + tx * _nebTileW;

				foreach (var neb in _nebulae)
				{
					float wx = neb.Pos.X + tileWorldX;
					float wy = neb.Pos.Y + tileWorldY;

					// Frustum cull
					if (wx + neb.Radius < visL || wx - neb.Radius > visR) continue;
					if (wy + neb.Radius < visT || wy - neb.Radius > visB) continue;

					// Multi-layer glow
					for (int layer = 0; layer < 5; layer++)
					{
						float t = layer / 5f;
						// FarScrollMult doubles as the ring shrink factor here, so changing the
						// far-layer scroll speed also changes nebula glow: with 0.6, the five
						// rings run 100%, 88%, 76%, 64% and 52% of Radius.
						float r = neb.Radius * (1f - t * FarScrollMult);
						var col = new Color(neb.NebulaColor.R, neb.NebulaColor.G, neb.NebulaColor.B,
											neb.NebulaColor.A * (1f - t));
						DrawCircle(new Vector2(wx, wy), r, col);
					}
				}
			}
		}
	}
}
