/*
 * A 128-bit-key SymmetricAlgorithm that acts as its own ICryptoTransform. Each byte is XORed with
 * a key byte chosen by the IV. Encryption and decryption are the same operation, so both factory
 * methods return this instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal sealed class XorCryptoAlgorithm : SymmetricAlgorithm, ICryptoTransform, IDisposable {
  // Fields
  private RandomNumberGenerator random = RandomNumberGenerator.Create();

  // Methods
  public XorCryptoAlgorithm() {
    // Key and block sizes are fixed at 128 bits, which matches the 16-byte random key and IV and
    // the block size properties below.
    this.LegalKeySizesValue = new KeySizes[] { new KeySizes(0x80, 0x80, 0) };
    this.KeySize = 0x80;
    this.LegalBlockSizesValue = new KeySizes[] { new KeySizes(0x80, 0x80, 0) };
    this.BlockSize = 0x80;
  }

  /// <summary>
  /// Copies the given key and IV into the current arrays and assigns them back, then returns this
  /// object as the transform.
  /// </summary>
  public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
    byte[] key = this.Key;
    rgbKey.CopyTo(key, 0);
    this.Key = key;
    byte[] iv = this.IV;
    rgbIV.CopyTo(iv, 0);
    this.IV = iv;
    return this;
  }

  public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
    byte[] key = this.Key;
    rgbKey.CopyTo(key, 0);
    this.Key = key;
    byte[] iv = this.IV;
    rgbIV.CopyTo(iv, 0);
    this.IV = iv;
    return this;
  }

  public override void GenerateIV() {
    byte[] randomIv = new byte[0x10];
    this.random.GetBytes(randomIv);
    this.IV = randomIv;
  }

  public override void GenerateKey() {
    byte[] randomKey = new byte[0x10];
    this.random.GetBytes(randomKey);
    this.Key = randomKey;
  }

  /// <summary>
  /// The IV index restarts at 0 on every call, so each call is transformed independently of earlier
  /// ones.
  /// </summary>
  public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
    int length = this.Key.Length;
    int ivLength = this.IV.Length;
    for (int i = 0; i < inputCount; i++) {
      int ivByte = this.IV[i % ivLength];
      // For example, with IV[0] = 19 and a 16-byte key, byte 0 is XORed with Key[3].
      outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ this.Key[ivByte % length]);
    }
    return inputCount;
  }

  public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
    byte[] outputBuffer = new byte[inputCount];
    this.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, 0);
    return outputBuffer;
  }

  // Properties
  public bool CanReuseTransform {
    get {
      return true;
    }
  }

  public bool CanTransformMultipleBlocks {
    get {
      return true;
    }
  }

  public int InputBlockSize {
    get {
      return 0x10;
    }
  }

  public int OutputBlockSize {
    get {
      return 0x10;
    }
  }

}
