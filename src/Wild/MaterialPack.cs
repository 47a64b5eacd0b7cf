/*
 * Holds a colour palette, the space-object material references and the interaction colours, and
 * adds itself to Wildspace.materialPacks on Awake. Each Update copies its inspector colours into
 * the static colours, so code reading the statics sees the values of whichever pack ran Update
 * last. It also tracks a current material id and a current colour, set through SetMaterial and
 * SetColor.
 */
using UnityEngine;

namespace Wild
{
    public class MaterialPack : WildspaceComponent
	{
		[Header( "Colors" )]
		public Color[] colorPalette = null;
		public Color randomPaletteColor
		{
			get
			{
				// Random.Range with ints excludes its upper bound, so any index from 0 to Length-1
				// can be picked. With an empty palette, index 0 is out of range and the lookup
				// throws.
				return colorPalette[ Random.Range( 0, colorPalette.Length ) ];
			}
		}

		[Header( "Materials" )]
		public bool tintLegacyMaterials = false;
		public Material spaceObjectMaterial_metallic = null;
		public Material spaceObjectMaterial_spec = null;
		public Material spaceObjectMaterial_transparent = null;
		public Material spaceObjectMaterial_cutout = null;

		public Color _highlightColor = new Color(0.2f, 0.2f, 0.2f);
		public Color _grabColor = new Color(0.0f, (43.0f/255.0f), 1.0f);
		public Color _selectedColor = new Color(200.0f/255.0f,   51.0f/255.0f, 51.0f/255.0f);
		public Color _lockedColor = new Color(200.0f/255.0f,   51.0f/255.0f, 51.0f/255.0f);

		public Color legacyTintColor = new Color( 1f, 0f, 1f );

		/// <summary>
		/// Static copies that other code can read without a pack instance. Update overwrites them
		/// every frame from the underscore fields above.
		/// </summary>
		public static Color highlightColor = new Color(0.2f, 0.2f, 0.2f);
		public static Color grabColor = new Color(0.0f, (43.0f/255.0f), 1.0f);
		public static Color selectedColor = new Color(200.0f/255.0f,   51.0f/255.0f, 51.0f/255.0f);
		public static Color lockedColor = new Color(200.0f/255.0f,   51.0f/255.0f, 51.0f/255.0f);

		[SerializeField] public string currentMaterialId { get; private set; }

		[SerializeField] public Color currentColor { get; private set; }

		private void Awake()
		{
			// Starts at white until SetColor is called.
			currentColor = Color.white;
			Wildspace.materialPacks.Add( this );
		}

		private void Update()
		{
			highlightColor = _highlightColor;
			grabColor = _grabColor;
			selectedColor = _selectedColor;
			lockedColor = _lockedColor;
		}

		public void SetMaterial( string materialId )
		{
			currentMaterialId = materialId;
			// Writes the same id onto materialPack as well, so both hold it.
			materialPack.currentMaterialId = materialId;
		}

		public void SetColor( Color newColor )
		{
			currentColor = newColor;
		}
	}
}
