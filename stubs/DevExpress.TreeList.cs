// Stand-in for the DevExpress tree list (not served by any registry): only the members the editor
// dialog calls, on a System.Windows.Forms.TreeView. Each node keeps one value per column field name
// and shows the values of its visible columns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList.Data
{
	public enum UnboundColumnType { Bound, Integer, Decimal, DateTime, String, Boolean, Object }
}

namespace DevExpress.XtraTreeList.Columns
{
	public class TreeListColumn
	{
		public string Name { get; set; }
		public string Caption { get; set; }
		public string FieldName { get; set; }
		public bool Visible { get; set; }
		public int VisibleIndex { get; set; }
		public Data.UnboundColumnType UnboundType { get; set; }
		public TreeListOptionsColumn OptionsColumn { get; } = new TreeListOptionsColumn();
		public TreeListAppearance AppearanceCell { get; } = new TreeListAppearance();
	}

	public class TreeListOptionsColumn
	{
		public bool AllowEdit { get; set; }
		public bool AllowMove { get; set; }
		public bool AllowSort { get; set; }
		public bool ReadOnly { get; set; }
		public bool ShowInCustomizationForm { get; set; }
	}

	public class TreeListAppearance
	{
		public Font Font { get; set; } = Control.DefaultFont;
		public Color ForeColor { get; set; }
	}

	public class TreeListColumnCollection : List<TreeListColumn>
	{
		public TreeListColumn Add()
		{
			TreeListColumn c = new TreeListColumn();
			Add(c);
			return c;
		}
		public TreeListColumn ColumnByName(string name)
		{
			return this.FirstOrDefault(c => c.Name == name);
		}
		internal string Key(object column)
		{
			TreeListColumn c = column as TreeListColumn ?? this.FirstOrDefault(x => x.FieldName == (string)column || x.Name == (string)column);
			return c != null ? c.FieldName : column as string;
		}
	}
}

namespace DevExpress.XtraTreeList.Nodes
{
	public class TreeListNode
	{
		internal readonly TreeNode inner = new TreeNode();
		internal readonly TreeList owner;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		internal TreeListNode(TreeList owner)
		{
			this.owner = owner;
			inner.Tag = this;
			Nodes = new TreeListNodes(owner, inner.Nodes);
		}
		public object Tag { get; set; }
		public TreeListNodes Nodes { get; }
		public TreeListNode ParentNode { get { return inner.Parent?.Tag as TreeListNode; } }
		public bool Selected
		{
			get { return owner.Selection.Contains(this); }
			set { if (!value) owner.Selection.Remove(this); else if (!Selected) owner.Selection.Add(this); }
		}
		public void SetValue(object column, object value)
		{
			if (column == null) return;
			values[owner.Columns.Key(column)] = value;
			owner.RefreshNode(this);
		}
		public object GetValue(object column)
		{
			object v;
			return column != null && values.TryGetValue(owner.Columns.Key(column), out v) ? v : null;
		}
		public void ExpandAll() { inner.ExpandAll(); }
	}

	public class TreeListNodes : IEnumerable
	{
		readonly TreeList owner;
		readonly TreeNodeCollection inner;
		internal TreeListNodes(TreeList owner, TreeNodeCollection inner) { this.owner = owner; this.inner = inner; }
		public int Count { get { return inner.Count; } }
		public TreeListNode this[int index] { get { return (TreeListNode)inner[index].Tag; } }
		public int IndexOf(TreeListNode node) { return inner.IndexOf(node.inner); }
		public void Clear()
		{
			inner.Clear();
			owner.Selection.Clear();
			owner.CheckFocus();
		}
		public void Remove(TreeListNode node)
		{
			if (!inner.Contains(node.inner)) return;
			node.inner.Remove();
			owner.Selection.Remove(node);
			owner.CheckFocus();
		}
		internal TreeListNode Append(TreeListNode node) { inner.Add(node.inner); return node; }
		internal void Insert(int index, TreeListNode node) { inner.Insert(index, node.inner); }
		public IEnumerator GetEnumerator()
		{
			foreach (TreeNode tn in inner) yield return tn.Tag;
		}
		internal IEnumerable<TreeListNode> All()
		{
			foreach (TreeNode tn in inner)
			{
				TreeListNode n = (TreeListNode)tn.Tag;
				yield return n;
				foreach (TreeListNode c in n.Nodes.All()) yield return c;
			}
		}
	}
}

namespace DevExpress.XtraTreeList
{
	public class FocusedNodeChangedEventArgs : EventArgs
	{
		public FocusedNodeChangedEventArgs(TreeListNode oldNode, TreeListNode node) { OldNode = oldNode; Node = node; }
		public TreeListNode OldNode { get; }
		public TreeListNode Node { get; }
	}
	public delegate void FocusedNodeChangedEventHandler(object sender, FocusedNodeChangedEventArgs e);

	public class NodeEventArgs : EventArgs
	{
		public NodeEventArgs(TreeListNode node) { Node = node; }
		public TreeListNode Node { get; }
	}

	public class GetCustomNodeCellStyleEventArgs : NodeEventArgs
	{
		public GetCustomNodeCellStyleEventArgs(TreeListNode node, TreeListAppearance appearance) : base(node) { Appearance = appearance; }
		public TreeListAppearance Appearance { get; }
	}
	public delegate void GetCustomNodeCellStyleEventHandler(object sender, GetCustomNodeCellStyleEventArgs e);

	public class TreeListHitInfo
	{
		public TreeListNode Node { get; internal set; }
	}

	public class TreeListOptionsBehavior
	{
		public bool AllowIncrementalSearch { get; set; }
		public bool AutoChangeParent { get; set; }
		public bool Editable { get; set; }
	}

	public class TreeListOptionsSelection
	{
		public bool EnableAppearanceFocusedCell { get; set; }
	}

	public class TreeListOptionsView
	{
		readonly TreeView view;
		internal TreeListOptionsView(TreeView view) { this.view = view; }
		public bool EnableAppearanceEvenRow { get; set; }
		public bool EnableAppearanceOddRow { get; set; }
		public bool ShowFocusedFrame { get; set; }
		public bool ShowHorzLines { get; set; }
		public bool ShowIndicator { get; set; }
		public bool ShowVertLines { get; set; }
		public bool ShowRoot { get { return view.ShowRootLines; } set { view.ShowRootLines = value; view.ShowLines = value; } }
	}

	/// <summary>A TreeView; Selection holds the focused node and nodes marked Selected.</summary>
	public class TreeList : TreeView, ISupportInitialize
	{
		TreeListNode focused;
		public TreeList()
		{
			HideSelection = false;
			FullRowSelect = true;
			Nodes = new TreeListNodes(this, base.Nodes);
			OptionsView = new TreeListOptionsView(this);
		}
		public TreeListColumnCollection Columns { get; } = new TreeListColumnCollection();
		public new TreeListNodes Nodes { get; }
		public List<TreeListNode> Selection { get; } = new List<TreeListNode>();
		public TreeListOptionsBehavior OptionsBehavior { get; } = new TreeListOptionsBehavior();
		public TreeListOptionsSelection OptionsSelection { get; } = new TreeListOptionsSelection();
		public TreeListOptionsView OptionsView { get; }
		public event FocusedNodeChangedEventHandler FocusedNodeChanged;
		public event GetCustomNodeCellStyleEventHandler NodeCellStyle;

		public TreeListNode FocusedNode
		{
			get { return focused; }
			set
			{
				SelectedNode = value?.inner;
				SetFocused(value);
			}
		}

		void SetFocused(TreeListNode node)
		{
			if (node == focused) return;
			TreeListNode old = focused;
			focused = node;
			Selection.Clear();
			if (node != null) Selection.Add(node);
			FocusedNodeChanged?.Invoke(this, new FocusedNodeChangedEventArgs(old, node));
		}

		protected override void OnAfterSelect(TreeViewEventArgs e)
		{
			base.OnAfterSelect(e);
			SetFocused(e.Node?.Tag as TreeListNode);
		}

		internal void CheckFocus()
		{
			if (focused != null && focused.inner.TreeView == null) SetFocused(SelectedNode?.Tag as TreeListNode);
		}

		/// <summary>nodeData, when an object[], gives the values of the columns in order.</summary>
		public TreeListNode AppendNode(object nodeData, TreeListNode parentNode)
		{
			TreeListNode n = new TreeListNode(this);
			object[] data = nodeData as object[];
			for (int i = 0; data != null && i < data.Length && i < Columns.Count; i++) n.SetValue(Columns[i], data[i]);
			(parentNode == null ? Nodes : parentNode.Nodes).Append(n);
			RefreshNode(n);
			return n;
		}

		public TreeListNode AppendNode(object nodeData, int parentNodeId, object tag)
		{
			TreeListNode n = AppendNode(nodeData, null);
			n.Tag = tag;
			RefreshNode(n);
			return n;
		}

		public TreeListNode FindNodeByFieldValue(string fieldName, object value)
		{
			return Nodes.All().FirstOrDefault(n => Equals(n.GetValue(fieldName), value));
		}

		public void SetNodeIndex(TreeListNode node, int index)
		{
			TreeListNode parent = node.ParentNode;
			TreeListNodes nodes = parent == null ? Nodes : parent.Nodes;
			if (nodes.IndexOf(node) < index) index--;
			bool wasFocused = node == focused;
			node.inner.Remove();
			nodes.Insert(Math.Min(index, nodes.Count), node);
			if (wasFocused) SelectedNode = node.inner;
		}

		public TreeListHitInfo CalcHitInfo(Point pt)
		{
			return new TreeListHitInfo { Node = GetNodeAt(pt)?.Tag as TreeListNode };
		}

		internal void RefreshNode(TreeListNode n)
		{
			n.inner.Text = string.Join(" | ", Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex)
				.Select(c => Convert.ToString(n.GetValue(c))));
			if (NodeCellStyle == null) return;
			TreeListAppearance a = new TreeListAppearance { Font = Font, ForeColor = ForeColor };
			NodeCellStyle(this, new GetCustomNodeCellStyleEventArgs(n, a));
			n.inner.NodeFont = a.Font;
			n.inner.ForeColor = a.ForeColor;
		}

		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}
}
