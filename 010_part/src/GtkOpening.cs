/*
 * Puts a startup card with an animated logo over an existing GTK window and fades it out when
 * loading ends. Create moves the window's current child into a GtkOverlay and lays a click-through
 * drawing area on top. Start adds a per-frame tick that steps the LiquidLogo model and asks GTK to
 * redraw. Finish and Shrink set flags that the tick reads to decide when the fade starts. Draw
 * paints the card and then the logo, drawing bitmaps from an Artwork cache that is rebuilt
 * whenever the logo's device-pixel size changes.
 */
using System.Runtime.InteropServices;
using Photino.NET;

sealed class GtkOpening : IDisposable
{
	private const string Gtk = "libgtk-3.so.0";
	private const string Gdk = "libgdk-3.so.0";
	private const string GObject = "libgobject-2.0.so.0";
	private const string Cairo = "libcairo.so.2";
	private const string Pango = "libpango-1.0.so.0";
	private const string PangoCairo = "libpangocairo-1.0.so.0";

	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint gtk_bin_get_child(nint bin);

	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint gtk_overlay_new();
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void gtk_overlay_add_overlay(nint overlay, nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void gtk_overlay_set_overlay_pass_through(nint overlay, nint widget, bool passThrough);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint gtk_drawing_area_new();
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void gtk_container_add(nint container, nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void gtk_container_remove(nint container, nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void gtk_widget_show_all(nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void gtk_widget_destroy(nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void gtk_widget_queue_draw(nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void gtk_widget_queue_draw_area(nint widget, int x, int y, int width, int height);

	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern int gtk_widget_get_allocated_width(nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern int gtk_widget_get_allocated_height(nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern int gtk_widget_get_scale_factor(nint widget);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern uint gtk_widget_add_tick_callback(nint widget, nint callback, nint data, nint destroy);
	[DllImport("libgtk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint gtk_settings_get_default();

	[DllImport("libgdk-3.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern long gdk_frame_clock_get_frame_time(nint clock);

	[DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint g_object_ref(nint value);
	[DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void g_object_unref(nint value);
	[DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern ulong g_signal_connect_data(
		nint instance,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string signal,
		nint handler,
		nint data,
		nint destroy,
		int flags);
	[DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void g_object_get(nint value, [MarshalAs(UnmanagedType.LPUTF8Str)] string property, out int result, nint end);
	[DllImport("libgobject-2.0.so.0", EntryPoint = "g_object_get", CallingConvention = CallingConvention.Cdecl)]
	private static extern void g_object_get_string(
		nint value,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string property,
		out nint result,
		nint end);
	[DllImport("libglib-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void g_free(nint value);

	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_save(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_restore(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_translate(nint cr, double x, double y);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_scale(nint cr, double x, double y);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_new_path(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_new_sub_path(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_move_to(nint cr, double x, double y);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_line_to(nint cr, double x, double y);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_curve_to(nint cr, double x1, double y1, double x2, double y2, double x3, double y3);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_arc(nint cr, double x, double y, double radius, double start, double end);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_close_path(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_set_source_rgba(nint cr, double red, double green, double blue, double alpha);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_set_source_surface(nint cr, nint surface, double x, double y);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint cairo_get_source(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_pattern_set_filter(nint pattern, int filter);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_fill(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_stroke(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_clip(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_clip_extents(nint cr, out double x1, out double y1, out double x2, out double y2);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_paint(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_paint_with_alpha(nint cr, double alpha);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_mask_surface(nint cr, nint surface, double x, double y);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_push_group(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_pop_group_to_source(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_set_line_width(nint cr, double width);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_set_line_cap(nint cr, int cap);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_set_line_join(nint cr, int join);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint cairo_create(nint surface);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_destroy(nint cr);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint cairo_image_surface_create(int format, int width, int height);
	[DllImport("libcairo.so.2", CallingConvention =CallingConvention.Cdecl)]
	private static extern nint cairo_image_surface_create_from_png([MarshalAs(UnmanagedType.LPUTF8Str)] string file);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern int cairo_image_surface_get_width(nint surface);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern int cairo_image_surface_get_height(nint surface);
	[DllImport("libcairo.so.2", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_destroy(nint surface);
	[DllImport("libpangocairo-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint pango_cairo_create_layout(nint cr);
	[DllImport("libpangocairo-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void pango_cairo_show_layout(nint cr, nint layout);
	[DllImport("libpango-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint pango_font_description_from_string([MarshalAs(UnmanagedType.LPUTF8Str)] string description);
	[DllImport("libpango-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void pango_font_description_set_weight(nint font, int weight);
	[DllImport("libpango-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void pango_font_description_set_absolute_size(nint font, double size);
	[DllImport("libpango-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void pango_font_description_free(nint font);
	[DllImport("libpango-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void pango_layout_set_font_description(nint layout, nint font);
	[DllImport("libpango-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void pango_layout_set_text(nint layout, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, int length);
	[DllImport("libpango-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
	private static extern void pango_layout_get_pixel_size(nint layout, out int width, out int height);

	/// <summary>
	/// Native signatures for the GTK "draw" signal and the frame-clock tick callback; both pass
	/// back the user data pointer, which is always 0 here.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate int DrawCallback(nint widget, nint cr, nint data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate int TickCallback(nint widget, nint clock, nint data);

	/// <summary>
	/// Length of the final fade-out, in seconds; Tick eases alpha from 1 to 0 over this span.
	/// </summary>
	private const double FadeSeconds = 0.25;

	private readonly nint area;
	private readonly bool dark;
	private readonly Action fading;
	private readonly Action finished;
	/// <summary>
	/// The delegates are kept in fields so the garbage collector cannot reclaim them while GTK
	/// still holds the function pointers made from them.
	/// </summary>
	private readonly DrawCallback draw;
	private readonly TickCallback tick;
	private readonly LiquidLogo model = new();
	private Artwork? artwork;
	/// <summary>
	/// A value of -1 means "not yet". Both times are in seconds of the frame clock.
	/// </summary>
	private double fadeStartedAt = -1;
	private double filledAt = -1;
	private double alpha = 1;
	private long lastFrame;
	/// <summary>
	/// Set by Shrink. Draw then paints only the card, and Tick starts the fade as soon as the model
	/// is filled, without the usual hold.
	/// </summary>
	private bool cardOnly;
	private bool finishing;
	private bool disposed;
	/// <summary>
	/// Frame statistics that are reported only through Summary.
	/// </summary>
	private int frames, late;
	private double longest, longestAt;
	private long firstFrame;
	/// <summary>
	/// Counts consecutive fast frames during warm-up; the model does not advance until this reaches
	/// 3 or a second has passed.
	/// </summary>
	private int steady;

	private GtkOpening(nint area, bool dark, Action fading, Action finished)
	{
		this.area = area;
		this.dark = dark;
		this.fading = fading;
		this.finished = finished;
		draw = Draw;
		tick = Tick;
		// Connected before any frame is drawn; the handler runs for the life of the area widget.
		g_signal_connect_data(area, "draw", Marshal.GetFunctionPointerForDelegate(draw), 0, 0, 0);
		// When GTK animations are off, the model is switched to its Full state before Start runs.
		if (!AnimationsEnabled())
			model.Full();
	}

	internal static GtkOpening? Create(nint window, bool dark, Action fading, Action finished)
	{
		// Returns null when the window has no child, because there is no view to wrap.
		var view = gtk_bin_get_child(window);
		if (view == 0)
			return null;
		var overlay = gtk_overlay_new();
		var area = gtk_drawing_area_new();
		// Removing the view from the window drops the window's reference to it. The extra ref
		// keeps the view alive until the overlay owns it, and the unref then gives the temporary
		// reference back.
		g_object_ref(view);
		gtk_container_remove(window, view);
		gtk_container_add(overlay, view);
		g_object_unref(view);
		gtk_overlay_add_overlay(overlay, area);
		// Pass-through lets pointer input reach the view beneath the drawing area.
		gtk_overlay_set_overlay_pass_through(overlay, area, true);
		gtk_container_add(window, overlay);
		gtk_widget_show_all(overlay);
		return new GtkOpening(area, dark, fading, finished);
	}

	internal void Start(float fillSeconds)
	{
		model.Start(fillSeconds);
		// The tick callback is only installed while the model still has work to do. Without it,
		// Finish is the only path that raises the fade events.
		if (!model.Done)
			gtk_widget_add_tick_callback(area, Marshal.GetFunctionPointerForDelegate(tick), 0, 0);
	}

	internal void Finish()
	{
		// If the model is already done, no tick will follow, so both callbacks are raised here.
		// Otherwise Tick raises them once the model is filled.
		model.Ready(true);
		finishing = true;
		if (model.Done)
		{
			fading();
			GtkDispatch.Post(finished);
		}
	}

	internal void Shrink()
	{
		// A full redraw is queued because Draw switches to the clipped card-only path and the old
		// background must be repainted.
		cardOnly = true;
		gtk_widget_queue_draw(area);
	}

	/// <summary>
	/// Diagnostic text. The durations are stored in seconds and printed in milliseconds; size is 0
	/// until the first logo draw builds the artwork.
	/// </summary>
	internal string Summary => $"frames={frames} late={late} longestMs={longest * 1000:F0} longestAtMs={longestAt * 1000:F0} size={artwork?.Pixels ?? 0}";

	/// <summary>
	/// Runs once per frame. Returning 1 keeps the callback installed and returning 0 removes it, so
	/// the loop ends either after the fade completes or after disposal.
	/// </summary>
	private int Tick(nint widget, nint clock, nint data)
	{
		if (disposed)
			return 0;
		var now = gdk_frame_clock_get_frame_time(clock);
		// Frame-clock times are in microseconds. The first frame has no previous time, so it is
		// given a nominal 1/60 s.
		var delta = lastFrame == 0 ? 1.0 / 60 : (now - lastFrame) / 1000000.0;
		if (firstFrame == 0)
			firstFrame = now;
		lastFrame = now;
		// Warm-up phase for up to one second. Each frame faster than 50 ms increments steady, and
		// any slower frame resets it. For example, deltas of 16, 16 and 80 ms give 1, 2, then 0.
		// After warm-up, the model steps with the delta capped at 0.1 s so a stalled frame cannot
		// jump the animation.
		if (steady < 3 && (now - firstFrame) / 1000000.0 < 1)
			steady = delta < 0.05 ? steady + 1 : 0;
		else
			model.Step((float)Math.Min(0.1, delta));
		frames++;
		if (delta > longest)
		{
			longest = delta;
			longestAt = (now - firstFrame) / 1000000.0;
		}

		// Frames longer than 25 ms count as late.
		if (delta > 0.025)
			late++;
		// The fade starts only once, after Finish has been called and the model reports Filled. It
		// then waits 1.5 s past the fill time, or starts immediately in card-only mode.
		if (finishing && fadeStartedAt < 0 && model.Filled)
		{
			if (filledAt < 0)
				filledAt = now / 1000000.0;
			if (cardOnly || now / 1000000.0 - filledAt > 1500.0 / 1000)
			{
				fadeStartedAt = now / 1000000.0;
				fading();
			}
		}

		if (fadeStartedAt >= 0)
		{
			// Smoothstep easing. At progress 0.25, smooth = 0.0625 × 2.5 = 0.15625, so alpha ≈
			// 0.84. At 0.5, alpha is 0.5.
			var progress = Math.Min(1, (now / 1000000.0 - fadeStartedAt) / FadeSeconds);
			var smooth = progress * progress * (3 - 2 * progress);
			alpha = 1 - smooth;
			if (progress >= 1)
			{
				GtkDispatch.Post(finished);
				return 0;
			}
		}

		var card = Layout();
		// While the card is static, only the logo square is invalidated. Its left and top edges
		// are floored and 2 px are added to the size so that Draw's clip test still sees a
		// logo-only redraw. A fade or card-only frame changes the whole area, so the whole area is
		// invalidated.
		if (cardOnly || fadeStartedAt >= 0)
			gtk_widget_queue_draw(area);
		else
			gtk_widget_queue_draw_area(
				area,
				(int)Math.Floor(card.LogoLeft),
				(int)Math.Floor(card.LogoTop),
				(int)card.LogoSize + 2,
				(int)card.LogoSize + 2);
		return 1;
	}

	/// <summary>
	/// Card geometry is computed from the area's current allocation in logical pixels on each call,
	/// so a window resize takes effect on the next frame.
	/// </summary>
	private OpeningCard Layout() =>
		OpeningCard.For(gtk_widget_get_allocated_width(area), gtk_widget_get_allocated_height(area), 1);

	/// <summary>
	/// Returning 1 tells GTK the draw was handled and stops further handlers for this emission,
	/// including after disposal.
	/// </summary>
	private int Draw(nint widget, nint cr, nint data)
	{
		if (disposed)
			return 1;
		var card = Layout();
		var scale = Math.Max(1, gtk_widget_get_scale_factor(area));
		// During the fade, everything is drawn into a group and composited once with alpha, so
		// overlapping layers fade as one image rather than each becoming see-through.
		if (alpha < 1)
			cairo_push_group(cr);
		cairo_clip_extents(cr, out var clipLeft, out var clipTop, out var clipRight, out var clipBottom);
		// When the clip lies within the logo square plus its margin, only the logo is redrawn. For
		// example, with LogoLeft 100.4 and LogoSize 200, Tick invalidates x 100–302; since 100 ≥
		// 99.4 and 302 ≤ 302.4, the card is skipped.
		if (clipLeft < card.LogoLeft - 1 ||
			clipTop < card.LogoTop - 1 ||
			clipRight > card.LogoLeft + card.LogoSize + 2 ||
			clipBottom > card.LogoTop + card.LogoSize + 2)
		{
			if (cardOnly)
			{
				// In card-only mode, nothing outside a rounded rectangle inset by 2 px is painted
				// by this method.
				RoundedRectangle(cr, card.Left + 2, card.Top + 2,
					card.Width - 4, card.Height - 4, card.Radius - 2);
				cairo_clip(cr);
			}
			else
			{
				SetColour(cr, OpeningCard.Background(dark));
				cairo_paint(cr);
				// Eight rounded rectangles, shifted 8 px down and each grown by 2 px, are drawn
				// from the largest (16 px spread) inward. They overlap more toward the card,
				// giving a soft shadow that is darker near its edge.
				for (var depth = 8; depth >= 1; depth--)
				{
					var spread = depth * 2f;
					RoundedRectangle(cr, card.Left - spread, card.Top + 8 - spread,
						card.Width + spread * 2, card.Height + spread * 2,
						card.Radius + spread);
					SetColour(cr, 0x03173C56);
					cairo_fill(cr);
				}
			}

			RoundedRectangle(cr, card.Left, card.Top, card.Width, card.Height, card.Radius);
			SetColour(cr, OpeningCard.Surface(dark));
			cairo_fill(cr);
			// The label is drawn before the logo, and only when the card itself is repainted.
			DrawLabel(cr, card);
		}

		DrawLogo(cr, card, scale);
		if (alpha < 1)
		{
			cairo_pop_group_to_source(cr);
			cairo_paint_with_alpha(cr, alpha);
		}

		return 1;
	}

	private void DrawLabel(nint cr, OpeningCard card)
	{
		var layout = pango_cairo_create_layout(cr);
		var font = pango_font_description_from_string("Segoe UI, Tahoma, sans-serif");
		pango_font_description_set_weight(font, 600);
		// Pango sizes use 1024 units per pixel, so this sets a 22 px font.
		pango_font_description_set_absolute_size(font, 22d * 1024);
		pango_layout_set_font_description(layout, font);
		// A length of -1 lets Pango read the whole string.
		pango_layout_set_text(layout, "DravaZo loading", -1);
		pango_layout_get_pixel_size(layout, out var width, out var height);
		// Centres the text's pixel extents horizontally in the card and vertically within the
		// label band.
		cairo_move_to(cr, card.Left + (card.Width - width) / 2, card.LabelTop + (card.LabelHeight - height) / 2);
		SetColour(cr, OpeningCard.Text(dark));
		pango_cairo_show_layout(cr, layout);
		// The font description and layout are created on every label draw and released here, so
		// each draw owns and frees its own.
		pango_font_description_free(font);
		g_object_unref(layout);
	}

	private void DrawLogo(nint cr, OpeningCard card, int scale)
	{
		// The logo size is measured in device pixels. For example, a 180 px logo at scale 2 gives
		// 360.
		var logoSize = (int)MathF.Round(card.LogoSize * scale);
		if (logoSize <= 0)
			return;
		// This is also true when artwork is null. The cache is rebuilt whenever the device-pixel
		// size changes, such as on a resize or a move to a display with a different scale.
		if (artwork?.Pixels != logoSize)
		{
			artwork?.Dispose();
			artwork = Artwork.Create(logoSize, OpeningCard.Surface(dark));
		}

		cairo_save(cr);
		// The origin is snapped to a whole device pixel, and the context is then scaled so that
		// one unit equals one device pixel. The cached glass bitmap therefore paints 1:1 without
		// resampling.
		cairo_translate(cr, Math.Round(card.LogoLeft * scale) / scale, Math.Round(card.LogoTop * scale) / scale);
		cairo_scale(cr, 1.0 / scale, 1.0 / scale);
		cairo_set_source_surface(cr, artwork.Glass, 0, 0);
		cairo_paint(cr);
		// Switches to the model's 1000-unit design space. For logoSize 360, each unit is 0.36
		// device pixels.
		cairo_scale(cr, logoSize / 1000.0, logoSize / 1000.0);
		model.Draw(new CairoCanvas(cr, artwork, logoSize));
		cairo_restore(cr);
	}

	/// <summary>
	/// Safe to call more than once. The disposed flag also makes any later Tick or Draw callback
	/// return early.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
			return;
		disposed = true;
		gtk_widget_destroy(area);
		artwork?.Dispose();
		artwork = null;
	}

	/// <summary>
	/// Unpacks 0xAARRGGBB into 0–1 components. For example, 0xFF336699 gives red 0.2, green 0.4,
	/// blue 0.6 and alpha 1.
	/// </summary>
	private static void SetColour(nint cr, uint argb) =>
		cairo_set_source_rgba(
			cr,
			((argb >> 16) & 0xff) / 255.0,
			((argb >> 8) & 0xff) / 255.0,
			(argb & 0xff) / 255.0,
			(argb >> 24) / 255.0);

	/// <summary>
	/// Builds a path of four quarter-circle corners in order: top-right, bottom-right, bottom-left,
	/// top-left. Starting a new sub-path keeps the first arc from being joined by a line to the
	/// previous current point.
	/// </summary>
	private static void RoundedRectangle(nint cr, double x, double y, double width, double height, double radius)
	{
		cairo_new_sub_path(cr);
		cairo_arc(cr, x + width - radius, y + radius, radius, -Math.PI / 2, 0);
		cairo_arc(cr, x + width - radius, y + height - radius, radius, 0, Math.PI / 2);
		cairo_arc(cr, x + radius, y + height - radius, radius, Math.PI / 2, Math.PI);
		cairo_arc(cr, x + radius, y + radius, radius, Math.PI, Math.PI * 3 / 2);
		cairo_close_path(cr);
	}

	internal static bool PrefersDarkTheme()
	{
		var settings = gtk_settings_get_default();
		if (settings == 0)
			return false;
		// Either setting can mark the theme as dark. The prefer-dark flag is checked first, then
		// the theme name's suffix; for example, "Adwaita-dark" and "Adwaita:dark" both match,
		// ignoring case.
		g_object_get(settings, "gtk-application-prefer-dark-theme", out var preferDark, 0);
		g_object_get_string(settings, "gtk-theme-name", out var themeName, 0);
		var theme = Marshal.PtrToStringUTF8(themeName) ?? "";
		// The string returned by g_object_get is owned by the caller and must be freed with
		// g_free. A null pointer becomes an empty name.
		g_free(themeName);
		return preferDark != 0 || theme.EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ||
			theme.EndsWith(":dark", StringComparison.OrdinalIgnoreCase);
	}

	private static bool AnimationsEnabled()
	{
		var settings = gtk_settings_get_default();
		// Without a settings object, animations are treated as enabled.
		if (settings == 0)
			return true;
		g_object_get(settings, "gtk-enable-animations", out var enabled, 0);
		return enabled != 0;
	}

	/// <summary>
	/// Holds bitmaps prepared at one device-pixel size. Each layer stores a surface handle plus its
	/// pixel offset inside the logo square, and every handle is destroyed by Dispose.
	/// </summary>
	private sealed class Artwork : IDisposable
	{
		internal int Pixels { get; private init; }
		internal nint Glass { get; private set; }
		internal (nint Surface, int X, int Y) Logo, GlassLayer, Letters, Ghost;

		/// <summary>
		/// Offsets and sizes are given in the logo's 1000-unit design space and converted by Px.
		/// For pixels 360, the scale is 0.36, so the glass layer is 296 px square (822 × 0.36 =
		/// 295.92) and placed at 32 px (89 × 0.36).
		/// </summary>
		internal static Artwork Create(int pixels, uint surface)
		{
			var images = Path.Combine(AppContext.BaseDirectory, "wwwroot", "images");
			var scale = pixels / 1000f;
			int Px(float value) => (int)MathF.Round(value * scale);
			var rawLogo = Load(Path.Combine(images, "dravazo-logo.png"));
			var rawGlass = Load(Path.Combine(images, "dravazo-opening-glass.png"));
			var rawLetters = Load(Path.Combine(images, "dravazo-opening-letters.png"));
			var lightBox = Px(822);
			var letterWidth = Px(LiquidLogo.LettersBox.w);
			var letterHeight = Px(LiquidLogo.LettersBox.h);
			var artwork = new Artwork
			{
				Pixels = pixels,
				Logo = (Scale(rawLogo, pixels, pixels), 0, 0),
				GlassLayer = (Scale(rawGlass, lightBox, lightBox), Px(89), Px(89)),
				Letters = (Scale(rawLetters, letterWidth, letterHeight), Px(LiquidLogo.LettersBox.x), Px(LiquidLogo.LettersBox.y)),
			};
			// Format 0 is ARGB32. The ghost is the letter bitmap used as a mask for one fixed
			// colour, giving a tinted silhouette with the same size and offset as the letters.
			var ghostSurface = cairo_image_surface_create(0, letterWidth, letterHeight);
			var ghost = cairo_create(ghostSurface);
			cairo_set_source_rgba(ghost, 0, 122 / 255.0, 0.8, 0.28);
			cairo_mask_surface(ghost, artwork.Letters.Surface, 0, 0);
			cairo_destroy(ghost);
			artwork.Ghost = (ghostSurface, artwork.Letters.X, artwork.Letters.Y);
			// The full-size PNG surfaces are only needed for scaling and are released once the
			// scaled copies exist.
			foreach (var raw in new[] { rawLogo, rawGlass, rawLetters })
				cairo_surface_destroy(raw);

			// The glass background is pre-rendered here so DrawLogo can blit it. The canvas is
			// built before Glass is assigned, so DrawGlass can use the other layers but sees Glass
			// as 0.
			var glassSurface = cairo_image_surface_create(0, pixels, pixels);
			var glass = cairo_create(glassSurface);
			SetColour(glass, surface);
			cairo_paint(glass);
			cairo_scale(glass, scale, scale);
			LiquidLogo.DrawGlass(new CairoCanvas(glass, artwork, pixels));
			cairo_destroy(glass);
			artwork.Glass = glassSurface;
			return artwork;
		}

		private static nint Load(string path) =>
			cairo_image_surface_create_from_png(path);

		/// <summary>
		/// Resamples the image into a new surface of the requested size, never smaller than 1×1. If
		/// the source reports a zero width or height, the output is returned blank. Filter 2 is the
		/// cairo BEST filter.
		/// </summary>
		private static nint Scale(nint image, int width, int height)
		{
			var output = cairo_image_surface_create(0, Math.Max(1, width), Math.Max(1, height));
			var cr = cairo_create(output);
			var sourceWidth = cairo_image_surface_get_width(image);
			var sourceHeight = cairo_image_surface_get_height(image);
			if (sourceWidth > 0 && sourceHeight > 0)
			{
				cairo_scale(cr, width / (double)sourceWidth, height / (double)sourceHeight);
				cairo_set_source_surface(cr, image, 0, 0);
				cairo_pattern_set_filter(cairo_get_source(cr), 2);
				cairo_paint(cr);
			}

			cairo_destroy(cr);
			return output;
		}

		public void Dispose()
		{
			// Zero handles are skipped, since Ghost and Glass are assigned after construction.
			foreach (var surface in new[] { Glass, Logo.Surface, GlassLayer.Surface, Letters.Surface, Ghost.Surface })
			{
				if (surface != 0)
					cairo_surface_destroy(surface);
			}
		}
	}

	/// <summary>
	/// Adapts the logo model's drawing calls to a cairo context. The context is assumed to already
	/// be in the 1000-unit design space, and pixels is the device size the artwork was built for.
	/// </summary>
	private sealed class CairoCanvas : ILiquidCanvas
	{
		private readonly nint cr;
		private readonly Artwork artwork;
		private readonly int pixels;

		public CairoCanvas(nint cr, Artwork artwork, int pixels)
		{
			this.cr = cr;
			this.artwork = artwork;
			this.pixels = pixels;
		}

		public void DrawLayer(LiquidLayer layer)
		{
			// Any layer value not listed maps to the letters bitmap.
			var (surface, x, y) = layer switch
			{
				LiquidLayer.Logo => artwork.Logo,
				LiquidLayer.Glass => artwork.GlassLayer,
				LiquidLayer.Ghost => artwork.Ghost,
				_ => artwork.Letters,
			};
			if (surface == 0)
				return;
			cairo_save(cr);
			// Undoes the design-space scale so bitmaps paint 1:1 at their pixel offsets. For
			// pixels 360, 0.36 × (1000/360) = 1.
			cairo_scale(cr, 1000.0 / pixels, 1000.0 / pixels);
			cairo_set_source_surface(cr, surface, x, y);
			cairo_paint(cr);
			cairo_restore(cr);
		}

		/// <summary>
		/// Saves the context before clipping. Each PushClip must be paired with a PopClip, whose
		/// restore removes the clip along with any other changes made in between.
		/// </summary>
		public void PushClip(LiquidPath path)
		{
			cairo_save(cr);
			Build(path);
			cairo_clip(cr);
		}

		public void PopClip() => cairo_restore(cr);

		public void Fill(LiquidPath path, uint argb)
		{
			Build(path);
			SetColour(cr, argb);
			cairo_fill(cr);
		}

		public void Stroke(LiquidPath path, uint argb, float width)
		{
			Build(path);
			SetColour(cr, argb);
			cairo_set_line_width(cr, width);
			cairo_set_line_cap(cr, 1); // CAIRO_LINE_CAP_ROUND
			cairo_set_line_join(cr, 1); // round
			cairo_stroke(cr);
		}

		/// <summary>
		/// Replays the model's path steps into a fresh cairo path. It tracks the current point
		/// itself, because the quadratic-to-cubic conversion needs it.
		/// </summary>
		private void Build(LiquidPath path)
		{
			cairo_new_path(cr);
			double cx = 0, cy = 0;
			foreach (var step in path.Steps)
			{
				switch (step.Kind)
				{
					case LiquidPath.Kind.Move:
						cairo_move_to(cr, cx = step.A, cy = step.B);
						break;
					case LiquidPath.Kind.Line:
						cairo_line_to(cr, cx = step.A, cy = step.B);
						break;
					// Cairo has no quadratic curves, so each one is raised to a cubic whose
					// control points sit two thirds of the way toward the quadratic control point.
					// For example, from (0,0) with control (30,60) to (90,0), the cubic controls
					// are (20,40) and (50,40).
					case LiquidPath.Kind.Quad:
						var c1x = step.A;
						var c1y = step.B;
						var x = step.C;
						var y = step.D;
						cairo_curve_to(
							cr,
							cx + 2.0 / 3.0 * (c1x - cx),
							cy + 2.0 / 3.0 * (c1y - cy),
							x + 2.0 / 3.0 * (c1x - x),
							y + 2.0 / 3.0 * (c1y - y),
							x,
							y);
						cx = x;
						cy = y;
						break;
					case LiquidPath.Kind.Close:
						cairo_close_path(cr);
						break;
					case LiquidPath.Kind.Ellipse:
						// Skip degenerate ellipse sub-step when width or height is zero
						if (step.C <= 0 || step.D <= 0)
							break;
						// A unit circle is drawn under a temporary translate and scale to make the
						// ellipse. The path keeps the stretched shape after restore, while later
						// strokes use the restored transform.
						cairo_save(cr);
						cairo_translate(cr, step.A, step.B);
						cairo_scale(cr, step.C, step.D);
						cairo_new_sub_path(cr);
						cairo_arc(cr, 0, 0, 1, 0, Math.PI * 2);
						cairo_restore(cr);
						break;
				}
			}
		}
	}
}
