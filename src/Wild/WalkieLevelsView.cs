/*
 * Turns each received peak level into a value using a static AudioSignal's LogFromAudio, and
 * notifies on every update, even when the value is unchanged.
 */
using Port;

namespace Wild {

public class WalkieLevelsView : IFloatView {
  static readonly AudioSignal signal = new AudioSignal();
  float value;

  public float Value => value;

  public event System.Action<float> OnChanged;

  public void OnWalkieLevels(WalkieLevels levels) {
    value = signal.LogFromAudio(levels.peak);
    OnChanged?.Invoke(value);
  }
}
}
