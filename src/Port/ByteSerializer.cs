/*
 * Reads and writes a compact binary format over one in-memory stream: little-endian 32- and 16-bit
 * integers, raw float bits, single-byte bools and keys, and UTF-8 strings with a 16-bit length
 * prefix. A writer calls BeginWrite, which empties the stream and, when magic is enabled, writes
 * the static Magic value first. A reader calls BeginRead to check that value, so both sides must
 * agree on useMagic and on Magic or reading fails with WrongByteMagicException.
 */
namespace Port {
public class ByteSerializer {
    internal static int Magic;

    readonly bool _useMagic;
    readonly System.IO.MemoryStream _stream = new System.IO.MemoryStream();
    /// <summary>
    /// Scratch space shared by the fixed-size reads and writes and by Write(string), which copies
    /// encoded bytes through it in 128-byte chunks.
    /// </summary>
    readonly byte[] _buffer = new byte[128];

    public ByteSerializer(bool useMagic = true) {
        _useMagic = useMagic;
    }

    /// <summary>
    /// Only rewinds and keeps the length, so data written earlier or loaded by WriteAll can be read
    /// again from the start.
    /// </summary>
    public void Reset() {
        _stream.Position = 0;
    }

    /// <summary>
    /// Returns true or throws, and never returns false.
    /// </summary>
    public bool BeginRead() {
        if (!_useMagic) return true;
        bool magicOk = ReadInt() == Magic;
        if (magicOk == false) throw new WrongByteMagicException();
        return magicOk;
    }

    public byte EndKey { get { return 0; } }
    public byte ReadKey() { return ReadByte(); }
    public byte ReadByte() {
        if(_stream.Read(_buffer, 0, 1) != 1) throw (new System.Exception("Invalid buffer (byte)"));
        return _buffer[0];
    }
    public bool ReadBool() {
        int v = _stream.ReadByte();
        if(v < 0) throw (new System.Exception("ReadBool() failed"));
        // Any nonzero byte reads as true, while Write(bool) only ever writes 1 or 0.
        return v > 0;
    }
    /// <summary>
    /// Reinterprets the bits of the little-endian int as a float, which mirrors how Write(float)
    /// stores them.
    /// </summary>
    public unsafe float ReadFloat() {
        int n = ReadInt();
        return *(float*)&n;
    }
    public int ReadInt() {
        if(_stream.Read(_buffer, 0, 4) != 4) throw (new System.Exception("Invalid buffer (int)"));
        return _buffer[0] | (_buffer[1] << 8) | (_buffer[2] << 16) | (_buffer[3] << 24);
    }

    /// <summary>
    /// There is no sign extension, so the result lies between 0 and 65535.
    /// </summary>
    public int ReadInt16() {
        if(_stream.Read(_buffer, 0, 2) != 2) throw (new System.Exception("Invalid buffer (int16)"));
        return _buffer[0] | (_buffer[1] << 8);
    }

    /// <summary>
    /// Lengths over 1024 bytes are rejected on read, even though Write(string) will emit them.
    /// </summary>
    public string ReadString() {
        int length = ReadInt16();
        if(length < 1) return string.Empty;
        const int maxbufferstring = 1024;
        if(length > maxbufferstring) throw new System.Exception("String is too long to read (currently limited to " + maxbufferstring + " bytes)");
        byte[] data = new byte[length];
        if(_stream.Read(data, 0, length) != length) throw new System.Exception("Failed reading string");
        return System.Text.Encoding.UTF8.GetString(data);
    }

    public byte[] ReadBytes(int length) {
        byte[] data = new byte[length];
        if(_stream.Read(data, 0, length) != length) throw (new System.Exception("Failed reading bytes"));
        return data;
    }

    public long Length { get { return _stream.Position; } }
    internal long Position { get { return _stream.Position; } }

    /// <summary>
    /// GetBuffer exposes the stream's internal array, which can be longer than the written data;
    /// NewBytes copies exactly the written bytes.
    /// </summary>
    public byte[] Bytes { get { return _stream.GetBuffer(); } }
    public byte[] NewBytes { get { return _stream.ToArray(); } }

    public void BeginWrite() {
        _stream.Position = 0;
        _stream.SetLength(0);
        if(_useMagic) Write(Magic);
    }
    public void WriteKey(byte key) { _stream.WriteByte(key); }
    public void WriteEndKey() {
        WriteKey(EndKey);
    }
    public void Write(bool _v) {
        if(_v) _stream.WriteByte(((byte)(1)));
        else _stream.WriteByte(((byte)(0)));
    }

    public void Write (string v) {
        if(string.IsNullOrEmpty(v)) {
            int len = 0;
            WriteInt16(len);
            return;
        }

        // For example, 300 encoded bytes are written in chunks of 128, 128 and 44 after the 2-byte
        // length.
        byte[] encoded = System.Text.Encoding.UTF8.GetBytes(v);
        WriteInt16(encoded.Length);
        if(encoded.Length > 0) {
            int index = 0;
            foreach(byte c in encoded) {
                _buffer[index] = c;
                ++index;
                if(index >= _buffer.Length) {
                    _stream.Write(_buffer, 0, _buffer.Length);
                    index = 0;
                }
            }
            if(index > 0) _stream.Write(_buffer, 0, index);
        }
    }

    public unsafe void Write(float _v) {
        uint n = *(uint*)&_v;
        _buffer[0] = (byte)n;
        _buffer[1] = (byte)(n >> 8);
        _buffer[2] = (byte)(n >> 16);
        _buffer[3] = (byte)(n >> 24);
        _stream.Write(_buffer, 0, 4);
    }

    public void Write(int v) {
        _buffer[0] = ((byte)v);
        _buffer[1] = ((byte)(v >> 8));
        _buffer[2] = ((byte)(v >> 16));
        _buffer[3] = ((byte)(v >> 24));
        _stream.Write(_buffer, 0, 4);
    }

    public void WriteInt16(int v) {
        _buffer[0] = ((byte)v);
        _buffer[1] = ((byte)(v >> 8));
        _stream.Write(_buffer, 0, 2);
    }

    public void Write(byte[] b) {
        if(b != null) _stream.Write(b, 0, b.Length);
    }

    /// <summary>
    /// Replaces the contents but leaves the position at the end, so call Reset before BeginRead.
    /// </summary>
    public void WriteAll(byte[] b) {
        _stream.SetLength(0);
        if(b != null) _stream.Write(b, 0, b.Length);
    }
}

public class WrongByteMagicException : System.Exception {
    public WrongByteMagicException() : base("Incompatible byte serialization clients") { }
}
}
