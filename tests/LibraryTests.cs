/*
 * Checks the library's helpers one at a time on inputs built inside each test. The areas are
 * Bluetooth address parsing and its socket byte layout, port and protocol checks, file and memory
 * streams, the text buffer, charset conversion, and waits that pump a callback until a task or
 * async operation ends or times out. QoS handles, error codes and Blowfish in each cipher mode are
 * checked too. Failures are matched by the code a BleException gives through GetCode, or by the
 * exact exception type. The Blowfish tests pair BlowfishBlockDecryptor as the encrypting transform
 * with BlowfishModeTransform as the decrypting one.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.IPWorksBLE;
using nsoftware.IPWorksBLE.Async;
using nsoftware.Sys.Internal.Public;
using Windows.Foundation;
using Xunit;

public class AddressAndSocketHelperTests {
	[Fact]
	public void AddressParsesPrintsAndRoundTripsThroughItsSocketBytes() {
		// Parse accepts surrounding parentheses and either letter case, and ToString gives upper
		// case with colons.
		BluetoothAddress address = BluetoothAddress.Parse("(0a:1B:22:33:44:55)");
		Assert.Equal(0x0A1B22334455UL, address.Address);
		Assert.Equal("0A:1B:22:33:44:55", address.ToString());
		address.Port = 7;
		address.ServiceId = Guid.NewGuid();
		byte[] bytes = address.ToBytes();
		// The socket bytes start with 32 and 0, then the six address bytes lowest first (0x55
		// first for ...44:55), then two zero bytes. The port sits as four little-endian bytes at
		// offset 26.
		Assert.Equal(new byte[] { 32, 0, 0x55, 0x44, 0x33, 0x22, 0x1B, 0x0A, 0, 0 }, new ArraySegment<byte>(bytes, 0, 10));
		Assert.Equal(new byte[] { 7, 0, 0, 0 }, new ArraySegment<byte>(bytes, 26, 4));
		BluetoothAddress back = BluetoothAddress.FromBytes(bytes);
		Assert.Equal(address.Address, back.Address);
		Assert.Equal(address.ServiceId, back.ServiceId);
		Assert.Equal(7u, back.Port);
		// A 29-byte buffer gives null, and dashes as separators throw 504.
		Assert.Null(BluetoothAddress.FromBytes(new byte[29]));
		Assert.Null(BluetoothAddress.Parse(""));
		Assert.Equal(504, Assert.Throws<BleException>(() => BluetoothAddress.Parse("00-11-22-33-44-55")).GetCode());
	}

	[Fact]
	public void SocketHelperChecksProtocolsAndPorts() {
		Assert.Equal(1400, Assert.Throws<BleException>(() => BluetoothSocketHelper.CreateSocket(1)).GetCode());
		// Protocol 0 passes the check; this runtime then refuses the Bluetooth address family itself.
		Assert.Throws<SocketException>(() => BluetoothSocketHelper.CreateSocket(0));
		// Traced cases: protocol 0 takes port 30 but refuses 31 with 1403, protocol 1 takes 31,
		// protocol 3 takes -1, and protocol 2 throws 1400. The third argument names the setting in
		// the message.
		BluetoothSocketHelper.ValidatePort(0, 30, "LocalPort");
		BluetoothSocketHelper.ValidatePort(1, 31, "LocalPort");
		BluetoothSocketHelper.ValidatePort(3, -1, "LocalPort");
		Assert.Equal(1403, Assert.Throws<BleException>(() => BluetoothSocketHelper.ValidatePort(0, 31, "LocalPort")).GetCode());
		Assert.Equal("RemotePort must be an odd number within the range 1-32765.",
			Assert.Throws<BleException>(() => BluetoothSocketHelper.ValidatePort(256, 30, "RemotePort")).Message);
		Assert.Equal(1400, Assert.Throws<BleException>(() => BluetoothSocketHelper.ValidatePort(2, 1, "LocalPort")).GetCode());
	}

	[Fact]
	public void SocketPathsEndInTheirOwnErrorsOnThisRuntime() {
		// Null sockets give 508 from Bind and Accept. On an IPv4 socket, port 31 fails the port
		// check with 1403, while port 3 passes it and the socket step then gives 508.
		Assert.Equal(508, Assert.Throws<BleException>(() => BluetoothSocketHelper.Bind(null, new BluetoothAddress(), 0)).GetCode());
		Assert.Equal(508, Assert.Throws<BleException>(() => BluetoothSocketHelper.Accept(null)).GetCode());
		using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
			BluetoothAddress address = BluetoothAddress.Parse("00:11:22:33:44:55");
			address.Port = 31;
			Assert.Equal(1403, Assert.Throws<BleException>(() => BluetoothSocketHelper.Bind(socket, address, 0)).GetCode());
			address.Port = 3;
			Assert.Equal(508, Assert.Throws<BleException>(() => BluetoothSocketHelper.Bind(socket, address, 0)).GetCode());
			Assert.Equal(508, Assert.Throws<BleException>(() => BluetoothSocketHelper.Connect(socket, address)).GetCode());
		}
	}
}

public class StreamAndTextTests {
	[Fact]
	public void FileIsWrittenAppendedAndReadBack() {
		string path = Path.GetTempFileName();
		byte[] first = Encoding.ASCII.GetBytes("first "), second = Encoding.ASCII.GetBytes("second");
		// The first writer starts the file and the second, opened with true, appends. Each
		// baseStream is closed before the file is opened again.
		FileWriteStream writer = new FileWriteStream(path);
		writer.baseStream.Write(first, 0, first.Length);
		writer.baseStream.Close();
		writer = new FileWriteStream(path, true);
		writer.baseStream.Write(second, 0, second.Length);
		writer.baseStream.Close();
		FileBackedStream reader = new FileBackedStream(new FileInfo(path));
		Assert.Equal("first second", Encoding.ASCII.GetString(reader.ReadAll()));
		reader.baseStream.Close();
		File.Delete(path);
		// Once the file is deleted, reading it throws FileNotFoundException. Writing into folders
		// that do not exist must throw exactly IOException, since Assert.Throws does not accept
		// derived types.
		Assert.Throws<FileNotFoundException>(() => new FileBackedStream(path));
		Assert.Throws<IOException>(() => new FileWriteStream(Path.Combine(path, "missing", "file")));
	}

	[Fact]
	public void MemoryStreamsHoldTheirBytes() {
		// A slice at offset 1 with length 2 over {1,2,3,4} reads {2,3}. Reset empties the buffer,
		// so only the byte written afterwards remains.
		ByteArrayStream slice = new ByteArrayStream(new byte[] { 1, 2, 3, 4 }, 1, 2);
		Assert.Equal(new byte[] { 2, 3 }, slice.ReadAll());
		StreamBuffer buffer = new StreamBuffer();
		buffer.baseStream.Write(new byte[] { 9, 8, 7 }, 0, 3);
		Assert.Equal(3, buffer.GetLength());
		Assert.Equal(new byte[] { 9, 8, 7 }, buffer.ToArray());
		buffer.Reset();
		buffer.baseStream.WriteByte(5);
		Assert.Equal(new byte[] { 5 }, buffer.ToArray());
	}

	[Fact]
	public void TextBufferBehavesAsDocumented() {
		TextBuffer text = new TextBuffer("ab");
		// Append of a byte writes its number as text (65, not A), the UTF-8 bytes are decoded into
		// dé, and InsertAt with null puts the word null at the front.
		text.Append((byte)65).Append('c').Append(Encoding.UTF8.GetBytes("dé")).InsertAt(0, null);
		Assert.Equal("nullab65cdé", text.GetText());
		// Remove(2, 5) takes its second number as an end index: it drops indices 2 to 4 (lla) from
		// nullab65cdé, leaving nub65cdé.
		text.Remove(2, 5);
		Assert.Equal("nub65cdé", text.GetText());
		text.SetCharAt(0, 'N');
		// Truncate(3) keeps the first three characters, Nub, whose bytes are 78, 117 and 98.
		text.Truncate(3);
		Assert.Equal("Nub", text.GetText());
		Assert.Equal(new byte[] { 78, 117, 98 }, text.ToBytes());
		Assert.Equal(2, text.IndexOf("b"));
		// Unlike InsertAt, Append of a null object throws NullReferenceException.
		Assert.Throws<NullReferenceException>(() => text.Append((object)null));
	}

	[Fact]
	public void ByteConverterUsesTheCharset() {
		// é is one byte in ISO-8859-1 and two in UTF-8, so the charset name decides the output.
		Assert.Equal(new byte[] { 0xE9 }, ByteConverter.Encode("é", "iso-8859-1"));
		Assert.Equal(new byte[] { 0xC3, 0xA9 }, ByteConverter.Encode("é", "utf-8"));
		Assert.Equal("é", ByteConverter.Decode(new byte[] { 0xE9 }, "iso-8859-1"));
	}

	[Fact]
	public void TransformingEnumeratorConvertsEachReadAndPassesNulls() {
		int calls = 0;
		// The first item is read twice through Current and the null item once. Across these reads
		// the transform runs twice in all, and the null comes out as null.
		TransformingEnumerator items = new TransformingEnumerator(new ArrayList { 1, null }.GetEnumerator(), item => { calls++; return (int)item * 10; });
		Assert.True(items.MoveNext());
		Assert.Equal(10, items.Current);
		Assert.Equal(10, items.Current);
		Assert.True(items.MoveNext());
		Assert.Null(items.Current);
		Assert.False(items.MoveNext());
		Assert.Equal(2, calls);
	}
}

public class WaitQosAndErrorTests {
	/// <summary>
	/// An IAsyncOperation&lt;int&gt; whose result is always 42. A one-shot timer completes it after
	/// the given milliseconds, Cancel ends it as Canceled, and the lock lets only the first ending
	/// set Status, which starts at Started, the enum's zero value. A handler assigned after the end
	/// is called at once, so a late subscriber still sees the outcome.
	/// </summary>
	sealed class DelayedOperation : IAsyncOperation<int> {
		private readonly Timer timer;
		private AsyncOperationCompletedHandler<int> completed;
		public AsyncStatus Status { get; private set; }
		public Exception ErrorCode { get { return null; } }
		public DelayedOperation(int milliseconds) { timer = new Timer(_ => Finish(AsyncStatus.Completed), null, milliseconds, Timeout.Infinite); }
		public AsyncOperationCompletedHandler<int> Completed {
			get { return completed; }
			set { completed = value; if (Status != AsyncStatus.Started) value(this, Status); }
		}
		public int GetResults() { return 42; }
		public void Cancel() { Finish(AsyncStatus.Canceled); }
		private void Finish(AsyncStatus status) {
			lock (timer) { if (Status != AsyncStatus.Started) return; Status = status; }
			if (completed != null) completed(this, status);
		}
	}

	[Fact]
	public void WaitsCompleteTimeOutAndFollowAsyncOperations() {
		int pumps = 0;
		Task<int> done = Task.Delay(50).ContinueWith(_ => 7);
		// WaitForResult calls the pump until the task ends, so a 50 ms task gives at least one
		// pump.
		Assert.Equal(7, done.WaitForResult(() => { pumps++; Thread.Sleep(1); }));
		Assert.True(pumps > 0);
		Assert.Equal(7, Task.Delay(50).ContinueWith(_ => 7).WaitForResultWithTimeout(5, new CancellationTokenSource(), () => Thread.Sleep(1)));
		CancellationTokenSource cts = new CancellationTokenSource();
		// A task that never ends times out. The AggregateException holds a BleException with code
		// 201, and the token source passed in is left cancelled.
		AggregateException timeout = Assert.Throws<AggregateException>(() => new TaskCompletionSource<int>().Task.WaitForResultWithTimeout(1, cts, () => Thread.Sleep(1)));
		Assert.Equal(201, ((BleException)timeout.InnerException).GetCode());
		Assert.True(cts.IsCancellationRequested);
		Assert.Equal(42, new DelayedOperation(50).WaitForAsyncOperation(5, new CancellationTokenSource(), () => Thread.Sleep(1)));
		DelayedOperation slow = new DelayedOperation(60000);
		// A 60-second operation outlasts the wait, which throws and leaves the operation Canceled.
		// Only Cancel sets that status, so the wait calls it on timeout.
		Assert.Throws<AggregateException>(() => slow.WaitForAsyncOperation(1, new CancellationTokenSource(), () => Thread.Sleep(1)));
		Assert.Equal(AsyncStatus.Canceled, slow.Status);
	}

	[Fact]
	public void QosHandleIsTakenAndReleased() {
		IntPtr handle = IntPtr.Zero;
		int flowId = 0;
		// With 0 as the fourth argument no handle is taken; with 1 and 46, a handle and a nonzero
		// flow id come back.
		QosController.UpdateQos(null, null, ref handle, 0, ref flowId, 0);
		Assert.Equal(IntPtr.Zero, handle);
		QosController.UpdateQos(null, null, ref handle, 1, ref flowId, 46);
		Assert.NotEqual(IntPtr.Zero, handle);
		Assert.NotEqual(0, flowId);
		IntPtr taken = handle;
		QosController.ReleaseQosHandle(ref handle);
		Assert.Equal(IntPtr.Zero, handle);
		// After the release, the variable is zero, and QOSCloseHandle on the old value returns
		// false.
		Assert.False(NSSystem.QOSCloseHandle(taken));
	}

	[Fact]
	public void CountedNameEntryPassesCodeAndMessage() {
		// CountedNameEntry is assignable to BleException and passes its code and message through
		// unchanged.
		BleException error = new CountedNameEntry(1117, "Action impossible while not connected.");
		Assert.Equal(1117, error.GetCode());
		Assert.Equal("Action impossible while not connected.", error.Message);
	}
}

public class BlowfishTests {
	static byte[] Hex(string text) {
		// Each pair of hex digits becomes one byte; with an odd length, the halving drops the last
		// digit.
		byte[] data = new byte[text.Length / 2];
		for (int index = 0; index < data.Length; index++) data[index] = Convert.ToByte(text.Substring(index * 2, 2), 16);
		return data;
	}

	[Theory]
	[InlineData("0000000000000000", "0000000000000000", "4EF997456198DD78")]
	[InlineData("FFFFFFFFFFFFFFFF", "FFFFFFFFFFFFFFFF", "51866FD5B85ECB8A")]
	[InlineData("3000000000000000", "1000000000000001", "7D856F9A613063F2")]
	[InlineData("0123456789ABCDEF", "1111111111111111", "61F9C3802281B096")]
	[InlineData("FEDCBA9876543210", "0123456789ABCDEF", "0ACEAB0FC6A0A28D")]
	public void BlockFunctionMatchesPublishedVectors(string key, string plain, string cipher) {
		// One 8-byte block in ECB with no padding, so only the key schedule and the block function
		// decide the output. BlowfishModeTransform must turn it back.
		BlowfishBlockDecryptor encryptor = new BlowfishBlockDecryptor(Hex(key), null, CipherMode.ECB, PaddingMode.None, 64);
		Assert.Equal(Hex(cipher), encryptor.TransformFinalBlock(Hex(plain), 0, 8));
		BlowfishModeTransform decryptor = new BlowfishModeTransform(Hex(key), null, CipherMode.ECB, PaddingMode.None, 64);
		Assert.Equal(Hex(plain), decryptor.TransformFinalBlock(Hex(cipher), 0, 8));
	}

	[Fact]
	public void ChainedModesMatchPublishedAndReferenceOutput() {
		byte[] key = Hex("0123456789ABCDEFF0E1D2C3B4A59687"), iv = Hex("FEDCBA9876543210");
		byte[] plain = Hex("37363534333231204E6F77206973207468652074696D6520666F722000000000");
		// CBC over four 8-byte blocks with a 16-byte key and no padding.
		Assert.Equal(Hex("6B77B4D63006DEE605B156E27403979358DEB9E7154616D959F1652BD5FF92CC"),
			new BlowfishBlockDecryptor(key, iv, CipherMode.CBC, PaddingMode.None, 64).TransformFinalBlock(plain, 0, 32));
		byte[] text = Encoding.ASCII.GetBytes("Blowfish round t"), reference = Encoding.ASCII.GetBytes("example key");
		// With 64 feedback, CFB and OFB agree on the first 8 bytes, E12DE215B6C39C13, since both
		// XOR the first block with the encrypted IV. They part from the second block on, where CFB
		// feeds back ciphertext and OFB feeds back its keystream.
		Assert.Equal(Hex("E12DE215B6C39C13F2EC71BC607D1010"),
			new BlowfishBlockDecryptor(reference, Hex("0001020304050607"), CipherMode.CFB, PaddingMode.None, 64).TransformFinalBlock(text, 0, 16));
		Assert.Equal(Hex("E12DE215B6C39C13A346BBCDD3014DC8"),
			new BlowfishBlockDecryptor(reference, Hex("0001020304050607"), CipherMode.OFB, PaddingMode.None, 64).TransformFinalBlock(text, 0, 16));
	}

	[Theory]
	[InlineData(CipherMode.ECB, PaddingMode.PKCS7, 64)]
	[InlineData(CipherMode.CBC, PaddingMode.ANSIX923, 64)]
	[InlineData(CipherMode.CBC, PaddingMode.ISO10126, 64)]
	[InlineData(CipherMode.CFB, PaddingMode.PKCS7, 8)]
	[InlineData(CipherMode.OFB, PaddingMode.Zeros, 64)]
	public void EachModeRoundTripsThroughCryptoStreams(CipherMode mode, PaddingMode padding, int feedback) {
		byte[] key = Encoding.ASCII.GetBytes("a Blowfish key"), iv = Hex("0102030405060708");
		byte[] plain = Encoding.ASCII.GetBytes("Twenty-three bytes long");
		MemoryStream encrypted = new MemoryStream();
		using (CryptoStream stream = new CryptoStream(encrypted, new BlowfishBlockDecryptor(key, iv, mode, padding, feedback), CryptoStreamMode.Write))
			stream.Write(plain, 0, plain.Length);
		byte[] cipher = encrypted.ToArray();
		// Every row is asserted to give 24 bytes, three 8-byte blocks, for the 23-byte text.
		Assert.Equal(24, cipher.Length);
		MemoryStream decrypted = new MemoryStream();
		using (CryptoStream stream = new CryptoStream(decrypted, new BlowfishModeTransform(key, iv, mode, padding, feedback), CryptoStreamMode.Write))
			stream.Write(cipher, 0, cipher.Length);
		byte[] back = decrypted.ToArray();
		// Zeros padding is not removed on decryption, so the 24th byte comes back as 0 and only
		// the first 23 bytes are compared.
		if (padding == PaddingMode.Zeros) Assert.Equal(0, back[23]);
		Assert.Equal(plain, new ArraySegment<byte>(back, 0, plain.Length));
	}

	[Fact]
	public void BadFinalBlocksGiveThePaddingErrors() {
		byte[] key = Encoding.ASCII.GetBytes("key");
		// Twelve bytes are not whole blocks for decryption, and five bytes with no padding cannot
		// be encrypted. Eight zero bytes, once decrypted, end in 0, which no PKCS7 pad uses (pad
		// bytes run 1 to 8), so the standard padding message comes back.
		Assert.Throws<CryptographicException>(() => new BlowfishModeTransform(key, null, CipherMode.CBC, PaddingMode.PKCS7, 64).TransformFinalBlock(new byte[12], 0, 12));
		Assert.Throws<CryptographicException>(() => new BlowfishBlockDecryptor(key, null, CipherMode.ECB, PaddingMode.None, 64).TransformFinalBlock(new byte[5], 0, 5));
		byte[] cipher = new BlowfishBlockDecryptor(key, null, CipherMode.ECB, PaddingMode.None, 64).TransformFinalBlock(new byte[8], 0, 8);
		Assert.Equal("Padding is invalid and cannot be removed.",
			Assert.Throws<CryptographicException>(() => new BlowfishModeTransform(key, null, CipherMode.ECB, PaddingMode.PKCS7, 64).TransformFinalBlock(cipher, 0, 8)).Message);
	}
}
