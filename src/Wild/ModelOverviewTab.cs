/*
 * Drives the import screen's overview panel: file name, image dimensions, a units dropdown and an
 * import-type dropdown, passing each choice on to the owning ImporterScreen. Units and model size
 * are stored in PlayerPrefs and restored by Init, which must run first because the setters call
 * into the screen it stores. Dropdown indices are cast straight to Units.UnitTypes and ImportType,
 * so option order must match those enums' values.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using GLTF.Schema;
using UnityEngine.UI;

namespace Wild
{
    public class ModelOverviewTab : WildspaceComponent
    {
        /// <summary>
        /// PlayerPrefs keys under which the last chosen units and size carry over between sessions.
        /// </summary>
        private const string UnitKey = "Wild_Import_Units";
        private const string SizeKey = "Wild_Import_ModelSize";

        [Header("References")]
        [SerializeField] private TMP_Text fileNameText;
        [SerializeField] private TMP_Text fileSizeText;
        [SerializeField] private TMP_Text importDescriptionText;
        [SerializeField] private TMP_Dropdown unitDropdown;
        [SerializeField] private TMP_Dropdown importAsDropdown;

        private ImporterScreen screen;

        /// <summary>
        /// SetUnits always sets this to 1; the actual conversion goes through Units.MetersPerUnit
        /// in UpdateModelSize.
        /// </summary>
        public float unitConversionFromMeters
        {
            get;
            private set;
        }

        public Units.UnitTypes units
        {
            get;
            private set;
        }

        public float size
        {
            get;
            private set;
        }

        public void Init(ImporterScreen screen)
        {
            this.screen = screen;

            // On first run the defaults apply: unit index 2 and size 1.
            SetUnits(PlayerPrefs.GetInt(UnitKey, 2));
            SetSize(PlayerPrefs.GetFloat(SizeKey, 1f));
        }

        public void SetFileName(string fileName)
        {
            fileNameText.text = fileName;
        }

        public void OnUnitsChanged()
        {
            SetUnits(unitDropdown.value);
        }

        public void OnImportTypeChanged()
        {
            screen.SetImportType((ImportType)importAsDropdown.value);
        }

        public void SelectUnits(Units.UnitTypes units)
        {
            unitDropdown.value = (int)units;
        }

        private void SetUnits(int i)
        {
            PlayerPrefs.SetInt(UnitKey, i);

            // Keeps the dropdown showing the stored choice when called from Init.
            unitDropdown.value = i;

            unitConversionFromMeters = 1;
            units = (Units.UnitTypes)i;

            screen.SetUnits(units);

            UpdateModelSize();
        }

        private void SetSize(float size)
        {
            PlayerPrefs.SetFloat(SizeKey, size);
            this.size = size;

            UpdateModelSize();
        }

        /// <summary>
        /// Sends the size in meters: size in the chosen units times meters per unit.
        /// </summary>
        public void UpdateModelSize()
        {
            screen.SetModelSize(size * Units.MetersPerUnit(units));
        }

        public void EnableSizeControls(bool enable)
        {
            unitDropdown.interactable = enable;
        }

        internal void SetImportType(ImportType type)
        {
            importAsDropdown.value = (int)type;

            // The description text is shown only for the SPACE import type.
            importDescriptionText.gameObject.SetActive(type == ImportType.SPACE);
        }

        internal void SetModelUnitsDropdownVisiblity(bool visible)
        {
            unitDropdown.transform.parent.gameObject.SetActive(visible);
        }

        internal void SetFileType(Wild.Importer.FileType fileType, bool importSpace)
        {
            // Only images hide the units dropdown; videos keep it.
            SetModelUnitsDropdownVisiblity(fileType != Wild.Importer.FileType.IMAGE);
            
            // Images and videos get Asset and Material; other files also get Space when
            // importSpace is set. Both lists keep the same order, so index 0 is Asset and 1 is
            // Material either way.
            if(fileType == Wild.Importer.FileType.IMAGE || fileType == Wild.Importer.FileType.VIDEO)
            {
                var imageImportTypes = new List<TMP_Dropdown.OptionData>();

                var typeAssetData = new TMP_Dropdown.OptionData();
                typeAssetData.text = "Asset";
                imageImportTypes.Add(typeAssetData);

                var typeMaterialData = new TMP_Dropdown.OptionData();
                typeMaterialData.text = "Material";
                imageImportTypes.Add(typeMaterialData);

                importAsDropdown.options = imageImportTypes;
            }
            else
            {
                var modelImportTypes = new List<TMP_Dropdown.OptionData>();

                var typeAssetData = new TMP_Dropdown.OptionData();
                typeAssetData.text = "Asset";
                modelImportTypes.Add(typeAssetData);

                var typeMaterialData = new TMP_Dropdown.OptionData();
                typeMaterialData.text = "Material";
                modelImportTypes.Add(typeMaterialData);

                if (importSpace)
                {
                    var typeSpaceData = new TMP_Dropdown.OptionData();
                    typeSpaceData.text = "Space";
                    modelImportTypes.Add(typeSpaceData);
                }

                importAsDropdown.options = modelImportTypes;
            }
        }

        internal void SetImageDimensionsText(int width = 0, int height = 0)
        {
            // If either dimension is zero, including the default arguments, the whole dimensions
            // row is hidden.
            if(width == 0 || height == 0)
            {
                fileSizeText.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                fileSizeText.transform.parent.gameObject.SetActive(true);
                fileSizeText.text = width + " x " + height;
            }    
        }
    }
}
