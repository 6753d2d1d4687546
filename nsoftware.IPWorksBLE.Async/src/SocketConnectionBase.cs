using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace nsoftware.IPWorksBLE.Async {
	/// <summary>The settings a connection reads from its owner's runtime.</summary>
	internal interface IRuntimeConfig {
		/// <summary>The UI culture name; empty keeps the thread's own.</summary>
		string GetUICulture();
		/// <summary>The culture name; empty keeps the thread's own.</summary>
		string GetCulture();
		/// <summary>The configured file path; empty when none.</summary>
		string GetFilePath();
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
	/// thread when it pumps (DoEvents). Its Sync object is the connections' lock, so a thread that
	/// pumps while holding that lock lets the connection's workers in.
	/// </summary>
	internal class ConnectionContext : IRuntimeConfig {
		internal readonly object Sync = new object();
		private readonly Queue<Action> pending = new Queue<Action>();
		/// <summary>The last error a connection reported; cleared when a connection starts.</summary>
		internal BleException LastError;
		public string UICulture = "", Culture = "", FilePath = "";
		public long BytesSent;

		public event Action<byte[]> DataIn;
		public event Action<byte[]> DataOut;
		public event Action<int, string> Connected;
		public event Action<int, string> Disconnected;
		public event Action<int, string> Error;
		public event Action ReadyToSend;

		string IRuntimeConfig.GetUICulture() { return UICulture; }
		string IRuntimeConfig.GetCulture() { return Culture; }
		string IRuntimeConfig.GetFilePath() { return FilePath; }

		/// <summary>A connection over a socket; one that is already connected is adopted by Open.</summary>
		public TcpSocketConnection CreateConnection(Socket socket, object state) {
			return new TcpSocketConnection(this, socket, state);
		}

		/// <summary>Pumps waiting events, waiting a short while for one.</summary>
		public void DoEvents() {
			DoEvents(10);
		}

		/// <summary>Waits up to milliseconds for an event, then runs every waiting one.</summary>
		public void DoEvents(int milliseconds) {
			Action[] events;
			lock (Sync) {
				if (pending.Count == 0) Monitor.Wait(Sync, milliseconds);
				events = pending.ToArray();
				pending.Clear();
			}
			foreach (Action raise in events) raise();
		}

		/// <summary>Counts bytes sent.</summary>
		internal void CountBytesSent(int count) {
			Interlocked.Add(ref BytesSent, count);
		}

		/// <summary>Data in: a copy of count bytes from offset. Kind 1 is data from the socket.</summary>
		internal void PostDataIn(int kind, byte[] buffer, int offset, int count) {
			byte[] data = StringUtils.CopyRange(buffer, offset, count);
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
	/// The state and helpers that a socket connection shares: the live socket activeSocket, a socket handed
	/// in adoptedSocket, the lock syncRoot, the receive buffers, the flags and the counters.
	/// </summary>
	internal abstract class SocketConnectionBase {
		/// <summary>A decoder layered over the link; its output is delivered without a socket read.</summary>
		internal interface IReceiveDecoder {
			bool HasOutput();
			int ReadOutput(byte[] buffer, int offset, int count);
		}

		protected readonly ConnectionContext context;
		protected readonly object syncRoot;
		/// <summary>The owner's state for this connection.</summary>
		internal readonly object ownerState;
		protected Socket activeSocket;
		protected Socket adoptedSocket;
		/// <summary>Receive buffer, its second buffer for a decoder, the write offset and bytes received.</summary>
		protected byte[] receiveBuffer = new byte[65536], decoderBuffer = new byte[65536];
		protected int receiveOffset, bytesReceived;
		/// <summary>Sends that would block.</summary>
		protected int wouldBlockCount;
		/// <summary>State: 0 idle, 1 connected, 2 closing without waiting for a send.</summary>
		protected int linkState;
		/// <summary>Receiving enabled, connection up, blocking setting, keep going after a failed receive, that failure.</summary>
		protected bool receiveEnabled, linkUp, blockingMode = true, keepReceivingOnError, receiveFailed;
		protected IReceiveDecoder decoder;
		/// <summary>Bytes sent by the current send, sending now, the sending thread, the pending error, writable.</summary>
		protected int currentSendCount;
		protected bool sending, writable;
		protected Thread sendingThread;
		protected BleException pendingError;
		/// <summary>Time of the last send and bytes sent since connecting.</summary>
		protected long lastSendTime, bytesSentSinceConnect;

		protected SocketConnectionBase(ConnectionContext context, Socket socket, object state) {
			this.context = context;
			syncRoot = context.Sync;
			adoptedSocket = socket;
			ownerState = state;
		}

		protected abstract void Connect();
		protected abstract void Disconnect();
		public abstract void ContinueReceive();
		public abstract void SendData(byte[] buffer, int offset, int count, int mode, bool blocking);

		/// <summary>Starts the connection, as the owner does.</summary>
		public void Open() {
			lock (syncRoot) Connect();
		}

		/// <summary>Closes the connection and reports the disconnect.</summary>
		public void Close() {
			lock (syncRoot) {
				if (activeSocket == null) return;
				Disconnect();
				ReportDisconnected(null);
			}
		}

		/// <summary>A socket that is there and connected.</summary>
		protected bool IsSocketConnected() {
			return activeSocket != null && activeSocket.Connected;
		}

		/// <summary>The connection is up and can receive.</summary>
		protected bool IsLinkUp() {
			return linkUp && activeSocket != null;
		}

		/// <summary>Free space in the receive buffer from the write offset.</summary>
		protected int FreeReceiveSpace() {
			return receiveBuffer.Length - receiveOffset;
		}

		/// <summary>An offset advanced by count, back to 0 at the buffer's end.</summary>
		protected int AdvanceOffset(int offset, int count) {
			return offset + count >= receiveBuffer.Length ? 0 : offset + count;
		}

		/// <summary>The link is up: marks it connected and reports the connection and that it can send.</summary>
		protected void OnLinkUp() {
			linkUp = true;
			bytesReceived = 0;
			bytesSentSinceConnect = 0;
			ReportConnected(null);
			ReportReadyToSend();
		}

		/// <summary>Goes on receiving.</summary>
		protected void ReceiveMore() {
			ContinueReceive();
		}

		/// <summary>Reports that the connection can send again.</summary>
		protected void ReportReadyToSend() {
			context.PostReadyToSend();
		}

		/// <summary>Reports an error.</summary>
		protected void ReportError(BleException error) {
			context.LastError = error;
			context.PostError(error.GetCode(), error.Message);
		}

		/// <summary>Reports the connect result: code 0, or the error that ended the attempt.</summary>
		protected void ReportConnected(BleException error) {
			if (error == null) context.PostConnected(0, "OK");
			else context.PostConnected(error.GetCode(), error.Message);
		}

		/// <summary>Reports a disconnect, with the error that caused it when there is one.</summary>
		protected void ReportDisconnected(BleException error) {
			if (error == null) context.PostDisconnected(0, "OK");
			else context.PostDisconnected(error.GetCode(), error.Message);
		}

		/// <summary>Reports the bytes that a send took.</summary>
		protected void ReportDataOut(int count, byte[] data) {
			context.PostDataOut(count == data.Length ? data : StringUtils.CopyRange(data, 0, count));
		}

		/// <summary>Applies the stored blocking setting to the socket before a send.</summary>
		protected void ApplyBlocking() {
			if (activeSocket != null && activeSocket.Blocking != blockingMode) activeSocket.Blocking = blockingMode;
		}

		/// <summary>Counts a send that would block.</summary>
		protected void CountWouldBlock() {
			wouldBlockCount++;
		}

		/// <summary>An abort or reset is the other end closing the link once it was up.</summary>
		protected bool ResetMeansRemoteClose() {
			return linkUp;
		}

		/// <summary>Closes a socket whose connect failed, without reporting.</summary>
		protected void CloseFailedSocket() {
			receiveEnabled = linkUp = false;
			linkState = 0;
			if (activeSocket != null) {
				try { activeSocket.Close(); } catch { }
				activeSocket = null;
			}
		}

		/// <summary>
		/// Tears the link down after it closed or failed and reports the disconnect with the pending
		/// error. Unless graceful, it does not wait for a send in progress. remote says the other end
		/// closed it.
		/// </summary>
		protected void TearDown(bool remote, bool graceful) {
			BleException error = pendingError;
			pendingError = null;
			if (!graceful) linkState = 2;
			Disconnect();
			if (error == null && remote) context.PostDisconnected(0, "Remote end closed the connection.");
			else ReportDisconnected(error);
		}

		/// <summary>
		/// Delivers bytes received into receiveBuffer at receiveOffset and goes on receiving. Zero bytes means the link
		/// closed, or failed when pendingError holds an error.
		/// </summary>
		protected void OnReceived(int received) {
			if (activeSocket == null) return;
			if (received > 0) {
				bytesReceived += received;
				context.PostDataIn(1, receiveBuffer, receiveOffset, received);
				receiveOffset = AdvanceOffset(receiveOffset, received);
				receiveEnabled = true;
				ContinueReceive();
				return;
			}
			TearDown(pendingError == null, pendingError == null);
		}
	}
}
