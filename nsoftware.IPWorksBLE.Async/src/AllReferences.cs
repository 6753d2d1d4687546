/*
 * Holds small helpers for text and byte conversion, a chainable StringBuilder wrapper, stream
 * wrappers, an enumerator that converts items as they are read, and Bluetooth socket support.
 * BluetoothAddress packs a device address, a service GUID and a port into a 30-byte buffer.
 * BluetoothSocketHelper passes that buffer to non-public Socket and runtime members through
 * reflection to bind, connect, accept and read local or peer names. GetSockName and GetPeerName
 * decode the filled buffer with FromBytes, and Accept reuses the local name's bytes as its address
 * buffer.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using nsoftware.IPWorksBLE;

namespace nsoftware.IPWorksBLE.Async {
internal sealed class ByteConverter
{
	/// <summary>
	/// Encoding.GetEncoding resolves the charset name, so an unknown name throws ArgumentException
	/// before any conversion.
	/// </summary>
	public static byte[] Encode(string value, string charset)
	{
		return Encoding.GetEncoding(charset).GetBytes(value);
	}
	public static string Decode(byte[] data, string charset)
	{
		return Encoding.GetEncoding(charset).GetString(data);
	}
	public ByteConverter()
	{
	}
}
/// <summary>
/// Wraps one StringBuilder, and most mutators return this so calls can be chained; byte input is
/// decoded as UTF-8 and ToBytes encodes as UTF-8.
/// </summary>
[DefaultMember("Item")]
internal sealed class TextBuffer
{
	private StringBuilder builder;
	public int GetLength()
	{
		return this.builder.Length;
	}
	public void SetLength(int length)
	{
		this.builder.Length = length;
	}
	internal TextBuffer(string text) : this()
	{
		this.Append(text);
	}
	internal TextBuffer()
	{
		this.builder = new StringBuilder();
	}
	internal TextBuffer(int capacity)
	{
		this.builder = new StringBuilder(capacity);
	}
	internal void Truncate(int length)
	{
		this.SetLength(length);
	}
	public TextBuffer Append(byte value)
	{
		this.builder.Append(value);
		return this;
	}
	public TextBuffer Append(object value)
	{
		// Goes through ToString to the string overload, so a null value throws
		// NullReferenceException.
		return this.Append(value.ToString());
	}
	public TextBuffer Append(TextBuffer other)
	{
		return this.Append(other.GetText());
	}
	public TextBuffer Append(byte[] data)
	{
		return this.AppendBytes(data, 0, data.Length);
	}
	public TextBuffer AppendBytes(byte[] data, int offset, int count)
	{
		// The default UTF8 decoder turns invalid sequences, including a multi-byte character cut
		// at either end of the range, into U+FFFD instead of throwing.
		this.builder.Append(Encoding.UTF8.GetChars(data, offset, count));
		return this;
	}
	public TextBuffer Append(string value)
	{
		this.builder.Append(value);
		return this;
	}
	public TextBuffer Append(char value)
	{
		this.builder.Append(value);
		return this;
	}
	public TextBuffer AppendChars(char[] chars, int offset, int count)
	{
		this.builder.Append(chars, offset, count);
		return this;
	}
	public TextBuffer Remove(int start, int end)
	{
		// The second argument is an exclusive end index, not a length: on "abcdefg", Remove(2, 5)
		// deletes "cde" and leaves "abfg".
		this.builder.Remove(start, end - start);
		return this;
	}
	public void SetCharAt(int index, char value)
	{
		this.builder[index] = value;
	}
	public byte[] ToBytes()
	{
		return Encoding.UTF8.GetBytes(this.GetText());
	}
	public string GetText()
	{
		return this.builder.ToString();
	}
	public string Substring(int start, int length)
	{
		return this.builder.ToString(start, length);
	}
	public int IndexOf(string value)
	{
		// Copies the whole buffer to a string on each call; string.IndexOf(string) compares with
		// the current culture and returns -1 when absent.
		return this.builder.ToString().IndexOf(value);
	}
	public TextBuffer InsertAt(int index, string value)
	{
		// A null value inserts the four characters "null".
		if (value == null)
		{
			this.builder.Insert(index, "null");
		}
		else
		{
			this.builder.Insert(index, value);
		}
		return this;
	}
	public TextBuffer InsertChars(int index, params char[] chars)
	{
		this.builder.Insert(index, chars);
		return this;
	}
}
internal sealed class StreamBuffer : FileStreamBase
{
	public long GetLength()
	{
		return this.baseStream.Length;
	}
	public byte[] ToArray()
	{
		return this.ReadAll();
	}
	public void Reset()
	{
		// Rewinds before truncating so the next write starts at offset 0 of the emptied stream.
		this.baseStream.Position = 0L;
		this.baseStream.SetLength(0L);
	}
}
internal sealed class ByteArrayStream : FileStreamBase
{
	internal ByteArrayStream(byte[] data) : base(new MemoryStream(data))
	{
	}
	/// <summary>
	/// Exposes count bytes starting at data[offset] as the whole stream content, with position 0
	/// mapping to data[offset].
	/// </summary>
	internal ByteArrayStream(byte[] data, int offset, int count) : base(new MemoryStream(data, offset, count))
	{
	}
}
internal sealed class FileBackedStream : FileStreamBase
{
	internal FileBackedStream(FileInfo file) : this(file.FullName)
	{
	}
	internal FileBackedStream(string path)
	{
		try
		{
			// Opens for reading only; FileShare.ReadWrite lets other handles keep reading and
			// writing the file. FileNotFoundException is an IOException and passes through
			// unchanged.
			this.baseStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}
		catch (IOException)
		{
			throw;
		}
        catch (System.Exception ex)
		{
			// Other failures, such as UnauthorizedAccessException, are rewrapped as IOException
			// with the original as InnerException, so callers need only catch IOException.
			throw new IOException(ex.Message, ex);
		}
	}
}
/// <summary>
/// MoveNext and Reset pass straight to the inner enumerator, while each read of Current converts
/// the inner item again, so repeated reads call the converter repeatedly.
/// </summary>
internal sealed class TransformingEnumerator : IEnumerator
{
	private ItemConverter converter;
	private IEnumerator inner = null;
	internal TransformingEnumerator(IEnumerator inner, ItemConverter converter)
	{
		this.inner = inner;
		this.converter = converter;
	}
	protected object ConvertItem(object item)
	{
		// Null items come back as null without reaching the converter.
		return (item == null) ? null : this.converter(item);
	}
	public object Current
	{
		get
		{
			return this.ConvertItem(this.inner.Current);
		}
	}
	public bool MoveNext()
	{
		return this.inner.MoveNext();
	}
	public void Reset()
	{
		this.inner.Reset();
	}
}
internal sealed class BluetoothSocketHelper : BluetoothBase
{
	internal static int[] protocolCodes;
	public static Socket CreateSocket(int protocol)
	{
		if (protocol != 0)
		{
			// Protocol 0 is the only value accepted, and any other throws before a socket is
			// created.
			throw new BleException(1400, "Unsupported protocol.");
		}
		return new Socket((AddressFamily)32, SocketType.Stream, ProtocolType.Ggp);
	}
	public static void Bind(Socket socket, BluetoothAddress address, int protocol)
	{
		if (socket == null || address == null)
		{
			throw new BleException(508, "Socket or address is null");
		}
		// The port is checked first, so an out-of-range port throws BleException 1403 without
		// touching the socket.
		BluetoothSocketHelper.ValidatePort(protocol, (int)address.Port, "LocalPort");
		MethodInfo method = socket.GetType().GetMethod("DoBind", BindingFlags.Instance | BindingFlags.NonPublic);
		if (method == null)
		{
			throw new BleException(508, "DoBind is null");
		}
		try
		{
			// The 30-byte address from ToSocketAddress goes to the non-public DoBind found above.
			method.Invoke(socket, new object[] { null, address.ToSocketAddress() });
		}
		catch (System.Exception ex)
		{
			// Reflection wraps the target's exception in TargetInvocationException, so the inner
			// one is rethrown to surface the real socket error.
			if (ex.InnerException != null) throw ex.InnerException;
			throw ex;
		}
	}
	public static void Connect(Socket socket, BluetoothAddress address)
	{
		if (socket == null || address == null)
		{
			throw new BleException(508, "Socket or address is null");
		}
		MethodInfo method = socket.GetType().GetMethod("DoConnect", BindingFlags.Instance | BindingFlags.NonPublic);
		if (method == null)
		{
			throw new BleException(508, "DoConnect is null");
		}
		try
		{
			method.Invoke(socket, new object[] { null, address.ToSocketAddress() });
		}
		catch (System.Exception ex)
		{
			if (ex.InnerException != null) throw ex.InnerException;
			throw ex;
		}
	}
	public static BluetoothAddress GetSockName(Socket socket)
	{
		if (socket == null)
		{
			throw new BleException(508, "Socket is null");
		}
		// Calls the runtime's non-public getsockname wrapper with the raw handle, a 30-byte output
		// buffer and its length, matching the layout ToBytes writes and FromBytes reads.
		MethodInfo method = socket.GetType().Assembly.GetType("System.Net.UnsafeNclNativeMethods").GetNestedType("OSSOCK", BindingFlags.NonPublic).GetMethod("getsockname", BindingFlags.Static | BindingFlags.NonPublic);
		if (method == null)
		{
			throw new BleException(508, "getsockname is null");
		}
		object[] args = new object[]
		{
			BluetoothSocketHelper.GetHandle(socket),
			new byte[30],
			30
		};
		// A non-zero return means failure; the parameterless SocketException takes its code from
		// the last Win32 error.
		if (0 != (int)method.Invoke(null, args))
		{
			throw new System.Net.Sockets.SocketException();
		}
		// The native call fills the array held in args[1], so the address is read from there after
		// the call.
		return BluetoothAddress.FromBytes((byte[])args[1]);
    }
	public static BluetoothAddress GetPeerName(Socket socket)
	{
		if (socket == null)
		{
			throw new BleException(508, "Socket is null");
		}
		MethodInfo method = socket.GetType().Assembly.GetType("System.Net.UnsafeNclNativeMethods").GetNestedType("OSSOCK", BindingFlags.NonPublic).GetMethod("getpeername", BindingFlags.Static | BindingFlags.NonPublic);
		if (method == null)
		{
			throw new BleException(508, "getpeername is null");
		}
		object[] args = new object[]
		{
			BluetoothSocketHelper.GetHandle(socket),
			new byte[30],
			30
		};
		if (0 != (int)method.Invoke(null, args))
		{
			throw new System.Net.Sockets.SocketException();
		}
		return BluetoothAddress.FromBytes((byte[])args[1]);
    }
	public static Socket Accept(Socket socket)
	{
		if (socket == null)
		{
			throw new BleException(508, "Socket is null");
		}
		MethodInfo method = socket.GetType().Assembly.GetType("System.Net.SafeCloseSocket").GetMethod("Accept", BindingFlags.Static | BindingFlags.NonPublic);
		if (method == null)
		{
			throw new BleException(508, "accept is null");
		}
		// The local name supplies a 30-byte buffer of the right layout for accept's peer address,
		// which is not read afterwards here.
		byte[] addressBuffer = BluetoothSocketHelper.GetSockName(socket).ToBytes();
		object[] args = new object[]
		{
			BluetoothSocketHelper.GetHandle(socket),
			addressBuffer,
			addressBuffer.Length
		};
		object safeCloseSocket = method.Invoke(null, args);

		if (safeCloseSocket == null)
		{
			throw new BleException(508, "safeCloseSocket is null");
		}
		PropertyInfo property = socket.GetType().Assembly.GetType("System.Net.SafeCloseSocket").GetProperty("IsInvalid", BindingFlags.Instance | BindingFlags.Public);
		if (property == null)
		{
			throw new BleException(508, "isInvalid is null");
		}
		// An invalid handle means the accept failed, and that is reported as a SocketException.
		if ((bool)property.GetValue(safeCloseSocket, null))
		{
			throw new System.Net.Sockets.SocketException();
		}
		MethodInfo createMethod = socket.GetType().GetMethod("CreateAcceptSocket", BindingFlags.Instance | BindingFlags.NonPublic);
		if (createMethod == null)
		{
			throw new BleException(508, "createAcceptSocket is null");
		}
		return (Socket)createMethod.Invoke(socket, new object[]
		{
			safeCloseSocket,
			null,
			false
		});
    }
	private static object GetHandle(Socket socket)
	{
		if (socket == null)
		{
			throw new BleException(508, "Socket is null");
		}
		// Reads the socket's non-public m_Handle field, which is passed unchanged as the handle
		// argument to the native calls above.
		FieldInfo field = socket.GetType().GetField("m_Handle", BindingFlags.Instance | BindingFlags.NonPublic);
		if (field == null)
		{
			throw new BleException(508, "m_Handle is null");
		}
		return field.GetValue(socket);
	}
	public static void ValidatePort(int protocol, int port, string propertyName)
	{
		if (port != uint.MaxValue)
		{
			// Protocols 0 and 3 allow ports up to 30; protocols 1 and 256 need an odd port up to
			// 32765. Port 4 on protocol 1 fails the odd test, and 31 on protocol 0 fails the range
			// test.
			switch (protocol)
			{
			case 0:
			case 3:
				if (port > 30)
				{
					throw new BleException(1403, propertyName + " must be within the range 1-30.");
				}
				return;
			case 1:
			case 256:
				if (port > 32765 || (port & 1) == 0)
				{
					throw new BleException(1403, propertyName + " must be an odd number within the range 1-32765.");
				}
				return;
			}
			throw new BleException(1400, "Unsupported protocol.");
		}
	}
}
internal sealed class BluetoothAddress : BluetoothBase
{
	/// <summary>
	/// Parse and FromBytes fill only the low 48 bits.
	/// </summary>
	public ulong Address = 0uL;
	public Guid ServiceId = Guid.Empty;
	/// <summary>
	/// Defaults to uint.MaxValue until FromBytes reads it from bytes 26-29.
	/// </summary>
	public uint Port = uint.MaxValue;
	public System.Net.SocketAddress ToSocketAddress()
	{
		// Its private m_Buffer is then replaced by the ToBytes array, so every byte, the family
		// header included, comes from ToBytes.
		System.Net.SocketAddress socketAddress = new System.Net.SocketAddress((AddressFamily)32, 30);
		FieldInfo field = socketAddress.GetType().GetField("m_Buffer", BindingFlags.Instance | BindingFlags.NonPublic);
		if (field == null)
		{
			throw new BleException(508, "m_Buffer is null");
		}
		field.SetValue(socketAddress, ToBytes());
		return socketAddress;
    }
    public byte[] ToBytes()
	{
		// Layout: bytes 0-1 hold the family 32, low byte first; bytes 2-7 the address; bytes 8-9
		// zero; bytes 10-25 the service GUID; bytes 26-29 the port, low byte first.
		byte[] buffer = new byte[30];
		buffer[0] = 32;
		buffer[1] = 0;
		byte[] addressBytes = StringUtils.ToBigEndian((long)this.Address, 8);
		// ToBigEndian returns the address most significant byte first, so indexes 7..2 are reversed into
		// little-endian order. For 0x001122334455, buffer[2] is 0x55 and buffer[7] is 0x00.
		buffer[2] = addressBytes[7];
		buffer[3] = addressBytes[6];
		buffer[4] = addressBytes[5];
		buffer[5] = addressBytes[4];
		buffer[6] = addressBytes[3];
		buffer[7] = addressBytes[2];
		buffer[8] = 0;
		buffer[9] = 0;
		Array.Copy(this.ServiceId.ToByteArray(), 0, buffer, 10, 16);
		byte[] portBytes = StringUtils.ToBigEndian((int)this.Port);
		// Port 3 is written as 03 00 00 00 at indexes 26-29.
		buffer[26] = portBytes[3];
		buffer[27] = portBytes[2];
		buffer[28] = portBytes[1];
		buffer[29] = portBytes[0];
		return buffer;
	}
	public override string ToString()
	{
		// Prints the six low bytes from most significant down, so 0x001122334455 becomes
		// "00:11:22:33:44:55", the form Parse reads back.
		byte[] addressBytes = StringUtils.ToBigEndian((long)this.Address, 8);
		return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", new object[]
		{
			addressBytes[2],
			addressBytes[3],
			addressBytes[4],
			addressBytes[5],
			addressBytes[6],
			addressBytes[7]
		});
	}
	/// <summary>
	/// Matches six colon-separated, case-insensitive hex pairs, optionally after "(", and followed
	/// by ")" or the end of the text; the lookahead does not consume the ")".
	/// </summary>
	private static Regex addressPattern = new Regex("^\\(?(?:([0-9a-f]{2})\\:){5}([0-9a-f]{2})(?=\\)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	public static BluetoothAddress Unspecified = new BluetoothAddress();
	public BluetoothAddress()
	{
	}
	public static BluetoothAddress Parse(string text)
	{
		// Null or empty text returns null rather than Unspecified; other text that fails the
		// pattern throws BleException 504.
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		Match match = BluetoothAddress.addressPattern.Match(text);
		if (!match.Success)
		{
			throw new BleException(504, "The bluetooth address is invalid (00:00:00:00:00:00)");
		}
		BluetoothAddress address = new BluetoothAddress();
		// Group 1 repeats five times, so its Captures hold the first five pairs and group 2 holds
		// the last: for "00:11:22:33:44:55", 0x00 is shifted by 40 and 0x11 by 32, down to 0x55
		// unshifted, giving 0x001122334455.
		address.Address |= (ulong)((long)Convert.ToInt32(match.Groups[1].Captures[0].Value, 16) << 40);
		address.Address |= (ulong)((long)Convert.ToInt32(match.Groups[1].Captures[1].Value, 16) << 32);
		address.Address |= (ulong)((long)Convert.ToInt32(match.Groups[1].Captures[2].Value, 16) << 24);
		address.Address |= (ulong)((long)Convert.ToInt32(match.Groups[1].Captures[3].Value, 16) << 16);
		address.Address |= (ulong)((long)Convert.ToInt32(match.Groups[1].Captures[4].Value, 16) << 8);
		address.Address |= (ulong)((long)Convert.ToInt32(match.Groups[2].Captures[0].Value, 16));
		return address;
	}
	public static BluetoothAddress FromBytes(byte[] data)
	{
		// Null input or fewer than 30 bytes returns null; otherwise the bytes are read from the
		// positions ToBytes writes, so FromBytes(a.ToBytes()) restores Address, ServiceId and
		// Port.
		if (data == null || data.Length < 30)
		{
			return null;
		}
		BluetoothAddress address = new BluetoothAddress();
		address.Address = 0uL;
		address.Address |= (ulong)data[7] << 40;
		address.Address |= (ulong)data[6] << 32;
		address.Address |= (ulong)data[5] << 24;
		address.Address |= (ulong)data[4] << 16;
		address.Address |= (ulong)data[3] << 8;
		address.Address |= (ulong)data[2];
		address.ServiceId = new Guid(StringUtils.CopyRange(data, 10, 16));
		address.Port = 0u;
		address.Port |= (uint)data[29] << 24;
		address.Port |= (uint)data[28] << 16;
		address.Port |= (uint)data[27] << 8;
		address.Port |= (uint)data[26];
		return address;
	}
}
}
