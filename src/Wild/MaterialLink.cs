/*
 * Follows which material a painted content points to and hands out the loaded Unity material once
 * its file is ready. Init subscribes to the content's updates and runs the handler once straight
 * away; whenever the "material" reference changes, the referenced content is requested, and when
 * it arrives its GLTFX reference is registered with the file registry. One registry listener is
 * held at a time: installing a new one, removing the material or destroying the link first removes
 * the old one. OnMaterialReady fires with the first material of the loaded object when the
 * listener reports an Ok state.
 */
using System;
using UnityEngine;
using Status = Wild.Assets.Status;
using Wild.Assets;
using Port;

namespace Wild 
{
    public class MaterialLink 
    {
        /// <summary>
        /// Handle of the registry listener held now; only SetGameObjectListener replaces it,
        /// removing the previous one first.
        /// </summary>
        GameObjectStatus.ListenerHandle currentListener = GameObjectStatus.InvalidListener;

        /// <summary>
        /// Last seen material reference; each update compares against it so the reference is
        /// requested again only when it changes. Null means no material.
        /// </summary>
        string lastMaterial = null;

        /**Invoked with the loaded material of this content*/
        public Action<UnityEngine.Material> OnMaterialReady;

        bool print = false;

        public Api port { get { return Wildspace.port; } }

        public void Init(ContentPainted content) {

            if (content == null)
            {
                Debug.Log("MaterialLink.Init() on null content, how is that possible?");
                return;
            }

            if (print)
            {
                Debug.Log("MaterialLink created fault " + content.fault + " action " + content.content.fault.action);
            }

            content.OnUpdated += OnContentUpdated;

            OnContentUpdated(content, content.content);
        }

        /// <summary>
        /// Both removal paths drop the current listener by swapping in the invalid handle.
        /// lastMaterial is kept, so the same reference is not requested again until it changes.
        /// </summary>
        public void RemoveMaterial() {
            SetGameObjectListener(GameObjectStatus.InvalidListener);
        }

        public void OnDestroy() { // This should only happen when the object is destroyed
            SetGameObjectListener(GameObjectStatus.InvalidListener);
        }

        // Called when this object is first instantiated and whenever the content gets updated
        void OnContentUpdated(Content content, ContentUpdate update) {
            if (print)
            {
                Debug.Log("MATERIAL LINK UPDATED 1 " + content.id);
            }

            // Content that is not painted is ignored, leaving lastMaterial and the listener as
            // they were.
            if (!(content is ContentPainted value)) { return; }

            string newMaterial = null;
            Ref material = value.FindRef("material");
            if (material != null) {
                newMaterial = material.wref;
            }

            // Null to an id, or one id to another, requests the new content; a change to null only
            // records it, as the null-conditional skips the call and the earlier listener stays in
            // place.
            if (newMaterial != lastMaterial) {
                material?.UseContent( OnUseContent );
                lastMaterial = newMaterial;
            }
        }

        void OnUseContent(Ref r, Content c) {
            if (IsDeprecatedMaterial(c.id))
            {
                return;
            }
            
            if (print)
            {
                Debug.Log("ON USE CONTENT! " + c.id);
            }

            //! PRTSDK-309 materialSet event is no longer emmited
            if( print ) {
                Debug.Log("OnMaterialSet 1 " + c.id);
            } 

            // Material content without a GLTFX reference registers nothing and keeps any earlier
            // listener.
            var gltfxref = c.FindRef("GLTFX");
            if (gltfxref == null)
            {
                return;
            }

            if (Wildspace.fileRegistry != null) {
                // The new listener replaces the current one; with no file registry nothing is
                // registered and the old listener stays.
                SetGameObjectListener( Wildspace.fileRegistry.AddGameObjectListener(gltfxref, null, c.name, OnGameObject));
            }
        }

        void SetGameObjectListener(GameObjectStatus.ListenerHandle listener) {
            if (currentListener) {
                Wildspace.fileRegistry.RemoveGameObjectListener(currentListener);
            }

            currentListener = listener;
        }

        /// <summary>
        /// "-", null and empty ids count as current; any other id without a dot counts as
        /// deprecated, and OnUseContent ignores it. For example "abc" is deprecated while "abc.def"
        /// is not.
        /// </summary>
        bool IsDeprecatedMaterial( string materialid ) {
            if ( materialid == "-" ) {
                return false;
            }
            if ( string.IsNullOrEmpty( materialid ) ) {
                return false;
            }
            return !materialid.Contains( "." );
        }

        void OnGameObject( GameObjectStatus status ) {
            // States other than Ok, or a status without a mock registry, are ignored.
            if( status.mockRegistry != null && status.state == Status.State.Ok ) {
                OnMaterialReady?.Invoke( status.mockRegistry.GetMaterial( 0, false ) );
            }
        }
    }
}
