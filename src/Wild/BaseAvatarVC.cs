/*
 * Abstract base for avatar view components: it exposes the serialized IK and movement references
 * and leaves colors, visibility, appearance and speech to subclasses.
 */
using System.Collections.Generic;
using RootMotion.FinalIK;
using UnityEngine;

namespace Wild
{
    internal abstract class BaseAvatarVC : VCComponent
    {

        [SerializeField] private VRIK ikRef;
        [SerializeField] private PersonMoveable personMoveableRef;
        
        public VRIK ik => ikRef;

        public PersonMoveable personMoveable => personMoveableRef;

        /// <summary>
        /// Null unless a subclass overrides it.
        /// </summary>
        public virtual IAvatarDescView AvatarDescView => null;
        
        public abstract void SetAvatarColors(IReadOnlyList<Color> colors);
        public abstract void ShowVisuals(bool visible);
        public abstract void SetAvatarDescription(object desc);
        public abstract void SetSpeechParam(float param);
    }
    
}
