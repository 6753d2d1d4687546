/*
 * Applies and releases socket QoS settings through platform calls; updates pass the handle and
 * flow id by reference so they persist between calls, and releasing resets the handle.
 */
using System;
using System.Net;
using System.Net.Sockets;
using nsoftware.Sys.Internal.Public;

namespace nsoftware.IPWorksBLE.Async
{
    internal sealed class QosController
    {
        public static void UpdateQos(Socket socket, Socket remoteSocket, ref IntPtr qosHandle, short trafficType, ref Int32 flowId, Int32 dscpValue)
        {
            // With both values zero, nothing is applied and the handle and flow id stay unchanged.
            if (trafficType != 0 || dscpValue != 0)
                NSSystem.UpdateQOS(socket, remoteSocket, (EndPoint)null, ref qosHandle, trafficType, ref flowId, dscpValue);
        }

        public static void ReleaseQosHandle(ref IntPtr qosHandle)
        {
            if (qosHandle != IntPtr.Zero)
            {
                NSSystem.QOSCloseHandle(qosHandle);
                // Zeroing the handle makes a repeated release do nothing.
                qosHandle = IntPtr.Zero;
            }
        }
    }
}
