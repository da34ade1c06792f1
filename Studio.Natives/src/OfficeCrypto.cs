using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using CompoundFile = Studio.Formats.Natives.CompoundFile;

namespace Studio.Natives;

/// <summary>
/// Opens a password-protected .docx/.xlsx/.pptx, which Office wraps in an OLE2
/// container (EncryptionInfo + EncryptedPackage) rather than a plain zip.
/// Supports both encryption formats Office has used: the older "Standard" (AES-ECB) and
/// the current "Agile" (AES-CBC) scheme.
/// </summary>
internal static class OfficeCrypto
{
	private static readonly byte[] VerifierInputBlock = { 0xFE, 0xA7, 0xD2, 0x76, 0x3B, 0x4B, 0x9E, 0x79 };
	private static readonly byte[] VerifierHashBlock = { 0xD7, 0xAA, 0x0F, 0x6D, 0x30, 0x61, 0x34, 0x4E };
	private static readonly byte[] KeyValueBlock = { 0x14, 0x6E, 0x0B, 0xE7, 0xAB, 0xAC, 0xD0, 0xD6 };

	public static bool IsEncryptedPackage(CompoundFile file)
		=> file.Has("EncryptionInfo") && file.Has("EncryptedPackage");

	/// <summary>The decrypted bytes of an .ooxml container, or null on a wrong password; throws on an unsupported scheme.</summary>
	public static byte[] Decrypt(CompoundFile file, string password)
	{
		var info = file.Stream("EncryptionInfo") ?? throw new InvalidDataException("The encryption details are missing.");
		var package = file.Stream("EncryptedPackage") ?? throw new InvalidDataException("The encrypted contents are missing.");
		if (info.Length < 8 || package.Length < 8)
			throw new InvalidDataException("The encryption details are damaged.");

		// The first four bytes are the version pair; 4.4 selects Agile, and a minor of 2 with
		// major 2, 3 or 4 selects Standard.
		var major = BinaryPrimitives.ReadUInt16LittleEndian(info);
		var minor = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(2));
		return major == 4 && minor == 4 ? Agile(info, package, password)
			: major is 2 or 3 or 4 && minor == 2 ? Standard(info, package, password)
			: throw new NotSupportedException($"This file uses an encryption scheme ({major}.{minor}) that can't be opened here.");
	}

	// Agile encryption: an XML description of iterated hashing and AES-CBC ciphers.
	private static byte[] Agile(byte[] info, byte[] package, string password)
	{
		// The XML follows an 8-byte header; trailing NULs are stripped so the parser doesn't
		// reject them.
		var xml = Encoding.UTF8.GetString(info, 8, info.Length - 8).TrimEnd('\0');
		var doc = XDocument.Parse(xml);
		XNamespace e = "http://schemas.microsoft.com/office/2006/encryption";
		XNamespace p = "http://schemas.microsoft.com/office/2006/keyEncryptor/password";

		var keyData = doc.Root!.Element(e + "keyData") ?? throw new InvalidDataException("The encryption details are damaged.");
		var enc = doc.Root.Descendants(p + "encryptedKey").FirstOrDefault()
			?? throw new NotSupportedException("This file is locked with a certificate, not a password.");
		// Both the package-level and password-level ciphers must be AES-CBC when stated; a missing
		// attribute is let through.
		Require(keyData); Require(enc);

		var hash = HashOf(enc.Attribute("hashAlgorithm")!.Value);
		var spin = (int)enc.Attribute("spinCount")!;
		// The format allows at most 10,000,000 iterations.
		if (spin < 0 || spin > 10_000_000)
			throw new InvalidDataException("The encryption details are damaged.");
		var keyBytes = (int)enc.Attribute("keyBits")! / 8;
		var blockSize = (int)enc.Attribute("blockSize")!;
		var hashSize = (int)enc.Attribute("hashSize")!;
		var encSalt = Convert.FromBase64String((string)enc.Attribute("saltValue")!);

		// Hash the password with the salt, then iterate.
		var h = Hash(hash, encSalt, Encoding.Unicode.GetBytes(password));
		// Each derived key is the spun hash extended by one fixed block, then cut to keyBits/8 or
		// padded with 0x36 bytes; for 256 key bits and SHA-1 the 20-byte hash gets 12 pad bytes.
		byte[] KeyFor(byte[] block) => Fit(Hash(hash, h, block), keyBytes);

		// Iterated hashing folds in a 4-byte block counter, counting up to spin - 1.
		var counter = new byte[4];
		for (var i = 0; i < spin; i++)
		{
			BinaryPrimitives.WriteInt32LittleEndian(counter, i);
			h = Hash(hash, counter, h);
		}

		// The password-level IV is the salt fitted to the block size, shared by all three
		// decryptions below.
		var iv = Fit(encSalt, blockSize);
		var inputKey = KeyFor(VerifierInputBlock);
		var hashKey = KeyFor(VerifierHashBlock);

		var verifierInput = AesCbc(inputKey, iv, Convert.FromBase64String((string)enc.Attribute("encryptedVerifierHashInput")!));
		var verifierHash = AesCbc(hashKey, iv, Convert.FromBase64String((string)enc.Attribute("encryptedVerifierHashValue")!));

		// A wrong password shows up here: the recovered verifier won't hash to the plaintext.
		if (!Hash(hash, verifierInput.AsSpan(0, encSalt.Length).ToArray()).AsSpan(0, hashSize)
				.SequenceEqual(verifierHash.AsSpan(0, hashSize)))
			return null!;

		// The decrypted key value may carry block padding, so it is cut to the key length.
		var fileKey = AesCbc(KeyFor(KeyValueBlock), iv, Convert.FromBase64String((string)enc.Attribute("encryptedKeyValue")!))[..keyBytes];

		// The payload is segmented: an 8-byte total length, then 4096-byte chunks,
		// each with its own IV. Bytes past the declared length are padding.
		var keyDataHash = HashOf(keyData.Attribute("hashAlgorithm")!.Value);
		var keyDataSalt = Convert.FromBase64String((string)keyData.Attribute("saltValue")!);
		var keyDataBlockSize = (int)keyData.Attribute("blockSize")!;
		var total = (long)BinaryPrimitives.ReadUInt64LittleEndian(package);
		// The declared length can't exceed the stored bytes, which also bounds the allocation
		// below.
		if (total < 0 || total > package.Length) throw new InvalidDataException("The encrypted contents are damaged.");
		var plain = new byte[total];
		var offset = 0;
		// The chunk counter restarts at zero and is reused as the IV input for each chunk, so a
		// chunk's IV depends only on its index, not on the bytes before it.
		for (long pos = 8, written = 0; pos < package.Length && written < total; offset++)
		{
			var chunk = (int)Math.Min(4096, package.Length - pos);
			// AES needs whole 16-byte blocks; a trailing fragment shorter than a block is dropped
			// rather than decrypted.
			chunk -= chunk % 16;
			if (chunk == 0) break;
			BinaryPrimitives.WriteInt32LittleEndian(counter, offset);
			var chunkIv = Fit(Hash(keyDataHash, keyDataSalt, counter), keyDataBlockSize);
			var decrypted = AesCbc(fileKey, chunkIv, package.AsSpan((int)pos, chunk).ToArray());
			// The final chunk may hold padding past the declared total; only the bytes still owed
			// are copied.
			var take = (int)Math.Min(decrypted.Length, total - written);
			Array.Copy(decrypted, 0, plain, written, take);
			written += take;
			// Advancing by a fixed 4096 keeps chunk boundaries aligned with the counter even when
			// the last chunk was trimmed.
			pos += 4096;
		}
		return plain;
	}

	private static void Require(XElement e)
	{
		var cipher = (string?)e.Attribute("cipherAlgorithm");
		var chain = (string?)e.Attribute("cipherChaining");
		if (cipher != null && !cipher.Equals("AES", StringComparison.OrdinalIgnoreCase))
			throw new NotSupportedException("This file is encrypted with " + cipher + ", which can't be opened here.");
		if (chain != null && !chain.Equals("ChainingModeCBC", StringComparison.OrdinalIgnoreCase))
			throw new NotSupportedException("This file uses " + chain + " encryption, which can't be opened here.");
	}

	// Standard encryption: AES-ECB keyed from a salt and the password.
	private static byte[] Standard(byte[] info, byte[] package, string password)
	{
		var span = info.AsSpan();
		// The header size is read at offset 8, after the version and flags, and the verifier block
		// begins right after the header.
		var headerSize = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
		var header = span.Slice(12, headerSize);
		var algId = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]);
		var keySizeBits = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
		// CALG_AES_128 / _192 / _256 — the only ciphers this scheme allows.
		if (algId is not (0x660E or 0x660F or 0x6610))
			throw new NotSupportedException("This file uses an older encryption (RC4) that can't be opened here.");

		var verifier = span[(12 + headerSize)..];
		var saltSize = BinaryPrimitives.ReadInt32LittleEndian(verifier);
		var salt = verifier.Slice(4, saltSize).ToArray();
		var encryptedVerifier = verifier.Slice(4 + saltSize, 16).ToArray();
		// The encrypted verifier is a fixed 16 bytes and its hash is read as 32, two AES blocks
		// holding a 20-byte SHA-1.
		var verifierHashSize = BinaryPrimitives.ReadInt32LittleEndian(verifier[(20 + saltSize)..]);
		var encryptedVerifierHash = verifier.Slice(24 + saltSize, 32).ToArray();

		// Salted SHA-1 of the password, iterated 50,000 times with a block counter.
		var h = SHA1.HashData([.. salt, .. Encoding.Unicode.GetBytes(password)]);
		var counter = new byte[4];
		for (var i = 0; i < 50000; i++)
		{
			BinaryPrimitives.WriteInt32LittleEndian(counter, i);
			h = SHA1.HashData([.. counter, .. h]);
		}
		// After the spin, a zero block counter is hashed onto the end, unlike the spin where the
		// counter comes first.
		BinaryPrimitives.WriteInt32LittleEndian(counter, 0);
		h = SHA1.HashData([.. h, .. counter]);

		// Stretch the hash through the 0x36 and 0x5C pads to the key size.
		var inner = new byte[64];
		Array.Fill(inner, (byte)0x36);
		var outer = new byte[64];
		Array.Fill(outer, (byte)0x5C);
		// Only the first 20 bytes of each 64-byte pad are mixed with the hash; the rest keep the
		// plain 0x36 or 0x5C.
		for (var i = 0; i < h.Length; i++)
		{
			inner[i] ^= h[i];
			outer[i] ^= h[i];
		}
		// The two 20-byte digests give 40 bytes, enough for AES-256's 32; AES-128 keeps the first
		// 16.
		var key = SHA1.HashData(inner).Concat(SHA1.HashData(outer)).Take(keySizeBits / 8).ToArray();

		// Check the key is right before trusting the decryption.
		using var aes = Aes.Create();
		aes.Key = key;
		var verifierPlain = aes.DecryptEcb(encryptedVerifier, PaddingMode.None);
		var hashOfVerifier = SHA1.HashData(verifierPlain);
		var hashPlain = aes.DecryptEcb(encryptedVerifierHash, PaddingMode.None);
		// The comparison uses verifierHashSize bytes of the decrypted hash, so it should be 20 to
		// match the SHA-1 output.
		if (!hashOfVerifier.AsSpan().SequenceEqual(hashPlain.AsSpan(0, verifierHashSize)))
			return null!;

		var total = (long)BinaryPrimitives.ReadUInt64LittleEndian(package);
		var body = package.AsSpan(8);
		// ECB decrypts only whole blocks, so a trailing partial block is dropped before
		// decrypting.
		body = body[..(body.Length - body.Length % 16)];
		var plain = aes.DecryptEcb(body, PaddingMode.None);
		if (total < 0 || total > plain.Length) throw new InvalidDataException("The encrypted contents are damaged.");
		return plain[..(int)total];
	}

	private static HashAlgorithmName HashOf(string name) => name.ToUpperInvariant() switch
	{
		"SHA1" or "SHA-1" => HashAlgorithmName.SHA1,
		"SHA256" or "SHA-256" => HashAlgorithmName.SHA256,
		"SHA384" or "SHA-384" => HashAlgorithmName.SHA384,
		"SHA512" or "SHA-512" => HashAlgorithmName.SHA512,
		"MD5" => HashAlgorithmName.MD5,
		_ => throw new NotSupportedException("This file uses the " + name + " hash, which can't be opened here.")
	};

	private static byte[] Hash(HashAlgorithmName name, params byte[][] parts)
	{
		using var hash = IncrementalHash.CreateHash(name);
		foreach (var part in parts) hash.AppendData(part);
		return hash.GetHashAndReset();
	}

	// Pad with 0x36 bytes, or trim, to get the length the cipher expects.
	private static byte[] Fit(byte[] bytes, int length)
	{
		// Longer input is truncated, shorter input is padded with 0x36.
		if (bytes.Length >= length) return bytes[..length];
		var result = new byte[length];
		Array.Fill(result, (byte)0x36);
		bytes.CopyTo(result, 0);
		return result;
	}

	private static byte[] AesCbc(byte[] key, byte[] iv, byte[] data)
	{
		using var aes = Aes.Create();
		aes.Key = key;
		// Padding is off and any trailing partial block is ignored, so callers trim results to the
		// length they need.
		return aes.DecryptCbc(data.AsSpan(0, data.Length - data.Length % 16), iv, PaddingMode.None);
	}
}
