using UnityEngine;
using UnityEngine.Rendering;
using Wild.RenderPipelines.Universal;

namespace Wild {
	// New hotness renderer that should be ported to stereo and improved with misc scripts eventually.
	public class PortalView : MonoBehaviour
	{
		// Fields
		[Header("Rendering")]
		[SerializeField]
		[System.Obsolete("Portal camera setup is handled by the PortalManager")]
		private Camera renderCam;

		// Settings
		public bool twoSided = false;

		/// <summary>
		/// Multiplies textureSize. 2 gives 3840x2160.
		/// </summary>
		[SerializeField]
		int supersampleAmount = 1;
		[SerializeField]
		private float IgnoreRenderDistance = 10f;

		[SerializeField]
		private Vector2 textureSize = new Vector2(1920, 1080); // Should allow these to be set for portal vs. exit vs. both, maybe different sizes also, etc.

		[SerializeField]
		private LayerMask visibility = ~0;

		public bool renderBaseSpace = true;

		[SerializeField]
		private bool renderSkybox = true;

		// These should probably go to an RenderStereo script
		[SerializeField]
		private Color solidBackgroundColor = new Color(0.2f, 0.2f, 0.2f, 1);
		public bool copyCameraSkybox = false;

		[Header("Deforming")]
		[SerializeField]
		float minimumDeformRange = 1f;

		[SerializeField]
		float deformPower = 0.5f;

		public MeshDeformer.Direction deformDirection = MeshDeformer.Direction.NONE;
		bool isDeforming;

		// Rendering components
		Renderer meshRenderer;
		MeshFilter meshFilter;
		MeshDeformer meshDeformer;

		RenderTexture leftTexture;
		RenderTexture rightTexture;

		Skybox skybox;

		Material _skyboxMaterial;
		public Material skyboxMaterial {
			get { return _skyboxMaterial; }
			// These setters store the value and forward it to the record once Start has registered
			// one. Values set earlier are copied in Start.
			set {
				_skyboxMaterial = value;
				if (portalViewRecord != null) {
					portalViewRecord.dstSky = value;
				}
			}
		}

		[SerializeField]
		Transform target;
		public Transform destinationTransform {
			get { return target; }
			set {
				target = value;
				if (portalViewRecord != null) {
					portalViewRecord.dstTransform = value;
				}
			}
		}

		public LayerMask destinationCullingMask {
			get { return visibility; }
			set {
				visibility = value;
				if (portalViewRecord != null) {
					portalViewRecord.viewLayerMask = (int)value;
				}
			}
		}

		private PortalManager.PortalViewRecord portalViewRecord;

		// Methods
		void Start()
		{
			// Stuff we need
			meshRenderer = GetComponentInChildren<Renderer>();
			meshFilter = GetComponentInChildren<MeshFilter>();
			meshDeformer = GetComponentInChildren<MeshDeformer>();

			// A missing part stops Start before registration, texture and camera setup.
			if (meshRenderer == null)
			{
                Debug.LogError("Portal " + name + " is missing a Renderer");
				return;
			}
			if (meshFilter == null)
			{
                Debug.LogError("Portal " + name + " is missing a MeshFilter");
				return;
			}
			if (meshDeformer == null)
			{
                Debug.LogError("Portal " + name + " is missing a MeshDeformer");
				return;
			}

			meshRenderer.enabled = true;

			// PortalViewRecord must be registered before creating the renderCam object
			MeshRenderer meshRendererComponent = this.meshRenderer as MeshRenderer;
			// Only a MeshRenderer gets a record. Other renderer types are never registered.
			if (meshRendererComponent) {
				portalViewRecord = new PortalManager.PortalViewRecord(meshRendererComponent);
				portalViewRecord.srcTransform = transform;
				portalViewRecord.dstTransform = target;
				portalViewRecord.viewLayerMask = (int)visibility;
				portalViewRecord.overrideClearFlags = true;
				portalViewRecord.clearFlags = renderSkybox ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
				portalViewRecord.backgroundColor = solidBackgroundColor;
				portalViewRecord.dstSky = _skyboxMaterial;

				PortalManager.Instance.RegisterPortalView(portalViewRecord);
			}

			if(renderCam == null) {
				// Child camera, disabled below so it draws only on explicit Render calls.
				renderCam = new GameObject(gameObject.name + " Render Camera", new System.Type[] { typeof(Camera) }).GetComponent<Camera>();
				renderCam.transform.SetParent(this.transform, false);
				// Don't render to 3D space, only to this portal
				renderCam.stereoTargetEye = StereoTargetEyeMask.None;
			}
			renderCam.enabled = false;

			// The Skybox component is added only if renderSkybox is set at Start. Later, the
			// skybox null check skips it.
			if (renderSkybox) {
				// static skybox, dynamic SkyboxMaterial
				skybox = renderCam.gameObject.AddComponent<Skybox>();
				skybox.enabled = false;
			}

			CreateTextures();

			// Setup links
			meshDeformer.portal = this;

		}

		void OnDestroy() {
			// Both textures are created together, so checking one covers both.
			if (leftTexture != null) {
				leftTexture.Release();
				rightTexture.Release();
			}

			if (portalViewRecord != null) {
				PortalManager.Instance.UnregisterPortalView(portalViewRecord);
				portalViewRecord = null;
			}
		}

		void Update() {
			if (portalViewRecord != null) {
				portalViewRecord.singleSided = !twoSided;
				if(!twoSided) {
					// Single-sided portals update their view plane every frame to follow movement.
					portalViewRecord.viewPlane = new Plane(transform.forward, transform.position);
				}
			}
		}

		void CreateTextures()
		{
			Vector2 superSampled = textureSize;
			superSampled *= supersampleAmount;

			// 16-bit depth buffer. Fractional sizes are truncated.
			leftTexture = new RenderTexture((int)superSampled.x, (int)superSampled.y, 16);
			rightTexture = new RenderTexture((int)superSampled.x, (int)superSampled.y, 16);

			leftTexture.filterMode = rightTexture.filterMode = FilterMode.Bilinear;
		}

		public void OnWillRenderObject()
		{
			if (!this.gameObject.activeInHierarchy || !this.enabled || target == null)
				return;

			Camera cam = Camera.current;

			// Exit if camera is the editor scene camera or another portal camera. Could
			// also do things like allow specific darwin cameras or someting for other things

			// We're not using the tag (maybe during runtime but disabling rendering while doing other things might be better).
			// Just filter based on current = main (editor = sceneview; should filter better for 'runtime').
			if (cam == null || !cam.enabled || cam.tag != "MainCamera")
				return;

			// Make sure the portal is pretty noticeable (or just use rough distance?) maybe more a task for the people making it
			if (cam.transform.InverseTransformPoint(transform.position).magnitude > IgnoreRenderDistance)
				return;

			// Ignore when the camera is behind the portal and the portal is 1 sided
			bool flipped = transform.InverseTransformPoint(cam.transform.position).z <= 0;
			if (!twoSided && flipped)
			    return;

			// Shink the camera's near clip plane a bit (since it'll get clipped by the mesh deformer.
			// (Clipping things in view at portal frame edges is bad). This still gives havoc on
            // rubbing yourface portals and camera occlusion would probably be cool if I get around 
            // to doing it proper.
			renderCam.nearClipPlane = 0.001f;

			// If you are rendering a skybox do that
			if (renderSkybox) {
				if (skybox) {
					renderCam.clearFlags = CameraClearFlags.Skybox;
					if (copyCameraSkybox) {
						Skybox camSkybox = cam.GetComponent<Skybox>();
						if (camSkybox != null) {
							skybox.enabled = true;
							skybox.material = camSkybox.material;
						} else {
							skybox.enabled = false;
						}
					} else if (skyboxMaterial) {
						// Portal should render with a custom skybox
						skybox.enabled = true;
						skybox.material = skyboxMaterial;
					} else {
						// Portal should render without a skybox (uses fallback skybox)
						skybox.enabled = false;
					}
				}
			}
			// If not, set the camera clear flags to solid color and use the solid color background color we have set
			else {
				renderCam.clearFlags = CameraClearFlags.SolidColor;
				renderCam.backgroundColor = solidBackgroundColor;
			}

			renderCam.allowMSAA = leftTexture.antiAliasing > 1;

			// If main cam is stereo, do stereo stuff :)
			if (cam.stereoTargetEye != StereoTargetEyeMask.None &&
				WildspaceController.TryGetHeadRelativeEyeTransforms(out TR leftEye, out TR rightEye)) {
				Vector3 worldLeftEye = cam.transform.TransformPoint(leftEye.translation);
				Vector3 worldRightEye = cam.transform.TransformPoint(rightEye.translation);
				UpdateDeformer(worldLeftEye, worldRightEye);
				RenderPortal(cam, leftEye, rightEye, flipped);
			} else {
				UpdateDeformer(cam.transform.position);
				RenderPortal(cam, flipped);
			}
        }

		void RenderPortal(Camera cam, bool flipped) {
			RenderTexture target = leftTexture;
			RenderPlane(target, cam.transform.position, cam.transform.rotation, cam.projectionMatrix);
			meshRenderer.material.SetTexture("_LeftTex", target);
		}

		void RenderPortal(Camera cam, TR leftEye, TR rightEye, bool flipped) {
			// Stereo 3D eye rendering

			if (cam.stereoTargetEye == StereoTargetEyeMask.Both || cam.stereoTargetEye == StereoTargetEyeMask.Left) {
				Vector3 worldPos = cam.transform.TransformPoint(leftEye.translation);
				Quaternion worldRot = cam.transform.TransformRotation(leftEye.rotation);
				// In Unity, GetStereoProjectionMatrix(Left) gives the same result as whole camera.
				// https://forum.unity.com/threads/stereo-vision-complies-with-camera-gui.195401/
				Matrix4x4 projMatrix = cam.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left);

				RenderTexture target = this.leftTexture;
				RenderPlane(target, worldPos, worldRot, projMatrix);
				meshRenderer.material.SetTexture("_LeftTex", target);
			}

			if (cam.stereoTargetEye == StereoTargetEyeMask.Both || cam.stereoTargetEye == StereoTargetEyeMask.Right) {
				Vector3 worldPos = cam.transform.TransformPoint(rightEye.translation);
				Quaternion worldRot = cam.transform.TransformRotation(rightEye.rotation);
				// In Unity, GetStereoProjectionMatrix(Right) gives the same result as whole camera.
				// https://forum.unity.com/threads/stereo-vision-complies-with-camera-gui.195401/
				Matrix4x4 projMatrix = cam.GetStereoProjectionMatrix(Camera.StereoscopicEye.Right);

				RenderTexture target = this.rightTexture;
				RenderPlane(target, worldPos, worldRot, projMatrix);
				meshRenderer.material.SetTexture("_RightTex", target);
			}
		}

		void RenderPlane(RenderTexture targetTexture, Vector3 camPosition, Quaternion camRotation,  Matrix4x4 camProjectionMatrix) {
			// Camera position reconstruction (for stereo)
			renderCam.transform.position = target.TransformPoint(transform.InverseTransformPoint(camPosition));
			renderCam.transform.rotation = target.TransformRotation(transform.InverseTransformRotation(camRotation));

			// Projection matrix
			renderCam.projectionMatrix = camProjectionMatrix;

			// Final setup
			renderCam.targetTexture = targetTexture;
			// Reapplied each render because destinationCullingMask can change at any time.
			renderCam.cullingMask = visibility;

			// Render
			renderCam.Render();
		}

		void UpdateDeformer(Vector3 leftPos, Vector3 rightPos) {
			Vector3 posLocal = transform.InverseTransformPoint(leftPos);
			Vector3 rightPosLocal = transform.InverseTransformPoint(rightPos);
			// Deforms for the eye with the smaller local z.
			UpdateDeformer((posLocal.z < rightPosLocal.z) ? leftPos : rightPos);
		}

		void UpdateDeformer(Vector3 pos) {
			Vector3 meshSize = meshFilter.mesh.bounds.size;
			// InverseTransformDirection ignores scale, so z is in world units against
			// minimumDeformRange, and x/y use mesh bounds times lossyScale. Example: a 2-wide mesh
			// at scale 1.5 allows |x| <= 1.5.
			bool deform = (Mathf.Pow(transform.InverseTransformDirection(pos - transform.position).z, 2) <= minimumDeformRange * minimumDeformRange &&
				Mathf.Abs(transform.InverseTransformDirection(pos - transform.position).x) <= meshSize.x * transform.lossyScale.x / 2f &&
				Mathf.Abs(transform.InverseTransformDirection(pos - transform.position).y) <= meshSize.y * transform.lossyScale.y / 2f);

			deform &= deformDirection != MeshDeformer.Direction.NONE;

			if (deform) {
				meshDeformer.AddDeformingForce(pos, deformPower, deformDirection);
			} else if (isDeforming) {
				meshDeformer.ClearDeformingForce();
			}
			isDeforming = deform;
		}
	}
}
