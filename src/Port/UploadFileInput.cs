/*
 * Describes one file upload to a content id under a key: either a path on disk, a name built from
 * a name and format, or a photo with its pixel size. The factories check their own arguments
 * first. The shared constructor then rejects an empty contentid or key and resets the optional
 * fields. Metadata is created lazily and is only used by SetTag here.
 */
using System;
using System.Collections.Generic;

namespace Port
{
public struct UploadFileInput
{
	string       contentidValue;
	string       keyValue;
	string       filepathValue;
	string       nameValue;
	/// <summary>
	/// Set only by NewPhoto; null for data and file uploads.
	/// </summary>
	internal string pipeline;
	internal int width;
	internal int height;
	Metadata     _metadata;

	public string contentid {
		get { return contentidValue; }
		set { contentidValue = value; }
	}
	public string key {
		get { return keyValue; }
		set { keyValue = value; }
	}
	public string filepath {
		get { return filepathValue; }
		set { filepathValue = value; }
	}
	public string name {
		get { return nameValue; }
		set { nameValue = value; }
	}

	public static UploadFileInput NewData(string contentid, string key, string name, string format)
	{
		if (string.IsNullOrEmpty(name))
			throw new Exception("UploadFileInput missing name");
		if (string.IsNullOrEmpty(format))
			throw new Exception("UploadFileInput missing format");
		// A format without a leading dot gets one, so "scan" with "png" and with ".png" both give
		// "scan.png". That name goes into filepath, and name stays null.
		if (format[0] != '.') format = "." + format;
		return new UploadFileInput(contentid, key, name+format);
	}

	public static UploadFileInput NewFile(string contentid, string key, string filepath, string name=null)
	{
		return new UploadFileInput(contentid, key, filepath, name);
	}

	public static UploadFileInput NewPhoto(string contentid, string key, string name, string format, int width, int height)
	{
		if (string.IsNullOrEmpty(name))   throw new Exception("NewPhoto missing name");
		if (string.IsNullOrEmpty(format)) throw new Exception("NewPhoto missing format");
		// Width and height must both be at least 1, so a 0 by 0 photo is rejected.
		if (width < 1)  throw new Exception("NewPhoto missing width");
		if (height < 1) throw new Exception("NewPhoto missing height");
		if (format[0] != '.') format = "." + format;

		var ret = new UploadFileInput(contentid, key, name+format);
		ret.pipeline = "Photo";
		ret.width = width;
		ret.height = height;
		return ret;
	}

	/// <summary>
	/// Chains to this() so that every field is assigned before the properties are set.
	/// </summary>
	internal UploadFileInput(string contentid, string key, string filepath, string name=null) : this()
	{
		if (string.IsNullOrEmpty(contentid))
			throw new Exception("UploadFileInput missing contentid");
		if (string.IsNullOrEmpty(key))
			throw new Exception("UploadFileInput missing key");

		this.contentid = contentid;
		this.key = key;
		this.filepath = filepath;
		this.name = name;
		_metadata = null;
		pipeline = null;
		width = 0;
		height = 0;
	}

	/// <summary>
	/// An empty or null value removes the tag. The metadata getter creates Metadata on first
	/// access, so clearing a tag also allocates it.
	/// </summary>
	public void SetTag(string value)
	{
		if (string.IsNullOrEmpty(value)) {
			if (metadata != null) metadata.Remove("wtag");
			return;
		}
		metadata.Set("wtag", value);
	}

	public Metadata metadata { get { return GetMetadata(); } }

	/// <summary>
	/// UploadFileInput is a struct, so a copy taken before the first access to metadata does not
	/// share the Metadata created afterwards.
	/// </summary>
	private Metadata GetMetadata()
	{
		if (_metadata == null) _metadata = new Metadata();
		return _metadata;
	}
};
}
