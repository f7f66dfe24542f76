/*
 * Finds the GTK top-level window in this process with a given title, then hands window move and
 * resize drags to GTK using the pointer position read through GDK. Find walks GTK's list of
 * top-level windows and returns the single handle whose title matches. Begin takes that handle and
 * starts a move drag for edge 0 or a resize drag for edges 1 to 8. It starts a drag only while the
 * primary mouse button is held.
 */
using System;
using System.Runtime.InteropServices;

internal static class GtkWindowChrome
{
    /// <summary>
    /// Mirrors the GLib GList node layout of data, next and previous, so nodes can be read with
    /// Marshal.PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ListNode
    {
	    public nint Data;
	    public nint Next;
	    public nint Previous;
    }

    private const string Gtk = "libgtk-3.so.0";

    [DllImport(Gtk, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gtk_window_list_toplevels();

    [DllImport(Gtk, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gtk_window_get_title(nint window);

    [DllImport("libglib-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_list_free(nint list);

    [DllImport(Gtk, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint gtk_get_current_event_time();

    [DllImport(Gtk, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_window_begin_move_drag(
	    nint window,
	    int button,
	    int x,
	    int y,
	    uint timestamp);

    [DllImport(Gtk, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_window_begin_resize_drag(
	    nint window,
	    int edge,
	    int button,
	    int x,
	    int y,
	    uint timestamp);

    private const string Gdk = "libgdk-3.so.0";

    [DllImport(Gdk, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gdk_display_get_default();

    [DllImport(Gdk, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gdk_display_get_default_seat(nint display);

    [DllImport(Gdk, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gdk_seat_get_pointer(nint seat);

    [DllImport(Gdk, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gdk_device_get_position(
	    nint device,
	    out nint screen,
	    out int x,
	    out int y);

    [DllImport(Gdk, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gdk_screen_get_root_window(nint screen);

    [DllImport(Gdk, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gdk_window_get_device_position(
	    nint window,
	    nint device,
	    out int x,
	    out int y,
	    out uint mask);

    [DllImport(Gdk, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gdk_seat_ungrab(nint seat);

    internal static nint Find(string title)
    {
	    // The returned list belongs to the caller and is freed in the finally block, but the
	    // windows it points to are not.
	    var list = gtk_window_list_toplevels();
	    nint result = 0;
	    try
	    {
		    for (var node = list; node != 0;)
		    {
			    var item = Marshal.PtrToStructure<ListNode>(node);
			    if (Marshal.PtrToStringUTF8(gtk_window_get_title(item.Data)) == title)
			    {
				    // Finding a second match throws rather than picking one, and the finally block
				    // still frees the list on that path.
				    if (result != 0)
				    {
					    throw new InvalidOperationException(
						    "Multiple native editor windows were found in this process.");
				    }

				    result = item.Data;
			    }

			    node = item.Next;
		    }
	    }
	    finally
	    {
		    g_list_free(list);
	    }

	    // Zero means no window had the title, so callers never receive a null handle.
	    if (result == 0)
	    {
		    throw new InvalidOperationException(
			    "The Linux editor window could not be located.");
	    }

	    return result;
    }

    internal static bool Begin(nint window, int edge = 0)
    {
	    var display = gdk_display_get_default();
	    // Each lookup is skipped when the previous one returned zero, so a missing display or seat
	    // leaves pointer at zero and makes Begin return false.
	    var seat = display == 0 ? 0 : gdk_display_get_default_seat(display);
	    var pointer = seat == 0 ? 0 : gdk_seat_get_pointer(seat);
	    if (window == 0 || pointer == 0)
	    {
		    return false;
	    }

	    // x and y are the pointer's screen coordinates, which GTK's drag functions expect as the
	    // drag origin.
	    gdk_device_get_position(pointer, out var screen, out var x, out var y);
	    if (screen == 0)
	    {
		    return false;
	    }

	    // Only the modifier mask is used here, to check the button state. The root window's
	    // coordinates are discarded.
	    gdk_window_get_device_position(
		    gdk_screen_get_root_window(screen),
		    pointer,
		    out _,
		    out _,
		    out var mask);
	    // GDK_BUTTON1_MASK
	    if ((mask & 256u) == 0)
	    {
		    return false;
	    }

	    // Values of GdkWindowEdge.
	    var gdkEdge = edge switch
	    {
		    1 => 3, // West
		    2 => 4, // East
		    3 => 1, // North
		    4 => 0, // NorthWest
		    5 => 2, // NorthEast
		    6 => 6, // South
		    7 => 5, // SouthWest
		    8 => 7, // SouthEast
		    _ => -1,
	    };
	    // GTK returns 0, meaning the current time, when no event is being processed.
	    var timestamp = gtk_get_current_event_time();

	    // Release the implicit pointer grab from the original mouse press.
	    // GTK's move and resize drags then establish their own grab, preventing
	    // the web view from entering a permanent-mouse-down state.
	    gdk_seat_ungrab(seat);

	    // For example, edge 4 maps to 0 and starts a resize from the north-west corner. Edge 9
	    // maps to -1 and returns false, after the seat has already been ungrabbed.
	    if (edge == 0)
	    {
		    // Button 1 matches the button-1 mask checked above.
		    gtk_window_begin_move_drag(window, 1, x, y, timestamp);
	    }
	    else if (gdkEdge >= 0)
	    {
		    gtk_window_begin_resize_drag(
			    window,
			    gdkEdge,
			    1,
			    x,
			    y,
			    timestamp);
	    }
	    else
	    {
		    return false;
	    }

	    // True means GTK has taken over the drag.
	    return true;
    }
}
