/*
 * Maps a local point through a TransformSerializer into world space: scale, then rotate, then add
 * position. Example: scale (2,1,1), identity rotation and position (0,1,0) map (1,0,0) to (2,1,0).
 */
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

#pragma warning disable 282
#pragma warning disable 618
#pragma warning disable 649

namespace Wild
{
    internal static class SchemaExtensions
    {
        public static Vector3 TransformPoint(this TransformSerializer transform, Vector3 point)
        {
            return transform.position + transform.rotation * Vector3.Scale(transform.scale, point);
        }
    }
}
