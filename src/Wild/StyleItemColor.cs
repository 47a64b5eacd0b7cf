/*
 * Style asset holding one serialized Color, which can be created from the asset menu.
 */
using System;
using UnityEngine;

namespace Wild
{
  [Serializable]
  [CreateAssetMenu(menuName = "Wild/UIStyle/Color")]
  public class StyleItemColor : StyleItemBase
  {
    [SerializeField]
    private Color itemValue;
    public Color ItemValue { get => itemValue; set => itemValue = value; }

  }
}
