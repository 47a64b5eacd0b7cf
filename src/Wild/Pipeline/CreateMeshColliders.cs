/*
 * Adds MeshColliders to the mesh-rendered children of an imported model, GLTF or SKP object, then
 * forwards the object. Run parses the file type. When the type matches and renderers exist, Run
 * starts a coroutine and returns without finishing; in every other case it forwards the object and
 * finishes at once. The coroutine handles one renderer per step and yields a frame once the
 * configured time limit is exceeded. It reports progress per renderer and stops early if the node
 * becomes inactive or a step throws.
 */
using System;
using Wild.Native;
using UnityEngine;

namespace Wild.Pipeline
{
    public class CreateMeshColliders:ImporterPipelineNode
    {
        public override string friendlyName => "Create Mesh Colliders";
        public CreateMeshColliders()
        {
            AddInPin(new GameObjectPin());
            AddInPin(new StringPin());
            AddOutPin(new GameObjectPin());
        }
        private System.Collections.IEnumerator  _Run(RunArgs args,MeshRenderer[] renderers,GameObject obj)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Compared against ElapsedMilliseconds below, so this limit is in milliseconds of work
            // allowed per frame.
            float timeLimit = Importer.configCoroutineTimeLimit.Value;
             
            var rendererCount = 0;
            foreach(MeshRenderer renderer in renderers)
            {             
                // If the node stops being active mid-loop, the check at 111 also skips setting the
                // output and finishing.
                if (!active) break;
                try
                {
                    GameObject go = renderer.gameObject;
                    
                    // Renderers without a material, or without a filter holding a mesh, get no
                    // collider but are still counted toward progress.
                    if(renderer.sharedMaterial)
                    {
                        var meshFilter = renderer.gameObject.GetComponent<MeshFilter>();
                        if(meshFilter && meshFilter.sharedMesh)
                        {
                            var mesh = meshFilter.sharedMesh;              
                            // The filter's mesh is cleared while the collider is added so the new
                            // collider does not take it up on creation. The mesh is restored to
                            // the filter and given to the collider only after the cooking options
                            // are set.
                            meshFilter.sharedMesh = null;                         
                            MeshCollider meshCollider = go.AddComponent<MeshCollider>();
                            meshFilter.sharedMesh = mesh;
                            meshCollider.cookingOptions = MeshColliderCookingOptions.EnableMeshCleaning
                                                            | MeshColliderCookingOptions.WeldColocatedVertices;                            
                            meshCollider.sharedMesh = mesh;
                        }
                    }
                    
                    rendererCount++;
                    // Progress counts every renderer visited, not only those given colliders; for
                    // example, with 4 renderers the third one sets the segment to 3/4 = 0.75.
                    progress.SetSegment(progressSegment, (rendererCount) / (double)renderers.Length);
                }
                catch (Exception ex)
                {
                    // The first failing renderer ends the node with that exception, and the
                    // colliders already added stay in place.
                    Finish(new NodeResult(ex));
                    break;
                }
                if (stopwatch.ElapsedMilliseconds > timeLimit)
                {
                    yield return null;
                    stopwatch.Restart();
                }
            }
            if (active)
            {
                outPins[0].data = obj;
                Finish(new NodeResult(null));
            }
            yield break;
        }

        public override void Run(RunArgs args)
        {
            try{

                Begin();
                
                var file = (GameObject)inPins[0].data;
                // The file type arrives as the enum's name string; a string that names no member
                // throws and is reported through the catch at 140.
                var fileType =(Importer.FileType) System.Enum.Parse(typeof(Importer.FileType), inPins[1].data.ToString());
                if(fileType == Importer.FileType.MODEL || fileType == Importer.FileType.GLTF || fileType == Importer.FileType.SKP)
                {
                    var renderers = file.GetComponentsInChildren<MeshRenderer>();
                    
                    // An object with no MeshRenderers falls through to the plain pass-through
                    // below.
                    if(renderers.Length > 0){
                        args.coroutineRunner.StartCoroutine(_Run(args,renderers,file));
                        return;
                    }
                }
                outPins[0].data = file;
                Finish(new NodeResult(null));

            }catch(Exception ex){
                Finish(new NodeResult(ex));
            }
           
        }
    }
}
