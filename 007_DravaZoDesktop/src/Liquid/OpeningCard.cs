/*
 * Centres the splash card for a window size and display scale, and supplies its label, shadow
 * settings and light or dark colours as packed 32-bit values.
 */
using System;

namespace DravaZo.Desktop.Liquid;

internal readonly record struct OpeningCard(
    float Left, float Top, float Width, float Height, float Radius,
    float LogoLeft, float LogoTop, float LogoSize,
    float LabelTop, float LabelHeight, float Scale)
{
    internal const string Label = "DravaZo loading";

    internal const uint ShadowRing = 0x03173C56;

    internal const int ShadowRings = 8;

    internal static OpeningCard For(float width, float height, float scale)
    {
        var logo = LogoSizeFor(width, height, scale);
        var labelHeight = 33 * scale;
        // The logo gets 32-unit side margins, 24 units above and 16 units before the label. For
        // example, a 1000×800 window at scale 1 gives a 336 logo and a 400×433 card placed at
        // (300, 183.5).
        var cardWidth = logo + 64 * scale;
        var cardHeight = logo + 64 * scale + labelHeight;
        var left = (width - cardWidth) / 2;
        var top = (height - cardHeight) / 2;
        return new OpeningCard(
            left, top, cardWidth, cardHeight, 16 * scale,
            left + 32 * scale, top + 24 * scale, logo,
            top + 24 * scale + logo + 16 * scale, labelHeight, scale);
    }

    internal static float LogoSizeFor(float width, float height, float scale)
        => MathF.Round(Math.Min(380, Math.Min(width, height) / scale * 0.42f) * scale);

    internal static uint Background(bool dark) => dark ? 0xFF070C11 : 0xFFCBD8E5;

    internal static uint Surface(bool dark) => dark ? 0xFF121C25 : 0xFFFFFFFF;

    internal static uint Text(bool dark) => dark ? 0xFFE1EDF6 : 0xFF1C3444;
}
