/*
 * Animates liquid pouring into a circular vessel. Start begins a pour whose flow decays
 * exponentially, and Ready hands off to a Hermite-curve top-up; Ready may also skip the pour
 * entirely. Step advances everything by one frame. It derives the fill level from the filled
 * fraction of the circle, moves streams, drips, splash drops and bubbles, and drives a 48-column
 * wave model whose heights offset that level. Draw only reads that shared state to paint onto an
 * ILiquidCanvas. Phases run Empty, Pour, Finish, Done, and Full jumps straight to Done.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.Desktop;

/// <summary>Liquid pouring into the round logo until it is full.</summary>
internal sealed class LiquidLogo
{
    /// <summary>
    /// Bottom equals Centre plus Radius, so a level of Bottom is an empty vessel. Left and Right
    /// reach 20 units past the circle on each side and serve as both the x and y bounds of the box
    /// the liquid shapes fill.
    /// </summary>
    internal const float Centre = 500f, Radius = 411f, Bottom = 911f, Left = 69f, Right = 931f;
    /// <summary>
    /// Opaque ARGB colour; the other colours here use the same alpha-first layout.
    /// </summary>
    internal const uint Blue = 0xFF007ACC;
    /// <summary>
    /// Speeds are in units per second. PourDrift is the sideways offset a stream gains per second
    /// of falling, and WaveSpeed sets the wave stiffness in Waves.
    /// </summary>
    private const float Gravity = 13400f, PourSpeed = 650f, PourX = 408f, PourDrift = 240f, PourTop = 30f, WaveSpeed = 1.8f;
    private const int Columns = 48;

    private readonly Random random = new();
    /// <summary>
    /// Per-column wave offsets added to level, their rates, and scratch accelerations reused by
    /// Waves on each sub-step.
    /// </summary>
    private readonly float[] heights = new float[Columns];
    private readonly float[] speeds = new float[Columns];
    private readonly float[] acceleration = new float[Columns];
    /// <summary>
    /// At most one stream is attached to the pour at a time; detached ones keep falling until their
    /// tail meets their head.
    /// </summary>
    private readonly List<Stream> streams = [];
    private readonly List<Drop> drips = [];
    private readonly List<Drop> drops = [];
    private readonly List<Drop> bubbles = [];
    private float level = Bottom;
    /// <summary>
    /// fill is the pour's time constant in seconds; dripIn counts down to the next drip.
    /// </summary>
    private float fill = 1f, dripIn = 0.4f;
    /// <summary>
    /// t is seconds since Start and volume is the filled fraction of the circle, 0 to 1. over lifts
    /// the level by up to 90 units while settling. half and amp are the pool's half-width at the
    /// level and the wave scale.
    /// </summary>
    private float t, volume, flow, over, half, amp, dropIn, bubbleIn;
    private Phase phase = Phase.Empty;
    private Finish? finishing;

    /// <summary>True once the logo is full and the pour has completely stopped.</summary>
    internal bool Done => phase == Phase.Done;

    /// <summary>True once the logo reads as full (pour complete or wrap-up past the rim).</summary>
    internal bool Filled =>
        phase == Phase.Done ||
        (phase == Phase.Finish && t - finishing!.At >= finishing.Span);

    /// <summary>Begins the pour; it ends on its own once the logo is full.</summary>
    internal void Start(float fillSeconds)
    {
        // Acts only from the Empty phase, so later calls are ignored.
        if (phase != Phase.Empty)
        {
            return;
        }
        // Floors the time constant at 0.1 s so the flow formula in Step never divides by zero.
        fill = Math.Max(0.1f, fillSeconds);
        phase = Phase.Pour;
    }

    /// <summary>Steps from the pour into a wrap-up that tops the logo up, ending on its own; the quick wrap-up is shorter.</summary>
    internal void Ready(bool quick = true)
    {
        // Allowed from Empty or Pour only, so a second call cannot restart the wrap-up.
        if (phase is not (Phase.Empty or Phase.Pour))
        {
            return;
        }
        // The emptier the logo, the longer the wrap-up: quick with volume 0.6 gives 0.35 + 0.4 ×
        // 0.4 = 0.51 s.
        var extra = quick ? 0.35f + 0.4f * (1f - volume) : 0.5f + 0.6f * (1f - volume);
        phase = Phase.Finish;
        // Lead is the Hermite tangent that makes the wrap-up start at the current flow. For
        // example, flow 0.5 over 0.51 s with 0.4 still to fill gives 0.6375; it is capped at 2.5
        // and guarded against a zero remainder.
        finishing = new Finish(t, volume, extra, quick ? 0.2f : 0.3f, Math.Min(2.5f, flow * extra / Math.Max(0.01f, 1f - volume)));
    }

    /// <summary>Finishes the whole fill in one instant (reduced motion).</summary>
    internal void Full()
    {
        // A Finish placed in the past with zero span sends Step straight to its settled branch and
        // makes Draw's over reach 1 at once, so only the finished logo layer is drawn.
        phase = Phase.Done;
        finishing = new Finish(-10f, 1f, 0f, 0.01f, 0f);
        volume = 1f;
    }

    /// <summary>Smooth-step.</summary>
    private static float Ease(float x)
    {
        // Clamping lets callers pass raw elapsed-time ratios; anything below 0 reads as 0 and
        // anything above 1 as 1.
        x = Math.Clamp(x, 0f, 1f);
        return x * x * (3 - 2 * x);
    }

    private float Random(float low, float high) => low + (float)random.NextDouble() * (high - low);

    /// <summary>Speed of a raindrop at height <paramref name="y"/>; free fall from <see cref="PourTop"/> at <see cref="PourSpeed"/>.</summary>
    private static float FallSpeed(float y) => MathF.Sqrt(PourSpeed * PourSpeed + 2 * Gravity * Math.Max(0f, y - PourTop));

    /// <summary>Width of the falling stream for a given flow.</summary>
    private static float StreamWidth(float flow) => 150f * MathF.Sqrt(Math.Min(flow, 1.3f) / 1.3f) - 6f;

    /// <summary>Glass height holding that much liquid; solved by bisection over the ball's cross-section.</summary>
    private static float GlassHeight(float volume)
    {
        // Volumes outside 0 to 1 short-circuit to an empty or a full diameter.
        if (volume <= 0f) return 0f;
        if (volume >= 1f) return 2f * Radius;
        var low = 0f;
        var high = 2f * Radius;
        // Twenty-two halvings of the 822-unit diameter narrow the height to about 0.0002 units.
        for (var i = 0; i < 22; i++)
        {
            var mid = (low + high) / 2;
            var c = Radius - mid;
            // Area of the circular segment of height mid, as a fraction of the whole disc. At mid
            // = Radius, c is 0 and the fraction is one half, so volume 0.5 yields a height of 411.
            var held = (Radius * Radius * MathF.Acos(c / Radius) - c * MathF.Sqrt(Math.Max(0f, 2 * Radius * mid - mid * mid))) / (MathF.PI * Radius * Radius);
            if (held < volume) low = mid; else high = mid;
        }
        return (low + high) / 2;
    }

    /// <summary>One stream's fall position; wider streams sway more.</summary>
    private float StreamX(float y, Stream? stream) =>
        PourX + PourDrift * (FallSpeed(y) - PourSpeed) / Gravity +
        MathF.Sin(t * 7f - y * 0.011f) * Math.Min(5f, 1.5f + (stream?.W ?? 0f) / 40f);

    /// <summary>Fractional column under a horizontal position within the pool.</summary>
    private float Column(float x) => Math.Clamp((x - (Centre - half)) / (2 * half), 0f, 1f) * (Columns - 1);

    private float SurfaceAt(float x)
    {
        // With no pool width the wave columns have nowhere to sit, so the surface is flat.
        if (half <= 0) return level;
        var f = Column(x);
        // Keeps i at most Columns - 2 so i + 1 stays in range. k blends the two columns linearly,
        // and amp shrinks the wave where the pool is narrow.
        var i = Math.Min(Columns - 2, (int)f);
        var k = f - i;
        return level + (heights[i] * (1 - k) + heights[i + 1] * k) * amp;
    }

    /// <summary>Pushes the standing wave at an impact, spreading over the nearby columns.</summary>
    private void Kick(float x, float dv, float spread)
    {
        if (half <= 0) return;
        var f = Column(x);
        // Each column gets dv weighted by a Gaussian around fractional column f; with spread 1.3,
        // a column two away receives about 0.31 of dv.
        for (var i = 0; i < Columns; i++) speeds[i] += dv * MathF.Exp(-((i - f) * (i - f)) / (2 * spread * spread));
    }

    private void Splash(float x, int count, float q)
    {
        // Stops at 40 live drops. Each starts just above the surface, is thrown upward harder for
        // larger q, and drifts sideways at -300 to 460 units per second.
        for (var i = 0; i < count && drops.Count < 40; i++)
            drops.Add(new Drop
            {
                X = x + Random(-12, 12), Y = SurfaceAt(x) - 3, Vx = Random(-380, 380) + 80,
                Vy = -Random(200, 800) * Math.Min(1, 0.35f + q), R = Random(4, 10),
            });
    }

    private void Bubble(float x, int count, float q)
    {
        for (var i = 0; i < count && bubbles.Count < 40; i++)
        {
            var start = SurfaceAt(x);
            // Bubbles start 18 to 40 + 120q units below the surface, but no lower than 14 above
            // Bottom. If that leaves under 6 units of liquid none is made, so a shallow pool stays
            // bubble-free.
            var depth = Math.Min(Bottom - 14f, start + Random(18f, 40f + 120f * q));
            if (depth > start + 6)
                bubbles.Add(new Drop { X = x + Random(-28, 28), Y = depth, R = Random(3.5f, 4f + 7f * q), Phase = Random(0, 6f) });
        }
    }

    /// <summary>One frame.</summary>
    internal void Step(float dt)
    {
        // Nothing moves before Start, so t counts only from then.
        if (phase == Phase.Empty) return;
        t += dt;

        // --- Flow: heavy at first, tapering to a trickle. ---
        var pour = false;
        if (phase == Phase.Pour)
        {
            // Flow decays with time constant fill, ramps in over the first 0.3 s and keeps a 0.004
            // floor. Without the ramp its integral is 0.9.
            flow = 0.9f / fill * MathF.Exp(-t / fill) * Ease(t / 0.3f) + 0.004f;
            // The stream shows only while wider than 3 units, which needs flow above about 0.0047.
            // The 0.004 floor lies below that, so the decaying pour eventually ends.
            pour = StreamWidth(flow) > 3;
        }
        else
        {
            var f = finishing!;
            var u = (t - f.At) / f.Span;
            if (u < 1)
            {
                // Cubic Hermite from From to 1: it starts with slope Lead and ends with slope
                // zero, so the wrap-up joins the pour without a jump in flow.
                volume = f.From + (1f - f.From) * (-2 * u * u * u + 3 * u * u + f.Lead * (u * u * u - 2 * u * u + u));
                // Time derivative of the volume curve above, divided by Span to turn a rate per
                // unit of u into a rate per second.
                flow = (1 - f.From) * (-6 * u * u + 6 * u + f.Lead * (3 * u * u - 4 * u + 1)) / f.Span;
                pour = true;
            }
            else
            {
                volume = 1f;
                flow = 0f;
                // After the span, over eases from 0 to 1 across Settle, lifting the level past the
                // rim.
                over = Ease((t - f.At - f.Span) / f.Settle);
                // Done waits for every detached stream to land, as well as for the settle time.
                if (phase == Phase.Finish && streams.Count == 0 && t - f.At - f.Span > f.Settle) phase = Phase.Done;
            }
        }

        // --- Streams: wind-carried strands, joined by a new one when the flow grows back. ---
        var live = streams.Find(s => s.Attached);
        // A new strand begins at the spout whenever pouring resumes with none attached.
        if (pour && live == null) streams.Add(live = new Stream { Head = PourTop, HeadV = PourSpeed, Tail = PourTop });
        // Stopping detaches the strand; its tail then falls from PourTop, starting at PourSpeed.
        if (!pour && live != null) { live.Attached = false; live.TailV = PourSpeed; live = null; }
        // During Pour, volume grows only once the stream has landed, or as a trickle while no
        // stream runs. It never passes 0.965, leaving the rest for the wrap-up.
        if (phase == Phase.Pour && ((live?.Landed ?? false) || !pour)) volume = Math.Min(0.965f, volume + flow * dt);

        // over adds up to 90 units, so the settled level sits above the top of the circle.
        level = Bottom - GlassHeight(volume) - over * 90f;
        var yq = level - Centre;
        // Half-chord of the circle at the level; it is zero once the level is at or past the top
        // or bottom.
        half = Math.Abs(yq) < Radius ? MathF.Sqrt(Radius * Radius - yq * yq) : 0;
        // Waves reach full size only where the pool is at least 460 units wide.
        amp = Math.Min(1f, half / 230f);

        // --- Streams: fall under gravity and stop at the surface they meet. ---
        foreach (var s in streams)
        {
            // Width follows the flow with an exponential lag at rate 8 per second, floored at 3.
            if (s.Attached) s.W = Math.Max(3f, s.W + (StreamWidth(flow) - s.W) * (1 - MathF.Exp(-dt * 8f)));
            // top is the surface under the head, so the head falls until it lands there and then
            // rides the surface.
            var top = SurfaceAt(StreamX(s.Head, s));
            if (s.Head < top) { s.HeadV += Gravity * dt; s.Head = Math.Min(top, s.Head + s.HeadV * dt); }
            else s.Head = top;
            s.Landed = s.Head >= top - 0.5f;
            if (!s.Attached) { s.TailV += Gravity * dt; s.Tail += s.TailV * dt; }
        }
        // A detached strand is gone once its falling tail has caught up with its head.
        streams.RemoveAll(s => s.Tail >= s.Head);

        // --- Drips: detach from the rim and fall along the pour line. ---
        if (phase == Phase.Pour && !pour && (dripIn -= dt) <= 0)
        {
            // Reached only in Pour after the stream stops. Because of the short-circuit, dripIn
            // counts down only then: the first drip comes after 0.4 s, then every 0.55 to 1.1 s.
            drips.Add(new Drop { Y = PourTop, Vy = PourSpeed, R = 9 });
            dripIn = Random(0.55f, 1.1f);
        }
        foreach (var drip in drips)
        {
            drip.Vy += Gravity * dt;
            drip.Y += drip.Vy * dt;
            var x = StreamX(drip.Y, null);
            // A drip hitting the surface knocks the waves and throws three drops and one bubble.
            if (drip.Y >= SurfaceAt(x)) { drip.Gone = true; Kick(x, -950, 1.3f); Splash(x, 3, 0.3f); Bubble(x, 1, 0.3f); }
        }
        drips.RemoveAll(drip => drip.Gone);

        // --- Impact and its rings, under whichever part of the flow is landing. ---
        var impact = live != null && live.Landed && half > 0 ? (float?)StreamX(live.Head, live) : null;
        // Impact strength grows with the square root of flow, with flow capped at 1.3.
        var landing = MathF.Sqrt(Math.Min(flow, 1.3f));
        if (impact is { } ix)
        {
            // Fractional accumulators carry across frames. At landing 1 this gives about 26 drops
            // and 22 bubbles per second, still limited to 40 of each alive.
            dropIn += dt * 26 * landing;
            while (dropIn >= 1) { Splash(ix, 1, landing); dropIn--; }
            bubbleIn += dt * 22 * landing;
            while (bubbleIn >= 1) { Bubble(ix, 1, landing); bubbleIn--; }
        }

        Waves(dt, impact, landing);

        // --- Droplets and bubbles. ---
        foreach (var drop in drops)
        {
            // Splash drops fall under exactly half the stream's gravity.
            drop.Vy += 6700 * dt;
            drop.X += drop.Vx * dt;
            drop.Y += drop.Vy * dt;
            // Only falling drops end at the surface, so a drop launched from it is not removed at
            // once.
            if (drop.Vy > 0 && drop.Y >= SurfaceAt(drop.X)) drop.Gone = true;
        }
        // Drops below y = Right, past the circle's bottom, are also removed.
        drops.RemoveAll(p => p.Gone || p.Y >= Right);
        foreach (var b in bubbles)
        {
            // Larger bubbles rise faster, at 70 + 12R units per second, while swaying sideways.
            b.Y -= (70 + 12 * b.R) * dt;
            b.X += MathF.Sin(t * 7 + b.Phase) * 26 * dt;
            // A bubble bursts when its top comes within 0.4R of the surface.
            if (b.Y - b.R * 0.4f <= SurfaceAt(b.X)) b.Gone = true;
        }
        bubbles.RemoveAll(b => b.Gone);
    }

    /// <summary>
    /// Shallow-water stepping, sub-stepped so it stays stable at any frame rate.
    /// Damps lightly while the pour runs, harder once it stops.
    /// </summary>
    private void Waves(float dt, float? impact, float q)
    {
        // Sub-steps last at most 1/240 s unless dt exceeds 0.25 s, when they are capped at 60. At
        // 60 fps that means four sub-steps; a dt of 0 does nothing.
        var n = Math.Min(60, (int)MathF.Ceiling(dt * 240));
        if (n <= 0) return;
        var p = dt / n;
        const float grav = WaveSpeed * WaveSpeed * (Columns - 1) * (Columns - 1), tension = 0.002f * (Columns - 1) * (Columns - 1);
        // Per-sub-step damping is light while pouring and heavy afterwards, so the surface calms
        // during the wrap-up.
        var damp = MathF.Exp(-(phase == Phase.Pour ? 0.45f : 2.6f) * p);
        var mag = impact != null ? 22000 * q : 0;
        var ic = impact is { } ix ? Column(ix) : 0f;
        // The slosh force ramps in between t = 1 s and t = 3 s of the pour; press is subtracted
        // from it while a stream is landing.
        var tilt = phase == Phase.Pour ? 70 * Ease((t - 1f) / 2f) : 0f;
        var press = impact != null ? 2600 * q : 0f;
        for (var s = 0; s < n; s++)
        {
            // ta is the end time of this sub-step, so the forcing changes within a frame.
            var ta = t - dt + (s + 1) * p;
            var wobble = 0.4f + 1.2f * Math.Abs(MathF.Sin(ta * 23.7f) * MathF.Sin(ta * 7.3f));
            // Slosh oscillates at 0.9 Hz in the mode cos(πi/47), which runs from +1 at the left
            // column to -1 at the right.
            var v = tilt * MathF.Sin(ta * MathF.PI * 1.8f) - press;
            // The impact centre wanders ±2.5 columns around the landing column.
            var d = ic + MathF.Sin(ta * 13.1f) * 2.5f;
            for (var i = 0; i < Columns; i++)
            {
                // Edge columns mirror their inner neighbour, so the ends act as reflecting walls.
                var l = i > 0 ? i - 1 : 1;
                var r = i < Columns - 1 ? i + 1 : Columns - 2;
                acceleration[i] = grav * (heights[l] - 2 * heights[i] + heights[r]) + tension * (speeds[l] - 2 * speeds[i] + speeds[r]) + v * MathF.Cos(MathF.PI * i / (Columns - 1));
                // Impact forcing is a Gaussian with a standard deviation of two columns, scaled by
                // wobble to between 0.4 and 1.6 of mag.
                if (mag != 0) acceleration[i] -= mag * wobble * MathF.Exp(-((i - d) * (i - d)) / 8f);
            }
            var mean = 0f;
            for (var i = 0; i < Columns; i++)
            {
                // Speeds update first, and heights then advance with the new speed.
                speeds[i] = (speeds[i] + acceleration[i] * p) * damp;
                heights[i] += speeds[i] * p;
                mean += heights[i];
            }
            mean /= Columns;
            // Removing the mean keeps the amount of liquid in level alone; the clamp bounds each
            // column to ±55 units.
            for (var i = 0; i < Columns; i++) heights[i] = Math.Clamp(heights[i] - mean, -55, 55);
        }
    }

    internal static readonly (float x, float y, float w, float h) LettersBox = (158, 246, 678, 530);
    /// <summary>
    /// Circle of the logo, shared as the clip for the glass and the liquid.
    /// </summary>
    internal static readonly LiquidPath Vessel = new LiquidPath().Ellipse(Centre, Centre, Radius, Radius);

    /// <summary>The glass while it is empty; the liquid and its letters are drawn over it.</summary>
    internal static void DrawGlass(ILiquidCanvas canvas)
    {
        // The full logo goes underneath, then the glass layer and a faint inner rim, both confined
        // to the circle.
        canvas.DrawLayer(LiquidLayer.Logo);
        canvas.PushClip(Vessel);
        canvas.DrawLayer(LiquidLayer.Glass);
        canvas.Stroke(new LiquidPath().Ellipse(Centre, Centre, Radius - 2, Radius - 2), 0x33007ACC, 4);
        canvas.PopClip();
    }

    /// <summary>One frame of the logo.</summary>
    internal void Draw(ILiquidCanvas canvas)
    {
        // Recomputed from finishing rather than read from the field, and 0 while there is no
        // Finish.
        var over = finishing != null ? Ease((t - finishing.At - finishing.Span) / finishing.Settle) : 0f;
        if (phase == Phase.Done && over >= 1f)
        {
            canvas.DrawLayer(LiquidLayer.Logo);
            return;
        }
        canvas.PushClip(Vessel);
        // Pieces are painted back to front inside the circle: skirt, surface, streams and
        // highlight, drips and drops, crest, then bubbles.
        var (surface, skirt, crest) = Surfaces();
        var (body, inner) = StreamPaths();
        if (skirt != null) canvas.Fill(skirt, 0x4D007ACC);
        if (surface != null) canvas.Fill(surface, Blue);
        if (!body.IsEmpty) canvas.Fill(body, Blue);
        if (!inner.IsEmpty) canvas.Stroke(inner, 0x38FFFFFF, 6);
        var drops = new LiquidPath();
        // Drips follow the pour line and are drawn 1.35 times taller than wide.
        foreach (var drip in this.drips) drops.Ellipse(StreamX(drip.Y, null), drip.Y, drip.R, drip.R * 1.35f);
        foreach (var drop in this.drops) drops.Ellipse(drop.X, drop.Y, drop.R, drop.R);
        if (!drops.IsEmpty) canvas.Fill(drops, Blue);
        if (crest != null) canvas.Stroke(crest, 0x8C6EB9F0, 7);
        if (bubbles.Count > 0 && over < 1)
        {
            var pops = new LiquidPath();
            foreach (var b in bubbles) pops.Ellipse(b.X, b.Y, b.R, b.R);
            canvas.Fill(pops, WithAlpha(0xFFFFFFFF, 0.18f * (1f - over)));
            canvas.Stroke(pops, WithAlpha(0xFFFFFFFF, 0.6f * (1f - over)), 2.2f);
        }
        canvas.PopClip();
        canvas.DrawLayer(LiquidLayer.Ghost);
        // Over the ghost layer, the letters show only inside the liquid: clipped once to the pool
        // and once to the streams.
        foreach (var clip in new[] { surface, body })
        {
            if (clip == null || clip.IsEmpty) continue;
            canvas.PushClip(clip);
            canvas.DrawLayer(LiquidLayer.Letters);
            canvas.PopClip();
        }
        var cut = new LiquidPath();
        // Seventeen points on a radius-377 arc from 1.08π to 1.36π radians make a shine stroke
        // that fades while settling.
        for (var i = 0; i <= 16; i++)
        {
            var a = MathF.PI * (1.08f + 0.28f * i / 16f);
            if (i == 0) cut.MoveTo(Centre + 377 * MathF.Cos(a), Centre + 377 * MathF.Sin(a));
            else cut.LineTo(Centre + 377 * MathF.Cos(a), Centre + 377 * MathF.Sin(a));
        }
        canvas.Stroke(cut, WithAlpha(0xFFFFFFFF, 0.7f * (1f - over)), 16);
    }

    /// <summary>
    /// Replaces the alpha byte; for example, 0.18 gives 45.9, truncated to 45.
    /// </summary>
    private static uint WithAlpha(uint argb, float alpha) =>
        ((uint)Math.Clamp(alpha * 255, 0, 255) << 24) | (argb & 0xFFFFFF);

    /// <summary>
    /// The pool's surface, a lighter skirt behind it, and the crest line along its top.
    /// </summary>
    private (LiquidPath? surface, LiquidPath? skirt, LiquidPath? crest) Surfaces()
    {
        if (volume <= 0.0005f) return (null, null, null);
        // With no pool width, a level at or below the bottom yields nothing, and one above the top
        // yields the whole box, which the vessel clip trims to the circle.
        if (half <= 0)
        {
            if (level >= Centre) return (null, null, null);
            return (new LiquidPath().MoveTo(Left, Left).LineTo(Right, Left).LineTo(Right, Right).LineTo(Left, Right).Close(), null, null);
        }
        var left = Centre - half;
        var width = 2 * half;
        var top = new (float x, float y)[Columns];
        var bottom = new (float x, float y)[Columns];
        for (var i = 0; i < Columns; i++)
        {
            var x = left + width * i / (Columns - 1);
            top[i] = (x, level + heights[i] * amp);
            // The skirt sits 9 × amp higher and mirrors the wave at 0.6 strength, so it moves
            // against the front surface.
            bottom[i] = (x, level - 9 * amp + heights[Columns - 1 - i] * amp * 0.6f);
        }
        var cut = new LiquidPath().MoveTo(top[0].x, top[0].y);
        Ridge(cut, top);
        return (Blobby(top), Blobby(bottom), cut);
    }

    /// <summary>The falling streams as closed outlines, and a highlight line down the wider ones.</summary>
    private (LiquidPath body, LiquidPath inner) StreamPaths()
    {
        var body = new LiquidPath();
        var inner = new LiquidPath();
        foreach (var s in streams)
        {
            // An attached stream always starts at the spout, a detached one at its falling tail;
            // strands under one unit long are skipped.
            var top = s.Attached ? PourTop : s.Tail;
            var bottom = s.Head;
            if (bottom - top < 1) continue;
            var right = new (float x, float y)[25];
            var left = new (float x, float y)[25];
            for (var i = 0; i <= 24; i++)
            {
                var y = top + (bottom - top) * i / 24f;
                var x = StreamX(y, s);
                // The half-width narrows as the stream speeds up, by (PourSpeed / FallSpeed)^0.22,
                // with a 5% ripple and a 1.2 floor. For example, width 100 at y = 530 gives about
                // 34 instead of 50.
                var w = Math.Max(1.2f, s.W / 2 * MathF.Pow(PourSpeed / FallSpeed(y), 0.22f) * (1 + 0.05f * MathF.Sin(t * 9 - y * 0.02f)));
                right[i] = (x + w, y);
                left[i] = (x - w, y);
                // The highlight follows only the parts wider than 6 units, offset left of centre.
                if (w > 6)
                {
                    if (i == 0) inner.MoveTo(x - w * 0.45f, y);
                    else inner.LineTo(x - w * 0.45f, y);
                }
            }
            body.MoveTo(right[0].x, right[0].y);
            for (var i = 1; i <= 24; i++) body.LineTo(right[i].x, right[i].y);
            var (rx, ry) = right[24];
            var (lx, ly) = left[24];
            // Rounded foot: the control point sits 0.6 widths below the bottom edge.
            body.QuadTo((rx + lx) / 2, ry + (rx - lx) * 0.6f, lx, ly);
            for (var i = 23; i >= 0; i--) body.LineTo(left[i].x, left[i].y);
            // Detached strands also get a rounded top; attached ones end flat at the spout.
            if (!s.Attached) body.QuadTo((left[0].x + right[0].x) / 2, left[0].y - (right[0].x - left[0].x) * 0.6f, right[0].x, right[0].y);
            body.Close();
        }
        return (body, inner);
    }

    /// <summary>Continues a path through the points as a smooth curve.</summary>
    internal static void Ridge(LiquidPath path, (float x, float y)[] points)
    {
        // Each interior point serves as a control point, and each curve ends midway to the next.
        // The path must already stand at points[0], and at least one point is needed.
        for (var i = 1; i < points.Length - 1; i++)
            path.QuadTo(points[i].x, points[i].y, (points[i].x + points[i + 1].x) / 2, (points[i].y + points[i + 1].y) / 2);
        path.LineTo(points[^1].x, points[^1].y);
    }

    /// <summary>The area below a smooth curve through the points, out to the vessel's box.</summary>
    internal static LiquidPath Blobby((float x, float y)[] points)
    {
        // Starting at the box's left edge keeps the fill reaching the circle's wall beyond the
        // pool's ends.
        var path = new LiquidPath().MoveTo(Left, points[0].y).LineTo(points[0].x, points[0].y);
        Ridge(path, points);
        return path.LineTo(Right, points[^1].y).LineTo(Right, Right).LineTo(Left, Right).Close();
    }

    /// <summary>
    /// Head is the y of the lower end, and Tail is the y of the upper end once detached. W is the
    /// width; HeadV and TailV are their fall speeds.
    /// </summary>
    private sealed class Stream
    {
        public float Head, HeadV, Tail, TailV, W = 3;
        public bool Attached = true, Landed;
    }

    /// <summary>
    /// Shared by drips, splash drops and bubbles; Phase only offsets a bubble's sway.
    /// </summary>
    private sealed class Drop
    {
        public float X, Y, Vx, Vy, R, Phase;
        public bool Gone;
    }

    /// <summary>
    /// At is the start time and From the volume then. Span is the wrap-up length, Settle the time
    /// over takes to reach 1, and Lead the starting slope.
    /// </summary>
    private sealed record Finish(float At, float From, float Span, float Settle, float Lead);

    /// <summary>
    /// Phases only move forward: Start, then Ready, then Step past settling; Full jumps directly to
    /// Done.
    /// </summary>
    private enum Phase
    {
        Empty,
        Pour,
        Finish,
        Done,
    }
}
