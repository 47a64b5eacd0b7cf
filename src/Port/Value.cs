/*
 * Value is a 3D content type that adds no fields of its own. It reads its update back from the
 * base content property and identifies itself as "val".
 */
namespace Port
{
    public class Value : Content3d
    {
        /// <summary>
        /// The cast relies on the base content being a ValueUpdate, which both constructors pass
        /// in.
        /// </summary>
        public ValueUpdate value { get { return (ValueUpdate)content; } }

        internal Value(ValueUpdate update) : base(update) { }

        internal Value(Value that, ValueUpdate update) : base(that, update) { }

        public override Content Clone()
        {
            return new Value(this, value.Clone() as ValueUpdate);
        }

        public override string IdType()
        {
            return "val";
        }
    }

    public class ValueUpdate : Content3dUpdate
    {
        public ValueUpdate()
        {
        }

        public ValueUpdate(ValueUpdate that) : base(that)
        {
        }

        internal override Content AsContent(Api api)
        {
            return new Value(this);
        }

        public override ContentUpdate Clone()
        {
            return new ValueUpdate(this);
        }

        public override ContentUpdate CloneEmpty()
        {
            return new ValueUpdate();
        }

        /// <summary>
        /// Returns the same "val" tag as Value.IdType.
        /// </summary>
        public string Type()
        {
            return "val";
        }
    }
}
