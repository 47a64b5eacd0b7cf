/*
 * Raycasts a panel canvas from pointer positions given in the canvas's pixel space instead of a
 * scene camera. The canvas property fetches the Canvas once and gives it a hidden orthographic
 * camera that eventCamera creates on first use. Raycast fits that camera to the panel rect, keeps
 * the graphics whose rect holds the mapped point and whose own Raycast passes, sorts them by
 * depth, and appends a single RaycastResult for the topmost.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Wild
{
	public class UIPanelRaycaster : BaseRaycaster
	{
		private Canvas m_Canvas;

		private Camera m_EventCamera;

		private List<Graphic> m_RaycastResults = new List<Graphic>();

		public Canvas canvas
		{
			get
			{
				if (m_Canvas != null)
					return m_Canvas;

				m_Canvas = GetComponent<Canvas>();
				// Reading eventCamera here also creates the camera, so the canvas and its event
				// camera are set up together.
				m_Canvas.worldCamera = eventCamera;
				return m_Canvas;
			}
		}
		
		public override Camera eventCamera
		{
			get {
				if (m_EventCamera == null) {
					var _childObject = new GameObject ("EventCam");
					_childObject.transform.SetParent (transform, false);
					m_EventCamera = _childObject.AddComponent<Camera> ();
					// Disabled, clearing nothing and culling every layer, the camera never
					// renders; it only serves Graphic.Raycast.
					m_EventCamera.enabled = false;
					m_EventCamera.clearFlags = CameraClearFlags.Nothing;
					m_EventCamera.cullingMask = 0;
					m_EventCamera.orthographic = true;
					m_EventCamera.stereoTargetEye = StereoTargetEyeMask.None;
				}
				return m_EventCamera;
			}
		}
		
		/// <summary>
		/// These empty overrides replace the base enable and disable behaviour without calling it.
		/// </summary>
		protected override void OnEnable()
		{
		}

		protected override void OnDisable()
		{
		}
		
		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
		{
			var _canvas = canvas;
			if (_canvas == null)
				return;

			var foundGraphics = GraphicRegistry.GetGraphicsForCanvas(canvas);
			UpdateEventCamera();
			m_RaycastResults.Clear();
			// m_RaycastResults is reused between calls, which is why it is cleared first.
			Raycast(canvas, m_EventCamera, eventData.position, foundGraphics, m_RaycastResults);
			if (m_RaycastResults.Count > 0)
			{
				// index is the count before adding, so it records this result's position in the
				// combined list.
				var _result = new RaycastResult
				{
					gameObject = m_RaycastResults[0].gameObject,
					module = this,
					screenPosition = eventData.position,
					index = resultAppendList.Count,
					depth = m_RaycastResults[0].depth,
					sortingLayer = canvas.sortingLayerID,
					sortingOrder = canvas.sortingOrder
				};
				resultAppendList.Add(_result);
			}
		}
		
		private static void Raycast(Canvas canvas, Camera eventCamera, Vector2 pointerPosition, IList<Graphic> foundGraphics, List<Graphic> results)
		{
			var _count = foundGraphics.Count;

			// The unscaled pixel position is kept for Graphic.Raycast while pointerPosition is
			// rescaled to canvas units; for example (100, 50) on a 200x100 pixel rect with a 1x0.5
			// canvas rect becomes (0.5, 0.25).
			var _worldPointPos = pointerPosition;
			var _canvasRectTransform = canvas.transform as RectTransform;
			if (_canvasRectTransform != null)
            {
				var _rect = _canvasRectTransform.rect;
				var _canvasPixelRect = canvas.pixelRect;
				pointerPosition = new Vector2(pointerPosition.x / _canvasPixelRect.width * _rect.width, 
											  pointerPosition.y / _canvasPixelRect.height * _rect.height);
			}

			var _panelWorldPos = canvas.transform.TransformPoint(pointerPosition);
			for (int i = 0; i < _count; ++i)
			{
				var _graphic = foundGraphics[i];
				// Graphics with depth -1, with raycastTarget off, or that are culled are skipped.
				if (_graphic.depth == -1 || !_graphic.raycastTarget || _graphic.canvasRenderer.cull)
					continue;

				var _graphicLocalPos = (Vector2)_graphic.transform.InverseTransformPoint(_panelWorldPos);
				if (!_graphic.rectTransform.rect.Contains(_graphicLocalPos))
					continue;
				if (_graphic.Raycast(_worldPointPos, eventCamera))
                    s_SortedGraphics.Add(_graphic);
			}

			// Descending depth puts the frontmost graphic at index 0, the one Raycast reports.
			s_SortedGraphics.Sort((g1, g2) => g2.depth.CompareTo(g1.depth));
			_count = s_SortedGraphics.Count;
			for (int i = 0; i < _count; ++i)
				results.Add(s_SortedGraphics[i]);

			s_SortedGraphics.Clear();
		}
		
		/// <summary>
		/// Shared scratch list; it is emptied at the end of each Raycast.
		/// </summary>
		public static List<Graphic> s_SortedGraphics = new List<Graphic>();

		private void UpdateEventCamera()
		{
			var eventCamInstance = m_EventCamera;
			if (eventCamInstance)
			{
				var eventCameraRect = ((RectTransform)transform).rect;
				var lossyScale = transform.lossyScale.x;

				eventCamInstance.aspect = eventCameraRect.width / eventCameraRect.height;
				// Half the rect height times the x lossy scale, with near and far at ±0.5 scale
				// and the camera at the rect centre, frames the panel; a 400-unit rect at scale
				// 0.001 gives size 0.2.
				eventCamInstance.orthographicSize = 0.5f * eventCameraRect.height * lossyScale;
				eventCamInstance.nearClipPlane = -0.5f * lossyScale;
				eventCamInstance.farClipPlane = 0.5f * lossyScale;
				eventCamInstance.transform.localPosition = new Vector3(eventCameraRect.width / 2, eventCameraRect.height / 2, 0f);
			}
		}
	}
}
