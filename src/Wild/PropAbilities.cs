/*
 * Grab-and-paint behavior for props, taking prop and model types from a PropVC fetched in Awake.
 * Painting is refused for image, video and material props. Collider editing is allowed only for
 * models. Mesh colliders go off when a throw starts and come back only when it is cancelled.
 */
using System.Collections.Generic;
using Port;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Wild {
    public class PropAbilities : PaintableGrabbable, IGroupable {
        protected PropVC propVC;

        Port.Prop prop => content as Port.Prop;

        public Bounds bounds => so.GetBounds();

        public Bounds localBounds => so.localBounds;

        public override string currentMaterialId {
            get {
                if (propVC.propType != Prop.PropType.MATERIAL)
                    return "";
                else
                    return content.id;
            }
        }

        public bool canEditColliders => propVC.propType == Prop.PropType.MODEL;

        public Content3d groupableContent
        {
            get {
                if (link != null)
                    return link;
                else
                    return content;
            }
        }

        protected override void Awake() {
            base.Awake();
            propVC = GetComponent<PropVC>();
        }

        public override List<PaintResults> Paint(Color color, string materialId)
        {
            var propType = Prop.PropType.NONE;
            var modelType = PropVC.ModelType.NONE;
            // Without a PropVC both types stay NONE, which leads to the log message and lets
            // painting proceed.
            if (propVC)
            {
                propType = propVC.propType;
                modelType = propVC.modelType;
            }
            
            // Image, video and material props, and image models, are not painted. An empty result
            // list is returned instead of calling the base.
            if (modelType == PropVC.ModelType.IMAGE || 
                propType == Prop.PropType.IMAGE || 
                propType == Prop.PropType.VIDEO||
                propType == Prop.PropType.MATERIAL)
            {
                return new List<PaintResults>();
            }

            if (propType == Prop.PropType.NONE || modelType == PropVC.ModelType.NONE)
            {
                Debug.Log($"Couldn't accurately determine the prop type of {prop.id} to prevent painting.  Allowing painting to proceed.");
            }
            return base.Paint(color, materialId);
        }

        protected override bool StartThrow(Vector3 velocity, Vector3 angularVelocity) {
            // Mesh colliders are switched off before the base throw starts. CancelThrow turns them
            // back on after the base cancel.
            propVC.meshCollidersEnabled = false;
            return base.StartThrow(velocity, angularVelocity);
        }

        public override void CancelThrow() {
            base.CancelThrow();
            propVC.meshCollidersEnabled = true;
        }
    }
}
