using System.Buffers.Binary;
using SharpCompress.Compressors.LZMA;

namespace RENDAREN.Firmware.Core.Sources;

/// <summary>The LZMA GUIDed section body: 5 property bytes, the 64-bit decompressed size, then the raw LZMA stream.</summary>
public static class LzmaSection
{
    public static byte[] Decompress(byte[] data)
    {
        if (data.Length < 13) throw new InvalidDataException("LZMA section is shorter than its header.");
        var size = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(5));
        if (size < 0 || size > 256L << 20) throw new InvalidDataException($"LZMA section declares {size} bytes.");
        var output = new byte[size];
        try
        {
            using var lzma = new LzmaStream(data.AsSpan(0, 5).ToArray(), new MemoryStream(data, 13, data.Length - 13), data.Length - 13, size);
            for (var read = 0; read < size;)
            {
                var n = lzma.Read(output, read, (int)size - read);
                if (n <= 0) throw new InvalidDataException("LZMA stream ends early.");
                read += n;
            }
        }
        catch (SharpCompress.Common.SharpCompressException ex)
        {
            throw new InvalidDataException("LZMA stream is invalid: " + ex.Message, ex);
        }
        return output;
    }
}

/// <summary>EFI 1.1 (position bits 4) and Tiano (position bits 5) decompression: header CompSize, OrigSize, then Huffman-coded LZ77 blocks.</summary>
public static class EfiDecompressor
{
    private const int NC = 510, NT = 19, NPT = 31, MaxNp = 31, CBit = 9, TBit = 5;

    public static byte[] Decompress(byte[] source, bool tiano)
    {
        if (source.Length < 8) throw new InvalidDataException("Compressed data is shorter than its header.");
        var compressed = BinaryPrimitives.ReadUInt32LittleEndian(source);
        var original = BinaryPrimitives.ReadUInt32LittleEndian(source.AsSpan(4));
        if (compressed > source.Length - 8 || original > 256u << 20) throw new InvalidDataException("Compressed data header is invalid.");
        return new Decoder(source, (int)compressed, (int)original, tiano ? 5 : 4).Run();
    }

    private sealed class Decoder(byte[] source, int compSize, int origSize, int pBit)
    {
        private readonly byte[] _out = new byte[origSize];
        private readonly ushort[] _left = new ushort[2 * NC - 1], _right = new ushort[2 * NC - 1], _cTable = new ushort[4096], _ptTable = new ushort[256];
        private readonly byte[] _cLen = new byte[NC], _ptLen = new byte[NPT];
        private uint _bitBuf, _subBitBuf;
        private int _bitCount, _in = 8, _blockSize;

        private void Fill(int n)
        {
            _bitBuf = n >= 32 ? 0 : _bitBuf << n;
            while (n > _bitCount)
            {
                n -= _bitCount;
                _bitBuf |= n >= 32 ? 0 : _subBitBuf << n;
                _subBitBuf = compSize-- > 0 ? source[_in++] : 0u;
                if (compSize < 0) compSize = 0;
                _bitCount = 8;
            }
            _bitCount -= n;
            _bitBuf |= _subBitBuf >> _bitCount;
        }

        private int Bits(int n)
        {
            var value = (int)(_bitBuf >> (32 - n));
            Fill(n);
            return value;
        }

        private void MakeTable(int chars, byte[] lengths, int tableBits, ushort[] table)
        {
            var count = new ushort[17];
            var start = new ushort[18];
            var weight = new ushort[17];
            for (var i = 0; i < chars; i++) count[lengths[i] > 16 ? throw Bad() : lengths[i]]++;
            for (var i = 1; i <= 16; i++) start[i + 1] = (ushort)(start[i] + (count[i] << (16 - i)));
            if (start[17] != 0) throw Bad();
            var ju = 16 - tableBits;
            for (var i = 1; i <= tableBits; i++)
            {
                start[i] >>= ju;
                weight[i] = (ushort)(1 << (tableBits - i));
            }
            for (var i = tableBits + 1; i <= 16; i++) weight[i] = (ushort)(1 << (16 - i));
            var k = start[tableBits + 1] >> ju;
            if (k != 0) Array.Clear(table, k, (1 << tableBits) - k);
            int avail = chars, mask = 1 << (15 - tableBits);
            for (var ch = 0; ch < chars; ch++)
            {
                int len = lengths[ch];
                if (len == 0) continue;
                var next = (ushort)(start[len] + weight[len]);
                if (len <= tableBits)
                {
                    if (start[len] >= next || next > 1 << tableBits) throw Bad();
                    for (int i = start[len]; i < next; i++) table[i] = (ushort)ch;
                }
                else
                {
                    int code = start[len];
                    ushort[] array = table;
                    var at = code >> ju;
                    for (var i = len - tableBits; i != 0; i--)
                    {
                        if (array[at] == 0 && avail < 2 * NC - 1)
                        {
                            _right[avail] = _left[avail] = 0;
                            array[at] = (ushort)avail++;
                        }
                        if (array[at] < 2 * NC - 1)
                        {
                            var node = array[at];
                            array = (code & mask) != 0 ? _right : _left;
                            at = node;
                        }
                        code <<= 1;
                    }
                    array[at] = (ushort)ch;
                }
                start[len] = next;
            }
        }

        private static InvalidDataException Bad() => new("Compressed data has a bad Huffman table.");

        private int Walk(int value, int limit, int bits)
        {
            for (var mask = 1u << (31 - bits); value >= limit; mask >>= 1)
                value = (_bitBuf & mask) != 0 ? _right[value] : _left[value];
            return value;
        }

        private void ReadPtLen(int nn, int nbit, int special)
        {
            var number = Bits(nbit);
            if (number == 0)
            {
                var ch = (ushort)Bits(nbit);
                Array.Fill(_ptTable, ch);
                Array.Clear(_ptLen, 0, nn);
                return;
            }
            var index = 0;
            while (index < number && index < NPT)
            {
                var ch = (int)(_bitBuf >> 29);
                if (ch == 7)
                    for (var mask = 1u << 28; (mask & _bitBuf) != 0; mask >>= 1) ch++;
                Fill(ch < 7 ? 3 : ch - 3);
                _ptLen[index++] = (byte)ch;
                if (index == special)
                    for (var skip = Bits(2); skip > 0 && index < NPT; skip--) _ptLen[index++] = 0;
            }
            while (index < nn && index < NPT) _ptLen[index++] = 0;
            MakeTable(nn, _ptLen, 8, _ptTable);
        }

        private void ReadCLen()
        {
            var number = Bits(CBit);
            if (number == 0)
            {
                var ch = (ushort)Bits(CBit);
                Array.Clear(_cLen, 0, NC);
                Array.Fill(_cTable, ch);
                return;
            }
            var index = 0;
            while (index < number && index < NC)
            {
                var ch = Walk(_ptTable[_bitBuf >> 24], NT, 8);
                Fill(_ptLen[ch]);
                if (ch <= 2)
                {
                    var zeros = ch == 0 ? 1 : ch == 1 ? Bits(4) + 3 : Bits(CBit) + 20;
                    for (; zeros > 0 && index < NC; zeros--) _cLen[index++] = 0;
                }
                else _cLen[index++] = (byte)(ch - 2);
            }
            Array.Clear(_cLen, index, NC - index);
            MakeTable(NC, _cLen, 12, _cTable);
        }

        private int DecodeC()
        {
            if (_blockSize == 0)
            {
                _blockSize = Bits(16);
                ReadPtLen(NT, TBit, 3);
                ReadCLen();
                ReadPtLen(MaxNp, pBit, -1);
            }
            _blockSize--;
            var index = Walk(_cTable[_bitBuf >> 20], NC, 12);
            Fill(_cLen[index]);
            return index;
        }

        private int DecodeP()
        {
            var value = Walk(_ptTable[_bitBuf >> 24], MaxNp, 8);
            Fill(_ptLen[value]);
            return value > 1 ? (1 << (value - 1)) + Bits(value - 1) : value;
        }

        public byte[] Run()
        {
            Fill(32);
            for (var written = 0; written < origSize;)
            {
                var ch = DecodeC();
                if (ch < 256) _out[written++] = (byte)ch;
                else
                {
                    var from = written - DecodeP() - 1;
                    if (from < 0) throw new InvalidDataException("Compressed data refers before its start.");
                    for (var count = ch - 253; count > 0 && written < origSize; count--) _out[written++] = _out[from++];
                }
            }
            return _out;
        }
    }
}
