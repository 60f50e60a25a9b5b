/*
 * Holds a screen rectangle as origin and size in pixels; IsUsable rejects rectangles such as
 * 1920×10.
 */
namespace XtremLight.Models;

/// <summary>Rectangle d'affichage en pixels, tel que remonté par les API natives.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>Faux sous vingt pixels de large ou de haut.</summary>
    public bool IsUsable => Width >= MinimumSide && Height >= MinimumSide;
    private const int MinimumSide = 20;
}
