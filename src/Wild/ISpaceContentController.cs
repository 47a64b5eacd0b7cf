/*
 * Declares contracts for editing space content and for layer visibility. ISpaceContentController's
 * create, start-delete and immediate-delete calls each return an UndoRedoAction through an out
 * parameter. The start-delete call also returns an IDeleteContentOperation that the caller can
 * later cancel or finish. Texture loads return a Port.ICancelable and report through the
 * SetTextureCompleted delegate. The argument structs describe layer members, layer groups and
 * visibility nodes.
 */
using System;
using UnityEngine;


namespace Wild
{
    public interface ISpaceContentController
    {
        string CreateCamera( CreateCameraOptions opts, out UndoRedoAction undoRedoAction );
        /// <summary>
        /// Unlike DeleteContentImmediate, this hands back an IDeleteContentOperation whose Cancel
        /// or Finish the caller invokes later.
        /// </summary>
        IDeleteContentOperation StartDeleteContent3d( DeleteContent3dOptions opts, out UndoRedoAction undoRedoAction );
        void DeleteContentImmediate( string id, out UndoRedoAction undoRedoAction );
    }


    public interface IDeleteContentOperation
    {
        void Cancel();
        void Finish();
    }


    public interface IMaterialEditor
    {
        /// <summary>
        /// The returned Port.ICancelable lets the caller stop a load before onCompleted is reached.
        /// </summary>
        Port.ICancelable LoadTexture( Material mat, string param, string filename, Wild.Assets.TextureParams texParams, SetTextureCompleted onCompleted );
        void RemoveTexture( Material mat, string param );
    }


    /// <summary>
    /// One callback signature takes a Material, a parameter name, a Texture and an Exception,
    /// matching the first two LoadTexture arguments by type.
    /// </summary>
    public delegate void SetTextureCompleted( Material mat, string param, Texture tex, Exception err );


    public interface ILayerMember
    {
        bool visible { get; set; }
    }


    public struct LayerMemberArgs
    {
        public Port.Trail visibilityParent;
        public string layerId;
        public string name;
        public ILayerMember member;
        /// <summary>
        /// sortKey is a uint in this struct and in RegisterLayerGroupArgs and VisNodeArgs.
        /// </summary>
        public uint sortKey;
    }


    public struct RegisterLayerGroupArgs
    {
        public Port.Trail visibilityParent;
        public string id;
        public string name;
        public string[] layerNames;
        public ILayerMember member;
        public int[] inheritedLayers;
        public uint sortKey;
    }


    /// <summary>
    /// Shares id, member and inheritedLayers with RegisterLayerGroupArgs but has no names,
    /// layerNames, visibilityParent or sortKey.
    /// </summary>
    public struct UnregisterLayerGroupArgs
    {
        public string id;
        public ILayerMember member;
        public int[] inheritedLayers;
    }


    public interface IVisibilityNodeController
    {
        void SetVisibility( Port.Trail trail, bool visible );
        bool GetVisibility( Port.Trail trail );
    }


    public struct VisNodeArgs
    {
        public string name;
        public IVisibilityNodeController controller;
        public bool active;
        public uint sortKey;
    }


    public enum ImportAssetsFlags
    {
        None = 0,
        Collection = 1,
        Materials = 2,
        /// <summary>
        /// Aliases only: IMPORT_LIBRARY equals Collection (1) and IMPORT_MATERIALS equals Materials
        /// (2), so each value has two names.
        /// </summary>
        IMPORT_LIBRARY = Collection, IMPORT_MATERIALS = Materials,
    }


    public enum ImportOperation
    {
        None = 0,
        New = 1,
        ReplaceAsset = 2,
        ReplaceSpace = 3,
    }


    public enum ImportType
    {
        ASSET = 0,
        MATERIAL = 1,
        SPACE = 2,
    }
}
