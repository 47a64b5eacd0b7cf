/*
 * Textures load in two phases. A TextureWork job on the download thread takes the downloaded file,
 * in-memory bytes or a mock texture, decodes or downsamples it into a Color32 array, and adds a
 * TextureWorkOutput. When that output runs, it hands itself to the FileRegistry texture throttle,
 * which calls Increment repeatedly to copy rows into a Unity Texture2D in blocks; without a
 * registry, Finish builds the texture in one step. Failures and cancellations travel as outputs
 * carrying an exception or empty Data. When status.Increment() reports so after completion,
 * Restart queues the same status again at large-texture priority.
 */
using System;
using UnityEngine;
using Port.Worker;
using Port.Work;
using Wild.Native;
using Wild.Mock.Unity;

namespace Wild.Assets
{
	/// <summary>
	/// Counts only textures built by Finish; the incremental Increment path does not update it.
	/// </summary>
	public static class Tracker
	{
		public static int Textures = 0;
	}

	/// <summary>
	/// This loads a Texture.
	/// </summary>
	public class TextureLoader : ITextureLoader
	{
		readonly Port.Api api;

		public TextureLoader(Port.Api api)
		{
			this.api = api;
		}

		/// <summary>
		/// A null priority falls back to Constants.smallTexturePriority; no in-memory bytes are
		/// passed, so the pixels come from the downloaded file.
		/// </summary>
		public void LoadOn(TextureStatus s, TextureParams p, IPriority priority)
		{
			if (priority == null)
			{
				priority = Constants.smallTexturePriority;
			}

			this.api.RunWork(new TextureWork(api, s, p, null, priority));
		}

		/// <summary>
		/// Decoded pixels with the size and format needed to create the Unity texture;
		/// default(Data) is used for canceled or failed work.
		/// </summary>
		private struct Data
		{
			public readonly int width;
			public readonly int height;
			public readonly Color32[] colors32;
			public readonly TextureFormat format;

			public Data(int width, int height, Color32[] colors32, TextureFormat format)
			{
				this.width = width;
				this.height = height;
				this.colors32 = colors32;
				this.format = format;
			}

			/// <summary>
			/// Texel count uses the rounded sizes; for 128x64 without mips it is 128*64*4 = 32768
			/// bytes, and with mips the chain 128x64, 64x32, ... down to 1x1 sums to 10923 texels,
			/// times 4 = 43692 bytes. Formats other than the three 4-byte ones throw.
			/// </summary>
			public UInt32 EstimateGPUSize(bool withMips)
			{
				UInt32 pixSize;
				switch (this.format)
				{
					case TextureFormat.ARGB32:
					case TextureFormat.RGBA32:
					case TextureFormat.BGRA32:
						pixSize = 4; break;

					default:
						throw new NotImplementedException("Unhandled TextureFormat : " + this.format);
				}

				// Unity GPU textures are always rounded size
				UInt32 w = WildMath.WMath.NextPowerOf2((UInt32)this.width);
				UInt32 h = WildMath.WMath.NextPowerOf2((UInt32)this.height);
				UInt32 size;
				if (withMips)
				{
					size = w * h;
					while (w > 1 || h > 1)
					{
						w = Math.Max(1, w >> 1);
						h = Math.Max(1, h >> 1);
						size += w * h;
					}
					size *= pixSize;
				}
				else
				{
					size = w * h * pixSize;
				}
				return size;
			}

		}

		/// <summary>
		/// This does the IO work in the background
		/// </summary>
		internal class TextureWork : DownloadFile
		{
			private readonly TextureStatus status;
			private readonly TextureParams p;
			private readonly byte[] memorydata;
			private readonly Wild.Mock.Unity.Texture mockTex;
			private readonly ResampleParams resampleParams;

			/// <summary>
			/// Download query and weak reference come from status; data, when non-null, is decoded
			/// only if the download yields no filename.
			/// </summary>
			public TextureWork(Port.Api api, TextureStatus status, TextureParams p, byte[] data, IPriority priority)
			: base(api, status.wref, status.DownloadQuery(p), priority, Thread.Download)
			{
				this.status = status;
				this.p = p;
				this.memorydata = data;
			}

			/// <summary>
			/// Mock path: no native decode; pixels are copied from mockTex and downsampled to fit
			/// resampleParams, and the job runs with no priority.
			/// </summary>
			public TextureWork(Port.Api api, TextureStatus status, TextureParams p, Wild.Mock.Unity.Texture mockTex, ResampleParams resampleParams)
			: base(api, status.wref, status.DownloadQuery(p), null, Thread.Download)
			{
				this.status = status;
				this.p = p;
				this.mockTex = mockTex;
				this.resampleParams = resampleParams;
			}

			/// <summary>
			/// Every branch, including cancellation and any exception, ends by adding a
			/// TextureWorkOutput, so status receives a result either way.
			/// </summary>
			protected override void OnDownloadOk(string filename)
			{
				try
				{
					if (!this.status.cancelRequested)
					{
						if (this.mockTex == null)
						{
							byte[] imgdata = this.memorydata;
							// A downloaded file takes precedence over memorydata.
							if (!String.IsNullOrEmpty(filename))
							{
								imgdata = System.IO.File.ReadAllBytes(filename);
							}

							Color32[] colors;
							Image.WSNativeImageHeader header;
							// The native image is destroyed both on the invalid-header path and
							// after decompression; Decompress writes RGBA32 rows with a stride of
							// width*4 bytes straight into the pinned colors array.
							unsafe
							{
								fixed (byte* imgdatap = &imgdata[0])
								{
									IntPtr ptrToDecodedImage = Image.CreateFromBuffer(imgdatap, (uint)imgdata.Length, Image.FileFormat.unknown);
									if (ptrToDecodedImage == IntPtr.Zero)
									{
										throw new Exception("Native.Image.CreateFromBuffer() failed");
									}

									header = Image.GetHeader(ptrToDecodedImage);
									if (!header.IsValid())
									{
										Image.Destroy(ptrToDecodedImage);
										throw new Exception("Native.Image.GetHeader() invalid");
									}

									colors = new Color32[header.width * header.height];

									fixed (Color32* colorsp = &colors[0])
									{
										Image.Decompress(ptrToDecodedImage, Image.TextureFormat.RGBA32, (byte*)colorsp, header.width * 4);
									}
									Image.Destroy(ptrToDecodedImage);
								}
							} // unsafe

							Data data = new Data(
								(int)header.width,
								(int)header.height,
								colors,
								TextureFormat.RGBA32
								);
							AddOutput(new TextureWorkOutput(this.status, data, this.p, null));
						}
						else
						{
							Wild.Mock.Unity.Texture2D mockTex2D = this.mockTex as Wild.Mock.Unity.Texture2D;
							// Uses the Unity-style object truth test; any other mock texture type
							// throws and becomes an error output.
							if (!mockTex2D)
							{
								throw new NotImplementedException("Only Mock Texture2D supported");
							}

							UnityEngine.Color32[] colors = mockTex2D.GetPixels32(0);
							UInt32 width = (UInt32)mockTex2D.width;
							UInt32 height = (UInt32)mockTex2D.height;
							mockTex2D.ReleasePixels();

							// perform resample
							if (mockTex.width > this.resampleParams.maxWidth || height > this.resampleParams.maxHeight)
							{
								// Each axis is clamped on its own, so aspect ratio is not
								// preserved.
								UInt32 newWidth = Math.Min(this.resampleParams.maxWidth, width);
								UInt32 newHeight = Math.Min(this.resampleParams.maxHeight, height);

								UnityEngine.Color32[] newColors = new UnityEngine.Color32[newWidth * newHeight];

								// simple but slow decimation
								for (UInt32 dy = 0; dy != newHeight; ++dy)
								{
									// Nearest sampling at the center of each destination cell: sx
									// = ((2*dx+1)*width)/(2*newWidth). For width 1000 shrunk to
									// 300, dx 0 reads 1, dx 1 reads 5 and dx 299 reads 998.
									UInt32 sy = (((2 * dy) + 1) * height) / (2 * newHeight);
									UInt32 dyw = dy * newWidth;
									UInt32 syw = sy * width;
									for (UInt32 dx = 0; dx != newWidth; ++dx)
									{
										UInt32 sx = (((2 * dx) + 1) * width) / (2 * newWidth);
										newColors[dyw + dx] = colors[syw + sx];
									}
								}

								width = newWidth;
								height = newHeight;
								colors = newColors;
							}

							Data data = new Data((int)width, (int)height, colors, mockTex2D.format);
							AddOutput(new TextureWorkOutput(this.status, data, this.p, null));
						}
					}
					else
					{
						// Canceled work still reports, with empty Data and default params.
						AddOutput(new TextureWorkOutput(this.status, new Data(), new TextureParams(), null));
					}
				}
				catch (Exception e)
				{
					AddOutput(new TextureWorkOutput(this.status, new Data(), new TextureParams(), e));
				}
			}

			protected override void OnDownloadError(Exception ex)
			{
				AddOutput(new TextureWorkOutput(this.status, new Data(), new TextureParams(), ex));
			}
		}

		/// <summary>
		/// Applies one decode result: records or reports errors, then uploads the pixels in row
		/// blocks through the throttle or all at once in Finish.
		/// </summary>
		private class TextureWorkOutput : Port.Worker.Output, Throttle.ITextureIncremental
		{
			private readonly TextureStatus status;
			private readonly Data data;
			private readonly TextureParams p;
			private readonly Exception error;
			private UnityEngine.Texture2D curTex;

			/// <summary>
			/// First row not yet copied into curTex; advances by whole rows on each Increment call.
			/// </summary>
			private int curY = 0;

			public TextureWorkOutput(TextureStatus status, Data data, TextureParams p, Exception error)
			{
				this.status = status;
				this.data = data;
				this.p = p;
				this.error = error;
			}

			/// <summary>
			/// With no status, only an error, if any, is reported to the API. An error is stored on
			/// status, but processing still continues into the throttle or Finish with the Data it
			/// came with.
			/// </summary>
			public override void Run(Port.Api api)
			{
				if (this.status == null)
				{
					if (this.error != null)
					{
						api.Report(new Port.Report(this.error, Port.Report.Level.Error));
					}
					return;
				}

				if (this.error != null)
				{
					this.status.SetError(this.error);
				}

				FileRegistry registry = api.GetExtension("Wild.Assets.FileRegistry") as FileRegistry;
				if (registry == null)
				{
					Finish();
					return;
				}
				registry.throttleTextures.AddTexture(this);
			}

			/// <summary>
			/// Returns true while rows remain and false when done, canceled or failed. Each call
			/// copies as many whole rows as fit in block. When the rest fits, it also applies mips
			/// and publishes the texture and memory estimate. For 256 wide, 100 rows and a
			/// 10000-texel block, the first two calls copy 39 rows (9984 texels) each, and the
			/// third finds 22 rows (5632 texels) left and completes.
			/// </summary>
			public bool Increment(Port.Api api, Color32[] block)
			{
				try
				{
					if (this.status.cancelRequested)
					{
						if (this.curTex)
						{
							UnityEngine.GameObject.Destroy(this.curTex);
							this.curTex = null;
						}
						this.status.SetCanceled();
						return false;
					}

					if (this.curTex == null)
					{
						this.curTex = new UnityEngine.Texture2D(this.data.width, this.data.height, this.data.format, this.p.mipmap, this.p.linear);
						curTex.filterMode = this.p.filter;
						curTex.wrapModeU = this.p.wrapU;
						curTex.wrapModeV = this.p.wrapV;
					}

					int curLeft = this.data.width * this.data.height - this.curY * this.data.width;
					if (curLeft <= block.Length)
					{
						Array.Copy(this.data.colors32, this.curY * this.data.width, block, 0, curLeft);
						this.curTex.SetPixels32(0, this.curY, this.data.width, this.data.height - this.curY, block);
						// The second Apply argument drops the CPU copy when p.readable is false.
						this.curTex.Apply(this.p.mipmap, this.p.readable == false);
						this.status.SetData(this.curTex);
						this.status.SetMemoryEstimate(data.EstimateGPUSize(this.p.mipmap));
						// When status.Increment() returns true, Restart queues the same status for
						// another load at large priority.
						if (this.status.Increment())
						{
							Restart(api);
						}

						return false;
					}
					// Array.Resize gives this call a larger local array; the caller's block is not
					// changed.
					if (block.Length < this.data.width)
					{
						// resize so one row fits into the block
						Array.Resize(ref block, this.data.width);
					}
					int nRows = block.Length / this.data.width;
					int nPixels = nRows * this.data.width;
					Array.Copy(this.data.colors32, this.curY * this.data.width, block, 0, nPixels);
					this.curTex.SetPixels32(0, this.curY, this.data.width, nRows, block);
					this.curY += nRows;

					return true;
				}
				catch (Exception e)
				{
					this.status.SetError(e);
					return false;
				}
			}

			/// <summary>
			/// One-shot path used when no FileRegistry exists; it builds, fills and applies the
			/// whole texture at once and counts it in Tracker.
			/// </summary>
			public void Finish()
			{
				Tracker.Textures++;
				UnityEngine.Texture2D curTex = new UnityEngine.Texture2D(this.data.width, this.data.height, this.data.format, this.p.mipmap, this.p.linear);
				curTex.SetPixels32(this.data.colors32);
				curTex.Apply(this.p.mipmap, this.p.readable == false);
				this.status.SetData(curTex);
				this.status.SetMemoryEstimate(data.EstimateGPUSize(this.p.mipmap));
			}

			/// <summary>
			/// Does nothing when the registry or a loader for status.wref is missing.
			/// </summary>
			private void Restart(Port.Api api)
			{
				FileRegistry registry = api.GetExtension("Wild.Assets.FileRegistry") as FileRegistry;
				ITextureLoader loader = registry != null ? registry.GetTextureLoader(this.status.wref) : null;
				if (loader == null)
				{
					return;
				}
				loader.LoadOn(this.status, this.p, Constants.largeTexturePriority);
			}
		}
	}
}
