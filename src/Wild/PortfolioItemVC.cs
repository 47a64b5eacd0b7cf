/*
 * Base for portfolio item views. UpdateData stores the serialized item, places the view from its
 * transform only while the rigidbody is kinematic, or resets it to its home position when no
 * transform is sent. It then moves the object to a render layer chosen by a layer key. Init sets
 * up the item's grabbable before applying the first data.
 */
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;
//using Port.Assets;
using System;

namespace Wild
{
public abstract class PortfolioItemVC : PortfolioObjVC
{
	protected PortfolioItemSerializer data;
	/// <summary>
	/// Public flag, hidden in the inspector.
	/// </summary>
	[HideInInspector] public bool updateFlag = false;
    private string _layerKey;

    public abstract Portfolio.ItemType type { get; }

    public string id
    {
        get { return data.id; }
    }

    public Vector3 homePosition { get; set; }

    private Rigidbody _rigid;
    /// <summary>
    /// Looks up the Rigidbody once and caches it for later calls.
    /// </summary>
    private Rigidbody rigid {
        get {
            if (_rigid == null) {
                _rigid = GetComponent<Rigidbody>();
            }
            return _rigid;
		}
    }

    /// <summary>
    /// Subclasses can override this to position a child instead of the root.
    /// </summary>
    protected virtual Transform transformVC { get { return transform; } }

    public virtual void Init(PersonVC person, int portalLayer, Portfolio.Mode mode, PortfolioItemSerializer data, PortfolioScrollable scrollable)
	{
		base.Init(person, portalLayer);

        // The grabbable is set up before UpdateData so it already has this item's id and mode.
        GetComponent<PortfolioItemGrabbable>().Init(data.id, person.id, type, mode, person.spaceId, scrollable);
        UpdateData(data);

    }

	public virtual void DeInit() {

    }

	public override void UpdateData(ISerializer newData)
    {
        data = (PortfolioItemSerializer)newData;

        if (data.transform != null)
        {
            // if not grabbed by Shared/StickyGrabbable set transform
            if (rigid.isKinematic) {
                WildspaceUtils.ApplyDataToTransform(data.transform, transformVC, true);
            }
        }
        else {
            ResetTransform();
		}

        // The layer is looked up again only when the key changes. The cached key is updated even
        // when no layer is found, so that key is not retried.
        if (_layerKey != data.layerKey) {
            int l;
            // An empty key falls back to the person's portfolio channel key.
            if (LayerManager.Find(String.IsNullOrEmpty(data.layerKey) ? Portfolio.GetChannelKey(person.id) : data.layerKey, out l)) {
                SetLayerRecursive(l);
            }
            _layerKey = data.layerKey;
        }
    }

    /// <summary>
    /// Puts the item at its home position with no rotation; used when the data has no transform.
    /// </summary>
    protected virtual void ResetTransform()
    {
        transformVC.localPosition = homePosition;
        transformVC.localRotation = Quaternion.identity;
    }

}
}
