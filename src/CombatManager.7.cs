using Godot;

public partial class CombatManager : Node2D
{
}
