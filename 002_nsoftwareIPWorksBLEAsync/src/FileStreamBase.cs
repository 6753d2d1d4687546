using System;
using System.IO;

namespace nsoftware.IPWorksBLE.Async {
	/// <summary>
	/// Base of the library's streams: the stream they work on is E. Without one handed in, E is an
	/// empty memory stream.
	/// </summary>
	internal class FileStreamBase {
		internal Stream E;

		internal FileStreamBase() : this(new MemoryStream()) {
		}
		internal FileStreamBase(Stream stream) {
			E = stream;
		}
		/// <summary>All the bytes of E, from its start.</summary>
		internal byte[] q() {
			MemoryStream memory = E as MemoryStream;
			if (memory != null) return memory.ToArray();
			long position = E.Position;
			E.Position = 0;
			byte[] data = new byte[E.Length];
			int read = 0;
			while (read < data.Length) read += E.Read(data, read, data.Length - read);
			E.Position = position;
			return data;
		}
	}

	/// <summary>A file path, and the opener of files by path, mode, access and share.</summary>
	internal sealed class FileOpener {
		private string path;

		internal FileOpener(string path) {
			this.path = path;
		}
		internal string u() {
			return path;
		}
		internal static Stream I(string path, FileMode mode, FileAccess access, FileShare share) {
			return new FileStream(path, mode, access, share);
		}
	}
}
