/*
 * Builds one radio tile per part and one radio swatch per color of the active part's palette,
 * placing them as children of two RadioGroupVCs, and turns user picks in those groups into the two
 * controller events. Parts is assigned once. Tiles and swatches are only created by
 * MaybeInstantiateItems, which acts only while the component is active and enabled and has a
 * parentContext, so the Parts setter, OnEnable and BindInternal all route through it and whichever
 * comes last triggers the build. A palette change sets paletteDirty so swatches are rebuilt as
 * soon as that condition holds. Unbind destroys every widget and marks the palette dirty so a
 * later bind rebuilds the swatches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Wild.Avatars;

namespace Wild
{
    /// <summary>
    /// Shows a list of groups via RadioGroupVC's and listens for their selection events, which
    /// trigger controller callbacks.
    /// 
    /// Visibility is opt-in, and must be open by the caller (controller) to avoid competing with other views.
    /// </summary>
    class AvatarCategoryPage : UIViewPrefab
    {
        /// <summary>
        /// Raised with the chosen part's Id when a tile pick maps to an index inside Parts.
        /// </summary>
        public event Action<string> ControllerOnPartIdSelected;
        /// <summary>
        /// Raised with the swatch index when a pick falls inside the current palette's Colors.
        /// </summary>
        public event Action<uint> ControllerOnPartOptionSelected;

        [SerializeField] RadioGroupVC partTileGroup;
        [SerializeField] RadioGroupVC swatchGroup;

        /// <summary>
        /// Prefab RadioButtonWidget for items in `partsGroup`.
        /// </summary>
        [NonSerialized] public RadioButtonWidgetVC partTilePrefab;
        /// <summary>
        /// Prefab RadioButtonWidget for items in `swatchGroup`.
        /// </summary>
        [NonSerialized] public RadioButtonWidgetVC swatchPrefab;

        /// <summary>
        /// Live widgets for each group; the Destroy methods clear these lists but keep them for
        /// reuse on the next build.
        /// </summary>
        List<RadioButtonWidgetVC> partTileButtons;
        List<RadioButtonWidgetVC> swatchButtons;
        
        /// <summary>
        /// Palette the swatches show or should show; paletteDirty stays true until UpdatePalette
        /// has built swatches for it.
        /// </summary>
        ColorPalette palette;
        bool paletteDirty;

        IReadOnlyList<Part> parts;
        public IReadOnlyList<Part> Parts
        {
            // set in avatar model based on state provided by controller
            set
            {
                // Unbind does not reset parts, so a second assignment throws even after the page
                // has been unbound.
                if (parts != null)
                {
                    throw new InvalidOperationException("AvatarCategoryPage.Parts has already been set");
                }
                parts = value;
                MaybeInstantiateItems();
            }
        }

        /// <summary>
        /// Linear search by Id; returns -1 when Parts is unset or nothing matches, which the int
        /// overload treats as clearing both groups.
        /// </summary>
        int PartIdIndex(string id)
        {
            if (parts == null)
            {
                return -1;
            }
            
            for (int i = 0; i < parts.Count; ++i)
            {
                if (parts[i].Id == id)
                {
                    return i;
                }
            }

            return -1;
        }
        
        public void ViewSetSelected(string partId, int partOption = 0)
        {
            ViewSetSelected(PartIdIndex(partId), partOption);
        }

        /// <summary>
        /// Sets the shown selection without raising the controller events; for example index 2 with
        /// a 4-color palette and partOption 5 selects tile 2 and clears the swatch, and any
        /// out-of-range index clears both groups.
        /// </summary>
        public void ViewSetSelected(int partIndex, int partOption = 0)
        {
            if (partIndex >= 0 && partIndex < parts.Count)
            {
                var palette = parts[partIndex].ColorPalette;
                var colors = palette?.Colors;
                
                // Switching palette first rebuilds the swatches when the page is active and bound,
                // so the swatch value set below applies to the new palette's buttons.
                SetPalette(palette);
                
                partTileGroup.ViewSetValue((uint) partIndex);
                if (partOption >= 0 && colors != null && partOption < colors.Length)
                {
                    swatchGroup.ViewSetValue((uint) partOption);
                }
                else
                {
                    swatchGroup.ViewClearValue();
                }
            }
            else
            {
                partTileGroup.ViewClearValue();
                swatchGroup.ViewClearValue();
            }
        }
        
        /// <summary>
        /// Compared by reference: passing the same palette again does nothing, so its swatches are
        /// not rebuilt.
        /// </summary>
        public void SetPalette(ColorPalette palette)
        {
            if (this.palette != palette)
            {
                this.palette = palette;
                paletteDirty =  true;
                MaybeUpdatePalette();
            }
        }

        /// <summary>
        /// Covers the case where Parts and the binding arrived while the object was inactive.
        /// </summary>
        void OnEnable()
        {
            MaybeInstantiateItems();
        }

        void MaybeUpdatePalette()
        {
            // While inactive or unbound, paletteDirty stays set, so the rebuild waits for the next
            // MaybeInstantiateItems or SetPalette call.
            if (isActiveAndEnabled && parentContext != null && paletteDirty)
            {
                UpdatePalette();
                paletteDirty = false;
            }
        }
        
        void MaybeInstantiateItems()
        {
            if (isActiveAndEnabled && parentContext != null)
            {
                // Tiles are built only while the list is empty; DestroyTiles empties it, so a
                // rebind after Unbind builds them again.
                if (partTileButtons == null || partTileButtons.Count == 0)
                {
                    InstantiateTiles();
                }
                MaybeUpdatePalette();
            }
        }

        void DestroyItems()
        {
            DestroySwatches();
            DestroyTiles();
        }

        void InstantiateTiles()
        {
            // The prefab is public and not serialized, so the caller must assign it before items
            // can be built; without it no tiles appear.
            if (partTilePrefab)
            {
                Transform rbParent = partTileGroup.transform;
                if (parts != null && parts.Count >= 0)
                {
                    if (partTileButtons == null)
                    {
                        partTileButtons = new List<RadioButtonWidgetVC>(parts.Count);
                    }
                    for (int i = 0; i < parts.Count; ++i)
                    {
                        var part = parts[i];
                        
                        var rbi = Instantiate(partTilePrefab, rbParent);
                        rbi.Index = (uint) i;
                        if (part.Thumbnail)
                        {
                            rbi.IconSprite = part.Thumbnail;
                        }

                        // Each tile is bound as a child view of this page under "p" plus its
                        // index, for example "p2" for the third tile; swatches use "c".
                        rbi.GetComponent<UIViewPrefab>().BindInstance("p" + i, this);

                        partTileButtons.Add(rbi);
                    }
                    // The group receives the list only after it is fully filled, and each button's
                    // Index equals its position in Parts.
                    partTileGroup.RadioItems = partTileButtons;
                }
            }
        }

        void UpdatePalette()
        {
            // Old swatches are removed first, so a null palette or missing swatchPrefab leaves the
            // swatch group empty.
            DestroySwatches();
            
            if (swatchPrefab && palette)
            {
                var colors = palette.Colors;
                int swatchCount = colors.Length;
                
                Transform rbParent = swatchGroup.transform;
                if (palette.Colors.Length >= 0)
                {
                    if (swatchButtons == null)
                    {
                        swatchButtons = new List<RadioButtonWidgetVC>(swatchCount);
                    }
                    for (int i = 0; i < swatchCount; ++i)
                    {
                        var rbi = Instantiate(swatchPrefab, rbParent);
                        rbi.Index = (uint) i;
                        rbi.IconColor = colors[i];

                        rbi.GetComponent<UIViewPrefab>().BindInstance("c" + i, this);
                        swatchButtons.Add(rbi);
                    }
                    swatchGroup.RadioItems = swatchButtons;
                }
            }
        }

        void DestroyTiles()
        {
            // RadioItems is detached from the group before the widgets are unbound and destroyed.
            if (partTileButtons != null)
            {
                if (partTileGroup)
                {
                    partTileGroup.RadioItems = null;
                }
                for (int i = 0; i < partTileButtons.Count; ++i)
                {
                    partTileButtons[i].GetComponent<UIViewPrefab>().Unbind();
                    Destroy(partTileButtons[i].gameObject);
                }
                partTileButtons.Clear();
            }
        }

        void DestroySwatches()
        {
            if (swatchButtons != null)
            {
                if (swatchGroup)
                {
                    swatchGroup.RadioItems = null;
                }
                for (int i = 0; i < swatchButtons.Count; ++i)
                {
                    swatchButtons[i].GetComponent<UIViewPrefab>().Unbind();
                    Destroy(swatchButtons[i].gameObject);
                }
                swatchButtons.Clear();
            }
        }

        protected override void BindInternal(IUIViewContext context)
        {
            base.BindInternal(context);

            // Selection handlers are attached only for interactable contexts; a non-interactable
            // page shows items but reports nothing, and the unconditional removal in Unbind is
            // harmless because removing an unattached handler is a no-op.
            if (context.interactable)
            {
                partTileGroup.OnWantSelection += OnWantPartIndex;
                swatchGroup.OnWantSelection += OnWantPartOption;
            }

            // Binding supplies parentContext, so if Parts is already set and the object is
            // enabled, items first appear here.
            MaybeInstantiateItems();
        }

        public override void Unbind()
        {
            DestroyItems();
            // Needed because SetPalette ignores an unchanged palette; without this, rebinding
            // would leave the destroyed swatches missing.
            paletteDirty = true;

            partTileGroup.OnWantSelection -= OnWantPartIndex;
            swatchGroup.OnWantSelection -= OnWantPartOption;

            base.Unbind();
        }

        void OnWantPartIndex(uint index)
        {
            // The group's index is the tile's Index, that is its position in Parts, which is
            // mapped back to the part Id.
            int partIndex = (int) index;
            if (partIndex >= 0 && partIndex < parts.Count)
            {
                ControllerOnPartIdSelected?.Invoke(parts[partIndex].Id);
            }
        }
        
        void OnWantPartOption(uint index)
        {
            // With no palette shown, swatch picks are dropped.
            if (palette)
            {
                int paltteIndex = (int) index;
                if (paltteIndex >= 0 && paltteIndex < palette.Colors.Length)
                {
                    ControllerOnPartOptionSelected?.Invoke(index);
                }
            }
        }
    }
}
