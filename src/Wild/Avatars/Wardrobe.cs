/*
 * Fills an Outfit from an AvatarDescription by resolving each part category in the wardrobe's
 * PartList and copying that part's shape, mesh, texture, sprite or palette color onto the outfit.
 * Every part category follows one pattern: a non-empty id is looked up with Find, and an empty id
 * or a failed lookup falls back to element 0 of that category's list. Skin, hair and mouth colors
 * come instead from three palettes in the PartList, picked by Id and indexed by the description's
 * color numbers. Wardrobe only holds the PartList that Tailor.Dress reads, and the outfit is
 * written in place.
 */
namespace Wild.Avatars {
    /// <summary>
    /// Applies a given set of avatar settings to an outfit.
    /// </summary>
    public static class Tailor {

        /// <summary>
        /// Applies specified settings to an outfit.
        /// </summary>
        /// <param name="wardrobe">Wardrobe that contains the making parts (used to look up details).</param>
        /// <param name="desc">Specifies the making parts for an avatar.</param>
        /// <param name="outfit">The outfit to assemble.</param>
        /// <remarks>
        /// Passing null values for parts in desc will specify the first element in the part category.
        /// </remarks>
        public static void Dress(Wardrobe wardrobe, AvatarDescription desc, Outfit outfit) {
            // body part is used when defining the rig scale
            Part bodyPart;
            // This resolution rule holds for all seven part categories: an id that matches no part
            // is treated like an empty id and gets the list's first part. Each category list
            // therefore needs at least one element, or the [0] index throws.
            if (!string.IsNullOrEmpty(desc.body)) {
                // Find compares ids with ==, so the match is exact and case-sensitive, and when
                // ids repeat the first matching part wins.
                bodyPart = wardrobe.partList.bodyParts.Find(x => x.Id == desc.body);
                if (bodyPart == null) {
                    bodyPart = wardrobe.partList.bodyParts[0];
                }
            } else {
                bodyPart = wardrobe.partList.bodyParts[0];
            }
            // The fallback part can still be null if the list holds a null entry, so the copy is
            // guarded; when it is skipped, the outfit keeps whatever body values it already had.
            if (bodyPart != null) {
                outfit.Slenderness = bodyPart.Shape.slenderness;
                outfit.Chest = bodyPart.Shape.chest;
                outfit.Shoulder = bodyPart.Shape.shoulder;
            }

            // clothing outfit part is the default outfit
            Part clothingPart;
            if (!string.IsNullOrEmpty(desc.clothing)) {
                clothingPart = wardrobe.partList.clothingParts.Find(x => x.Id == desc.clothing);
                if (clothingPart == null) {
                    clothingPart = wardrobe.partList.clothingParts[0];
                }
            } else {
                clothingPart = wardrobe.partList.clothingParts[0];
            }
            if (clothingPart != null) {
                outfit.clothingMesh = clothingPart.BuiltinMesh;
                // A palette color is applied only when the description named a clothing id; with
                // an empty id the first part is used but its color is forced to opaque white. An
                // id that matched nothing still counts as named, so its color index is read from
                // the fallback part's palette.
                if (clothingPart.ColorPalette != null && !string.IsNullOrEmpty(desc.clothing)) {
                    // Out-of-range indices give white rather than throwing: with a three-color
                    // palette, clothingColor 2 picks Colors[2], while 3 or -1 gives white.
                    if (desc.clothingColor >=0 && desc.clothingColor < clothingPart.ColorPalette.Colors.Length) {
                        outfit.clothingColor = clothingPart.ColorPalette.Colors[desc.clothingColor];
                    } else {
                        outfit.clothingColor = new UnityEngine.Color32(255, 255, 255, 255);
                    }
                } else {
                    outfit.clothingColor = new UnityEngine.Color32(255, 255, 255, 255);
                }
                if (clothingPart.BuiltinTexture != null) {
                    outfit.clothingTexture = clothingPart.BuiltinTexture;
                } else {
                    outfit.clothingTexture = null;
                }
            }

            // hair is not usually pre-colored, so just use the built-in part if possible
            Part hairPart;
            if (!string.IsNullOrEmpty(desc.hair)) {
                hairPart = wardrobe.partList.hairParts.Find(x => x.Id == desc.hair);
                if (hairPart == null) {
                    hairPart = wardrobe.partList.hairParts[0];
                }
            } else {
                hairPart = wardrobe.partList.hairParts[0];
            }
            if (hairPart != null) {
                // Only the mesh is copied here; the hair color is set near the end from the
                // palette whose Id is "HC", whichever hair part was chosen.
                outfit.hairMesh = hairPart.BuiltinMesh;
            }

            // facial hair is not usually pre-colored, so just use the built-in part if possible
            Part facialHairPart;
            if (!string.IsNullOrEmpty(desc.facialHair)) {
                facialHairPart = wardrobe.partList.facialHairParts.Find(x => x.Id == desc.facialHair);
                if (facialHairPart == null) {
                    facialHairPart = wardrobe.partList.facialHairParts[0];
                }
            } else {
                facialHairPart = wardrobe.partList.facialHairParts[0];
            }
            if (facialHairPart != null) {
                outfit.facialHairMesh = facialHairPart.BuiltinMesh;
            }

            // glasses part is often pre-colored
            Part glassesPart;
            if (!string.IsNullOrEmpty(desc.glasses)) {
                glassesPart = wardrobe.partList.glassesParts.Find(x => x.Id == desc.glasses);
                if (glassesPart == null) {
                    glassesPart = wardrobe.partList.glassesParts[0];
                }
            } else {
                glassesPart = wardrobe.partList.glassesParts[0];
            }
            // Glasses follow the clothing color rule: a palette index only for a named id, white
            // otherwise. Unlike clothing, no texture is assigned.
            if (glassesPart != null) {
                outfit.glassesMesh = glassesPart.BuiltinMesh;
                if (glassesPart.ColorPalette != null && !string.IsNullOrEmpty(desc.glasses)) {
                    if (desc.glassesColor >= 0 && desc.glassesColor < glassesPart.ColorPalette.Colors.Length) {
                        outfit.glassesColor = glassesPart.ColorPalette.Colors[desc.glassesColor];
                    } else {
                        outfit.glassesColor = new UnityEngine.Color32(255, 255, 255, 255);
                    }
                } else {
                    outfit.glassesColor = new UnityEngine.Color32(255, 255, 255, 255);
                }
            }

            // Eyes, brows and mouth supply sprites rather than meshes and have no per-part color.
            Part eyesPart;
            if (!string.IsNullOrEmpty(desc.eyes)) {
                eyesPart = wardrobe.partList.eyesParts.Find(x => x.Id == desc.eyes);
                if (eyesPart == null) {
                    eyesPart = wardrobe.partList.eyesParts[0];
                }
            } else {
                eyesPart = wardrobe.partList.eyesParts[0];
            }
            if (eyesPart != null) {
                outfit.eyesSprite = eyesPart.BuiltinSprite;
            }

            Part browsPart;
            if (!string.IsNullOrEmpty(desc.brow)) {
                browsPart = wardrobe.partList.browsParts.Find(x => x.Id == desc.brow);
                if (browsPart == null) {
                    browsPart = wardrobe.partList.browsParts[0];
                }
            } else {
                browsPart = wardrobe.partList.browsParts[0];
            }
            if (browsPart != null) {
                outfit.browsSprite = browsPart.BuiltinSprite;
            }

            Part mouthPart;
            if (!string.IsNullOrEmpty(desc.mouth)) {
                mouthPart = wardrobe.partList.mouthParts.Find(x => x.Id == desc.mouth);
                if (mouthPart == null) {
                    mouthPart = wardrobe.partList.mouthParts[0];
                }
            } else {
                mouthPart = wardrobe.partList.mouthParts[0];
            }
            if (mouthPart != null) {
                outfit.mouthSprite = mouthPart.BuiltinSprite;
            }

            // mouth color
            var mouthColorPalette = wardrobe.partList.colorPalettes.Find(x => x.Id == "MC");
            // These palette colors are chosen by index alone, independent of the parts picked
            // above. A missing palette or an index outside 0..Length-1 gives the fixed default,
            // here at alpha 230 rather than fully opaque.
            if (mouthColorPalette != null) {
                if (desc.mouthColor >= 0 && desc.mouthColor < mouthColorPalette.Colors.Length) {
                    outfit.mouthColor = mouthColorPalette.Colors[desc.mouthColor];
                } else {
                    // black
                    outfit.mouthColor = new UnityEngine.Color32(0, 0, 0, 230);
                }
            } else {
                outfit.mouthColor = new UnityEngine.Color32(0, 0, 0, 230);
            }

            // skin color
            var skinColorPalette = wardrobe.partList.colorPalettes.Find(x => x.Id == "SC");
            // Same index rule as the mouth color: for example, skinColor -1, or any value past the
            // palette's last index, yields the built-in default.
            if (skinColorPalette != null) {
                if (desc.skinColor >= 0 && desc.skinColor < skinColorPalette.Colors.Length) {
                    outfit.skinColor = skinColorPalette.Colors[desc.skinColor];
                } else {
                    // pinkish
                    outfit.skinColor = new UnityEngine.Color32(230, 184, 162, 255);
                }
            } else {
                outfit.skinColor = new UnityEngine.Color32(230, 184, 162, 255);
            }

            // hair color
            var hairColorPalette = wardrobe.partList.colorPalettes.Find(x => x.Id == "HC");
            if (hairColorPalette != null) {
                if (desc.hairColor >= 0 && desc.hairColor < hairColorPalette.Colors.Length) {
                    outfit.hairColor = hairColorPalette.Colors[desc.hairColor];
                } else {
                    // blackish
                    outfit.hairColor = new UnityEngine.Color32(27, 24, 24, 255);
                }
            } else {
                outfit.hairColor = new UnityEngine.Color32(27, 24, 24, 255);
            }
        }
    }
    
    /// <summary>
    /// Holds the PartList that Tailor.Dress searches; the constructor stores the reference as
    /// given, so later changes to the lists inside it are seen by Dress.
    /// </summary>
    public class Wardrobe {
        public readonly PartList partList;

        public Wardrobe(PartList partList) {
            this.partList = partList;
        }
    }
}
