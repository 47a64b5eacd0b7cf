/*
 * Defines a one-method callback contract that receives a Transform argument.
 */
using UnityEngine;

public interface IOnRenderNotify
{
	void OnObjectWillRender(Transform target);
}
