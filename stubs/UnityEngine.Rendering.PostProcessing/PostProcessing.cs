// Stand-in for the Post Processing Stack v2 (UnityEngine.Rendering.PostProcessing): nothing is drawn, so its volume
// and layer components and its resources asset carry no effect settings; they are enabled and disabled like any
// component.
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessVolume : MonoBehaviour { }
    public sealed class PostProcessLayer : MonoBehaviour { }
    public sealed class PostProcessResources : ScriptableObject { }
}
