using System;

namespace nsoftware.IPWorksBLE.Async {
#pragma warning disable 1591

/// <summary>
///   Provides TCP services.
/// </summary>
internal sealed class TcpSocketConnection : SocketConnectionBase, ISocketChannel {
/// <summary>
/// These RFCOMM-level option numbers are sent to the socket as they are; the setters below map
/// ReuseAddress, TimeToLive, ReceiveTimeout and SendTimeout onto them.
/// </summary>
private const System.Net.Sockets.SocketOptionLevel RfcommLevel = (System.Net.Sockets.SocketOptionLevel)3;
private const System.Net.Sockets.SocketOptionName AuthenticateOption = unchecked((System.Net.Sockets.SocketOptionName)0x80000001);
private const System.Net.Sockets.SocketOptionName MtuOption = unchecked((System.Net.Sockets.SocketOptionName)0x80000007);
private const System.Net.Sockets.SocketOptionName MtuMaxOption = unchecked((System.Net.Sockets.SocketOptionName)0x80000008);
private const System.Net.Sockets.SocketOptionName MtuMinOption = unchecked((System.Net.Sockets.SocketOptionName)0x8000000A);
// public interiors
public int writePollTimeout = 1000;
/// <summary>
/// Values of zero or below select the default wait in the blocking send loop.
/// </summary>
public int sendPumpTimeout = -1;
// private instance variables
private BluetoothAddress remoteAddress = null;
private BluetoothAddress localAddress = null;
private int protocol = 0;
private bool reuseAddress = false;
private bool acceptConnections = false;
private int timeToLive = 0;
private int receiveTimeout = 0;
private int sendTimeout = 0;
private string remoteServiceClassId;
private string remoteHost = "";
private int remotePort = 0;
private bool useIPv6 = false;
private int ipVersion = 0;
private string localHost = "";
private int localPort = 0;
/// <summary>
/// The defaults depend on the operating system's major version: below 6 both buffers use 65536
/// bytes; otherwise receive uses 1 MiB and send uses 256 KiB.
/// </summary>
private int recvBufferSize = Environment.OSVersion.Version.Major < 6 ? 65536 : 1024 * 1024;
private int sendBufferSize = Environment.OSVersion.Version.Major < 6 ? 65536 : 1024 * 256;
private bool lingerEnabled = true;
private int lingerTime = 0;
private bool debug = false;
private bool keepAlive = false;
private int keepAliveTime = 0;
private int keepAliveInterval = 0;
private bool connectPending = false;
// private delegates
System.AsyncCallback receiveCallback = null;
// private thread procs
private System.Threading.WaitCallback pollWritableCallback;
private System.Threading.WaitCallback connectCallback;

internal TcpSocketConnection(ConnectionContext context, System.Net.Sockets.Socket socket, object state) : base(context, socket, state) {
receiveCallback = new System.AsyncCallback(OnReceiveCompleted);
pollWritableCallback = new System.Threading.WaitCallback(PollWritable);
connectCallback = new System.Threading.WaitCallback(ConnectWorker);
}
public int GetProtocol() {
return protocol;
}
public void SetProtocol(int value) {
if(activeSocket != null) {
throw new BleException(1402, "Cannot change the Protocol at this time. A connection is in progress.");
}
protocol = value;
}

public string GetRemoteServiceClassId() {
return remoteServiceClassId;
}
public void SetRemoteServiceClassId(string value) {
if(activeSocket != null) {
throw new BleException(1401, "Cannot change the RemoteServiceClassId at this time. A connection is in progress.");
}
remoteServiceClassId = value;
}
public string GetRemoteHost() {
lock (syncRoot) {
if(remoteAddress != null) return remoteAddress.ToString();
return remoteHost;
}
}
public void SetRemoteHost(string value) {
lock (syncRoot) {
if (activeSocket != null) {
throw new BleException(101, "Cannot change the RemoteHost at this time. A connection is in progress.");
}
if(value == null) value = "";
remoteHost = value;
try {
remoteAddress = BluetoothAddress.Parse(remoteHost);
}catch(System.Exception) {
remoteAddress = null;
}
}
}
public int GetRemotePort() {
return remotePort;
}
public string GetLocalHost() {
BluetoothAddress address;
lock (syncRoot) {
if(activeSocket != null) {
try { address = BluetoothSocketHelper.GetSockName(activeSocket); if(address != null) return address.ToString(); }catch{}
}
if(localAddress != null) return localAddress.ToString();
return localHost;
}
}
public void SetLocalHost(string value) {
lock (syncRoot) {
if(activeSocket != null) {
throw new BleException(1119, "Cannot change the LocalHost at this time. A connection is in progress.");
}
if(value == null) value = "";
localHost = value;
try {
localAddress = BluetoothAddress.Parse(localHost);
}catch(System.Exception) {
}
}
}
public int GetLocalPort() {
BluetoothAddress address;
lock (syncRoot) {
if(activeSocket != null) {
try { address = BluetoothSocketHelper.GetSockName(activeSocket); if(address != null) return (int)address.Port; }catch{}
}
return localPort;
}
}
public bool GetReuseAddress() {
lock (syncRoot) {
return reuseAddress;
}
}
public void SetReuseAddress(bool value) {
lock (syncRoot) {
// Values are only pushed to a live socket when true; clearing a flag only changes the stored
// value.
if(value && activeSocket != null) {
try { activeSocket.SetSocketOption(RfcommLevel, AuthenticateOption, value); }catch{}
}
reuseAddress = value;
}
}
public bool GetAcceptConnections() {
lock (syncRoot) {
return acceptConnections;
}
}
public void SetAcceptConnections(bool value) {
lock (syncRoot) {
if(value && activeSocket != null) {
try { activeSocket.SetSocketOption(RfcommLevel, System.Net.Sockets.SocketOptionName.AcceptConnection, value); }catch{}
}
acceptConnections = value;
}
}
public int GetTimeToLive() {
lock (syncRoot) {
if(activeSocket != null) return (int)activeSocket.GetSocketOption(RfcommLevel, MtuOption);
}
return timeToLive;
}
public void SetTimeToLive(int value) {
lock (syncRoot) {
if(value > 0 && activeSocket != null) {
try { activeSocket.SetSocketOption(RfcommLevel, MtuOption, value); }catch{}
}
timeToLive = value;
}
}
public int GetReceiveTimeout() {
lock (syncRoot) {
return receiveTimeout;
}
}
public void SetReceiveTimeout(int value) {
lock (syncRoot) {
if(value > 0 && activeSocket != null) {
try { activeSocket.SetSocketOption(RfcommLevel, MtuMaxOption, value); }catch{}
}
receiveTimeout = value;
}
}
public int GetSendTimeout() {
lock (syncRoot) {
return sendTimeout;
}
}
public void SetSendTimeout(int value) {
lock (syncRoot) {
if(value > 0 && activeSocket != null) {
try { activeSocket.SetSocketOption(RfcommLevel, MtuMinOption, value); }catch{}
}
sendTimeout = value;
}
}
public void SetRemotePort(int value) {
lock (syncRoot) {
if (activeSocket == null) {
remotePort = value;
}else {
throw new BleException(100, "Cannot change the RemotePort at this time. A connection is in progress.");
}
}
}
public void SetLocalPort(int value) {
lock (syncRoot) {
if(activeSocket != null) {
throw new BleException(106, "Cannot change the LocalPort at this time. A connection is in progress.");
}
localPort = value;
}
}
public void SetUseIPv6(bool value) {
useIPv6 = value;
ipVersion = value?1:0;
}
public bool IsIPv6() {
return useIPv6;
}
/// <summary>
/// 0 clears useIPv6; 1 and 2 both set it.
/// </summary>
public void SetIPVersion(int value) {
if (!(value == 0 || value == 1 || value == 2)) throw new System.Exception("Invalid IPVersion value.");
ipVersion = value;
useIPv6 = (value==1 || value==2);
}
public int GetIPVersion() {
return ipVersion;
}
public int GetRecvBufferLength() {
lock (syncRoot) {
return receiveBuffer.Length;
}
}
/// <summary>
/// Reallocates both receive buffers, so the change is allowed only before connecting; data held in
/// the old buffers is discarded.
/// </summary>
public void SetRecvBufferSize(int value) {
lock (syncRoot) {
if (activeSocket != null && activeSocket.Connected) {
throw new BleException(0, "Cannot change the RecvBufferSize at this time. A connection is in progress.");
}
if(activeSocket != null) activeSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveBuffer, value);
recvBufferSize = value;
receiveBuffer = new byte[value];
decoderBuffer = new byte[value];
}
}
/// <summary>
/// Applied to a live socket only when the value is above 2048; smaller values are stored without
/// reaching the socket.
/// </summary>
public void ApplyRecvBufferSize(int value) {
lock (syncRoot) {
if(activeSocket != null && activeSocket.Connected) {
try {
if(value > 2048) { activeSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveBuffer, value); }
}catch{}
}
recvBufferSize = value;
}
}
public int GetRecvBufferSize() {
lock (syncRoot) {
return recvBufferSize;
}
}
public void SetSendBufferSize(int value) {
lock (syncRoot) {
if(activeSocket != null && activeSocket.Connected) {
try {
if(value > 2048) { activeSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendBuffer, value); }
}catch{}
}
sendBufferSize = value;
}
}
public int GetSendBufferSize() {
lock (syncRoot) {
return sendBufferSize;
}
}
public void SetOutOfBandInline(bool value) {
lock (syncRoot) {
if (IsSocketConnected()) {
try {
activeSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.OutOfBandInline, value?1:0);
}catch(System.Exception ex) {
throw new BleException(202, "Could not set OutOfBand: " + ex.Message);
}
}
}
}
public bool GetOutOfBandInline() {
lock (syncRoot) {
if (IsSocketConnected()) {
return !(((int)activeSocket.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.OutOfBandInline))==0);
}
return false;
}
}
public void SetLinger(bool enabled) {
lock (syncRoot) {
if(activeSocket != null && activeSocket.Connected) {
try {
System.Net.Sockets.LingerOption option = null;
if (enabled) {
// Enabled linger with a time of 0 turns the socket option off, which gives the default graceful
// close. Disabled linger sets a zero timeout, which resets the connection on close.
if(lingerTime == 0) {
option = new System.Net.Sockets.LingerOption(false, 0);
}else {
option = new System.Net.Sockets.LingerOption(true, lingerTime);
}
}else {
option = new System.Net.Sockets.LingerOption(true, 0);
}
activeSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.Linger, option);
}catch{}
}
lingerEnabled = enabled;
}
}
public bool IsLingerEnabled() {
lock (syncRoot) {
return lingerEnabled;
}
}
public void SetLingerTime(int value) {
lingerTime = value;
SetLinger(lingerEnabled);
}
public int GetLingerTime() {
lock (syncRoot) {
return lingerTime;
}
}
public void SetKeepAlive(bool enabled) {
lock (syncRoot) {
if (activeSocket != null && activeSocket.Connected) {
try {
// Custom timings go through the IOControl structure of three uint values: on/off, time and
// interval. An unset time defaults to 7200000 ms and an unset interval to 1000 ms.
if(enabled && (keepAliveTime > 0 || keepAliveInterval > 0)) {
byte[] values = new byte[12];
BitConverter.GetBytes((uint)(enabled?1:0)).CopyTo(values, 0);
BitConverter.GetBytes((uint)(keepAliveTime > 0 ? keepAliveTime : 7200 * 1000)).CopyTo(values, 4);
BitConverter.GetBytes((uint)(keepAliveInterval > 0 ? keepAliveInterval : 1000)).CopyTo(values, 8);
activeSocket.IOControl(System.Net.Sockets.IOControlCode.KeepAliveValues, values, null);
}else {
activeSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, enabled?1:0);
}
}catch{}
}
keepAlive = enabled;
}
}
public bool GetKeepAlive() {
lock (syncRoot) {
return keepAlive;
}
}
public void SetKeepAliveTime(int value) {
lock (syncRoot) {
keepAliveTime = value;
// A nonzero time or interval turns keep-alive on; otherwise the current setting is kept.
SetKeepAlive(value > 0 || keepAliveInterval > 0 || keepAlive);
}
}
public int GetKeepAliveTime() {
lock (syncRoot) {
return keepAliveTime;
}
}
public void SetKeepAliveInterval(int value) {
lock (syncRoot) {
keepAliveInterval = value;
SetKeepAlive(keepAliveTime > 0 || value > 0 || keepAlive);
}
}
public int GetKeepAliveInterval() {
lock (syncRoot) {
return keepAliveInterval;
}
}
public void SetDebug(bool value) {
lock (syncRoot) {
if(activeSocket != null && activeSocket.Connected) {
try {
activeSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.Debug, value);
}catch{}
}
debug = value;
}
}
public bool GetDebug() {
lock (syncRoot) {
return debug;
}
}
public void SetBlocking(bool value) {
lock (syncRoot) {
if(IsSocketConnected()) activeSocket.Blocking = value;
blockingMode = value;
}
}
public bool GetBlocking() {
lock (syncRoot) {
if(activeSocket != null) {
return activeSocket.Blocking;
}
return blockingMode;
}
}
public bool CanReceive() {
return IsLinkUp();
}
/// <summary>
/// Does nothing unless receiving is enabled (receiveEnabled). It is cleared while a receive is outstanding, so at
/// most one BeginReceive is pending.
/// </summary>
public override void ContinueReceive() {
if(!receiveEnabled) {
return;
}
int length = FreeReceiveSpace();
if (length > 0) {
receiveEnabled = false;
byte[] buffer = receiveBuffer;
int offset = receiveOffset;
// When the decoder already holds output, that output is delivered directly without a socket
// read; otherwise the read goes into the separate decoderBuffer for decoding.
if (decoder != null) {
if (decoder.HasOutput()) {
int decoded = decoder.ReadOutput(buffer, offset, length);
context.PostDataIn(1, buffer, offset, decoded);
receiveOffset = this.AdvanceOffset(receiveOffset, decoded);
receiveEnabled = true;
ReceiveMore();
return;
}
buffer = decoderBuffer;
offset = 0;
length = decoderBuffer.Length;
}
try {
activeSocket.BeginReceive(buffer, offset, length, System.Net.Sockets.SocketFlags.None, receiveCallback, activeSocket);
}catch(System.Exception ex) {
ReportError(new BleException(ex));
try {
// After a failed BeginReceive, a connection that can still receive is only marked through receiveFailed;
// otherwise it is torn down.
if(keepReceivingOnError && CanReceive()) {
receiveFailed = true;
}else {
TearDown(false, false);
}
}catch{
}
}
}
}
// public methods
public void SendUrgentData(byte[] data) {
if (!(data == null || data.Length == 0) && IsSocketConnected()) {
try {
activeSocket.Send(data, 0, data.Length, System.Net.Sockets.SocketFlags.OutOfBand);
}catch(System.Exception ex) {
throw new BleException(0, "Error sending TCP urgent data: " + ex.Message);
}
}
}
/// <summary>
/// Sends until count reaches zero; in non-blocking mode it stops after the first successful Send.
/// Bytes sent so far accumulate in currentSendCount, which is reset to zero on entry, so a caller can see
/// partial progress when an exception is thrown.
/// </summary>
public override void SendData(byte[] buffer, int offset, int count, int mode, bool blocking) {
currentSendCount = 0;
try {
sending = true;
sendingThread = System.Threading.Thread.CurrentThread;
// The socket is captured once so that a reconnect during the loop is detected: any later mismatch
// with activeSocket means this send belongs to a closed connection and must fail with 1117.
System.Net.Sockets.Socket socket = activeSocket;
while(count > 0) {
int sent;
byte[] sentData;
lock (syncRoot) {
// In blocking mode, waits for writability in slices of writePollTimeout microseconds, pumping
// events between polls; the wait ends early if a connect error (pendingError) is recorded or the socket is
// replaced.
while(pendingError == null && blocking && (activeSocket != null) && (socket == activeSocket)) {
if (activeSocket.Poll(writePollTimeout, System.Net.Sockets.SelectMode.SelectWrite)) {
break;
}
// A positive sendPumpTimeout passes that value to the event pump instead of the default wait; the
// default -1 selects DoEvents().
if(sendPumpTimeout > 0) context.DoEvents(sendPumpTimeout);else context.DoEvents();
}
if (pendingError != null) {
throw pendingError;
}
ApplyBlocking();
if ((socket != activeSocket) || (activeSocket == null)) {
throw new BleException(1117, "Action impossible while not connected.");
}
}
try {
sent = activeSocket.Send(buffer, offset, count, System.Net.Sockets.SocketFlags.None);
context.CountBytesSent(sent);
if(mode != 1) {
// The comparison is against the whole buffer length, not count, so a send from a nonzero offset
// that covers the rest of the buffer still copies the sent slice.
if(sent < buffer.Length) {
sentData = StringUtils.CopyRange(buffer, offset, sent);
}else {
sentData = buffer;
}
ReportDataOut(sent, sentData);
}
currentSendCount += sent;
offset += sent;
count -= sent;
lock (syncRoot) {
lastSendTime = TickSource.Milliseconds();
bytesSentSinceConnect += sent;
}
if(!blocking) {
break;
}
}catch(System.Exception ex) {
// Error 10035 means the send would block; only that case falls through to the writability wait
// below. Every other error closes a connected socket, reports the error and rethrows it.
if (!((ex is System.Net.Sockets.SocketException) && BleException.CodeOf(ex) == 10035)) {
BleException error = new BleException(ex);
lock (syncRoot) {
sending = false;
if(activeSocket != null && activeSocket.Connected) {
Disconnect();
ReportDisconnected(error);
}
}
throw error;
}
lock (syncRoot) {
// A worker polls for writability and sets writable. In non-blocking mode the caller gets error 135
// immediately and the worker signals completion later; in blocking mode this thread pumps events
// until writable is set.
SendState state = new SendState(activeSocket, blocking);
System.Threading.ThreadPool.QueueUserWorkItem(pollWritableCallback, state);
if(!blocking) {
base.CountWouldBlock();
throw new BleException(135, "Operation would block.");
}
while(!writable) {
try {
context.DoEvents();
}catch(System.Exception waitError) {
// Marking the state asynchronous makes the poll worker fire its completion notification itself,
// because no caller is waiting for it any more.
state.Synchronous = false;
throw waitError;
}
}
writable = false;
}
}
}
// Set only after the loop finishes, so the next send does not wait for a writability signal.
writable = true;
}
finally {
// Cleared on every exit path; Disconnect waits on sending, and a stale value would stall it.
sending = false;
sendingThread = null;
}
}
/// <summary>
/// Resets counters and state, then either adopts a socket that was handed in through adoptedSocket (an accepted
/// connection) or creates a new one. An unconnected socket is bound and connected on a pool thread,
/// so this method returns before the connection exists.
/// </summary>
protected override void Connect() {
context.LastError = null;
receiveOffset = bytesReceived = wouldBlockCount = linkState = 0;
// Fails when SetRemoteHost could not parse the host, because parse errors there are swallowed and
// leave remoteAddress null.
if(this.remoteAddress == null) {
throw new BleException(102, "The RemoteHost address is invalid.");
}
if (this.localAddress == null) {
this.localAddress = BluetoothAddress.Unspecified;
}
if (this.adoptedSocket != null) {
activeSocket = adoptedSocket;
adoptedSocket = null;
}else {
activeSocket = BluetoothSocketHelper.CreateSocket(protocol);
}
if (!activeSocket.Connected) {
System.Threading.ThreadPool.QueueUserWorkItem(connectCallback, activeSocket);
}else CompleteConnect(activeSocket);
}
private void ConnectWorker(object state) {
lock (syncRoot) {
// A stale work item for a socket that has since been replaced or closed must not touch the current
// one.
if(state != activeSocket) {
return;
}
connectPending = true;
}
try { 
if (!activeSocket.Connected) {
try {
// A localPort of zero or below becomes uint.MaxValue through the -1 cast, which leaves the local
// port unassigned.
localAddress.Port = (uint)(localPort <= 0 ? -1 : localPort);
BluetoothSocketHelper.Bind(activeSocket, localAddress, GetProtocol());
}catch(System.Exception bindError) {
pendingError = new BleException(bindError, 5001, "Could not bind to LocalPort.");
}
}
// Options are re-applied after bind because the setters only push them to the socket once activeSocket
// exists. Failures here are ignored so they cannot stop the connect.
if(pendingError == null) {
try {
SetReuseAddress(reuseAddress);
SetAcceptConnections(acceptConnections);
SetReceiveTimeout(receiveTimeout);
SetSendTimeout(sendTimeout);
SetTimeToLive(timeToLive);
}catch{}
try {
// A positive remotePort connects by channel and clears the service id. Otherwise it connects by
// service class, and remoteServiceClassId must be a valid GUID string or the attempt fails with
// 700.
if (remotePort > 0) {
remoteAddress.Port = (uint)remotePort;
remoteAddress.ServiceId = System.Guid.Empty;
}else {
remoteAddress.Port = uint.MaxValue;
remoteAddress.ServiceId = new System.Guid(remoteServiceClassId);
}
BluetoothSocketHelper.Connect(activeSocket, remoteAddress);
}catch(System.Exception connectError) {
pendingError = new BleException(connectError, 700, "Connection failed: " + connectError.Message);
}
}
// Always called, including after a bind or connect error, so the failure in pendingError is reported
// through the connected-state path.
CompleteConnect(activeSocket);
}
catch {}
}

private void OnConnected() {
}
/// <summary>
/// Shuts down receive first, then waits for a send in progress on another thread, and only then
/// shuts down send and closes. It skips the wait when called from the sending thread itself, which
/// would otherwise deadlock.
/// </summary>
protected override void Disconnect() {
receiveEnabled = linkUp = false;
if (activeSocket != null) {
// A socket still in the middle of connecting has nothing to shut down and is only closed.
if (!(connectPending && !activeSocket.Connected)) {
try {
activeSocket.Shutdown(System.Net.Sockets.SocketShutdown.Receive);
}catch(System.Exception receiveError) {
ReportError(new BleException(receiveError));
}
while (sending && linkState != 0 && linkState != 2) {
if (sendingThread == System.Threading.Thread.CurrentThread) break;
context.DoEvents();
}
try {
activeSocket.Shutdown(System.Net.Sockets.SocketShutdown.Send);
}catch(System.Exception sendError) {
ReportError(new BleException(sendError));
}
}
try {
activeSocket.Close();
}catch(System.Exception closeError) {
ReportError(new BleException(closeError));
}
activeSocket = null;
}
receiveOffset = bytesReceived = wouldBlockCount = linkState = 0;
}

private void OnReceiveCompleted(System.IAsyncResult result) {
int received;
lock (syncRoot) {
try {
if(!string.IsNullOrEmpty(((IRuntimeConfig)context).GetUICulture())) {
System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(((IRuntimeConfig)context).GetUICulture());
}
if(!string.IsNullOrEmpty(((IRuntimeConfig)context).GetCulture())) {
System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(((IRuntimeConfig)context).GetCulture());
}
}catch{}
// Completions from a socket that has since been replaced are dropped.
if(result.AsyncState != activeSocket) {
return;
}
received = 0;
try {
received = activeSocket.EndReceive(result);
}catch(System.Exception ex) {
// When ResetMeansRemoteClose() holds and no send is in progress, abort and reset codes are treated as a normal remote
// close: received stays 0 and no error is recorded.
if(ResetMeansRemoteClose()) {
if((ex is System.Net.Sockets.SocketException)) {
switch (BleException.CodeOf(ex)) {
case 995:
case 10052:
case 10053:
case 10054:
if(sending) {
break;
}
ex = null;
break;
}
}
}
if(ex != null) {
pendingError = new BleException(ex);
}
}
OnReceived(received);
}
}

/// <summary>
/// Runs on the thread pool. It polls for up to 1000 microseconds per pass and releases the lock for
/// about 10 ms between passes so a sender or Disconnect can proceed. It stops without signalling if
/// the socket is replaced or closed.
/// </summary>
private void PollWritable(object state) {
SendState sendState = (SendState) state;
object socket = sendState.Socket;
lock (syncRoot) {
while(!writable) {
if(!(activeSocket != null && socket == activeSocket)) {
return;
}
try {
writable = activeSocket.Poll(1000, System.Net.Sockets.SelectMode.SelectWrite);
System.Threading.Monitor.Wait(syncRoot, 10);
if (!sendState.Synchronous) {
context.DoEvents(1);
}
}catch (System.Exception) {
}
}
if(socket != activeSocket) {
return;
}
writable = true;
if(!sendState.Synchronous) {
ReportReadyToSend();
}
System.Threading.Monitor.PulseAll(syncRoot);
}
}

/// <summary>
/// Sets linkState to 1 and enables sending and receiving before running OnLinkUp(). An error from it closes the
/// socket and ends the attempt through ReportConnected(ex); with 303 and a configured file path that does not
/// exist, a failure to close is ignored.
/// </summary>
private void CompleteConnect(object state) {
try {
lock (syncRoot) {
connectPending = false;
if(activeSocket != null && activeSocket.Connected) {
OnConnected();
linkState = 1; writable = receiveEnabled = true;
try {
OnLinkUp();
}catch(BleException ex) {
if(ex.GetCode() == 303 && ((IRuntimeConfig)context).GetFilePath().Length > 0 && !System.IO.File.Exists(((IRuntimeConfig)context).GetFilePath())) {
try {
base.CloseFailedSocket();
}catch{}
ReportConnected(ex);
return;
}else {
base.CloseFailedSocket();
ReportConnected(ex);
return;
}
}
if(state != activeSocket) {
return;
}
ReceiveMore();
}else {
base.CloseFailedSocket();
ReportConnected(pendingError);
pendingError = null;
}
System.Threading.Monitor.PulseAll(syncRoot);
}
}catch{}
}

private sealed class SendState {
public object Socket = null;
public bool Synchronous = false;
public SendState(object socket, bool synchronous) {
Socket = socket; Synchronous = synchronous;
}
}
}
#pragma warning restore 1591
}
