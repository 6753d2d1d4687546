// Stand-in for the Windows QoS layer (qWAVE's QOSCreateHandle/QOSAddSocketToFlow/QOSCloseHandle),
// which these machines lack. It hands out a handle and a flow id and releases the handle, nothing more.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace nsoftware.Sys.Internal.Public {
	internal static class NSSystem {
		private static readonly HashSet<long> openHandles = new HashSet<long>();
		private static long lastHandle;
		private static int lastFlowId;

		/// <summary>Opens a handle when none is held and gives the socket's flow an id when it has none.</summary>
		public static void UpdateQOS(Socket socket, Socket remoteSocket, EndPoint destination, ref IntPtr qosHandle, short trafficType, ref Int32 flowId, Int32 dscpValue) {
			lock (openHandles) {
				if (qosHandle == IntPtr.Zero) {
					qosHandle = new IntPtr(++lastHandle);
					openHandles.Add(lastHandle);
				}
				if (flowId == 0) flowId = ++lastFlowId;
			}
		}

		/// <summary>Releases a handle; false when it was not open.</summary>
		public static bool QOSCloseHandle(IntPtr qosHandle) {
			lock (openHandles) return openHandles.Remove(qosHandle.ToInt64());
		}
	}
}
