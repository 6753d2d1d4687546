/*
 * Walks one input through each part of the library in turn. It formats a Bluetooth address and its
 * socket bytes, then encrypts and decrypts a string with Blowfish in CBC mode. It then sends and
 * receives over a connection that adopts one end of a local TCP pair, and prints the code and
 * message that a timed-out wait throws. For the reply, the loop keeps calling DoEvents until the
 * DataIn handler has stored the text in received.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.IPWorksBLE;
using nsoftware.IPWorksBLE.Async;

// Runs the library's jobs on input it makes and prints what comes back.
static class Program {
	static void Main() {
		BluetoothAddress address = BluetoothAddress.Parse("00:11:22:AA:BB:CC");
		address.Port = 5;
		Console.WriteLine("Address: " + address + ", socket address: " + BitConverter.ToString(address.ToBytes()));

		byte[] key = Encoding.ASCII.GetBytes("example key"), iv = new byte[8];
		byte[] plain = Encoding.ASCII.GetBytes("Blowfish round trip");
		// BlowfishBlockDecryptor is the encrypting side here and BlowfishModeTransform undoes it.
		// The 19-byte text gets 5 bytes of PKCS7 padding, so the cipher is 24 bytes, three 8-byte
		// blocks.
		byte[] cipher = new BlowfishBlockDecryptor(key, iv, CipherMode.CBC, PaddingMode.PKCS7, 8).TransformFinalBlock(plain, 0, plain.Length);
		byte[] back = new BlowfishModeTransform(key, iv, CipherMode.CBC, PaddingMode.PKCS7, 8).TransformFinalBlock(cipher, 0, cipher.Length);
		Console.WriteLine("Blowfish CBC: " + BitConverter.ToString(cipher) + " -> " + Encoding.ASCII.GetString(back));

		// The Bluetooth link is stood in for by a connected loopback socket pair.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Socket near = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		near.Connect(listener.LocalEndpoint);
		// Port 0 let the system pick a free port; stopping the listener after the accept still
		// leaves the accepted pair connected.
		Socket far = listener.AcceptSocket();
		listener.Stop();
		ConnectionContext context = new ConnectionContext();
		string received = null;
		context.Connected += (code, text) => Console.WriteLine("Connected: " + code + " " + text);
		context.DataIn += data => received = Encoding.ASCII.GetString(data);
		TcpSocketConnection connection = context.CreateConnection(near, null);
		connection.SetRemoteHost(address.ToString());
		connection.Open();
		byte[] hello = Encoding.ASCII.GetBytes("hello device");
		connection.SendData(hello, 0, hello.Length, 0, true);
		byte[] buffer = new byte[64];
		Console.WriteLine("Far end got: " + Encoding.ASCII.GetString(buffer, 0, far.Receive(buffer)));
		far.Send(Encoding.ASCII.GetBytes("hello owner"));
		// At most 200 calls of DoEvents(10); if no reply came by then, received is still null and
		// the next line prints nothing after the label.
		for (int tries = 0; received == null && tries < 200; tries++) context.DoEvents(10);
		Console.WriteLine("Owner got: " + received);
		connection.Close();
		far.Close();

		try {
			// The task never completes, so the wait ends by throwing an AggregateException whose
			// inner BleException carries the timeout code and text.
			new TaskCompletionSource<int>().Task.WaitForResultWithTimeout(1, new CancellationTokenSource(), () => Thread.Sleep(10));
		} catch (AggregateException e) {
			BleException timeout = (BleException)e.InnerException;
			Console.WriteLine("Wait: " + timeout.GetCode() + " " + timeout.Message);
		}
	}
}
