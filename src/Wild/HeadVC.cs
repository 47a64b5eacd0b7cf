/*
 * Places a person's head from its device record and sets up its sub-components. SetData applies
 * the tracked pose only when the device is online with a valid pose, keeping the last pose
 * otherwise, and shows the head only while it is active in the space. Init sets up the mouth,
 * registers a Triggerable for this person as the Head device, and starts the speaker only for
 * persons that are not clones.
 */
namespace Wild
{
    using UnityEngine;

    using Port;

    public class HeadVC : DeviceVC
    {
        // sub obj
        public PersonMouthVC mouth;
        public WalkieSpeaker speaker;

        #region INIT

        public override void SetData(DeviceSerializer data)
        {
            base.SetData(data);

            if (data.online && data.validPose)
            {
                WildspaceUtils.SetPosRot(transform, data.position, data.rotation, true);
            }

            gameObject.SetActive(activeInSpace);
        }

        public override void Init(PersonVC person)
        {
            base.Init(person);

            mouth.Init(person);
            GetComponent<Triggerable>().Init(person.id, VR.DeviceType.Head);
            if (!person.isClone)
            {
                speaker.Init(person.id);
            }
        }

        #endregion
    }
}
