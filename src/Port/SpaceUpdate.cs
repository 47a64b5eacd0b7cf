/*
 * Holds optional changes to a space's settings, each wrapped in UpdateValue, and moves them
 * between updates and to and from JSON under the key constants. Merge copies whole wrappers not
 * marked ignore, while ApplyTo copies only values that are set, and both first let the base class
 * handle the shared fields. Reading units goes through UnitsFrom, so unknown numbers fall back to
 * Imperial.
 */
using System;
using SimpleJSON;

namespace Port {
    public class SpaceUpdate : ContentUpdate
    {
        /// <summary>
        /// These are the JSON keys for both serializing and deserializing. If one is changed, JSON
        /// written under the old key is ignored on read.
        /// </summary>
        public const string SunTransformKey          = "sun_transform";
        public const string WorkshopTransformKey     = "workshop_transform";
        public const string WorkshopPageKey          = "workshop_page";
        public const string WorkshopMenuKey          = "workshop_menu";
        public const string GridKey                  = "grid";
        public const string UnitsKey                 = "units";
        public const string SkyboxColorKey           = "skybox_color";
        public const string LayersKey                = "layers";
        public const string ScriptKey                = "script";

        public UpdateValue<Transform>   sunTransform;
        public UpdateValue<Transform>   workshopTransform;

        public UpdateValue<int>         workshopPage;
        public UpdateValue<int>         workshopMenu;
        public UpdateValue<Grid>        grid;
        public UpdateValue<Units>       units;
        public UpdateValue<Vec4>        skyboxColor;

        public UpdateValue<Document>    layers;
        public UpdateValue<string>      script;

        public SpaceUpdate()
        {
        }

        public SpaceUpdate(string id) : base(id)
        {
        }

        /// <summary>
        /// Copies each wrapper as a whole, keeping its state along with its value.
        /// </summary>
        public SpaceUpdate(SpaceUpdate that) : base(that)
        {
            sunTransform = that.sunTransform;
            workshopTransform = that.workshopTransform;
            workshopPage = that.workshopPage;
            workshopMenu = that.workshopMenu;
            grid = that.grid;
            units = that.units;
            skyboxColor = that.skyboxColor;
            layers = that.layers;
            script = that.script;
        }

        internal override Content AsContent(Api api)
        {
            return new Space(this);
        }

        public override ContentUpdate Clone()
        {
            return new SpaceUpdate(this);
        }

        public override ContentUpdate CloneEmpty()
        {
            return new SpaceUpdate();
        }

        /// <summary>
        /// A field marked ignore leaves the destination's wrapper untouched, and any other field
        /// replaces it.
        /// </summary>
        internal override void Merge(ContentUpdate _dst)
        {
            base.Merge(_dst);

            var dst = _dst as SpaceUpdate;
            if (dst == null)
                return;

            if (sunTransform.isNotIgnore) dst.sunTransform = sunTransform;
            if (workshopTransform.isNotIgnore) dst.workshopTransform = workshopTransform;
            if (workshopPage.isNotIgnore) dst.workshopPage = workshopPage;
            if (workshopMenu.isNotIgnore) dst.workshopMenu = workshopMenu;
            if (grid.isNotIgnore) dst.grid = grid;
            if (units.isNotIgnore) dst.units = units;
            if (skyboxColor.isNotIgnore) dst.skyboxColor = skyboxColor;
            if (layers.isNotIgnore) dst.layers = layers;
            if (script.isNotIgnore) dst.script = script;
        }

        /// <summary>
        /// Unlike Merge, this copies only fields whose isSet is true, and only their values. A
        /// destination that is not a SpaceUpdate receives just the base fields.
        /// </summary>
        internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
        {
            base.ApplyTo(api, _dst, addToMe);

            var dst = _dst as SpaceUpdate;
            if (dst == null)
                return;

            if (sunTransform.isSet)             dst.sunTransform = sunTransform.value;
            if (workshopTransform.isSet)        dst.workshopTransform = workshopTransform.value;
            if (workshopPage.isSet)             dst.workshopPage = workshopPage.value;
            if (workshopMenu.isSet)             dst.workshopMenu = workshopMenu.value;
            if (grid.isSet)                     dst.grid = grid.value;
            if (units.isSet)                    dst.units = units.value;
            if (skyboxColor.isSet)              dst.skyboxColor = skyboxColor.value;
            if (layers.isSet)                   dst.layers = layers.value;
            if (script.isSet)                   dst.script = script.value;
        }

        /// <summary>
        /// Returns "s", the same tag as Space.IdType.
        /// </summary>
        public string Type()
        {
            return "s";
        }

        /// <summary>
        /// Writes only set fields. Transforms, grid and sky colour become nested JSON through their
        /// own SerializeToJson, while page, menu and units are stored as integers. Layers and
        /// script are also skipped when null.
        /// </summary>
        public override JSONNode SerializeToJson()
        {
            var n = base.SerializeToJson();

            if (sunTransform.isSet)              n[SunTransformKey] = sunTransform.value.SerializeToJson();
            if (workshopTransform.isSet)         n[WorkshopTransformKey] = workshopTransform.value.SerializeToJson();
            // AsInt on the indexer stores the integer under the key.
            if (workshopPage.isSet)              n[WorkshopPageKey].AsInt = workshopPage.value;
            if (workshopMenu.isSet)              n[WorkshopMenuKey].AsInt = workshopMenu.value;
            if (grid.isSet)                      n[GridKey] = grid.value.SerializeToJson();
            if (units.isSet)                     n[UnitsKey].AsInt = (int)units.value;
            if (skyboxColor.isSet)               n[SkyboxColorKey] = skyboxColor.value.SerializeToJson();
            if (layers.isSet && (layers.value != null))   n[LayersKey] = layers.value.SerializeToJson();
            if (script.isSet && (script.value != null))   n[ScriptKey] = script.value;

            return n;
        }

        /// <summary>
        /// Each key present in the node overwrites its field, and absent keys leave the field as it
        /// was.
        /// </summary>
        public override void DeserializeFromJson(JSONNode n)
        {
            base.DeserializeFromJson(n);

            JSONNode s;

            if ((s = n[SunTransformKey]) != null)           sunTransform.Set(Transform.FromJson(s));
            if ((s = n[WorkshopTransformKey]) != null)      workshopTransform.Set(Transform.FromJson(s));
            if ((s = n[WorkshopPageKey]) != null)           workshopPage.Set(s.AsInt);
            if ((s = n[WorkshopMenuKey]) != null)           workshopMenu.Set(s.AsInt);
            if ((s = n[GridKey]) != null)                   grid.Set(Grid.FromJson(s));
            if ((s = n[UnitsKey]) != null)                  units.Set(UnitsFrom(s.AsInt));
            // The sky colour is built by Vec4's JSON constructor rather than by a FromJson method.
            if ((s = n[SkyboxColorKey]) != null)            skyboxColor.Set(new Vec4(s));
            if ((s = n[LayersKey]) != null)                 layers.Set(Document.FromJson(s));
            if ((s = n[ScriptKey]) != null)                 script.Set(s);
        }

        /// <summary>
        /// Returns the enum value for a defined number and Imperial otherwise, so an unknown 99
        /// reads as Imperial.
        /// </summary>
        static Units UnitsFrom(int value)
        {
            if (Enum.IsDefined(typeof(Units), value))
                return (Units)value;
            else
                return Units.Imperial;
        }
    }
}
