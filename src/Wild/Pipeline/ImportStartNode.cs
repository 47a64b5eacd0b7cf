/*
 * Seeds the import pipeline from the start arguments. It writes the file path into the first
 * string input pin and the detected file type into the second.
 */
using Wild.Assets;

namespace Wild.Pipeline
{
    public class ImportStartNode : ImporterPipelineStartNode
    {
        public override string friendlyName => "First node of Import Pipeline";
        public ImportStartNode()
        {
            AddInPin(new StringPin());
            AddInPin(new StringPin());
            AddOutPin(new StringPin());
            AddOutPin(new StringPin());
        }

        public override void Init(PipelineRunner.StartArgs startData)
        {
            var filePath                    = ((PipelineImportFile.PipelineImportStartArgs)startData).filePath;
            var fileType                    = Importer.GetFileType(filePath);
            inPins[0].data                  = filePath;
            // The type is stored as the enum's name so that later nodes can recover it with
            // Enum.Parse.
            inPins[1].data                  = fileType.ToString();
        }
    }
}
