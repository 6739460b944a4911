/*
 * Gets an icon pixbuf for a GTK widget. It tries the widget's stock icons first, then the default
 * icon theme at the pixel width for the icon size, then the "gtk-missing-image" icon. If all of
 * these fail, it draws a square placeholder with a cross.
 */
using System;
using Gdk;
using Gtk;

namespace DuinoClient
{
	public class IconLoader
	{
		public IconLoader ()
		{
		}

		public static Pixbuf LoadIcon (Widget widget, string name, IconSize size)
		{
			Pixbuf pix = widget.RenderIcon (name, size, null);
			if (pix != null)
				return pix;

			int width, height;
			// The theme is asked only for width, and the drawn placeholder is width by width.
			Icon.SizeLookup (size, out width, out height);
			
			try {
				return IconTheme.Default.LoadIcon (name, width, 0);
			} catch (Exception) {
				// Falling back to the missing-image name once keeps this recursion to a single
				// level.
				if (name != "gtk-missing-image")
					return LoadIcon (widget, "gtk-missing-image", size);
				else {
					Pixmap pixmap = new Pixmap (Screen.Default.RootWindow, width, width);
					Gdk.GC gc = new Gdk.GC (pixmap);
					// Draw a white background
					gc.RgbFgColor = new Color (255, 255, 255);
					pixmap.DrawRectangle (gc, true, 0, 0, width, width);
					
					// Draw a red X
					gc.RgbFgColor = new Color (0, 0, 0);
					pixmap.DrawRectangle (gc, false, 0, 0, width - 1, width - 1);
					gc.SetLineAttributes (3, LineStyle.Solid, CapStyle.Round, JoinStyle.Round);
					gc.RgbFgColor = new Color (255, 0, 0);
					pixmap.DrawLine (gc, width / 4, width / 4, (width - 1) - width / 4, (width - 1) - width / 4);
					pixmap.DrawLine (gc, (width - 1) - width / 4, width / 4, width / 4, (width - 1) - width / 4);
					return Pixbuf.FromDrawable (pixmap, pixmap.Colormap, 0, 0, 0, 0, width, width);

				}
			}
		}
	}
}
