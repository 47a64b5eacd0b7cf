/*
 * Accumulates byte totals and counts per name and logs them on Flush, through the single Instance.
 * The class and each method carry Conditional("OKR_REPORTING"), so calls to these methods are
 * compiled out at their call sites unless that symbol is defined.
 */
using Port.Msg;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Port.Metrics
{
	/// <summary>Objectives and key results</summary>
	[Conditional("OKR_REPORTING")]
	internal class Okrs : System.Attribute
	{
		private readonly Dictionary<string, AccumulateRecord> accumulate = new Dictionary<string, AccumulateRecord>();

		private const string DownloadSizeBinName = "download_size-bin";
		private const string DownloadSizeGltfName = "download_size-gltf";
		private const string DownloadSizeMiscName = "download_size-misc";

		public static readonly Okrs Instance = new Okrs();

		private class AccumulateRecord
		{
			public long Size;
			public int Count;
			public Dictionary<string, string> Extra;

			public void Add(long size)
			{
				Size += size;
				Count++;
			}

			public void Merge(long size, IReadOnlyDictionary<string, string> extra)
			{
				Size += size;
				Count++;

				if (extra != null)
				{
					if (Extra == null)
					{
						Extra = new Dictionary<string, string>();
					}

					foreach (var kv in extra)
					{
						// A later extra value overwrites an earlier one with the same key.
						Extra[kv.Key] = kv.Value;
					}
				}
			}
		}

		[Conditional("OKR_REPORTING")]
		public void AccumulateDownloadFile(string path)
		{
			try
			{
				var info = new FileInfo(path);
				var extension = Path.GetExtension(path).ToLower();
				switch (extension)
				{
					case ".bin":
						break;
					case ".gltf":
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		[Conditional("OKR_REPORTING")]
		public void Accumulate(string name, long size, IReadOnlyDictionary<string, string> extra = null)
		{
			// A name seen for the first time starts a new record, and later calls add to it.
			// Example: Accumulate("x", 100) then Accumulate("x", 50, {a: 1}) leaves Size 150,
			// Count 2, Extra {a: 1}.
			if (!accumulate.TryGetValue(name, out var record))
			{
				record = new AccumulateRecord();
			}

			record.Merge(size, extra);
			accumulate[name] = record;
		}

		[Conditional("OKR_REPORTING")]
		public void Flush(Collector c)
		{
			foreach (var kv in accumulate)
			{
				var value = kv.Value;
				// The dictionary is not cleared, so each flush logs running totals since the first
				// accumulate.
				Api.Logger.Log("METRICS " + kv.Key + "=" + value.Size);
			}
		}
	}
}
