/*
 * Holds the compiler's data model for a script: encoded bytecode instructions, variables with a
 * bit-packed type byte, parsed constants, function descriptors and the configuration sent as JSON.
 * Instruction objects carry an opcode and operand bytes whose count comes from
 * GetInstructionLength. ScriptConfig.CreateJsonData flattens the instruction list and the named,
 * calendar, slave and query lists into Base64 strings in private JsonProperty fields, so it must
 * run before serialization. RecoverJsonData runs after deserialization and rebuilds only the
 * source text from its compressed Base64 form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Configuracion
{
	/// <summary>
	/// One bytecode instruction: byte0 is the opcode, byte1 to byte4 are operand bytes, and only
	/// the first length bytes are emitted by ScriptConfig.CreateJsonData.
	/// </summary>
	[Serializable]
	public class Instruction
	{
		/// <summary>
		/// Opcodes by encoding: 0xX0 with the top bit set take an address MSB and the system flag in
		/// their low nibble (3 bytes; the local forms never set the system flag, so it tells them
		/// apart from the global ones); 0x20-0x27 take a bit operand (4 bytes); 0-3, 16-19 take a
		/// 16-bit constant or jump target (3 bytes); TASK is 5 bytes, CALLS 2, the rest 1.
		/// </summary>
		public enum Opcodes : byte
		{
			LDL = 0, LDH = 1, LDLF = 2, LDLS = 3,
			END = 4, ADD = 5, SUB = 6, MUL = 7, DIV = 8, MOD = 9, AND = 10, OR = 11, XOR = 12, COM = 13, NOT = 14, FLIP = 15,
			JMP = 16, JMPCN = 17, CALL_USER = 18, ALLOC = 19,
			LDBIT = 0x20, STBIT = 0x21, LDBITI = 0x22, STBITI = 0x23,
			LDBIT_LOCAL = 0x24, STBIT_LOCAL = 0x25, LDBITI_LOCAL = 0x26, STBITI_LOCAL = 0x27,
			EQ = 48, NE = 49, LT = 50, GT = 51, LE = 52, GE = 53, LOGICAL_AND = 54, LOGICAL_OR = 55,
			CP = 56, POP = 57, RETURNF = 58, TASK_END = 59, TASK_MARK = 60, TASK_YIELD = 61,
			CALLS = 82, TASK = 84,
			LD = 0x80, ST = 0x90, LDI = 0xA0, STI = 0xB0, ST_IFNDEF = 0xC0,
			LD_LOCAL = 0xD0, ST_LOCAL = 0xE0, LDI_LOCAL = 0xF0, STI_LOCAL = 0xD8, ST_IFNDEF_LOCAL = 0xE8
		}

		/// <summary>The built-in functions, numbered in the order UpdateFunctions lists them.</summary>
		public enum FUNCIONES : uint
		{
			DELAY, DELAY_LOOP, SLEEP, RESET, SET_GREEN_LED, SET_RED_LED, SET_OUTPUT, GET_OUTPUT, GET_INPUT, SET_POWER,
			LOG, REPORT, SET_TIMEOUT, CHECK_TIMEOUT, SEND_SMS, FLOW, FILTER, WAIT, SCALE, PID, ALARM, INTERVAL,
			POW, LOG_E, LOG_10, COS, ACOS, SIN, ASIN, TAN, ATAN, SQRT, ABS, SUNRISE, SUNSET,
			LOG_ON_CHANGE, REPORT_ON_CHANGE, DEBUG
		}

		public byte byte0;
		public byte byte1;
		public byte byte2;
		public byte byte3;
		public byte byte4;
		public int length;
		public string text;

		/// <summary>
		/// Length is fixed here from the opcode, and none of the Instruction setters change it, so
		/// the setter used must match the opcode's operand size.
		/// </summary>
		public Instruction(byte opcode, string text)
		{
			byte0 = opcode;
			this.text = text;
			length = GetInstructionLength(opcode);
		}

		/// <summary>
		/// The address is stored big-endian in byte1 and byte2, so 0x1234 gives byte1 0x12 and
		/// byte2 0x34; bits above 16 are dropped.
		/// </summary>
		public void InstructionJump(int address, string text)
		{
			byte1 = (byte)(address >> 8);
			byte2 = (byte)(address & 0xff);
			this.text = text;
		}
		public void InstructionTaskYield(int address, string text)
		{
			byte1 = (byte)(address >> 8);
			byte2 = (byte)(address & 0xff);
			this.text = text;
		}
		/// <summary>
		/// Layout for the 4-byte bit opcodes: byte2 packs the bit number in its high nibble, the
		/// system flag in 0x08 and the address bits 8 to 10. For example, address 0x3A5, bit 5 and
		/// system true give byte2 0x5B and byte3 0xA5. Addresses are limited to 11 bits, and bit
		/// numbers above 15 lose their high bits.
		/// </summary>
		public void InstructionBit(int address, bool system, int bit, byte var_type, string text)
		{
			byte1 = var_type;
			byte2 = (byte)(bit << 4);                 // Bit 
			byte2 |= (byte)((address >> 8) & 0x07);   // Variable address MSB
			if (system)
			{
				byte2 |= 0x08;                         // System variable
			}
			byte3 = (byte)(address & 0xff);           // Variable address LSB
			this.text = text;
		}

		/// <summary>
		/// The flag and address MSB are ORed into byte0, so byte0 must still hold the bare base
		/// opcode with a clear low nibble, and calling this twice mixes the bits. For example, LD
		/// (0x80) with address 0x123 and system true gives byte0 0x89 and byte1 0x23.
		/// </summary>
		public void InstructionByte(int address, bool system, byte var_type, string text)
		{
			if (system)
			{
				byte0 |= 0x08;                      // System variable
			}
			byte0 |= (byte)((address >> 8) & 0x07); // Variable address MSB
			byte1 = (byte)(address & 0xff);         // Variable address LSB
			byte2 = var_type;
			this.text = text;
		}

		/// <summary>
		/// Only the low 16 bits of the constant are kept, big-endian in byte1 and byte2.
		/// </summary>
		public void InstructionConstant(uint constant, string text)
		{
			byte1 = (byte)(constant >> 8);
			byte2 = (byte)(constant & 0xff);
			this.text = text;
		}

		/// <summary>
		/// Only byte1 is set, which is the single operand byte a 2-byte opcode such as CALLS emits.
		/// </summary>
		public void InstructionByteParameter(int parameter, string text)
		{
			byte1 = (byte)(parameter & 0xff);
			this.text = text;
		}

		/// <summary>
		/// The checks run in order. Any opcode with the top bit set is 3 bytes, whatever its low
		/// nibble carries, and 0x20 to 0x2F is 4 bytes. The listed codes follow, and anything else
		/// falls back to 1 byte, so ADD (5) gives 1 and TASK (84) gives 5. A new opcode with
		/// operands must be added here, or CreateJsonData drops its operand bytes.
		/// </summary>
		public static int GetInstructionLength(byte opcode)
		{
			if ((opcode & 0x80) == 0x80)
			{
				return 3;
			}
			if ((opcode & 0xf0) == 0x20)
			{
				return 4;
			}
			if (opcode == (byte)Opcodes.LDL)
			{
				return 3;
			}
			if (opcode == (byte)Opcodes.LDH)
			{
				return 3;
			}
			if (opcode == (byte)Opcodes.LDLF)
			{
				return 3;
			}
			if (opcode == (byte)Opcodes.LDLS)
			{
				return 3;
			}
			if (opcode == (byte)Opcodes.JMP)
			{
				return 3;
			}
			if (opcode == (byte)Opcodes.JMPCN)
			{
				return 3;
			}
			if (opcode == (byte)Opcodes.CALL_USER)
			{
				return 3;
			}
			if (opcode == (byte)Opcodes.ALLOC)
			{
				return 3;
			}
			if (opcode == (byte)Opcodes.TASK)
			{
				return 5;
			}
			if (opcode == (byte)Opcodes.CALLS)
			{
				return 2;
			}
			if (opcode == 87)
			{
				return 3;
			}

			return 1;
		}
	}

	/// <summary>
	/// The var_type byte is a bitfield: bits 0-1 hold the category (1 telemetry, 2 attribute, 3
	/// shared), bits 2-3 hold the query mode (1 read, 2 write, 3 calendar), bits 4-6 hold the
	/// numeric type and bit 7 is the static flag.
	/// </summary>
	public class Variable
	{
		public string name;
		public byte var_type;
		public bool system;

		public int address;
		public int modbus_address;
		/// <summary>
		/// A value of -1 means the variable is not a single bit; IsBool tests only this field, not
		/// var_type.
		/// </summary>
		public int bit;
		public byte length;
		public byte rows;
		public byte columns;
		public bool input_register;
		public bool is_alias;
		public bool is_local;

		public int value;
		public bool value_modified;
		public int new_value;

		public bool Is_telemetry
		{
			get { return IsTelemetry(this.var_type); }
		}

		public bool Is_attribute
		{
			get { return IsAttribute(this.var_type); }
		}

		public bool Is_shared
		{
			get { return IsShared(this.var_type); }
		}

		public bool Is_named
		{
			get { return IsNamed(this.var_type); }
		}

		public bool Is_query_read
		{
			get { return IsQueryRead(this.var_type); }
		}

		public bool Is_query_write
		{
			get { return IsQueryWrite(this.var_type); }
		}

		public bool Is_calendar
		{
			get { return IsCalendar(this.var_type); }
		}

		public bool Is_bool
		{
			get { return IsBool(this); }
		}

		public bool Is_int
		{
			get { return IsInt(this.var_type); }
		}

		public bool Is_uint
		{
			get { return IsUInt(this.var_type); }
		}

		public bool Is_long
		{
			get { return IsLong(this.var_type); }
		}

		public bool Is_ulong
		{
			get { return IsULong(this.var_type); }
		}

		public bool Is_float
		{
			get { return IsFloat(this.var_type); }
		}

		public bool Is_static
		{
			get { return IsStatic(this.var_type); }
		}

		public bool Is_signed
		{
			get { return IsSigned(this.var_type); }
		}

		public bool Is_unsigned
		{
			get { return IsUnsigned(this.var_type); }
		}

		public bool Is_16_bits
		{
			get { return Is16Bits(this.var_type); }
		}

		public bool Is_32_bits
		{
			get { return Is32Bits(this.var_type); }
		}

		public int Size_in_bits
		{
			get { return SizeInBits(this); }
		}

		public int Size_in_registers
		{
			get { return SizeInRegisters(this); }
		}

		/// <summary>
		/// For example, var_type 0x45 is a telemetry, query-read float, so it is read-only because
		/// it is query-read without query-write.
		/// </summary>
		public bool Is_read_only
		{
			get
			{
				return input_register || IsCalendar(this.var_type) || (IsQueryRead(this.var_type) && !IsQueryWrite(this.var_type));
			}
		}

		public Variable()
		{
			this.system = false;
			this.input_register = false;
			this.is_alias = false;
		}

		/// <summary>
		/// The address is the running total of registers taken by the entries already in
		/// valvarioCListener.system_variables. For example, two entries of length 1 with 32-bit
		/// types put this variable at address 4. The variable is marked as a system variable with
		/// no bit.
		/// </summary>
		public Variable(string name, int modbus_address, byte length, bool input_register, byte var_type)
		{
			this.name = name;
			this.var_type = var_type;
			this.system = true;
			this.address = 0;
			foreach (Variable v in valvarioCListener.system_variables)
			{
				this.address += (v.length * v.Size_in_registers);
			}
			this.modbus_address = modbus_address;
			this.bit = -1;
			this.length = length;
			this.rows = 1;
			this.columns = length;
			this.input_register = input_register;
			this.is_alias = false;
		}

		/// <summary>
		/// These three tests compare only the low two bits, so a value of 0 there is none of them.
		/// </summary>
		public static bool IsTelemetry(byte var_type)
		{
			return (var_type & 0x03) == 1;
		}

		public static bool IsAttribute(byte var_type)
		{
			return (var_type & 0x03) == 2;
		}

		public static bool IsShared(byte var_type)
		{
			return (var_type & 0x03) == 3;
		}

		public static bool IsNamed(byte var_type)
		{
			return (IsTelemetry(var_type) | IsAttribute(var_type) | IsShared(var_type) | IsStatic(var_type));
		}

		/// <summary>
		/// These three tests read bits 2-3 and exclude one another.
		/// </summary>
		public static bool IsQueryRead(byte var_type)
		{
			return (var_type & 0x0c) == 0x04;
		}

		public static bool IsQueryWrite(byte var_type)
		{
			return (var_type & 0x0c) == 0x08;
		}

		public static bool IsCalendar(byte var_type)
		{
			return (var_type & 0x0c) == 0x0c;
		}

		public static bool IsBool(Variable variable)
		{
			return variable.bit != -1;
		}

		/// <summary>
		/// These five tests read bits 4-6. Values 0x50 to 0x70 match none of them, so SizeInBits
		/// gives 0 for such types.
		/// </summary>
		public static bool IsInt(byte var_type)
		{
			return (var_type & 0x70) == 0x00;
		}

		public static bool IsUInt(byte var_type)
		{
			return (var_type & 0x70) == 0x10;
		}

		public static bool IsLong(byte var_type)
		{
			return (var_type & 0x70) == 0x20;
		}

		public static bool IsULong(byte var_type)
		{
			return (var_type & 0x70) == 0x30;
		}

		public static bool IsFloat(byte var_type)
		{
			return (var_type & 0x70) == 0x40;
		}

		public static bool IsStatic(byte var_type)
		{
			return (var_type & 0x80) != 0;
		}

		public static bool IsSigned(byte var_type)
		{
			return IsInt(var_type) || IsLong(var_type);
		}

		public static bool IsUnsigned(byte var_type)
		{
			return IsUInt(var_type) || IsULong(var_type);
		}

		public static bool Is16Bits(byte var_type)
		{
			return IsInt(var_type) || IsUInt(var_type);
		}

		public static bool Is32Bits(byte var_type)
		{
			return IsLong(var_type) || IsULong(var_type) || IsFloat(var_type);
		}

		/// <summary>
		/// The bit check comes first, so a bit variable is 1 bit whatever its var_type says.
		/// </summary>
		public static int SizeInBits(Variable variable)
		{
			if (IsBool(variable))
			{
				return 1;
			}
			if (Is16Bits(variable.var_type))
			{
				return 16;
			}
			if (Is32Bits(variable.var_type))
			{
				return 32;
			}
			return 0;
		}

		/// <summary>
		/// A bit variable still takes one whole register. Otherwise 16 bits is 1 register and 32
		/// bits is 2.
		/// </summary>
		public static int SizeInRegisters(Variable variable)
		{
			int size_in_bits = SizeInBits(variable);
			if (size_in_bits == 1)
			{
				return 1;
			}
			return (size_in_bits / 16);
		}
	}

	/// <summary>
	/// SHORT aliases INT, so both share the value 0.
	/// </summary>
	public class Constant
	{
		public enum Tipo : byte
		{
			INT,
			SHORT = INT,
			UINT,
			FLOAT,
			HEX,
			NULL
		};

		public string name;
		public string text;
		public uint value;
		public Tipo type;

		/// <summary>
		/// The tests run in order: a "0x" prefix, then a decimal point, then a leading minus, then
		/// an unsigned integer. A float constant keeps its IEEE bits, so "1.5" gives 0x3FC00000.
		/// </summary>
		public Constant(string name, string text)
		{
			this.name = name;
			this.text = text;
			try
			{
				if (this.text.StartsWith("0x"))
				{
					this.type = Constant.Tipo.HEX;
					this.value = Convert.ToUInt32(this.text.Substring(2), 16);
				}
				else if (this.text.Contains("."))
				{
					this.type = Constant.Tipo.FLOAT;
					// The script's decimal separator is always the point, whatever the machine locale.
					var aux = BitConverter.GetBytes(Convert.ToSingle(this.text, System.Globalization.CultureInfo.InvariantCulture));
					this.value = BitConverter.ToUInt32(aux, 0);
				}
				else if (this.text.StartsWith("-"))
				{
					this.type = Constant.Tipo.INT;
					// The negative value is kept as its two's-complement bits, so "-1" gives
					// 0xFFFFFFFF.
					this.value = (uint)Convert.ToInt32(this.text);
				}
				else
				{
					this.type = Constant.Tipo.UINT;
					this.value = Convert.ToUInt32(this.text);
				}
			}
			catch
			{
				// Any parse failure lands here, including overflow, a bad format or a null text
				// that makes StartsWith throw.
				this.type = Constant.Tipo.NULL;
				this.value = 0;
			}
		}
	}

	/// <summary>
	/// Describes one callable function. The constructor builds it as a built-in, and the user_func
	/// fields and callees are left at their defaults for the caller to fill.
	/// </summary>
	public class Function
	{
		public string name;
		public string tooltip;
		public int parameter_count;
		public uint function_index;
		public int max_index_count;
		public uint call_index_count;
		public bool is_user_defined;    // TRUE for user-defined functions
		public int user_func_address;
		public int user_func_param_count;
		public bool user_func_has_return;
		public int local_slot_count;
		/// <summary>
		/// Names of the functions this one calls; being a set, repeated calls to the same name are
		/// kept once.
		/// </summary>
		public HashSet<string> callees = new HashSet<string>();

		public Function(string name, string tooltip, int parameter_count, uint function_index, int max_index_count)
		{
			this.name = name;
			this.tooltip = tooltip;
			this.parameter_count = parameter_count;
			this.function_index = function_index;
			this.max_index_count = max_index_count;
			this.is_user_defined = false;
		}
	}

	/// <summary>
	/// Json.NET writes the private JsonProperty string fields and skips the public JsonIgnore
	/// lists, so the lists reach JSON only through CreateJsonData.
	/// </summary>
	public class ScriptConfig
	{
		[JsonProperty("run")]
		public bool run = true;
		[JsonProperty("asm")]
		string asm_json = "";
		[JsonIgnore]
		public List<Instruction> asm = new List<Instruction>();
		[JsonProperty("code")]
		string code_json = "";
		[JsonIgnore]
		public string code = "";
		[JsonProperty("named")]
		List<string> named_json = new List<string>();
		[JsonIgnore]
		public List<NamedVariable> named = new List<NamedVariable>();
		[JsonProperty("calendar")]
		List<string> calendar_json = new List<string>();
		[JsonIgnore]
		public List<CalendarVariable> calendar = new List<CalendarVariable>();
		[JsonProperty("slaves")]
		List<string> slaves_json = new List<string>();
		[JsonIgnore]
		public List<Slave> slaves = new List<Slave>();
		[JsonProperty("queries")]
		List<string> queries_json = new List<string>();
		[JsonIgnore]
		public List<Query> queries = new List<Query>();

		/// <summary>
		/// Each list is encoded as Base64 records, and each string list is cleared first so
		/// repeated calls do not append duplicates. Multi-byte values come from BitConverter in the
		/// host's byte order.
		/// </summary>
		public void CreateJsonData()
		{
			List<byte> Code = new List<byte>();
			foreach (Instruction i in asm)
			{
				Code.Add(i.byte0);
				// Only the first length bytes of each instruction are written, so the instruction
				// stream is packed with no padding.
				if (i.length > 1)
				{
					Code.Add(i.byte1);
				}
				if (i.length > 2)
				{
					Code.Add(i.byte2);
				}
				if (i.length > 3)
				{
					Code.Add(i.byte3);
				}
				if (i.length > 4)
				{
					Code.Add(i.byte4);
				}
			}
			this.asm_json = Convert.ToBase64String(Code.ToArray());
			// The source text is compressed by FormMain.CompressString before Base64 encoding, and
			// RecoverJsonData reverses this with DecompressString.
			byte[] compressedBytes = FormMain.CompressString(this.code);
			this.code_json = Convert.ToBase64String(compressedBytes);
			this.named_json.Clear();
			foreach (NamedVariable v in this.named)
			{
				// Each named record holds the address bytes, then var_type, length, rows and
				// columns, then the UTF-8 name with a terminating zero byte.
				List<byte> var = new List<byte>();
				var.AddRange(BitConverter.GetBytes(v.address));
				var.Add(v.var_type);
				var.Add(v.length);				
				var.Add(v.rows);
				var.Add(v.columns);
				var.AddRange(Encoding.UTF8.GetBytes($"{v.name}\0"));
				this.named_json.Add(Convert.ToBase64String(var.ToArray()));
			}
			this.calendar_json.Clear();
			foreach (CalendarVariable v in this.calendar)
			{
				// A calendar record is like a named record, but default_value replaces rows and
				// columns.
				List<byte> var = new List<byte>();
				var.AddRange(BitConverter.GetBytes(v.address));
				var.Add(v.var_type);
				var.Add(v.length);
				var.AddRange(BitConverter.GetBytes(v.default_value));
				var.AddRange(Encoding.UTF8.GetBytes($"{v.name}\0"));
				this.calendar_json.Add(Convert.ToBase64String(var.ToArray()));
			}
			this.slaves_json.Clear();
			foreach (Slave s in this.slaves)
			{
				// Each slave record holds four single bytes, six ip bytes and the port bytes; the
				// ip array must hold at least six entries, or indexing throws.
				List<byte> var = new List<byte>();
				var.Add(s.iface);
				var.Add(s.slave_id);
				var.Add(s.period);
				var.Add(s.encoding);
				for (int i = 0; i < 6; i++)
				{
					var.Add(s.ip[i]);
				}
				var.AddRange(BitConverter.GetBytes(s.port));
				this.slaves_json.Add(Convert.ToBase64String(var.ToArray()));
			}
			this.queries_json.Clear();
			foreach (Query q in this.queries)
			{
				// Each query record holds slave_index, block, offset bytes, length, var_type and
				// the address bytes.
				List<byte> var = new List<byte>();
				var.Add(q.slave_index);
				var.Add(q.block);
				var.AddRange(BitConverter.GetBytes(q.offset));
				var.Add(q.length);

				var.Add(q.var_type);
				var.AddRange(BitConverter.GetBytes(q.address));
				this.queries_json.Add(Convert.ToBase64String(var.ToArray()));
			}
		}

		/// <summary>
		/// Every '.' is turned back into '=', the Base64 padding character, before decoding and
		/// decompressing into code; the other lists are not rebuilt here.
		/// </summary>
		public void RecoverJsonData()
		{
			this.code = FormMain.DecompressString(Convert.FromBase64String(this.code_json.Replace('.', '=')));
		}

	}
}
