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

            startNode.ConnectTo(prepareImportNode, (int)PipelineUploadStartNode.InOutPins.IMPORT_OBJECT, (int)PrepareContentNode.InPins.IMPORT_ROOT);
            startNode.ConnectTo(prepareImportNode, (int)PipelineUploadStartNode.InOutPins.PROPTYPE_STRING, (int)PrepareContentNode.InPins.PROPTYPE_STRING);
            startNode.ConnectTo(prepareImportNode, (int)PipelineUploadStartNode.InOutPins.IMPORTASSETS_FLAGS,
                                                  (int)PrepareContentNode.InPins.STORE_ASSET);

            prepareImportNode.ConnectTo(conditionalCombineMeshNode, (int)PrepareContentNode.OutPins.IMPORT_ROOT,
                                                                  (int)ConditionalCombineMeshNode.InPins.IMPORT_ROOT)
                            .ConnectTo(conditionalCreateBoundsNode, (int)ConditionalCombineMeshNode.OutPins.IMPORT_ROOT,
                                                                    (int)ConditionalCreateBoundsNode.InPins.IMPORT_OBJECT)
                            .ConnectTo(createThumbailNode, (int)ConditionalCreateBoundsNode.OutPins.IMPORT_OBJECT,
                                                           (int)CreateThumbnail2Node.InPins.IMPORT_OBJECT);
            prepareImportNode.ConnectTo(conditionalCombineMeshNode, (int)PrepareContentNode.OutPins.MODELVIEWER,
                                                                   (int)ConditionalCombineMeshNode.InPins.MODELVIEWER)
                            .ConnectTo(conditionalCreateBoundsNode, (int)PrepareContentNode.OutPins.MODELVIEWER,
                                                                    (int)ConditionalCreateBoundsNode.InPins.MODELVIEWER);

            startNode.ConnectTo(createThumbailNode, (int)PipelineUploadStartNode.InOutPins.MODELVIEWER, (int)CreateThumbnail2Node.InPins.MODELVIEWER);
            createThumbailNode.ConnectTo(transformModel2Node, 0,
                                                             (int)TransformModel2Node.InPins.IMPORT_OBJECT);

            startNode.ConnectTo(transformModel2Node, (int)PipelineUploadStartNode.InOutPins.MODELVIEWER,
                                                   (int)TransformModel2Node.InPins.MODELVIEWER);

            transformModel2Node.ConnectTo(convertToGLTFNode, (int)TransformModel2Node.OutPins.IMPORT_OBJECT,
                                                            (int)ConvertToGLTF2Node.InPins.IMPORT_OBJECT);

            convertToGLTFNode.ConnectTo(createContentNode, (int)ConvertToGLTF2Node.OutPins.IMPORT_OBJECT,
                                                          (int)CreateContentNode.InPins.IMPORT_OBJECT);
            convertToGLTFNode.ConnectTo(uploadDataNode, (int)ConvertToGLTF2Node.OutPins.IMPORT_OBJECT, (int)UploadDataNode.InOutPins.IMPORT_OBJECT);

            startNode.ConnectTo(createContentNode, (int)PipelineUploadStartNode.InOutPins.PARENTID_STRING, (int)CreateContentNode.InPins.PARENTID_STRING);
            createContentNode.ConnectTo(uploadFilesNode, (int)CreateContentNode.OutPins.IMPORT_OBJECT, (int)UploadFilesNode.InPins.IMPORT_OBJECT);
            createContentNode.ConnectTo(uploadFilesNode, (int)CreateContentNode.OutPins.SPACE_TO_UPDATE, (int)UploadFilesNode.InPins.SPACE_TO_UPDATE);
            createContentNode.ConnectTo(uploadFilesNode, (int)CreateContentNode.OutPins.PARENT_ID, (int)UploadFilesNode.InPins.PARENT_ID);

            uploadDataNode.ConnectTo(uploadFilesNode, (int)UploadDataNode.InOutPins.VIRTUALFILES, (int)UploadFilesNode.InPins.VIRTUALFILES);

            uploadFilesNode.ConnectTo(endNode, (int)UploadFilesNode.OutPins.IMPORT_OBJECT, 0);
        }
    }
}
