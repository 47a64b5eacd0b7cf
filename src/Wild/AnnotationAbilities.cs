/*
 * Grab and paint abilities for an annotation object, exposing its content and bounds for grouping
 * and caching the sibling AnnotationVC.
 */
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;
using Wild.Voice;
using Port.Msg;

namespace Wild
{
	public class AnnotationAbilities : PaintableGrabbable, IGroupable
	{
		Port.Annotation prop => content as Port.Annotation;
		protected AnnotationVC annotationVC;
		public Port.Content3d groupableContent => content;
		public Bounds bounds => so.GetBounds();
		public Bounds localBounds => so.localBounds;

		/// <summary>
		/// Fixed to true for every annotation.
		/// </summary>
		public override bool isViewerEditable
		{
			get { return true; }
		}

		Transform IGroupable.transform => transform;

		protected override void Awake()
		{
			base.Awake();

			annotationVC = GetComponent<AnnotationVC>();
		}
	}
}
