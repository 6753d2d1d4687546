/*
 * Drives a TcpSocketConnection that has adopted one end of a connected loopback TCP pair, with the
 * test holding the other end as the device. Connect wires the context's events into a list and a
 * text buffer before calling Open, so the Connected event is recorded too. It then pumps DoEvents
 * until ReadyToSend has fired. PumpUntil is how every test waits for events, and it fails the test
 * after 500 rounds of DoEvents(10). xUnit builds a new instance for each test, so each test gets
 * its own context, event list and far socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using nsoftware.IPWorksBLE;
using nsoftware.IPWorksBLE.Async;
using Xunit;

// The Bluetooth link is stood in for by one end of a connected loopback socket pair.
public class ConnectionTests {
	readonly ConnectionContext context = new ConnectionContext();
	readonly List<string> events = new List<string>();
	readonly StringBuilder received = new StringBuilder();
	Socket far;

	TcpSocketConnection Connect() {
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Socket near = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		near.Connect(listener.LocalEndpoint);
		far = listener.AcceptSocket();
		listener.Stop();
		context.Connected += (code, text) => events.Add("connected " + code);
		context.Disconnected += (code, text) => events.Add("disconnected " + code);
		context.ReadyToSend += () => events.Add("ready");
		context.DataIn += data => received.Append(Encoding.ASCII.GetString(data));
		TcpSocketConnection connection = context.CreateConnection(near, null);
		connection.SetRemoteHost("00:11:22:33:44:55");
		connection.Open();
		PumpUntil(() => events.Contains("ready"));
		return connection;
	}

	void PumpUntil(Func<bool> done) {
		for (int tries = 0; !done() && tries < 500; tries++) context.DoEvents(10);
		Assert.True(done());
	}

	/// <summary>
	/// Reads exactly count bytes from the device end, looping because one Receive may return fewer
	/// bytes than asked.
	/// </summary>
	string FarReceive(int count) {
		byte[] buffer = new byte[count];
		int read = 0;
		while (read < count) read += far.Receive(buffer, read, count - read, SocketFlags.None);
		return Encoding.ASCII.GetString(buffer);
	}

	[Fact]
	public void AdoptedLinkSendsReceivesAndDisconnects() {
		TcpSocketConnection connection = Connect();
		Assert.Equal(new[] { "connected 0", "ready" }, events);
		Assert.True(connection.CanReceive());
		byte[] data = Encoding.ASCII.GetBytes("blocking;non-blocking");
		// Nine bytes from offset 0 go out with blocking on, then the twelve from offset 9 after
		// blocking is turned off; 9 + 12 gives the 21 BytesSent checked below.
		connection.SendData(data, 0, 9, 0, true);
		Assert.Equal("blocking;", FarReceive(9));
		connection.SetBlocking(false);
		connection.SendData(data, 9, 12, 0, false);
		Assert.Equal("non-blocking", FarReceive(12));
		Assert.False(connection.GetBlocking());
		connection.SetOutOfBandInline(true);
		Assert.True(connection.GetOutOfBandInline());
		Assert.Equal(21, context.BytesSent);
		far.Send(Encoding.ASCII.GetBytes("from the device"));
		PumpUntil(() => received.ToString() == "from the device");
		connection.Close();
		PumpUntil(() => events.Contains("disconnected 0"));
		// After Close, the far end reads 0 bytes, the sign of an orderly shutdown.
		Assert.Equal(0, far.Receive(new byte[4]));
		Assert.False(connection.CanReceive());
	}

	[Fact]
	public void SettingsRefuseChangesWhileConnected() {
		// A connection made with no socket refuses Open with 102. While it is unlinked, the port
		// and host setters still take any value, even text that is no address, and give it back as
		// set.
		TcpSocketConnection unlinked = context.CreateConnection(null, null);
		Assert.Equal(102, Assert.Throws<BleException>(() => unlinked.Open()).GetCode());
		unlinked.SetRemotePort(3);
		unlinked.SetRemoteHost("00:11:22:33:44:55");
		unlinked.SetRemoteHost("not an address");
		Assert.Equal("not an address", unlinked.GetRemoteHost());
		Assert.Equal(102, Assert.Throws<BleException>(() => unlinked.Open()).GetCode());
		TcpSocketConnection connection = Connect();
		Assert.Equal("00:11:22:33:44:55", connection.GetRemoteHost());
		// Once connected, every setter throws, each with its own code; the receive buffer size
		// gives code 0.
		Assert.Equal(1402, Assert.Throws<BleException>(() => connection.SetProtocol(1)).GetCode());
		Assert.Equal(1401, Assert.Throws<BleException>(() => connection.SetRemoteServiceClassId("x")).GetCode());
		Assert.Equal(101, Assert.Throws<BleException>(() => connection.SetRemoteHost("")).GetCode());
		Assert.Equal(1119, Assert.Throws<BleException>(() => connection.SetLocalHost("")).GetCode());
		Assert.Equal(100, Assert.Throws<BleException>(() => connection.SetRemotePort(1)).GetCode());
		Assert.Equal(106, Assert.Throws<BleException>(() => connection.SetLocalPort(1)).GetCode());
		Assert.Equal(0, Assert.Throws<BleException>(() => connection.SetRecvBufferSize(1024)).GetCode());
		connection.Close();
	}

	[Fact]
	public void SendAfterTheLinkClosedGives1117() {
		TcpSocketConnection connection = Connect();
		// Closing the device end is seen as a disconnect with code 0 once DoEvents is pumped, and
		// a send after that throws 1117.
		far.Close();
		PumpUntil(() => events.Contains("disconnected 0"));
		Assert.False(connection.CanReceive());
		byte[] data = Encoding.ASCII.GetBytes("late");
		Assert.Equal(1117, Assert.Throws<BleException>(() => connection.SendData(data, 0, 4, 0, true)).GetCode());
	}
}
