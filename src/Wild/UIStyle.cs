/*
 * A style profile asset that lists style items, each with an id, a style type and a style asset.
 * The static lookup searches the global profile held by the WildspaceController singleton, not the
 * instance it belongs to.
 */
using System;
using Jalvofen;
using UnityEngine;

namespace Wild
{
  [CreateAssetMenu(menuName = "Wild/UIStyle/Profile", order = -1)]
  public class UIStyle : ScriptableObject 
  {
    [SerializeField] 
    public StyleItemProfile[] StyleItems;

    public interface IStyleItem
    {
      string Id { get; set; }
      StyleType Style { get; set; }
      StyleItemBase StyleItem { get; set; }
    }

    public enum StyleType
    {
      Color,
      Roundedness
    }

    #region StaticAPI
    /// <summary>
    /// Linear search that returns the first item whose Id is exactly equal, so a later duplicate id
    /// is never found. On a miss it sets styleItem to null and returns false. The singleton and its
    /// globalAssets.UIStyle must exist before this is called.
    /// </summary>
    public static bool TryGetStyleItem(string id, out IStyleItem styleItem)
    {
      int length = Singleton<WildspaceController>.Instance.globalAssets.UIStyle.StyleItems.Length;
        for (int i =0; i< length; i++)
        {
        if (id == Singleton<WildspaceController>.Instance.globalAssets.UIStyle.StyleItems[i].Id)
        {
          styleItem = Singleton<WildspaceController>.Instance.globalAssets.UIStyle.StyleItems[i];
          return true;
        }
      }
      styleItem = null;
      return false;
    }
    #endregion

    #region InternalDataClasses
    [Serializable]
    public class StyleItemProfile : IStyleItem
    {
      [SerializeField]
      private string id;
      [SerializeField] 
      private StyleType style;
      [SerializeField] 
      private StyleItemBase styleItem;

      public string Id { get => id; set => id = value; }
      public StyleType Style { get => style; set => style = value; }
      public StyleItemBase StyleItem { get => styleItem; set => styleItem = value; }
    }
    #endregion
  }
}
