using System;
using System.Text;
using System.Threading;

namespace nsoftware.IPWorksBLE {
	/// <summary>Text and byte helpers.</summary>
	internal static class StringUtils {
		/// <summary>Encodes text in the named charset.</summary>
		public static byte[] Pv(string value, string charset) {
			return Encoding.GetEncoding(charset).GetBytes(value);
		}
		/// <summary>Decodes bytes in the named charset.</summary>
		public static string PM(byte[] data, string charset) {
			return Encoding.GetEncoding(charset).GetString(data);
		}
		/// <summary>The default encoding, UTF-8.</summary>
		public static Encoding I() {
			return Encoding.UTF8;
		}
		/// <summary>Text in the default encoding.</summary>
		public static byte[] br(string value) {
			return I().GetBytes(value);
		}
		/// <summary>The low <paramref name="length"/> bytes of a value, most significant first.</summary>
		public static byte[] ToBigEndian(long value, int length) {
			byte[] result = new byte[length];
			for (int index = length - 1; index >= 0; index--, value >>= 8) result[index] = (byte)value;
			return result;
		}
		/// <summary>The four bytes of an integer, most significant first.</summary>
		public static byte[] ToBigEndian(int value) {
			return ToBigEndian(value, 4);
		}
		/// <summary>Parses text as an integer in the given radix.</summary>
		public static int PD(string text, int radix) {
			return Convert.ToInt32(text, radix);
		}
		/// <summary>A copy of count bytes from offset.</summary>
		public static byte[] CopyRange(byte[] data, int offset, int count) {
			byte[] result = new byte[count];
			Array.Copy(data, offset, result, 0, count);
			return result;
		}
		/// <summary>True for null or empty text.</summary>
		public static bool bL(string value) {
			return string.IsNullOrEmpty(value);
		}
	}

	/// <summary>Array copy, the current thread, and a timed wait on a lock with its wake-up.</summary>
	internal static class ThreadGate {
		public static void q(Array source, int sourceIndex, Array destination, int destinationIndex, int count) {
			Array.Copy(source, sourceIndex, destination, destinationIndex, count);
		}
		public static Thread b() {
			return Thread.CurrentThread;
		}
		/// <summary>Releases the held lock for up to milliseconds, or until j wakes it, then takes it again.</summary>
		public static bool E(object lockObj, int milliseconds) {
			return Monitor.Wait(lockObj, milliseconds);
		}
		/// <summary>Wakes every thread waiting on the lock.</summary>
		public static void j(object lockObj) {
			Monitor.PulseAll(lockObj);
		}
	}

	/// <summary>A millisecond clock.</summary>
	internal static class TickSource {
		public static long Milliseconds() {
			return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
		}
	}

	/// <summary>The major version of the operating system.</summary>
	internal static class PlatformInfo {
		public static int S() {
			return Environment.OSVersion.Version.Major;
		}
	}

	/// <summary>Base of the Bluetooth helper types.</summary>
	internal class BluetoothBase {
	}

	/// <summary>Converts one item; TransformingEnumerator applies it to each item it reads.</summary>
	internal delegate object ItemConverter(object item);
}
