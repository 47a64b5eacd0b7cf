/*
 * Space is a read-only view over a SpaceUpdate that holds scene-wide settings such as sun and
 * workshop transforms, grid, units, sky colour, layers and a script. Each getter reads through to
 * the update's value.
 */
namespace Port
{
    public class Space : Content
    {
        private readonly SpaceUpdate _space;

        public Transform sunTransform       { get { return _space.sunTransform.value; } }
        public Transform workshopTransform  { get { return _space.workshopTransform.value; } }

        public int workshopPage             { get { return _space.workshopPage.value; } }
        public int workshopMenu             { get { return _space.workshopMenu.value; } }
        public Grid grid                    { get { return _space.grid.value; } }
        public Units units                  { get { return _space.units.value; } }
        public Vec4 skyboxColor             { get { return _space.skyboxColor.value; } }

        public Document layers              { get { return _space.layers.value; } }
        public string script                { get { return _space.script.value; } }

        public SpaceUpdate space { get { return _space; } }

        /// <summary>
        /// Fills defaults into the passed update itself for six fields, with units defaulting to
        /// Imperial. skyboxColor, layers and script stay unset.
        /// </summary>
        internal Space(SpaceUpdate update) : base(update)
        {
            _space = update;
            if (!update.sunTransform.isSet) { update.sunTransform = default(Transform); }
            if (!update.workshopTransform.isSet) { update.workshopTransform = default(Transform); }
            if (!update.workshopPage.isSet) { update.workshopPage = 0; }
            if (!update.workshopMenu.isSet) { update.workshopMenu = 0; }
            if (!update.grid.isSet) { update.grid = default(Grid); }
            if (!update.units.isSet) { update.units = Units.Imperial; }
        }

        /// <summary>
        /// The copy constructor applies no defaults and uses the update as given.
        /// </summary>
        internal Space(Space that, SpaceUpdate update) : base(that, update)
        {
            _space = update;
        }

        public override Content Clone()
        {
            return new Space(this, _space.Clone() as SpaceUpdate);
        }

        public override string IdType()
        {
            // Returns the same "s" tag as SpaceUpdate.Type.
            return "s"; 
        }
    }
}
