using System;

namespace nsoftware.IPWorksBLE {
	/// <summary>
	/// The library's error: a numeric code and a message. Built from another exception, it keeps that
	/// exception's code (a BleException's own code or a socket error) and message.
	/// </summary>
	internal class BleException : Exception {
		private int code;

		public BleException(int code, String message) : base(message) {
			this.code = code;
		}
		public BleException(Exception inner) : this(inner, CodeOf(inner), inner.Message) {
		}
		public BleException(Exception inner, int code, String message) : base(message, inner) {
			this.code = code;
		}

		/// <summary>The error code.</summary>
		public int GetCode() {
			return code;
		}

		/// <summary>The socket error code of an exception, its own code for a BleException, else 0.</summary>
		public static int CodeOf(Exception ex) {
			if (ex is System.Net.Sockets.SocketException) return ((System.Net.Sockets.SocketException)ex).ErrorCode;
			if (ex is BleException) return ((BleException)ex).code;
			return 0;
		}
	}
}
