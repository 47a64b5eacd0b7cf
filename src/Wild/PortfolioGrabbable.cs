/*
 * Grabbable portfolio that moves by sending only its world position on the owner's UPDATE_POSITION
 * channel. Init sets the root transform that is grabbed and binds the channel.
 */
using Port.Msg;
using UnityEngine;

namespace Wild
{
    public class PortfolioGrabbable : Grabbable
    {
        string personId;
        Port.Msg.Router.Channel<Vector3> transformChannel;

        public override string abilityId => Portfolio.GetChannelKey(personId);

        public void Init(string personId, Transform root, Transform head)
        {
            this.personId = personId;

            rootTransform = root;
            transformChannel = port.msg.GetChannel<Vector3>(Portfolio.GetEventKey(personId, Portfolio.Events.UPDATE_POSITION));
        }

        protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale)
        {
            // newPos is treated as local to grabTransform's parent and converted to world space;
            // rotation and scale are dropped.
            transformChannel.Send(grabTransform.parent.TransformPoint(newPos)); //Just send position
        }
    }
}
