/*
 * Static helpers for symmetric encryption in memory. The DES overloads turn string keys and IVs
 * into 8-byte arrays with StrToKey and push data through a CryptoStream. The string forms write
 * with StreamWriter and read back with StreamReader. EncryptAes and DecryptAes form a pair that
 * AppIni relies on. They derive a 16-byte AES key from pw1 with Rfc2898DeriveBytes, using the
 * UTF-8 bytes of pw2 as salt. The random IV is stored in front of the ciphertext, behind a 4-byte
 * length.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace CaldeVio {

  public static class DSecurity {

    public static string UID = "";
    public static string PWD = "";
    public static string Token = "";

    public static byte[] Encrypt(string PlainText, SymmetricAlgorithm key) {
      return Encrypt(PlainText,key.CreateEncryptor());
    }

    /// <summary>
    /// Closing the writer and the CryptoStream flushes the final padded block; the bytes are taken
    /// only after that.
    /// </summary>
    public static byte[] Encrypt(string PlainText, ICryptoTransform key) {
      var tempstm = new MemoryStream();
      var stream = new CryptoStream(tempstm, key, CryptoStreamMode.Write);
      var writer = new StreamWriter(stream);
      writer.Write(PlainText);
      writer.Close();
      stream.Close();
      byte[] result = tempstm.ToArray();
      tempstm.Close();
      return result;
    }

    public static byte[] Encrypt(byte[] info, ICryptoTransform key) {
      var tempstm = new MemoryStream();
      var stream = new CryptoStream(tempstm, key, CryptoStreamMode.Write);
      stream.Write(info,0,info.Count());
      stream.Close();
      byte[] result = tempstm.ToArray();
      tempstm.Close();
      return result;
    }


    public static byte[] Encrypt(string PlainText,string key,string iv) {
      var cypt = new DESCryptoServiceProvider();
      cypt.Key = StrToKey(key);
      cypt.IV = StrToKey(iv);
      return Encrypt(PlainText,cypt.CreateEncryptor());
    }


    public static byte[] Encrypt(byte[] info,string key,string iv) {
      var cypt = new DESCryptoServiceProvider();
      cypt.Key = StrToKey(key);
      cypt.IV = StrToKey(iv);
      return Encrypt(info, cypt.CreateEncryptor());
    }

    public static byte[] Encrypt(byte[] info, SymmetricAlgorithm key) {
      return Encrypt(info,key.CreateEncryptor());
    }

    public static string Decrypt(byte[] CypherText, SymmetricAlgorithm key) {
      return Decrypt(CypherText,key.CreateDecryptor());
    }

    /// <summary>
    /// The decryptor strips padding, so the text read is exactly the original.
    /// </summary>
    public static string Decrypt(byte[] CypherText, ICryptoTransform key) {
      var tempstm = new MemoryStream(CypherText);
      var stream = new CryptoStream(tempstm, key, CryptoStreamMode.Read);
      var reader = new StreamReader(stream);
      var PlainText = reader.ReadToEnd();
      reader.Close();
      stream.Close();
      tempstm.Close();
      return PlainText;
    }

    /// <summary>
    /// len defaults to the ciphertext length, which bounds the plaintext. ReadAtLeast without
    /// throwing returns the count actually read, and the array is shrunk to it. Example: 16
    /// ciphertext bytes holding 5 plaintext bytes give a 16-byte buffer cut to 5.
    /// </summary>
    public static byte[] DecryptB(byte[] CypherText,ICryptoTransform key,int len=0) {
      var tempstm = new MemoryStream(CypherText);
      var stream = new CryptoStream(tempstm, key, CryptoStreamMode.Read);
      if (len == 0) len = CypherText.Length;
      byte[] PlainText = new byte[len];
      Array.Resize(ref PlainText, stream.ReadAtLeast(PlainText, len, false));
      tempstm.Close();
      return PlainText;
    }

    public static string Decrypt(byte[] CypherText,string key,string iv) {
      var dec = new DESCryptoServiceProvider();
      dec.Key = StrToKey(key);
      dec.IV = StrToKey(iv);
      return Decrypt(CypherText,dec.CreateDecryptor());
    }

    public static byte[] DecryptB(byte[] CypherText,string key,string iv,int len=0) {
      var dec = new DESCryptoServiceProvider();
      dec.Key = StrToKey(key);
      dec.IV = StrToKey(iv);
      return DecryptB(CypherText, dec.CreateDecryptor(), len);
    }

    public static byte[] DecryptB(byte[] CypherText, SymmetricAlgorithm key, int len = 0) {
      return DecryptB(CypherText,key.CreateDecryptor(),len);
    }

    /// <summary>
    /// Returns the live CryptoStream; the caller owns and disposes it, and it reads the in-memory
    /// ciphertext.
    /// </summary>
    public static Stream DecryptS(byte[] CypherText,string key,string iv,int len=0) {
      var dec = new DESCryptoServiceProvider();
      dec.Key = StrToKey(key);
      dec.IV = StrToKey(iv);
      var tempstm = new MemoryStream(CypherText);
      var stream = new CryptoStream(tempstm, dec.CreateDecryptor(), CryptoStreamMode.Read);
      return stream;
    }

    /// <summary>
    /// UID is trimmed and lower-cased, and Password is trimmed. The key comes from Password and the
    /// IV from UID. The plaintext is UID left-padded with '!' to 20 characters, followed by
    /// Password; "Bob" becomes seventeen '!' then "bob".
    /// </summary>
    public static byte[] MakePWD(string UID, string Password) {
      UID = UID.Trim().ToLower();
      Password = Password.Trim();
      var cypt = new DESCryptoServiceProvider();
      cypt.Key = StrToKey(Password);
      cypt.IV = StrToKey(UID);
      return Encrypt(UID.PadLeft(20,'!')+Password,cypt);
    }

    /// <summary>
    /// Blank input becomes "!". Shorter strings are trimmed and padded with '!', and longer ones
    /// are cut to Len characters. Each char is cast to a byte, keeping its low 8 bits. Example:
    /// "abc" gives "abc!!!!!".
    /// </summary>
    public static byte[] StrToKey(string Str,int Len) {
      byte[] Key = new byte[Len];
      if (Str.Trim() == "") Str = "!";
      if (Str.Length < Len) Str = Str.Trim().PadRight(Len, '!');
      for (int i=0;i<Len;i++) Key[i] = (byte)Str[i];
      return Key;
    }

    public static byte[] StrToKey(string Str) {
      return StrToKey(Str, 8);
    }

    /// <summary>
    /// Pads to Len, doubles until at least 2*Len, then takes characters Len to 2*Len-1. Example:
    /// "abcdefghij" doubles to 20 characters and yields "ijabcdef".
    /// </summary>
    public static byte[] StrToIV(string Str, int Len) {
      byte[] Key = new byte[Len];
      if (Str.Trim() == "") Str = "!";
      if (Str.Length < Len) Str = Str.PadRight(Len, '!');
      while (Str.Length < (Len*2)) Str += Str;
      for (int i = Len; i < (Len*2); i++) Key[i - Len] = (byte)Str[i];
      return Key;
    }

    public static byte[] StrToIV(string Str) {
      return StrToIV(Str,8);
    }

    /// <summary>
    /// Layout: 4-byte IV length from BitConverter, the IV, then the ciphertext. Text is encoded as
    /// UTF-16, so DecryptAes must read with Encoding.Unicode. A fresh IV on each call makes equal
    /// inputs encrypt differently. Example: "ab" is 4 bytes, padded to one 16-byte block, for
    /// 4+16+16 = 36 bytes.
    /// </summary>
    public static byte[] EncryptAes(string sdata, string pw1, string pw2) {
      using (Aes aes = new AesManaged()) {
        // Derive a key from the password.
        Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes(pw1, Encoding.UTF8.GetBytes(pw2));
        aes.Key = rdb.GetBytes(16);
        using (var inms = new MemoryStream()) {
          // IV must be read before decryption so write it to the stream.
          inms.Write(BitConverter.GetBytes(aes.IV.Length), 0, sizeof(int));
          inms.Write(aes.IV, 0, aes.IV.Length);
          using (var encStream = new MemoryStream()) {
            using (CryptoStream outStreamDecrypted = new CryptoStream(encStream, aes.CreateEncryptor(), CryptoStreamMode.Write)) {
              byte[] info = Encoding.Unicode.GetBytes(sdata);
              outStreamDecrypted.Write(info,0,info.Length);
              outStreamDecrypted.FlushFinalBlock();
              byte[] edata = new byte[inms.Length + encStream.Length];
              // GetBuffer can be longer than the stream, so only Length bytes are copied from each
              // buffer.
              byte[] buf = inms.GetBuffer();
              for (int i = 0;i<inms.Length;i++) edata[i] = buf[i];
              buf = encStream.GetBuffer();
              for (int i = 0; i < encStream.Length; i++) edata[i+inms.Length] = buf[i];
              return edata;
            }
          }
        }
      }
    }


    /// <summary>
    /// Derives the key the same way, and _ReadByteArray leaves the stream at the ciphertext. AppIni
    /// callers treat any exception here as bad data.
    /// </summary>
    public static string DecryptAes(byte[] data, string pw1, string pw2) {
      // Create a memory stream from the data, this is used a as a crutch to
      // read the fixed size IV from the stream. 
      using (MemoryStream memoryStream = new MemoryStream(data)) {
        using (Aes aes = new AesManaged()) {
          Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes(pw1, Encoding.UTF8.GetBytes(pw2));
          aes.Key = rdb.GetBytes(16);

          // Get the IV from the stream.
          aes.IV = _ReadByteArray(memoryStream);

          CryptoStream outStreamDecrypted = 
            new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read);
          StreamReader outStreamDecryptedReader = new StreamReader(outStreamDecrypted,Encoding.Unicode);
          string sret = outStreamDecryptedReader.ReadToEnd();
          outStreamDecryptedReader.Dispose();
          outStreamDecrypted.Dispose();
          return sret;
        }
      }
    }

    /// <summary>
    /// Reads a 4-byte length, then that many bytes; a short read throws SystemException, and a
    /// negative length fails when the array is created.
    /// </summary>
    public static byte[] _ReadByteArray(Stream s) {
      byte[] rawLength = new byte[sizeof(int)];
      if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length) {
        throw new SystemException("Stream did not contain properly formatted byte array");
      }

      byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
      if (s.Read(buffer, 0, buffer.Length) != buffer.Length) {
        throw new SystemException("Did not read byte array properly");
      }
      return buffer;
    }

  }
}
