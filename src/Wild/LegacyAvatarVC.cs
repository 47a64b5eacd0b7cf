/*
 * Drives the older single-renderer avatar. Its IK follows the person's legacy offset targets, and
 * appearance is set through shader properties on one lazily cloned material. Colours, speech
 * level, scale and the head height offset are all written to that clone, which OnDestroy frees.
 * Avatar descriptions are ignored.
 */
using RootMotion.FinalIK;
using System.Collections.Generic;
using UnityEngine;

namespace Wild {
	internal class LegacyAvatarVC : BaseAvatarVC {
		static int LocalScaleId = Shader.PropertyToID("_LocalScale");
		static int ColorOffsetId = Shader.PropertyToID("_ColorOffset");
		static int SpeechId = Shader.PropertyToID("_Speech");

		[SerializeField] Renderer avatarRenderer;

		private Material _instanceMaterial;
		/// <summary>
		/// Renderer.material makes a per-renderer copy on first access. It is cached here so every
		/// setter writes to the same copy.
		/// </summary>
		private Material instanceMaterial {
			get {
				if(!_instanceMaterial) {
					_instanceMaterial = avatarRenderer.material;
				}
				return _instanceMaterial;
			}
		}

		public override void Init(PersonVC person) {
			base.Init(person);

			var ik = this.ik;
			var hands = person.hands;

			ik.solver.spine.headTarget = person.head.legacyOffsetT;
			ik.solver.leftArm.target = hands.leftHand.legacyOffsetT;
			ik.solver.rightArm.target = hands.rightHand.legacyOffsetT;
		}

		public override void SetAvatarColors(IReadOnlyList<Color> colors) {
			SetColor(colors, instanceMaterial);
		}

		public override void ShowVisuals(bool enable) {
			avatarRenderer.gameObject.SetActive(enable);
		}

		private void SetLegacyMaterialParameters(float scale, float offset) {
			var material = instanceMaterial;
			material.SetFloat(LocalScaleId, scale);
			material.SetFloat(ColorOffsetId, offset);
		}

		public override void SetSpeechParam(float param) {
			instanceMaterial.SetFloat(SpeechId, param);
		}

		public override void SetAvatarDescription(object desc) { }

		/// <summary>
		/// Colours beyond the third are ignored. With three colours, for example, _Color1 to
		/// _Color3 get the scales 0.5, 0.25 and 0.
		/// </summary>
		private void SetColor(IReadOnlyList<Color> colors, Material mat) {
			var defaultScales = new float[]{
				0.5f, 0.25f, 0f
			};
			for(int i = 0; i < colors.Count && i < defaultScales.Length; i++) {
				mat.SetColor("_Color" + (i + 1), colors[i]);
				mat.SetFloat("_Color" + (i + 1) + "Scale", defaultScales[i]);
			}
		}

		private void OnDestroy() {
			if (_instanceMaterial)
				Destroy(_instanceMaterial);
		}

		private void Update() {
			if(!person)
				return;

			// Update IK.
			var ik = this.ik;
			var hands = person.hands;
			// The head transform is used here rather than the legacy offset target used for the
			// IK.
			var offset = person.head.transform;

			ik.solver.leftArm.target = hands.leftHand.legacyOffsetT;
			ik.solver.rightArm.target = hands.rightHand.legacyOffsetT;
			ik.transform.position = new Vector3(offset.position.x, ik.transform.position.y, offset.position.z);

			// The head's local height is passed as the colour offset each frame, together with the
			// person's scale.
			SetLegacyMaterialParameters(person.scale, offset.localPosition.y);
		}
	}
}
