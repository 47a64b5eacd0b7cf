/*
 * Builds a graph that uploads an object already in the scene instead of importing a file. Starting
 * at PrepareContentNode, the object runs through the conditional combine and bounds nodes,
 * thumbnails, transform and glTF conversion, then content creation and file upload. The node
 * sequence matches the tail of the direct import graph, but there is no document posting, and the
 * end node receives the object from UploadFilesNode on pin 0. All wiring happens in the
 * constructor.
 */
namespace Wild.Pipeline {
    public class PipelineUploadContent : Pipeline {
        public override string friendlyName {
            get {
                return "Upload Content";
            }
        }

        public PipelineUploadContent() {
            startNode = new PipelineUploadStartNode();
            endNode = new PipelineUploadEndNode();

            var prepareImportNode = new PrepareContentNode();
            var conditionalCombineMeshNode = new ConditionalCombineMeshNode();
            var conditionalCreateBoundsNode = new ConditionalCreateBoundsNode();
            var transformModel2Node = new TransformModel2Node();
            var createThumbailNode = new CreateThumbnail2Node();
            var convertToGLTFNode = new ConvertToGLTF2Node();
            var createContentNode = new CreateContent2Node();
            var uploadDataNode = new UploadDataNode();
            var uploadFilesNode = new UploadFilesNode();

            // The start node supplies the object, prop type string and import flags to
            // PrepareContentNode. Later it also supplies the viewer to the thumbnail and transform
            // nodes and the parent id to CreateContent2Node.
            startNode.ConnectTo(prepareImportNode, (int)PipelineUploadStartNode.InOutPins.IMPORT_OBJECT, (int)PrepareContentNode.InPins.IMPORT_OBJECT);
            startNode.ConnectTo(prepareImportNode, (int)PipelineUploadStartNode.InOutPins.PROPTYPE_STRING, (int)PrepareContentNode.InPins.PROPTYPE_STRING);
            startNode.ConnectTo(prepareImportNode, (int)PipelineUploadStartNode.InOutPins.IMPORTASSETS_FLAGS,
                                                  (int)PrepareContentNode.InPins.IMPORTASSETS_FLAGS);

            prepareImportNode.ConnectTo(conditionalCombineMeshNode, (int)PrepareContentNode.OutPins.IMPORT_OBJECT,
                                                                  (int)CombineMeshNode.InPins.IMPORT_OBJECT)
                            .ConnectTo(conditionalCreateBoundsNode, (int)CombineMeshNode.OutPins.IMPORT_OBJECT,
                                                                    (int)CreateBoundsNode.InPins.IMPORT_OBJECT)
                            .ConnectTo(createThumbailNode, (int)CreateBoundsNode.OutPins.IMPORT_OBJECT,
                                                           (int)CreateThumbnail2Node.InPins.IMPORT_OBJECT);
            // PrepareContentNode's REOPTIMIZE_BOOL output index is what wires the enable inputs of
            // the conditional nodes.
            prepareImportNode.ConnectTo(conditionalCombineMeshNode, (int)PrepareContentNode.OutPins.REOPTIMIZE_BOOL,
                                                                   (int)ConditionalCombineMeshNode.InPins.ENABLE_BOOL)
                            .ConnectTo(conditionalCreateBoundsNode, (int)PrepareContentNode.OutPins.REOPTIMIZE_BOOL,
                                                                    (int)ConditionalCreateBoundsNode.InPins.ENABLE_BOOL);

            startNode.ConnectTo(createThumbailNode, (int)PipelineUploadStartNode.InOutPins.MODELVIEWER, (int)CreateThumbnail2Node.InPins.MODELVIEWER);
            createThumbailNode.ConnectTo(transformModel2Node, 0,
                                                             (int)TransformModel2Node.InPins.IMPORT_OBJECT);

            startNode.ConnectTo(transformModel2Node, (int)PipelineUploadStartNode.InOutPins.MODELVIEWER,
                                                   (int)TransformModel2Node.InPins.MODELVIEWER);

            transformModel2Node.ConnectTo(convertToGLTFNode, (int)TransformModel2Node.OutPins.IMPORT_OBJECT,
                                                            (int)ConvertToGLTF2Node.InPins.IMPORT_OBJECT);

            // The glTF output fans out to CreateContent2Node and UploadDataNode. UploadFilesNode
            // takes the object, import tag and end import id from the content node, and the data
            // node's output on DUMMY_WAIT.
            convertToGLTFNode.ConnectTo(createContentNode, (int)ConvertToGLTF2Node.OutPins.IMPORT_OBJECT,
                                                          (int)CreateContent2Node.InPins.IMPORT_OBJECT);
            convertToGLTFNode.ConnectTo(uploadDataNode, (int)ConvertToGLTF2Node.OutPins.IMPORT_OBJECT, (int)UploadDataNode.InOutPins.IMPORT_OBJECT);

            startNode.ConnectTo(createContentNode, (int)PipelineUploadStartNode.InOutPins.PARENTID_STRING, (int)CreateContent2Node.InPins.PARENTID_STRING);
            createContentNode.ConnectTo(uploadFilesNode, (int)CreateContent2Node.OutPins.IMPORT_OBJECT, (int)UploadFilesNode.InPins.IMPORT_OBJECT);
            createContentNode.ConnectTo(uploadFilesNode, (int)CreateContent2Node.OutPins.IMPORTTAG_STRING, (int)UploadFilesNode.InPins.IMPORTTAG_STRING);
            createContentNode.ConnectTo(uploadFilesNode, (int)CreateContent2Node.OutPins.END_IMPORT_ID, (int)UploadFilesNode.InPins.END_IMPORT_ID);

            uploadDataNode.ConnectTo(uploadFilesNode, (int)UploadDataNode.InOutPins.IMPORT_OBJECT, (int)UploadFilesNode.InPins.DUMMY_WAIT);

            uploadFilesNode.ConnectTo(endNode, (int)UploadFilesNode.OutPins.IMPORT_OBJECT, 0);
        }
    }
}
