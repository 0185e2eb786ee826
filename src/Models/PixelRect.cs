/*
 * Immutable pixel rectangle in doubles; Right and Bottom are X plus Width and Y plus Height.
 */
namespace LordaVik.Models;

public readonly record struct PixelRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2.0;
    public double CenterY => Y + Height / 2.0;
    public bool IsValid => Width > 0 && Height > 0;
}
