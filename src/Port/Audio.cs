/*
 * Holds an audio format (channel count and sampling rate, both zero until SetFormat is called) and
 * hands it to the Api's speech component when speech-to-text starts.
 */
namespace Port {
public class Audio {
    readonly Api _api;
    public int channels { get; private set; }
    public int samplingRate { get; private set; }

    internal Audio(Api api) {
        this._api = api;
        channels = 0;
        samplingRate = 0;
    }

    public void SetFormat(int channels, int samplingRate) {
        this.channels = channels;
        this.samplingRate = samplingRate;
    }

    /// <summary>
    /// Refuses to start while either value is below 1, logging an error instead, so SetFormat must
    /// be called before this.
    /// </summary>
    public void StartSpeechToText() {
        if(channels < 1) {
            Api.Logger.LogError("Can't start text capture without channels");
            return;
        }
        if(samplingRate < 1) {
            Api.Logger.LogError("Can't start text capture without sampling rate");
            return;
        }
        _api._speech.StartSpeechToText(channels, samplingRate);
    }

    public void EndSpeechToText() {
        _api._speech.EndSpeechToText();
    }
}
}
