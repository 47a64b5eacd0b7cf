/*
 * Connects the avatar customization screen to the avatar settings found under the "AVUI" key in
 * the UI context. Binding gives each category page its part list and the shared tile and swatch
 * prefabs. It then keeps the pages in step with the avatar description by listening to its change
 * event and applying it once right away. When a controller is also present, selections made on the
 * pages are written back to the description controller one field at a time. Unbind removes the
 * same handlers in the same groups, so the two methods must be changed together whenever a page or
 * handler is added.
 */
using Jalvofen;
using UnityEngine;

namespace Wild.Avatars {

    internal class AvatarCustomizationUIBinding : UIViewBinder {

        [SerializeField]
        private SimpleRadioButtonWidgetVC partTilePrefab;

        [SerializeField]
        private SimpleRadioButtonWidgetVC swatchPrefab;

        [SerializeField]
        private AvatarCategoryPage bodyPage;

        [SerializeField]
        private AvatarCategoryPage clothingPage;

        [SerializeField]
        private AvatarCategoryPage eyesPage;

        [SerializeField]
        private AvatarCategoryPage browPage;

        [SerializeField]
        private AvatarCategoryPage mouthPage;

        [SerializeField]
        private AvatarCategoryPage hairPage;

        [SerializeField]
        private AvatarCategoryPage facialHairPage;

        [SerializeField]
        private AvatarCategoryPage glassesPage;

        [SerializeField]
        private CheckboxVC legacyAvatarCheckbox;

        [SerializeField]
        private UIViewSerializableSwitch tabSwitch;

        /// <summary>
        /// Both references are filled by Bind through out parameters, and Unbind and every
        /// controller handler read them afterwards.
        /// </summary>
        private IAvatarSettingsView settingsView;
        private IAvatarSettingsController settingsController;

        /// <summary>
        /// Every page receives the same two prefabs; only the list of parts differs from page to
        /// page.
        /// </summary>
        void InitAvatarPage(AvatarCategoryPage page, System.Collections.Generic.List<Part> parts) {
            page.partTilePrefab = partTilePrefab;
            page.swatchPrefab = swatchPrefab;
            page.Parts = parts;
        }

        public override void Bind(IUIViewContext context) {
            // Nothing is bound unless the settings view exists, and without it the controller is
            // never looked up either.
            if (context.TryGetView("AVUI", out settingsView)) {
                PartList parts = WildspaceController.Instance.globalAssets.customAvatarParts;

                InitAvatarPage(bodyPage, parts.bodyParts);
                InitAvatarPage(clothingPage, parts.clothingParts);
                InitAvatarPage(eyesPage, parts.eyesParts);
                InitAvatarPage(browPage, parts.browsParts);
                InitAvatarPage(mouthPage, parts.mouthParts);
                InitAvatarPage(hairPage, parts.hairParts);
                InitAvatarPage(facialHairPage, parts.facialHairParts);
                InitAvatarPage(glassesPage, parts.glassesParts);

                legacyAvatarCheckbox.View = settingsView.UseLegacyAvatar;

                settingsView.AvatarDescView.OnChanged += OnDescChanged;
                // Called once by hand right after subscribing, so the pages show the current
                // description at once instead of waiting for the first change.
                OnDescChanged(settingsView.AvatarDescView);

                // The controller is optional: without it the pages only display the description
                // and nothing writes selections back.
                if (context.TryGetController("AVUI", out settingsController)) {
                    // Each bind that finds a controller puts the tab switch back on its first tab.
                    tabSwitch.ControllerSetValue(0);

                    legacyAvatarCheckbox.Controller = settingsController.UseLegacyAvatar;

                    bodyPage.ControllerOnPartIdSelected += ControllerOnBodySelected;
                    bodyPage.ControllerOnPartOptionSelected += ControllerOnSkinColorSelected;

                    clothingPage.ControllerOnPartIdSelected += ControllerOnClothingSelected;
                    clothingPage.ControllerOnPartOptionSelected += ControllerOnClothingColorSelected;

                    // Eyes and brows register only a part handler, matching OnDescChanged, which
                    // always passes option 0 for them.
                    eyesPage.ControllerOnPartIdSelected += ControllerOnEyesSelected;

                    browPage.ControllerOnPartIdSelected += ControllerOnBrowSelected;

                    mouthPage.ControllerOnPartIdSelected += ControllerOnMouthSelected;
                    mouthPage.ControllerOnPartOptionSelected += ControllerOnMouthColorSelected;

                    hairPage.ControllerOnPartIdSelected += ControllerOnHairSelected;
                    hairPage.ControllerOnPartOptionSelected += ControllerOnHairColorSelected;

                    facialHairPage.ControllerOnPartIdSelected += ControllerOnFacialHairSelected;
                    // Facial hair reuses the hair colour handler, so picking a swatch on either
                    // page sets the single shared HairColor value.
                    facialHairPage.ControllerOnPartOptionSelected += ControllerOnHairColorSelected;

                    glassesPage.ControllerOnPartIdSelected += ControllerOnGlassesSelected;
                    glassesPage.ControllerOnPartOptionSelected += ControllerOnGlassesColorSelected;
                }
            }
        }

        /// <summary>
        /// Pushes every part id and option from the description into its page; hair and facial hair
        /// both show HairColor, and eyes and brows always get option 0.
        /// </summary>
        void OnDescChanged(IAvatarDescView descView) {
            bodyPage.ViewSetSelected(descView.BodyId, descView.SkinColor);
            clothingPage.ViewSetSelected(descView.ClothingId, descView.ClothingColor);
            eyesPage.ViewSetSelected(descView.EyesId, 0);
            browPage.ViewSetSelected(descView.BrowId, 0);
            mouthPage.ViewSetSelected(descView.MouthId, descView.MouthColor);
            hairPage.ViewSetSelected(descView.HairId, descView.HairColor);
            facialHairPage.ViewSetSelected(descView.FacialHairId, descView.HairColor);
            glassesPage.ViewSetSelected(descView.GlassesId, descView.GlassesColor);
        }

        /// <summary>
        /// Mirrors Bind: the view-side links are dropped whenever a view was bound, and the
        /// controller-side handlers only when a controller was also found.
        /// </summary>
        public override void Unbind() {
            if (settingsView != null) {
                legacyAvatarCheckbox.View = null;
                settingsView.AvatarDescView.OnChanged -= OnDescChanged;

                if (settingsController != null) {

                    legacyAvatarCheckbox.Controller = null;
                    bodyPage.ControllerOnPartIdSelected -= ControllerOnBodySelected;
                    bodyPage.ControllerOnPartOptionSelected -= ControllerOnSkinColorSelected;

                    clothingPage.ControllerOnPartIdSelected -= ControllerOnClothingSelected;
                    clothingPage.ControllerOnPartOptionSelected -= ControllerOnClothingColorSelected;

                    eyesPage.ControllerOnPartIdSelected -= ControllerOnEyesSelected;

                    browPage.ControllerOnPartIdSelected -= ControllerOnBrowSelected;

                    mouthPage.ControllerOnPartIdSelected -= ControllerOnMouthSelected;
                    mouthPage.ControllerOnPartOptionSelected -= ControllerOnMouthColorSelected;

                    hairPage.ControllerOnPartIdSelected -= ControllerOnHairSelected;
                    hairPage.ControllerOnPartOptionSelected -= ControllerOnHairColorSelected;

                    facialHairPage.ControllerOnPartIdSelected -= ControllerOnFacialHairSelected;
                    facialHairPage.ControllerOnPartOptionSelected -= ControllerOnHairColorSelected;

                    glassesPage.ControllerOnPartIdSelected -= ControllerOnGlassesSelected;
                    glassesPage.ControllerOnPartOptionSelected -= ControllerOnGlassesColorSelected;
                }
            }
        }

        void ControllerOnBodySelected(string id) {
            settingsController.AvatarDescController.BodyId = id;
        }

        void ControllerOnClothingSelected(string id) {
            settingsController.AvatarDescController.ClothingId = id;
        }

        void ControllerOnEyesSelected(string id) {
            settingsController.AvatarDescController.EyesId = id;
        }

        void ControllerOnBrowSelected(string id) {
            settingsController.AvatarDescController.BrowId = id;
        }

        void ControllerOnMouthSelected(string id) {
            settingsController.AvatarDescController.MouthId = id;
        }

        void ControllerOnHairSelected(string id) {
            settingsController.AvatarDescController.HairId = id;
        }

        void ControllerOnFacialHairSelected(string id) {
            settingsController.AvatarDescController.FacialHairId = id;
        }

        void ControllerOnGlassesSelected(string id) {
            settingsController.AvatarDescController.GlassesId = id;
        }

        /// <summary>
        /// The swatch index is turned into an int with an unchecked cast, so index 3 stays 3, while
        /// values above int.MaxValue would become negative.
        /// </summary>
        void ControllerOnSkinColorSelected(uint index) {
            settingsController.AvatarDescController.SkinColor = (int)index;
        }
        void ControllerOnMouthColorSelected(uint index) {
            settingsController.AvatarDescController.MouthColor = (int)index;
        }

        void ControllerOnClothingColorSelected(uint index) {
            settingsController.AvatarDescController.ClothingColor = (int)index;
        }
        /// <summary>
        /// The hair and facial hair pages both use this handler.
        /// </summary>
        void ControllerOnHairColorSelected(uint index) {
            settingsController.AvatarDescController.HairColor = (int)index;
        }
        void ControllerOnGlassesColorSelected(uint index) {
            settingsController.AvatarDescController.GlassesColor = (int)index;
        }

        /// <summary>
        /// This method needs a bound controller: if Bind never found one, settingsController is
        /// null and the call throws NullReferenceException.
        /// </summary>
        public void RandomizeAvatar() {
            settingsController.AvatarDescController.Randomize();
        }
    }
}
