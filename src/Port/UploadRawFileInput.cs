/*
 * Describes a raw upload from a file path or a seekable stream. The factories work out a MIME
 * type, or fall back to the file extension when the type is unknown. The fingerprint is computed
 * lazily from the content hash plus a suffix built from the given fingerprint, content type and
 * size. It is cached in the struct, and any failure yields null. GetStream returns the supplied
 * stream, or opens the file each time it is called.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using Port.Parse;

namespace Port
{
public struct UploadRawFileInput
{
	string filepathValue;
	internal Stream stream;
	bool userLogValue;
	bool cleanupValue;
	internal string contenttype;
	/// <summary>
	/// Value passed in through NewFingerprintedFile; cachedFingerprint holds the computed result.
	/// </summary>
	string clientFingerprint;
	string cachedFingerprint;
	internal string ext;

	public string filepath {
		get { return filepathValue; }
		private set { filepathValue = value; }
	}

	internal bool userLog {
		get { return userLogValue; }
		private set { userLogValue = value; }
	}

	internal bool cleanup {
		get { return cleanupValue; }
		set { cleanupValue = value; }
	}

	internal string fingerprint {
		get {
			try {
				// The cache lives in this struct value only, so a copy made before the first read
				// computes the fingerprint again.
				if (!string.IsNullOrEmpty(cachedFingerprint)) return cachedFingerprint;
				if (string.IsNullOrEmpty(clientFingerprint)) return null;
				cachedFingerprint = CreateFingerprint(clientFingerprint);
				return cachedFingerprint;
			} catch (Exception) {}
			return null;
		}
	}

	/// <summary>
	/// The stream length takes priority over the path; an unreadable file gives 0.
	/// </summary>
	internal long fileSize {
		get {
			try {
				if (stream != null)
					return stream.Length;
				var fi = new FileInfo(filepath);
				return fi.Length;
			} catch (Exception) {}
			return 0;
		}
	}

	public static UploadRawFileInput NewFile(string filepath, Stream stream=null)
	{
		if (stream != null) {
			// The stream must be seekable because CreateFingerprint rewinds it after hashing and
			// fileSize reads its Length.
			if (!stream.CanSeek)
				throw new ArgumentException("stream must be seekable");
			if (filepath == null)
				filepath = string.Empty;
		} else if (string.IsNullOrEmpty(filepath)) {
			throw new ArgumentException("filepath is required");
		}
		string contenttype = string.Empty;
		string ext = string.Empty;
		// A MIME lookup failure is ignored and leaves the content type empty.
		try { contenttype = MimeMapping.GetMimeMapping(filepath); } catch {}
		// Unknown or generic types are dropped in favour of the extension; for example "notes.xyz"
		// keeps ".xyz" in ext, while a mapped type leaves ext empty.
		if (string.IsNullOrEmpty(contenttype) || contenttype == "application/octet-stream") {
			contenttype = string.Empty;
			ext = Path.GetExtension(filepath);
		}
		return new UploadRawFileInput() {
			filepath = filepath,
			stream = stream,
			contenttype = contenttype,
			ext = ext,
		};
	}

	public static UploadRawFileInput NewFingerprintedFile(string filepath, string fingerprint, Stream stream=null)
	{
		if (string.IsNullOrEmpty(fingerprint))
			throw new Exception("Must include a fingerprint");

		var x = UploadRawFileInput.NewFile(filepath, stream);
		x.clientFingerprint = fingerprint;
		return x;
	}

	public static UploadRawFileInput NewUserLogFile(string filepath)
	{
		var x = UploadRawFileInput.NewFile(filepath);
		x.userLog = true;
		return x;
	}

	/// <summary>
	/// Hashes the content, then appends a hash of a suffix such as "abc-image/png-2048" for input
	/// "abc", type image/png and 2048 bytes. Empty parts and a zero size are left out of the
	/// suffix.
	/// </summary>
	string CreateFingerprint(string teamId)
	{
		string hash;
		if (stream != null) {
			hash = Security.Fingerprint.Stream(stream);
			// Rewinds so that a later upload of the same stream starts from the beginning.
			stream.Seek(0, SeekOrigin.Begin);
		} else {
			hash = Security.Fingerprint.File(filepath);
		}

		var sb = StringBuilderCache.Acquire(128);
		long fsize = fileSize;
		if (!string.IsNullOrEmpty(teamId)) { sb.Append(teamId); sb.Append('-'); }
		if (!string.IsNullOrEmpty(contenttype)) { sb.Append(contenttype); sb.Append('-'); }
		if (fsize > 0) sb.Append(fsize);
		string extra = StringBuilderCache.GetStringAndRelease(sb);
		if (!string.IsNullOrEmpty(extra)) {
			using (MemoryStream es = new MemoryStream(Encoding.UTF8.GetBytes(extra)))
				hash += Security.Fingerprint.Stream(es);
		}
		return hash;
	}

	/// <summary>
	/// Without a stream this opens a new read-only handle on each call, and that handle is not
	/// stored here.
	/// </summary>
	internal Stream GetStream()
	{
		if (stream == null)
			return File.Open(filepath, FileMode.Open, FileAccess.Read);
		return stream;
	}
}
}
