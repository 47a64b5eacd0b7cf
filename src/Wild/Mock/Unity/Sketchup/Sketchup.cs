/*
 * Mock versions of the Sketchup.Unity components, turned into real Unity components in two steps.
 * Create adds the matching real component to a Unity GameObject. Construct later copies plain
 * values across and translates references to other mocks through refMap, which maps each mock to
 * its real counterpart, or through the mock registry for materials. Because Construct indexes
 * refMap directly, every mock it refers to needs an entry before Construct runs, or the lookup
 * throws KeyNotFoundException.
 */
using System.Collections.Generic;
using Jalvofen;
using Sketchup.Unity;
using UnityEngine;

namespace Wild.Mock.Unity.Sketchup
{
    public class SketchupModel : Component
    {
        
        public List<SketchupComponentDefinition> componentDefinitions;
        public List<SketchupComponentDefinition> groupDefinitions;
        public List<SketchupFaces> faces;
        public string[] layerNames;
        public SketchupLayerInfo[] layerInfo;
        public Assets.UnityGameObject sceneObject;
        public override global::UnityEngine.Component Create(global::UnityEngine.GameObject unityObj, Dictionary<Object,global::UnityEngine.Object> refMap)
        {
            return Create<global::Sketchup.Unity.SketchupModel>(unityObj, refMap);
        }

        public override void Construct(global::UnityEngine.Component component, IMockRegistry mockRegistry, Dictionary<Object,global::UnityEngine.Object> refMap)
        {
            var sketchupModel = (global::Sketchup.Unity.SketchupModel) component;
            // ConvertAll builds new lists of real definitions, and any listed mock with no refMap
            // entry makes the indexer throw KeyNotFoundException.
            sketchupModel.componentDefinitions = componentDefinitions.ConvertAll(
                (mockComponent) => (global::Sketchup.Unity.SketchupComponentDefinition) refMap[mockComponent]);
            sketchupModel.groupDefinitions = groupDefinitions.ConvertAll(
                (mockComponent) => (global::Sketchup.Unity.SketchupComponentDefinition) refMap[mockComponent]);
            sketchupModel.faces = faces.ConvertAll(
                (mockComponent) => (global::Sketchup.Unity.SketchupFaces) refMap[mockComponent]);
            // The bool test lets an unset scene object become null instead of being looked up in
            // refMap.
            sketchupModel.sceneObject = sceneObject ? (UnityEngine.GameObject) refMap[sceneObject] : null;
            // Arrays are assigned by reference, so the real model shares the same layer arrays as
            // the mock.
            sketchupModel.layerNames = layerNames;
            sketchupModel.layerInfo = layerInfo;
        }
    }

    public class SketchupFaces : Component
    {
        public SketchupFaces source;
        public Material defaultMaterial;

        public override global::UnityEngine.Component Create(global::UnityEngine.GameObject unityObj, Dictionary<Object,global::UnityEngine.Object> refMap)
        {
            return Create<global::Sketchup.Unity.SketchupFaces>(unityObj, refMap);
        }

        public override void Construct(global::UnityEngine.Component component, IMockRegistry mockRegistry, Dictionary<Object,global::UnityEngine.Object> refMap)
        {
            var sketchupFaces = (global::Sketchup.Unity.SketchupFaces) component;
            // An unset source becomes null; a set one must already have its real counterpart in
            // refMap.
            sketchupFaces.source = source ? (global::Sketchup.Unity.SketchupFaces) refMap[source] : null;
            sketchupFaces.defaultMaterial = mockRegistry[defaultMaterial];
        }
    }
    
    public class SketchupComponentDefinition : Component
    {
        public System.UIntPtr definitionId;
        public bool isGroup;
        
        public override global::UnityEngine.Component Create(global::UnityEngine.GameObject unityObj, Dictionary<Object,global::UnityEngine.Object> refMap)
        {
            return Create<global::Sketchup.Unity.SketchupComponentDefinition>(unityObj, refMap);
        }

        public override void Construct(global::UnityEngine.Component component, IMockRegistry mockRegistry, Dictionary<Object,global::UnityEngine.Object> refMap)
        {
            var sketchupDef = (global::Sketchup.Unity.SketchupComponentDefinition) component;
            sketchupDef.definitionId = definitionId;
            sketchupDef.isGroup = isGroup;
        }
    }
    
    public class SketchupComponentInstance : Component
    {
        public Material material;
        public SketchupComponentDefinition definition;
        public System.UIntPtr definitionId;
        public bool isGroup;
        
        public override global::UnityEngine.Component Create(global::UnityEngine.GameObject unityObj, Dictionary<Object,global::UnityEngine.Object> refMap)
        {
            return Create<global::Sketchup.Unity.SketchupComponentInstance>(unityObj, refMap);
        }

        public override void Construct(global::UnityEngine.Component component, IMockRegistry mockRegistry, Dictionary<Object,global::UnityEngine.Object> refMap)
        {
            var sketchupComponentInstance = (global::Sketchup.Unity.SketchupComponentInstance) component;
            sketchupComponentInstance.material = mockRegistry[material];
            // Casting to the mock Object applies its bool conversion, which is a null check, so an
            // unset definition yields null without touching refMap.
            sketchupComponentInstance.definition = (global::Sketchup.Unity.SketchupComponentDefinition) ((Object)definition ? refMap[definition] : null);
            // The definition id and group flag are copied by value next to the resolved definition
            // reference.
            sketchupComponentInstance.definitionId = definitionId;
            sketchupComponentInstance.isGroup = isGroup;
        }
    }
}
