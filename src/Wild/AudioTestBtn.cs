/*
 * Switchable button with no facet id whose action, after the base behaviour, plays the assigned
 * test audio source.
 */
using UnityEngine;

namespace Wild
{
    public class AudioTestBtn : Switchable
    {
        protected override string facetId
        {
            get { return null; }
        }

        public AudioSource testAudio;

        protected override void CallToAction()
        {
            base.CallToAction();
            testAudio.Play();
        }
    }
}
