/*
 * Final node of the direct import graph; it turns its three pins into end args for the pipeline
 * runner.
 */
using Wild.Assets;

namespace Wild.Pipeline {
    public class PipelineImportDirectEndNode : ImporterPipelineEndNode {
        /// <summary>
        /// These end args always report success through base(true).
        /// </summary>
        public class PipelineImportDirectEndArgs : PipelineRunner.EndArgs {
            public UnityEngine.GameObject importRoot;
            public UnityEngine.GameObject importObject;
            public Wild.Assets.StatusListener assetListener;

            public PipelineImportDirectEndArgs() : base(true) { }
        }

        public enum InOutPins {
            IMPORT_OBJECT,
            IMPORT_ROOT,
            ASSET_STATUS
        };

        public override string friendlyName {
            get {
                return "Direct Import End";
            }
        }

        public PipelineImportDirectEndNode() {
            AddInPin(new GameObjectPin());
            AddInPin(new GameObjectPin());
            AddInPin(new ImporterPipelinePin<StatusListener>());
            AddOutPin(new GameObjectPin());
            AddOutPin(new GameObjectPin());
            AddOutPin(new ImporterPipelinePin<StatusListener>());
        }

        /// <summary>
        /// importObject, importRoot and assetListener come from out pins 0, 1 and 2. A pin holding
        /// another type makes the cast throw; a null pin gives a null field.
        /// </summary>
        public override PipelineRunner.EndArgs GetEndArgs() {
            return new PipelineImportDirectEndArgs() {
                importObject = (UnityEngine.GameObject)outPins[(int)InOutPins.IMPORT_OBJECT].data,
                importRoot = (UnityEngine.GameObject)outPins[(int)InOutPins.IMPORT_ROOT].data,
                assetListener = (StatusListener)outPins[(int)InOutPins.ASSET_STATUS].data
            };
        }
    }
}
