namespace Configuracion
{
	/// <summary>A slave the controller polls, as EnterSLAVEDEC reads it from slave(...).</summary>
	public class Slave
	{
		public byte iface;
		public byte slave_id;
		public byte period;
		public byte encoding;
		/// <summary>An IPv4 address in the first four bytes, or a MAC in all six.</summary>
		public byte[] ip = new byte[6];
		public ushort port;
	}

	/// <summary>A query of the last declared slave into a script variable.</summary>
	public class Query
	{
		public byte slave_index;
		public byte block;
		public ushort offset;
		public byte length;
		public byte var_type;
		public ushort address;
	}

	/// <summary>A telemetry, attribute, shared or static variable, published by name.</summary>
	public class NamedVariable
	{
		public ushort address;
		public byte var_type;
		public byte length;
		public byte rows;
		public byte columns;
		public string name;
	}

	/// <summary>A calendar variable with its default value.</summary>
	public class CalendarVariable
	{
		public ushort address;
		public byte var_type;
		public byte length;
		public uint default_value;
		public string name;
	}
}
