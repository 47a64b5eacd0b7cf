// Stand-in for RootMotion's Final IK (VRIK): the component and the solver targets the avatars set.
// Nothing is solved: posing bones is animation, and no caller reads a solved pose back.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class VRIK : MonoBehaviour
    {
        public IKSolverVR solver = new IKSolverVR();
    }

    [System.Serializable]
    public class IKSolverVR
    {
        public Spine spine = new Spine();
        public Arm leftArm = new Arm();
        public Arm rightArm = new Arm();
        public float scale = 1f;
        public int LOD; // 0..2: how much of the body the (absent) solver would solve

        [System.Serializable] public class Spine { public Transform headTarget; }
        [System.Serializable] public class Arm { public Transform target; }
    }
}
