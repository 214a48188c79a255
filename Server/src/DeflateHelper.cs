/*
 * Decompresses a Deflate-style bit stream read from a Stream, in which block type 4 is a stored
 * block whose 16-bit length is XORed with a constant, type 6 uses the fixed Huffman tables and
 * type 5 carries its own code lengths. CopyDecompressed pumps InflateReader, which pulls bits
 * through BitReader, parses block headers and decodes Huffman symbols with DeflateTables. Every
 * output byte is also written to a SlidingWindow, so later back-references can copy from it.
 * InflateReader keeps its place between calls (current block, stored bytes left, a partly copied
 * match), so callers may ask for output in chunks of any size.
 */
using System;

internal sealed class DeflateHelper {
  public static void CopyDecompressed(global::System.IO.Stream input, global::System.IO.Stream output) {
    // ReadDecompressed returns 0 only at end of stream here, since count is never 0, so the loop
    // copies everything.
    byte[] buffer = new byte[81920];
    DeflateHelper.InflateReader reader = new DeflateHelper.InflateReader(input);
    while (true) {
      int count = reader.ReadDecompressed(buffer, 0, buffer.Length);
      if (count <= 0) {
        break;
      }
      output.Write(buffer, 0, count);
    }
  }

  /// <summary>
  /// Holds the decoder state across calls. A blockType of -1 means no block is open, and the next
  /// read parses a header first.
  /// </summary>
  public sealed class InflateReader {
    private DeflateHelper.BitReader bitReader;

    private HuffmanTableSet tables;

    /// <summary>
    /// Set from the first header bit. Once a final block is finished, the next header read reports
    /// end of stream.
    /// </summary>
    private bool isFinalBlock;

    /// <summary>
    /// Bytes still to copy from the current stored block.
    /// </summary>
    private int storedRemaining;

    private long blockStartBits;

    private long blockEndBits;

    private bool endOfStream;

    /// <summary>
    /// Together with pendingDistance, this holds the rest of a back-reference that did not fit in
    /// the caller's buffer. ReadBlock finishes it before decoding anything new.
    /// </summary>
    private int pendingLength;

    private bool endOfBlock;

    private DeflateHelper.SlidingWindow window = new DeflateHelper.SlidingWindow(32769);

    private int blockType = -1;

    private int pendingDistance = -1;

    public InflateReader(global::System.IO.Stream input) {
      this.bitReader = new DeflateHelper.BitReader(input);
    }

    /// <summary>
    /// Loops over header parsing and block reading until count bytes are written. It returns fewer
    /// only when the stream ends, and 0 means nothing is left.
    /// </summary>
    public int ReadDecompressed(byte[] buffer, int offset, int count) {
      if (count == 0 || this.endOfStream) {
        return 0;
      }
      int total = 0;
      while (total < count) {
        while (this.blockType < 0 && !this.endOfStream) {
          this.endOfStream = !this.ReadBlockHeader();
        }
        if (this.endOfStream) {
          break;
        }
        int read = this.ReadBlock(buffer, offset + total, count - total);
        // A 0 from ReadBlock means the current block is used up. Clearing blockType makes the next
        // pass parse a new header.
        if (read <= 0) {
          this.blockType = -1;
        } else {
          total += read;
        }
      }
      return total;
    }

    /// <summary>
    /// Returns false when the block just finished was marked final; otherwise it reads one header
    /// and returns true.
    /// </summary>
    private bool ReadBlockHeader() {
      if (this.isFinalBlock) {
        return false;
      }
      this.blockStartBits = this.bitReader.totalBitsRead;
      this.isFinalBlock = this.bitReader.ReadBits(1) > 0;
      this.blockType = this.bitReader.ReadBits(3);
      if (this.blockType == 4) {
        // Stored data starts on a byte boundary, so the leftover bits of the current byte are
        // dropped before the length is read.
        this.bitReader.AlignToByte();
        this.storedRemaining = this.bitReader.ReadBits(16) ^ 24724;
        this.tables = null;
        // Marking the block as ended keeps the Huffman branch of ReadBlock from ever running on
        // stored data.
        this.endOfBlock = true;
      } else if (this.blockType == 6) {
        this.storedRemaining = 0;
        this.tables = DeflateTables.FixedTables;
        this.endOfBlock = false;
      } else if (this.blockType == 5) {
        HuffmanCode[] literalCodes;
        HuffmanCode[] distanceCodes;
        this.ReadDynamicCodes(this.bitReader, out literalCodes, out distanceCodes);
        this.storedRemaining = 0;
        this.tables = DeflateTables.BuildTableSet(literalCodes, distanceCodes);
        this.endOfBlock = false;
      }
      this.blockEndBits = this.bitReader.totalBitsRead;
      return true;
    }

    /// <summary>
    /// Copies stored bytes, or decodes symbols until count bytes are written or symbol 256 appears.
    /// It returns the number of bytes written, which is 0 once the block has nothing left.
    /// </summary>
    private int ReadBlock(byte[] buffer, int offset, int count) {
      int start = offset;
      if (this.blockType == 4) {
        if (this.storedRemaining > 0) {
          int chunk = global::System.Math.Min(count, this.storedRemaining);
          this.bitReader.ReadRaw(buffer, offset, chunk);
          this.window.WriteBytes(buffer, offset, chunk);
          this.storedRemaining -= chunk;
          count -= chunk;
          offset += chunk;
        }
      } else if (!this.endOfBlock) {
        if (this.pendingLength > 0) {
          this.CopyMatch(buffer, ref offset, ref count);
        }
        if (count > 0) {
          do {
            int symbol = DecodeSymbol(this.bitReader, this.tables.Literals);
            // endOfBlock stays true, so every later call for this block returns 0 and lets the
            // reader move to the next header.
            this.endOfBlock = symbol == 256;
            if (this.endOfBlock) {
              break;
            }
            if (symbol < 256) {
              buffer[offset++] = (byte)symbol;
              this.window.WriteByte((byte)symbol);
              count--;
              continue;
            }
            // A symbol from 257 to 285 is a length code followed by a distance code. CopyMatch may
            // write only part of the match and leave the rest in pendingLength.
            if (symbol <= 285) {
              int length = ReadLength(this.bitReader, symbol);
              int distance = ReadDistance(this.bitReader, this.tables.Distances);
              this.pendingDistance = distance;
              this.pendingLength = length;
              this.CopyMatch(buffer, ref offset, ref count);
            }
          } while (count > 0);
        }
      }
      this.blockEndBits = this.bitReader.totalBitsRead;
      return offset - start;
    }

    /// <summary>
    /// Writes min(pendingLength, count) bytes of the match and keeps the remainder pending. The
    /// bytes are also appended to the window, so a resumed match reads the bytes it has just
    /// produced.
    /// </summary>
    private void CopyMatch(byte[] buffer, ref int offset, ref int count) {
      int length = global::System.Math.Min(this.pendingLength, count);
      // Only up to distance bytes exist before the copy starts, so the chunk is repeated. For
      // example, distance 3 and length 7 fetch "abc" and write abc, abc, a.
      byte[] history = this.window.CopyFromHistory(this.pendingDistance, global::System.Math.Min(length, this.pendingDistance));
      count = count - length;
      this.pendingLength -= length;
      while (length > history.Length) {
        global::System.Array.Copy(history, 0, buffer, offset, history.Length);
        offset = offset + history.Length;
        length -= history.Length;
        this.window.WriteBytes(history, 0, history.Length);
      }
      global::System.Array.Copy(history, 0, buffer, offset, length);
      offset = offset + length;
      this.window.WriteBytes(history, 0, length);
    }

    /// <summary>
    /// Returns true if all count bytes were skipped, and false if the stream ended first.
    /// </summary>
    public bool SkipBytes(int count) {
      byte[] array = new byte[1024];
      int bytesRead;
      while (count > 0 && (bytesRead = this.ReadDecompressed(array, 0, global::System.Math.Min(1024, count))) > 0) {
        count -= bytesRead;
      }
      return count <= 0;
    }

    public void Drain() {
      byte[] buffer = new byte[1024];
      while (this.ReadDecompressed(buffer, 0, 1024) > 0) {
      }
    }

    /// <summary>
    /// Walks the code tree one bit per level, taking One on a 1 bit, until it reaches a leaf.
    /// </summary>
    private static int DecodeSymbol(DeflateHelper.BitReader reader, HuffmanTable table) {
      while (table != null && !table.IsLeaf) {
        table = ((reader.ReadBits(1) > 0) ? table.One : table.Zero);
      }
      return table.Symbol;
    }

    /// <summary>
    /// The length is the base for the symbol plus any extra bits, read least-significant bit first.
    /// </summary>
    private static int ReadLength(DeflateHelper.BitReader reader, int symbol) {
      int result;
      int extraBits;
      DeflateTables.GetLengthBase(symbol, out result, out extraBits);
      if (extraBits > 0) {
        return result + reader.ReadBits(extraBits);
      }
      return result;
    }

    private static int ReadDistance(DeflateHelper.BitReader reader, HuffmanTable table) {
      int symbol = DecodeSymbol(reader, table);
      int result = DeflateTables.DistanceBase[symbol];
      int extraBits = DeflateTables.DistanceExtraBits[symbol];
      if (extraBits <= 0) {
        return result;
      }
      int extra = reader.ReadBits(extraBits);
      return result + extra;
    }

    /// <summary>
    /// Header counts: 257 to 288 literal codes, 1 to 32 distance codes and 4 to 19 code-length
    /// codes. Each code-length code has a 3-bit length, stored in CodeLengthOrder order. Lengths
    /// left unread stay 0.
    /// </summary>
    private void ReadDynamicCodes(DeflateHelper.BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes) {
      int literalCount = reader.ReadBits(5) + 257;
      int distanceCount = reader.ReadBits(5) + 1;
      int codeLengthCount = reader.ReadBits(4) + 4;
      int[] order = DeflateTables.CodeLengthOrder;
      int[] codeLengthLengths = new int[19];
      for (int i = 0; i < codeLengthCount; i++) {
        codeLengthLengths[order[i]] = reader.ReadBits(3);
      }
      HuffmanTable codeLengthTable = DeflateTables.BuildTable(DeflateTables.CreateCodes(codeLengthLengths));
      // The literal and distance lengths are decoded as one run and then split, so a repeat code
      // may span both tables.
      int[] lengths = ReadCodeLengths(reader, codeLengthTable, literalCount + distanceCount);
      literalCodes = new HuffmanCode[literalCount];
      for (int j = 0; j < literalCount; j++) {
        literalCodes[j].Length = lengths[j];
      }
      DeflateTables.AssignCodes(literalCodes);
      distanceCodes = new HuffmanCode[distanceCount];
      for (int k = 0; k < distanceCount; k++) {
        distanceCodes[k].Length = lengths[k + literalCount];
      }
      DeflateTables.AssignCodes(distanceCodes);
    }

    /// <summary>
    /// Symbols 0 to 15 are lengths. 16 repeats the previous length 3 to 6 times, 17 gives 3 to 10
    /// zeros and 18 gives 11 to 138 zeros.
    /// </summary>
    private static int[] ReadCodeLengths(DeflateHelper.BitReader reader, HuffmanTable table, int count) {
      int[] lengths = new int[count];
      int index = 0;
      while (index < count) {
        int symbol = DecodeSymbol(reader, table);
        if (symbol < 16) {
          lengths[index] = symbol;
        } else if (symbol == 16) {
          int repeat = reader.ReadBits(2) + 3;
          for (int r = 0; r < repeat; r++) {
            lengths[index + r] = lengths[index - 1];
          }
          // The index grows by one less than the run because the index++ below adds the last step.
          index += repeat - 1;
        } else if (symbol == 17) {
          int zeros = reader.ReadBits(3) + 3;
          // Zeros need no write, since a new int array already holds 0.
          index += zeros - 1;
        } else if (symbol == 18) {
          int zeros = reader.ReadBits(7) + 11;
          index += zeros - 1;
        }
        index++;
      }
      return lengths;
    }
  }

  /// <summary>
  /// Reads bits least-significant first. bitBuffer holds bitCount bits, and the lowest bitPosition
  /// of them have already been used.
  /// </summary>
  private sealed class BitReader {
    internal BitReader(global::System.IO.Stream stream) {
      this.stream = stream;
    }

    internal int ReadBits(int count) {
      this.totalBitsRead += count;
      // Fetches whole bytes until enough unused bits exist. Each new byte is placed above the bits
      // already held.
      for (int missing = count - (this.bitCount - this.bitPosition); missing > 0; missing -= 8) {
        this.bitBuffer |= checked((uint)this.stream.ReadByte()) << this.bitCount;
        this.bitCount += 8;
      }
      // For example, with count 3, bitPosition 2 and buffer 0b10110100, this gives 0b101101 masked
      // with 0b111, which is 5.
      int bits = (int)(this.bitBuffer >> this.bitPosition & (uint)((1 << count) - 1));
      this.bitPosition += count;
      // Emptying or compacting the buffer keeps fewer than 8 used bits in it, so new bytes fit in
      // the uint.
      if (this.bitCount == this.bitPosition) {
        this.bitCount = (this.bitPosition = 0);
        this.bitBuffer = 0U;
      } else if (this.bitPosition >= 8) {
        this.bitBuffer >>= this.bitPosition;
        this.bitCount -= this.bitPosition;
        this.bitPosition = 0;
      }
      return bits;
    }

    /// <summary>
    /// Drops the unread bits of the byte in progress and counts them as read, so totalBitsRead
    /// stays a bit offset into the stream.
    /// </summary>
    internal void AlignToByte() {
      if (this.bitCount != this.bitPosition) {
        this.totalBitsRead += (long)(this.bitCount - this.bitPosition);
      }
      this.bitCount = (this.bitPosition = 0);
      this.bitBuffer = 0U;
    }

    /// <summary>
    /// Reads straight from the stream and bypasses the bit buffer, so it belongs right after
    /// AlignToByte. The count grows by the bytes actually returned.
    /// </summary>
    internal void ReadRaw(byte[] buffer, int offset, int count) {
      int bytesRead = this.stream.Read(buffer, offset, count);
      this.totalBitsRead += (long)(bytesRead << 3);
    }

    private uint bitBuffer;

    private int bitPosition;

    private int bitCount;

    private global::System.IO.Stream stream;

    internal long totalBitsRead;
  }

  /// <summary>
  /// A ring buffer of the last size output bytes. position is the next slot to write, and older
  /// bytes are overwritten after a wrap.
  /// </summary>
  private sealed class SlidingWindow {
    private byte[] buffer;

    private int position;

    internal int size;

    internal long totalWritten;

    internal SlidingWindow(int size) {
      this.size = size;
      this.buffer = new byte[size];
    }

    internal void WriteByte(byte value) {
      this.buffer[this.position++] = value;
      if (this.position >= this.size) {
        this.position = 0;
      }
      this.totalWritten += 1L;
    }

    internal void WriteBytes(byte[] data, int offset, int count) {
      this.totalWritten += (long)count;
      if (count >= this.size) {
        // Only the last size bytes of a long write can matter, so they fill the whole buffer in
        // order and position restarts at 0.
        global::System.Array.Copy(data, offset + count - this.size, this.buffer, 0, this.size);
        this.position = 0;
        return;
      }
      // For example, with size 10, position 8 and count 5, two bytes go to slots 8–9, three go to
      // 0–2, and position becomes 3.
      if (this.position + count > this.size) {
        int firstPart = this.size - this.position;
        int secondPart = this.position + count - this.size;
        global::System.Array.Copy(data, offset, this.buffer, this.position, firstPart);
        global::System.Array.Copy(data, offset + firstPart, this.buffer, 0, secondPart);
        this.position = secondPart;
        return;
      }
      global::System.Array.Copy(data, offset, this.buffer, this.position, count);
      this.position += count;
      if (this.position == this.size) {
        this.position = 0;
      }
    }

    /// <summary>
    /// Returns count bytes starting distance bytes back from position. For example, with size 10,
    /// position 2, distance 5 and count 4: wrapped is 3, so slots 7–9 are copied, then slot 0.
    /// </summary>
    internal byte[] CopyFromHistory(int distance, int count) {
      byte[] array = new byte[count];
      if (this.position >= distance) {
        global::System.Array.Copy(this.buffer, this.position - distance, array, 0, count);
      } else {
        int wrapped = distance - this.position;
        if (wrapped < count) {
          global::System.Array.Copy(this.buffer, this.size - wrapped, array, 0, wrapped);
          global::System.Array.Copy(this.buffer, 0, array, wrapped, count - wrapped);
        } else {
          global::System.Array.Copy(this.buffer, this.size - wrapped, array, 0, count);
        }
      }
      return array;
    }
  }
}
