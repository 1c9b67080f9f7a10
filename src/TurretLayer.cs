/*
 * Hands this node's draw pass to its parent ShipGrid's turret overlays.
 */
using Godot;

public partial class TurretLayer : Node2D {
	public override void _Draw() {
		// Without a ShipGrid parent, nothing is drawn.
		if (GetParent() is ShipGrid grid)
			grid.DrawTurretOverlays();
	}
}
