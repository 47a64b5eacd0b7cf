/*
 * Exposes grabbable value content to grouping through its content, transform and bounds.
 */
namespace Wild
{
    public class ValueAbilities : SpaceObjectGrabbable, IGroupable
    {
        public Port.Content3d groupableContent => content;

        public UnityEngine.Bounds bounds => so.GetBounds();

        UnityEngine.Transform IGroupable.transform => transform;
    }
}
