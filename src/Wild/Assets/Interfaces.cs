/*
 * Declares asset loading contracts. The byte, game object, texture and video loaders each expose
 * one LoadOn call that takes a status object. The file also holds coordinator callbacks, a mock
 * registry that hands out materials, mesh channel flags and resample size limits. The Throttle
 * namespace adds step-wise Increment interfaces that return bool.
 */
using System;
using System.Collections.Generic;


namespace Wild.Assets
{
    public interface IByteLoader
    {
        void LoadOn( ByteStatus s );
    }


    public interface ICoordinator
    {
        void NodeAdded( UnityGameObject obj );
        void Finished();
        void LogMessage( string msg );
        void LogException( Exception e );
    }


    public interface IGameObjectLoader
    {
        void LoadOn( GameObjectStatus s );
    }


    public interface IGameObjectMockRegistry : Wild.Mock.Unity.IMockRegistry, IDisposable
    {
        UnityEngine.Material GetMaterial( int id, bool enableVertexColors );
        bool Complete { get; }
        IEnumerable<UnityEngine.Material> GetMaterials();
    }


    public interface ITextureLoader
    {
        /// <summary>
        /// priority is optional and may be left null.
        /// </summary>
        void LoadOn( TextureStatus s, TextureParams p, Port.Worker.IPriority priority = null );
    }


    public interface IVideoLoader
    {
        void LoadOn( VideoStatus status );
    }


    /// <summary>
    /// Position is 0, so it equals the empty combination, while Normal (1) and UV0 (2) are separate
    /// bits; Normal | UV0 is 3.
    /// </summary>
    [Flags]
    public enum MeshChannels
    {
        Position = 0,
        Normal = 1,
        UV0 = 2,
    }


    public struct ResampleParams
    {
        public uint maxWidth;
        public uint maxHeight;
    }
}


namespace Wild.Assets.Throttle
{
    internal interface IIncremental
    {
        bool Increment( Port.Api api );
    }


    internal interface ITextureIncremental
    {
        bool Increment( Port.Api api, UnityEngine.Color32[] block );
        void Finish();
    }
}
