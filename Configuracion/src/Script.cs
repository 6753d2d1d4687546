/*
 * A WinForms control that hosts a Scintilla editor for the device script, compiles that script
 * with an ANTLR lexer, a parser and the shared valvarioCListener, and reports errors and memory
 * use in a results grid. CompileScript reads FormMain.configuration.script.code, not the editor,
 * so callers first store the editor text there through UIToConfig_Script or, for autocomplete,
 * GetAutocompleteList. After a clean parse, the tree walk fills the listener's lists. This control
 * then takes those lists over as its own constants, functions, slaves and general_variables, which
 * feed autocomplete and call tips. Apart from compile-and-apply, which compiles first, the device
 * buttons only set the public flags apply_script, update_script and toggle_execution. Editor
 * events add auto-indent, brace matching, word highlighting and find/replace shortcuts.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using ScintillaNET;
using ScintillaNET_FindReplaceDialog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace Configuracion
{
	/// <summary>
	/// Keeps one valvarioCListener for its whole life; each compile walks a new parse tree with it
	/// and then points this control's list fields at the listener's lists.
	/// </summary>
	public class Script : UserControl
	{
		// "constants", "functions", "slaves" y "general_variables" deben ser iguales a los mismos campos de valvarioCListener, ya que se copian
		public List<Constant> constants = new List<Constant>();
		/// <summary>
		/// Read by GetCallTipText and GetAutocompleteList; it stays empty until a compile has
		/// walked the tree.
		/// </summary>
		public List<Function> functions = new List<Function>();
		public List<Slave> slaves = new List<Slave>();
		public List<Variable> general_variables = new List<Variable>();		// stores all variables whether they are of type "general" or just "alias", "attribute"...
		/// <summary>
		/// Rebuilt from general_variables after each compile that updates the UI, and shown by
		/// double-clicking the see-map row of the grid.
		/// </summary>
		public DebugVariables dlgVariablesMap = new DebugVariables();
		/// <summary>
		/// Starts true, and nothing in this control sets it back to false.
		/// </summary>
		public bool update_script = true;		// guarda la variable que ordena actualizar el texto del script
		public bool apply_script;				// guarda la variable que ordena compilar y aplicar el script al equipo
		/// <summary>
		/// Read by UpdateScriptExecutionState; nothing in this control assigns it.
		/// </summary>
		public bool is_running;					// guarda el estado de ejecución del script
		/// <summary>
		/// Set by the toggle button; nothing in this control resets it.
		/// </summary>
		public bool toggle_execution;			// guarda la variable que ordena detener o arrancar la ejecución del script
		public valvarioCListener listener;
		public ScintillaNET_FindReplaceDialog.FindReplace scintillaFindReplace;

		/// <summary>
		/// _task_count is reset at the start of each compile and compared with 16 after the walk.
		/// _assembly_length is compared with 8000 and turned into the asm percentage, and
		/// CompileScript reads it without resetting it.
		/// </summary>
		public int _task_count;
		public int _assembly_length;
		/// <summary>
		/// When false, AddErrorToGrid adds no rows; CompileScript sets it from its update_ui
		/// argument on every call.
		/// </summary>
		public bool _compile_updating_ui = true;
		/// <summary>
		/// Last caret position seen by Text_code_UpdateUI, so brace matching reruns only when the
		/// caret moves.
		/// </summary>
		private int last_caret_pos;

		// Native constants that are missing from the ScintillaNET interface
		const int SCI_SETLINEINDENTATION = 2126;
		/// <summary>
		/// Scintilla message numbers, sent through DirectMessage by SetIndent and GetIndent.
		/// </summary>
		const int SCI_GETLINEINDENTATION = 2127;

		// Designer components
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button button_compile;
		private System.Windows.Forms.DataGridView grid_result;
		private ColorProgressBar.ColorProgressBar progress_asm;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private ColorProgressBar.ColorProgressBar progress_variables;
		private System.Windows.Forms.Button button_update;
		private System.Windows.Forms.Button button_compile_and_apply;
		private System.Windows.Forms.Button button_toggle_execution;
		private System.Windows.Forms.Label label_state;
		private OwnerControls.BitmapButton button_maximize;
		private System.Windows.Forms.Label label3;
		private ColorProgressBar.ColorProgressBar progress_code;
		private ScintillaNET.Scintilla text_code;
		private System.Windows.Forms.DataGridViewTextBoxColumn Column1;
		private System.Windows.Forms.DataGridViewTextBoxColumn Column2;

		//------------------------------------------------------------------------------------------
		public Script()
		{
			// Must run first: the styling below needs text_code to exist, and the listener built
			// at the end needs both grid_result and text_code.
			InitializeComponent();

			// Set syntax highlighting coloring
			text_code.StyleResetDefault();
			text_code.Styles[Style.Default].Font = "Courier New";
			text_code.Styles[Style.Default].Size = 10;
			// Indexes are C++ lexer style numbers; style 16 colours the words passed to
			// SetKeywords(1, ...) below.
			text_code.Styles[0].ForeColor = System.Drawing.Color.Silver;				// comments
			text_code.Styles[1].ForeColor = System.Drawing.Color.Green;					// line comments
			text_code.Styles[2].ForeColor = System.Drawing.Color.Green;					// block comments
			text_code.Styles[15].ForeColor = System.Drawing.Color.Green;				// comments keyword
			text_code.Styles[4].ForeColor = System.Drawing.Color.Orange;				// number
			text_code.Styles[5].ForeColor = System.Drawing.Color.Teal;					// keyword
			text_code.Styles[16].ForeColor = System.Drawing.Color.Blue;					// keyword group 1 (variable types with different background)
			text_code.Styles[6].ForeColor = System.Drawing.Color.Gray;					// double-quoted string
			text_code.Styles[7].ForeColor = System.Drawing.Color.Black;					// single-quoted string
			text_code.Styles[13].ForeColor = System.Drawing.Color.Black;				// other operators
			text_code.Styles[12].BackColor = System.Drawing.Color.Pink;					// other operators background mark when error
			text_code.Styles[10].ForeColor = System.Drawing.Color.Black;				// brackets
			text_code.Styles[9].ForeColor = System.Drawing.Color.Black;					// ()

			// Configure the C# (CPP) Lexer
			text_code.Lexer = ScintillaNET.Lexer.Cpp;
			// Image numbers match the suffix after '?' in GetAutocompleteList entries, '?' being
			// the default type separator of Scintilla autocompletion; for example "int?0" shows
			// image 0 and a general variable "x?1" shows image 1.
			text_code.RegisterRgbaImage(0, Properties.Resources.vartype);
			text_code.RegisterRgbaImage(1, Properties.Resources.genvar);
			text_code.RegisterRgbaImage(2, Properties.Resources.sysvar);
			text_code.RegisterRgbaImage(3, Properties.Resources.function);
			// A one-second hover raises DwellStart, which shows the call tip of the word under the
			// mouse.
			text_code.MouseDwellTime = 1000;           // milliseconds

			// Configure the line number margin
			text_code.Margins[0].Width = 35;
			// Margin 0 shows line numbers; margin 1 is hidden.
			text_code.Margins[1].Width = 0;

			// Enable code folding
			text_code.SetProperty("fold", "1");
			text_code.SetProperty("fold.compact", "1");

			// Configure the code folding margin
			text_code.Margins[2].Type = MarginType.Symbol;
			text_code.Margins[2].Mask = Marker.MaskFolders;
			text_code.Margins[2].Sensitive = true;
			text_code.Margins[2].Width = 20;

			// Set the highlight color for all folder markers
			for (int i = 25; i <= 31; i++)
			{
				// Markers 25 to 31 are the ones Scintilla reserves for fold symbols, so every fold
				// marker gets these colours.
				text_code.Markers[i].SetForeColor(System.Drawing.SystemColors.ControlLightLight);
				text_code.Markers[i].SetBackColor(System.Drawing.SystemColors.ControlDark);
			}

			// Configure the symbol markers
			text_code.Markers[Marker.Folder].Symbol = MarkerSymbol.BoxPlus;
			text_code.Markers[Marker.FolderOpen].Symbol = MarkerSymbol.BoxMinus;
			text_code.Markers[Marker.FolderEnd].Symbol = MarkerSymbol.BoxPlusConnected;
			text_code.Markers[Marker.FolderMidTail].Symbol = MarkerSymbol.TCorner;
			text_code.Markers[Marker.FolderOpenMid].Symbol = MarkerSymbol.BoxMinusConnected;
			text_code.Markers[Marker.FolderSub].Symbol = MarkerSymbol.VLine;
			text_code.Markers[Marker.FolderTail].Symbol = MarkerSymbol.LCorner;

			// Enable automatic folding
			text_code.AutomaticFold = (AutomaticFold.Show | AutomaticFold.Click | AutomaticFold.Change);

			// Hide property margins
			text_code.Margins[3].Width = 0;

			// Set keywords
			text_code.SetKeywords(1, "if else while for int uint long ulong float alias as const calendar telemetry attribute shared static task function return slave query");

			// Brace highlight
			text_code.Styles[Style.BraceLight].BackColor = System.Drawing.Color.LightGray;
			text_code.Styles[Style.BraceLight].ForeColor = System.Drawing.Color.BlueViolet;
			text_code.Styles[Style.BraceBad].ForeColor = System.Drawing.Color.Red;

			// The helper is bound to text_code and is reused by the shortcuts in
			// Text_code_KeyDown; its window is hidden in Button_maximize_Click.
			scintillaFindReplace = new FindReplace(text_code);

			// The listener receives the grid and the editor, so its walk can report errors into
			// the same grid whose row count CompileScript checks.
			listener = new valvarioCListener(grid_result, text_code);
		}

		//------------------------------------------------------------------------------------------
		// The screen online/offline changes
		public void OnlineMode(bool online)
		{
			// Offline disables every device action. In either direction the grid, the debug map
			// and any pending apply order are cleared.
			button_compile_and_apply.Enabled = online;
			button_update.Enabled = online;
			button_toggle_execution.Enabled = online;
			if (online == false)
			{
				// Only going offline resets the state label; going online leaves it as it is until
				// UpdateScriptExecutionState runs.
				label_state.Text = "--";
				label_state.BackColor = System.Drawing.Color.Gray;
			}
			dlgVariablesMap.ClearVariables();
			grid_result.Rows.Clear();
			apply_script = false;
		}

		//------------------------------------------------------------------------------------------
		// Takes the script from the config object and writes it into the UI elements
		// Si popup_error == false no saldrá ninguna venta emergente en caso de error de compilación
		public void ConfigToUI_Script(bool popup_error)
		{
			// Copies the stored script into the editor, then compiles that same stored text.
			text_code.Text = FormMain.configuration.script.code;

			// ignore_parse_errors is false, so on errors the first grid row is opened and the
			// editor selects its line.
			CompileScript(false, popup_error, true);
		}

		//------------------------------------------------------------------------------------------
		// Takes the script from the UI and assigns it the config object
		public bool UIToConfig_Script(bool alerts)
		{
			// The text is stored before the size check, so configuration.script.code holds it even
			// when false is returned.
			FormMain.configuration.script.code = text_code.Text;
			// The limit applies to the length returned by FormMain.CompressString: 8000 passes,
			// 8001 is rejected.
			if (FormMain.CompressString(FormMain.configuration.script.code).Length > 8000)
			{
				if (alerts == true)
					MessageBox.Show(Properties.Resources.Script_text_too_long, Properties.Resources.Global_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}

		//------------------------------------------------------------------------------------------
		// Updates the button names and the state label of the script execution
		public void UpdateScriptExecutionState()
		{
			// Reflects is_running only; call it after that flag changes.
			if (is_running == true)
			{
				button_toggle_execution.Text = Properties.Resources.Script_stop;
				label_state.Text = Properties.Resources.Script_running;
				label_state.BackColor = System.Drawing.Color.FromArgb(60, 201, 131);
			}
			else
			{
				button_toggle_execution.Text = Properties.Resources.Script_run;
				label_state.Text = Properties.Resources.Script_stopped;
				label_state.BackColor = System.Drawing.Color.Red;
			}
		}

		//------------------------------------------------------------------------------------------
		// Focus script text area
		public void FocusText()
		{
			text_code.Focus();
		}

		//------------------------------------------------------------------------------------------
		// Hide o Show maximize button
		public void ShowMaximizeButton(bool visible)
		{
			button_maximize.Visible = visible;
		}

		//------------------------------------------------------------------------------------------
		private void Button_compile_Click(object sender, EventArgs e)
		{
			// CompileScript reads configuration.script.code, so the editor text must be stored
			// first; a script that is too long stops here after an alert.
			if (UIToConfig_Script(true) == false)
				return;
			CompileScript(false, true, true);
			return;
		}

		//------------------------------------------------------------------------------------------
		private void Button_compile_and_apply_Click(object sender, EventArgs e)
		{
			if (UIToConfig_Script(true) == false)
				return;

			if (CompileScript(false, true, true) == false)  // if there has been a compiling error, exit
				return;
			// Reached only when the compile left no error in the grid.
			apply_script = true;			// da la orden de aplicar el script
		}

		//------------------------------------------------------------------------------------------
		private void Button_update_Click(object sender, EventArgs e)
		{
			update_script = true;			// da la orden de actualizar el script desde el dispositivo
		}

		//------------------------------------------------------------------------------------------
		private void Button_toggle_execution_Click(object sender, EventArgs e)
		{
			// Raises the order only; the button text and the state label change when
			// UpdateScriptExecutionState runs.
			toggle_execution = true;
		}

		//------------------------------------------------------------------------------------------
		// Parses the user script
		// If no parse errors are found, compiles the resulting automaton
		// If ignore_parse_errors == true then the parse errors not related to the symbol table don't stop the compiling... 
		//    (this is used to show the user the options available in the autocomplete method)
		// If update_ui == false, no progress bars nor the script map are updated
		public bool CompileScript(bool ignore_parse_errors, bool popup_error, bool update_ui)
		{
			// Kept in a field so AddErrorToGrid can drop its rows during silent compiles, such as
			// the one run by autocomplete.
			_compile_updating_ui = update_ui;
			if (_compile_updating_ui == true)
			{
				progress_asm.Value = 0;
				progress_asm.Text = "";
				progress_variables.Value = 0;
				progress_variables.Text = "";
				progress_code.Value = 0;
				progress_code.Text = "";
			}
			// Rows left from an earlier compile would read as errors of this one.
			grid_result.Rows.Clear();
			// Reset before the walk; it is compared with 16 once the walk is done.
			_task_count = 0;

			try
			{
				// Creates lexer, parser and listener
				ICharStream stream = new AntlrInputStream(new StringReader(FormMain.configuration.script.code));
				// The lexer reads the stored configuration text, not the editor contents.
				ITokenSource lexer = new valvarioCLexer(stream);
				ITokenStream tokens = new CommonTokenStream(lexer);
				valvarioCParser parser = new valvarioCParser(tokens);

				// Configure the parser error strategy and listener in order to handle the parse errors
				valvarioCErrorListener error_listener = new valvarioCErrorListener(grid_result);
				// The default console listener is removed, so syntax errors are reported through
				// error_listener, which was given grid_result; the Rows.Count checks below rely on
				// that.
				parser.RemoveErrorListeners();
				parser.AddErrorListener(error_listener);
				parser.ErrorHandler = new DefaultErrorStrategy();

				// Parse the script to obtain the parse tree
				valvarioCParser.ProgramContext tree = parser.program();

				// If there are parse errors, call the widget that shows them and exit the method
				if (grid_result.Rows.Count != 0)
				{
					// Opening row 0 selects the line of the first reported error; autocomplete
					// compiles pass true, so the caret stays where the user is typing.
					if (ignore_parse_errors == false)
						Grid_result_CellDoubleClick(null, new DataGridViewCellEventArgs(0, 0));
					if (popup_error == true)
						MessageBox.Show(Properties.Resources.Script_error_compiling, Properties.Resources.Global_error);
					return false;
				}

				// Walk the tree calling listener methods, and generate assembly
				ParseTreeWalker walker = new ParseTreeWalker();
				// During the walk the listener fills its lists and may add its own error rows to
				// grid_result.
				walker.Walk(listener, tree);
				// These fields now refer to the listener's lists, which autocomplete and call tips
				// read.
				constants = listener.constants;
				functions = listener.functions;
				slaves = listener.slaves;
				general_variables = listener.general_variables;

				// Check for assembly overflow
				if (_assembly_length > 8000)
					AddErrorToGrid(Properties.Resources.Script_insufficient_program_memory, -1);
				// Both limits add rows only through AddErrorToGrid, so with update_ui false
				// neither can make this compile fail. With update_ui true, an assembly length of
				// 8001 or a task count of 17 fails at the check below.
				if (_task_count > 16)
					AddErrorToGrid(string.Format(Properties.Resources.Script_max_tasks_reached, 16), -1);

				// If there are parse errors, call the widget that shows them
				if (grid_result.Rows.Count != 0)
				{
					if (ignore_parse_errors == false)
						Grid_result_CellDoubleClick(null, new DataGridViewCellEventArgs(0, 0));
					if (popup_error == true)
						MessageBox.Show(Properties.Resources.Script_error_compiling, Properties.Resources.Global_error);
					return false;
				}


				// Two informational rows follow on success, and the second is the row whose
				// double-click opens the variables map. Both are dropped when update_ui is false.
				AddErrorToGrid(Properties.Resources.Script_compile_success, -1);
				if (_compile_updating_ui == true)
				{
					// The percentages are integers: an assembly length of 2000 gives 2000*100/8000
					// = 25, and the earlier check keeps this value at or below 100 whenever the
					// grid is in use.
					progress_asm.Value = _assembly_length * 100 / 8000;
					progress_asm.Text = progress_asm.Value.ToString() + "%";
					progress_variables.Value = listener.variablesMemoryUsePercentage;
					progress_variables.Text = progress_variables.Value.ToString() + "%";
					progress_code.Value = FormMain.CompressString(FormMain.configuration.script.code).Length * 100 / 8000;
					progress_code.Text = progress_code.Value.ToString() + "%";
					// The debug map is rebuilt only when the UI is updated.
					dlgVariablesMap.CrearVariablesDebug(general_variables);
				}

				AddErrorToGrid(Properties.Resources.Script_see_map, -1);

				// Write asm file
				string app_data_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valvario");
				// The listing goes to a Valvario folder under the user's application data;
				// CreateDirectory does nothing when that folder already exists.
				Directory.CreateDirectory(app_data_path);
				StreamWriter outfile = File.CreateText(Path.Combine(app_data_path, "asm.txt"));
				outfile.AutoFlush = true;
				// Show asm instructions
				int address = 0;
				foreach (Instruction inst in FormMain.configuration.script.asm)
				{
					// Only the first length bytes are shown: a 3-byte instruction with bytes 0A 0B
					// 0C prints as "0A 0B 0C", and at most five bytes print whatever the length.
					string inst_hex_string = inst.byte0.ToString("X2");
					if (inst.length > 1) inst_hex_string = inst_hex_string + " " + inst.byte1.ToString("X2");
					if (inst.length > 2) inst_hex_string = inst_hex_string + " " + inst.byte2.ToString("X2");
					if (inst.length > 3) inst_hex_string = inst_hex_string + " " + inst.byte3.ToString("X2");
					if (inst.length > 4) inst_hex_string = inst_hex_string + " " + inst.byte4.ToString("X2");

					// Address, bytes and text are left-aligned in columns 6, 15 and 50 wide.
					outfile.WriteLine(string.Format("{0,-6}{1,-15}{2, -50}", address.ToString(), inst_hex_string, inst.text));
					// Addresses count bytes, not instructions: after instructions of length 3 and
					// 2, the next address is 5.
					address = address + inst.length;
				}
				// The printed total is the byte count reached by the loop, that is, the address
				// after the last instruction.
				outfile.WriteLine("Instruction count = " + address.ToString());
				// query slaves
				List<Slave> query_slaves_list = FormMain.configuration.script.slaves;
				List<Query> query_querys = FormMain.configuration.script.queries;
				// The section is written when either list has entries, and then both headers
				// appear even if one of the counts is zero.
				if (query_slaves_list.Count > 0 || query_querys.Count > 0)
				{
					outfile.WriteLine("");
					outfile.WriteLine("Slaves (" + query_slaves_list.Count.ToString() + "):");
					foreach (Slave slave in query_slaves_list)
					{
						// Each slave becomes ten single bytes (interface, id, period, encoding and
						// six ip bytes) followed by the port from BitConverter in the machine's
						// byte order, all written as one Base64 line.
						List<byte> out_bytes = new List<byte>() { slave.iface, slave.slave_id, slave.period, slave.encoding, slave.ip[0], slave.ip[1], slave.ip[2], slave.ip[3], slave.ip[4], slave.ip[5], };
						out_bytes.AddRange(BitConverter.GetBytes(slave.port));
						outfile.WriteLine("  " + System.Convert.ToBase64String(out_bytes.ToArray()));
					}
					outfile.WriteLine("Queries (" + query_querys.Count.ToString() + "):");
					foreach (Query query in query_querys)
					{
						// Query record: slave index, block, offset, length, variable type and
						// address, with the multi-byte fields taken from BitConverter.
						List<byte> out_bytes = new List<byte>() { query.slave_index, query.block, };
						out_bytes.AddRange(BitConverter.GetBytes(query.offset));
						out_bytes.Add(query.length);
						out_bytes.Add(query.var_type);
						out_bytes.AddRange(BitConverter.GetBytes(query.address));
						outfile.WriteLine("  " + System.Convert.ToBase64String(out_bytes.ToArray()));
					}
				}
				// aliases
				List<Variable> list_aliases = listener.general_variables.FindAll(v => v.is_alias == true);
				// Aliases come from the listener's list, the same list general_variables now
				// refers to.
				if (list_aliases.Count > 0)
				{
					outfile.WriteLine("");
					outfile.WriteLine("Aliases (" + list_aliases.Count.ToString() + "):");
					foreach (Variable var in list_aliases)
					{
						List<byte> out_bytes = new List<byte>();
						// The low byte of the address comes first: 0x0123 gives 0x23 then 0x01,
						// and only the low 16 bits are kept.
						out_bytes.Add((byte)(var.address & 0xFF));
						out_bytes.Add((byte)((var.address >> 8) & 0xFF));
						out_bytes.Add(var.var_type);
						// A bit of -1 is written as 255; any other value keeps its low byte.
						out_bytes.Add(var.bit == -1 ? (byte)255 : (byte)(var.bit & 0xFF));
						out_bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(var.name));
						// A zero byte ends the UTF-8 name, as it also does in the named and
						// calendar records below.
						out_bytes.Add(0);
						outfile.WriteLine("  " + System.Convert.ToBase64String(out_bytes.ToArray()));
					}
				}
				// named
				List<NamedVariable> list_named = FormMain.configuration.script.named;
				if (list_named.Count > 0)
				{
					outfile.WriteLine("");
					outfile.WriteLine("Named (" + list_named.Count.ToString() + "):");
					foreach (NamedVariable named in list_named)
					{
						List<byte> out_bytes = new List<byte>();
						// Named record: the address from BitConverter, then type, length, rows and
						// columns, then the zero-terminated UTF-8 name.
						out_bytes.AddRange(BitConverter.GetBytes(named.address));
						out_bytes.Add(named.var_type);
						out_bytes.Add(named.length);
						out_bytes.Add(named.rows);
						out_bytes.Add(named.columns);
						out_bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(named.name));
						out_bytes.Add(0);
						outfile.WriteLine("  " + System.Convert.ToBase64String(out_bytes.ToArray()));
					}
				}
				// calendar
				List<CalendarVariable> calendar = FormMain.configuration.script.calendar;
				if (calendar.Count > 0)
				{
					outfile.WriteLine("");
					outfile.WriteLine("Calendar (" + calendar.Count.ToString() + "):");
					foreach (CalendarVariable calvar in calendar)
					{
						List<byte> out_bytes = new List<byte>();
						// Same pattern as the named record, with the default value placed before
						// the name; its width follows the type of default_value under
						// BitConverter.
						out_bytes.AddRange(BitConverter.GetBytes(calvar.address));
						out_bytes.Add(calvar.var_type);
						out_bytes.Add(calvar.length);
						out_bytes.AddRange(BitConverter.GetBytes(calvar.default_value));
						out_bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(calvar.name));
						out_bytes.Add(0);
						outfile.WriteLine("  " + System.Convert.ToBase64String(out_bytes.ToArray()));
					}
				}

				// Reached only when nothing has thrown; the listing is complete at this point.
				outfile.Close();

				return true;
			}
			catch (ParseCanceledException)
			{
				// A cancelled parse adds one error row and fails the compile.
				AddErrorToGrid(Properties.Resources.Script_error_compiling, -1);
				return false;
			}
		}

		//------------------------------------------------------------------------------------------
		public void AddErrorToGrid(string information, int line_number)
		{
			// Silent compiles add no rows, so anything reported here cannot trip the Rows.Count
			// checks in CompileScript.
			if (_compile_updating_ui == false)
				return;
			DataGridViewRow row = new DataGridViewRow();
			row.CreateCells(grid_result);
			row.Cells[0].Value = information;
			// A line number of -1 leaves column 1 null, so double-clicking that row selects no
			// line.
			if (line_number != -1)
				row.Cells[1].Value = line_number.ToString();
			grid_result.Rows.Add(row);
		}

		//------------------------------------------------------------------------------------------
		// Text changes very end (after update UI)
		private void Text_code_CharAdded(object sender, CharAddedEventArgs e)
		{
			// text is the part of the current word from its start up to the caret; it is empty
			// when the character before the caret is not a word character.
			int original_position = text_code.CurrentPosition;
			int start_position = text_code.WordStartPosition(original_position, true);
			string text = text_code.GetTextRange(start_position, original_position - start_position);
			// ')' closes the call tip. '(' shows the tip for the word just before it, if
			// GetCallTipText knows that word.
			if (e.Char == ')')
				text_code.CallTipCancel();
			else if (e.Char == '(')
			{
				string funct_name = text_code.GetWordFromPosition(original_position - 1);
				string call_tip = GetCallTipText(funct_name);
				if (call_tip != "")
					text_code.CallTipShow(original_position, call_tip);
			}
			// If we write a ',' inside a function call, show the current tip of the function
			else if (e.Char == ',')
			{
				int position = text_code.Text.LastIndexOf('(', original_position - 1);         // this is done because there can be nested functions, in which case we must show the most interior one
				if (position != -1)
				{
					// position - 1 is the character just before the '(' that was found.
					string funct_name = text_code.GetWordFromPosition(position - 1);        // previous word from last '('
					string call_tip = GetCallTipText(funct_name);
					if (call_tip != "")
						text_code.CallTipShow(original_position, call_tip);
				}
			}

			// Autocomplete runs only when the typed character is a letter that extends a word
			// before the caret.
			if (start_position != original_position)
			{
				if (System.Char.IsLetter((char)e.Char) == true)
				{
					ManageAutocomplete(text);
				}
			}

			if (e.Char == '}')
			{
				int current_line = text_code.LineFromPosition(text_code.CurrentPosition);
				if (text_code.Lines[current_line].Text.Trim() == "}")
					SetIndent(text_code, current_line, GetIndent(text_code, current_line) - 4);
				return;
			}
		}

		//------------------------------------------------------------------------------------------
		// Text changes first (before update UI)
		private void Text_code_InsertCheck(object sender, InsertCheckEventArgs e)
		{
			// Runs before a line break is inserted, so the break itself can carry the leading
			// whitespace of the current line.
			if ((e.Text.EndsWith("\r") || e.Text.EndsWith("\n")))
			{
				// Keep identation of the previous line
				int startPos = text_code.Lines[text_code.LineFromPosition(text_code.CurrentPosition)].Position;
				int endPos = e.Position;
				string curLineText = text_code.GetTextRange(startPos, (endPos - startPos));
				// For example, a break after "\tif (x) {" inserts the newline, the tab copied from
				// the line, and one more tab because the text ends with '{'.
				System.Text.RegularExpressions.Match indent = System.Text.RegularExpressions.Regex.Match(curLineText, "^[ \\t]*");
				e.Text = e.Text + indent.Value;

				// If there's a bracket at the end of previous line, indent
				if (System.Text.RegularExpressions.Regex.IsMatch(curLineText, @"{\s*$"))
                    e.Text = e.Text + "\t";
				return;
			}
		}

		//------------------------------------------------------------------------------------------
		// Manage the autocomplete and the brackets indentation
		private void ManageAutocomplete(string text)
		{
			// Remove spaces and tabs
			string local_text = text.Replace(" ", "");
			// Spaces and tabs are removed, so local_text and text can differ in length; the checks
			// further down switch back to text.
			local_text = local_text.Replace("\t", "");

			// Variables from the previous parsing
			int text_length = local_text.Length;
			int original_position = text_code.CurrentPosition;
			int start_position = text_code.WordStartPosition(original_position, true);
			int word_length = original_position - start_position;

			// A one-character word shows everything: general and system variables, data types and
			// functions.
			if (text_length == 1)
			{
				text_code.AutoCShow(word_length, GetAutocompleteList(true, true, true, true));      // show possible variables...
				return;
			}
			if (text_length < 2)
				return;

			// If the character before the current word is a valid symbol, show the complete list
			if (IsValidSymbol(local_text[text_length - 2]) == true)
			{
				if ((local_text[text_length - 2] == ',') && (local_text.Contains("(") == false))      // if ',' is the last character but there's no '(' that means it's not a function call...
					return;
				// After one of the symbols in IsValidSymbol, data types are left out of the list.
				text_code.AutoCShow(word_length, GetAutocompleteList(true, true, false, true));
				return;
			}

			// The previous case was avoiding data types... recalculate the texts
			text_length = text.Length;
			// Text shorter than 5 characters cannot hold " as " followed by another character.
			if (text_length < 5)
				return;
			// If this is after "as", show only the data types
			if (text.Substring(text_length - 5, 4) == " as ")
			{
				// For text "a as b" the length is 6 and Substring(1, 4) is " as "; the list then
				// holds general and system variables, with include_data_types false.
				text_code.AutoCShow(word_length, GetAutocompleteList(true, true, false, false));
				return;
			}
		}

		//------------------------------------------------------------------------------------------
		// Return TRUE if "symbol" is a valid symbol for autocomplete
		private bool IsValidSymbol(char symbol)
		{
			// IndexOf returns -1 for any character not in this string, such as a letter or ')'.
			if ("=+-*/&|^!~,([><".IndexOf(symbol) == -1)
				return false;
			return true;
		}

		//------------------------------------------------------------------------------------------
		// Gets an autocomplete list with the selected flags
		private string GetAutocompleteList(bool include_general_variables, bool include_system_variables, bool include_data_types, bool include_functions)
		{
			// Each entry is name?N, where N picks an image registered in the constructor: 0 for
			// keywords and types, 1 for constants and general variables, 2 for system variables
			// and 3 for functions.
			List<string> variables = new List<string>();

			if (include_general_variables == true)
			{
				// Updates the Script object with the code in the UI...
				FormMain.configuration.script.code = text_code.Text;
				// Constants are read before CompileScript runs, so they come from the previous
				// compile, while the variables come from this one.
				try
				{
					// ...gets the constants, compiles...
					foreach (Constant cons in constants)
						variables.Add(cons.name + "?" + 1);
					// Silent compile: parse errors do not stop it and progress bars stay as they
					// are, though CompileScript still clears grid_result at its start.
					CompileScript(true, false, false);
					// ...and gets the variables
					foreach (Variable var in general_variables)
					{
						variables.Add(var.name + "?" + 1);
					}
				}
				catch
				{
				}
			}

			// System variables come from the listener's static list; the fixed names after it are
			// listed as keywords with image 0.
			if (include_system_variables == true)
			{
				foreach (Variable var in valvarioCListener.system_variables)
					variables.Add(var.name + "?" + 2);
				variables.Add("modbus_rs485_ext1?0");
				variables.Add("modbus_rs485_ext2?0");
				variables.Add("gavin_rs485_ext1?0");
				variables.Add("gavin_rs485_ext2?0");
				variables.Add("ble?0");
				variables.Add("modbus_tcp_lan?0");
				variables.Add("modbus_tcp_modem?0");
				variables.Add("sdi12_ext1?0");
				variables.Add("sdi12_ext2?0");
				variables.Add("big_endian?0");
				variables.Add("little_endian?0");
				variables.Add("coils?0");
				variables.Add("inputs?0");
				variables.Add("input_registers?0");
				variables.Add("holding_registers?0");
				variables.Add("efento?0");
				variables.Add("sdi12?0");
				variables.Add("fuellevel?0");
			}

			if (include_data_types == true)
			{
				variables.Add("int?0");
				variables.Add("uint?0");
				variables.Add("long?0");
				variables.Add("ulong?0");
				variables.Add("float?0");
				variables.Add("const?0");
				variables.Add("alias?0");
				variables.Add("calendar?0");
				variables.Add("telemetry?0");
				variables.Add("attribute?0");
				variables.Add("shared?0");
				variables.Add("static?0");
			}

			// Script functions come from the last compile, and slave and query are added as
			// built-in calls.
			if (include_functions == true)
			{
				foreach (Function funct in functions)
					variables.Add(funct.name + "?" + 3);
				variables.Add("slave?0");
				variables.Add("query?0");
			}

			// Sorts the autocomplete list
			variables.Sort();

			// Concatenates the list into a string
			string alist = "";
			// Entries are joined with spaces, the default list separator of Scintilla
			// autocompletion, which leaves one trailing space.
			foreach (string autocompl_string in variables)
				alist = alist + autocompl_string + " ";
			return alist;
		}

		//------------------------------------------------------------------------------------------
		// Comportamiento del mouse porque aqui está el cursor sobre una palabra y se espera
		// A mostrar la definizión
		private void Text_code_DwellStart(object sender, DwellEventArgs e)
		{
			// A tip appears only for names that GetCallTipText knows; any other word under the
			// mouse shows nothing.
			string text = text_code.GetWordFromPosition(e.Position);
			string call_tip = GetCallTipText(text);
			if (call_tip != "")
				text_code.CallTipShow(e.Position, call_tip);

		}

		//------------------------------------------------------------------------------------------
		private string GetCallTipText(string text)
		{
			// Script functions are checked first, so a script function named slave or query would
			// show its own tooltip instead of the fixed text below.
			foreach (Function f in functions)
			{
				if (text == f.name)
					return f.tooltip;
			}
			if (text == "slave")
				return "slave(modbus_rs485_ext1, slave_id, polling_period [seconds], little_endian/big_endian)\n"
					+ "slave(modbus_rs485_ext2, slave_id, polling_period [seconds], little_endian/big_endian)\n"
					+ "slave(modbus_tcp_lan, \"ip\", port, slave_id, polling_period [seconds], little_endian/big_endian)\n"
					+ "slave(modbus_tcp_modem, \"ip\", port, slave_id, polling_period [seconds], little_endian/big_endian)\n"
					+ "slave(ble, \"mac\", timeout)\n"
					+ "slave(sdi12_ext1, \"address\", polling_period [seconds])\n"
					+ "slave(sdi12_ext2, \"address\", polling_period [seconds])";
			if (text == "query")
				return "query(coils, address, r/w)\n"
					+ "query(inputs, address)\n"
					+ "query(input_registers, address)\n"
					+ "query(holding_registers, address, r/w)\n"
					+ "query(efento, temperature/humidity/pressure/iaq/onoff)\n"
					+ "query(sdi12, index)";
			return "";
		}

		//------------------------------------------------------------------------------------------
		// Grid with compile error or compile success
		private void Grid_result_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			// Header clicks arrive with RowIndex -1.
			if (e.RowIndex < 0)
				return;

			// Mostrar debug map
			if (grid_result[0, e.RowIndex].Value.ToString() == Properties.Resources.Script_see_map)
			{
				// The see-map row is recognised by its text, not by its position.
				dlgVariablesMap.Show();
				dlgVariablesMap.Visible = true;
				dlgVariablesMap.BringToFront();
				return;
			}

			// Mostrar linea
			if (grid_result[1, e.RowIndex].Value != null)
			{
				int line = Convert.ToInt16(grid_result[1, e.RowIndex].Value) - 1;
				if (line < 0)
					line = 0;
				SelectLine(line);
			}
		}

		//------------------------------------------------------------------------------------------
		// Selects a whole line of the script
		private void SelectLine(int line)
		{
			// Lines outside the document are ignored.
			if ((line < 0) || (line >= text_code.Lines.Count))
				return;
			// Moving the caret to the selection start first collapses any old selection before the
			// new range is set.
			text_code.GotoPosition(text_code.SelectionStart);
			text_code.SelectionStart = text_code.Lines[line].Position;
			text_code.SelectionEnd = text_code.Lines[line].EndPosition;
		}

		//------------------------------------------------------------------------------------------
		private void Button_maximize_Click(object sender, EventArgs e)
		{
			// Hides the find dialog, then closes the hosting form; Parent must be a Form for the
			// cast to succeed.
			scintillaFindReplace.Window.Hide();
			((Form)Parent).Close();
		}

		//------------------------------------------------------------------------------------------
		// Matching brace algorithm
		private void Text_code_UpdateUI(object sender, UpdateUIEventArgs e)
		{
			// Cursor change detection
			int current_pos = text_code.CurrentPosition;
			// Brace matching runs only when the caret has moved; the word highlighting further
			// down runs on every UpdateUI.
			if (last_caret_pos != current_pos)
			{
				last_caret_pos = current_pos;

				// Match bracket
				int caretPos = text_code.CurrentPosition;
				int startBrace = -1;
				int endBrace = -1;

				// Check before caret
				if (caretPos > 0 && IsBrace(text_code.GetCharAt(caretPos - 1)))
					startBrace = caretPos - 1;

				// Check after caret
				else if (IsBrace(text_code.GetCharAt(caretPos)))
					startBrace = caretPos;

				// Found a bracket, check opposite
				if (startBrace >= 0)
				{
					// BraceMatch returns -1 when the brace has no partner.
					endBrace = text_code.BraceMatch(startBrace);

					// No opposite found, apply bad brace style
					if (endBrace == -1)
					{
						text_code.BraceBadLight(startBrace);
						text_code.HighlightGuide = 0;
					}

					// Opposite found, apply brace style
					else
					{
						text_code.BraceHighlight(startBrace, endBrace);
						// Highlights the indentation guide at the column of the brace next to the
						// caret.
						text_code.HighlightGuide = text_code.GetColumn(startBrace);
					}
				}

				// Nothing found, no boraces applied
				else
				{
					// Passing -1, -1 removes any brace highlight.
					text_code.BraceHighlight(-1, -1);
					text_code.HighlightGuide = 0;
				}
			}

			// Highlight selected word
			if (text_code.GetWordFromPosition(text_code.SelectionStart) == text_code.SelectedText)
				HighlightWord(text_code.SelectedText);
			else
				HighlightWord("");
		}

		//------------------------------------------------------------------------------------------
		// Manage highlight selected word
		private void HighlightWord(string text)
		{
			// Analize indicator 8 for highlight other selections
			text_code.IndicatorCurrent = 8;
			// Indicator 8 is cleared over the whole text on every call, so an empty string simply
			// removes old highlights.
			text_code.IndicatorClearRange(0, text_code.TextLength);
			if (string.IsNullOrEmpty(text))
				return;

			// Set style indicator
			text_code.Indicators[8].Style = IndicatorStyle.StraightBox;
			text_code.Indicators[8].Under = true;
			text_code.Indicators[8].ForeColor = System.Drawing.Color.FromArgb(155, 255, 155);
			text_code.Indicators[8].OutlineAlpha = 255;
			text_code.Indicators[8].Alpha = 255;

			// Search all coincidences
			text_code.TargetStart = 0;
			text_code.TargetEnd = text_code.TextLength;
			text_code.SearchFlags = SearchFlags.None;
			// SearchInTarget narrows the target to each match; the loop then restarts the target
			// just after it, and ends once no match remains.
			while (text_code.SearchInTarget(text) != -1)
			{
				// Check for is the found word, not part of other word or some coincidence of internal text
				if (text_code.GetWordFromPosition(text_code.TargetStart) == text)
					text_code.IndicatorFillRange(text_code.TargetStart, text_code.TargetEnd - text_code.TargetStart);

				text_code.TargetStart = text_code.TargetEnd;
				text_code.TargetEnd = text_code.TextLength;
			}	
		}

		//------------------------------------------------------------------------------------------
		private static bool IsBrace(int c)
		{
			// c is an int so it can take the result of GetCharAt directly.
			switch (c)
			{
				case '(':
				case ')':
				case '[':
				case ']':
				case '{':
				case '}':
					return true;
			}

			return false;
		}

		//------------------------------------------------------------------------------------------
		// Find the first address that is at least "length" bytes long without exceeding MAX_RAM_ADDRESS value
		public int GetFirstFreeAddress(List<Variable> variable_list)
		{
			// Delegates to the listener, so the result depends on the listener's state after the
			// last compile.
			return listener.GetFirstFreeAddress(variable_list);
		}

		//------------------------------------------------------------------------------------------
		// Update the local address and value of all system variables within the Listener object
		public void UpdateSystemVariables()
		{
			// Acts on the listener's state only; no compile is run here.
			listener.UpdateSystemVariables();
		}

		//------------------------------------------------------------------------------------------
		// Functions that exist in the ScintillaNET, but are not accesible
		private void SetIndent(Scintilla scin, int line, int indent)
		{
			// Indentation is given in columns.
			scin.DirectMessage(SCI_SETLINEINDENTATION, new IntPtr(line), new IntPtr(indent));
		}

		//------------------------------------------------------------------------------------------
		// Functions that exist in the ScintillaNET, but are not accesible
		private int GetIndent(Scintilla scin, int line)
		{
			return (int)scin.DirectMessage(SCI_GETLINEINDENTATION, new IntPtr(line), IntPtr.Zero);
		}

		//------------------------------------------------------------------------------------------
		// Key press tratado
		private void Text_code_KeyDown(object sender, KeyEventArgs e)
		{
			// Each handled shortcut sets SuppressKeyPress, so the key is not also passed to the
			// editor as a keystroke.
			if (e.Control && e.KeyCode == Keys.F)
			{
				scintillaFindReplace.ShowFind();
				e.SuppressKeyPress = true;
			}
			else if (e.Shift && e.KeyCode == Keys.F3)
			{
				scintillaFindReplace.Window.FindPrevious();
				e.SuppressKeyPress = true;
			}
			else if (e.KeyCode == Keys.F3)
			{
				scintillaFindReplace.Window.FindNext();
				e.SuppressKeyPress = true;
			}
			else if (e.Control && e.KeyCode == Keys.H)
			{
				scintillaFindReplace.ShowReplace();
				e.SuppressKeyPress = true;
			}
			else if (e.Control && e.KeyCode == Keys.I)
			{
				scintillaFindReplace.ShowIncrementalSearch();
				e.SuppressKeyPress = true;
			}
			else if (e.Control && e.KeyCode == Keys.G)
			{
				// sender is text_code, the only control this handler is attached to.
				GoTo gotoD = new GoTo((Scintilla)sender);
				gotoD.ShowGoToDialog();
				e.SuppressKeyPress = true;
			}
		}

		//------------------------------------------------------------------------------------------
		protected override void Dispose(bool disposing)
		{
			// components holds designer-created components; the child controls are disposed
			// through the base class.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		//------------------------------------------------------------------------------------------
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Script));
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
			this.button_compile = new System.Windows.Forms.Button();
			this.grid_result = new System.Windows.Forms.DataGridView();
			this.Column1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.Column2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.button_update = new System.Windows.Forms.Button();
			this.button_compile_and_apply = new System.Windows.Forms.Button();
			this.button_toggle_execution = new System.Windows.Forms.Button();
			this.label_state = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.text_code = new ScintillaNET.Scintilla();
			this.progress_code = new ColorProgressBar.ColorProgressBar();
			this.button_maximize = new OwnerControls.BitmapButton();
			this.progress_variables = new ColorProgressBar.ColorProgressBar();
			this.progress_asm = new ColorProgressBar.ColorProgressBar();
			((System.ComponentModel.ISupportInitialize)(this.grid_result)).BeginInit();
			this.SuspendLayout();
			// 
			// button_compile
			// 
			resources.ApplyResources(this.button_compile, "button_compile");
			this.button_compile.Name = "button_compile";
			this.button_compile.UseVisualStyleBackColor = true;
			this.button_compile.Click += new System.EventHandler(this.Button_compile_Click);
			// 
			// grid_result
			// 
			this.grid_result.AllowUserToAddRows = false;
			this.grid_result.AllowUserToDeleteRows = false;
			this.grid_result.AllowUserToResizeColumns = false;
			this.grid_result.AllowUserToResizeRows = false;
			resources.ApplyResources(this.grid_result, "grid_result");
			this.grid_result.BackgroundColor = System.Drawing.Color.White;
			this.grid_result.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
			dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
			dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
			dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
			dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
			this.grid_result.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
			this.grid_result.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grid_result.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.Column1,
			this.Column2});
			dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
			dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
			dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(201)))), ((int)(((byte)(131)))));
			dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.ControlText;
			dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
			this.grid_result.DefaultCellStyle = dataGridViewCellStyle2;
			this.grid_result.MultiSelect = false;
			this.grid_result.Name = "grid_result";
			this.grid_result.ReadOnly = true;
			this.grid_result.RowHeadersVisible = false;
			this.grid_result.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.grid_result.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.Grid_result_CellDoubleClick);
			// 
			// Column1
			// 
			this.Column1.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			resources.ApplyResources(this.Column1, "Column1");
			this.Column1.Name = "Column1";
			this.Column1.ReadOnly = true;
			this.Column1.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			// 
			// Column2
			// 
			dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
			this.Column2.DefaultCellStyle = dataGridViewCellStyle3;
			resources.ApplyResources(this.Column2, "Column2");
			this.Column2.Name = "Column2";
			this.Column2.ReadOnly = true;
			this.Column2.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// button_update
			// 
			resources.ApplyResources(this.button_update, "button_update");
			this.button_update.Name = "button_update";
			this.button_update.UseVisualStyleBackColor = true;
			this.button_update.Click += new System.EventHandler(this.Button_update_Click);
			// 
			// button_compile_and_apply
			// 
			resources.ApplyResources(this.button_compile_and_apply, "button_compile_and_apply");
			this.button_compile_and_apply.Name = "button_compile_and_apply";
			this.button_compile_and_apply.UseVisualStyleBackColor = true;
			this.button_compile_and_apply.Click += new System.EventHandler(this.Button_compile_and_apply_Click);
			// 
			// button_toggle_execution
			// 
			resources.ApplyResources(this.button_toggle_execution, "button_toggle_execution");
			this.button_toggle_execution.Name = "button_toggle_execution";
			this.button_toggle_execution.UseVisualStyleBackColor = true;
			this.button_toggle_execution.Click += new System.EventHandler(this.Button_toggle_execution_Click);
			// 
			// label_state
			// 
			resources.ApplyResources(this.label_state, "label_state");
			this.label_state.BackColor = System.Drawing.Color.Red;
			this.label_state.Name = "label_state";
			// 
			// label3
			// 
			resources.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			// 
			// text_code
			// 
			resources.ApplyResources(this.text_code, "text_code");
			this.text_code.AutoCDropRestOfWord = true;
			this.text_code.AutoCIgnoreCase = true;
			this.text_code.Name = "text_code";
			this.text_code.ScrollWidth = 100;
			this.text_code.UseTabs = true;
			this.text_code.CharAdded += new System.EventHandler<ScintillaNET.CharAddedEventArgs>(this.Text_code_CharAdded);
			this.text_code.DwellStart += new System.EventHandler<ScintillaNET.DwellEventArgs>(this.Text_code_DwellStart);
			this.text_code.InsertCheck += new System.EventHandler<ScintillaNET.InsertCheckEventArgs>(this.Text_code_InsertCheck);
			this.text_code.UpdateUI += new System.EventHandler<ScintillaNET.UpdateUIEventArgs>(this.Text_code_UpdateUI);
			this.text_code.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Text_code_KeyDown);
			// 
			// progress_code
			// 
			resources.ApplyResources(this.progress_code, "progress_code");
			this.progress_code.BarColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(201)))), ((int)(((byte)(131)))));
			this.progress_code.BorderColor = System.Drawing.Color.Black;
			this.progress_code.FillStyle = ColorProgressBar.ColorProgressBar.FillStyles.Solid;
			this.progress_code.Maximum = 100;
			this.progress_code.Minimum = 0;
			this.progress_code.Name = "progress_code";
			this.progress_code.Step = 10;
			this.progress_code.TabStop = false;
			this.progress_code.Value = 0;
			// 
			// button_maximize
			// 
			resources.ApplyResources(this.button_maximize, "button_maximize");
			this.button_maximize.BackColor = System.Drawing.Color.Transparent;
			this.button_maximize.FlatAppearance.BorderSize = 0;
			this.button_maximize.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
			this.button_maximize.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
			this.button_maximize.HoldClick = false;
			this.button_maximize.ImgClick = null;
			this.button_maximize.ImgHover = null;
			this.button_maximize.ImgNormal = null;
			this.button_maximize.Name = "button_maximize";
			this.button_maximize.Selected = false;
			this.button_maximize.UseVisualStyleBackColor = true;
			this.button_maximize.Click += new System.EventHandler(this.Button_maximize_Click);
			// 
			// progress_variables
			// 
			resources.ApplyResources(this.progress_variables, "progress_variables");
			this.progress_variables.BarColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(201)))), ((int)(((byte)(131)))));
			this.progress_variables.BorderColor = System.Drawing.Color.Black;
			this.progress_variables.FillStyle = ColorProgressBar.ColorProgressBar.FillStyles.Solid;
			this.progress_variables.Maximum = 100;
			this.progress_variables.Minimum = 0;
			this.progress_variables.Name = "progress_variables";
			this.progress_variables.Step = 10;
			this.progress_variables.TabStop = false;
			this.progress_variables.Value = 0;
			// 
			// progress_asm
			// 
			resources.ApplyResources(this.progress_asm, "progress_asm");
			this.progress_asm.BarColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(201)))), ((int)(((byte)(131)))));
			this.progress_asm.BorderColor = System.Drawing.Color.Black;
			this.progress_asm.FillStyle = ColorProgressBar.ColorProgressBar.FillStyles.Solid;
			this.progress_asm.Maximum = 100;
			this.progress_asm.Minimum = 0;
			this.progress_asm.Name = "progress_asm";
			this.progress_asm.Step = 10;
			this.progress_asm.TabStop = false;
			this.progress_asm.Value = 0;
			// 
			// Script
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(229)))), ((int)(((byte)(229)))), ((int)(((byte)(229)))));
			this.Controls.Add(this.text_code);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.progress_code);
			this.Controls.Add(this.button_maximize);
			this.Controls.Add(this.grid_result);
			this.Controls.Add(this.label_state);
			this.Controls.Add(this.button_toggle_execution);
			this.Controls.Add(this.button_compile_and_apply);
			this.Controls.Add(this.button_update);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.progress_variables);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.progress_asm);
			this.Controls.Add(this.button_compile);
			this.Name = "Script";
			((System.ComponentModel.ISupportInitialize)(this.grid_result)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
