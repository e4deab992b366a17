// Stand-in for the third-party Pabo.MozBar side pane control (MozPane, MozItem), with only the members FenneTro uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Pabo.MozBar
{
	/// <summary>
	/// Lays out the pane's visible items one under another, with 2-pixel gaps, and redoes the
	/// layout when items are added or an item's visibility changes. Each item paints its hover or
	/// selected state in the pane's ItemColors, and draws its Normal image-list entry or, failing
	/// that, its NormalImage. A click focuses the pane and selects the item, raising ItemSelected
	/// only if the selection changed, then ItemClick.
	/// </summary>
	public delegate void MozItemEventHandler(object sender, MozItemEventArgs e);
	public delegate void MozItemClickEventHandler(object sender, MozItemClickEventArgs e);

	public class MozItemEventArgs : EventArgs
	{
		public MozItemEventArgs(MozItem item) { MozItem = item; }
		public MozItem MozItem { get; private set; }
	}

	public class MozItemClickEventArgs : EventArgs
	{
		public MozItemClickEventArgs(MozItem item) { MozItem = item; }
		public MozItem MozItem { get; private set; }
	}

	public class ItemColors
	{
		public Color Divider { get; set; }
		public Color FocusBackground { get; set; }
		public Color FocusBorder { get; set; }
		public Color SelectedBackground { get; set; }
		public Color SelectedBorder { get; set; }
	}

	public class ItemImages
	{
		public int Normal { get; set; }
		public int Focus { get; set; }
		public int Selected { get; set; }
		public Image NormalImage { get; set; }
		public Image FocusImage { get; set; }
		public Image SelectedImage { get; set; }
	}

	/// <summary>
	/// The pane's items, kept in order; adding one makes it a child control of the pane.
	/// </summary>
	public class MozItemCollection : List<MozItem>
	{
		private readonly MozPane pane;

		internal MozItemCollection(MozPane owner) { pane = owner; }

		public void AddRange(MozItem[] items)
		{
			foreach (MozItem item in items)
			{
				Add(item);
				item.Pane = pane;
				pane.Controls.Add(item);
			}
			pane.PerformLayout();
		}
	}

	/// <summary>
	/// Shows its visible items one under another, marks the selected one and takes the keyboard focus.
	/// </summary>
	public class MozPane : Panel, ISupportInitialize
	{
		private MozItem selected;

		public event MozItemEventHandler ItemSelected;
		public event MozItemClickEventHandler ItemClick;

		public MozPane()
		{
			Items = new MozItemCollection(this);
			ItemColors = new ItemColors();
			SetStyle(ControlStyles.Selectable, true);
			TabStop = true;
		}

		public MozItemCollection Items { get; private set; }
		public ItemColors ItemColors { get; private set; }
		public ImageList ImageList { get; set; }
		public Color BorderColor { get; set; }
		public bool Theme { get; set; }
		internal MozItem SelectedItem { get { return selected; } }

		public void BeginInit() { }
		public void EndInit() { }

		public void SelectItem(int index)
		{
			MozItem item = Items[index];
			if (item == selected)
				return;
			selected = item;
			foreach (MozItem i in Items)
				i.Invalidate();
			if (ItemSelected != null)
				ItemSelected(this, new MozItemEventArgs(item));
		}

		internal void OnItemClick(MozItem item)
		{
			Focus();
			SelectItem(Items.IndexOf(item));
			if (ItemClick != null)
				ItemClick(this, new MozItemClickEventArgs(item));
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			int y = 2;
			foreach (MozItem item in Items)
			{
				if (!item.Visible)
					continue;
				item.SetBounds(2, y, Width - 4, item.Height);
				y += item.Height + 2;
			}
			base.OnLayout(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			Focus();
			base.OnMouseDown(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			using (Pen pen = new Pen(BorderColor))
				e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
		}
	}

	public class MozItem : Control
	{
		private bool bHover;

		public MozItem()
		{
			Images = new ItemImages();
			SetStyle(ControlStyles.Selectable, false);
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		public ItemImages Images { get; private set; }
		internal MozPane Pane { get; set; }

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			if (Pane != null)
				Pane.PerformLayout();
		}

		protected override void OnMouseEnter(EventArgs e) { bHover = true; Invalidate(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { bHover = false; Invalidate(); base.OnMouseLeave(e); }

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			if (Pane != null)
				Pane.OnItemClick(this);
		}

		private Image CurrentImage()
		{
			ImageList list = Pane == null ? null : Pane.ImageList;
			if (list != null && Images.Normal >= 0 && Images.Normal < list.Images.Count)
				return list.Images[Images.Normal];
			return Images.NormalImage;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
			ItemColors colors = Pane == null ? new ItemColors() : Pane.ItemColors;
			bool bSelected = Pane != null && Pane.SelectedItem == this;

			g.Clear(Parent == null ? BackColor : Parent.BackColor);
			if (bSelected || bHover)
			{
				using (Brush b = new SolidBrush(bSelected ? colors.SelectedBackground : colors.FocusBackground))
					g.FillRectangle(b, r);
				using (Pen p = new Pen(bSelected ? colors.SelectedBorder : colors.FocusBorder))
					g.DrawRectangle(p, r);
			}

			int yText = 2;
			Image img = CurrentImage();
			if (img != null)
			{
				g.DrawImage(img, (Width - img.Width) / 2, 2, img.Width, img.Height);
				yText += img.Height + 1;
			}
			TextRenderer.DrawText(g, Text, Font, new Rectangle(0, yText, Width, Height - yText), ForeColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);

			using (Pen p = new Pen(colors.Divider))
				g.DrawLine(p, 2, Height - 1, Width - 3, Height - 1);
		}
	}
}
