/*
 * Wraps the Blowfish block cipher in two block transforms. Each constructor expands the key once
 * into an 18-entry P-array and four 256-entry S-boxes, which every later block call reads. The
 * first class always runs the cipher forward; the second picks the direction from the mode.
 */
using System.Security.Cryptography;

namespace nsoftware.IPWorksBLE.Async {
	internal sealed class BlowfishBlockDecryptor : BlockCipherTransform {
		private uint[] pArray = new uint[18];
		private uint[] sBox0 = new uint[256];
		private uint[] sBox1 = new uint[256];
		private uint[] sBox2 = new uint[256];
		private uint[] sBox3 = new uint[256];

		internal BlowfishBlockDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode,
						System.Security.Cryptography.PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize) {
			BlowfishCipher.ExpandKey(key, pArray, sBox0, sBox1, sBox2, this.sBox3);

			// The tables depend only on the key and are not changed after construction, so the
			// transform can be reused and given several blocks at once.
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void ProcessBlock() {
			BlowfishCipher.EncryptBlock(block, pArray, sBox0, sBox1, sBox2, this.sBox3);
		}
	}

	internal sealed class BlowfishModeTransform : DecryptingBlockCipherTransform {
		private uint[] pArray = new uint[18];
		private uint[] sBox0 = new uint[256];
		private uint[] sBox1 = new uint[256];
		private uint[] sBox2 = new uint[256];
		private uint[] sBox3 = new uint[256];

		internal BlowfishModeTransform(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode,
						System.Security.Cryptography.PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize) {
			BlowfishCipher.ExpandKey(key, pArray, sBox0, sBox1, sBox2, sBox3);

			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void TransformBlock() {
			// CFB and OFB build their keystream with the cipher's forward direction even when
			// decrypting, so only the other modes call the inverse.
			if (mode == System.Security.Cryptography.CipherMode.CFB
			    || mode == System.Security.Cryptography.CipherMode.OFB)
			{
				BlowfishCipher.EncryptBlock(block, pArray, sBox0, sBox1, sBox2, sBox3);
			} else {
				BlowfishCipher.DecryptBlock(block, pArray, sBox0, sBox1, sBox2, sBox3);
			}
		}
	}
}
