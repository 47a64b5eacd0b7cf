/*
 * Style asset holding one serialized float value, which can be created from the asset menu.
 */
using System;
using System.Net.Mime;
using UnityEngine;

namespace Wild
{
  [Serializable]
  [CreateAssetMenu(menuName = "Wild/UIStyle/Float")]
  public class StyleItemFloat : StyleItemBase
  {
    [SerializeField]
    private float itemValue;
    public float ItemValue { get => itemValue; set => itemValue = value; }

  }
}
