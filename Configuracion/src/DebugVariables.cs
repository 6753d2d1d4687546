/*
 * A window that lists compiled variables in a read-only grid with name, type, address and length
 * columns. CrearVariablesDebug replaces every row from a variable list, and TypeName turns each
 * variable's flags into text. When the user closes the form it is only hidden, so the same
 * instance can be filled again after the next compile.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Configuracion
{
	/// <summary>The variables map: each compiled variable's name, type, address and length.</summary>
	public class DebugVariables : Form
	{
		private readonly DataGridView grid = new DataGridView { Name = "grid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

		public DebugVariables()
		{
			Text = "Variables map";
			ClientSize = new System.Drawing.Size(480, 360);
			grid.Columns.Add("name", "Name");
			grid.Columns.Add("type", "Type");
			grid.Columns.Add("address", "Address");
			grid.Columns.Add("length", "Length");
			Controls.Add(grid);
		}

		public void ClearVariables()
		{
			grid.Rows.Clear();
		}

		public void CrearVariablesDebug(List<Variable> variables)
		{
			ClearVariables();
			foreach (Variable variable in variables)
				grid.Rows.Add(variable.name, TypeName(variable), variable.address, variable.length);
		}

		private static string TypeName(Variable variable)
		{
			// Examples of the type text: a 3x4 float array gives float[3][4], an 8-element uint
			// array gives uint[8], and any alias gets the alias prefix.
			string type = variable.Is_float ? "float" : variable.Is_ulong ? "ulong" : variable.Is_long ? "long" : variable.Is_uint ? "uint" : "int";
			if (variable.Is_bool) type += "." + variable.bit;
			if (variable.rows > 1) type += "[" + variable.rows + "][" + variable.columns + "]";
			else if (variable.length > 1) type += "[" + variable.length + "]";
			return variable.is_alias ? "alias " + type : type;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The map is reused on every compile, so closing only hides it.
			if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
			base.OnFormClosing(e);
		}
	}
}
