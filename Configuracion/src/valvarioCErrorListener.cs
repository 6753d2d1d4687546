using Antlr4.Runtime;
using System.Windows.Forms;

namespace Configuracion
{
	/// <summary>The parser's error listener: each syntax error adds a row with its message and line to the result grid.</summary>
	public class valvarioCErrorListener : BaseErrorListener
	{
		private DataGridView _grid_result;

		public valvarioCErrorListener(DataGridView grid_result)
		{
			_grid_result = grid_result;
		}

		public override void SyntaxError(IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
		{
			DataGridViewRow row = new DataGridViewRow();
			row.CreateCells(_grid_result);
			row.Cells[0].Value = msg;
			row.Cells[1].Value = line.ToString();
			_grid_result.Rows.Add(row);
		}
	}
}
