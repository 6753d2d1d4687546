// Stand-in for the ScintillaNET find/replace and go-to dialogs, which build on the native editor
// and are not served here. Small Windows Forms dialogs that really find, replace, search as you
// type and go to a line in the editor's text.
using System;
using System.Drawing;
using System.Windows.Forms;
using ScintillaNET;

namespace ScintillaNET_FindReplaceDialog
{
	public class FindReplace
	{
		public FindReplace(Scintilla scintilla)
		{
			Window = new FindReplaceDialog(scintilla);
		}

		public FindReplaceDialog Window { get; private set; }

		public void ShowFind() { Window.Open(false, false); }
		public void ShowReplace() { Window.Open(true, false); }
		public void ShowIncrementalSearch() { Window.Open(false, true); }
	}

	/// <summary>The find window: find what, replace with, match case, and its buttons.</summary>
	public class FindReplaceDialog : Form
	{
		private readonly Scintilla scintilla;
		private readonly TextBox findText = new TextBox { Name = "findText", Location = new Point(90, 10), Width = 200 };
		private readonly TextBox replaceText = new TextBox { Name = "replaceText", Location = new Point(90, 40), Width = 200 };
		private readonly CheckBox matchCase = new CheckBox { Text = "Match case", Location = new Point(10, 70), AutoSize = true };
		private readonly Label replaceLabel = new Label { Text = "Replace with:", Location = new Point(10, 43), AutoSize = true };
		private readonly Button replaceButton = new Button { Text = "Replace", Location = new Point(120, 100) };
		private readonly Button replaceAllButton = new Button { Text = "Replace all", Location = new Point(200, 100) };
		private bool incremental;

		public FindReplaceDialog(Scintilla scintilla)
		{
			this.scintilla = scintilla;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ShowInTaskbar = false;
			ClientSize = new Size(300, 135);
			Button findButton = new Button { Text = "Find next", Location = new Point(10, 100) };
			findButton.Click += (sender, e) => FindNext();
			replaceButton.Click += (sender, e) => Replace();
			replaceAllButton.Click += (sender, e) => ReplaceAll();
			findText.TextChanged += (sender, e) => { if (incremental && !Find(scintilla.SelectionStart, true)) Find(0, true); };
			Controls.AddRange(new Control[] { new Label { Text = "Find what:", Location = new Point(10, 13), AutoSize = true }, findText, replaceLabel, replaceText, matchCase, findButton, replaceButton, replaceAllButton });
		}

		internal void Open(bool replace, bool incrementalSearch)
		{
			incremental = incrementalSearch;
			Text = incrementalSearch ? "Incremental search" : replace ? "Replace" : "Find";
			replaceLabel.Visible = replaceText.Visible = replaceButton.Visible = replaceAllButton.Visible = replace;
			if (scintilla.SelectedText.Length > 0 && scintilla.SelectedText.IndexOf('\n') < 0) findText.Text = scintilla.SelectedText;
			Show(scintilla.FindForm());
			findText.Focus();
		}

		/// <summary>Selects the next match after the selection, wrapping to the start.</summary>
		public void FindNext()
		{
			if (!Find(scintilla.SelectionEnd, true)) Find(0, true);
		}

		/// <summary>Selects the last match before the selection, wrapping to the end.</summary>
		public void FindPrevious()
		{
			if (!Find(scintilla.SelectionStart, false)) Find(scintilla.TextLength, false);
		}

		private bool Find(int from, bool forward)
		{
			if (findText.Text.Length == 0) return false;
			// Only a match-case option reaches the search in this stub, while the ScintillaNET
			// find/replace dialog also offers whole-word, word-start and regular-expression
			// searches.
			scintilla.SearchFlags = matchCase.Checked ? SearchFlags.MatchCase : SearchFlags.None;
			int found = -1;
			scintilla.TargetStart = forward ? from : 0;
			scintilla.TargetEnd = forward ? scintilla.TextLength : from;
			while (scintilla.SearchInTarget(findText.Text) >= 0)
			{
				found = scintilla.TargetStart;
				if (forward) break;
				scintilla.TargetStart = found + 1;
				scintilla.TargetEnd = from;
			}
			if (found < 0) return false;
			scintilla.SelectionStart = found;
			scintilla.SelectionEnd = found + findText.Text.Length;
			scintilla.ScrollToCaret();
			return true;
		}

		private void Replace()
		{
			StringComparison comparison = matchCase.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			if (string.Equals(scintilla.SelectedText, findText.Text, comparison) && findText.Text.Length > 0) scintilla.SelectedText = replaceText.Text;
			FindNext();
		}

		private void ReplaceAll()
		{
			scintilla.SelectionStart = scintilla.SelectionEnd = 0;
			while (Find(scintilla.SelectionEnd, true)) scintilla.SelectedText = replaceText.Text;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Closing by the user hides the window, so the editor's find next and previous keep working.
			if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
			base.OnFormClosing(e);
		}
	}

	/// <summary>The go-to-line dialog: a 1-based line number, then the caret moves to that line's start.</summary>
	public class GoTo
	{
		private readonly Scintilla scintilla;

		public GoTo(Scintilla scintilla)
		{
			this.scintilla = scintilla;
		}

		public void ShowGoToDialog()
		{
			using (Form dialog = new Form { Text = "Go to line", Name = "GoTo", FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(220, 70), ShowInTaskbar = false })
			{
				NumericUpDown line = new NumericUpDown { Name = "line", Location = new Point(10, 10), Width = 200, Minimum = 1, Maximum = scintilla.Lines.Count, Value = scintilla.LineFromPosition(scintilla.CurrentPosition) + 1 };
				Button ok = new Button { Text = "OK", Location = new Point(54, 38), DialogResult = DialogResult.OK };
				Button cancel = new Button { Text = "Cancel", Location = new Point(134, 38), DialogResult = DialogResult.Cancel };
				dialog.Controls.AddRange(new Control[] { line, ok, cancel });
				dialog.AcceptButton = ok;
				dialog.CancelButton = cancel;
				if (dialog.ShowDialog(scintilla.FindForm()) == DialogResult.OK)
					scintilla.GotoPosition(scintilla.Lines[(int)line.Value - 1].Position);
			}
		}
	}
}
