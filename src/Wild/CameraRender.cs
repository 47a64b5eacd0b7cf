/*
 * Takes a photo from a Unity camera. A coroutine renders the camera into an offscreen texture and
 * reads the pixels back over a few frames. It then hands the pixels to a worker operation. The
 * operation compresses the image, saves it under the user's Pictures folder and creates a prop
 * with a busy photo ref. It uploads the file and then points the prop, and optionally a camera's
 * thumbnail, at the uploaded file, or deletes the prop if the upload fails. Only one render may be
 * in flight at a time.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Port;
using Wild.Native;

namespace Wild {
	public class CameraRender : WildspaceComponent {
		/// <summary>
		/// RunWorker compresses the pixels into a stream, and RunFinished saves, creates the prop
		/// and uploads. RunFinished does nothing if RunWorker produced no stream.
		/// </summary>
		private class CameraFinisher : Worker.Operation {
			private readonly string parentId;
			private readonly string spacename;
			private readonly TransformSerializer transform;

			private readonly Image.FileFormat fileFormat;
			private readonly string fileExtension;

			private readonly string cameraId;

			private int width, height;
			private byte[] colors;
			private MemoryStream rgbaCompressedStream;

			public CameraFinisher(string parentId, string spacename, TransformSerializer transform,
				Image.FileFormat fileFormat, string cameraId = null) {
				this.parentId = parentId;
				this.spacename = spacename;
				this.transform = transform;
				this.fileFormat = fileFormat;

				// Only Jpeg and PNG are accepted; any other format throws in the constructor.
				switch (fileFormat) {
					case Image.FileFormat.Jpeg:
						this.fileExtension = ".jpg";
						break;
					case Image.FileFormat.PNG:
						this.fileExtension = ".png";
						break;
					default:
						throw new ArgumentException($"Unandled fileFormat: {fileFormat}");
				}

				this.cameraId = cameraId;
			}

			public void SetImage(int width, int height, byte[] colors) {
				this.width = width;
				this.height = height;
				this.colors = colors;
			}

			public override void RunWorker(Worker.ThreadData td) {
				// Expects exactly 4 bytes per pixel, so 1920x1080 needs 8,294,400 bytes. Any
				// mismatch leaves the stream null, and no file is saved or uploaded.
				if (this.width < 1 || this.height < 1 || this.colors == null || this.colors.Length != this.width * this.height * 4) {
					return;
				}
				// Initial capacity is the raw pixel size.
				this.rgbaCompressedStream = new MemoryStream(this.colors.Length);
				var rgbaRawHeader = new Image.WSNativeImageHeader() {
					width = (uint)this.width,
					height = (uint)this.height,
					components = 3
				};
				switch (this.fileFormat) {
					case Image.FileFormat.Jpeg:
						Image.JpegCompressToStream(rgbaRawHeader, Image.TextureFormat.Auto, this.colors, this.rgbaCompressedStream);
						break;
					case Image.FileFormat.PNG:
						Image.PNGCompressToStream(rgbaRawHeader, Image.TextureFormat.Auto, this.colors, this.rgbaCompressedStream);
						break;
				}
				// Rewinds the stream so the upload reads it from the start.
				this.rgbaCompressedStream.Seek(0, SeekOrigin.Begin);
			}

			public override void RunFinished() {

				// prevent finisher memory leak on error
				if (this.rgbaCompressedStream == null)
					return;

				string filename = GetFilename() + this.fileExtension;
				// Reads the stream's backing array without copying it. Count is the written
				// length, which can be less than the array's size.
				if (!this.rgbaCompressedStream.TryGetBuffer(out var buffer))
					return;
				if (buffer.Offset != 0)
					throw new Exception("Expected offset of 0");
				if (buffer.Array == null || buffer.Count <= 0)
					throw new Exception("Bad data");

				Debug.Log("Save picture name " + filename);
				CameraFinisher.SavePicture(filename, buffer.Array, buffer.Count);

				Debug.Log("Upload photo to parent " + parentId);

				var propUpdate = new PropUpdate();
				propUpdate.parentid = parentId;
				propUpdate.position = PortSdk.PortVec(transform.position);
				propUpdate.rotation = PortSdk.PortVec(transform.rotation);
				propUpdate.scale = PortSdk.PortVec(transform.scale);

				// The prop is created straight away with a busy photo ref. The upload callback
				// replaces that ref, or deletes the prop if the upload fails.
				var photoRef = new Port.Ref("photo");
				photoRef.metadata.Set("status", "busy");
				propUpdate.SetRef(photoRef); 
				
				var propId = PortSdk.Instance.port.CreateContent(propUpdate).id;

				var uploadInput = UploadRawFileInput.NewFile(filename, rgbaCompressedStream);

				// On success, the photo ref, and the camera thumbnail when a camera id was given,
				// both point to the uploaded file's id.
				PortSdk.Instance.port.UploadRawFile(uploadInput, (output, error) => {
					var port = PortSdk.Instance.port;
					if (error.IsOk) {
						var newPropUpdate = new PropUpdate(propId);
						var photoRef = new Port.Ref("photo");
						photoRef.metadata.Set("wtag", "photo");
						photoRef.metadata.Set("wref", output.fileinfo.id);
						newPropUpdate.SetRef(photoRef); 
						port.UpdateAtomicContent(newPropUpdate);
						if (!String.IsNullOrEmpty(cameraId)) {
							var camUpdate = new Port.CameraUpdate(cameraId);
							var mat = new Port.Ref("thumbnail");
							mat.metadata.Set("wtag", "thumbnail");
							mat.metadata.Set("wref", output.fileinfo.id);
							camUpdate.SetRef(mat);
							port.UpdateAtomicContent(camUpdate);
						}
					} else {
						port.DeleteContent(propId);
					}
				});
			}

			/// <summary>
			/// Keeps one ImageConverter per worker thread under a fixed key. A null thread data
			/// gets a new converter on each call.
			/// </summary>
			private ImageConverter GetConverter(Worker.ThreadData td) {
				if (td == null)
					return new ImageConverter();

				var key = "camerarender/imgconv";
				object v;
				ImageConverter converter;
				if (td.values.TryGetValue(key, out v)) {
					converter = v as ImageConverter;
					if (converter != null)
						return converter;
				}
				converter = new ImageConverter();
				td.values[key] = converter;
				return converter;
			}

			/// <summary>
			/// Invalid path characters in the space name become underscores, and a space separates
			/// the name from the local timestamp. The timestamp uses a 12-hour clock with
			/// milliseconds and an AM/PM designator.
			/// </summary>
			private string GetFilename()
			{
				var name = this.spacename;
				
				name = PathUtils.invalidCharRegex.Replace(name, "_");
				
				if (!string.IsNullOrEmpty(name))
				{
					name += " ";
				}
				// Edit to look like photo and put Capital for AM 
				string fmt = "yyyy-MM-dd_hh.mm.ss.fff tt";
				name += System.DateTime.Now.ToString(fmt);
				return name;
			}

			/// <summary>
			/// Writes the first count bytes into a product-named folder inside the user's Pictures
			/// folder, using port work.
			/// </summary>
			private static void SavePicture(string filename, byte[] data, int count)
			{
				var savepath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), Application.productName);
				PortSdk.Instance.port.RunWork(new Port.IO.WriteFileWork(savepath, filename
					, data, 0, count));
			}
		}

		/// <summary>
		/// -1 means idle and 0 means a render is in progress; the coroutine sets it back to -1 when
		/// it finishes.
		/// </summary>
		private int renderState = -1;
		private CameraFinisher finisher;

		private string cameraId;

		/// <summary>
		/// Requests made while a render is in progress are logged and dropped.
		/// </summary>
		public void Render(string parentId, TransformSerializer spawnPoint, UnityEngine.Camera cam, Vector2Int renderSize, string cameraId = null) {
			if (renderState != -1) {
				Debug.LogWarning(
					$"Unable to Render Photo. Photo currently in process");
				return;
			}

			this.renderState = 0;
			this.cameraId = cameraId;

			StartCoroutine(RunRenderAsync(parentId, spawnPoint, cam, renderSize));
		}

		/// <summary>
		/// The camera renders synchronously into the new render texture and gets its previous
		/// target back immediately. The pixels are read back only after an end-of-frame wait.
		/// </summary>
		private IEnumerator RunRenderAsync(string photoId, TransformSerializer spawnPoint, UnityEngine.Camera cam, Vector2Int renderSize)
		{

			var waitEndOfFrame = new WaitForEndOfFrame();

			// Save so we can restore later
			RenderTexture lastRT = cam.targetTexture;

			// Texture the camera will draw into. Won't need to read
			// the data back to the GPU
			var screenShot = new Texture2D(renderSize.x, renderSize.y, TextureFormat.RGBA32, false);

			// The render target to draw into.
			// In our test case (which uses the Main Camera),
			//      this render target also shows up in the scene view
			var rt = new RenderTexture(renderSize.x, renderSize.y, 24);
			// Four-sample antialiasing on a render target with a 24-bit depth buffer.
			rt.antiAliasing = 4;

			// Set the camera up to draw into the render texture we created
			cam.targetTexture = rt;

			// Draw into that RenderTexture, and restore
			cam.Render();
			// Restoring the previous target right after Render() leaves the camera's normal output
			// unchanged.
			cam.targetTexture = lastRT;

			yield return null;


			this.finisher = new CameraFinisher(photoId, port.spacename, spawnPoint,
				Image.FileFormat.Jpeg, cameraId);
			yield return waitEndOfFrame;


			// Set the proper rendertarget and read pixels into the texture
			RenderTexture.active = rt;
			// ReadPixels reads from RenderTexture.active, so rt must be set as active first.
			screenShot.ReadPixels(new Rect(0, 0, screenShot.width, screenShot.height), 0, 0);

			UnityEngine.Object.Destroy(rt);
			yield return waitEndOfFrame;

			this.finisher.SetImage(screenShot.width, screenShot.height, screenShot.GetRawTextureData());
			// The finisher is queued only after SetImage, so RunWorker sees the pixel data.
			Jalvofen.Singleton<WildspaceController>.Instance.worker.PushInput(this.finisher);

			UnityEngine.Object.Destroy(screenShot);
			this.renderState = -1;
			this.finisher = null;
		}
	}
}
