/*
 * Writes and reads a compact little-endian binary format in one reusable in-memory stream. Writing
 * starts with BeginWrite, which truncates the stream and optionally stamps Magic; values are then
 * appended. Push and Pop wrap a region in a 2- or 4-byte length that is filled in when the region
 * closes. Reading starts with BeginRead to check Magic, then keys are read, and unwanted values
 * are skipped by the type in each key's low four bits.
 */
using System.IO;
using System.Text;
using System;
using System.Runtime.CompilerServices;
using Port.Collections.Mm;

namespace Port {
	public class VbinSerializer {
		// Variable size region support
		private struct Record
		{
			/// <summary>
			/// SizeStart is where the length slot sits; the value region begins right after its
			/// SizeBytes bytes.
			/// </summary>
			public long SizeStart;
			public long SizeBytes;
			public long ValueStart { get { return SizeStart + SizeBytes; } }
		}

		internal static int Magic;
		private readonly bool _useMagic;

		private readonly MemoryStream _stream = new MemoryStream();
		/// <summary>
		/// Scratch space for numbers and string chunks; strings are copied through it 128 bytes at
		/// a time.
		/// </summary>
		private readonly byte[] _buffer = new byte[128]; // used for current piece of read/write data
		private readonly Stack<Record> Stack = new Stack<Record>();

		public static class Protocol {
			public const int EndKey = 0x00;
		}

		public delegate long Skipper(VbinSerializer s);
		static private Skipper[] Skippers = Init.Skippers();
		static private class Init {
			public static Skipper[] Skippers() {
				// Indexed by key & 0x0F. Types 0 to 10 have fixed sizes, 11 and 12 read a 2- or
				// 4-byte length from the stream, and 13 to 15 cannot be skipped and throw.
				return new Skipper[] {
					s => 0, // None
					s => 1, // Bool
					s => 2, // Short
					s => 4, // Int
					s => 8, // Int8
					s => 12, // Vector3
					s => 16, // Vector4
					s => 32, // Vector8
					s => 64, // Vector16
					s => 128, // Vector32
					s => 256, // IsoMatrix
					s => s.ReadInt16(), // SShort
					s => s.ReadInt(), // SInt
					s => { throw new UnsupportedVbinKeyException(); }, // String
					s => { throw new UnsupportedVbinKeyException(); }, // Serialized
					s => { throw new UnsupportedVbinKeyException(); }, // _reserved
					};
			}
		}

		public VbinSerializer(bool useMagic = true)
		{
			_useMagic = useMagic;
		}

		// RAM-reusing resetter to avoid unnecessary memory allocs
		public void Reset()
		{
			// Rewinds without truncating, so the existing bytes can be read again from the start.
			Stack.Clear();
			_stream.Position = 0;
		}

		//////////////// Reading ////////////////

		public bool BeginRead()
		{
			if (!_useMagic) {
				return true;
			}
			// A mismatch throws rather than returning false, so a normal return is always true.
			var ret = ReadInt() == Magic;
			if (!ret) {
				throw new WrongVbinMagicException();
			}
			return ret;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int ReadKey()
		{
			return ReadInt16();
		}

		public byte ReadByte()
		{
			if (_stream.Read(_buffer, 0, 1) != 1) {
				throw new Exception("Invalid buffer (byte)");
			}
			return _buffer[0];
		}

		public bool ReadBool()
		{
			var v = _stream.ReadByte();
			if (v < 0) {
				throw new Exception("ReadBool() failed");
			}
			return v > 0;
		}

		public unsafe float ReadFloat()
		{
			var v = ReadInt();
			return *((float*)&v);
		}

		public int ReadInt()
		{
			if (_stream.Read(_buffer, 0, 4) != 4) {
				throw new Exception("Invalid buffer (int)");
			}
			// Bytes are assembled least significant first; e.g. 04 03 02 01 reads as 0x01020304.
			return (_buffer[0]) | (_buffer[1] << 8) | (_buffer[2] << 16) | (_buffer[3] << 24);
		}

		public int ReadInt16()
		{
			if (_stream.Read(_buffer, 0, 2) != 2) {
				throw new Exception("Invalid buffer (int16)");
			}
			// No sign extension happens, so the result lies in 0 to 65535.
			return (_buffer[0]) | (_buffer[1] << 8);
		}

		public string ReadString()
		{
			// Lengths below one give an empty string, and lengths above 1024 bytes throw before
			// any allocation.
			var len = ReadInt16();
			if (len < 1) {
				return String.Empty;
			}
			if (len > 1024) {
				throw new Exception("String is too long to read (currently limited to 1024 bytes)");
			}
			var s = new byte[len];
			if (_stream.Read(s, 0, len) != len) {
				throw new Exception("Failed reading string");
			}
			return Encoding.UTF8.GetString(s);
		}

		public byte[] ReadBytes(int length)
		{
			var s = new byte[length];
			if (_stream.Read(s, 0, length) != length) {
				throw new Exception("Failed reading bytes");
			}
			return s;
		}

		public void ReadSkip(int key)
		{
			// Fixed-size types skip their known byte count; length-prefixed types consume their
			// prefix first, then skip the length it held.
			long c = ReadValueSize(key);
			if (c > 0) {
				_stream.Seek(c, SeekOrigin.Current);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long ReadValueSize(int key)
		{
			// Example: key 0x13 has type 3 and skips 4 bytes.
			var type = key & 0x0F; // type mask
			return Skippers[type](this);
		}

		//////////////// Writing ////////////////

		public void BeginWrite()
		{
			Stack.Clear();
			_stream.Position = 0;
			_stream.SetLength(0);
			if (_useMagic) {
				Write(Magic);
			}
		}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void WriteKey(int key)
		{
			WriteInt16(key);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void WriteEndKey()
		{
			WriteInt16(0);
		}

		public void Write(bool _v)
		{
			if (_v) {
				_stream.WriteByte(1);
			}
			else {
				_stream.WriteByte(0);
			}
		}

		public void Write(string v)
		{
			// Null and empty both write a zero length, which ReadString turns back into an empty
			// string.
			if (string.IsNullOrEmpty(v)) {
				var len = 0; // empty string
				WriteInt16(len);
				return;
			}
			var bytes = Encoding.UTF8.GetBytes(v);
			WriteInt16(bytes.Length);
			if (bytes.Length > 0) {
				var bufidx = 0;
				foreach (var c in bytes) {
					_buffer[bufidx] = (byte)c;
					if (++bufidx >= _buffer.Length) {
						_stream.Write(_buffer, 0, _buffer.Length);
						bufidx = 0;
					}
				}
				if (bufidx > 0)
					_stream.Write(_buffer, 0, bufidx);
			}
		}

		public unsafe void Write(float _v)
		{
			var v = *((uint*)&_v);
			_buffer[0] = (byte)(v);
			_buffer[1] = (byte)(v >> 8);
			_buffer[2] = (byte)(v >> 16);
			_buffer[3] = (byte)(v >> 24);
			_stream.Write(_buffer, 0, 4);
		}

		public void Write(int v)
		{
			_buffer[0] = (byte)(v);
			_buffer[1] = (byte)(v >> 8);
			_buffer[2] = (byte)(v >> 16);
			_buffer[3] = (byte)(v >> 24);
			_stream.Write(_buffer, 0, 4);
		}

		public void WriteInt16(int v)
		{
			_buffer[0] = (byte)(v);
			_buffer[1] = (byte)(v >> 8);
			_stream.Write(_buffer, 0, 2);
		}

		public void Write(byte[] b)
		{
			if (b != null) {
				_stream.Write(b, 0, b.Length);
			}
		}

		public void WriteAll(byte[] b)
		{
			// reset
			_stream.SetLength(0);
			// After truncation, b becomes the whole content and the position ends after it.
			if (b != null) {
				_stream.Write(b, 0, b.Length);
			}
		}

		/// <summary>
		/// Reserves a zeroed 2- or 4-byte length slot at the current position and records it; any
		/// other width throws before anything is written.
		/// </summary>
		public void Push(long sizeBytes)
		{
			// Stack record and push
			var r = new Record {
				SizeStart = _stream.Position,
				SizeBytes = sizeBytes
			};
			// Write space for the size
			if (sizeBytes == 2) {
				WriteInt16(0);
			}
			else if (sizeBytes == 4) {
				Write(0);
			}
			else {
				throw new WrongVbinSizeException();
			}
			Stack.Push(r);
		}

		/// <summary>
		/// Closes the latest Push. The length is the current position minus the slot's end; it is
		/// written into the slot, then the stream returns to the end. For example, Push(2) at 10
		/// followed by six value bytes leaves position 18, so the length is 18 - 12 = 6. Inner
		/// regions must close before outer ones.
		/// </summary>
		public void Pop()
		{
			var r = Stack.Pop();
			// Write the size into the head
			var last = _stream.Position;
			var len = last - r.ValueStart;
			if (r.SizeBytes == 2) {
				// Rewind to the previous size position, skipping this value
				_stream.Seek(r.SizeStart, SeekOrigin.Begin);
				WriteInt16((int)len);

				// Jump back to the head of the stream
				_stream.Seek(last, SeekOrigin.Begin);
			}
			else if (r.SizeBytes == 4) {
				// Rewind to the previous size position, skipping this value
				_stream.Seek(r.SizeStart, SeekOrigin.Begin);
				Write((int)len);

				// Jump back to the head of the stream
				_stream.Seek(last, SeekOrigin.Begin);
			}
			else {
				throw new WrongVbinSizeException();
			}
		}

		/// <summary>
		/// GetBuffer exposes the backing array, which may be longer than the data; use it with
		/// Length, or use NewBytes for an exact copy.
		/// </summary>
		public byte[] Bytes { get { return _stream.GetBuffer(); } }
		public long Length { get { return _stream.Position; } }
		public long Position { get { return _stream.Position; } }
		public byte[] NewBytes { get { return _stream.ToArray(); } }
	}

	public class WrongVbinSizeException : Exception
	{
		public WrongVbinSizeException() : base("Variable sizes can only be 2 or 4 bytes") { }
	}

	public class WrongVbinMagicException : Exception
	{
		public WrongVbinMagicException() : base("Incompatible byte serialization clients") { }
	}

	public class UnsupportedVbinKeyException : Exception
	{
		public UnsupportedVbinKeyException() : base("Invalid vbin key category") { }
	}
}
