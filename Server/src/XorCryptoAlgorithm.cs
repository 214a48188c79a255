using System;
using System.IO;
using System.Security.Cryptography;

internal sealed class XorCryptoAlgorithm : SymmetricAlgorithm, ICryptoTransform, IDisposable {
  // Fields
  private RandomNumberGenerator random = RandomNumberGenerator.Create();

  // Methods
  public XorCryptoAlgorithm() {
    this.LegalKeySizesValue = new KeySizes[] { new KeySizes(0x80, 0x80, 0) };
    this.KeySize = 0x80;
    this.LegalBlockSizesValue = new KeySizes[] { new KeySizes(0x80, 0x80, 0) };
    this.BlockSize = 0x80;
  }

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
    byte[] numArray = new byte[0x10];
    this.random.GetBytes(numArray);
    this.IV = numArray;
  }

  public override void GenerateKey() {
    byte[] numArray = new byte[0x10];
    this.random.GetBytes(numArray);
    this.Key = numArray;
  }

  public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
    int length = this.Key.Length;
    int num2 = this.IV.Length;
    for (int i = 0; i < inputCount; i++) {
      int num4 = this.IV[i % num2];
      outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ this.Key[num4 % length]);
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
