/*
 * Renders a JPEG thumbnail for imported content, records its file path on the content's metadata,
 * then passes the input object on to the next node. Run reads the import object and model viewer
 * from the in pins. A single item is captured at once, while a collection's library items are
 * captured one per frame by a coroutine started on the metadata component, so Finish is called
 * later. PrepareThumbnail makes a flat capture from the material texture when the viewer is in
 * image mode, and a camera capture of the placed model otherwise. Flat captures are letterboxed
 * into a square of at most 256 pixels on a dark gray background.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Wild.Gltf.Unity;
using Jalvofen;
using UnityEngine;
namespace Wild.Pipeline {
    public class CreateThumbnail2Node : ImporterPipelineNode {
        public enum InPins {
            IMPORT_OBJECT,
            MODELVIEWER
        }

        public override string friendlyName {
            get {
                return "Capture Thumbnails";
            }
        }

        public CreateThumbnail2Node() {
            AddInPin(new GameObjectPin());
            AddInPin(new ModelViewerPin());
            AddOutPin(new GameObjectPin());
        }

        /// <summary>
        /// Writes the captured bytes to path and only then stores that path in
        /// contentMeta.thumbFile. A failing capture or write therefore leaves thumbFile unchanged,
        /// and the exception goes to the caller.
        /// </summary>
        private void PrepareThumbnail(ModelViewer viewer, ContentMetadata contentMeta, string path) {
            byte[] data;

            if (viewer.currentViewMode == ModelViewer.ViewMode.Image) {

                PropMetadata prop = contentMeta as PropMetadata;
                // A prop with a video file takes its image from the material's emission map
                // parameter rather than its main texture.
                if (prop && !string.IsNullOrEmpty(prop.videoFile)) {
                    data = Create2DThumbnail(viewer, contentMeta.gameObject, PBRShaders.emissionMapParam);
                } else {
                    data = Create2DThumbnail(viewer, contentMeta.gameObject);
                }
            } else {

                // Spaces are captured without the viewer background (showBackground is false);
                // props and other content keep it.
                bool isSpace = contentMeta as SpaceMetadata != null;
                PropMetadata prop = contentMeta as PropMetadata;
                Prop.PropType type = Prop.PropType.MODEL;
                // Non-prop content stays MODEL. A prop whose propType string does not parse
                // (case-insensitively) logs a warning and falls back to MODEL, because TryParse
                // leaves type at the enum default on failure.
                if (prop && !Enum.TryParse(prop.propType, true, out type)) {
                    Debug.LogWarning("Invalid prop type on prop" + prop.name);
                    type = Prop.PropType.MODEL;
                }
                viewer.SetDisplayMode(type, false);
                data = Create3DThumbnail(viewer, contentMeta.gameObject, !isSpace);
            }

            File.WriteAllBytes(path, data);
            contentMeta.thumbFile = path;
        }

        /// <summary>
        /// Coroutine for collections. Each library item gets its own numbered file (thumbnail0.jpg,
        /// thumbnail1.jpg, ...), and a frame is yielded between items. The first exception stops
        /// the loop; the viewer is then not finished and the out pin stays unset, but Finish still
        /// reports the error.
        /// </summary>
        IEnumerator _Run(ModelViewer viewer, ICollection<ContentMetadata> libraryContent,
                GameObject outObj) {
            int thumbnailIndex = 0;
            Exception err = null;

            foreach(var child in libraryContent) {
                try {
                    PrepareThumbnail(viewer, child, Path.Combine(Importer.tempPath, string.Format("thumbnail{0}.jpg", thumbnailIndex++)));
                } catch (Exception e) {
                    err = e;
                }
                // The error is carried out in err because C# forbids yield return inside a try
                // block that has a catch clause.
                if (err != null) {
                    break;
                }
                yield return null;
            }

            if (err == null) {
                viewer.FinishWithModel();
                outPins[0].data = outObj;
            }

            Finish(new NodeResult(err));
        }

        /// <summary>
        /// Begin comes first, and every path ends in Finish. A single item or a missing
        /// ContentMetadata finishes here, collections finish from the coroutine, and a failed cast
        /// or capture finishes through the catch.
        /// </summary>
        public override void Run(RunArgs args) {
            Begin();

            try {
                var inputObj = (GameObject)inPins[(int)InPins.IMPORT_OBJECT].data;
                var viewer = (ModelViewer)inPins[(int)InPins.MODELVIEWER].data;
                // Turned off before any capture is taken.
                viewer.boundingBoxVisible = false;

                var contentMeta = inputObj.GetComponent<ContentMetadata>();
                if (contentMeta) {

                    if (contentMeta.IsCollection) {
                        var library = new List<ContentMetadata>();
                        contentMeta.GetLibraryItems(library);
                        // The coroutine runs on contentMeta's component, so Run returns before the
                        // thumbnails exist and the node finishes from inside _Run.
                        contentMeta.StartCoroutine(_Run(viewer, library, inputObj));
                    } else {
                        // A single item always writes thumbnail.jpg in the importer's temp folder,
                        // and WriteAllBytes overwrites any earlier file of that name.
                        PrepareThumbnail(viewer, contentMeta, Path.Combine(Importer.tempPath, "thumbnail.jpg"));
                        viewer.FinishWithModel();
                        outPins[(int)InPins.IMPORT_OBJECT].data = inputObj;
                        Finish(new NodeResult(null));
                    }
                } else {
                    Debug.LogError("No content metadata on input object");
                    Finish(new NodeResult(new InvalidOperationException("No content metadata on input object")));
                }
            } catch(Exception e) {
                Finish(new NodeResult(e));
            }
        }

        // Assumes that model viewer has already loaded model
        private byte[] Create3DThumbnail(ModelViewer viewer, GameObject obj, bool showBackground) {
            // Position and center object
            viewer.PlaceObject(obj.transform);
            viewer.CenterCamera();

            // Fixed 256 by 256 capture, the same size as the largest 2D square thumbnail.
            return viewer.TakePicture(new Vector2Int(256, 256), showBackground);
        }

        /// <summary>
        /// Reads the shared material of the first MeshRenderer under obj. offset actually holds
        /// that texture's scale, which later multiplies the texture size. A null or non-2D texture
        /// reaches the NotImplementedException branch, and a missing renderer throws on the first
        /// line.
        /// </summary>
        private byte[] Create2DThumbnail(ModelViewer viewer, GameObject obj, string textureParam = null) {
            var mat = obj.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            Texture mainTexture;
            Vector2 offset;
            if (!string.IsNullOrEmpty(textureParam)) {
                mainTexture = mat.GetTexture(textureParam);
                offset = mat.GetTextureScale(textureParam);
            } else {
                mainTexture = mat.mainTexture;
                offset = mat.mainTextureScale;
            }

            if (mainTexture is RenderTexture) {
                var texture = CreateSquareThumbnail((RenderTexture)mainTexture, offset);
                // JPEG quality 90. The temporary texture is destroyed once encoded, since only the
                // bytes are returned.
                byte[] data = texture.EncodeToJPG(90);
                UnityEngine.Object.Destroy(texture);
                return data;
            } else if (mainTexture is Texture2D) {
                var texture = CreateSquareThumbnail((Texture2D)mainTexture, offset);
                byte[] data = texture.EncodeToJPG(90);
                UnityEngine.Object.Destroy(texture);
                return data;
            } else {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// GPU path: draws the background and the scaled texture into a temporary render texture,
        /// then reads it back. Example with a 1024 by 512 texture and scale (1,1): targetMax is
        /// 1024, targetDim is 256, fit is 0.25, dst is 256 by 128 and dstOffset is (0, 64), so the
        /// image fills a centered band from row 64 to row 192. Textures smaller than 256 are not
        /// enlarged: a 100 by 50 one gives a 100 by 100 square with a 25-pixel offset.
        /// </summary>
        private Texture2D CreateSquareThumbnail(RenderTexture incomingAsset, Vector2 scaleOffset) {
            float dimension = 256;

            Color background = WildColor.DARK_GRAY;

            int scaledWidth = (int)(incomingAsset.width * scaleOffset.x);
            int scaledHeight = (int)(incomingAsset.height * scaleOffset.y);

            // shrink  image
            int targetMax = Mathf.Max(scaledWidth, scaledHeight); //image of size targetMax to fit into target
            var horizontalTarget = targetMax == scaledWidth;
            int targetDim = (int)Mathf.Min(targetMax, dimension);

            float fit = targetDim / (float)targetMax;

            var dst = new Vector2Int(Mathf.FloorToInt(horizontalTarget ? targetDim : scaledWidth * fit),
                                     Mathf.FloorToInt(horizontalTarget ? scaledHeight * fit : targetDim));

            var dstOffset = new Vector2Int(Mathf.FloorToInt(((targetMax - scaledWidth) / 2f) * fit),
                                           Mathf.FloorToInt(((targetMax - scaledHeight) / 2f) * fit));

            RenderTexture scaled = RenderTexture.GetTemporary(targetDim, targetDim, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            GL.sRGBWrite = true;
            GL.PushMatrix();
            // Ortho projection with bottom at targetDim and top at 0, so the rects below are in
            // pixels with y growing downward.
            GL.LoadProjectionMatrix(Matrix4x4.Ortho(0, targetDim, targetDim, 0, -1, 1));
            Graphics.SetRenderTarget(scaled);
            // Fills the whole square with the background color by tinting the white texture.
            Graphics.DrawTexture(new Rect(0, 0, targetDim, targetDim), Texture2D.whiteTexture, new Rect(0, 0, 1, 1), 0, 0, 0, 0, background);
            Graphics.DrawTexture(new Rect(dstOffset.x, dstOffset.y, dst.x, dst.y), incomingAsset);
            GL.PopMatrix();

            Texture2D newAsset = new Texture2D(targetDim, targetDim, TextureFormat.ARGB32, false);
            // Copies the freshly drawn target back to the CPU; this has to happen before the
            // temporary render texture is released.
            newAsset.ReadPixels(new Rect(0, 0, targetDim, targetDim), 0, 0);
            newAsset.Apply();

            RenderTexture.ReleaseTemporary(scaled);

            return newAsset;
        }

        /// <summary>
        /// CPU path using the same sizing math, sampling source pixels one at a time. scale maps
        /// square coordinates back to the source: in the 1024 by 512 example it is 4, so square
        /// pixel (10, 70) reads source pixel (40, 24).
        /// </summary>
        private Texture2D CreateSquareThumbnail(Texture2D incomingAsset, Vector2 scaleOffset) {
            int dimension = 256;

            Color background = WildColor.DARK_GRAY;

            int scaledWidth = (int)(incomingAsset.width * scaleOffset.x);
            int scaledHeight = (int)(incomingAsset.height * scaleOffset.y);

            // shrink image
            int targetMax = Mathf.Max(scaledWidth, scaledHeight); //image of size targetMax to fit into target
            var horizontalTarget = targetMax == scaledWidth;
            int targetDim = (int)Mathf.Min(targetMax, dimension);

            float fit = targetDim / (float)targetMax;

            var dst = new Vector2Int(Mathf.FloorToInt(horizontalTarget ? targetDim : scaledWidth * fit),
                                     Mathf.FloorToInt(horizontalTarget ? scaledHeight * fit : targetDim));

            var dstOffset = new Vector2Int(Mathf.FloorToInt(((targetMax - scaledWidth) / 2f) * fit),
                                           Mathf.FloorToInt(((targetMax - scaledHeight) / 2f) * fit));
            var dstEnd = dstOffset + dst;

            float scale = (float)targetMax / targetDim;

            Texture2D scaled = new Texture2D(targetDim, targetDim, incomingAsset.format, false);
            for (int y = 0; y < targetDim; ++y) {
                for (int x = 0; x < targetDim; ++x) {
                    // Pixels outside the placed image rectangle get the plain background.
                    if (x < dstOffset.x || x > dstEnd.x || y < dstOffset.y || y > dstEnd.y) {
                        scaled.SetPixel(x, y, background);
                    } else {
                        // convert to coordinates from larger texture
                        var xAcc = ((float)(x - dstOffset.x)) * scale;
                        var yAcc = ((float)(y - dstOffset.y)) * scale;
                        var incomingAssetColor = incomingAsset.GetPixel((int)xAcc, (int)yAcc);
                        // Blends each sample over the background by its alpha, so fully
                        // transparent pixels come out as the background color.
                        scaled.SetPixel(x, y, Color.Lerp(background, incomingAssetColor, incomingAssetColor.a));
                    }
                }
            }
            scaled.Apply();

            return scaled;
        }
    }
}
