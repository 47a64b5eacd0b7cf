using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Wild {

// using an abstract class here so chooser buttons can hand us their ui references easily
// Most uses of this look clunky enough that it might be nice to not use this class.
// Leaving it here, though, because someone will certainly make another button widget and want to handle icons for it.
// I would, anyway, while editing a dozen different hierarchies...
internal abstract class ButtonWidgetVC : WidgetVC {
  public virtual string IconText { set { } }
  public virtual Sprite IconSprite { set { } }
  public virtual Color IconColor { set { } }
}

// This can probably be replaced w/ a ToggleVC... or the other way.
// There's similar functionality that can be merged
internal class CheckboxVC : WidgetVC {
    
  [SerializeField] BoolEvent ViewOnValue = null;
  [SerializeField] Transform target = null;

  /// <summary>
  /// ViewOnValue must be assigned in the inspector, or this throws.
  /// </summary>
  public virtual void _ViewOnValue(bool val) {
    ViewOnValue.Invoke(val);
    target?.gameObject.SetActive(val);
  }

  IBoolView view;
  /// <summary>
  /// Pushes the current value at once, so the UI matches without waiting for a change.
  /// </summary>
  public IBoolView View {
    set {
      if(view!=null) { view.OnChanged -= _ViewOnValue; }
      view = value;
      if(value!=null) { 
        view.OnChanged += _ViewOnValue;
        _ViewOnValue(view.Value);
      }
    }
  }

  public IBoolController Controller;
  public void ControllerSetValue(bool val) { Controller.Value = val; }
  public void ControllerToggleValue() { Controller.Toggle(); }

}

/// <summary>
/// Object is instantiated by DropdownVC
/// </summary>
internal class DropdownItemVC : WidgetVC {
  [SerializeField, Header("Prefab References")] public TextMeshProUGUI itemLabel = null;
  [SerializeField] public Transform checkedTransform = null;

  string itemValue;
  public string ItemValue {
  get {return itemValue;}
  set {
    itemValue = value;
    itemLabel.text = itemValue;
  }}

  bool itemSelected;
  public bool ItemSelected {
  get {return itemSelected;}
  set {
    itemSelected = value;
    if(checkedTransform!=null) { checkedTransform.gameObject.SetActive(itemSelected); }
  }}
  /// <summary>
  /// New items start unselected. Selection comes later from DropdownVC's index.
  /// </summary>
  public void Inst(string itemValue) {
    ItemValue = itemValue;
    ItemSelected = false;
  }
}

/// <summary>
/// Populated w/ UIViewGUI
/// </summary>
internal class DropdownVC : WidgetVC {
  [SerializeField, Header("Prefab References")] Transform templateContentRoot = null;
  [SerializeField] Transform viewportContentRoot = null;
  [SerializeField] TextMeshProUGUI selectedText = null;
  [SerializeField] UIViewSerializableSwitch uiViewSerializable = null;
  [SerializeField, Header("Prefabs")] DropdownItemVC dropdownItemPrefab = null;
  [SerializeField, Header("Debug")] bool debugSeeBlocker = false;
  List<DropdownItemVC> currentItems = new List<DropdownItemVC>();
  GameObject m_Blocker;

  int startingChildIndex = 0;
  IListView<string> viewList;
  public IListView<string> ViewList {
    set {
      // Setting a list replays it at once. Setting null removes every item.
      if(viewList!=null) viewList.OnChanged -= ViewListOnValue;
      viewList = value;
      if(value!=null) {
        viewList.OnChanged += ViewListOnValue;
        ViewListOnValue();
      } else { ClearItems(); }
  }}

  IUIntView viewIndex;
  public IUIntView ViewIndex {
    set {
      if(viewIndex!=null) viewIndex.OnChanged -= _ViewIndexOnValue;
      viewIndex = value;
      if(value!=null) {
        viewIndex.OnChanged += _ViewIndexOnValue;
        // Set ViewList first. An index applied to an empty item list shows "-" and marks nothing.
        _ViewIndexOnValue(viewIndex.Value);
      }
  }}

  public IUIntController ControllerIndex;
  public void ControllerIndexSetValue(uint val) { ControllerIndex.Value = val; }

  public void ToggleDropdownController() {
    // The switch holds 1 while the list is shown and 0 while it is hidden, matching
    // ToggleDropdown.
    if(uiViewSerializable.ViewValue == 1) { uiViewSerializable.ControllerSetValue(0); }
    else { uiViewSerializable.ControllerSetValue(1); }
  }
  public void ToggleDropdownControllerHide() { uiViewSerializable.ControllerSetValue(0); }
  /// <summary>
  /// Any value other than 0 or 1 is ignored.
  /// </summary>
  public void ToggleDropdown(int i) {
    switch(i) { case 0: Hide(); break; case 1: Show(); break; }
  }

  public void Show() {
    templateContentRoot.gameObject.SetActive(true);
    CreateBlocker();
  }
  public void Hide() {
    templateContentRoot.gameObject.SetActive(false);
    DestroyBlocker();
  }

  void OnDisable() {
    // Forces the hidden state so the blocker does not outlive the dropdown.
    if(uiViewSerializable.ViewValue == 1) { uiViewSerializable.ControllerSetValue(0); }
    DestroyBlocker();
  }

  protected override void Start() {
    base.Start();
    startingChildIndex = transform.GetSiblingIndex();
  }

  void ViewListOnValue() {
    if (!ValidateItems()) {
      BuildDropdownList();
    }
  }
  void _ViewIndexOnValue(uint val) {
    int theIndex = (int)val;
    // Indices above int.MaxValue become negative, and any index outside the items shows "-".
    selectedText.text = theIndex < 0 || theIndex >= currentItems.Count ? "-" : currentItems[theIndex].ItemValue;
    for(int i = 0; i < currentItems.Count; i++) {
      currentItems[i].ItemSelected = (theIndex == i);
    }
  }

  void ClearItems() {
    // Destroy is deferred to the end of the frame, so iterating the children while destroying them
    // works. Every child needs a UIViewPrefab.
    foreach(Transform child in viewportContentRoot) {
      UIViewPrefab interfaceElement = child.GetComponent<UIViewPrefab>();
      interfaceElement.Unbind();
      GameObject.Destroy(child.gameObject);
    }
    currentItems.Clear();
  }

  bool ValidateItems() {
    return false;
  }

  void BuildDropdownList() {
    ClearItems();
    UIViewPrefab parentUIViewPrefab = transform.parent.GetComponent<UIViewPrefab>();
    for(int i = 0; i < viewList.Count; i++) {
      DropdownItemVC dropdownItemVC = GameObject.Instantiate(dropdownItemPrefab, viewportContentRoot);
      dropdownItemVC.GetComponent<UIViewPrefab>().BindInstance(i.ToString(), parentUIViewPrefab);
      UIPanelButtonVC uIPanelButtonVC = dropdownItemVC.GetComponent<UIPanelButtonVC>();
      // The click reads the sibling index when it happens, so items must be the only children of
      // viewportContentRoot, in list order.
      uIPanelButtonVC.onClick.AddListener( 
        ()=> { ControllerIndexSetValue((uint)uIPanelButtonVC.transform.GetSiblingIndex()); ToggleDropdownControllerHide(); }
      );
      dropdownItemVC.Inst(viewList[i]);
      currentItems.Add(dropdownItemVC);
    }
  }

void CreateBlocker() {
    // Refreshed on every Show, so DestroyBlocker returns the dropdown to its position at that
    // moment.
    startingChildIndex = transform.GetSiblingIndex();

    m_Blocker = new GameObject("Blocker");
    RectTransform blockerRect = m_Blocker.AddComponent<RectTransform>();
    blockerRect.SetParent(transform.parent, false);
    // Make blocker be in same location as dropdown list so it can block raycasts. Set its rotation and scale to same as dropdown list as well
    blockerRect.anchorMin = Vector3.zero;
    blockerRect.anchorMax = Vector3.one;
    blockerRect.sizeDelta = Vector2.zero;
    Image blockerImage = m_Blocker.AddComponent<Image>();
    // Fully transparent, but the Image still catches raycasts.
    blockerImage.color = new Color(0f,0f,0f,0f);
    // PointerEvents creation
    UIPanelButtonAbility uIPanelButtonAbility = m_Blocker.AddComponent<UIPanelButtonAbility>();
    // A click anywhere on the blocker closes through the controller. The dropdown moves to last
    // and the blocker sits just below it, so only the dropdown stays clickable. Example: with 5
    // children, the dropdown goes to 4 and the blocker to 3.
    uIPanelButtonAbility.OnClickListeners += (UIPointerEventData eventData)=> { ToggleDropdownControllerHide(); };
    // If having a parent canvas, apply the same sorting as the parent canvas because the dropdown item will be sorted againist the container that shows on top of other containers. 
    // Dropbox list layer before move to blocker
    transform.SetSiblingIndex(transform.parent.childCount);
    // Move dropdown list and blocker back again
    m_Blocker.transform.SetSiblingIndex(transform.GetSiblingIndex()-1);
    
    // Make sure blocker or not
    if(debugSeeBlocker) { blockerImage.color = Color.red; }
  }

  void DestroyBlocker() {
    // Move dropbox list back to starting layer
    transform.SetSiblingIndex(startingChildIndex);
    // Clearing the field lets a later Show create a fresh blocker.
    GameObject.Destroy(m_Blocker);
    m_Blocker = null;
  }
}
}
