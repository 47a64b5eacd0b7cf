/*
 * Keeps a list of radio items in step with one selected index. The index arrives from a bound uint
 * view, or from ViewSetValue when no view is bound, and is mirrored onto the items' Selected
 * flags. A click on an item only asks for a change: ControllerSetValue passes the index to the
 * controller and OnWantSelection. The highlight moves only when the new value comes back through
 * the view. RadioItems installs the list, and Count limits how many leading items take part.
 * UInt32.MaxValue means nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Wild
{
    internal class RadioGroupVC : WidgetVC
    {
        [SerializeField]
        [Header("Properties")]
        bool prepopulatedRadioGroup = true;

        IUIntView view;
        /// <summary>
        /// UInt32.MaxValue casts to int -1, which is why every range check on the int form treats
        /// it as no selection.
        /// </summary>
        uint selectedIndex = UInt32.MaxValue;
        
        public IUIntView View {
            set {
                if (view != null) {
                    view.OnChanged -= _ViewOnValue;
                }
                view = value;
                if (value != null) {
                    view.OnChanged += _ViewOnValue;
                    _ViewOnValue(view.Value);
                }
            }
        }

        public IUIntController Controller;

        IReadOnlyList<IRadioItem> radioItems;

        public IReadOnlyList<IRadioItem> RadioItems {
            set {
                var oldItems = radioItems;
                // The old selection index is kept so the same position is reselected in the new
                // list.
                var oldIndex = (int)selectedIndex;
                if (oldItems != null) {
                    if (oldIndex >= 0 && oldIndex < oldItems.Count) {
                        oldItems[oldIndex].Selected = false;
                    }
                    // Unsubscribes across the whole old list, not just Count; removing a handler
                    // that was never added does nothing.
                    for (int i=0; i < oldItems.Count; i++) {
                        oldItems[i].WantsSelection -= ControllerSetValue;
                    }
                }

                var newItems = radioItems = value;

                if (newItems != null) {
                    // A new list resets Count to its full length, undoing any earlier shrink.
                    count = newItems.Count;
                    if (oldIndex >= 0 && oldIndex < newItems.Count) {
                        newItems[oldIndex].Selected = true;
                    }                
                    for (int i=0; i < newItems.Count; i++) {
                        newItems[i].WantsSelection += ControllerSetValue;
                    }
                }
            }
        }
 
        public event Action<uint> OnWantSelection;

        /// <summary>
        /// Number of leading items that are subscribed and may be selected; it is at most
        /// radioItems.Count.
        /// </summary>
        int count = 0;
        public int Count {
            get {
                return count;
            }
            set {
                var oldSize = count;
                if (value != oldSize) {
                    var sourceList = radioItems;
                    var maxCount = sourceList != null ? sourceList.Count : 0;
                    // Example: with 5 items, 6 or -1 throws, and any value from 0 to 5 is allowed.
                    if (value < 0 || value > maxCount) {
                        throw new IndexOutOfRangeException($"{value} out of range: [0,{maxCount}]");
                    }
                    var currIndex = (int)selectedIndex;

                    // Growing subscribes only the newly included items, and lights the current
                    // index if it just came into range.
                    if (oldSize < value) {
                        for (var i = oldSize; i < value; i++) {
                            sourceList[i].WantsSelection += ControllerSetValue;
                        }
                        if (currIndex >= oldSize && currIndex < value) {
                            sourceList[currIndex].Selected = true;
                        }
                    }
                    else {
                        // Shrinking from 5 to 3 while 4 is selected turns item 4's highlight off.
                        // selectedIndex stays 4, so growing back relights it.
                        if (currIndex >= value && currIndex < oldSize && currIndex < maxCount) {
                            sourceList[currIndex].Selected = false;
                        }
                        for (var i = value; i < oldSize; i++) {
                            sourceList[i].WantsSelection -= ControllerSetValue;
                        }
                    }
                    count = value;
                }
            }
        }

        public uint ViewIndex {
            get {
                return selectedIndex;
            }
        }

        protected override void Awake() {
            base.Awake();
            if (prepopulatedRadioGroup) {
                // The true argument includes inactive children, so hidden radio items join the
                // group too.
                var radios = GetComponentsInChildren<IRadioItem>(true);
                RadioItems = radios;
            }
        }

        /// <summary>
        /// Clears the old highlight and sets the new one only within Count. The value is stored
        /// even with no list, so assigning RadioItems later highlights it.
        /// </summary>
        private void _ViewOnValue(uint val) {
            if (radioItems != null) {
                var c = Count;
                var prev = (int)selectedIndex;
                if (prev >= 0 && prev < c) {
                    radioItems[prev].Selected = false;
                }
                var next = (int)val;
                // UInt32.MaxValue fails val < c, so clearing leaves no item highlighted.
                if (val >= 0 && val < c) {
                    radioItems[next].Selected = true;
                }
            }
            selectedIndex = val;
        }


        /// <summary>
        /// Manual mode only: when a view is bound, its value is the one that counts, so direct
        /// setting throws.
        /// </summary>
        public void ViewSetValue(uint val) {
            if (view != null) {
                throw new InvalidOperationException("RadioGroupVC is already watching an IUintView");
            }
            _ViewOnValue(val);
        }
 
        /// <summary>
        /// -1 becomes UInt32.MaxValue here, so it acts as a clear.
        /// </summary>
        public void ViewSetValue(int val) {
            ViewSetValue((uint)val);
        }

        public void ViewClearValue() {
            if (view != null) {
                throw new InvalidOperationException("RadioGroupVC is already watching an IUintView");
            }
            _ViewOnValue(UInt32.MaxValue);
        }

        /// <summary>
        /// Items call this with their own index. Example: with Count 4, value 2 passes and 4 logs
        /// an error. The value goes to the controller and to OnWantSelection, and nothing here
        /// changes the highlight.
        /// </summary>
        public void ControllerSetValue(uint val) {
            int index = (int)val;
            if (index >= 0 && index < Count) {
                if (Controller != null) {
                    Controller.Value = val;
                }
                OnWantSelection?.Invoke(val);
            }
            else {
                Debug.LogError("Bad Radio Item Selected: " + val, this);
            }
        }

        public void NextRadioItem() {
            // ViewIndex is uint and Count - 1 is int, so both are compared as long. With Count 4
            // it stops at 3, and with nothing selected it also stops.
            if (ViewIndex >= Count - 1) return;
            ControllerSetValue(ViewIndex + 1);
        }

        public void PrevRadioItem() {
            // At index 0 this stops; from 3 it asks for 2.
            if (ViewIndex <= 0) return;
            ControllerSetValue(ViewIndex - 1);
        }
    }
}
