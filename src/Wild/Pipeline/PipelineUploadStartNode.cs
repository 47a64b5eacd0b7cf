/*
 * Entry node of the upload graph. PipelineUploadStartArgs carries an existing root object, parent
 * id, prop type, two import switches and the viewer, and Init writes them into five in pins
 * ordered by InOutPins. The prop type is passed on as its name string, the same form
 * PrepareContentNode's PROPTYPE_STRING input receives from DirectGlueNode in the direct import
 * graph.
 */
using UnityEngine.UI;
using UnityEngine;

namespace Wild.Pipeline {
    public class PipelineUploadStartNode : ImporterPipelineStartNode {
        public class PipelineUploadStartArgs : PipelineRunner.StartArgs {
            public UnityEngine.GameObject root;
            public string parentId;
            public Prop.PropType propType;
            public bool importCollection;
            public bool importMaterials;
            public ModelViewer viewer;

            public PipelineUploadStartArgs(UnityEngine.GameObject root, string parentId, Prop.PropType propType, bool importCollection,
                                                 bool importMaterials, ModelViewer viewer) {
                this.root = root;
                this.parentId = parentId;
                this.propType = propType;
                this.importCollection = importCollection;
                this.importMaterials = importMaterials;
                this.viewer = viewer;
            }
        }

        /// <summary>
        /// This order must match the pin order added in the constructor, since Init and the graph
        /// wiring index pins by these values.
        /// </summary>
        public enum InOutPins {
            IMPORT_OBJECT,
            PARENTID_STRING,
            PROPTYPE_STRING,
            IMPORTASSETS_FLAGS,
            MODELVIEWER
        }

        public override string friendlyName {
            get {
                return "Start Upload";
            }
        }

        public PipelineUploadStartNode() {
            AddInPin(new GameObjectPin());
            AddInPin(new StringPin());
            AddInPin(new StringPin());
            AddInPin(new ImporterPipelineValuePin<ImportAssetsFlags>());
            AddInPin(new ModelViewerPin());
            AddOutPin(new GameObjectPin());
            AddOutPin(new StringPin());
            AddOutPin(new StringPin());
            AddOutPin(new ImporterPipelineValuePin<ImportAssetsFlags>());
            AddOutPin(new ModelViewerPin());
        }

        public override void Init(PipelineRunner.StartArgs startData) {
            // startData must be a PipelineUploadStartArgs, or the cast throws. importCollection
            // adds IMPORT_LIBRARY and importMaterials adds IMPORT_MATERIALS; with both true, the
            // value holds both bits.
            var importStartArgs = (PipelineUploadStartArgs)startData;
            var importAssetFlags = (ImportAssetsFlags)((importStartArgs.importCollection ? ImportAssetsFlags.IMPORT_LIBRARY : 0)
                                                      | (importStartArgs.importMaterials ? ImportAssetsFlags.IMPORT_MATERIALS : 0));
            inPins[(int)InOutPins.IMPORT_OBJECT].data = importStartArgs.root;
            inPins[(int)InOutPins.PARENTID_STRING].data = importStartArgs.parentId;
            inPins[(int)InOutPins.PROPTYPE_STRING].data = importStartArgs.propType.ToString();
            inPins[(int)InOutPins.IMPORTASSETS_FLAGS].data = importAssetFlags;
            inPins[(int)InOutPins.MODELVIEWER].data = importStartArgs.viewer;
        }
    }
}
