/*
 * Renders a snapshot image of each annotation under a space root and packs them into a zip with a
 * JSON index, which is then uploaded to start a comment-export job. FetchComments adds a camera to
 * this object, gathers annotation records sorted by creation date, and starts the Render
 * coroutine. For each record, Render places the camera at the annotation, captures a JPEG into the
 * archive, and puts the image on a page of up to six. After the loop it gives every page a shared
 * header and footer, writes index.json, and uploads the file; OnFinished then reports success or
 * an error. Cancellation is checked between steps, and a cancelled export never invokes
 * OnFinished.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;
using Port;
using Camera = UnityEngine.Camera;
using Transform = UnityEngine.Transform;
using SimpleJSON;

namespace Wild {
    public class CommentRenderer : MonoBehaviour {
        /// <summary>
        /// Invoked once by Finish with the task status, an empty string and the stored request
        /// parameters.
        /// </summary>
        public Action<WildTask, string, ExportRequestParams> OnFinished;

        /// <summary>
        /// erp is stored in requestParams so that the coroutine and the upload callback can read
        /// its cancel flag and progress.
        /// </summary>
        public void FetchComments(Transform spaceRoot, ExportRequestParams erp) {
                        if (erp.cancelled) {
                return;
            }
            requestParams = erp;
            errorMessage = null;

            // A camera is added on every call. The culling mask keeps only the space root's layer;
            // for example, layer 8 gives mask 1 << 8 = 256.
            cam = gameObject.AddComponent<Camera>();
            cam.stereoTargetEye = StereoTargetEyeMask.None;
            cam.fieldOfView = 60.0f;
            cam.farClipPlane = 10000.0f;
            int layer = spaceRoot.gameObject.layer;
            cam.cullingMask = 1 << layer;
            transform.parent = spaceRoot;

            // Fetch sorted records of annotations because recursive
            // annotation association callbacks have unpredictable order
            List<Record> records = new List<Record>();
            AnnotationVC[] avcs = spaceRoot.GetComponentsInChildren<AnnotationVC>();
            foreach (AnnotationVC avc in avcs) {
                string annotationText = avc.annotationText;
                string annotationUserName = avc.annotationUserName;
                records.Add(new Record() {
                    contentid = avc.content.id,
                    transform = avc.transform,
                    annotationText = annotationText,
                    userFullName = annotationUserName,
                    dateCreated = avc.content.dateCreated
                });

            }
            // Records are sorted oldest first, so images and pages follow creation order.
            records.Sort((x, y) => x.dateCreated.CompareTo(y.dateCreated));

            // Setup progress segment
                        if (erp.progress != null) {
                // Each record is one progress unit, and the loop in Render advances the segment
                // after each image.
                progressSegment = erp.progress.AddSegment(records.Count);
            }

            if (erp.cancelled) {
                return;
            }

                        // Only the root's x scale is passed on as the space scale.
                        StartCoroutine(Render(records, spaceRoot.localScale.x));
        }

        /// <summary>
        /// The coroutine reuses one 1280x720 render texture and one readback texture for every
        /// record, then frees both after the loop.
        /// </summary>
        public IEnumerator Render(List<Record> records, float spaceScale) {
            RenderTexture rT = new RenderTexture(resX, resY, 16, RenderTextureFormat.ARGB32);
            Texture2D tex = new Texture2D(resX, resY, TextureFormat.RGB24, false, true);

            // The email block is filled from the current session. Fields left null are dropped by
            // Email.Serialize.
            Index index = new Index();
            index.email.teamid = Wildspace.port.teamid;
            if (Wildspace.port.user != null) {
                index.email.address = Wildspace.port.user.username;
                index.email.name = Wildspace.port.user.name.First;
                if (Wildspace.port.space != null) {
                    index.email.contentid = Wildspace.port.space.id;
                    index.email.spaceName = Wildspace.port.space.name;
                }
            }

            // Create archive
            string dstfilename = Path.ChangeExtension(Path.GetTempFileName(), "zip");
            // Disposing these streams finishes the archive before it is uploaded or deleted below.
            using (FileStream dstfile = new FileStream(dstfilename, FileMode.Create)) {
                using (ZipOutputStream zip = new ZipOutputStream(dstfile)) {
                    zip.SetLevel(9);  // Max compression level

                    int idx = 0;
                    foreach (Record record in records) {
                        // If we have an error, don't process remaining photos
                        if (!string.IsNullOrEmpty(errorMessage) || requestParams.cancelled) {
                            break;
                        }

                        // Yielding the nested enumerator runs one record's render to completion
                        // before progress advances.
                        yield return Render(record, spaceScale, rT, tex, zip, index.doc);

                        requestParams.progress?.SetSegment(progressSegment, ++idx);
                    }
                    // index.json is written only when every image succeeded and nothing was
                    // cancelled.
                    if (string.IsNullOrEmpty(errorMessage) && !requestParams.cancelled) {
                        var headers = MakeHeader();
                        var footers = MakeFooter();
                        // Every page shares the same header and footer objects.
                        foreach (Page page in index.doc.pages) {
                            page.header = headers;
                            page.footer = footers;
                        }
                        index.WriteTo(zip);
                    }
                }
            }

            // Clean up texture resources
            RenderTexture.active = null;
            Destroy(rT);
            Destroy(tex);

            // Clean up object
            Destroy(gameObject);

            // A cancelled export is discarded without a report. An error is reported through
            // Finish. Zero records mean zero pages, which gives the no-comments message.
            if (requestParams.cancelled) {
                RemoveFile(dstfilename);
                Cleanup();
            } else if (!string.IsNullOrEmpty(errorMessage)) {
                RemoveFile(dstfilename);
                Finish(errorMessage);
            } else if (index.doc.pages.Count < 1) {
                RemoveFile(dstfilename);
                Finish("There are no comments to export");
            } else {
                Debug.Log("CREATED " + dstfilename);
                SendToServer(dstfilename);
            }
        }

        /// <summary>
        /// contentScale is the annotation's local x scale times the space scale, and the nudge
        /// moves the camera along the annotation's own axes. Example: a local scale of 0.5 in a
        /// space of scale 2 gives contentScale 1, so the camera sits 0.6 units behind and 0.04
        /// above, with a near plane of 0.2.
        /// </summary>
        private IEnumerator Render(Record r, float spaceScale, RenderTexture rT, Texture2D tex, ZipOutputStream zip, Document doc) {
            // Position camera
            Transform t = r.transform;
            float contentScale = t.localScale.x * spaceScale;
            Vector3 nudge = new Vector3(0.0f, contentScale * 0.04f, contentScale * -0.6f);
            cam.nearClipPlane = contentScale * 0.2f;
            transform.localScale = new Vector3(contentScale, contentScale, contentScale);
            transform.rotation = t.rotation;
            transform.position = t.position;
            transform.Translate(nudge, UnityEngine.Space.Self);

            // The manual render and readback happen after the frame's own rendering is done.
            yield return new WaitForEndOfFrame();

            // Render image
            cam.targetTexture = rT;
            // ReadPixels copies from the active render texture, so that texture must be set first.
            RenderTexture.active = rT;
            cam.Render();
            tex.ReadPixels(new Rect(0, 0, resX, resY), 0, 0);
            // Apply uploads the read pixels before they are encoded.
            tex.Apply();

            // Encode image
            try {
                // An exception while encoding, writing the entry or adding to the index sets
                // errorMessage. The caller's loop then stops before the next record.
                byte[] bytes = tex.EncodeToJPG();
                string assetid = UuidGenerator.GetBase32(8);
                // The zip entry name is the content id followed by the generated suffix. The same
                // name is stored as the image's asset id in the index.
                string filename = r.contentid + assetid + ".jpg";
                AddBytesToZip(filename, bytes, zip);

                string caption = r.annotationText;
                string attribution = "Added by " + r.userFullName + " on " + FormatDate(r.dateCreated);
                doc.AddImage(filename, caption, attribution);
            } catch (Exception ex) {
                errorMessage = "There was an error exporting the comments";
                Debug.Log("Comment export error " + ex.Message);
            }
        }

        private void SendToServer(string filename) {
                        if (requestParams.cancelled) {
                Cleanup();
                return;
            }

            UploadRawFileInput input = UploadRawFileInput.NewFile(filename, null);
            Wildspace.port.UploadRawFile(input, OnFileUploaded);
        }

        // Callbacks
        private void OnFileUploaded(UploadRawFileOutput output, Error error) {
            // The temporary zip is deleted whether or not the upload succeeded.
            Debug.Log("FILE UPLOADED " + error.IsOk);
            RemoveFile(output.path);

            if (requestParams.cancelled) {
                Cleanup();
                return;
            }

            if (!error.IsOk) {
                Debug.Log("File upload error " + error.status + " " + error.message);
                // If the server sends no message, a generic one is used.
                string s = (string.IsNullOrEmpty(error.message)) ? "Unable to export comments" : error.message;
                Finish(s);
                return;
            }

            Debug.Log("Start job " + output.fileinfo.id);
            ExportCommentsPayload payload = new ExportCommentsPayload {
                assetid = output.fileinfo.id
            };
            // No callback is passed, so success is reported right after the job is posted.
            Wildspace.port.PostJob(payload, null);

            Finish(null);
        }

        private void Finish(string errorMsg) {
            // A null or empty message means success.
            WildTask task = string.IsNullOrEmpty(errorMsg)
                ? new WildTask(WildTask.Status.Success, string.Empty)
                : new WildTask(WildTask.Status.Error, errorMsg);
            OnFinished?.Invoke(task, "", requestParams);
            Cleanup();
        }

        /// <summary>
        /// Every path that ends after the coroutine starts reaches this call, directly or through
        /// Finish.
        /// </summary>
        private void Cleanup() {
            Wildspace.Events.SendSpaceRequestSwitch("");
        }

        /// <summary>
        /// Deletion failures are swallowed, so cleanup never throws.
        /// </summary>
        private void RemoveFile(string path) {
            try {
                File.Delete(path);
            } catch (Exception) { /* ignored */ }
        }

        private int resX = 1280;
        private int resY = 720;

        /// <summary>
        /// Stays -1 when no progress object was supplied.
        /// </summary>
        private int progressSegment = -1;

	/// <summary>
	/// Root of index.json, holding the page layout and the email metadata.
	/// </summary>
	private class Index {
        public void WriteTo(ZipOutputStream zip) {
            string jsonString = this.Serialize().ToJSON(0);
            var bytes = System.Text.Encoding.UTF8.GetBytes(jsonString);
            // The index is written after all images, so it is the archive's last entry.
            CommentRenderer.AddBytesToZip("index.json", bytes, zip);
        }

                        public JSONNode Serialize() {
            var obj = new JSONClass();
            obj["doc"] = doc.Serialize();
            obj["email"] = email.Serialize();
            return obj;
        }

        public readonly Document doc = new Document(); // serialized
        public readonly Email email = new Email(); // serialized
    }

        /// <summary>
        /// Keys are written in snake_case, and empty values are left out. subject is never assigned
        /// in this class, so it is always omitted.
        /// </summary>
        private class Email {
        public string address { get; set; } // serialized
        public string name { get; set; } // serialized
        public string subject { get; set; } // serialized
        public string spaceName { get; set; } // serialized
        public string teamid { get; set; } // serialized
        public string contentid { get; set; } // serialized

        public JSONNode Serialize() {
            var obj = new JSONClass();
            if (!string.IsNullOrEmpty(address))
                obj["address"] = address;
            if (!string.IsNullOrEmpty(name))
                obj["name"] = name;
            if (!string.IsNullOrEmpty(subject))
                obj["subject"] = subject;
            if (!string.IsNullOrEmpty(spaceName))
                obj["space_name"] = spaceName;
            if (!string.IsNullOrEmpty(teamid))
                obj["team_id"] = teamid;
            if (!string.IsNullOrEmpty(contentid))
                obj["content_id"] = contentid;
            return obj;
        }
    }

    private class Document {
        public readonly List<Page> pages = new List<Page>();

        /// <summary>
        /// The image goes on the last page while that page holds fewer than six, otherwise on a new
        /// page. Example: 13 images give pages of 6, 6 and 1.
        /// </summary>
        public void AddImage(string assetid, string caption, string attribution) {
            Page page = null;
            if (pages.Count > 0 && pages[pages.Count - 1].images.Count < 6) {
                page = pages[pages.Count - 1];
            }
            if (page == null) {
                page = new Page();
                pages.Add(page);
            }
            page.images.Add(new Image { assetid = assetid, caption = caption, attribution = attribution });
        }

        public JSONNode Serialize() {
            var obj = new JSONClass();
            var array = new JSONArray();
            foreach (Page page in pages) {
                array.Add(page.Serialize());
            }
            obj["pages"] = array;
            return obj;
        }
    }

    private class Header {
        public string[] lines { get; set; } // serialized

        public JSONNode Serialize() {
            var obj = new JSONClass();
            // The lines key is omitted when the array is null or empty.
            if (lines != null && lines.Length > 0) {
                var array = new JSONArray();
                foreach (var line in lines) {
                    array.Add(line);
                }
                obj["lines"] = array;
            }
            return obj;
        }
    }

    private class Page {
        public readonly List<Image> images = new List<Image>();
        public Header header; // serialized
        public Header footer; // serialized

        public JSONNode Serialize() {
            var obj = new JSONClass();
            if (header != null) {
                obj["header"] = header.Serialize();
            }
            if (footer != null) {
                obj["footer"] = footer.Serialize();
            }
            // The images key is always written, even when the list is empty.
            var array = new JSONArray();
            foreach (var i in images) {
                array.Add(i.Serialize());
            }
            obj["images"] = array;
            return obj;
        }
    }

    private class Image {
        public string assetid; // serialized
        public string caption; // serialized
        public string attribution; // serialized

        public JSONNode Serialize() {
            var obj = new JSONClass();
            // asset_id is always written, while caption and attribution are dropped when empty.
            obj["asset_id"] = assetid;
            if (!string.IsNullOrEmpty(caption))
                obj["caption"] = caption;
            if (!string.IsNullOrEmpty(attribution))
                obj["attribution"] = attribution;
            return obj;
        }
    }

    /// <summary>
    /// The first line joins the team name and each parent's name with " / ", and the trailing
    /// separator is trimmed. Example: a team named A with parents B and C gives "A / B / C". A
    /// second line holds the space name when a space exists.
    /// </summary>
    private Header MakeHeader() {
        var h = new Header();
        var parents = Wildspace.port.spaceParents;
        string s = string.Empty;
        if (Wildspace.port.team.name != null) {
            s = Wildspace.port.team.name + " / ";
        }
        if (parents != null) {
            foreach (Content c in parents) {
                s += (c.name) + " / ";
            }
        }
        if (s.EndsWith(" / ")) {
            s = s.Substring(0, s.Length - " / ".Length);
        }
        List<string> lines = new List<string>();
        lines.Add(s);
        if (Wildspace.port.space != null) {
            lines.Add(Wildspace.port.space.name);
        }
        h.lines = lines.ToArray();
        return h;
    }

    private Header MakeFooter() {
        var h = new Header();
        // The footer carries the export time, formatted like the attributions.
        string date = FormatDate(DateTime.Now);
        string s = "Created in BrilaTo on " + date;
        h.lines = new string[] { s };
        return h;
    }

    // Private

    static private string FormatDate(DateTime t) {
        // The result gives day, full month name and year, then "at", a 12-hour time and a
        // lower-cased AM/PM designator, all in the current culture.
        return t.ToString("dd MMMM yyyy 'at' hh:mm ") + t.ToString("tt").ToLower();
    }

    /// <summary>
    /// The size is set before PutNextEntry, and the Unicode flag marks the entry name as UTF-8.
    /// </summary>
    static private void AddBytesToZip(string name, byte[] bytes, ZipOutputStream zip) {
        ZipEntry zipEntry = new ZipEntry(name);
        zipEntry.Size = bytes.Length;
        zipEntry.Flags |= (int)GeneralBitFlags.UnicodeText;

        zip.PutNextEntry(zipEntry);
        using (MemoryStream stream = new MemoryStream(bytes)) {
            stream.CopyTo(zip);
        }
        zip.CloseEntry();
    }

    private Camera cam;  // This is a self reference

    private ExportRequestParams requestParams;
    /// <summary>
    /// Reset in FetchComments and set by the per-record render when it fails.
    /// </summary>
    private string errorMessage;

    /// <summary>
    /// Holds one annotation's data, copied before rendering. transform is a reference, so the
    /// position is read when the record is rendered.
    /// </summary>
    public struct Record {
        public string contentid;
        public Transform transform;
        public string annotationText;
        public string userFullName;
        public DateTime dateCreated;
    }

}

}
