// Stand-in for the DevExpress bars (not served by any registry): only the members the editor dialog
// calls. A PopupMenu is shown as a ContextMenuStrip of its visible items; clicking one raises its
// ItemClick.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.XtraBars
{
	public enum BarItemVisibility { Always, Never, OnlyInCustomizing, OnlyInRuntime }

	public class ItemClickEventArgs : EventArgs
	{
		public ItemClickEventArgs(BarItem item) { Item = item; }
		public BarItem Item { get; }
	}
	public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

	public class BarItem : Component
	{
		public string Caption { get; set; }
		public int Id { get; set; }
		public string Name { get; set; }
		public object Tag { get; set; }
		public BarItemVisibility Visibility { get; set; }
		public event ItemClickEventHandler ItemClick;
		/// <summary>What a click on the item's menu entry does.</summary>
		public void PerformClick() { ItemClick?.Invoke(this, new ItemClickEventArgs(this)); }
	}

	public class BarButtonItem : BarItem
	{
		public BarButtonItem() { }
		public BarButtonItem(BarManager manager, string caption) { Caption = caption; manager.Items.Add(this); }
	}

	public class BarSubItem : BarItem { }

	public class LinkPersistInfo
	{
		public LinkPersistInfo(BarItem item) { Item = item; }
		public BarItem Item { get; }
	}

	public class BarDockControl : Control { }

	public class BarManager : Component, ISupportInitialize
	{
		public BarManager(IContainer container) { container.Add(this); }
		public List<BarDockControl> DockControls { get; } = new List<BarDockControl>();
		public List<BarItem> Items { get; } = new List<BarItem>();
		public Form Form { get; set; }
		public int MaxItemId { get; set; }
		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}

	public class PopupMenu : Component, ISupportInitialize
	{
		public PopupMenu(IContainer container) { container.Add(this); }
		public PopupMenu(BarManager manager) { Manager = manager; }
		public List<LinkPersistInfo> LinksPersistInfo { get; } = new List<LinkPersistInfo>();
		public BarManager Manager { get; set; }
		public string Name { get; set; }
		/// <summary>The menu last shown, kept so its entries can be read.</summary>
		public ContextMenuStrip Menu { get; private set; }
		public void AddItem(BarItem item) { LinksPersistInfo.Add(new LinkPersistInfo(item)); }
		public void ShowPopup(BarManager manager, Point screenPoint) { ShowPopup(screenPoint); }
		public void ShowPopup(Point screenPoint)
		{
			Menu = new ContextMenuStrip();
			foreach (BarItem item in LinksPersistInfo.Select(l => l.Item).Where(i => i.Visibility != BarItemVisibility.Never))
			{
				BarItem it = item;
				Menu.Items.Add(it.Caption, null, (s, e) => it.PerformClick());
			}
			Menu.Show(screenPoint);
		}
		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}
}
