/*
 * Voice activity detection for 16-bit sample buffers: any sample above Threshold marks voice as
 * detected, and a long enough run of quiet samples clears it.
 */
namespace Wild.Voice
{
    public class VoiceDetectorShort : VoiceDetector<short>
    {
        internal VoiceDetectorShort(int samplingRate, int numChannels) : base(samplingRate, numChannels) { }

        public override void process(short[] buffer)
        {
            if(On == true)
            {
                foreach(short s in buffer)
                {
                    // Only values above Threshold count as loud, so strong negative swings count
                    // as quiet.
                    if(s > Threshold)
                    {
                        Detected = true;
                        autoSilenceCounter = 0;
                    }
                    else
                    {
                        autoSilenceCounter++;
                    }
                }

                // The silence counter carries over between buffers and is reset by each loud
                // sample. With a limit of 100, for example, Detected clears at the 101st quiet
                // sample in a row.
                if(autoSilenceCounter > activityDelayValuesCount)
                {
                    Detected = false;
                    return;
                }
            }
            else
            {
                Detected = false;
            }
        }
    }
}
