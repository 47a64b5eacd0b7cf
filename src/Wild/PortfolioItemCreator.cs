/*
 * Turns a scene object into a named library item with a thumbnail. CreateFrom locks the source
 * content and places a scaled clone under holderT. Save then renders that clone once through
 * itemCam into JPEG bytes, copies the content under the given parent with the new name, and
 * uploads the bytes as the copy's thumbnail. The fields content, copyVC, jpegBytes and sent carry
 * state between these calls. Cleanup unlocks the content and destroys the clone, and it runs on
 * Cancel, at the start of each new capture, and after a completed add.
 */
using UnityEngine;
using Port;
using Camera = UnityEngine.Camera;
using Transform = UnityEngine.Transform;

namespace Wild {
	public class PortfolioItemCreator : WildspaceComponent {

		private enum AddMode { Copy, Link }

		/// <summary>
		/// Sets the size of the temporary render target, so the JPEG read back from it is 1000x1000
		/// pixels.
		/// </summary>
		private readonly Vector2 THUMBSIZE = new Vector2(1000f, 1000f);
		/// <summary>
		/// The longest axis of a placed object's bounds is scaled to this length in holderT's local
		/// units.
		/// </summary>
		private const float MAX_SIZE = 0.4f;
		public const string PROMPT = "NAME?";

		private Content content;
		private SpaceObjectVC copyVC;
		private string copyId;


		//Object Picture Taking
        public Camera itemCam;
        public Transform holderT;
		public bool inProgress { get; private set; }


		private RenderTexture previewRenderTexture;
		private byte[] jpegBytes;
		private bool sent;
		private string updateToken;


		public bool CreateFrom(SpaceObjectVC obj) {
			// A null object is rejected. So is the id already held while its clone exists, so the
			// same object is not locked or cloned twice.
			if(obj == null || (copyVC != null && obj.id == copyId)) {
				return false;
			}

			// Releases the lock and clone of any earlier capture before the new content is stored.
			Cleanup();

			content = obj.content;
			sent = false;
			inProgress = true;

			// Cleanup releases this lock later, through content.id.
			port.Lock(obj.id, LockLevel.TAKEN);
			CreateCopy(obj);
			return true;
		}

		public void Cancel() {
			Cleanup();
		}

		public bool IsUpdating(string itemid) {
			// Returns true only for a non-empty token that matches. The token is cleared on every
			// call, so a match is reported at most once.
			bool updating = !string.IsNullOrEmpty(updateToken) && itemid == updateToken;
			updateToken = null;
			return updating;
		}


		private void CreateCopy(SpaceObjectVC originalObj) {
			copyVC = Instantiate(originalObj, holderT);
			copyVC.transform.ResetTransform();
			copyId = originalObj.id;

			PlaceObject(copyVC.transform, originalObj.localBounds);
			itemCam.nearClipPlane = transform.lossyScale.x;
		}

		public void PlaceObject(Transform t) {
			t.SetParent(holderT, false);
			PlaceObject(t, Jalvofen.JalvofenHelper.GetLocalBounds(t));
			t.SetLayerRecursively(gameObject.layer);
		}

		private void PlaceObject(Transform objectT, Bounds localBounds) {
			// Example: bounds size (2, 1, 0.5) with centre (0, 0.5, 0) gives maxBounds 2 and scale
			// 0.2. The local position becomes (0, -0.1, 0), which puts the scaled bounds centre on
			// holderT's origin.
			float maxBounds = Mathf.Max(localBounds.size.x, localBounds.size.y, localBounds.size.z);
			float boundsScale = MAX_SIZE / maxBounds;
			var s = boundsScale * objectT.localScale;

			objectT.localRotation = Quaternion.identity;
			objectT.localPosition = localBounds.center * -boundsScale;
			objectT.localScale = s;
			objectT.name += "_PICTURE OBJECT";
		}


		private void TakePicture() {
			if(copyVC == null) {
				Debug.LogError("Trying to take a picture of no object");
				return;
			}
			Debug.Log("Taking Snapshot of object " + copyVC.name);
			// Keeps the preview target so the camera can be restored after one off-screen render.
			this.previewRenderTexture = itemCam.targetTexture;
			RenderTexture renderTexture = RenderTexture.GetTemporary((int)THUMBSIZE.x, (int)THUMBSIZE.y, 24);
			itemCam.targetTexture = renderTexture;
			Texture2D image = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.RGB24, false);
			itemCam.Render();
			// ReadPixels reads from the active render texture, so this must be set between Render
			// and ReadPixels, then reset to null.
			RenderTexture.active = renderTexture;
			image.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
			this.jpegBytes = image.EncodeToJPG(90);
			itemCam.targetTexture = this.previewRenderTexture;
			RenderTexture.active = null;
			RenderTexture.ReleaseTemporary(renderTexture);
			Object.Destroy(image);
			Object.Destroy(this.copyVC.gameObject);
		}


		public bool Save(string itemName, string parentId) {
			if(!CanSave(itemName)) {
				return false;
			}
			if(sent) {
				return false;
			}

			// The picture is taken first so jpegBytes exist when the add method uploads the
			// thumbnail.
			TakePicture();

			// LinkMode here returns Copy, so the copy branch runs.
			if(LinkMode() == AddMode.Link) {
				AddLinkToLibrary(itemName, parentId, content);
			} else {
				AddCopyToLibrary(itemName, parentId, content);
			}

			sent = true;

			return true;
		}

		private bool CanSave(string itemName) {
			// Only the empty string is rejected; null passes this check.
			return itemName != "";
		}

		private static AddMode LinkMode() {
			return AddMode.Copy;
		}


		private void Cleanup() {
			inProgress = false;
			jpegBytes = null;
			sent = false;

			if (content != null) {
				Wildspace.port.Unlock(content.id);
			}
			content = null;

			if (copyVC != null) {
				Destroy(copyVC.gameObject);
			}
			copyVC = null;
		}

		private void AddCopyToLibrary(string name, string parentId, Content content) {
			if(content == null) {
				return;
			}
			if (string.IsNullOrEmpty(parentId)) {
				Debug.Log("ERROR COPYING TO LIBRARY: Missing the temporary folder content where new items can be stored. Make sure this account has at least one folder content available.");
				return;
			}

			// Renames only the update for the root content, matching by id. Copied children keep
			// their names.
			System.Action<int, Content, ContentUpdate> cu = (depth, c, u) => {
				if (c.id != content.id) {
					return;
				}
				u.name = name;
			};
			
			// The parameter is replaced by the new copy, so the thumbnail is uploaded against the
			// copy's id.
			content = port.CopyContent(
				content,
				parentId,
				false,
				cu
			);

			// The thumbnail is uploaded only when TakePicture produced bytes, that is, when a
			// clone existed.
			if(jpegBytes != null) {
				var uploadIn = UploadFileInput.NewData(content.id, "thumbnail", name, ".jpg");
				uploadIn.SetTag("thumbnail");
				PortSdk.Instance.port.UploadData(uploadIn, jpegBytes);
			}

			Cleanup();
		}

		private void AddLinkToLibrary(string name, string parentId, Content content) {
			var srcContent = content as Content3d;
			if (srcContent == null || srcContent.content3d == null) {
				return;
			}
			if (string.IsNullOrEmpty(parentId)) {
				Debug.Log("ERROR COPYING TO LIBRARY: Missing the temporary folder content where new items can be stored. Make sure this account has at least one folder content available.");
				return;
			}

			// Creates a link entry that points at the source id instead of duplicating it.
			var cmds = new CommandBuilder();
			var update = new Link3dUpdate();
			update.parentid = parentId;
			update.srcid = content.id;
			update.name = name;
			cmds.AddCreateContent(update);
			port.RunCommands(cmds);

			if (jpegBytes != null) {
				var uploadIn = UploadFileInput.NewData(content.id, "thumbnail", name, ".jpg");
				uploadIn.SetTag("thumbnail");
				PortSdk.Instance.port.UploadData(uploadIn, jpegBytes);
			}

			Cleanup();
		}
	}
}
