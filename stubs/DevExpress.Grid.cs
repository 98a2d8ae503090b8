// Stand-in for the DevExpress grid (not served by any registry): only the members the editor dialog
// calls, on a System.Windows.Forms.DataGridView bound to the view's DataTable, with a navigator bar
// of buttons whose hints come from the active Localizer.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraEditors
{
	public enum NavigatorButtonType { First, Prev, Next, Last, Append, Remove }

	public class NavigatorButton
	{
		internal NavigatorButton(NavigatorButtonType type) { ButtonType = type; }
		public NavigatorButtonType ButtonType { get; }
	}

	public class NavigatorButtonClickEventArgs : EventArgs
	{
		public NavigatorButtonClickEventArgs(NavigatorButton button) { Button = button; }
		public NavigatorButton Button { get; }
		public bool Handled { get; set; }
	}
	public delegate void NavigatorButtonClickEventHandler(object sender, NavigatorButtonClickEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo { }

namespace DevExpress.XtraGrid.Columns
{
	public class TextOptions
	{
		public HorzAlignment HAlignment { get; set; }
		public VertAlignment VAlignment { get; set; }
		public WordWrap WordWrap { get; set; }
	}

	public class AppearanceObject
	{
		public Font Font { get; set; } = Control.DefaultFont;
		public TextOptions TextOptions { get; } = new TextOptions();
	}

	public class OptionsColumn
	{
		public bool AllowEdit { get; set; } = true;
		public bool FixedWidth { get; set; }
	}

	public class GridColumn
	{
		public string Caption { get; set; }
		public string Name { get; set; }
		public string FieldName { get; set; }
		public bool Visible { get; set; }
		public int VisibleIndex { get; set; }
		public int Width { get; set; } = 75;
		public RepositoryItem ColumnEdit { get; set; }
		public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();
		public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
	}

	public class GridColumnCollection : List<GridColumn>
	{
		public GridColumn ColumnByName(string name) { return this.FirstOrDefault(c => c.Name == name); }
	}
}

namespace DevExpress.XtraGrid.Views.Base
{
	public abstract class BaseView : Component, ISupportInitialize
	{
		public GridControl GridControl { get; set; }
		protected DataTable Table { get { return GridControl?.DataSource as DataTable; } }
		public int RowCount { get { return Table == null ? 0 : Table.Rows.Count; } }
		public void CloseEditor() { GridControl?.grid.EndEdit(); }
		public void UpdateCurrentRow()
		{
			if (GridControl != null && Table != null) GridControl.BindingContext?[Table].EndCurrentEdit();
		}
		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}
}

namespace DevExpress.XtraGrid.Views.Grid
{
	public class GridOptionsView { public bool ShowGroupPanel { get; set; } }
	public class GridOptionsCustomization { public bool AllowSort { get; set; } public bool AllowFilter { get; set; } }
	public class GridOptionsBehavior { public EditorShowMode EditorShowMode { get; set; } }

	/// <summary>Row handles are row indexes of the DataTable, which is shown unsorted.</summary>
	public class GridView : BaseView
	{
		int focusedRow;
		public GridColumnCollection Columns { get; } = new GridColumnCollection();
		public GridOptionsView OptionsView { get; } = new GridOptionsView();
		public GridOptionsCustomization OptionsCustomization { get; } = new GridOptionsCustomization();
		public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();
		public int FocusedRowHandle
		{
			get { return RowCount == 0 ? -1 : Math.Min(focusedRow, RowCount - 1); }
			set
			{
				focusedRow = value;
				DataGridView g = GridControl?.grid;
				if (g != null && value >= 0 && value < g.Rows.Count && g.Columns.Count > 0)
					g.CurrentCell = g.Rows[value].Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible);
			}
		}
		internal void SetFocusedRow(int row) { focusedRow = row; }
		public DataRow GetDataRow(int rowHandle) { return Table.Rows[rowHandle]; }
		public int GetDataSourceRowIndex(int rowHandle) { return rowHandle; }
		public int GetRowHandle(int dataSourceIndex) { return dataSourceIndex; }
	}
}

namespace DevExpress.XtraGrid
{
	public class ViewCollection : List<BaseView> { }

	public class GridControlNavigator : FlowLayoutPanel
	{
		readonly GridControl grid;
		readonly Label position = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
		internal GridControlNavigator(GridControl grid)
		{
			this.grid = grid;
			Dock = DockStyle.Bottom;
			AutoSize = true;
			ToolTip tips = new ToolTip();
			string[] marks = { "|<", "<", ">", ">|", "+", "-" };
			StringId[] hints = { StringId.NavigatorFirstButtonHint, StringId.NavigatorPreviousButtonHint, StringId.NavigatorNextButtonHint,
				StringId.NavigatorLastButtonHint, StringId.NavigatorAppendButtonHint, StringId.NavigatorRemoveButtonHint };
			for (int i = 0; i < marks.Length; i++)
			{
				NavigatorButton nb = new NavigatorButton((NavigatorButtonType)i);
				Button b = new Button { Text = marks[i], Width = 28, Tag = nb };
				tips.SetToolTip(b, Localizer.Active.GetLocalizedString(hints[i]));
				b.Click += (s, e) => PerformClick(nb.ButtonType);
				Controls.Add(b);
			}
			Controls.Add(position);
		}
		public event NavigatorButtonClickEventHandler ButtonClick;

		/// <summary>Raises ButtonClick; unless a handler sets Handled, does the button's own work.</summary>
		public void PerformClick(NavigatorButtonType type)
		{
			NavigatorButtonClickEventArgs e = new NavigatorButtonClickEventArgs(new NavigatorButton(type));
			ButtonClick?.Invoke(this, e);
			if (e.Handled) return;
			GridView view = grid.MainView;
			DataTable table = grid.DataSource as DataTable;
			int row = view.FocusedRowHandle;
			switch (type)
			{
				case NavigatorButtonType.First: view.FocusedRowHandle = 0; break;
				case NavigatorButtonType.Prev: view.FocusedRowHandle = Math.Max(0, row - 1); break;
				case NavigatorButtonType.Next: view.FocusedRowHandle = Math.Min(view.RowCount - 1, row + 1); break;
				case NavigatorButtonType.Last: view.FocusedRowHandle = view.RowCount - 1; break;
				case NavigatorButtonType.Append: table.Rows.Add(table.NewRow()); view.FocusedRowHandle = view.RowCount - 1; break;
				case NavigatorButtonType.Remove: if (row >= 0) table.Rows[row].Delete(); break;
			}
			UpdatePosition();
		}

		internal void UpdatePosition()
		{
			position.Text = string.Format(Localizer.Active.GetLocalizedString(StringId.NavigatorTextStringFormat),
				grid.MainView.FocusedRowHandle + 1, grid.MainView.RowCount);
		}
	}

	/// <summary>A DataGridView whose columns are built from MainView.Columns when it is first shown.</summary>
	public class GridControl : UserControl, ISupportInitialize
	{
		internal readonly DataGridView grid = new DataGridView
		{
			Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
			RowHeadersVisible = false, Height = GridHeight
		};
		const int GridHeight = 120;
		GridControlNavigator navigator;
		public GridControl()
		{
			Controls.Add(grid);
			grid.CurrentCellChanged += (s, e) =>
			{
				if (grid.CurrentCell != null) MainView?.SetFocusedRow(grid.CurrentCell.RowIndex);
				navigator?.UpdatePosition();
			};
		}
		public object DataSource { get; set; }
		public GridView MainView { get; set; }
		public ViewCollection ViewCollection { get; } = new ViewCollection();
		public List<RepositoryItem> RepositoryItems { get; } = new List<RepositoryItem>();
		public GridControlNavigator EmbeddedNavigator
		{
			get { return navigator ?? (navigator = new GridControlNavigator(this)); }
		}
		public bool UseEmbeddedNavigator
		{
			get { return navigator != null && navigator.Parent == this; }
			set { if (value) Controls.Add(EmbeddedNavigator); else if (navigator != null) Controls.Remove(navigator); }
		}

		/// <summary>The grid's own height and the navigator's: the grid fills what is left of the control.</summary>
		public override Size GetPreferredSize(Size proposedSize)
		{
			return new Size(base.GetPreferredSize(proposedSize).Width, GridHeight + (UseEmbeddedNavigator ? navigator.PreferredSize.Height : 0));
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			grid.Columns.Clear();
			foreach (GridColumn gc in MainView.Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex))
			{
				RepositoryItemComboBox combo = gc.ColumnEdit as RepositoryItemComboBox;
				DataGridViewColumn col = combo == null ? (DataGridViewColumn)new DataGridViewTextBoxColumn() : new DataGridViewComboBoxColumn();
				if (combo != null) ((DataGridViewComboBoxColumn)col).Items.AddRange(combo.Items.ToArray());
				col.Name = gc.Name;
				col.DataPropertyName = gc.FieldName;
				col.HeaderText = gc.Caption;
				col.ReadOnly = !gc.OptionsColumn.AllowEdit;
				col.Width = gc.Width;
				col.HeaderCell.Style.Font = gc.AppearanceHeader.Font;
				grid.Columns.Add(col);
			}
			grid.DataSource = DataSource;
			navigator?.UpdatePosition();
		}

		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}
}
