/*
 * Final node of the import pipeline. It holds on to the run's report, and after the run it builds
 * the end arguments from its three outputs: the object, the file type parsed back from its name
 * string, and the status listener.
 */
using UnityEngine;
using Wild.Assets;

namespace Wild.Pipeline
{
    public class ImportEndNode : ImporterPipelineEndNode
    {
        public override string friendlyName => "Last node of Import Pipeline";

        private Report report;

        public ImportEndNode()
        {
            AddInPin(new GameObjectPin());
            AddInPin(new StringPin());
            AddInPin(new ImporterPipelinePin<StatusListener>());
            AddOutPin(new GameObjectPin());
            AddOutPin(new StringPin());
            AddOutPin(new ImporterPipelinePin<StatusListener>());
        }

        public override void Run(RunArgs args){
            // The report is kept before delegating because GetEndArgs is called later and has no
            // access to the run arguments.
            report                                  = args.report;
            base.Run(args);
        }

        public override PipelineRunner.EndArgs GetEndArgs()
        {
            var file =              (GameObject)outPins[0].data;
            // Throws if the string output is not a FileType member name.
            var fileType = (Importer.FileType)System.Enum.Parse(typeof(Importer.FileType), outPins[1].data.ToString());
            var statusListener =    (StatusListener)outPins[2].data;
            return new PipelineImportFile.PipelineImportEndArgs(true, file, fileType, statusListener, report);
        }
    }
}
