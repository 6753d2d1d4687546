/*
 * xUnit tests that drive the program's main window and its Script control against a
 * ControllerDevice, checking the compiler's output, the window's buttons and the editor's typing
 * aids. ScriptFixture builds the form, optionally after loading a script into the device, and
 * reads the control's private fields by reflection. CompilerTests compile source text and compare
 * the resulting instruction listing, variable addresses, records and error rows with exact
 * expected values. ProgramTests click buttons and then call ProcessScriptRequests so that queued
 * requests reach the device. EditorTests feed key, mouse and selection events straight into the
 * Scintilla editor and check completion, call tips, indentation, highlighting and find/replace.
 */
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
	/// <summary>
	/// The device the form talks to; tests read its stored script JSON and its running flag after
	/// requests are processed.
	/// </summary>
	public readonly ControllerDevice Device = new ControllerDevice();
	public readonly FormMain Form;
	/// <summary>
	/// Static, so it always points to the control of the most recently created form.
	/// </summary>
	public Script Script { get { return FormMain.dlgScript; } }

	/// <summary>
	/// With a script, the device holds that script before the form is built, so the form can load
	/// it as it starts; with null, the device is left as constructed.
	/// </summary>
	public ScriptFixture(string deviceScript = null)
	{
		if (deviceScript != null)
		{
			ScriptConfig config = new ScriptConfig { code = deviceScript };
			// Packs the config's data fields before serialization; the device receives the same
			// JSON shape as a real upload.
			config.CreateJsonData();
			Device.WriteScript(Newtonsoft.Json.JsonConvert.SerializeObject(config));
		}
		Form = new FormMain(Device);
		Form.Show();
	}

	public T Get<T>(string field)
	{
		// Reads a private instance field by name; a misspelt name makes GetField return null and
		// the call throws.
		return (T)typeof(Script).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Script);
	}

	public ScintillaNET.Scintilla Editor { get { return Get<ScintillaNET.Scintilla>("text_code"); } }
	public DataGridView Grid { get { return Get<DataGridView>("grid_result"); } }

	/// <summary>Compiles the text as the Compile button does, without its message box.</summary>
	public bool Compile(string code)
	{
		Editor.Text = code;
		// The editor text must first be copied into the configuration, and that step must succeed,
		// or CompileScript would run on stale source.
		Assert.True(Script.UIToConfig_Script(false));
		return Script.CompileScript(false, false, true);
	}

	public List<string> Rows()
	{
		// Each grid row becomes "message|line", for example "The variable b does not exist.|3"; an
		// empty second cell leaves a trailing "|".
		return Grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value + "|" + row.Cells[1].Value).ToList();
	}

	/// <summary>The compiled program as "TEXT" lines, one an instruction.</summary>
	public List<string> Listing()
	{
		return FormMain.configuration.script.asm.Select(i => i.text).ToList();
	}
}

public class CompilerTests : IDisposable
{
	/// <summary>
	/// xUnit creates a new instance for each test, so every test gets its own form, and Dispose
	/// closes it.
	/// </summary>
	readonly ScriptFixture app = new ScriptFixture();

	public void Dispose()
	{
		app.Form.Dispose();
	}

	/// <summary>Compiles a script that must have no error and returns its listing in one string, an instruction a line.</summary>
	string CompileOk(string code)
	{
		// On failure, the assertion message carries the error rows, showing which line broke.
		Assert.True(app.Compile(code), string.Join("\n", app.Rows()));
		return string.Join("\n", app.Listing());
	}

	static void Contains(string listing, params string[] sequence)
	{
		// Passes only if the lines appear consecutively and in this order somewhere in the
		// listing.
		Assert.Contains(string.Join("\n", sequence), listing);
	}

	[Fact]
	public void DeclarationsAllocateVariablesConstantsAndAliases()
	{
		System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
		// Spanish culture writes decimals with a comma, so the literals 3.5 and 1.5 must still be
		// read with a point; the original culture is put back right after compiling.
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
		string listing = CompileOk(
			"const MAX = 3;\nconst NEG = -2;\nconst HEX = 0x10;\nconst PI = 3.5;\n" +
			"int a, b;\nstatic uint s = 7;\ntelemetry float t = 1.5;\nattribute long at;\nshared ulong sh;\n" +
			"static telemetry int st = MAX;\ncalendar ulong cal = 0;\nfloat f = PI;\n" +
			"int arr[MAX];\nint m[2][MAX];\nint n[MAX][2];\nint k[2][2];\nfloat farr[2] = {1.0, 2.5};\nint iarr[3] = {1, -2, 3};\n" +
			"alias al as a;\nalias ae as arr[1];\nalias am as m[1][2];\nalias ab as a.3;\nalias abc as b.MAX;\nalias aeb as arr[2].4;\nint cc[MAX][MAX];\n");
		System.Threading.Thread.CurrentThread.CurrentCulture = culture;
		Dictionary<string, Variable> vars = app.Script.general_variables.ToDictionary(v => v.name);
		// Ints take one slot, while floats, longs and calendar ulongs take two: t at 3 pushes at
		// to 5, and farr (2 floats) at 33 pushes iarr to 37; arr[3] at 14 gives m 17, m[2][3]
		// gives n 23, n[3][2] gives k 29.
		Assert.Equal(new[] { 0, 1, 2, 3, 5, 7, 9, 10, 12, 14, 17, 23, 29, 33, 37 },
			new[] { "a", "b", "s", "t", "at", "sh", "st", "cal", "f", "arr", "m", "n", "k", "farr", "iarr" }.Select(name => vars[name].address));
		Assert.Equal(new byte[] { 0x90, 0x41, 0x22, 0x33, 0x81, 0x3C, 0x40 }, new[] { "s", "t", "at", "sh", "st", "cal", "f" }.Select(name => vars[name].var_type));
		// A dimension given by a constant resolves to its value, so m[2][MAX] is 2x3; cc follows
		// iarr's three slots at 37..39, so it sits at 40.
		Assert.Equal(new[] { 2, 3, 3, 2, 3, 3, 40 }, new[] { vars["m"].rows, vars["m"].columns, vars["n"].rows, vars["n"].columns, vars["cc"].rows, vars["cc"].columns, vars["cc"].address });
		// An alias takes the slot of what it names: arr[1] is 14+1=15, m[1][2] is 17+1*3+2=22, and
		// arr[2].4 is 16 with bit 4.
		Assert.Equal(new[] { 0, 15, 22, 0, 1, 16 }, new[] { "al", "ae", "am", "ab", "abc", "aeb" }.Select(name => vars[name].address));
		// A bit of -1 marks an alias of a whole variable; b.MAX becomes bit 3 through the
		// constant.
		Assert.Equal(new[] { -1, -1, -1, 3, 3, 4 }, new[] { "al", "ae", "am", "ab", "abc", "aeb" }.Select(name => vars[name].bit));
		// Negative constants are stored as 32-bit two's complement (-2 becomes 4294967294), and a
		// float constant as its IEEE 754 bits (3.5 is 0x40600000, 1080033280).
		Assert.Equal(new[] { "MAX:3", "NEG:4294967294", "HEX:16", "PI:1080033280" },
			app.Script.constants.Where(c => c.name.Length <= 3 && c.name != "LED_ON").Select(c => c.name + ":" + c.value));
		Assert.Equal(new[] { "s", "t", "at", "sh", "st" }, FormMain.configuration.script.named.Select(v => v.name));
		Assert.Equal("cal", FormMain.configuration.script.calendar.Single().name);
		// A float initializer is loaded in two halves: LDLF 0 for the low half, then LDH with the
		// high half, which is 16320 (0x3FC0) for 1.5.
		Contains(listing, "LDL 7", "ST_IFNDEF s(2)", "LDLF 0", "LDH 16320", "ST_IFNDEF t(3)");
		Contains(listing, "LDL 3", "ST_IFNDEF st(9)", "LDL 0", "ST_IFNDEF cal(10)", "LDLF 0", "LDH 16480", "ST_IFNDEF f(12)");
		// -2 loads as LDLS 65534 (0xFFFE) with LDH 65535 as its high half; each element of an
		// initialized array gets its own ST_IFNDEF at consecutive slots.
		Contains(listing, "LDL 1", "ST_IFNDEF iarr(37)", "LDLS 65534", "LDH 65535", "ST_IFNDEF iarr(38)", "LDL 3", "ST_IFNDEF iarr(39)", "END");
	}

	[Fact]
	public void SlavesAndQueriesBecomeTheirRecords()
	{
		CompileOk(
			"slave(modbus_tcp_lan, \"192.168.1.10\", 502, 1, 10, big_endian);\nint q1 = query(holding_registers, 100, r);\nuint q2[4] = query(coils, 200, w);\n" +
			"slave(ble, \"00-11-22-33-44-55\", 30);\nfloat temp = query(efento, temperature);\n" +
			"slave(sdi12_ext1, \"a\", 60);\nfloat sd = query(sdi12, 2);\n" +
			"slave(modbus_rs485_ext2, 7, 5, little_endian);\nuint in1 = query(input_registers, 9);\n");
		List<Slave> slaves = FormMain.configuration.script.slaves;
		// The first slave's IP field holds the address's four bytes followed by two zero bytes;
		// the port is kept apart in its own field.
		Assert.Equal(new byte[] { 1, 1, 10, 1, 192, 168, 1, 10, 0, 0 }, new[] { slaves[0].iface, slaves[0].slave_id, slaves[0].period, slaves[0].encoding }.Concat(slaves[0].ip));
		Assert.Equal(502, slaves[0].port);
		// For BLE, the six MAC bytes fill the ip field instead.
		Assert.Equal(new byte[] { 5, 30, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 }, new[] { slaves[1].iface, slaves[1].period }.Concat(slaves[1].ip));
		Assert.Equal(new byte[] { 6, (byte)'a', 60 }, new[] { slaves[2].iface, slaves[2].slave_id, slaves[2].period });
		Assert.Equal(new byte[] { 4, 7, 5, 0 }, new[] { slaves[3].iface, slaves[3].slave_id, slaves[3].period, slaves[3].encoding });
		// Fields are slave/block/offset/length/type/address: q2 is a uint[4], so its length is 4
		// and it takes slots 1..4, which puts temp at 5; temp is a float, so its length is 2 and
		// sd goes to 7, and in1 to 9.
		Assert.Equal(new[] { "0/3/100/1/4/0", "0/0/200/4/24/1", "1/4/1/2/68/5", "2/0/2/2/68/7", "3/2/9/1/20/9" },
			FormMain.configuration.script.queries.Select(q => q.slave_index + "/" + q.block + "/" + q.offset + "/" + q.length + "/" + q.var_type + "/" + q.address));
	}

	[Fact]
	public void AssignmentsAndIncrementsCompileToTheirStores()
	{
		string listing = CompileOk(
			"int a; int arr[3]; int m[2][3]; alias ab as a.3;\n" +
			"a = 1;\na -= 2;\na.2 = 1;\narr[1] = 5;\narr[a] += 1;\nm[1][2] = 4;\nm[a][1] *= 2;\narr[0].1 = 1;\nm[1][1].2 = 0;\n" +
			"a++;\n--a;\narr[1]++;\n--arr[2];\nm[0][1]++;\n++m[1][0];\nab = 1;\n");
		// The alias assignment is the last statement and writes bit 3 of a's slot directly.
		Contains(listing, "LDL 1", "STBIT ab(0).3", "END");
		// A variable index is wrapped with MOD by the dimension (arr[a] uses MOD 3), and CP keeps
		// a copy of it so the same element is both read and written back; m[1][2] computes 1*3+2
		// from constants without MOD.
		Contains(listing, "LDL 1", "ST a(0)", "LD a(0)", "LDL 2", "SUB", "ST a(0)", "LDL 1", "STBIT a(0).2", "LDL 5", "LDL 1", "STI arr(1)",
			"LD a(0)", "LDL 3", "MOD", "CP", "LDI arr(1)", "LDL 1", "ADD", "FLIP", "STI arr(1)",
			"LDL 4", "LDL 2", "LDL 1", "LDL 3", "MUL", "ADD", "STI m(4)",
			"LDL 1", "LD a(0)", "LDL 2", "MOD", "LDL 3", "MUL", "ADD", "CP", "LDI m(4)", "LDL 2", "MUL", "FLIP", "STI m(4)",
			"LDL 1", "LDL 0", "STBITI arr(1).1", "LDL 0", "LDL 1", "LDL 1", "LDL 3", "MUL", "ADD", "STBITI m(4).2",
			"LD a(0)", "LDL 1", "ADD", "ST a(0)", "LD a(0)", "LDL 1", "SUB", "ST a(0)",
			"LDL 1", "CP", "LDI arr(1)", "LDL 1", "ADD", "FLIP", "STI arr(1)");
		Contains(listing, "LDL 1", "LDL 0", "LDL 3", "MUL", "ADD", "CP", "LDI m(4)", "LDL 1", "ADD", "FLIP", "STI m(4)", "LDL 0", "LDL 3", "MOD", "LDL 1", "LDL 2", "MOD");
	}

	[Fact]
	public void ExpressionsFollowPrecedenceAndAssociativity()
	{
		string listing = CompileOk("int a; int b; int arr[2]; int m[2][2];\n" +
			"a = 10 - 4 + 3 * 8 / 2 % 5;\nb = a || b && a | b ^ a & b == 1 != 2 < 3 > 4 <= 5 >= 6;\n" +
			"b = !a + ~b - (-a) + -5;\nb = arr[a] + m[1][0] + a.1 + arr[0].1 + m[1][1].2 + b++;\n");
		// Left associativity: 10-4 is done before adding, and 3*8/2%5 runs left to right before
		// the final ADD.
		Contains(listing, "LDL 10", "LDL 4", "SUB", "LDL 3", "LDL 8", "MUL", "LDL 2", "DIV", "LDL 5", "MOD", "ADD", "ST a(0)");
		// Operands all load first, then operators apply from the tightest binding outward: b==1,
		// then the relational chain from 2<3 through >=6, then NE, &, ^, |, && and ||.
		Contains(listing, "LD a(0)", "LD b(1)", "LD a(0)", "LD b(1)", "LD a(0)", "LD b(1)", "LDL 1", "EQ", "LDL 2", "LDL 3", "LT", "LDL 4", "GT",
			"LDL 5", "LE", "LDL 6", "GE", "NE", "AND", "XOR", "OR", "LOGICAL_AND", "LOGICAL_OR", "ST b(1)");
		// Unary minus on a variable compiles as 0 minus the value; -5 loads as LDLS 65531 with
		// high half 65535.
		Contains(listing, "LD a(0)", "NOT", "LD b(1)", "COM", "ADD", "LDL 0", "LD a(0)", "SUB", "SUB", "LDLS 65531", "LDH 65535", "ADD", "ST b(1)");
		// The post-increment runs first: CP leaves b's old value at the bottom of the stack, and
		// the last ADD folds it into the sum.
		Contains(listing, "LD b(1)", "CP", "LDL 1", "ADD", "ST b(1)", "LD a(0)", "LDL 2", "MOD", "LDI arr(2)", "LDL 0", "LDL 1", "LDL 2", "MUL", "ADD", "LDI m(4)", "ADD",
			"LDBIT a(0).1", "ADD", "LDL 0", "LDBITI arr(2).1", "ADD", "LDL 1", "LDL 1", "LDL 2", "MUL", "ADD", "LDBITI m(4).2", "ADD", "ADD", "ST b(1)");
	}

	[Fact]
	public void ControlFlowJumpsLandOnTheirTargets()
	{
		// LD/ST take 3 bytes and compare 1, so every offset below can be counted from the listing.
		string listing = CompileOk("int a; int b;\n" +
			"if (a > 1) b = 2;\nif (a > 1) { b = 2; } else { b = 3; }\nwhile (a < 10) a++;\nfor (b = 0; b < 3; b++) a = b;\n");
		// Traced with those sizes: the first if's condition and body end at byte 16; the while
		// loop starts at 41, and its JMP returns there; the for loop's JMP 70 returns to the
		// condition, skipping the b = 0 set-up at 64..69.
		Contains(listing, "LD a(0)", "LDL 1", "GT", "JMPCN 16", "LDL 2", "ST b(1)",
			"LD a(0)", "LDL 1", "GT", "JMPCN 35", "LDL 2", "ST b(1)", "JMP 41", "LDL 3", "ST b(1)",
			"LD a(0)", "LDL 10", "LT", "JMPCN 64", "LD a(0)", "LDL 1", "ADD", "ST a(0)", "JMP 41",
			"LDL 0", "ST b(1)", "LD b(1)", "LDL 3", "LT", "JMPCN 99", "LD b(1)", "ST a(0)", "LD b(1)", "LDL 1", "ADD", "ST b(1)", "JMP 70", "END");
		// A false condition lands past the last return, on the closing one.
		Contains(CompileOk("function g(int v) { if (v > 1) { return v; } }\n"), "JMPCN 23", "LD_LOCAL v(1)", "RETURNF [g]", "RETURNF [g]", "END");
	}

	[Fact]
	public void TasksFunctionsAndBuiltInCallsCompile()
	{
		string listing = CompileOk("telemetry int t; attribute float at; int a; float fl;\n" +
			"function add(int x, int y) { int z; z = x + y; return z; }\nfunction tick() { delay(5); return; }\n" +
			"a = add(1, 2);\ntick();\nset_output(1, a);\nlog(t);\nreport(t, at);\nfl = flow(a.1, 1.5, 20);\n" +
			"task { delay(10); wait(a > 1, 100); }\n");
		// Each function body is jumped over (add ends at 26), and CALL targets its ALLOC (add at
		// 3, tick at 29). Arguments are pushed last first, so ST_LOCAL x pops 1. ALLOC is the
		// local count plus one. A builtin with a variable argument gets its address (&t). delay
		// yields with TASK_MARK/TASK_YIELD even inside a function.
		Contains(listing, "JMP [func_end add] 26", "ALLOC 4 [add]", "ST_LOCAL x(1)", "ST_LOCAL y(2)", "LD_LOCAL x(1)", "LD_LOCAL y(2)", "ADD", "ST_LOCAL z(3)", "LD_LOCAL z(3)", "RETURNF [add]",
			"JMP [func_end tick] 41", "ALLOC 1 [tick]", "TASK_MARK", "LDL 5", "CALLS delay", "TASK_YIELD", "POP", "RETURNF [tick]",
			"LDL 2", "LDL 1", "CALL add(3)", "ST a(3)", "CALL tick(29)", "LD a(3)", "LDL 1", "CALLS set_output", "POP",
			"LDL &t", "LDL 1", "CALLS log", "POP", "LDL &at", "LDL &t", "LDL 2", "CALLS report", "POP",
			"LDL 20", "LDLF 0", "LDH 16320", "LDBIT a(3).1", "LDL 0", "CALLS flow", "ST fl(4)",
			"TASK 0 [end=135] [pool=4]", "TASK_MARK", "LDL 10", "CALLS delay", "TASK_YIELD", "POP", "TASK_MARK", "LDL 100", "LD a(3)", "LDL 1", "GT", "CALLS wait", "TASK_YIELD", "TASK 0 END", "END");
		Instruction task = FormMain.configuration.script.asm.Single(i => i.byte0 == (byte)Instruction.Opcodes.TASK);
		// Matches the listing's header: task 0, end 135 in byte2 and byte3, pool 4.
		Assert.Equal(new byte[] { 0, 0, 135, 4 }, new[] { task.byte1, task.byte2, task.byte3, task.byte4 });
		// _task_count is one after a single task block.
		Assert.Equal(0, app.Script._task_count - 1);
	}

	[Fact]
	public void SyntaxAndSemanticErrorsGiveTheirRowsAndLines()
	{
		Assert.False(app.Compile("int a;\na = 1;\na = = 2;\n"));
		Assert.Single(app.Rows());
		Assert.EndsWith("|3", app.Rows()[0]);
		Assert.False(app.Compile("int a;\nnothing();\nb = 1;\nslave(can_bus, 1, 2);\nint q = query(coils, 1, x);\na = a[1];\n" +
			"a = reset(1);\nfloat f[2] = {1, 2};\nconst C = 1;\nC = 2;\n" +
			"slave(modbus_tcp_lan, \"300.1.1.1\", 502, 1, 10, big_endian);\nslave(ble, \"00:11:22:33:44:55\", 30);\n" +
			"function scale(int v) { return v; }\nconst C = 4;\n"));
		Assert.Equal(new[] {
			"Wrong function nothing.|2", "The variable b does not exist.|3", "Wrong slave interface.|4", "Wrong query definition.|5", "The array index is bigger than 0.|6",
			"Wrong call of the function reset.|7", "Type mismatch.|8", "Can't modify the constant C.|10",
			"A Modbus TCP slave needs an IP address.|11", "A BLE slave needs a MAC address.|12", "Wrong function scale.|13",
			"The variable v does not exist.|13", "There is already a constant named C.|14" }, app.Rows());
	}

	[Fact]
	public void ConfigurationJsonCarriesTheListing()
	{
		CompileOk("telemetry int t; calendar ulong c = 0; int arr[2];\nslave(modbus_tcp_lan, \"10.0.0.2\", 502, 1, 10, big_endian);\nint q = query(holding_registers, 4, r);\n" +
			"function f(int x) { return x; }\nt = f(3);\narr[1].2 = t;\ntask { delay(1); }\n");
		ScriptConfig config = FormMain.configuration.script;
		config.CreateJsonData();
		Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.FromObject(config);
		// The compile writes asm.txt under the application data folder. Each instruction line
		// holds a 6-character byte address and then 15 characters of hex bytes, and the lines stop
		// at "Instruction count".
		string[] listing = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valvario", "asm.txt"));
		List<byte> bytes = new List<byte>();
		int address = 0;
		foreach (string line in listing.TakeWhile(l => !l.StartsWith("Instruction count")))
		{
			// Addresses must be the running sum of the lengths before them, so each instruction's
			// length must agree with GetInstructionLength.
			Assert.Equal(address, int.Parse(line.Substring(0, 6)));
			byte[] instruction = line.Substring(6, 15).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(hex => Convert.ToByte(hex, 16)).ToArray();
			Assert.Equal(Instruction.GetInstructionLength(instruction[0]), instruction.Length);
			bytes.AddRange(instruction);
			address += instruction.Length;
		}
		// One listing line per instruction, so the count line sits right at index asm.Count and
		// states the total byte size.
		Assert.Equal("Instruction count = " + address, listing[config.asm.Count]);
		Assert.Equal(bytes, Convert.FromBase64String((string)json["asm"]));
		Assert.Equal(listing.SkipWhile(l => !l.StartsWith("Slaves")).Skip(1).First().Trim(), (string)json["slaves"][0]);
		Assert.Equal(listing.SkipWhile(l => !l.StartsWith("Queries")).Skip(1).First().Trim(), (string)json["queries"][0]);
		Assert.Equal(listing.SkipWhile(l => !l.StartsWith("Named")).Skip(1).First().Trim(), (string)json["named"][0]);
		Assert.Equal(listing.SkipWhile(l => !l.StartsWith("Calendar")).Skip(1).First().Trim(), (string)json["calendar"][0]);
		// The last two bytes store port 502 low byte first: 0xF6, 0x01.
		Assert.Equal(new byte[] { 1, 1, 10, 1, 10, 0, 0, 2, 0, 0, 0xF6, 0x01 }, Convert.FromBase64String((string)json["slaves"][0]));
		// The code field is the editor text compressed and base64 encoded; decompressing it must
		// give the text back unchanged.
		Assert.Equal(app.Editor.Text, FormMain.DecompressString(Convert.FromBase64String((string)json["code"])));
	}

	[Fact]
	public void EachEncoderGroupGivesThePromisedLengthAndNoTwoOpcodesEncodeAlike()
	{
		// These opcodes keep their low bits for address data, so each takes a range of byte0
		// values and not a single one.
		string[] byteGroup = { "LD", "ST", "LDI", "STI", "ST_IFNDEF" };
		HashSet<int> encodings = new HashSet<int>();
		foreach (Instruction.Opcodes opcode in Enum.GetValues(typeof(Instruction.Opcodes)))
		{
			string name = opcode.ToString();
			bool local = name.EndsWith("_LOCAL");
			int expected;
			IEnumerable<int> forms = new[] { (int)opcode };
			if (byteGroup.Contains(name.Replace("_LOCAL", "")))
			{
				expected = 3;
				// A global variable may set the system flag and any address MSB; a local only the MSB.
				forms = Enumerable.Range(0, local ? 8 : 16).Select(low => (int)opcode | low);
				Instruction built = new Instruction((byte)opcode, "");
				// An address of 0x7FF has its top three bits set, which fills bits 0x07 of byte0;
				// for a global, the flag adds 0x08.
				built.InstructionByte(0x7FF, !local, 0x40, "");
				Assert.Equal((int)opcode | (local ? 0x07 : 0x0F), built.byte0);
			}
			else if (name.Contains("BIT")) expected = 4;
			else if (new[] { "LDL", "LDH", "LDLF", "LDLS", "JMP", "JMPCN", "CALL_USER", "ALLOC" }.Contains(name)) expected = 3;
			else if (name == "TASK") expected = 5;
			else if (name == "CALLS") expected = 2;
			else expected = 1;
			foreach (int form in forms)
			{
				Assert.Equal(expected, Instruction.GetInstructionLength((byte)form));
				// Any value two opcodes share would make GetInstructionLength, and decoding,
				// ambiguous.
				Assert.True(encodings.Add(form), name + " encodes like another opcode");
			}
		}
		// An empty compile is enough to fill the control's builtin function table read below.
		app.Compile("");
		Assert.Equal(37u, (uint)Instruction.FUNCIONES.DEBUG);
		// The compiler's index for wait must match the enum value that the instruction set uses.
		Assert.Equal((uint)Instruction.FUNCIONES.WAIT, app.Script.functions.Single(f => f.name == "wait").function_index);
	}
}

public class ProgramTests
{
	static void Invoke(object target, string method, params object[] arguments)
	{
		// Finds the non-public instance method by the runtime types of the arguments, so an
		// overload is chosen exactly.
		target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, arguments.Select(a => a.GetType()).ToArray(), null).Invoke(target, arguments);
	}

	static void DoubleClickRow(ScriptFixture app, string text)
	{
		// Single throws unless exactly one row carries that text in its first column.
		int row = app.Grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == text).Index;
		Invoke(app.Grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, row));
	}

	[Fact]
	public void StartOpensOnlineWithTheDeviceScriptLoaded()
	{
		ScriptFixture app = new ScriptFixture("int a;\na = 2;\n");
		Assert.Equal("int a;\na = 2;\n", app.Editor.Text);
		Assert.True(app.Get<Button>("button_compile_and_apply").Enabled);
		// Loading the device's script at start also compiles it, so the success rows are already
		// in the grid.
		Assert.Equal(new[] { "Compiled successfully.|", "See the variables map|" }, app.Rows());
		Assert.Equal("Stopped", app.Get<Label>("label_state").Text);
		app.Form.Close();
	}

	[Fact]
	public void CompileShowsTheBarsAndApplyThenUpdateRoundTripsThroughTheDevice()
	{
		ScriptFixture app = new ScriptFixture();
		app.Editor.Text = "int big[100];\nint m[10][10];\ntelemetry int a;\na = 2;\n";
		app.Get<Button>("button_compile").PerformClick();
		Assert.Equal(new[] { "Compiled successfully.|", "See the variables map|" }, app.Rows());
		Assert.Equal(new[] { 0, 10, 0 }, new[] { "progress_asm", "progress_variables", "progress_code" }.Select(bar => app.Get<ColorProgressBar.ColorProgressBar>(bar).Value));
		Assert.Equal("10%", app.Get<ColorProgressBar.ColorProgressBar>("progress_variables").Text);
		app.Get<Button>("button_compile_and_apply").PerformClick();
		// Clicks only queue requests; this call delivers them to the device before the checks.
		app.Form.ProcessScriptRequests();
		ScriptConfig sent = Newtonsoft.Json.JsonConvert.DeserializeObject<ScriptConfig>(app.Device.ScriptJson);
		sent.RecoverJsonData();
		Assert.Equal("int big[100];\nint m[10][10];\ntelemetry int a;\na = 2;\n", sent.code);
		// The listing of this program is seven bytes, and the device's JSON carries them in base64
		// in its asm field.
		Assert.Contains("\"asm\":\"" + Convert.ToBase64String(new byte[] { 0, 0, 2, 0x90, 200, 1, 4 }) + "\"", app.Device.ScriptJson);
		app.Editor.Text = "int other;";
		app.Get<Button>("button_update").PerformClick();
		app.Form.ProcessScriptRequests();
		// Update reloads the device's copy, replacing unsent editor text.
		Assert.Equal("int big[100];\nint m[10][10];\ntelemetry int a;\na = 2;\n", app.Editor.Text);
		app.Form.Close();
	}

	[Fact]
	public void ToggleShowsRunningAndStopped()
	{
		ScriptFixture app = new ScriptFixture();
		Button toggle = app.Get<Button>("button_toggle_execution");
		toggle.PerformClick();
		app.Form.ProcessScriptRequests();
		Assert.True(app.Device.Running);
		Assert.Equal(new[] { "Running", "Stop" }, new[] { app.Get<Label>("label_state").Text, toggle.Text });
		toggle.PerformClick();
		app.Form.ProcessScriptRequests();
		Assert.False(app.Device.Running);
		Assert.Equal(new[] { "Stopped", "Run" }, new[] { app.Get<Label>("label_state").Text, toggle.Text });
		app.Form.Close();
	}

	[Fact]
	public void ATooLongScriptIsRefused()
	{
		ScriptFixture app = new ScriptFixture();
		// A fixed seed gives the same text on every run; chars 33..125 are printable, and each
		// line is 74 characters, as in the repeated-letter version.
		Random random = new Random(1);
		// Random text hardly compresses; the same length of one repeated letter does.
		app.Editor.Text = string.Concat(Enumerable.Range(0, 150).Select(line => "// " + new string(Enumerable.Range(0, 70).Select(i => (char)random.Next(33, 126)).ToArray()) + "\n"));
		Assert.False(app.Script.UIToConfig_Script(false));
		app.Editor.Text = string.Concat(Enumerable.Range(0, 150).Select(line => "// " + new string('x', 70) + "\n"));
		Assert.True(app.Script.UIToConfig_Script(false));
		app.Form.Close();
	}

	[Fact]
	public void RowsOpenTheVariablesMapOrSelectTheirLine()
	{
		ScriptFixture app = new ScriptFixture();
		Assert.True(app.Compile("int a;\nfloat b[2];\n"));
		DoubleClickRow(app, "See the variables map");
		Assert.True(app.Script.dlgVariablesMap.Visible);
		DataGridView map = (DataGridView)app.Script.dlgVariablesMap.Controls["grid"];
		// Each row is its cells joined with spaces, starting with name, type and address.
		Assert.Equal(new[] { "a int 0 1", "b float[2] 1 2" }, map.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
		app.Script.dlgVariablesMap.Hide();
		Assert.False(app.Compile("int a;\na = 1;\nb = 2;\n"));
		DoubleClickRow(app, "The variable b does not exist.");
		// Double-clicking an error row selects the line the row names.
		Assert.Equal("b = 2;", app.Editor.SelectedText.TrimEnd());
		app.Form.Close();
	}

	[Fact]
	public void TheMaximizeButtonClosesTheHostWindow()
	{
		ScriptFixture app = new ScriptFixture();
		app.Get<Button>("button_maximize").PerformClick();
		// The button closes the whole host form, which disposes it.
		Assert.True(app.Form.IsDisposed);
	}
}

/// <summary>Editing help, through keys typed into the Script control's editor.</summary>
public class EditorTests
{
	readonly ScriptFixture app = new ScriptFixture();

	void Type(string text)
	{
		// Each character goes through Control.OnKeyPress by reflection, as if typed, without
		// needing focus or a real keyboard.
		foreach (char c in text)
			typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Editor, new object[] { new KeyPressEventArgs(c) });
	}

	void Press(Keys keys)
	{
		app.Editor.GetType().GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Editor, new object[] { new KeyEventArgs(keys) });
	}

	void Start(string text)
	{
		// The caret is put at the end, where typed keys are inserted.
		app.Editor.Text = text;
		app.Editor.GotoPosition(text.Length);
	}

	/// <summary>
	/// The Script control holds only one ListBox, the completion list; Single throws if it is
	/// missing or doubled.
	/// </summary>
	ListBox Completion { get { return app.Script.Controls.OfType<ListBox>().Single(); } }
	/// <summary>
	/// Picked out from the control's other labels by its single-line border.
	/// </summary>
	Label CallTip { get { return app.Script.Controls.OfType<Label>().Single(label => label.BorderStyle == BorderStyle.FixedSingle); } }

	[Fact]
	public void TypingALetterOpensTheCompletionListWithTheCompiledVariables()
	{
		app.Compile("int volume;\nint valve;\n");
		Start("int volume;\nint valve;\n");
		Type("v");
		Assert.True(Completion.Visible);
		// The list comes from the last compile, filtered by the typed prefix and sorted.
		Assert.Equal(new[] { "valve", "volume" }, Completion.Items.Cast<string>());
		Type("o");
		Assert.Equal(new[] { "volume" }, Completion.Items.Cast<string>());
		Press(Keys.Enter);
		Assert.Equal("int volume;\nint valve;\nvolume", app.Editor.Text);
		Assert.False(Completion.Visible);
		Start("a = ");
		Type("s");
		Assert.Contains("sqrt", Completion.Items.Cast<string>());
		// A letter that completes a valid script compiles it again, past the rows left in the grid.
		Start("int volume;\nint vent;\nvolume = ;\n");
		// 12 characters for "int volume;\n" and 10 for "int vent;\n" put offset 31 after "volume =
		// ", just before the semicolon.
		app.Editor.GotoPosition(31);
		Type("v");
		Assert.Equal(new[] { "vent", "volume" }, Completion.Items.Cast<string>());
		app.Form.Close();
	}

	[Fact]
	public void CallTipsShowOnParenthesisCommaAndMouseRest()
	{
		app.Compile("int a;\n");
		Start("int a;\n");
		Type("delay(");
		Assert.True(CallTip.Visible);
		Assert.Equal("delay(ulong time [ms])", CallTip.Text);
		Type("1)");
		Assert.False(CallTip.Visible);
		Type(";\nset_output(1,");
		Assert.Equal("set_output(uint output, uint value)", CallTip.Text);
		CallTip.Visible = false;
		// Away from the display's pointer, whose own moves would restart the rest.
		app.Form.Location = new System.Drawing.Point(3000, 3000);
		Application.DoEvents();
		System.Drawing.Point over = app.Editor.GetPositionFromCharIndex(app.Editor.Text.IndexOf("delay") + 2);
		typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Editor, new object[] { new MouseEventArgs(MouseButtons.None, 0, over.X + 1, over.Y + 2, 0) });
		// Mouse rest works through a timer, so events are pumped for up to three seconds until the
		// tip appears.
		for (DateTime end = DateTime.Now.AddSeconds(3); !CallTip.Visible && DateTime.Now < end; ) Application.DoEvents();
		Assert.Equal("delay(ulong time [ms])", CallTip.Text);
		app.Form.Close();
	}

	[Fact]
	public void EnterKeepsAndOpensIndentationAndALoneBraceCloses()
	{
		Start("task {");
		// Typing "\r" stands for Enter; the new line copies the indentation and adds a tab after
		// an open brace.
		Type("\r");
		Assert.Equal("task {\n\t", app.Editor.Text);
		Type("a++;\r");
		Assert.Equal("task {\n\ta++;\n\t", app.Editor.Text);
		Type("}");
		// A closing brace typed alone on an indented line removes one level of indentation.
		Assert.Equal("task {\n\ta++;\n}", app.Editor.Text);
		app.Form.Close();
	}

	[Fact]
	public void BracesAndTheSelectedWordAreHighlighted()
	{
		Start("ab = f(ab);");
		app.Editor.GotoPosition(7);
		// With the caret at 7, just after the parenthesis at 6, the matching one at 9 is lit.
		Assert.Equal(new[] { 6, 9 }, new[] { app.Editor.BraceLightStart, app.Editor.BraceLightEnd });
		Start("ab = (ab;");
		app.Editor.GotoPosition(6);
		// An unmatched parenthesis at 5 gives -1 for the other end.
		Assert.Equal(new[] { 5, -1 }, new[] { app.Editor.BraceLightStart, app.Editor.BraceLightEnd });
		app.Editor.SelectionStart = 0;
		app.Editor.SelectionEnd = 2;
		// Selecting "ab" (0..2) marks every occurrence of the word: at 0 and at 6.
		Assert.Equal(new[] { 0, 6 }, app.Editor.Indicators[8].Ranges.Select(range => range.Key));
		app.Form.Close();
	}

	[Fact]
	public void FindReplaceIncrementalSearchAndGoToLine()
	{
		Start("a = 1;\nb = 2;\na = 3;\n");
		app.Editor.GotoPosition(0);
		Press(Keys.Control | Keys.F);
		Form find = app.Script.scintillaFindReplace.Window;
		Assert.True(find.Visible);
		// The search ignores case: "A =" matches "a =" at 0 and at 14.
		find.Controls["findText"].Text = "A =";
		Press(Keys.F3);
		Press(Keys.F3);
		// From offset 0, the first F3 selects 0..3 and the second moves on to 14..17.
		Assert.Equal(new[] { 14, 17 }, new[] { app.Editor.SelectionStart, app.Editor.SelectionEnd });
		Press(Keys.Shift | Keys.F3);
		Assert.Equal(0, app.Editor.SelectionStart);
		Press(Keys.Control | Keys.H);
		find.Controls["replaceText"].Text = "c =";
		find.Controls.OfType<Button>().Single(b => b.Text == "Replace all").PerformClick();
		Assert.Equal("c = 1;\nb = 2;\nc = 3;\n", app.Editor.Text);
		Press(Keys.Control | Keys.I);
		find.Controls["findText"].Text = "b";
		// Incremental search selects while typing: "b" is found at 7..8 with no key pressed.
		Assert.Equal(new[] { 7, 8 }, new[] { app.Editor.SelectionStart, app.Editor.SelectionEnd });
		// Ctrl+G opens a modal dialog that blocks Press, so a timer polls every 50 ms for the GoTo
		// form and answers it.
		Timer answer = new Timer { Interval = 50 };
		answer.Tick += (sender, e) =>
		{
			Form goTo = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "GoTo");
			if (goTo == null) return;
			answer.Stop();
			((NumericUpDown)goTo.Controls["line"]).Value = 3;
			goTo.AcceptButton.PerformClick();
		};
		answer.Start();
		Press(Keys.Control | Keys.G);
		Assert.Equal(14, app.Editor.CurrentPosition);
		find.Hide();
		app.Form.Close();
	}
}
