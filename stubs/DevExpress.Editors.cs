// Stand-in for the DevExpress editors (not served by any registry): only the types and members the
// editor dialog calls, each built on the plain Windows Forms control that does the same work.
// Skins are a no-op, since no Skin*.dll ships; the Localizer supplies the texts the editors show.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Win;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.Utils
{
	public enum HorzAlignment { Default, Near, Center, Far }
	public enum VertAlignment { Default, Top, Center, Bottom }
	public enum WordWrap { Default, Wrap, NoWrap }
	public enum EditorShowMode { Default, MouseDown, MouseUp, Click, MouseDownFocused }
	public enum ToolTipType { Default, Standard, SuperTip }

	/// <summary>A control's hint text and the controller that shows it; either may be set first.</summary>
	internal sealed class ToolTipBinding
	{
		readonly Control owner;
		string text;
		ToolTipController controller;
		public ToolTipBinding(Control owner) { this.owner = owner; }
		public string Text { get { return text; } set { text = value; controller?.SetToolTip(owner, value); } }
		public ToolTipController Controller { get { return controller; } set { controller = value; value?.SetToolTip(owner, text); } }
	}

	/// <summary>Hints on a System.Windows.Forms.ToolTip.</summary>
	public class ToolTipController : Component
	{
		readonly ToolTip tip = new ToolTip();
		IWin32Window shownOn;
		public ToolTipController() { }
		public ToolTipController(IContainer container) { container.Add(this); }
		public int AutoPopDelay { get { return tip.AutoPopDelay; } set { tip.AutoPopDelay = value; } }
		public bool Rounded { get; set; }
		public bool ShowBeak { get { return tip.IsBalloon; } set { tip.IsBalloon = value; } }
		public ToolTipType ToolTipType { get; set; }
		internal void SetToolTip(Control c, string text) { tip.SetToolTip(c, text ?? ""); }
		public void ShowHint(string text, Point screenPoint)
		{
			Form f = Form.ActiveForm;
			if (f == null) return;
			shownOn = f;
			tip.Show(text, f, f.PointToClient(screenPoint), AutoPopDelay);
		}
		public void HideHint()
		{
			if (shownOn != null) tip.Hide(shownOn);
			shownOn = null;
		}
	}

	public class DefaultToolTipController : Component
	{
		public DefaultToolTipController(IContainer container) { container.Add(this); }
		public ToolTipController DefaultController { get; } = new ToolTipController();
	}
}

namespace DevExpress.Utils.Win
{
	public interface IPopupControl
	{
		Form PopupWindow { get; }
	}
}

namespace DevExpress.Utils.Drawing { }
namespace DevExpress.XtraEditors.Popup { }
namespace DevExpress.XtraEditors.ViewInfo { }

namespace DevExpress.LookAndFeel
{
	public class UserLookAndFeel
	{
		public static UserLookAndFeel Default { get; } = new UserLookAndFeel();
		public string SkinName { get; set; } = "";
	}
}

namespace DevExpress.Skins
{
	public class SkinManager
	{
		public static SkinManager Default { get; } = new SkinManager();
		/// <summary>No-op: the stand-in draws plain Windows Forms controls.</summary>
		public void RegisterAssembly(Assembly assembly) { }
	}
}

namespace DevExpress.XtraEditors.Controls
{
	public enum TextEditStyles { Standard, DisableTextEditor, HideTextEditor }
	public enum ButtonPredefines { Ellipsis, Delete, Combo }

	public enum StringId
	{
		DateEditClear, DateEditToday, InvalidValueText,
		NavigatorFirstButtonHint, NavigatorPreviousPageButtonHint, NavigatorPreviousButtonHint,
		NavigatorTextStringFormat, NavigatorNextButtonHint, NavigatorNextPageButtonHint,
		NavigatorLastButtonHint, NavigatorAppendButtonHint, NavigatorRemoveButtonHint,
		NavigatorEditButtonHint, NavigatorEndEditButtonHint, NavigatorCancelEditButtonHint
	}

	/// <summary>Texts the editors show; Active is read each time a text is needed.</summary>
	public class Localizer
	{
		static readonly string[] texts = { "Clear", "Today", "Invalid value", "First", "Previous Page", "Previous",
			"Record {0} of {1}", "Next", "Next Page", "Last", "Append", "Delete", "Edit", "End Edit", "Cancel Edit" };
		public static Localizer Active { get; set; } = new Localizer();
		public virtual string GetLocalizedString(StringId id) { return texts[(int)id]; }
	}

	public class RadioGroupItem
	{
		public object Value { get; set; }
		public string Description { get; set; }
	}

	public class EditorButton
	{
		public EditorButton(ButtonPredefines kind) { Kind = kind; }
		public ButtonPredefines Kind { get; }
		public string ToolTip { get; set; }
	}

	public class ButtonPressedEventArgs : EventArgs
	{
		public ButtonPressedEventArgs(EditorButton button) { Button = button; }
		public EditorButton Button { get; }
	}
	public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);
}

namespace DevExpress.XtraEditors.Repository
{
	public class RepositoryItem
	{
		public string Name { get; set; }
	}

	public class RepositoryItemTextEdit : RepositoryItem
	{
		internal TextEdit owner;
		TextEditStyles style;
		public TextEditStyles TextEditStyle
		{
			get { return style; }
			set { style = value; if (owner != null) owner.ReadOnly = value != TextEditStyles.Standard; }
		}
	}

	public class RepositoryItemMemoEdit : RepositoryItemTextEdit
	{
		public bool WordWrap { get { return owner.WordWrap; } set { owner.WordWrap = value; } }
	}

	public class RepositoryItemComboBox : RepositoryItemTextEdit
	{
		public System.Collections.Generic.List<object> Items { get; } = new System.Collections.Generic.List<object>();
	}

	public class RepositoryItemButtonEdit : RepositoryItemTextEdit
	{
		public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
	}

	public class RepositoryItemPopupContainerEdit : RepositoryItemButtonEdit
	{
		PopupContainerControl popupControl;
		public PopupContainerControl PopupControl
		{
			get { return popupControl; }
			set { popupControl = value; if (value != null) value.OwnerEdit = owner as PopupContainerEdit; }
		}
		public bool ShowPopupCloseButton { get; set; }
		public bool PopupSizeable { get; set; } = true;
		public bool CloseOnOuterMouseClick { get; set; } = true;
	}

	public class EditorButtonCollection : Collection<EditorButton>
	{
		internal event Action<EditorButton> Added;
		protected override void InsertItem(int index, EditorButton item)
		{
			base.InsertItem(index, item);
			Added?.Invoke(item);
		}
	}
}

namespace DevExpress.XtraEditors
{
	public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }

	public class XtraUserControl : UserControl { }

	public class CheckEdit : CheckBox { }

	/// <summary>A TextBox whose EditValue is its text.</summary>
	public class TextEdit : TextBox
	{
		readonly ToolTipBinding tip;
		public TextEdit() : this(new RepositoryItemTextEdit()) { }
		internal TextEdit(RepositoryItemTextEdit properties) { Properties = properties; properties.owner = this; tip = new ToolTipBinding(this); }
		public RepositoryItemTextEdit Properties { get; }
		public string ToolTip { get { return tip.Text; } set { tip.Text = value; } }
		public ToolTipController ToolTipController { get { return tip.Controller; } set { tip.Controller = value; } }
		public virtual object EditValue { get { return Text; } set { Text = value == null ? "" : value.ToString(); } }
		public event EventHandler EditValueChanged;
		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			EditValueChanged?.Invoke(this, e);
		}
	}

	public class MemoEdit : TextEdit
	{
		public MemoEdit() : base(new RepositoryItemMemoEdit()) { Multiline = true; ScrollBars = ScrollBars.Vertical; Height = 60; }
		public new RepositoryItemMemoEdit Properties { get { return (RepositoryItemMemoEdit)base.Properties; } }
	}

	/// <summary>A TextBox with one small button per EditorButton, docked at its right.</summary>
	public class ButtonEdit : TextEdit
	{
		public ButtonEdit() : this(new RepositoryItemButtonEdit(), ButtonPredefines.Ellipsis) { }
		internal ButtonEdit(RepositoryItemButtonEdit properties, ButtonPredefines first) : base(properties)
		{
			properties.Buttons.Added += AddButton;
			properties.Buttons.Add(new EditorButton(first));
		}
		public new RepositoryItemButtonEdit Properties { get { return (RepositoryItemButtonEdit)base.Properties; } }
		public event ButtonPressedEventHandler ButtonClick;
		void AddButton(EditorButton eb)
		{
			Button b = new Button { Dock = DockStyle.Right, Width = 20, Cursor = Cursors.Default, Tag = eb,
				Text = eb.Kind == ButtonPredefines.Delete ? "x" : eb.Kind == ButtonPredefines.Combo ? "v" : "..." };
			b.Click += (s, e) => PerformButtonClick(eb);
			Controls.Add(b);
		}
		protected virtual void PerformButtonClick(EditorButton eb)
		{
			ButtonClick?.Invoke(this, new ButtonPressedEventArgs(eb));
		}
	}

	/// <summary>Opens its PopupControl in a borderless window under the edit.</summary>
	public class PopupContainerEdit : ButtonEdit, IPopupControl
	{
		Form popupWindow;
		public PopupContainerEdit() : base(new RepositoryItemPopupContainerEdit(), ButtonPredefines.Combo) { }
		public new RepositoryItemPopupContainerEdit Properties { get { return (RepositoryItemPopupContainerEdit)base.Properties; } }
		public event EventHandler Popup;
		public Form PopupWindow
		{
			get
			{
				if (popupWindow == null)
					popupWindow = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual };
				return popupWindow;
			}
		}
		protected override void PerformButtonClick(EditorButton eb)
		{
			if (eb.Kind == ButtonPredefines.Combo) ShowPopup();
			base.PerformButtonClick(eb);
		}
		public void ShowPopup()
		{
			PopupContainerControl pc = Properties.PopupControl;
			if (pc == null) return;
			pc.Dock = DockStyle.Fill;
			PopupWindow.Controls.Add(pc);
			if (IsHandleCreated) PopupWindow.Location = PointToScreen(new Point(0, Height));
			Popup?.Invoke(this, EventArgs.Empty);
			PopupWindow.Show();
		}
		public void ClosePopup()
		{
			popupWindow?.Hide();
		}
	}

	public class PopupContainerControl : Panel
	{
		public PopupContainerEdit OwnerEdit { get; set; }
	}

	/// <summary>A DateTimePicker whose EditValue is a DateTime, or null while unchecked.</summary>
	public class DateEdit : DateTimePicker
	{
		readonly ToolTipBinding tip;
		bool setting, wasChecked;
		public DateEdit()
		{
			tip = new ToolTipBinding(this);
			ShowCheckBox = true;
			wasChecked = Checked;
			Format = DateTimePickerFormat.Short;
			ContextMenuStrip = new ContextMenuStrip();
			ContextMenuStrip.Items.Add(Localizer.Active.GetLocalizedString(StringId.DateEditClear), null, (s, e) => EditValue = null);
			ContextMenuStrip.Items.Add(Localizer.Active.GetLocalizedString(StringId.DateEditToday), null, (s, e) => EditValue = DateTime.Today);
		}
		public string ToolTip { get { return tip.Text; } set { tip.Text = value; } }
		public ToolTipController ToolTipController { get { return tip.Controller; } set { tip.Controller = value; } }
		public event EventHandler EditValueChanged;
		public object EditValue
		{
			get { return Checked ? (object)Value : null; }
			set
			{
				setting = true;
				try
				{
					if (value is DateTime) { Value = (DateTime)value; Checked = true; }
					else Checked = false;
				}
				finally { setting = false; }
				RaiseEditValueChanged(EventArgs.Empty);
			}
		}
		public override string Text { get { return Checked ? base.Text : ""; } set { base.Text = value; } }
		protected override void OnValueChanged(EventArgs e)
		{
			base.OnValueChanged(e);
			if (!setting) RaiseEditValueChanged(e);
		}
		/// <summary>Mono's DateTimePicker toggles its check box on a mouse press and, unlike .NET's, raises no ValueChanged.</summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (Checked != wasChecked) RaiseEditValueChanged(e);
		}
		void RaiseEditValueChanged(EventArgs e)
		{
			wasChecked = Checked;
			EditValueChanged?.Invoke(this, e);
		}
	}

	/// <summary>A column of radio buttons, one per item; an editor, not a Panel.</summary>
	public class RadioGroup : Control
	{
		int selected = -1;
		public RadioGroup()
		{
			Properties = new RepositoryItemRadioGroup(this);
		}
		public override Size GetPreferredSize(Size proposedSize)
		{
			Size size = Size.Empty;
			foreach (Control c in Controls)
			{
				Size preferred = c.PreferredSize;
				size = new Size(Math.Max(size.Width, preferred.Width), size.Height + preferred.Height);
			}
			return size + Padding.Size;
		}
		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			Point location = new Point(Padding.Left, Padding.Top);
			foreach (Control c in Controls)
			{
				c.Bounds = new Rectangle(location, c.PreferredSize);
				location.Y += c.Height;
			}
		}
		public RepositoryItemRadioGroup Properties { get; }
		public event EventHandler SelectedIndexChanged;
		public int SelectedIndex
		{
			get { return selected; }
			set
			{
				if (selected == value) return;
				selected = value;
				for (int i = 0; i < Controls.Count; i++) ((RadioButton)Controls[i]).Checked = i == value;
				SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		internal void AddItem(RadioGroupItem item)
		{
			RadioButton rb = new RadioButton { Text = item.Description, AutoSize = true };
			int index = Controls.Count;
			rb.CheckedChanged += (s, e) => { if (rb.Checked) SelectedIndex = index; };
			Controls.Add(rb);
		}
	}

	public class RepositoryItemRadioGroup
	{
		internal RepositoryItemRadioGroup(RadioGroup owner) { Items = new RadioGroupItemCollection(owner); }
		public RadioGroupItemCollection Items { get; }
		public bool AutoHeight { get; set; }
	}

	public class RadioGroupItemCollection : Collection<RadioGroupItem>
	{
		readonly RadioGroup owner;
		internal RadioGroupItemCollection(RadioGroup owner) { this.owner = owner; }
		protected override void InsertItem(int index, RadioGroupItem item)
		{
			base.InsertItem(index, item);
			owner.AddItem(item);
		}
	}
}

namespace DevExpress.XtraEditors.DXErrorProvider
{
	public enum ErrorType { None, Default, Information, Warning, Critical }

	/// <summary>
	/// Marks the field itself, an error in pink and a warning in yellow, with the message as its
	/// hint; an empty text clears the mark. Unlike an ErrorProvider under Mono, it adds no control
	/// to the field's parent.
	/// </summary>
	public class DXErrorProvider : Component, ISupportInitialize
	{
		readonly ToolTip tip = new ToolTip();
		readonly Dictionary<Control, Color> marked = new Dictionary<Control, Color>();
		public DXErrorProvider(IContainer container) { container.Add(this); }
		public ContainerControl ContainerControl { get; set; }
		public void SetError(Control control, string text) { SetError(control, text, ErrorType.Default); }
		public void SetError(Control control, string text, ErrorType type)
		{
			Color original;
			if (marked.TryGetValue(control, out original))
			{
				control.BackColor = original;
				marked.Remove(control);
				tip.SetToolTip(control, "");
			}
			if (string.IsNullOrEmpty(text)) return;
			marked[control] = control.BackColor;
			control.BackColor = type == ErrorType.Warning ? Color.LightYellow : Color.MistyRose;
			tip.SetToolTip(control, text);
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing) tip.Dispose();
			base.Dispose(disposing);
		}
		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}
}
