/*
 * Opens a file for write-only access, either creating or truncating it or appending to its end,
 * and keeps the FileStream in the inherited baseStream.
 */
using System;
using System.IO;

namespace nsoftware.IPWorksBLE.Async {
	internal sealed class FileWriteStream : FileStreamBase {
		internal FileWriteStream(String path)
			: this(path, false) {
		}
		internal FileWriteStream(String path, bool append)
			: this(path, append, FileShare.None) {
		}
		internal FileWriteStream(String path, bool append, FileShare share) {
			try {
				this.baseStream = new FileStream(path, (append ? FileMode.Append : FileMode.Create), FileAccess.Write, share);
			} catch (Exception e) {
				// Any failure to open the file is rethrown as an IOException, with the original
				// exception kept as the inner exception.
				throw new IOException(e.Message, e);
			}
		}
	}
}
