/*
 * Defines the serialized data behind avatar customization. Colour palettes and parts are stored as
 * Unity assets, a part list groups parts by category, and a plain outfit record holds body
 * measurements, colours, meshes and sprites. ColorPalette and Part expose their inspector-set
 * fields through read-only properties. PartList holds one list per category, and the customization
 * binding hands those lists to its pages.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild.Avatars {
    /// <summary>
    /// Holds inspector references to a person prefab and a portfolio view.
    /// </summary>
    public class AvatarCutomizationVisualizationVC : MonoBehaviour {
        [SerializeField]
        private PersonVC personVCPrefab;

        [SerializeField]
        private PortfolioVC portfolioVC;

        private void Awake() {
        }
    }

    [CreateAssetMenu(fileName = "ColorPalette", menuName = "Wild/Avatars/ColorPalette")]
    public class ColorPalette : ScriptableObject {
        [SerializeField]
        private string id;

        [SerializeField]
        private Color[] colors;

        public string Id {
            get {
                return id;
            }
        }

        /// <summary>
        /// Returns the serialized array itself, not a copy, so changes made through it alter the
        /// palette asset's colours.
        /// </summary>
        public Color[] Colors {
            get {
                return colors;
            }
        }
    }

    /// <summary>
    /// A plain mutable record with no behaviour; every member is an auto-property that keeps its
    /// default (zero, a fully transparent black Color32, or null) until it is assigned.
    /// </summary>
    public class Outfit {

        public float Height { get; set; }
        public float Chest { get; set; }
        public float Hip { get; set; }
        public float Slenderness { get; set; }
        public float Shoulder { get; set; }

        public Color32 skinColor { get; set; }
        public Color32 hairColor { get; set; }
        public Mesh clothingMesh { get; set; }
        public Color32 clothingColor { get; set; }
        public Texture2D clothingTexture { get; set; }
        public Color32 glassesColor { get; set; }
        public Mesh hairMesh { get; set; }
        public Mesh facialHairMesh { get; set; }
        public Mesh glassesMesh { get; set; }
        public Sprite eyesSprite { get; set; }
        public Sprite browsSprite { get; set; }
        public Sprite mouthSprite { get; set; }
        public Color32 mouthColor { get; set; }
    }

    [CreateAssetMenuAttribute(fileName = "Part", menuName = "Wild/AvatarPart")]
    public class Part : ScriptableObject {

        [SerializeField]
        private string id;

        [SerializeField]
        private Sprite thumbnail;

        [SerializeField]
        private Mesh builtinMesh;

        [SerializeField]
        private Sprite builtinSprite;

        [SerializeField]
        private ColorPalette colorPalette;

        [SerializeField]
        private Shape shape;

        [SerializeField]
        private Texture2D builtinTexture;

        public string Id {
            get {
                return id;
            }
        }

        public Sprite Thumbnail {
            get {
                return thumbnail;
            }
        }

        public Mesh BuiltinMesh {
            get {
                return builtinMesh;
            }
        }

        public Sprite BuiltinSprite {
            get {
                return builtinSprite;
            }
        }

        public ColorPalette ColorPalette {
            get {
                return colorPalette;
            }
        }

        public Shape Shape {
            get {
                return shape;
            }
        }

        public Texture2D BuiltinTexture {
            get {
                return builtinTexture;
            }
        }

        public Part(string id, Sprite thumbnail, Mesh builtinMesh, Sprite builtinSprite, Texture2D builtinTexture, ColorPalette colorPalette, Shape shape) {
            this.id = id;
            this.thumbnail = thumbnail;
            this.builtinMesh = builtinMesh;
            this.builtinSprite = builtinSprite;
            this.builtinTexture = builtinTexture;
            this.colorPalette = colorPalette;
            this.shape = shape;
        }
    }

    [CreateAssetMenu(fileName = "PartList", menuName = "Wild/AvatarParts")]
    public class PartList : ScriptableObject {
        public List<Part> bodyParts = new List<Part>();
        public List<Part> headParts = new List<Part>();
        public List<Part> clothingParts = new List<Part>();
        public List<Part> eyesParts = new List<Part>();
        public List<Part> browsParts = new List<Part>();
        public List<Part> mouthParts = new List<Part>();
        public List<Part> hairParts = new List<Part>();
        public List<Part> facialHairParts = new List<Part>();
        public List<Part> glassesParts = new List<Part>();
        public List<ColorPalette> colorPalettes = new List<ColorPalette>();
    }
}
