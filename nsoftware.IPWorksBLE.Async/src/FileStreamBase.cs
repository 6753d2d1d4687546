using System;
using System.IO;

namespace nsoftware.IPWorksBLE.Async {
	/// <summary>
	/// Base of the library's streams: the stream they work on is baseStream. Without one handed in, it is an
	/// empty memory stream.
	/// </summary>
	internal class FileStreamBase {
		internal Stream baseStream;

		internal FileStreamBase() : this(new MemoryStream()) {
		}
		internal FileStreamBase(Stream stream) {
			baseStream = stream;
		}
		/// <summary>All the bytes of baseStream, from its start.</summary>
		internal byte[] ReadAll() {
			MemoryStream memory = baseStream as MemoryStream;
			if (memory != null) return memory.ToArray();
			long position = baseStream.Position;
			baseStream.Position = 0;
			byte[] data = new byte[baseStream.Length];
			int read = 0;
			while (read < data.Length) read += baseStream.Read(data, read, data.Length - read);
			baseStream.Position = position;
			return data;
		}
	}
}
