/*
 * Drives a customisable avatar. Init points the IK solver at the person's head and hands, builds
 * the shared wardrobe once, and clones the skin, clothing, hair, glasses and hat materials so that
 * colour changes affect only this avatar. SetAvatarDescription decodes a description code, lets
 * Tailor fill the reused Outfit from the wardrobe, and hands it to ApplyOutfit. ApplyOutfit sets
 * blend shapes, shoulder bones, meshes, materials and face sprites, caching what it applied so
 * unchanged parts are skipped. Update keeps the IK following the person each frame, and Init must
 * run before any description is applied.
 */
using System;
using System.Collections.Generic;
using Wild.Avatars;
using UnityEngine;
using RootMotion.FinalIK;
using AvatarDesc = Wild.AvatarDescription;

namespace Wild {
	internal class CustomAvatarVC : BaseAvatarVC {
		/// <summary>
		/// Static and shared by every instance. It is created on the first Init from the global
		/// assets, and later avatars reuse it.
		/// </summary>
		static Wardrobe wardrobe;

		/// <summary>
		/// Compared with the incoming serializer's version so that a description with the same
		/// version is ignored.
		/// </summary>
		int descVersion = -1;
		Outfit outfit = new Outfit();
		/// <summary>
		/// Returned through AvatarDescView. Its listeners are notified each time
		/// SetAvatarDescription applies a new description.
		/// </summary>
		AvatarDescViewImpl avatarDescViewImpl = new AvatarDescViewImpl();
		[SerializeField] SkinnedMeshRenderer  bodyMeshRenderer;
		[SerializeField] SkinnedMeshRenderer  headMeshRenderer;
		[SerializeField] SkinnedMeshRenderer handMeshRenderer;
		public override IAvatarDescView AvatarDescView => avatarDescViewImpl;
		[SerializeField] SkinnedMeshRenderer facialHairMeshRenderer;

		/// <summary>
		/// Last colours ApplyOutfit applied. They start as the default Color, so an outfit colour
		/// equal to that default sets nothing on the first apply.
		/// </summary>
		private Color skinColor, hairColor, mouthColor, clothingColor, glassesColor;

		[Tooltip("Bone that will be used as the parent of accessories")]
		[SerializeField] Transform headAccessoryBone;
		[Tooltip("Reference to the material that will be recognized as skin")]
		[SerializeField] Material skinMaterial;
		[Tooltip("Reference to the material that will be recognized as Hair")]
		[SerializeField] Material hairMaterial;
		[Tooltip("Reference to the material that will be recognized as clothing")]
		[SerializeField] Material clothingMaterial;
		
		[SerializeField] Transform shoulderLeft;
		[SerializeField] Transform shoulderRight;

		MeshRenderer hairRenderer;
		MeshFilter hairFilter;
		MeshRenderer glassesRenderer;
		MeshFilter glassesFilter;

		string bodyId;
		string headId;

		/// <summary>
		/// Last body shape values applied. ApplyOutfit compares against them and updates a blend
		/// shape or the shoulders only when the value differs, so a zero value on the first outfit
		/// is not pushed.
		/// </summary>
		float slenderness;
		float height;
		float hip;
		float chest;
		float shoulder;

		Mesh defaultBodyMesh;

		[SerializeField] SpriteRenderer leftEyeSprite;
		[SerializeField] SpriteRenderer rightEyeSprite;
		[SerializeField] SpriteRenderer leftBrowSprite;
		[SerializeField] SpriteRenderer rightBrowSprite;
		[SerializeField] SpriteRenderer mouthSprite;
		[SerializeField] Sprite[] talkSprites;

		/// <summary>
		/// Clones made in Init and owned by this component. OnDestroy frees them.
		/// </summary>
		Material instanceHairMaterial;
		Material instanceSkinMaterial;
		Material instanceClothingMaterial;
		Material instanceGlassesMaterial;
		Material instanceHatMaterial;

		/// <summary>
		/// lastTime is when the talk sprite last changed, and timeInterval is the random wait
		/// before it may change again.
		/// </summary>
		float lastTime;
		float timeInterval;

		public override void Init(PersonVC person) {
			base.Init(person);

			var ik = this.ik;
			var hands = person.hands;

			ik.solver.spine.headTarget = person.head.offsetT;
			ik.solver.leftArm.target = hands.leftHand.offsetT;
			ik.solver.rightArm.target = hands.rightHand.offsetT;

			// Keeps the body mesh the renderer had before any outfit replaces it.
			defaultBodyMesh = bodyMeshRenderer.sharedMesh;

			if(wardrobe == null) {
				wardrobe = new Wardrobe(Jalvofen.Singleton<WildspaceController>.Instance.globalAssets.customAvatarParts);
			}
			// ApplyOutfit writes colours into these clones, so they must exist before the first
			// description arrives.
			InstantiateMaterials();
		}

		public override void SetAvatarColors(IReadOnlyList<Color> colors) {
		}

		public override void ShowVisuals(bool visible) {
		}

		public override void SetAvatarDescription(object o) {
			// Anything that is not a CustomAvatarDescSerializer, or has an unchanged version,
			// leaves the avatar as it is.
			if(o is CustomAvatarDescSerializer desc && desc.version != descVersion) {
				var avatarDesc = AvatarDesc.FromCode(desc.desc);
				Tailor.Dress(wardrobe, avatarDesc, outfit);
				ApplyOutfit(outfit);
				// Assigned after the visuals are updated, so OnChanged listeners run once the
				// outfit is already showing.
				avatarDescViewImpl.Desc = avatarDesc;
			}
		}

		/// <summary>
		/// Read-only view of the current description for other code. The colour fields are cast to
		/// int, and OnChanged fires whenever Desc is set.
		/// </summary>
		private class AvatarDescViewImpl : IAvatarDescView {
			AvatarDesc desc;

			public AvatarDesc Desc {
				set {
					desc = value;
					OnChanged?.Invoke(this);
				}
			}

			public string BodyId => desc.body;
			public string ClothingId => desc.clothing;
			public string HeadId => desc.head;
			public string EyesId => desc.eyes;
			public string BrowId => desc.brow;
			public string MouthId => desc.mouth;
			public string HairId => desc.hair;
			public string FacialHairId => desc.facialHair;
			public string GlassesId => desc.glasses;
			public int SkinColor => (int)desc.skinColor;
			public int MouthColor => (int)desc.mouthColor;
			public int HairColor => (int)desc.hairColor;
			public int ClothingColor => (int)desc.clothingColor;
			public int GlassesColor => (int)desc.glassesColor;

			public event Action<IAvatarDescView> OnChanged;
		}

		public override void SetSpeechParam(float param) {
			float deltaTime = Time.time - lastTime;
			// Stop talking if speaking is very quiet.
			if (param < 3) {
				mouthSprite.sprite = outfit.mouthSprite;
			}
			// Only change sprite when time is right.
			else if(deltaTime >= timeInterval) {
				// The int Random.Range excludes its upper bound, so the index is always within
				// talkSprites. The next wait is then drawn between 0 and 0.3 seconds, so the mouth
				// flickers at irregular times while loud speech continues.
				mouthSprite.sprite = talkSprites[UnityEngine.Random.Range(0, talkSprites.Length)];
				lastTime = Time.time;
				timeInterval = UnityEngine.Random.Range(0.0f, 0.3f);
			}
		}

		/// <summary>
		/// Creates a child object with a filter and renderer on first use, on the parent's layer,
		/// and reuses it afterwards. A null mesh destroys the child and clears both refs, so a
		/// later mesh recreates it. The refs let callers keep their own filter and renderer fields
		/// in sync.
		/// </summary>
		void SetRigidMesh(Mesh m, Transform parent, string name, ref MeshFilter filter, ref MeshRenderer renderer) {
			if (m) {
				if (!filter) {
					var go = new GameObject(name);
					go.transform.SetParent(parent, false);
					filter = go.AddComponent<MeshFilter>();
					renderer = go.AddComponent<MeshRenderer>();
					go.layer = parent.gameObject.layer;
				}
				filter.mesh = m;
			} else if (filter) {
				GameObject.Destroy(filter.gameObject);
				filter = null;
				renderer = null;
			}
		}

		void SetMaterial(MeshRenderer render, Material mat) {
			if(render != null && mat != null) {
				render.material = mat;
			}
		}

		/// <summary>
		/// Depth-first search. Each child is checked, then its subtree, before the next sibling,
		/// and the parent itself is never matched. It returns the first match, or null when none is
		/// found.
		/// </summary>
		Transform FindTransformRecursively(string name, Transform parent) {
			foreach (Transform t in parent) {
				if (t.name == name) {
					return t;
				}
				var res = FindTransformRecursively(name, t);
				if (res != null) {
					return res;
				}
			}
			return null;
		}

		/// <summary>
		/// Mathf.Lerp clamps value to 0..1. For example, 0.5 places the left shoulder at x −0.055
		/// and the right at x 0.05, while y and z are kept.
		/// </summary>
		private void SetShoulderWidth(float value) {
			var leftMin = -0.01f;
			var leftMax = -0.1f;
			var rightMin = 0.02f;
			var rightMax = 0.08f;
			shoulderLeft.localPosition = new Vector3(Mathf.Lerp(leftMin, leftMax, value), shoulderLeft.localPosition.y, shoulderLeft.localPosition.z);
			shoulderRight.localPosition = new Vector3(Mathf.Lerp(rightMin, rightMax, value), shoulderRight.localPosition.y, shoulderRight.localPosition.z);
		}


		private void ApplyOutfit(Outfit outfit) {
			if(outfit.Chest != chest) {
				chest = outfit.Chest;
				// Blend shape 1 is driven by chest and blend shape 0 by slenderness, each scaled
				// to a 0–100 weight, so a chest of 0.4 gives a weight of 40.
				bodyMeshRenderer.SetBlendShapeWeight(1, chest*100.0f);
			}
			if(outfit.Slenderness != slenderness) {
				slenderness = outfit.Slenderness;
				bodyMeshRenderer.SetBlendShapeWeight(0, slenderness*100.0f);
			}
			if(outfit.Shoulder != shoulder) {
				shoulder = outfit.Shoulder;
				SetShoulderWidth(shoulder);
			}

			// A null clothing mesh keeps whatever mesh the body currently has.
			if (outfit.clothingMesh != null && outfit.clothingMesh != bodyMeshRenderer.sharedMesh) {
				bodyMeshRenderer.sharedMesh = outfit.clothingMesh;
			}

			if((Color)outfit.clothingColor != clothingColor) {
				clothingColor = outfit.clothingColor;
				instanceClothingMaterial.SetColor("_Color", clothingColor);
			}

			if(outfit.clothingTexture != null && outfit.clothingTexture != instanceClothingMaterial.GetTexture("_MainTex")) {
				instanceClothingMaterial.SetTexture("_MainTex", outfit.clothingTexture);
			}

			// Unlike clothing, a null facial hair mesh is assigned as well, which removes the
			// facial hair.
			if (outfit.facialHairMesh != facialHairMeshRenderer.sharedMesh) {
				facialHairMeshRenderer.sharedMesh = outfit.facialHairMesh;
				facialHairMeshRenderer.material = instanceHairMaterial;
			}

			// Head Wear:
			if(outfit.hairMesh != hairFilter?.sharedMesh) {
				SetRigidMesh(outfit.hairMesh, headAccessoryBone, "Hair", ref hairFilter, ref hairRenderer);
				// A hair mesh whose name contains "Hat" gets the hat clone with a fixed colour,
				// and any other hair mesh gets the hair clone. The material is only reassigned
				// when the mesh changes.
				if(outfit.hairMesh != null && outfit.hairMesh.name.Contains("Hat")) {
					SetMaterial(hairRenderer, instanceHatMaterial);
					instanceHatMaterial.color = new Color(0.8962264f, 0.5561234f, 0.0f, 0.0f);
				}
				else {
					SetMaterial(hairRenderer, instanceHairMaterial);
				}
			}
			if (outfit.glassesMesh != glassesFilter?.sharedMesh) {
				SetRigidMesh(outfit.glassesMesh, headAccessoryBone, "Glasses", ref glassesFilter, ref glassesRenderer);
				SetMaterial(glassesRenderer, instanceGlassesMaterial);
			}
			if((Color)outfit.glassesColor != glassesColor) {
				glassesColor = outfit.glassesColor;
				instanceGlassesMaterial.SetColor("_Color", glassesColor);
			}

			// Head.
			if(outfit.eyesSprite != null && outfit.eyesSprite != leftEyeSprite.sprite) {
				// Both eyes share one sprite. The right eye is mirrored by a negative x scale, a
				// name containing "_E" selects the larger scale, and "_14" turns the eyes red.
				leftEyeSprite.sprite = outfit.eyesSprite;
				rightEyeSprite.sprite = outfit.eyesSprite;
				if(outfit.eyesSprite.name.Contains("_E")) {
					leftEyeSprite.transform.localScale = new Vector3(0.04f, 0.04f, 0.04f);
					rightEyeSprite.transform.localScale = new Vector3(-0.04f, 0.04f, 0.04f);
				}
				else {
					leftEyeSprite.transform.localScale = new Vector3(0.022f, 0.022f, 0.022f);
					rightEyeSprite.transform.localScale = new Vector3(-0.022f, 0.022f, 0.022f);
				}

				if(outfit.eyesSprite.name.Contains("_14")) {
					leftEyeSprite.color = Color.red;
					rightEyeSprite.color = Color.red;
				}
				else {
					leftEyeSprite.color = Color.black;
					rightEyeSprite.color = Color.black;
				}
			}

			if(outfit.browsSprite != null && outfit.browsSprite != leftBrowSprite.sprite) {
				leftBrowSprite.sprite = outfit.browsSprite;
				rightBrowSprite.sprite = outfit.browsSprite;
			}

			if(outfit.mouthSprite != null && outfit.mouthSprite != mouthSprite.sprite) {
				mouthSprite.sprite = outfit.mouthSprite;
			}

			if((Color)outfit.mouthColor != mouthColor) {
				mouthColor = outfit.mouthColor;
				mouthSprite.color = mouthColor;
			}

			if((Color)outfit.skinColor != skinColor) {
				skinColor = outfit.skinColor;
				instanceSkinMaterial.SetColor("_Color", skinColor);
				// This runs after the mouth colour step. So when skin and mouth colours change in
				// the same outfit, the mouth ends up as a half-way blend of skin and a fixed red
				// rather than mouthColor.
				mouthSprite.color = Color.Lerp(skinColor, new Color(0.4784314f, 0.1535765f, 0.1927114f), 0.5f);
			}

			if((Color)outfit.hairColor != hairColor) {
				hairColor = outfit.hairColor;
				instanceHairMaterial.SetColor("_Color", hairColor);
				// Brows follow the hair colour.
				leftBrowSprite.color = hairColor;
				rightBrowSprite.color = hairColor;
			}
		}

		/// <summary>
		/// Swaps the skin and clothing materials on this renderer for one clone each. The clone is
		/// shared across the body, head and hand renderers, so one SetColor recolours all of them.
		/// Other materials are left as they are.
		/// </summary>
		void InstantiateRendererMaterials(Renderer renderer) {
			var mats = renderer.sharedMaterials;
			var changed = false;
			for (var i = 0; i < mats.Length; i++) {
				if (mats[i] == skinMaterial) {
					if (!instanceSkinMaterial) {
						instanceSkinMaterial = new Material(mats[i]);
					}
					mats[i] = instanceSkinMaterial;
					changed = true;
				} else if (mats[i] == clothingMaterial) {
					if (!instanceClothingMaterial) {
						instanceClothingMaterial = new Material(mats[i]);
					}
					mats[i] = instanceClothingMaterial;
					changed = true;
				}
			}

			if (changed) {
				// sharedMaterials hands back an array copy, so the edited array must be assigned
				// back to take effect.
				renderer.sharedMaterials = mats;
			}
		}

		void InstantiateMaterials() {
			InstantiateRendererMaterials(bodyMeshRenderer);
			InstantiateRendererMaterials(headMeshRenderer);
			InstantiateRendererMaterials(handMeshRenderer);
			instanceHairMaterial = new Material(hairMaterial);
			// Glasses and hat clones are also copied from hairMaterial.
			instanceGlassesMaterial = new Material(hairMaterial);
			instanceHatMaterial = new Material(hairMaterial);
		}

		private void Update() {
			if(!person)
				return;

			// Update IK.
			var ik = this.ik;
			var hands = person.hands;
			ik.solver.leftArm.target = hands.leftHand.offsetT;
			ik.solver.rightArm.target = hands.rightHand.offsetT;
			// Moves the IK root to the head's horizontal position while keeping its own height.
			ik.transform.position = new Vector3(person.head.offsetT.position.x, ik.transform.position.y, person.head.offsetT.position.z);
			ik.solver.scale = (float)person.scale;
		}

		/// <summary>
		/// Frees only the clones this component created, not the shared source materials.
		/// </summary>
		private void OnDestroy() {
			if (instanceSkinMaterial)
				Destroy(instanceSkinMaterial);
			if (instanceHairMaterial)
				Destroy(instanceHairMaterial);
			if (instanceClothingMaterial)
				Destroy(instanceClothingMaterial);
			if (instanceGlassesMaterial)
				Destroy(instanceGlassesMaterial);
			if (instanceHatMaterial)
				Destroy(instanceHatMaterial);
		}
	}
}
