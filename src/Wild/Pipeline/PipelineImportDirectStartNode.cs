/*
 * Entry node of the direct import graph. PipelineImportDirectStartArgs bundles the caller's
 * values, and Init copies them into six in pins indexed by InOutPins, with out pins of the same
 * types in the same order. The file type is derived from the path, and the two booleans are merged
 * into one ImportAssetsFlags value.
 */
using UnityEngine.UI;

namespace Wild.Pipeline {
    public class PipelineImportDirectStartNode : ImporterPipelineStartNode {
        public class PipelineImportDirectStartArgs : PipelineRunner.StartArgs {
            public string filePath;
            public string parentId;
            public ImportType importType;
            public bool importCollection;
            public bool importMaterials;
            public ModelViewer viewer;

            public PipelineImportDirectStartArgs(string filePath, string parentId, ImportType importType, bool importCollection,
                                                 bool importMaterials, ModelViewer viewer) {
                this.filePath = filePath;
                this.parentId = parentId;
                this.importType = importType;
                this.importCollection = importCollection;
                this.importMaterials = importMaterials;
                this.viewer = viewer;
            }
        }

        /// <summary>
        /// This order must match the AddInPin and AddOutPin calls in the constructor, since pins
        /// are looked up by these indices.
        /// </summary>
        public enum InOutPins {
            FILEPATH_STRING,
            FILETYPE_STRING,
            PARENTID_STRING,
            IMPORTTYPE,
            IMPORTASSETS_FLAGS,
            MODELVIEWER
        }
        public override string friendlyName {
            get {
                return "Direct Import Start";
            }
        }

        public PipelineImportDirectStartNode() {
            AddInPin(new StringPin());
            AddInPin(new StringPin());
            AddInPin(new StringPin());
            AddInPin(new ImporterPipelineValuePin<ImportType>());
            AddInPin(new ImporterPipelineValuePin<ImportAssetsFlags>());
            AddInPin(new ModelViewerPin());
            AddOutPin(new StringPin());
            AddOutPin(new StringPin());
            AddOutPin(new StringPin());
            AddOutPin(new ImporterPipelineValuePin<ImportType>());
            AddOutPin(new ImporterPipelineValuePin<ImportAssetsFlags>());
            AddOutPin(new ModelViewerPin());
        }

        public override void Init(PipelineRunner.StartArgs startData) {
            // startData must be a PipelineImportDirectStartArgs, or the cast throws. Flags
            // example: importCollection true and importMaterials false gives IMPORT_LIBRARY alone;
            // both false gives 0.
            var importStartArgs = (PipelineImportDirectStartArgs)startData;
            var importAssetFlags = (ImportAssetsFlags)((importStartArgs.importCollection ? ImportAssetsFlags.IMPORT_LIBRARY : 0)
                                                      | (importStartArgs.importMaterials ? ImportAssetsFlags.IMPORT_MATERIALS : 0));
            inPins[(int)InOutPins.FILEPATH_STRING].data = importStartArgs.filePath;
            // Stored as the enum's name string; DirectGlueNode parses it back with Enum.TryParse.
            inPins[(int)InOutPins.FILETYPE_STRING].data = Importer.GetFileType(importStartArgs.filePath).ToString();
            inPins[(int)InOutPins.PARENTID_STRING].data = importStartArgs.parentId;
            inPins[(int)InOutPins.IMPORTTYPE].data = importStartArgs.importType;
            inPins[(int)InOutPins.IMPORTASSETS_FLAGS].data = importAssetFlags;
            inPins[(int)InOutPins.MODELVIEWER].data = importStartArgs.viewer;
        }
    }
}
