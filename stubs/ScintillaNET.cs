// Stand-in for the ScintillaNET editor control, which wraps the native Windows Scintilla editor and
// is not served here. A multiline TextBox does the real work on its text: positions, lines, words,
// selection, target search, brace matching, indentation, call tips and the autocomplete list. It
// raises CharAdded, InsertCheck, UpdateUI and DwellStart from real typing, caret moves and mouse
// rest. Styles, margins, markers, indicators, folding and keyword sets are kept as settings.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET
{
	public enum Lexer { Null, Cpp }
	public enum MarginType { Symbol, Number }
	public enum MarkerSymbol { BoxPlus, BoxMinus, BoxPlusConnected, TCorner, BoxMinusConnected, VLine, LCorner }
	[Flags] public enum AutomaticFold { None = 0, Show = 1, Click = 2, Change = 4 }
	public enum IndicatorStyle { Plain, StraightBox }
	[Flags] public enum SearchFlags { None = 0, WholeWord = 2, MatchCase = 4 }

	public class Style
	{
		public const int Default = 32, BraceLight = 34, BraceBad = 35;
		public string Font;
		public int Size;
		public Color ForeColor, BackColor;
	}

	public class Margin { public int Width; public MarginType Type; public uint Mask; public bool Sensitive; }

	public class Marker
	{
		public const int FolderEnd = 25, FolderOpenMid = 26, FolderMidTail = 27, FolderTail = 28, FolderSub = 29, Folder = 30, FolderOpen = 31;
		public const uint MaskFolders = 0xFE000000;
		public MarkerSymbol Symbol;
		public Color ForeColor, BackColor;
		public void SetForeColor(Color color) { ForeColor = color; }
		public void SetBackColor(Color color) { BackColor = color; }
	}

	public class Indicator
	{
		public IndicatorStyle Style;
		public bool Under;
		public Color ForeColor;
		public int Alpha, OutlineAlpha;
		/// <summary>The filled ranges, as (start, length).</summary>
		public readonly List<KeyValuePair<int, int>> Ranges = new List<KeyValuePair<int, int>>();
	}

	/// <summary>Settings by index, made when first asked for.</summary>
	public class SettingCollection<T> where T : new()
	{
		private readonly Dictionary<int, T> items = new Dictionary<int, T>();
		public T this[int index] { get { T item; if (!items.TryGetValue(index, out item)) items[index] = item = new T(); return item; } }
		public void Clear() { items.Clear(); }
	}

	public class Line
	{
		private readonly Scintilla owner;
		private readonly int index;
		internal Line(Scintilla owner, int index) { this.owner = owner; this.index = index; }
		public int Position { get { return owner.LineStart(index); } }
		/// <summary>The start of the next line: the end of this one with its line break.</summary>
		public int EndPosition { get { return owner.LineStart(index + 1); } }
		public string Text { get { return owner.GetTextRange(Position, EndPosition - Position); } }
	}

	public class LineCollection
	{
		private readonly Scintilla owner;
		internal LineCollection(Scintilla owner) { this.owner = owner; }
		public Line this[int index] { get { return new Line(owner, index); } }
		public int Count { get { return owner.Text.Split('\n').Length; } }
	}

	public class CharAddedEventArgs : EventArgs { public CharAddedEventArgs(int ch) { Char = ch; } public int Char { get; private set; } }
	public class DwellEventArgs : EventArgs { public DwellEventArgs(int position) { Position = position; } public int Position { get; private set; } }
	public class UpdateUIEventArgs : EventArgs { }
	public class InsertCheckEventArgs : EventArgs
	{
		public InsertCheckEventArgs(int position, string text) { Position = position; Text = text; }
		public int Position { get; private set; }
		public string Text { get; set; }
	}

	public class Scintilla : TextBox
	{
		private const int SCI_SETLINEINDENTATION = 2126, SCI_GETLINEINDENTATION = 2127;
		private readonly Label callTip = new Label { BorderStyle = BorderStyle.FixedSingle, BackColor = SystemColors.Info, Visible = false };
		private readonly ListBox autoCList = new ListBox { Visible = false, Width = 180, Height = 120 };
		private readonly Timer dwellTimer = new Timer();
		private readonly Dictionary<int, string> keywords = new Dictionary<int, string>();
		private readonly Dictionary<string, string> properties = new Dictionary<string, string>();
		private readonly Dictionary<int, Bitmap> images = new Dictionary<int, Bitmap>();
		private int autoCWordStart;
		private string autoCEntries;
		private Point dwellPoint;

		public readonly SettingCollection<Style> Styles = new SettingCollection<Style>();
		public readonly SettingCollection<Margin> Margins = new SettingCollection<Margin>();
		public readonly SettingCollection<Marker> Markers = new SettingCollection<Marker>();
		public readonly SettingCollection<Indicator> Indicators = new SettingCollection<Indicator>();
		public new LineCollection Lines { get; private set; }
		public Lexer Lexer { get; set; }
		public AutomaticFold AutomaticFold { get; set; }
		public bool AutoCDropRestOfWord { get; set; }
		public bool AutoCIgnoreCase { get; set; }
		public int ScrollWidth { get; set; }
		public bool UseTabs { get; set; }
		public int TabWidth { get; set; }
		public int HighlightGuide { get; set; }
		public int IndicatorCurrent { get; set; }
		public int TargetStart { get; set; }
		public int TargetEnd { get; set; }
		public SearchFlags SearchFlags { get; set; }
		/// <summary>
		/// Set to 1000 ms in the constructor, so DwellStart fires after a second of rest. Scintilla
		/// starts with a dwell time so long that no dwell events come until it is set.
		/// </summary>
		public int MouseDwellTime { get { return dwellTimer.Interval; } set { dwellTimer.Interval = value; } }
		/// <summary>The highlighted brace pair, or the bad brace as the first with -1.</summary>
		public int BraceLightStart { get; private set; }
		public int BraceLightEnd { get; private set; }

		public event EventHandler<CharAddedEventArgs> CharAdded;
		public event EventHandler<InsertCheckEventArgs> InsertCheck;
		public event EventHandler<UpdateUIEventArgs> UpdateUI;
		public event EventHandler<DwellEventArgs> DwellStart;

		public Scintilla()
		{
			Multiline = true;
			AcceptsTab = true;
			AcceptsReturn = true;
			WordWrap = false;
			HideSelection = false;
			ScrollBars = ScrollBars.Both;
			Font = new Font(FontFamily.GenericMonospace, 10);
			TabWidth = 4;
			Lines = new LineCollection(this);
			autoCList.DoubleClick += (sender, e) => AutoCComplete();
			dwellTimer.Interval = 1000;
			dwellTimer.Tick += DwellTimer_Tick;
		}

		// ---- Text, positions and lines ----
		public int CurrentPosition { get { return SelectionStart + SelectionLength; } }
		public new int SelectionStart
		{
			get { return base.SelectionStart; }
			set { int end = SelectionEnd; base.Select(value, Math.Max(0, end - value)); RaiseUpdateUI(); }
		}
		public int SelectionEnd
		{
			get { return base.SelectionStart + SelectionLength; }
			set { int start = Math.Min(base.SelectionStart, value); base.Select(start, value - start); RaiseUpdateUI(); }
		}

		internal int LineStart(int line)
		{
			string text = Text;
			int position = 0;
			for (int index = 0; index < line; index++)
			{
				int next = text.IndexOf('\n', position);
				if (next < 0) return text.Length;
				position = next + 1;
			}
			return position;
		}

		public int LineFromPosition(int position)
		{
			string text = Text;
			int line = 0;
			for (int index = 0; index < Math.Min(position, text.Length); index++)
				if (text[index] == '\n') line++;
			return line;
		}

		public string GetTextRange(int position, int length)
		{
			string text = Text;
			position = Math.Max(0, Math.Min(position, text.Length));
			return text.Substring(position, Math.Max(0, Math.Min(length, text.Length - position)));
		}

		public int GetCharAt(int position)
		{
			string text = Text;
			return position >= 0 && position < text.Length ? text[position] : 0;
		}

		public int GetColumn(int position)
		{
			int column = 0, start = LineStart(LineFromPosition(position));
			foreach (char c in GetTextRange(start, position - start))
				column = c == '\t' ? (column / TabWidth + 1) * TabWidth : column + 1;
			return column;
		}

		private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_'; }

		/// <summary>
		/// onlyWordCharacters is ignored and only word characters are ever skipped. Scintilla given
		/// false skips a run of whichever kind of character lies next to the position, such as
		/// whitespace.
		/// </summary>
		public int WordStartPosition(int position, bool onlyWordCharacters)
		{
			string text = Text;
			while (position > 0 && position <= text.Length && IsWordChar(text[position - 1])) position--;
			return position;
		}

		/// <summary>
		/// Ignores onlyWordCharacters in the same way as WordStartPosition.
		/// </summary>
		public int WordEndPosition(int position, bool onlyWordCharacters)
		{
			string text = Text;
			while (position >= 0 && position < text.Length && IsWordChar(text[position])) position++;
			return position;
		}

		public string GetWordFromPosition(int position)
		{
			int start = WordStartPosition(position, true);
			return GetTextRange(start, WordEndPosition(position, true) - start);
		}

		public void GotoPosition(int position)
		{
			base.Select(Math.Max(0, Math.Min(position, TextLength)), 0);
			ScrollToCaret();
			RaiseUpdateUI();
		}

		// ---- Settings ----
		public void StyleResetDefault() { Styles.Clear(); }
		public void SetKeywords(int set, string words) { keywords[set] = words; }
		public void SetProperty(string name, string value) { properties[name] = value; }
		public void RegisterRgbaImage(int type, Bitmap image) { images[type] = image; }

		// ---- Indentation, through the two native messages Script.cs sends ----
		public IntPtr DirectMessage(int message, IntPtr wParam, IntPtr lParam)
		{
			int line = wParam.ToInt32();
			string text = Lines[line].Text;
			int whitespace = 0, indent = 0;
			for (; whitespace < text.Length && (text[whitespace] == ' ' || text[whitespace] == '\t'); whitespace++)
				indent = text[whitespace] == '\t' ? (indent / TabWidth + 1) * TabWidth : indent + 1;
			if (message == SCI_GETLINEINDENTATION) return new IntPtr(indent);
			// Scintilla hands any message to the native editor, while this stub knows only the two
			// indentation messages and throws for all others.
			if (message != SCI_SETLINEINDENTATION) throw new NotSupportedException("Message " + message);
			int wanted = Math.Max(0, lParam.ToInt32());
			string prefix = UseTabs ? new string('\t', wanted / TabWidth) + new string(' ', wanted % TabWidth) : new string(' ', wanted);
			int start = Lines[line].Position, caret = CurrentPosition;
			Text = Text.Substring(0, start) + prefix + Text.Substring(start + whitespace);
			GotoPosition(caret >= start + whitespace ? caret + prefix.Length - whitespace : Math.Min(caret, start + prefix.Length));
			return IntPtr.Zero;
		}

		// ---- Target search ----
		public int SearchInTarget(string text)
		{
			// A target whose start lies after its end is searched forward here, from the smaller
			// to the larger position; Scintilla searches such a target backwards.
			int start = Math.Min(TargetStart, TargetEnd), end = Math.Max(TargetStart, TargetEnd);
			StringComparison comparison = (SearchFlags & SearchFlags.MatchCase) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			string all = Text;
			for (int found = all.IndexOf(text, start, Math.Min(end, all.Length) - start, comparison); found >= 0 && text.Length > 0;
				found = found + 1 < end ? all.IndexOf(text, found + 1, Math.Min(end, all.Length) - found - 1, comparison) : -1)
			{
				bool whole = (found == 0 || !IsWordChar(all[found - 1])) && (found + text.Length >= all.Length || !IsWordChar(all[found + text.Length]));
				if ((SearchFlags & SearchFlags.WholeWord) != 0 && !whole) continue;
				TargetStart = found;
				TargetEnd = found + text.Length;
				return found;
			}
			return -1;
		}

		// ---- Braces and indicators ----
		public int BraceMatch(int position)
		{
			// Angle brackets are not matched here, though Scintilla's brace matching also pairs <
			// and >.
			const string braces = "()[]{}";
			string text = Text;
			int kind = braces.IndexOf((char)GetCharAt(position));
			if (kind < 0) return -1;
			char open = braces[kind & ~1], close = braces[kind | 1];
			int step = (kind & 1) == 0 ? 1 : -1, depth = 0;
			for (int index = position; index >= 0 && index < text.Length; index += step)
			{
				if (text[index] == open) depth += step;
				else if (text[index] == close) depth -= step;
				if (depth == 0) return index;
			}
			return -1;
		}

		/// <summary>
		/// Only records the positions and draws nothing, unlike Scintilla, which paints them in the
		/// BraceLight and BraceBad styles.
		/// </summary>
		public void BraceHighlight(int position1, int position2) { BraceLightStart = position1; BraceLightEnd = position2; }
		public void BraceBadLight(int position) { BraceLightStart = position; BraceLightEnd = -1; }

		public void IndicatorFillRange(int position, int length)
		{
			Indicators[IndicatorCurrent].Ranges.Add(new KeyValuePair<int, int>(position, length));
		}

		public void IndicatorClearRange(int position, int length)
		{
			// Only ranges lying wholly inside the cleared span are removed, and partly covered
			// ranges stay whole; Scintilla clears just the covered part.
			Indicators[IndicatorCurrent].Ranges.RemoveAll(range => range.Key >= position && range.Key + range.Value <= position + length);
		}

		// ---- Call tips and autocomplete ----
		public void CallTipShow(int position, string definition)
		{
			callTip.Text = definition;
			callTip.Size = TextRenderer.MeasureText(definition, callTip.Font) + new Size(8, 6);
			callTip.Location = CaretPoint(position, true);
			callTip.Visible = true;
			callTip.BringToFront();
		}

		public void CallTipCancel() { callTip.Visible = false; }

		/// <summary>Shows the words of the list ("name?image" separated by spaces) that start as the lenEntered characters before the caret.</summary>
		public void AutoCShow(int lenEntered, string list)
		{
			autoCWordStart = CurrentPosition - lenEntered;
			autoCEntries = list;
			string typed = GetTextRange(autoCWordStart, lenEntered);
			autoCList.Items.Clear();
			foreach (string entry in list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string word = entry.Split('?')[0];
				if (word.StartsWith(typed, AutoCIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) && !autoCList.Items.Contains(word))
					autoCList.Items.Add(word);
			}
			autoCList.Visible = autoCList.Items.Count > 0;
			if (!autoCList.Visible) return;
			autoCList.SelectedIndex = 0;
			autoCList.Location = CaretPoint(CurrentPosition, true);
			autoCList.BringToFront();
		}

		private void AutoCComplete()
		{
			if (autoCList.SelectedItem == null) return;
			int end = AutoCDropRestOfWord ? WordEndPosition(CurrentPosition, true) : CurrentPosition;
			base.Select(autoCWordStart, end - autoCWordStart);
			SelectedText = (string)autoCList.SelectedItem;
			autoCList.Visible = false;
			RaiseUpdateUI();
		}

		private Point CaretPoint(int position, bool below)
		{
			Point point = position < TextLength ? GetPositionFromCharIndex(position) : GetPositionFromCharIndex(Math.Max(0, TextLength - 1));
			return new Point(Left + point.X, Top + point.Y + (below ? Font.Height + 2 : 0));
		}

		/// <summary>The call tip and the list float over the editor, as children of its parent.</summary>
		protected override void OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
			if (Parent != null) Parent.Controls.AddRange(new Control[] { callTip, autoCList });
		}

		// ---- Typing ----
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (autoCList.Visible)
			{
				if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
				{
					autoCList.SelectedIndex = Math.Max(0, Math.Min(autoCList.Items.Count - 1, autoCList.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1)));
					e.Handled = e.SuppressKeyPress = true;
					return;
				}
				if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab)
				{
					AutoCComplete();
					e.Handled = e.SuppressKeyPress = true;
					return;
				}
				if (e.KeyCode == Keys.Escape) autoCList.Visible = false;
			}
			base.OnKeyDown(e);
		}

		/// <summary>Inserts each typed character itself, so a line break passes through InsertCheck and every character raises CharAdded.</summary>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			if (e.Handled || ReadOnly || (char.IsControl(e.KeyChar) && e.KeyChar != '\r' && e.KeyChar != '\t')) return;
			e.Handled = true;
			string text = e.KeyChar == '\r' ? Environment.NewLine : e.KeyChar.ToString();
			if (e.KeyChar == '\r' && InsertCheck != null)
			{
				InsertCheckEventArgs check = new InsertCheckEventArgs(SelectionStart, text);
				InsertCheck(this, check);
				text = check.Text;
			}
			SelectedText = text;
			// The list stays open while the word goes on, narrowed to what has been typed.
			if (autoCList.Visible && IsWordChar(e.KeyChar)) AutoCShow(CurrentPosition - autoCWordStart, autoCEntries);
			else autoCList.Visible = false;
			if (CharAdded != null) CharAdded(this, new CharAddedEventArgs(e.KeyChar == '\r' ? '\n' : e.KeyChar));
			RaiseUpdateUI();
		}

		protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); RaiseUpdateUI(); }
		protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); RaiseUpdateUI(); }

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (e.Location == dwellPoint) return;
			dwellPoint = e.Location;
			dwellTimer.Stop();
			dwellTimer.Start();
		}

		private void DwellTimer_Tick(object sender, EventArgs e)
		{
			dwellTimer.Stop();
			if (DwellStart != null) DwellStart(this, new DwellEventArgs(GetCharIndexFromPosition(dwellPoint)));
		}

		private void RaiseUpdateUI()
		{
			if (UpdateUI != null) UpdateUI(this, new UpdateUIEventArgs());
		}
	}
}
