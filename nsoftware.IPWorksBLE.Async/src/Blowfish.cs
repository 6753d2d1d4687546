using System;
using System.Numerics;
using System.Security.Cryptography;

namespace nsoftware.IPWorksBLE.Async {
	/// <summary>
	/// The Blowfish cipher on arrays that its callers own: ExpandKey runs the key schedule,
	/// EncryptBlock encrypts and DecryptBlock decrypts one 8-byte block in place (big-endian halves).
	/// </summary>
	internal static class BlowfishCipher {
		/// <summary>
		/// Blowfish starts from the hexadecimal digits of pi's fraction: 18 subkeys, then four S-boxes
		/// of 256 words. They are computed once, by Machin's formula in fixed point.
		/// </summary>
		private static readonly uint[] piWords = ComputePiWords(18 + 4 * 256);

		private static uint[] ComputePiWords(int count) {
			int bits = count * 32 + 64;
			BigInteger one = BigInteger.One << bits;
			BigInteger pi = 16 * ArcTanInverse(5, one) - 4 * ArcTanInverse(239, one);
			BigInteger fraction = pi - 3 * one;
			uint[] words = new uint[count];
			for (int index = 0; index < count; index++) {
				fraction <<= 32;
				words[index] = (uint)(fraction >> bits);
				fraction &= one - 1;
			}
			return words;
		}

		private static BigInteger ArcTanInverse(int x, BigInteger one) {
			BigInteger power = one / x, sum = power;
			int square = x * x;
			for (int n = 3; !power.IsZero; n += 2) {
				power /= square;
				sum += ((n & 2) != 0 ? -power : power) / n;
			}
			return sum;
		}

		public static void ExpandKey(byte[] key, uint[] p, uint[] s0, uint[] s1, uint[] s2, uint[] s3) {
			Array.Copy(piWords, 0, p, 0, 18);
			Array.Copy(piWords, 18, s0, 0, 256);
			Array.Copy(piWords, 18 + 256, s1, 0, 256);
			Array.Copy(piWords, 18 + 512, s2, 0, 256);
			Array.Copy(piWords, 18 + 768, s3, 0, 256);
			for (int index = 0, position = 0; index < 18; index++) {
				uint word = 0;
				for (int k = 0; k < 4; k++, position++) word = (word << 8) | key[position % key.Length];
				p[index] ^= word;
			}
			byte[] block = new byte[8];
			uint[][] tables = { p, s0, s1, s2, s3 };
			foreach (uint[] table in tables) {
				for (int index = 0; index < table.Length; index += 2) {
					EncryptBlock(block, p, s0, s1, s2, s3);
					table[index] = ReadWord(block, 0);
					table[index + 1] = ReadWord(block, 4);
				}
			}
		}

		/// <summary>Encrypts the first 8 bytes of block.</summary>
		public static void EncryptBlock(byte[] block, uint[] p, uint[] s0, uint[] s1, uint[] s2, uint[] s3) {
			uint left = ReadWord(block, 0), right = ReadWord(block, 4);
			for (int round = 0; round < 16; round += 2) {
				left ^= p[round];
				right ^= F(left, s0, s1, s2, s3);
				right ^= p[round + 1];
				left ^= F(right, s0, s1, s2, s3);
			}
			WriteWord(block, 0, right ^ p[17]);
			WriteWord(block, 4, left ^ p[16]);
		}

		/// <summary>Decrypts the first 8 bytes of block.</summary>
		public static void DecryptBlock(byte[] block, uint[] p, uint[] s0, uint[] s1, uint[] s2, uint[] s3) {
			uint left = ReadWord(block, 0), right = ReadWord(block, 4);
			for (int round = 17; round > 1; round -= 2) {
				left ^= p[round];
				right ^= F(left, s0, s1, s2, s3);
				right ^= p[round - 1];
				left ^= F(right, s0, s1, s2, s3);
			}
			WriteWord(block, 0, right ^ p[0]);
			WriteWord(block, 4, left ^ p[1]);
		}

		private static uint F(uint x, uint[] s0, uint[] s1, uint[] s2, uint[] s3) {
			return ((s0[x >> 24] + s1[(x >> 16) & 0xff]) ^ s2[(x >> 8) & 0xff]) + s3[x & 0xff];
		}

		private static uint ReadWord(byte[] data, int offset) {
			return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
		}

		private static void WriteWord(byte[] data, int offset, uint value) {
			data[offset] = (byte)(value >> 24);
			data[offset + 1] = (byte)(value >> 16);
			data[offset + 2] = (byte)(value >> 8);
			data[offset + 3] = (byte)value;
		}
	}

	/// <summary>
	/// The encrypting block-cipher transform: the subclass runs the block buffer through the
	/// cipher in ProcessBlock, and this class carries out the mode (ECB, CBC, CFB, OFB) and the
	/// padding. CFB and OFB work on units of the feedback size.
	/// </summary>
	internal abstract class BlockCipherTransform : ICryptoTransform {
		protected byte[] block;
		protected CipherMode mode;
		/// <summary>CanReuseTransform and CanTransformMultipleBlocks.</summary>
		protected bool canReuseTransform, canTransformMultipleBlocks;
		/// <summary>Set by the decrypting subclass DecryptingBlockCipherTransform.</summary>
		protected bool decrypting;
		private readonly PaddingMode padding;
		private readonly int blockSize, unit;
		private readonly byte[] iv, register;
		/// <summary>The last decrypted unit, held back until the final block shows whether it is padding.</summary>
		private byte[] held;

		internal BlockCipherTransform(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) {
			if (cipherMode != CipherMode.ECB && cipherMode != CipherMode.CBC && cipherMode != CipherMode.CFB && cipherMode != CipherMode.OFB)
				throw new CryptographicException("The cipher mode is not supported.");
			blockSize = inputBlockSize;
			unit = blockSize;
			if (cipherMode == CipherMode.CFB || cipherMode == CipherMode.OFB) {
				if (feedbackSize > 0 && (feedbackSize % 8 != 0 || feedbackSize > blockSize * 8))
					throw new CryptographicException("The feedback size is not valid.");
				if (feedbackSize > 0) unit = feedbackSize / 8;
			}
			mode = cipherMode;
			padding = paddingMode;
			block = new byte[blockSize];
			this.iv = new byte[blockSize];
			if (iv != null) Array.Copy(iv, this.iv, Math.Min(iv.Length, blockSize));
			register = (byte[])this.iv.Clone();
		}

		protected abstract void ProcessBlock();

		public int InputBlockSize { get { return unit; } }
		public int OutputBlockSize { get { return unit; } }
		public bool CanTransformMultipleBlocks { get { return canTransformMultipleBlocks; } }
		public bool CanReuseTransform { get { return canReuseTransform; } }

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			if (inputCount % unit != 0) throw new CryptographicException("The input data is not a complete block.");
			byte[] output = Run(inputBuffer, inputOffset, inputCount);
			if (decrypting && Strips()) {
				byte[] previous = held ?? new byte[0];
				held = new byte[unit];
				Array.Copy(output, output.Length - unit, held, 0, unit);
				Array.Copy(previous, 0, outputBuffer, outputOffset, previous.Length);
				Array.Copy(output, 0, outputBuffer, outputOffset + previous.Length, output.Length - unit);
				return previous.Length + output.Length - unit;
			}
			Array.Copy(output, 0, outputBuffer, outputOffset, output.Length);
			return output.Length;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			byte[] result;
			if (decrypting) {
				if (inputCount % unit != 0) throw new CryptographicException("Length of the data to decrypt is invalid.");
				byte[] output = Run(inputBuffer, inputOffset, inputCount);
				byte[] previous = held ?? new byte[0];
				result = new byte[previous.Length + output.Length];
				Array.Copy(previous, result, previous.Length);
				Array.Copy(output, 0, result, previous.Length, output.Length);
				if (Strips() && result.Length > 0) result = RemovePadding(result);
			} else {
				int remainder = inputCount % unit, pad = unit - remainder;
				if (padding == PaddingMode.None && remainder != 0) throw new CryptographicException("The input data is not a complete block.");
				if (padding == PaddingMode.None || (padding == PaddingMode.Zeros && remainder == 0)) pad = 0;
				// Zeros and ANSIX923 fill with zeros, ISO10126 with random bytes, PKCS7 with the pad
				// count; all but Zeros end on the pad count.
				byte[] padded = new byte[inputCount + pad];
				if (padding == PaddingMode.ISO10126) new Random().NextBytes(padded);
				for (int index = inputCount; padding == PaddingMode.PKCS7 && index < padded.Length; index++) padded[index] = (byte)pad;
				if (pad > 0 && padding != PaddingMode.Zeros) padded[padded.Length - 1] = (byte)pad;
				Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
				result = Run(padded, 0, padded.Length);
			}
			held = null;
			Array.Copy(iv, register, blockSize);
			return result;
		}

		public void Dispose() {
			Array.Clear(block, 0, block.Length);
			Array.Clear(register, 0, register.Length);
		}

		private bool Strips() {
			return padding == PaddingMode.PKCS7 || padding == PaddingMode.ANSIX923 || padding == PaddingMode.ISO10126;
		}

		private byte[] RemovePadding(byte[] data) {
			int pad = data[data.Length - 1];
			bool valid = pad >= 1 && pad <= unit;
			for (int index = data.Length - pad; valid && index < data.Length - 1; index++) {
				if (padding == PaddingMode.PKCS7) valid = data[index] == pad;
				else if (padding == PaddingMode.ANSIX923) valid = data[index] == 0;
			}
			if (!valid) throw new CryptographicException("Padding is invalid and cannot be removed.");
			byte[] result = new byte[data.Length - pad];
			Array.Copy(data, result, result.Length);
			return result;
		}

		/// <summary>Runs whole units of input through the mode and returns the output.</summary>
		private byte[] Run(byte[] input, int offset, int count) {
			byte[] output = new byte[count];
			for (int start = 0; start < count; start += unit) {
				if (mode == CipherMode.ECB || mode == CipherMode.CBC) {
					byte[] cipherText = new byte[blockSize];
					Array.Copy(input, offset + start, block, 0, blockSize);
					Array.Copy(block, cipherText, blockSize);
					if (mode == CipherMode.CBC && !decrypting) Xor(block, register, blockSize);
					ProcessBlock();
					if (mode == CipherMode.CBC && decrypting) Xor(block, register, blockSize);
					Array.Copy(block, 0, output, start, blockSize);
					if (mode == CipherMode.CBC) Array.Copy(decrypting ? cipherText : block, register, blockSize);
				} else {
					// The feedback register runs through the cipher; its first unit bytes are the key stream.
					Array.Copy(register, block, blockSize);
					ProcessBlock();
					for (int index = 0; index < unit; index++)
						output[start + index] = (byte)(input[offset + start + index] ^ block[index]);
					Array.Copy(register, unit, register, 0, blockSize - unit);
					byte[] feedback = mode == CipherMode.OFB ? block : decrypting ? StringUtils.CopyRange(input, offset + start, unit) : StringUtils.CopyRange(output, start, unit);
					Array.Copy(feedback, 0, register, blockSize - unit, unit);
				}
			}
			return output;
		}

		private static void Xor(byte[] target, byte[] other, int count) {
			for (int index = 0; index < count; index++) target[index] ^= other[index];
		}
	}

	/// <summary>
	/// The decrypting block-cipher transform: the subclass runs the block buffer through the cipher in
	/// TransformBlock, in the decrypt direction for ECB and CBC and the encrypt direction for the
	/// feedback modes.
	/// </summary>
	internal abstract class DecryptingBlockCipherTransform : BlockCipherTransform {
		internal DecryptingBlockCipherTransform(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize)
			: base(iv, inputBlockSize, outputBlockSize, cipherMode, paddingMode, feedbackSize) {
			decrypting = true;
		}

		protected abstract void TransformBlock();

		protected sealed override void ProcessBlock() {
			TransformBlock();
		}
	}
}
