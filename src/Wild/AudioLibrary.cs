/*
 * A ScriptableObject asset that maps string ids to audio clips through a dictionary built when the
 * asset is enabled, and plays a clip by id at a world position; unknown ids play nothing.
 */
namespace Wild
{
    using System.Collections.Generic;
    using UnityEngine;
 
    [CreateAssetMenu (menuName = "Wild/AudioLibrary")]
    public class AudioLibrary : ScriptableObject {
        [SerializeField] private Sound[] library;
        private Dictionary<string, AudioClip> audioDictionary;

        [System.Serializable]
        private struct Sound {
            public string id;
            public AudioClip sound;
        }
        private void Init() {
            audioDictionary = new Dictionary<string, AudioClip>();
            foreach (Sound s in library) {
                // Dictionary.Add throws on a repeated key, so each id in the serialized array must
                // be unique.
                audioDictionary.Add(s.id, s.sound);
            }
        }
     
        private void OnEnable() {
            if (audioDictionary == null) {
                Init();
            }
        }
        public static void PlaySound(AudioLibrary audioLibrary, string id, Vector3 position, float volume = 1f) {
            if (audioLibrary.audioDictionary.ContainsKey(id)) {
                AudioSource.PlayClipAtPoint(audioLibrary.audioDictionary[id], position, volume);
            }
        }
    }
}
