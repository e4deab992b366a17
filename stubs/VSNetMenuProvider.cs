// Stand-in for the third-party vbWindowsUI.VSNetMenuProvider, which draws owner-drawn menu items with images.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace vbWindowsUI
{
	/// <summary>
	/// Draws each OwnerDraw MenuItem given to SetImageIndex: its image (none for -1), its text and
	/// shortcut; an item whose text is "-" is a separator line.
	/// </summary>
	public class VSNetMenuProvider : Component
	{
		private const int ImageWidth = 24;
		private readonly Dictionary<MenuItem, int> images = new Dictionary<MenuItem, int>();

		public VSNetMenuProvider(IContainer container)
		{
			container.Add(this);
		}

		public ImageList ImageList { get; set; }

		private int ImageIndex(MenuItem item)
		{
			int index;
			return images.TryGetValue(item, out index) ? index : -1;
		}

		public void SetImageIndex(MenuItem item, int index)
		{
			if (!images.ContainsKey(item))
			{
				item.MeasureItem += new MeasureItemEventHandler(OnMeasureItem);
				item.DrawItem += new DrawItemEventHandler(OnDrawItem);
			}
			images[item] = index;
		}

		private static string ShortcutText(MenuItem item)
		{
			if (item.Shortcut == Shortcut.None || !item.ShowShortcut)
				return "";
			return TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString((Keys)item.Shortcut);
		}

		private void OnMeasureItem(object sender, MeasureItemEventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			if (item.Text == "-")
			{
				e.ItemHeight = 5;
				e.ItemWidth = 20;
				return;
			}
			Size text = TextRenderer.MeasureText(item.Text + "    " + ShortcutText(item), SystemInformation.MenuFont);
			e.ItemHeight = Math.Max(text.Height, 16) + 6;
			e.ItemWidth = ImageWidth + text.Width + 12;
		}

		private void OnDrawItem(object sender, DrawItemEventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			Graphics g = e.Graphics;
			Rectangle r = e.Bounds;
			bool bSelected = (e.State & DrawItemState.Selected) != 0;

			g.FillRectangle(SystemBrushes.Menu, r);
			g.FillRectangle(SystemBrushes.Control, r.Left, r.Top, ImageWidth, r.Height);
			if (item.Text == "-")
			{
				g.DrawLine(SystemPens.ControlDark, r.Left + ImageWidth + 2, r.Top + r.Height / 2, r.Right - 2, r.Top + r.Height / 2);
				return;
			}
			if (bSelected && item.Enabled)
			{
				g.FillRectangle(SystemBrushes.Highlight, r.Left + 1, r.Top + 1, r.Width - 2, r.Height - 2);
			}

			int index = ImageIndex(item);
			if (ImageList != null && index >= 0 && index < ImageList.Images.Count)
			{
				Image img = ImageList.Images[index];
				g.DrawImage(img, r.Left + (ImageWidth - img.Width) / 2, r.Top + (r.Height - img.Height) / 2, img.Width, img.Height);
			}

			Color color = !item.Enabled ? SystemColors.GrayText : (bSelected ? SystemColors.HighlightText : SystemColors.MenuText);
			Font font = item.DefaultItem ? new Font(SystemInformation.MenuFont, FontStyle.Bold) : SystemInformation.MenuFont;
			Rectangle textRect = new Rectangle(r.Left + ImageWidth + 4, r.Top, r.Width - ImageWidth - 8, r.Height);
			TextRenderer.DrawText(g, item.Text, font, textRect, color, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
			TextRenderer.DrawText(g, ShortcutText(item), font, textRect, color, TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
			if (item.DefaultItem)
				font.Dispose();
		}
	}
}
