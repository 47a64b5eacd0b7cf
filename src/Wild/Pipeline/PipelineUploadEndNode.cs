/*
 * End node of the upload graph, with a single object pin, that reports success to the runner.
 */
namespace Wild.Pipeline {
    public class PipelineUploadEndNode : ImporterPipelineEndNode {
        public class PipelineUploadEndArgs : PipelineRunner.EndArgs {
            public PipelineUploadEndArgs(bool successful, System.Exception error = null)
                : base(successful, error) {
            }
        }

        public override string friendlyName {
            get {
                return "End Upload";
            }
        }

        public PipelineUploadEndNode() {
            AddInPin(new GameObjectPin());
            AddOutPin(new GameObjectPin());
        }

        /// <summary>
        /// Always reports success with no error, whatever the pins hold.
        /// </summary>
        public override PipelineRunner.EndArgs GetEndArgs() {
            return new PipelineUploadEndArgs(true);
        }
    }
}
