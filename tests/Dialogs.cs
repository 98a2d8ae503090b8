using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace Tests
{
	/// <summary>
	/// Answers modal Windows Forms windows under Mono: steps that a timer runs one after another
	/// while the code under test waits in a dialog.
	/// </summary>
	static class Dialogs
	{
		public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		public static object F(object o, string name)
		{
			for (Type t = o.GetType(); ; t = t.BaseType)
				if (t.GetField(name, Any) != null) return t.GetField(name, Any).GetValue(o);
		}

		public static Form Top(string typeName)
		{
			return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().FullName.Contains(typeName));
		}

		/// <summary>Clicks from the message loop, so a dialog the click opens does not block the step.</summary>
		public static bool Click(Control c) { c.BeginInvoke((Action)(() => ((Button)c).PerformClick())); return true; }

		public static Func<bool> OnForm(string typeName, Action<Form> act)
		{
			return () => { Form f = Top(typeName); if (f == null) return false; act(f); return true; };
		}
		public static Func<bool> Answer(DialogResult r) { return OnForm("MessageBoxForm", f => f.DialogResult = r); }

		/// <summary>Types a full path into Mono's file dialog and presses its Open/Save button.</summary>
		public static Func<bool> ChooseFile(string path)
		{
			return OnForm("CommonDialog+DialogForm", f =>
			{
				FileDialog fd = (FileDialog)F(f, "owner");
				((ComboBox)F(fd, "fileNameComboBox")).Text = path;
				typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Any).Invoke(fd, new object[] { null, EventArgs.Empty });
			});
		}
		public static Func<bool> NoDialog() { return () => Top("DialogForm") == null && Top("MessageBoxForm") == null; }

		/// <summary>Runs body while a timer plays the steps; fails when a step is still waiting after 20 s.</summary>
		public static void Play(Action body, params Func<bool>[] steps)
		{
			int i = 0;
			Exception error = null;
			DateTime end = DateTime.Now.AddSeconds(20);
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
			t.Tick += (s, e) =>
			{
				if (i >= steps.Length) return;
				int k = i++;
				bool done;
				try { done = steps[k](); }
				catch (Exception ex) { error = ex; done = false; end = DateTime.MinValue; }
				if (!done) i = k;
				if (!done && DateTime.Now > end)
				{
					i = steps.Length;
					error = error ?? new TimeoutException("step " + k + " still waits");
					foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList())
						f.DialogResult = DialogResult.Cancel;
				}
			};
			t.Start();
			try { body(); }
			finally { t.Dispose(); }
			if (error != null) throw new AssertionException(error.ToString());
			Assert.AreEqual(steps.Length, i, "steps played");
		}
	}
}
