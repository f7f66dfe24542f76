/*
 * Records a shape as an ordered list of drawing steps for a canvas to replay. Each builder call
 * appends one step and returns the same path, so calls can chain.
 */
using System.Collections.Generic;

namespace DravaZo.Desktop.Liquid;

internal sealed class LiquidPath
{
    internal readonly List<Step> Steps = new();
    bool open;

    internal bool IsEmpty => Steps.Count == 0;

    internal LiquidPath MoveTo(float x, float y)
    {
        Steps.Add(new Step(Kind.Move, x, y));
        open = true;
        return this;
    }

    internal LiquidPath LineTo(float x, float y)
    {
        // With no open subpath, a line point is recorded as a move. For example, LineTo(3, 4) on a
        // fresh path records Move(3, 4).
        if (!open)
            return MoveTo(x, y);
        Steps.Add(new Step(Kind.Line, x, y));
        return this;
    }

    internal LiquidPath QuadTo(float cx, float cy, float x, float y)
    {
        Steps.Add(new Step(Kind.Quad, cx, cy, x, y));
        return this;
    }

    internal LiquidPath Close()
    {
        Steps.Add(new Step(Kind.Close, 0, 0));
        open = false;
        return this;
    }

    internal LiquidPath Ellipse(float cx, float cy, float rx, float ry)
    {
        Steps.Add(new Step(Kind.Ellipse, cx, cy, rx, ry));
        open = false;
        return this;
    }

    /// <summary>
    /// Move and Line use A and B as the point. Quad adds the end point in C and D, and Ellipse
    /// holds the centre and then the radii.
    /// </summary>
    internal readonly record struct Step(Kind Kind, float A, float B, float C = 0, float D = 0);

    internal enum Kind : byte { Move, Line, Quad, Close, Ellipse }
}
