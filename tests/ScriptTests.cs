using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Configuracion;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the program's main window on a fresh device stand-in and reaches into the Script control.</summary>
public class ScriptFixture
{
	public readonly ControllerDevice Device = new ControllerDevice();
	public readonly FormMain Form;
	public Script Script { get { return FormMain.dlgScript; } }

	public ScriptFixture(string deviceScript = null)
	{
		if (deviceScript != null)
		{
			ScriptConfig config = new ScriptConfig { code = deviceScript };
			config.CreateJsonData();
			Device.WriteScript(Newtonsoft.Json.JsonConvert.SerializeObject(config));
		}
		Form = new FormMain(Device);
		Form.Show();
	}

	public T Get<T>(string field)
	{
		return (T)typeof(Script).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Script);
	}

	public ScintillaNET.Scintilla Editor { get { return Get<ScintillaNET.Scintilla>("text_code"); } }
	public DataGridView Grid { get { return Get<DataGridView>("grid_result"); } }

	/// <summary>Compiles the text as the Compile button does, without its message box.</summary>
	public bool Compile(string code)
	{
		Editor.Text = code;
		Assert.True(Script.UIToConfig_Script(false));
		return Script.CompileScript(false, false, true);
	}

	public List<string> Rows()
	{
		return Grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value + "|" + row.Cells[1].Value).ToList();
	}

	/// <summary>The compiled program as "TEXT" lines, one an instruction.</summary>
	public List<string> Listing()
	{
		return FormMain.configuration.script.asm.Select(i => i.text).ToList();
	}
}

public class CompilerTests
{
	[Fact]
	public void Smoke()
	{
		ScriptFixture app = new ScriptFixture();
		bool ok = app.Compile("int a;\nfloat b = 1.5;\na = 3 + 4 * 2;\n");
		Console.WriteLine(string.Join("\n", app.Rows()));
		Console.WriteLine(string.Join("\n", app.Listing()));
		Assert.True(ok);
		app.Form.Close();
	}
}
