/*
 * Event delegate for a loaded message, with plain EventArgs.
 */
using System;

namespace DravaZo
{
    public delegate void MessageLoadedEventHandler(object sender, EventArgs e);
}
