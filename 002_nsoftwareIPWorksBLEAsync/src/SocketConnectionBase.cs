using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace nsoftware.IPWorksBLE.Async {
	/// <summary>The settings a connection reads from its owner's runtime.</summary>
	internal interface IRuntimeConfig {
		/// <summary>The UI culture name; empty keeps the thread's own.</summary>
		string x();
		/// <summary>The culture name; empty keeps the thread's own.</summary>
		string t();
		/// <summary>The configured file path; empty when none.</summary>
		string w();
	}

	/// <summary>What a connection offers its owner.</summary>
	internal interface ISocketChannel {
		void Open();
		void Close();
		void SendData(byte[] buffer, int offset, int count, int mode, bool blocking);
		bool CanReceive();
	}

	/// <summary>
	/// The owner of connections: it creates them, receives their events and runs them on its own
	/// thread when it pumps (ya, eC). Its Sync object is the connections' lock, so a thread that
	/// pumps while holding that lock lets the connection's workers in.
	/// </summary>
	internal class ConnectionContext : IRuntimeConfig {
		internal readonly object Sync = new object();
		private readonly Queue<Action> pending = new Queue<Action>();
		/// <summary>The last error a connection reported; cleared when a connection starts.</summary>
		internal BleException yb;
		public string UICulture = "", Culture = "", FilePath = "";
		public long BytesSent;

		public event Action<byte[]> DataIn;
		public event Action<byte[]> DataOut;
		public event Action<int, string> Connected;
		public event Action<int, string> Disconnected;
		public event Action<int, string> Error;
		public event Action ReadyToSend;

		string IRuntimeConfig.x() { return UICulture; }
		string IRuntimeConfig.t() { return Culture; }
		string IRuntimeConfig.w() { return FilePath; }

		/// <summary>A connection over a socket; one that is already connected is adopted by Open.</summary>
		public TcpSocketConnection CreateConnection(Socket socket, object state) {
			return new TcpSocketConnection(this, socket, state);
		}

		/// <summary>Pumps waiting events, waiting a short while for one.</summary>
		public void ya() {
			eC(10);
		}

		/// <summary>Waits up to milliseconds for an event, then runs every waiting one.</summary>
		public void eC(int milliseconds) {
			Action[] events;
			lock (Sync) {
				if (pending.Count == 0) Monitor.Wait(Sync, milliseconds);
				events = pending.ToArray();
				pending.Clear();
			}
			foreach (Action raise in events) raise();
		}

		/// <summary>Counts bytes sent.</summary>
		internal void h(int count) {
			Interlocked.Add(ref BytesSent, count);
		}

		/// <summary>Data in: a copy of count bytes from offset. Kind 1 is data from the socket.</summary>
		internal void p(int kind, byte[] buffer, int offset, int count) {
			byte[] data = StringUtils.I(buffer, offset, count);
			Post(() => { if (DataIn != null) DataIn(data); });
		}

		internal void PostDataOut(byte[] data) { Post(() => { if (DataOut != null) DataOut(data); }); }
		internal void PostConnected(int code, string text) { Post(() => { if (Connected != null) Connected(code, text); }); }
		internal void PostDisconnected(int code, string text) { Post(() => { if (Disconnected != null) Disconnected(code, text); }); }
		internal void PostError(int code, string text) { Post(() => { if (Error != null) Error(code, text); }); }
		internal void PostReadyToSend() { Post(() => { if (ReadyToSend != null) ReadyToSend(); }); }

		private void Post(Action raise) {
			lock (Sync) {
				pending.Enqueue(raise);
				Monitor.PulseAll(Sync);
			}
		}
	}

	/// <summary>
	/// The state and helpers that a socket connection shares: the live socket baf, a socket handed
	/// in h, the lock ye, the receive buffers, the flags and the counters.
	/// </summary>
	internal abstract class SocketConnectionBase {
		/// <summary>A decoder layered over the link; its output is delivered without a socket read.</summary>
		internal interface IReceiveDecoder {
			bool Cv();
			int s(byte[] buffer, int offset, int count);
		}

		protected readonly ConnectionContext bae;
		protected readonly object ye;
		/// <summary>The owner's state for this connection.</summary>
		internal readonly object bad;
		protected Socket baf;
		protected Socket h;
		/// <summary>Receive buffer, its second buffer for a decoder, the write offset and bytes received.</summary>
		protected byte[] bak = new byte[65536], bbj = new byte[65536];
		protected int ban, bam;
		/// <summary>Sends that would block.</summary>
		protected int E;
		/// <summary>State: 0 idle, 1 connected, 2 closing without waiting for a send.</summary>
		protected int k;
		/// <summary>Receiving enabled, connection up, blocking setting, keep going after a failed receive, that failure.</summary>
		protected bool G, baj, bah = true, bar, bas;
		protected IReceiveDecoder bbi;
		/// <summary>Bytes sent by the current send, sending now, the sending thread, the pending error, writable.</summary>
		protected int bai;
		protected bool bao, bag;
		protected Thread bap;
		protected BleException baq;
		/// <summary>Time of the last send and bytes sent since connecting.</summary>
		protected long bbc, bba;

		protected SocketConnectionBase(ConnectionContext context, Socket socket, object state) {
			bae = context;
			ye = context.Sync;
			h = socket;
			bad = state;
		}

		protected abstract void Connect();
		protected abstract void Disconnect();
		public abstract void ContinueReceive();
		public abstract void SendData(byte[] buffer, int offset, int count, int mode, bool blocking);

		/// <summary>Starts the connection, as the owner does.</summary>
		public void Open() {
			lock (ye) Connect();
		}

		/// <summary>Closes the connection and reports the disconnect.</summary>
		public void Close() {
			lock (ye) {
				if (baf == null) return;
				Disconnect();
				Up(null);
			}
		}

		/// <summary>A socket that is there and connected.</summary>
		protected bool b() {
			return baf != null && baf.Connected;
		}

		/// <summary>The connection is up and can receive.</summary>
		protected bool a() {
			return baj && baf != null;
		}

		/// <summary>Free space in the receive buffer from the write offset.</summary>
		protected int M() {
			return bak.Length - ban;
		}

		/// <summary>An offset advanced by count, back to 0 at the buffer's end.</summary>
		protected int ee(int offset, int count) {
			return offset + count >= bak.Length ? 0 : offset + count;
		}

		/// <summary>The link is up: marks it connected and reports the connection and that it can send.</summary>
		protected void c() {
			baj = true;
			bam = 0;
			bba = 0;
			S(null);
			vv();
		}

		/// <summary>Goes on receiving.</summary>
		protected void vn() {
			ContinueReceive();
		}

		/// <summary>Reports that the connection can send again.</summary>
		protected void vv() {
			bae.PostReadyToSend();
		}

		/// <summary>Reports an error.</summary>
		protected void en(BleException error) {
			bae.yb = error;
			bae.PostError(error.I(), error.Message);
		}

		/// <summary>Reports the connect result: code 0, or the error that ended the attempt.</summary>
		protected void S(BleException error) {
			if (error == null) bae.PostConnected(0, "OK");
			else bae.PostConnected(error.I(), error.Message);
		}

		/// <summary>Reports a disconnect, with the error that caused it when there is one.</summary>
		protected void Up(BleException error) {
			if (error == null) bae.PostDisconnected(0, "OK");
			else bae.PostDisconnected(error.I(), error.Message);
		}

		/// <summary>Reports the bytes that a send took.</summary>
		protected void J(int count, byte[] data) {
			bae.PostDataOut(count == data.Length ? data : StringUtils.I(data, 0, count));
		}

		/// <summary>Applies the stored blocking setting to the socket before a send.</summary>
		protected void f() {
			if (baf != null && baf.Blocking != bah) baf.Blocking = bah;
		}

		/// <summary>Counts a send that would block.</summary>
		protected void N() {
			E++;
		}

		/// <summary>An abort or reset is the other end closing the link once it was up.</summary>
		protected bool UC() {
			return baj;
		}

		/// <summary>Closes a socket whose connect failed, without reporting.</summary>
		protected void t() {
			G = baj = false;
			k = 0;
			if (baf != null) {
				try { baf.Close(); } catch { }
				baf = null;
			}
		}

		/// <summary>
		/// Tears the link down after it closed or failed and reports the disconnect with the pending
		/// error. Unless graceful, it does not wait for a send in progress. remote says the other end
		/// closed it.
		/// </summary>
		protected void i(bool remote, bool graceful) {
			BleException error = baq;
			baq = null;
			if (!graceful) k = 2;
			Disconnect();
			if (error == null && remote) bae.PostDisconnected(0, "Remote end closed the connection.");
			else Up(error);
		}

		/// <summary>
		/// Delivers bytes received into bak at ban and goes on receiving. Zero bytes means the link
		/// closed, or failed when baq holds an error.
		/// </summary>
		protected void L(int received) {
			if (baf == null) return;
			if (received > 0) {
				bam += received;
				bae.p(1, bak, ban, received);
				ban = ee(ban, received);
				G = true;
				ContinueReceive();
				return;
			}
			i(baq == null, baq == null);
		}
	}
}
