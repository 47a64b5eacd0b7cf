/*
 * Uploads the external buffer and image files referenced by each source prop's glTF root, rewrites
 * their URIs to the returned file ids, and saves each root as a ".patched.gltf" file beside the
 * original. Run gathers the files and queues one upload per distinct path. SubmitUploads then
 * sends them from a coroutine, with at most two in flight at once. Each OnFileUploaded callback
 * patches the objects that reference its file. When no paths are outstanding, OnAllFilesUploaded
 * writes the files and finishes the node. An upload error is stored in err, which stops further
 * submissions, and fails the node.
 */
using System.Collections.Generic;

namespace Wild.Pipeline
{
    public class UploadDataNode : ImporterPipelineNode
    {
        public const string Fingerprint = "uploaddata:fingerprint";

        public enum InOutPins { IMPORT_OBJECT }

        /// <summary>
        /// Pairs each patched output path with the glTF root written to it once all uploads finish.
        /// </summary>
        List<(string, GLTF.Schema.GLTFRoot)> gltfList = new List<(string, GLTF.Schema.GLTFRoot)>();

        /// <summary>
        /// Holds one entry per distinct file path, and its count is the denominator for progress.
        /// </summary>
        List<Port.UploadRawFileInput> uploadQueue = new List<Port.UploadRawFileInput>();
        /// <summary>
        /// Maps each path still uploading to the glTF images and buffers that refer to it. Entries
        /// are removed as uploads finish, so the count is the number of uploads still outstanding.
        /// </summary>
        Dictionary<string, ISet<GLTF.Schema.GLTFChildOfRootProperty>> uploadListenersMap =
            new Dictionary<string, ISet<GLTF.Schema.GLTFChildOfRootProperty>>();
        /// <summary>
        /// Counts free upload slots. SubmitUploads takes a slot before each send, and a successful
        /// callback gives it back.
        /// </summary>
        int queuedUploadLimit = 2;
        /// <summary>
        /// Shared between the callback and the coroutine, so that a failed upload stops later
        /// submissions.
        /// </summary>
        Port.Error err = new Port.Error();

        UnityEngine.GameObject outputObj;

        // Visible to the outside as a node for import diagnostics.
        public override string friendlyName
        {
            get
            {
                return "Upload GLTF Textures and Bin";
            }
        }

        public UploadDataNode() : base()
        {
            this.AddInPin(new GameObjectPin());
            this.AddOutPin(new GameObjectPin());
        }

        /// <summary>
        /// Queues a path only once, so two images referring to the same file cause one upload, and
        /// both URIs are patched when it finishes. A non-empty fingerprint argument replaces the
        /// plain upload with a fingerprinted one, and that same value is used for every file in the
        /// run.
        /// </summary>
        private void QueueUpload(string path, GLTF.Schema.GLTFChildOfRootProperty gltfChild, RunArgs args)
        {
            if (!uploadListenersMap.TryGetValue(path, out var listeners))
            {
                uploadListenersMap[path] = listeners = new HashSet<GLTF.Schema.GLTFChildOfRootProperty>();
                Port.UploadRawFileInput fileInput = Port.UploadRawFileInput.NewFile(path, null);
                // Optional fingerprint override.
                if(args != null && !string.IsNullOrEmpty(args.GetString(Fingerprint)))
                {
                    fileInput = Port.UploadRawFileInput.NewFingerprintedFile(path, args.GetString(Fingerprint), null);
                }
                uploadQueue.Add(fileInput);
            }
            listeners.Add(gltfChild);
        }

        /// <summary>
        /// Resolves both paths to full form and checks the prefix without regard to case. The
        /// trailing separator stops "/m/models2/x" matching the directory "/m/models". An empty
        /// directory means the current one. For example, "/m/../etc/x" resolves to "/etc/x" and is
        /// rejected for "/m".
        /// </summary>
        private static bool IsInsideDirectory(string directory, string path)
        {
            string fullBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!fullBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, System.StringComparison.OrdinalIgnoreCase);
        }

        private void OnAllFilesUploaded()
        {
            foreach (var gltfEntry in gltfList)
            {
                string outpath = gltfEntry.Item1;
                var root = gltfEntry.Item2;
                // CreateText overwrites any earlier patched file at the same path.
                using (var outstream = System.IO.File.CreateText(outpath))
                {
                    root.Serialize(outstream);
                }
            }

            outPins[0].data = outputObj;
            Finish(new NodeResult());
        }

        private void OnFileUploaded(Port.UploadRawFileInput input, Port.UploadRawFileOutput output, Port.Error error)
        {
            try
            {
                // Callbacks that arrive after the node has finished, for example after an earlier
                // failure, are ignored.
                if (finished)
                {
                    return;
                }
                if (!error.IsOk)
                {
                    // Handles error stringification for presentation to user.
                    err = error;
                    string overrideMessage = null;
                    if (err.status == Port.Error.Status.CLOUD_FILE_UPLOAD_FAILED)
                    {
                        // This is a placeholder until we get proper upstream errors.
                        overrideMessage = err.message;
                    }
                    if (string.IsNullOrEmpty(overrideMessage))
                    {
                        overrideMessage = "An error occured while uploading";
                    }
                    // The throw is caught below and reported through Finish. Because err is
                    // already set, SubmitUploads stops at its next check.
                    throw new PipelineException(error.message, overrideMessage, error.exception);
                }

                queuedUploadLimit++;
                var filepath = input.filepath;

                // The listener set is found under input.filepath and then removed, so the map's
                // count falls by one per successful upload.
                var children = uploadListenersMap[filepath];
                uploadListenersMap.Remove(filepath);
                foreach (var child in children)
                {
                    if (child is GLTF.Schema.Image img)
                    {
                        img.Uri = output.fileinfo.id;
                    }
                    else if (child is GLTF.Schema.Buffer buffer)
                    {
                        buffer.Uri = output.fileinfo.id;
                    }
                }

                // Progress is the share of queued files that are done. For example, 4 queued with
                // 1 still outstanding gives 0.75.
                progress.SetSegment(progressSegment, (double)(uploadQueue.Count - uploadListenersMap.Count) / uploadQueue.Count);

                if (uploadListenersMap.Count == 0)
                {
                    OnAllFilesUploaded();
                }
            }
            catch (System.Exception e)
            {
                Finish(new NodeResult(e));
            }
        }

        /// <summary>
        /// Runs as a coroutine on PortSdk.Instance. It waits one frame at a time until a slot is
        /// free or an error is set, and stops submitting once an error exists.
        /// </summary>
        private System.Collections.IEnumerator SubmitUploads()
        {
            foreach (Port.UploadRawFileInput fileInput in uploadQueue)
            {
                // Await available connection
                while (err.IsOk && queuedUploadLimit == 0)
                {
                    yield return null;
                }
                if (!err.IsOk)
                {
                    yield break;
                }
                queuedUploadLimit--;

                // The foreach variable is captured per iteration, so each callback reports its own
                // fileInput.
                Port.RawFileUploaded cb = (Port.UploadRawFileOutput uploadOutput, Port.Error uploadError) => {
                    OnFileUploaded(fileInput, uploadOutput, uploadError);
                    return;
                };
                var port = PortSdk.Instance.port;

                port.UploadRawFile(fileInput, cb);
            }

        }

        /// <summary>
        /// Props without a glTF root are skipped, and props with a root but no model file are
        /// skipped with a warning.
        /// </summary>
        public override void Run(RunArgs args)
        {
            Begin();
            UnityEngine.GameObject go = (UnityEngine.GameObject)inPins[0].data;
            outputObj = go;

            foreach (PropMetadata prop in go.GetSourceProps())
            {
                var root = prop.gltfRoot;
                if (root == null)
                {
                    continue;
                }
                string modelFile = prop.modelFile;
                if(string.IsNullOrEmpty(modelFile))
                {
                    UnityEngine.Debug.LogWarning("Prop source has no model file");
                    continue;
                }
                // For example, "a/b/model.gltf" becomes "a/b/model.patched.gltf". The prop is
                // pointed at that path and its root is cleared before any upload has finished.
                string outputPath = System.IO.Path.ChangeExtension(modelFile, ".patched.gltf");
                gltfList.Add((outputPath, root));

                prop.modelFile = outputPath;
                prop.gltfRoot = null;

                string directory = System.IO.Path.GetDirectoryName(modelFile);
                foreach (var buffer in root.Buffers)
                {
                    // URIs are unescaped before use, so "my%20tex.png" becomes "my tex.png", which
                    // is then resolved against the model's directory.
                    string bufferPath = buffer.Uri == null ? null : System.Uri.UnescapeDataString(buffer.Uri);
                    if (!string.IsNullOrEmpty(bufferPath))
                    {
                        bufferPath = System.IO.Path.Combine(directory, bufferPath);
                        // A URI that resolves outside the model directory is not uploaded, so its
                        // URI stays unchanged in the patched file.
                        if (!IsInsideDirectory(directory, bufferPath))
                        {
                            UnityEngine.Debug.LogWarning("Buffer path is outside the model directory: " + buffer.Uri);
                            continue;
                        }
                        QueueUpload(bufferPath, buffer, args);
                    }
                }

                foreach (var image in root.Images)
                {
                    var imgPath = image.Uri == null ? null : System.Uri.UnescapeDataString(image.Uri);
                    if (!string.IsNullOrEmpty(imgPath))
                    {
                        imgPath = System.IO.Path.Combine(directory, imgPath);
                        if (!IsInsideDirectory(directory, imgPath))
                        {
                            UnityEngine.Debug.LogWarning("Image path is outside the model directory: " + image.Uri);
                            continue;
                        }
                        QueueUpload(imgPath, image, args);
                    }
                }
            }

            // With nothing to upload, the node finishes at once, and no patched files are written.
            if (uploadQueue.Count > 0)
            {
                PortSdk.Instance.StartCoroutine(SubmitUploads());
            }
            else
            {
                outPins[0].data = outputObj;
                Finish(new NodeResult());
            }
        }
    }
}
