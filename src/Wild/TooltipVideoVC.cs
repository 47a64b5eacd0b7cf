/*
 * Plays a tooltip video. PlayVideo shows the loading graphics unless the video is already playing
 * or prepared, then asks the player to prepare. The prepareCompleted handler hooked in Awake hides
 * the loading graphics and starts playback. SetURL changes the source and Stop halts playback.
 */
using UnityEngine.Video;
using UnityEngine;

namespace Wild
{
    public class TooltipVideoVC : VCComponent
    {
        public VideoPlayer videoPlayer;
        public string url;

        [SerializeField]
        private TooltipVideoSwitchVC tooltipVideoCloseSwitch;

        [SerializeField]
        private GameObject loadingGraphics;

        private void Awake()
        {
            videoPlayer.prepareCompleted += VideoPrepared;
        }

        private void OnDestroy()
        {
            videoPlayer.prepareCompleted -= VideoPrepared;
        }

        public override void Init(PersonVC person)
        {
            base.Init(person);
            // The player is taken from this object, replacing any inspector reference.
            videoPlayer = GetComponent<VideoPlayer>();
            // The close switch is optional.
            if(tooltipVideoCloseSwitch != null)
            {
                tooltipVideoCloseSwitch.Init(person);
            }
        }

        public void PlayVideo()
        {
            if (videoPlayer != null)
            {
                // Loading graphics show only when there is neither playback nor a prepared clip.
                loadingGraphics.SetActive(!videoPlayer.isPlaying && !videoPlayer.isPrepared);
                videoPlayer.Prepare();
            }
        }

        private void VideoPrepared(VideoPlayer source)
        {
            loadingGraphics.SetActive(false);
            source.Play();
        }

        public void Stop()
        {
            if (videoPlayer != null)
            {
                videoPlayer.Stop();
            }
        }

        public void SetURL(string newUrl)
        {
            url = newUrl;
            videoPlayer.url = newUrl;
        }
    }
}
