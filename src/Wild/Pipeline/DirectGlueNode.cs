/*
 * Prepares a freshly imported object for the content steps: it names the object, sets the model
 * viewer's display mode and units, and outputs the object with a prop type string. Only the SPACE
 * and ASSET import types are handled. Any other type throws NotImplementedException, which leaves
 * Run uncaught because Run has no try block. The chosen units set the viewer's model size, and the
 * prop type output is NONE for spaces and the viewer's current mode for assets.
 */
using System;
using System.IO;
using Jalvofen;
using UnityEngine;
using Wild.Assets;

namespace Wild.Pipeline {
    public class DirectGlueNode : ImporterPipelineNode {
        public enum InPins { IMPORT_OBJECT, FILEPATH_STRING, FILETYPE_STRING, ASSET_STATUS, IMPORTTYPE, MODELVIEWER }
        public enum OutPins { IMPORT_OBJECT, PROPTYPE_STRING }
        public const string ImportObjectName = "directglue:importobjectname";

        public override string friendlyName {
            get {
                return "Direct glue node";
            }
        }

        public DirectGlueNode() {
            AddInPin(new GameObjectPin());
            AddInPin(new StringPin());
            AddInPin(new StringPin());
            AddInPin(new ImporterPipelinePin<StatusListener>());
            AddInPin(new ImporterPipelineValuePin<ImportType>());
            AddInPin(new ModelViewerPin());
            AddOutPin(new GameObjectPin());
            AddOutPin(new StringPin());
        }

        #region Pipeline
        public override void Run(RunArgs args) {
            Begin();

            Importer.FileType fileType;
            // A file type string that does not parse leaves fileType at the enum default, with no
            // error.
            Enum.TryParse((string)inPins[(int)InPins.FILETYPE_STRING].data, out fileType);
            var filePath = (string)inPins[(int)InPins.FILEPATH_STRING].data;
            var importType = (ImportType)inPins[(int)InPins.IMPORTTYPE].data;
            var viewer = (ModelViewer)inPins[(int)InPins.MODELVIEWER].data;

            GameObject input = (GameObject)inPins[(int)InPins.IMPORT_OBJECT].data;

            switch (importType) {
                case ImportType.SPACE:
                case ImportType.ASSET: {
                    var contentMeta = input.GetComponent<ContentMetadata>();
                    var importMeta = input.GetComponent<ImportMetadata>();
                    string assetName;
                    // Name precedence: an ImportObjectName run argument wins, then
                    // ImportMetadata.assetName, then the file name without extension. Only the
                    // latter two go through StripAssetName.
                    if (!string.IsNullOrEmpty(importMeta?.assetName)) {
                        assetName = importMeta.assetName;
                    } else {
                        assetName = Path.GetFileNameWithoutExtension(filePath);
                    }
                    assetName = Importer.StripAssetName(assetName);

                    string importAssetName = args.GetString(ImportObjectName);
                    if (!string.IsNullOrEmpty(importAssetName)) {
                        assetName = importAssetName;
                    }

                    viewer.SetDisplayMode(fileType);
                    viewer.currentCamera.enabled = false;

                    var importObject = input;
                    // When the metadata belongs to a space, that space's object is used for the
                    // bounds below; otherwise the input itself is used.
                    var space = contentMeta?.GetSpace();
                    if (space) {
                        importObject = space.gameObject;
                    }

                    if (importType == ImportType.SPACE && space) {
                        space.name = assetName;
                    }

                    input.name = assetName;

                    // A unit hint on ImportMetadata is used as is; otherwise units are guessed
                    // from the local bounds of the object picked above.
                    Units.UnitTypes unit;
                    if (importMeta != null && importMeta.unitHint != null) {
                        unit = (Units.UnitTypes)importMeta.unitHint;
                    } else {
                        unit = Importer.GuessUnits(JalvofenHelper.GetLocalBounds(importObject.transform));
                    }

                    viewer.SetModelUnits(unit);
                    viewer.SetModelSize(Units.MetersPerUnit(unit));

                    outPins[(int)OutPins.IMPORT_OBJECT].data = input;
                    // For assets the string is whatever mode the viewer holds after
                    // SetDisplayMode(fileType) above; spaces always get NONE.
                    outPins[(int)OutPins.PROPTYPE_STRING].data = (importType == ImportType.SPACE ? Prop.PropType.NONE : viewer.currentMode).ToString();
                    Finish(new NodeResult(null));
                    break;
                }
                default:
                    throw new NotImplementedException();
            }
        }
        #endregion
    }
}
