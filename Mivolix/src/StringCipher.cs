/*
 * Encrypts strings to Base64 text with DES and decrypts them back. Both the key and the IV are
 * derived from the same password bytes through ResizeBytes. Encrypt and Decrypt each build a
 * provider and set Key and IV. They hand the stream work to a private overload and dispose
 * everything in finally blocks. ArgumentException from that work is rethrown as
 * CryptographicException. WriteEncryptedElement catches that exception and writes the input
 * unchanged instead.
 */
using System;
using System.Text;

using System.Xml;
using System.Security.Cryptography;

static class StringCipher
{
public static string Encrypt(string s, string passwd)
{
	byte[] indata = System.Text.Encoding.UTF8.GetBytes(s);
	DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
	try {
		byte[] pass = System.Text.Encoding.UTF8.GetBytes(passwd);
		// Key and IV lengths come from the provider's defaults, 8 bytes each for DES, so the
		// password bytes are fitted to that size.
		provider.Key = ResizeBytes(pass, provider.Key.Length);
		provider.IV = ResizeBytes(pass, provider.IV.Length);
		try {
			return Encrypt(indata, provider);
		} catch(System.ArgumentException) {
			throw new CryptographicException();
		}
	} finally {
		provider.Dispose();
	}
}
private static string Encrypt(byte[] indata, DESCryptoServiceProvider provider)
{
	System.IO.MemoryStream ms = new System.IO.MemoryStream();
	try {
		using(ICryptoTransform encryptor = provider.CreateEncryptor()) {
			CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
			try {
				cs.Write(indata, 0, indata.Length);
				// FlushFinalBlock writes the final padded block. Without it, the last partial
				// block would be missing from ms.
				cs.FlushFinalBlock();
			} finally {
				cs.Dispose();
			}
			// ToArray still returns the written bytes even if disposing cs has closed ms.
			return Convert.ToBase64String(ms.ToArray());
		}
	} finally {
		ms.Dispose();
	}
}

public static string Decrypt(string s, string passwd)
{
	DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
	try {
		byte[] pass = System.Text.Encoding.UTF8.GetBytes(passwd);
		provider.Key = ResizeBytes(pass, provider.Key.Length);
		provider.IV = ResizeBytes(pass, provider.IV.Length);

		// A string that isn't valid Base64 throws FormatException here, which the
		// ArgumentException handler below does not convert.
		System.IO.MemoryStream ms = new System.IO.MemoryStream(Convert.FromBase64String(s));
		try {
			return Decrypt(provider, ms);
		} finally {
			ms.Dispose();
		}
	} catch (ArgumentException) {
		throw new CryptographicException();
	} finally {
		provider.Dispose();
	}
}
private static string Decrypt(DESCryptoServiceProvider provider, System.IO.MemoryStream ms)
{
	using (ICryptoTransform decryptor = provider.CreateDecryptor()) {
		CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
		try {
			System.IO.StreamReader sr = new System.IO.StreamReader(cs, System.Text.Encoding.UTF8);
			try {
				return sr.ReadToEnd();
			} finally {
				sr.Dispose();
			}
		} finally {
			cs.Dispose();
		}
	}
}

private static byte[] ResizeBytes(byte[] indata, int len)
{
	byte[] outdata = new byte[len];

	// Shorter input is copied and zero-padded, while longer input is XOR-folded cyclically. For
	// example, with len 8, a 10-byte input copies bytes 0–7, then XORs bytes 8 and 9 into
	// positions 0 and 1.
	if (indata.Length <= len) {
		for (int i = 0; i < indata.Length; i++) {
			outdata[i] = indata[i];
		}
	} else {
		int idx = 0;
		for (int i = 0; i < indata.Length; i++) {
			outdata[idx++] ^= indata[i];
			if (idx >= outdata.Length) {
				idx = 0;
			}
		}
	}

	return outdata;
}

public static void WriteEncryptedElement(XmlWriter writer, string elem, string s, string passwd)
{
	// Empty strings are written as they are, so no ciphertext is produced for them.
	if (s.Length == 0) {
		writer.WriteElementString(elem, s);
		return;
	}

	try {
		string result = StringCipher.Encrypt(s, passwd);
		writer.WriteElementString(elem, result);
	} catch (CryptographicException) {
		writer.WriteElementString(elem, s);
	}
}
}
