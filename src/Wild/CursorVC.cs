/*
 * Shows a cursor from serialized CursorSerializer data. UpdateData scales the highlight by the
 * size, and when the state value changes, UpdateState switches which collider and which cursor
 * visual are active. Init sets defaults, rotates the VRUI cursor about its x axis and hides it,
 * initializes the child Triggerable with the owner's id and device type, and collects the child
 * renderers. SetColor needs Init to have filled the renderer list first.
 */
using Port;
using UnityEngine;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;

namespace Wild {
public class CursorVC : VCComponent {
	private CursorSerializer data = new CursorSerializer();

	/// <summary>
	/// Degrees about the local x axis applied to the VRUI cursor in Init.
	/// </summary>
	public const float kPointerCursorBaseXDegrees = 90f;
	public Transform view;
	public Transform center;
	public Transform highlight;
	public Collider defaulCollision;
	public Collider toolHeadCollision;
	public GameObject vruiCursor;
	public GameObject defaultCursor;

	private Cursor.State state;

	/// <summary>
	/// Init applies only the first entry, white; the other two are not read in this class.
	/// </summary>
	public Color[] stateColors = new Color[3] {
		Color.white,
		Color.green,
		Color.blue
	};

	private MeshRenderer[] renderers;

	public void Init(PersonVC owner, VR.DeviceType deviceType) {
		base.Init(owner);
		data.size = 1f;
		data.state = (int) Cursor.State.DEFAULT;
		state = Cursor.State.DEFAULT;

		if (defaultCursor != null) {
			defaultCursor.SetActive(true);
		}

		if (vruiCursor != null) {
			float base_amount = kPointerCursorBaseXDegrees;
			vruiCursor.transform.localRotation = Quaternion.AngleAxis(base_amount, Vector3.right);
			vruiCursor.SetActive(false);
		}
		// Changing state sets whether events hit the cursor ring (don't want the cursor to steal button interactions)
		UpdateState();
		// Requires a Triggerable somewhere among this object's children.
		GetComponentInChildren<Triggerable>().Init(owner.id, deviceType);
		renderers = gameObject.GetComponentsInChildren<MeshRenderer>();
		SetColor(stateColors[0]);
	}

  public override void UpdateData(ISerializer newData) {
		base.UpdateData(newData);
		data = newData as CursorSerializer;
		highlight.localScale = data.size * Vector3.one;

		// The cached state is compared as an enum, so UpdateState runs only on a real change, not
		// on every data update.
		if (state != (Cursor.State) data.state) {
			state = (Cursor.State) data.state;
			// Changing state sets whether events hit the cursor ring (don't want the cursor to steal button interactions)
			UpdateState();
		}
	}

  private void SetColor(Color newColor) {
		foreach (var renderer in renderers) {
			renderer.material.color = newColor;
		}
	}

  /// <summary>
  /// Returns early when there is no default collider. DEFAULT and TOOL_HEAD both show the default
  /// cursor and differ only in which collider is enabled; VRUI swaps the visuals but leaves both
  /// colliders as they were.
  /// </summary>
  private void UpdateState() {
		if (defaulCollision == null) {
			return;
		}

		switch (state) {
			case Cursor.State.DEFAULT:
				defaulCollision.enabled = true;
				toolHeadCollision.enabled = false;
				if (defaultCursor != null) {
					defaultCursor.SetActive(true);
				}
				if (vruiCursor != null) {
					vruiCursor.SetActive(false);
				}
				break;
			case Cursor.State.TOOL_HEAD:
				defaulCollision.enabled = false;
				toolHeadCollision.enabled = true;
				if (defaultCursor != null) {
					defaultCursor.SetActive(true);
				}
				if (vruiCursor != null) {
					vruiCursor.SetActive(false);
				}
				break;
			case Cursor.State.VRUI:
				if (defaultCursor != null) {
					defaultCursor.SetActive(false);
				}
				if (vruiCursor != null) {
					vruiCursor.SetActive(true);
				}

				break;
		}
	}

}
}
