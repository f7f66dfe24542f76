/*
 * A drawing surface for recorded paths, with named layers, a clip stack, and filled or stroked
 * paths in packed colours.
 */
namespace DravaZo.Desktop.Liquid;

internal interface ILiquidCanvas
{
    void DrawLayer(LiquidLayer layer);

    void PushClip(LiquidPath path);
    void PopClip();
    void Fill(LiquidPath path, uint argb);

    void Stroke(LiquidPath path, uint argb, float width);
}

internal enum LiquidLayer
{
    Logo,
    Glass,
    Ghost,
    Letters,
}
