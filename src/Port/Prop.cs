/*
 * Prop is a read-only view over a PropUpdate that adds proptype and build to the painted-content
 * fields. PropUpdate carries those two values through copying, merging, applying and JSON, and
 * each step first hands the inherited fields to the base class.
 */
using SimpleJSON;

namespace Port
{
    public class Prop : ContentPainted
    {
        private readonly PropUpdate _prop;

        /// <summary>
        /// Both getters read through to the held update, so later changes to that update show up
        /// here.
        /// </summary>
        public string proptype { get { return _prop.proptype.value; } }
        public string build    { get { return _prop.build.value; } }

        public PropUpdate prop { get { return _prop; } }

        internal Prop(PropUpdate update) : base(update)
        {
            _prop = update;
        }

        internal Prop(Prop that, PropUpdate update) : base(that, update)
        {
            _prop = update;
        }

        public override Content Clone()
        {
            // Clone pairs the copy with a new update built from this one's instead of sharing it.
            return new Prop(this, _prop.Clone() as PropUpdate);
        }

        public override string IdType()
        {
            return "p";
        }
    }


    public class PropUpdate : ContentPaintedUpdate
    {
        public UpdateValue<string> proptype;
        public UpdateValue<string> build;

        public PropUpdate()
        {
        }

        public PropUpdate(string id) : base(id)
        {
        }

        public PropUpdate(PropUpdate that) : base(that)
        {
            proptype = that.proptype;
            build = that.build;
        }

        internal override Content AsContent(Api api)
        {
            return new Prop(this);
        }

        public override ContentUpdate Clone()
        {
            return new PropUpdate(this);
        }

        public override ContentUpdate CloneEmpty()
        {
            return new PropUpdate();
        }

        /// <summary>
        /// Fields not marked ignore overwrite the destination's. A destination that is not a
        /// PropUpdate receives only the base fields.
        /// </summary>
        internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
        {
            base.ApplyTo(api, _dst, addToMe);

            var prop = _dst as PropUpdate;
            if (prop == null)
                return;

            if (proptype.isNotIgnore)
                prop.proptype = proptype;
            if (build.isNotIgnore)
                prop.build = build;
        }

        internal override void Merge(ContentUpdate _dst)
        {
            base.Merge(_dst);

            var prop = _dst as PropUpdate;
            if (prop == null)
                return;

            if (proptype.isNotIgnore)
                prop.proptype = proptype;
            if (build.isNotIgnore)
                prop.build = build;
        }

        public override JSONNode SerializeToJson()
        {
            var n = base.SerializeToJson();

            // Only set values are written, so an update that touches one field produces JSON with
            // just that key.
            if (proptype.isSet)
                n["proptype"] = proptype.value;
            if (build.isSet)
                n["build"] = build.value;

            return n;
        }

        public override void DeserializeFromJson(JSONNode n)
        {
            base.DeserializeFromJson(n);

            JSONNode s;

            // Keys absent from the JSON leave their fields as they were.
            if ((s = n["proptype"]) != null)
                proptype.Set(s);
            if ((s = n["build"]) != null)
                build.Set(s);
        }
    }
}
