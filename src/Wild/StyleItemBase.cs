/*
 * Abstract asset type, so that style items of any value type fit in one field.
 */
using System;
using System.Net.Mime;
using UnityEngine;

namespace Wild
{
  [Serializable]
  public abstract class StyleItemBase : ScriptableObject
  {
  }
}
