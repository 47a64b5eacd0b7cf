/*
 * Builds the node graph for importing a file directly. The object passes from the start node
 * through a chain of import nodes to DirectGlueNode, then through content preparation, conditional
 * combine and bounds, thumbnails, transform and glTF conversion, content creation, data and file
 * upload, and document posting. The start node fans its pins out to the nodes that need the file
 * path, file type, parent id, import flags and model viewer. The end node gets the import root
 * from the glue node, the asset status from the import node and the final object from
 * PostDocumentsNode. All wiring happens in the constructor; nothing here runs the nodes.
 */
namespace Wild.Pipeline {
    public class PipelineImportDirect : Pipeline {

        public override string friendlyName {
            get {
                return "Direct Import Pipeline";
            }
        }

        public PipelineImportDirect() {
            //creating start end end nodes
            startNode = new PipelineImportDirectStartNode();
            endNode = new PipelineImportDirectEndNode();

            //creating nodes added to the pipe
            var pipeNode = new IrisPipeNode();
            var importNode = new ModelImportNode();
            var bakeNode = new BakeSkinnedMeshesNode();
            var combineNode = new CombineMeshNode();
            var convertMat = new ConvertMaterialsNode();
            var zeroNode = new CenterOriginNode();
            var boundsNode = new CreateBoundsNode();
            var verifyNode = new VerifyImportNode();
            var waitNode = new WaitForTexturesNode();
            var glueNode = new DirectGlueNode();
            var prepNode = new PrepareContentNode();
            var conCombineNode = new ConditionalCombineMeshNode();
            var conBoundsNode = new ConditionalCreateBoundsNode();
            var transformNode3 = new TransformModel2Node();
            var thumbNode3 = new CreateThumbnail2Node();
            var convGltfNode = new ConvertToGLTF2Node();
            var updateNode = new CreateContent2Node();
            var uploadDataNode = new UploadDataNode();
            var uploadFilesNode = new UploadFilesNode();
            var documents = new PostDocumentsNode();

            //add nodes to pipe
            //------------------------- NODES CONNECTIONS -------------------------
            startNode
               .ConnectTo(pipeNode, 0, 0)
               .ConnectTo(importNode, 0, 0)
               .ConnectTo(bakeNode, 0, 0)
               .ConnectTo(combineNode, 0, 0)
               .ConnectTo(convertMat, 0, 0)
               .ConnectTo(boundsNode, 0, 0)
               .ConnectTo(zeroNode, 0, 0)
               .ConnectTo(verifyNode, 0, 0)
               .ConnectTo(glueNode, 0, 0);

            // Besides the object chain, the start node feeds the glue node's import type, file
            // type, file path and viewer pins. The file type string also goes to pin 1 of the
            // CenterOriginNode.
            startNode.ConnectTo(glueNode, (int)PipelineImportDirectStartNode.InOutPins.IMPORTTYPE, (int)DirectGlueNode.InPins.IMPORTTYPE);
            startNode.ConnectTo(glueNode, (int)PipelineImportDirectStartNode.InOutPins.FILETYPE_STRING, (int)DirectGlueNode.InPins.FILETYPE_STRING);
            startNode.ConnectTo(glueNode, (int)PipelineImportDirectStartNode.InOutPins.FILEPATH_STRING, (int)DirectGlueNode.InPins.FILEPATH_STRING);
            startNode.ConnectTo(glueNode, (int)PipelineImportDirectStartNode.InOutPins.MODELVIEWER, (int)DirectGlueNode.InPins.MODELVIEWER);
            startNode.ConnectTo(zeroNode, (int)PipelineImportDirectStartNode.InOutPins.FILETYPE_STRING, 1);
            startNode.ConnectTo(updateNode, (int)PipelineImportDirectStartNode.InOutPins.PARENTID_STRING, (int)CreateContent2Node.InPins.PARENTID_STRING);
            startNode.ConnectTo(prepNode, (int)PipelineImportDirectStartNode.InOutPins.IMPORTASSETS_FLAGS, (int)PrepareContentNode.InPins.IMPORTASSETS_FLAGS);
            startNode.ConnectTo(thumbNode3, (int)PipelineImportDirectStartNode.InOutPins.MODELVIEWER, (int)CreateThumbnail2Node.InPins.MODELVIEWER);

            // Out pin 1 of the import node feeds both the texture wait node and the end node's
            // ASSET_STATUS. The wait node's output reaches the glue node's ASSET_STATUS input.
            importNode.ConnectTo(waitNode, 1, 0);
            importNode.ConnectTo(endNode, 1, (int)PipelineImportDirectEndNode.InOutPins.ASSET_STATUS);

            waitNode.ConnectTo(glueNode, 0, (int)DirectGlueNode.InPins.ASSET_STATUS);

            int thumbnailsOnly = 0;
            bool do2D = false;

            // The glue node's object goes both to PrepareContentNode and to the end node as
            // IMPORT_ROOT, alongside the PROPTYPE string for PrepareContentNode.
            glueNode.ConnectTo(prepNode, (int)DirectGlueNode.OutPins.IMPORT_OBJECT, (int)PrepareContentNode.InPins.IMPORT_OBJECT);
            glueNode.ConnectTo(endNode, (int)DirectGlueNode.OutPins.IMPORT_OBJECT, (int)PipelineImportDirectEndNode.InOutPins.IMPORT_ROOT);
            glueNode.ConnectTo(prepNode, (int)DirectGlueNode.OutPins.PROPTYPE_STRING, (int)PrepareContentNode.InPins.PROPTYPE_STRING);

            // The prepared object runs through the conditional combine and bounds nodes into the
            // thumbnail node. The conditional nodes take REOPTIMIZE_BOOL as their enable input.
            prepNode.ConnectTo(conCombineNode, (int)PrepareContentNode.OutPins.IMPORT_OBJECT, (int)CombineMeshNode.InPins.IMPORT_OBJECT)
               .ConnectTo(conBoundsNode, (int)CombineMeshNode.OutPins.IMPORT_OBJECT, (int)CreateBoundsNode.InPins.IMPORT_OBJECT)
               .ConnectTo(thumbNode3, (int)CreateBoundsNode.OutPins.IMPORT_OBJECT, (int)CreateThumbnail2Node.InPins.IMPORT_OBJECT);

            prepNode.ConnectTo(conCombineNode, (int)PrepareContentNode.OutPins.REOPTIMIZE_BOOL, (int)ConditionalCombineMeshNode.InPins.ENABLE_BOOL);
            prepNode.ConnectTo(conBoundsNode, (int)PrepareContentNode.OutPins.REOPTIMIZE_BOOL, (int)ConditionalCreateBoundsNode.InPins.ENABLE_BOOL);

            // With a nonzero thumbnailsOnly, the thumbnail output goes straight to the end node
            // and the constructor returns before any transform, conversion or upload nodes are
            // wired.
            if (thumbnailsOnly != 0) {
                thumbNode3.ConnectTo(endNode, 0, (int)PipelineImportDirectEndNode.InOutPins.IMPORT_OBJECT);
                return;
            }
            // The transform node takes the thumbnail node's out pin 0 and the viewer from the
            // start node.
            thumbNode3.ConnectTo(transformNode3, 0, (int)TransformModel2Node.InPins.IMPORT_OBJECT);
            startNode.ConnectTo(transformNode3, (int)PipelineImportDirectStartNode.InOutPins.MODELVIEWER,
                                              (int)TransformModel2Node.InPins.MODELVIEWER);
            transformNode3.ConnectTo(convGltfNode, (int)TransformModel2Node.OutPins.IMPORT_OBJECT, (int)ConvertToGLTF2Node.InPins.IMPORT_OBJECT);
            // With do2D true, the graph ends right after glTF conversion, with no content creation
            // or uploads.
            if (do2D) {
                convGltfNode.ConnectTo(endNode, (int)ConvertToGLTF2Node.OutPins.IMPORT_OBJECT, (int)PipelineImportDirectEndNode.InOutPins.IMPORT_OBJECT);
            } else {
                // The glTF output goes both to CreateContent2Node and to UploadDataNode.
                // UploadFilesNode takes the object, import tag and end import id from the content
                // node, and the data node's output on DUMMY_WAIT. It then hands the object to
                // PostDocumentsNode and on to the end node.
                convGltfNode.ConnectTo(updateNode, (int)ConvertToGLTF2Node.OutPins.IMPORT_OBJECT, (int)CreateContent2Node.InPins.IMPORT_OBJECT);
                convGltfNode.ConnectTo(uploadDataNode, (int)ConvertToGLTF2Node.OutPins.IMPORT_OBJECT, (int)UploadDataNode.InOutPins.IMPORT_OBJECT)
                   .ConnectTo(uploadFilesNode, (int)UploadDataNode.InOutPins.IMPORT_OBJECT, (int)UploadFilesNode.InPins.DUMMY_WAIT);
                updateNode.ConnectTo(uploadFilesNode, (int)CreateContent2Node.OutPins.IMPORT_OBJECT, (int)UploadFilesNode.InPins.IMPORT_OBJECT);
                updateNode.ConnectTo(uploadFilesNode, (int)CreateContent2Node.OutPins.IMPORTTAG_STRING, (int)UploadFilesNode.InPins.IMPORTTAG_STRING);
                updateNode.ConnectTo(uploadFilesNode, (int)CreateContent2Node.OutPins.END_IMPORT_ID, (int)UploadFilesNode.InPins.END_IMPORT_ID);
                uploadFilesNode.ConnectTo(documents, (int)UploadFilesNode.OutPins.IMPORT_OBJECT, (int)PostDocumentsNode.InPins.IMPORT_OBJECT)
                    .ConnectTo(endNode, (int)PostDocumentsNode.OutPins.IMPORT_OBJECT, (int)PipelineImportDirectEndNode.InOutPins.IMPORT_OBJECT);
            }
        }
    }
}
