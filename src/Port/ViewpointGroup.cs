/*
 * ViewpointGroup holds an ordered list of viewpoint ids taken from a ViewpointGroupUpdate. The
 * update merges, applies, reads and writes that list as the JSON array "vporder" after the base
 * class has handled the shared fields.
 */
using SimpleJSON;

namespace Port {
    public class ViewpointGroup : Content {
        ViewpointGroupUpdate viewpointGroup { get { return (ViewpointGroupUpdate)content; } }
        public string[] viewpointOrder { get { return viewpointGroup.viewpointOrder.value; } }

        public ViewpointGroup(ViewpointGroupUpdate update) : base(update) { }

        /// <summary>
        /// Clone builds a new group around a copy of the update made by the update's copy
        /// constructor.
        /// </summary>
        public override Content Clone() { return new ViewpointGroup(new ViewpointGroupUpdate(this.viewpointGroup)); }
        public override string IdType() { return "vpg"; }
    }

    public class ViewpointGroupUpdate : ContentUpdate {
        public UpdateValue<string[]> viewpointOrder;

        public ViewpointGroupUpdate() { }
        public ViewpointGroupUpdate(ViewpointGroupUpdate update) : base(update) {
            this.viewpointOrder = update.viewpointOrder;
        }

        internal override Content AsContent(Api api) { return new ViewpointGroup(this); }
        public override ContentUpdate Clone() { return new ViewpointGroupUpdate(this); }
        public override ContentUpdate CloneEmpty() { return new ViewpointGroupUpdate(); }

        internal override void Merge(ContentUpdate _dst) {
            base.Merge(_dst);

            var dst = _dst as ViewpointGroupUpdate;
            if (dst == null)
                return;

            if (viewpointOrder.isNotIgnore) dst.viewpointOrder = viewpointOrder;
        }

        internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false) {
            base.ApplyTo(api, _dst, addToMe);

            var dst = _dst as ViewpointGroupUpdate;
            if (dst == null)
                return;

            // ApplyTo copies the whole wrapper when hasValue is true, whereas Merge tests
            // isNotIgnore.
            if (viewpointOrder.hasValue) dst.viewpointOrder = viewpointOrder;
        }

        public override void DeserializeFromJson(JSONNode n) {
            base.DeserializeFromJson(n);

            // A "vporder" node that AsArray cannot turn into an array leaves temp null, so the
            // order is stored as null. A missing key leaves the field unchanged.
            var order = n["vporder"];
            if (order != null) {
                string[] temp = null;

                var arr = order.AsArray;
                if (arr != null) {
                    temp = new string[arr.Count];
                    // Each element is turned into a string by SimpleJSON's implicit conversion.
                    for (int i = 0; i < temp.Length; i++)
                        temp[i] = arr[i];
                }

                this.viewpointOrder = temp;
            }
        }

        public override JSONNode SerializeToJson() {
            var n = base.SerializeToJson();

            // A set order that is null leaves arr null, and that null is assigned under "vporder"
            // as it is.
            if (viewpointOrder.isSet) {
                JSONArray arr = null;

                var order = viewpointOrder.value;
                if (order != null) {
                    arr = new JSONArray();
                    for (int i = 0; i < order.Length; i++)
                        arr.Add(order[i]);
                }

                n["vporder"] = arr;
            }

            return n;
        }
    }
}
