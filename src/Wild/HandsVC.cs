/*
 * Holds a person's two hand components and maps them to left and right by role. If hand1 has no
 * role yet, hand1 counts as left and hand2 as right; otherwise hand1 is whichever side its role
 * names and hand2 is the other side. Init forwards the person to both hands.
 */
using Port;

namespace Wild
{

    public class HandsVC : VCComponent
    {
        public HandVC hand1;
        public HandVC hand2;

        #region PROPERTIES

        public HandVC leftHand
        {
            get { return hand1.role == VR.Role.None ? hand1 : hand1.role == VR.Role.LeftHand ? hand1 : hand2; }
        }

        public HandVC rightHand
        {
            get { return hand1.role == VR.Role.None ? hand2 : hand1.role == VR.Role.RightHand ? hand1 : hand2; }
        }

        #endregion

        #region INIT

		public override void Init(PersonVC person) 
        {
            base.Init (person);
            hand1.Init(person);
            hand2.Init(person);
		}

        #endregion
    }
}
