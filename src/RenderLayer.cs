/*
 * Integer layer values in ascending order, from Background at 0 to Indicator at 20, mostly two
 * apart.
 */
using Godot;

public class RenderLayer
{
    public const int Background = 0;
    public const int Floor = 2;
    public const int Module = 4;
    public const int TurretBase = 6;
    public const int TurretBarrel = 8;
    public const int Projectile = 10;
    public const int Effect = 12;
    public const int FloatingText = 14;
    public const int Indicator = 20;
}
