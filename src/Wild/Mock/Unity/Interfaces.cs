/*
 * IMockRegistry maps mock materials and UnityMesh objects to UnityEngine materials and meshes
 * through two indexers and is disposable. ITextureProvider sets a mock texture on a parameter of a
 * UnityEngine material.
 */
using System;


namespace Wild.Mock.Unity
{
    public interface IMockRegistry : IDisposable
    {
        /// <summary>
        /// Unqualified Material and Texture here are not UnityEngine's, which this file always
        /// writes out in full.
        /// </summary>
        UnityEngine.Material this[Material mockMaterial] { get; }
        UnityEngine.Mesh this[Wild.Assets.UnityMesh mockMesh] { get; }
    }


    public interface ITextureProvider
    {
        void SetTexture( UnityEngine.Material unityMat, string param, Texture mockTex );
    }
}
