/*
 * Drives one labelled camera setting button. Init stores the id and option type, sets the label
 * and passes the same id to the sibling CameraSwitchable, while SetValue and SetMessage update the
 * shown value text.
 */
using Port;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Wild
{
  public class CameraSettingButtonVC : SpaceObjectSwitchVC
  {
    [SerializeField] private TextMeshPro labelTxt;
    [SerializeField] private TextMeshPro valueTxt;

    public WildCamera.Options optionType { get; private set; }

    private string id;
    protected override string switchId => id;

    public void Init(Content content, SpaceVC space, string id,
      string title, WildCamera.Options optionType)
    {
      // Stored before base.Init so that switchId already returns it during that call.
      this.id = id;
      this.optionType = optionType;
      base.Init(content, space);
      labelTxt.text = title;

      gameObject.GetComponent<CameraSwitchable>().Init(space.id, content, type, id);
    }

    public void SetValue(float value, string message)
    {
      base.SetValue(value);
      valueTxt.text = message;
    }
    
    public void SetMessage(string message)
    {
      valueTxt.text = message;
    }
  }
}
