/*
 * Draws combat overlays in the node's local space: slow fields, the stasis beam, drones with
 * health bars, repair beams, boarding-pod glows, point-defense tracers and the ship's shield
 * bubble. Each routine subtracts GlobalPosition from world positions read from dictionaries or
 * nodes, and multiplies line widths by _zoomInv. Animation comes from timers such as
 * BeamPulseTime, ShipGrid.BobTime and the shield boot, shutdown and pulse timers, which are read
 * here but never changed. DrawShieldBubble picks one shield state and builds it from
 * DrawShieldEllipse, DrawShieldFill and DrawShieldHexSegments. All of these are CanvasItem draw
 * calls, which Godot accepts only during a draw pass.
 */
using Godot;
using System.Collections.Generic;

public partial class CombatManager : Node2D
{
	private void DrawSlowFields()
	{
		float time = BeamPulseTime;
		float zm = _zoomInv;
		foreach (Godot.Collections.Dictionary f in ActiveSlowFields)
		{
			Vector2 lp = (Vector2)f["pos"] - GlobalPosition;
			float slowRange = (float)f["range"];
			// The outline alpha swings between 0.10 and 0.20.
			float alpha = 0.15f + Mathf.Sin(time * 2f) * 0.05f;
			DrawArc(lp, slowRange, 0f, Mathf.Tau, 32, new Color(0.4f, 0.7f, 0.95f, alpha), 1.5f * zm);
			for (int i = 0; i < 3; i++)
			{
				// Three ripples, a third of a cycle apart, grow from the centre out to slowRange.
				// At time 0 their phases are 0, 0.33 and 0.66.
				float phase = (time * 0.8f + i * 0.33f) % 1f;
				float r = slowRange * phase;
				float ra = (1f - phase) * 0.12f;
				// Ripple alpha falls as the ripple grows. Ripples past a phase of about 0.917,
				// where alpha would be 0.01 or less, are skipped.
				if (!(ra > 0.01f))
				{
					continue;
				}
				DrawArc(lp, r, 0f, Mathf.Tau, 24, new Color(0.5f, 0.8f, 1f, ra), 1f * zm);
			}
		}
	}

	private void DrawStasisBeam()
	{
		if (ActiveStasisTarget == null || !GodotObject.IsInstanceValid(ActiveStasisTarget))
		{
			return;
		}
		Vector2 lp = _stasisBeamPos - GlobalPosition;
		Vector2 lt = ActiveStasisTarget.GlobalPosition - GlobalPosition;
		float pulse = Mathf.Sin(BeamPulseTime * 4f) * 0.3f + 0.7f;
		float zm = _zoomInv;
		DrawLine(lp, lt, new Color(0.8f, 0.9f, 1f, 0.4f * pulse), 2f * zm);
		float targetAlpha = 0.2f + Mathf.Sin(BeamPulseTime * 6f) * 0.1f;
		DrawArc(lt, ActiveStasisTarget.Size * 1.5f, 0f, Mathf.Tau, 16, new Color(0.9f, 0.95f, 1f, targetAlpha), 2f * zm);
		for (int i = 0; i < 5; i++)
		{
			// Five motes, 0.2 apart, move from the beam origin to the target and fade on the way.
			// At t = 0.5 a mote is halfway along with alpha 0.15.
			float t = (BeamPulseTime * 0.5f + i * 0.2f) % 1f;
			Vector2 p = lp.Lerp(lt, t);
			DrawCircle(p, 2f * zm, new Color(1f, 1f, 1f, (1f - t) * 0.3f));
		}
	}

	private void DrawDrones()
	{
		if (ShipGrid == null)
		{
			return;
		}
		int cnt = 0;
		foreach (Godot.Collections.Dictionary d in ActiveDrones)
		{
			if (!(bool)d["alive"])
			{
				continue;
			}
			// Dead drones are skipped before counting, so at most 20 living drones are drawn.
			if (cnt >= 20)
			{
				break;
			}
			cnt++;
			Vector2 lpos = (Vector2)d["pos"] - GlobalPosition;
			float heading = (float)d["heading"];
			if (TexFighterDrone != null)
			{
				float size = 42f;
				Rect2 r = new Rect2(-size * 0.5f, -size * 0.5f, size, size);
				// The sprite is turned half a turn from the raw heading. The transform is reset
				// right after so later draw calls are not rotated.
				DrawSetTransform(lpos, heading + Mathf.Pi, Vector2.One);
				DrawTextureRect(TexFighterDrone, r, false);
				DrawSetTransform(Vector2.Zero);
			}
			else
			{
				Color gc = new Color(0.5f, 0.8f, 0.77f, 0.9f);
				// The fallback triangle has its nose 6 units ahead and two wing points 5 units out
				// at ±2.4 radians from the heading.
				Vector2 ff = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading));
				Vector2 nose = lpos + ff * 6f;
				Vector2 lw = lpos + ff.Rotated(2.4f) * 5f;
				Vector2 rw = lpos + ff.Rotated(-2.4f) * 5f;
				DrawColoredPolygon(new Vector2[3] { nose, lw, rw }, gc);
			}
			// max_hp is raised to at least 1 before dividing. Drones at or above full health get
			// no bar.
			float hR = (float)d["hp"] / Mathf.Max((float)d["max_hp"], 1f);
			if (!(hR < 1f))
			{
				continue;
			}
			float barW = 48f;
			float barH = 3f;
			float y = lpos.Y - 28f;
			float x = lpos.X - barW * 0.5f;
			DrawRect(new Rect2(x - 1f, y - 1f, barW + 2f, barH + 2f), new Color(0f, 0f, 0f, 0.7f));
			DrawRect(new Rect2(x, y, barW, barH), new Color(0.15f, 0.1f, 0.1f));
			Color barC = new Color(0f, 0.85f, 0.5f);
			// Below 0.3 the bar is red, below 0.6 yellow, otherwise green. For example, hR 0.45
			// gives a yellow fill 21.6 units wide.
			if (hR < 0.3f)
			{
				barC = new Color(0.9f, 0.2f, 0.15f);
			}
			else if (hR < 0.6f)
			{
				barC = new Color(0.95f, 0.75f, 0.1f);
			}
			DrawRect(new Rect2(x, y, barW * hR, barH), barC);
		}
	}

	private void DrawRepairBeamsVisual()
	{
		float zm = _zoomInv;
		foreach (Godot.Collections.Dictionary r in ActiveRepairBeams)
		{
			Vector2 lf = (Vector2)r["from"] - GlobalPosition;
			Vector2 lt = (Vector2)r["to"] - GlobalPosition;
			Color col = new Color(0.2f, 0.9f, 0.5f, 0.5f);
			// A wide faint line sits under a thin pulsing one, and an 8-unit cross marks the
			// target end.
			float pulse = Mathf.Sin(BeamPulseTime * 4f) * 0.15f + 0.85f;
			DrawLine(lf, lt, new Color(0.2f, 0.9f, 0.5f, 0.15f * pulse), 5f * zm);
			DrawLine(lf, lt, new Color(col.R, col.G, col.B, col.A * pulse), 1.5f * zm);
			DrawLine(lt + new Vector2(-4f, 0f), lt + new Vector2(4f, 0f), col, 1f * zm);
			DrawLine(lt + new Vector2(0f, -4f), lt + new Vector2(0f, 4f), col, 1f * zm);
		}
	}

	private void DrawBoardingPods()
	{
		foreach (Godot.Collections.Dictionary p in BoardingPods)
		{
			// Pods whose target is no longer a valid instance are skipped. A valid target is used
			// as an Enemy to read its Size.
			Node2D tObj = (Node2D)(GodotObject)p["target"];
			if (!GodotObject.IsInstanceValid(tObj))
			{
				continue;
			}
			Enemy et = (Enemy)tObj;
			Vector2 pos = et.GlobalPosition - GlobalPosition;
			float pulse = Mathf.Sin(BeamPulseTime * 5f) * 0.2f + 0.8f;
			DrawCircle(pos, et.Size + 4f, new Color(1f, 0.54f, 0.4f, 0.1f * pulse));
		}
	}

	private void DrawShieldBubble()
	{
		// The GameState lookup runs before the ShipGrid null check.
		GameState gs = GetNode<GameState>("/root/GameState");
		if (ShipGrid == null)
		{
			return;
		}
		if (gs.MaxShield <= 0f || gs.ShieldCount == 0)
		{
			return;
		}
		// The cached radii are only recomputed when flagged dirty.
		if (_shieldRadiiDirty)
		{
			UpdateShieldRadiiCache();
		}
		Vector2 center = (Vector2)ShipGrid.GetShipBounds()["center"] - GlobalPosition;
		float x0 = _cachedShieldRadii.X;
		float y0 = _cachedShieldRadii.Y;
		// capR is the shield fill fraction, for example 30 of 120 gives 0.25.
		float capR = gs.CurrentShield / Mathf.Max(gs.MaxShield, 1f);
		float time = ShipGrid.BobTime;
		// Shutdown takes priority over all other states. At progress 0.5 the ring is drawn at 0.65
		// of full size in colour (0.5, 0.75, 0.6), flickering at 30 radians per second.
		if (ShieldShutdownAnim > 0f)
		{
			float progress = ShieldShutdownAnim / ShieldShutdownDuration;
			float dr = 0.3f + progress * 0.7f;
			float flicker = Mathf.Sin(ShieldShutdownAnim * 30f) * 0.5f + 0.5f;
			float alpha = progress * flicker * 0.8f;
			float x = x0 * dr;
			float y = y0 * dr;
			float red = Mathf.Lerp(0f, 1f, 1f - progress);
			float green = Mathf.Lerp(0.9f, 0.6f, 1f - progress);
			float blue = Mathf.Lerp(1f, 0.2f, 1f - progress);
			DrawShieldEllipse(center, x, y, new Color(red, green, blue, alpha), 3f);
			DrawShieldEllipse(center, x + 2f, y + 1f, new Color(1f, 1f, 1f, alpha * 0.4f), 1.5f);
			return;
		}
		if (gs.ShieldDown)
		{
			// rem is 1 when ShieldDownTimer is 5. Only while the timer is above 3.5 does an orange
			// ring show, fading from alpha 0.4 at 5 down to 0 at 3.5.
			float rem = gs.ShieldDownTimer / 5f;
			if (rem > 0.7f)
			{
				float fr = (rem - 0.7f) / 0.3f;
				DrawShieldEllipse(center, x0, y0, new Color(1f, 0.6f, 0.2f, fr * 0.4f), 2f);
				DrawShieldEllipse(center, x0 + 3f, y0 + 2f, new Color(1f, 1f, 1f, fr * 0.15f), 1f);
			}
			return;
		}
		// With no charge and no boot animation running, nothing is drawn.
		if (capR <= 0f && ShieldBootAnim <= 0f)
		{
			return;
		}
		float pulse = 0f;
		if (ShieldPulseTimer > 0f)
		{
			// The impact pulse starts at 1 when ShieldPulseTimer is 0.3 and drops to 0 with it.
			pulse = ShieldPulseTimer / 0.3f;
		}
		float shimmer = Mathf.Sin(time * 1.8f) * 0.5f + 0.5f;
		float alpha2 = shimmer * 0.08f;
		float bScale = 1f + shimmer * 0.008f;
		float lowEnergy = 0f;
		float lowScale = 0f;
		// Below 30% charge the shield flickers faster and gets brighter. lowScale rises from 0 at
		// capR 0.3 toward 1 as capR approaches 0.
		if (capR < 0.3f && capR > 0f)
		{
			lowEnergy = Mathf.Sin(time * 6f) * 0.5f + 0.5f;
			lowScale = (0.3f - capR) / 0.3f;
			alpha2 += lowEnergy * 0.12f;
		}
		float breath = Mathf.Sin(time * 2.5f) * 0.04f + 0.04f;
		float bootR = 1f;
		float bootA = 1f;
		if (ShieldBootAnim > 0f)
		{
			// Boot progress bp runs from 0 to 1. Over the first 70% the radius grows from 0.3 to
			// 1.0. After that it overshoots to 1.08 at bp 0.85 and settles back to 1. The ripple
			// frequency falls from 25 to 7, and alpha gets up to 0.5 extra during the first 15%.
			float bp = 1f - ShieldBootAnim / ShieldBootDuration;
			if (bp < 0.7f)
			{
				bootR = 0.3f + bp * 1f;
			}
			else
			{
				float snap = (bp - 0.7f) / 0.3f;
				bootR = 1f + Mathf.Sin(snap * Mathf.Pi) * 0.08f;
			}
			float rippleFreq = 25f - bp * 18f;
			float ripple = Mathf.Sin(ShieldBootAnim * rippleFreq) * 0.5f + 0.5f;
			float dissolve = (1f - bp) * 0.6f;
			bootA = 0.4f + 0.6f * (1f - dissolve * (1f - ripple));
			if (bp < 0.15f)
			{
				bootA += (0.15f - bp) / 0.15f * 0.5f;
			}
		}
		float x2 = x0 * bootR * bScale;
		float y2 = y0 * bootR * bScale;
		float outerAlpha = (0.35f + capR * 0.25f + pulse * 0.4f + alpha2) * bootA;
		float outerW = 3.5f + pulse * 3f;
		// For example, capR 0.15 gives lowScale 0.5 and an outline colour of about (0.3, 0.82,
		// 0.83), shifting from cyan toward red.
		float cR = Mathf.Lerp(0f, 1f, lowScale * 0.6f);
		float cG = Mathf.Lerp(0.9f, 0.5f, lowScale * 0.4f);
		float cB = Mathf.Lerp(1f, 0.3f, lowScale * 0.5f);
		DrawShieldEllipse(center, x2, y2, new Color(cR, cG, cB, outerAlpha), outerW);
		float segAlpha = (0.04f + capR * 0.06f + pulse * 0.06f + alpha2 * 0.3f) * bootA;
		DrawShieldFill(center, x2 - 4f, y2 - 3f, new Color(0.1f, 0.35f, 0.85f, segAlpha));
		// Once booted, four short highlight arcs, each 0.06 radians long and spaced 0.08 apart,
		// travel around the ellipse at 1.2 radians per second.
		if (ShieldBootAnim <= 0f)
		{
			float hexAnim = time * 1.2f % (Mathf.Pi * 2f);
			for (int h = 0; h < 4; h++)
			{
				float ang = hexAnim + h * 0.08f;
				Vector2 sp = center + new Vector2(Mathf.Cos(ang) * x2, Mathf.Sin(ang) * y2);
				float ep = ang + 0.06f;
				Vector2 ep2 = center + new Vector2(Mathf.Cos(ep) * x2, Mathf.Sin(ep) * y2);
				float hAlpha = (0.15f + shimmer * 0.1f) * bootA;
				DrawLine(sp, ep2, new Color(0.8f, 1f, 1f, hAlpha), 2.5f * _zoomInv);
			}
		}
		if (ShieldBootAnim > 0f)
		{
			float bp2 = 1f - ShieldBootAnim / ShieldBootDuration;
			float rA = (1f - bp2) * 0.5f * bootA;
			float rW = 1.5f + (1f - bp2) * 2f;
			DrawShieldEllipse(center, x2 + 4f, y2 + 3f, new Color(0.5f, 1f, 1f, rA), rW);
		}
		// As the pulse decays, the white ring spreads up to 12 units beyond the shield.
		if (pulse > 0f)
		{
			float spread = (1f - pulse) * 12f;
			float impAlpha = pulse * 0.35f;
			DrawShieldEllipse(center, x2 + spread, y2 + spread * 0.8f, new Color(1f, 1f, 1f, impAlpha), 1.5f);
			DrawShieldEllipse(center, x2 - 3f, y2 - 2f, new Color(0.3f, 1f, 1f, pulse * 0.2f), 2f);
		}
		// breath is passed in as the shimmer argument, so it adds 0 to 0.08 to the segment alpha.
		DrawShieldHexSegments(center, x2, y2, capR, breath);
	}

	private void DrawShieldHexSegments(Vector2 center, float rx, float ry, float ratio, float shimmer)
	{
		float zm = _zoomInv;
		// Six chevrons rotate at 0.3 radians per second. Each one joins two points at ±0.07
		// radians just inside the ellipse to a tip just outside it.
		int seg = 6;
		float hexAlpha = 0.06f + ratio * 0.06f + shimmer;
		Color col = new Color(0f, 0.85f, 1f, hexAlpha);
		float rot = ShipGrid.BobTime * 0.3f;
		for (int i = 0; i < seg; i++)
		{
			float a1 = (float)i / seg * (Mathf.Pi * 2f) + rot;
			float gap = 0.07f;
			Vector2 p1 = center + new Vector2(Mathf.Cos(a1 - gap) * (rx - 2f), Mathf.Sin(a1 - gap) * (ry - 1f));
			Vector2 pm = center + new Vector2(Mathf.Cos(a1) * (rx + 1f), Mathf.Sin(a1) * (ry + 0.5f));
			Vector2 p2 = center + new Vector2(Mathf.Cos(a1 + gap) * (rx - 2f), Mathf.Sin(a1 + gap) * (ry - 1f));
			DrawLine(p1, pm, col, 1f * zm);
			DrawLine(pm, p2, col, 1f * zm);
		}
	}

	private void DrawPointDefenseLines()
	{
		float zm = _zoomInv;
		foreach (Godot.Collections.Dictionary l in ActivePointDefenseLines)
		{
			// Alpha is 1 when the timer is 0.12 and fades with it, which also shrinks the impact
			// dot.
			float alpha = (float)l["timer"] / 0.12f;
			Color col = new Color(1f, 0.85f, 0.3f, alpha * 0.9f);
			Vector2 lFrom = (Vector2)l["from"] - GlobalPosition;
			Vector2 lTo = (Vector2)l["to"] - GlobalPosition;
			DrawLine(lFrom, lTo, col, 1.5f * zm);
			DrawCircle(lTo, 3f * alpha * zm, new Color(1f, 0.6f, 0.2f, alpha * 0.7f));
		}
	}

	private void DrawShieldEllipse(Vector2 center, float rx, float ry, Color color, float width)
	{
		float w = width * _zoomInv;
		// When the radii differ by less than 2 units, a plain circle at their mean radius is
		// drawn. Otherwise the Y axis is scaled by ry/rx and a circle of radius rx is drawn, so
		// the stroke also thins vertically when ry is less than rx.
		if (Mathf.Abs(rx - ry) < 2f)
		{
			DrawArc(center, (rx + ry) * 0.5f, 0f, Mathf.Tau, 24, color, w);
			return;
		}
		Vector2 scale = new Vector2(1f, ry / Mathf.Max(rx, 0.01f));
		DrawSetTransform(center, 0f, scale);
		DrawArc(Vector2.Zero, rx, 0f, Mathf.Tau, 24, color, w);
		DrawSetTransform(Vector2.Zero);
	}

	private void DrawShieldFill(Vector2 center, float rx, float ry, Color col)
	{
		// Non-positive radii are skipped. Callers shrink the fill by 4 and 3 units, so a very
		// small shield ends up with no fill.
		if (rx <= 0f || ry <= 0f)
		{
			return;
		}
		int seg = 20;
		Vector2[] pts = new Vector2[seg];
		for (int i = 0; i < seg; i++)
		{
			float a = (float)i / seg * (Mathf.Pi * 2f);
			pts[i] = center + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
		}
		DrawColoredPolygon(pts, col);
	}
}
