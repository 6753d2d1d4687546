using System;

namespace nsoftware.IPWorksBLE {
	/// <summary>Byte helpers.</summary>
	internal static class StringUtils {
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
		/// <summary>A copy of count bytes from offset.</summary>
		public static byte[] CopyRange(byte[] data, int offset, int count) {
			byte[] result = new byte[count];
			Array.Copy(data, offset, result, 0, count);
			return result;
		}
	}

	/// <summary>A millisecond clock.</summary>
	internal static class TickSource {
		public static long Milliseconds() {
			return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
		}
	}

	/// <summary>Base of the Bluetooth helper types.</summary>
	internal class BluetoothBase {
	}

	/// <summary>Converts one item; TransformingEnumerator applies it to each item it reads.</summary>
	internal delegate object ItemConverter(object item);
}
