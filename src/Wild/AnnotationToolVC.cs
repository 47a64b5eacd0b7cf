/*
 * View side of the annotation tool. For the local (non-clone) person it creates one voice box
 * under voiceSpawn and forwards each voice state it receives to that box. Other people's clones
 * get no voice box, and their data updates go no further than the base class.
 */
using UnityEngine;
using UnityEngine.UI;
using Port;
using Transform = UnityEngine.Transform;

namespace Wild
{
    public class AnnotationToolVC : ToolHeadVC
    {
        AnnotationToolSerializer data = new AnnotationToolSerializer();
        [SerializeField] VoiceBoxVC voiceTemplate;
        VoiceBoxVC voice;
        [SerializeField] Transform voiceSpawn;

        protected override void Awake()
        {
            base.Awake();
        }

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);


            // The null check stops a repeated Attach from spawning a second box.
            if (!device.person.isClone && voice == null)
            {
                // Only the current player has a voice box
                // Don't waste memory instantiating a voice for every other person in the space
                voice = Instantiate(voiceTemplate, voiceSpawn, false);

                voice.Init(person);
            }

        }
        public override void Dettach(SpaceVC space)
        {
            base.Dettach(space);
        }

        public override void UpdateData(ISerializer newData)
        {
            base.UpdateData(newData);

            if (!person.isClone)
            {
                // Updates of another serializer type cast to null and are not forwarded to the
                // voice box.
                data = newData as AnnotationToolSerializer;
                if (data != null)
                {
                    voice.UpdateData(data.voice);
                }

                data = newData as AnnotationToolSerializer;
            }
        }
    }
}
