/*
 * Class wrappers over the SketchUp refs. Model owns the native model and releases it on Dispose.
 * Entities, ComponentDefinition, ComponentInstance and Group are obtained through Of, so each ref
 * maps to one wrapper. Their properties call the native API on every read, while MeshHelper caches
 * each array after its first read. MeshHelper and ImageRep each own a native object and release it
 * in Dispose.
 */
using System;
using Sketchup.Interop;

namespace Sketchup
{
    // Object wrappers over the raw refs of Sketchup.Interop, as Converter uses them. One wrapper per ref
    // (SketchupHack), so they serve as dictionary keys for the definitions and entities they stand for.

    public class Model : IDisposable
    {
        ModelRef model;

        /// <summary>
        /// Returns the result instead of asserting, so the caller can handle a file that fails to
        /// load.
        /// </summary>
        public SUResult CreateFromFile(string path)
        {
            return API.SUModelCreateFromFile(ref model, path);
        }

        public void MergeCoplanarFaces()
        {
            API.AssertOk(API.SUModelMergeCoplanarFaces(model));
        }

        public string Name
        {
            // StringRef.Get copies the name into a managed string and releases the native one.
            get { return StringRef.Get((ref StringRef s) => API.SUModelGetName(model, ref s)); }
        }

        public Entities Entities
        {
            get
            {
                // Each read asks the native model again, but Entities.Of returns the wrapper
                // already made for an equal ref.
                EntitiesRef entities = new EntitiesRef();
                API.AssertOk(API.SUModelGetEntities(model, ref entities));
                return Entities.Of(entities);
            }
        }

        public LayerRef DefaultLayer
        {
            get { return API.GetMember<ModelRef, LayerRef>(model, API.SUModelGetDefaultLayer); }
        }

        public LayerRef[] Layers
        {
            // GetArray reads the count first, then fills an array of that size.
            get { return API.GetArray<LayerRef, ModelRef>(model, API.SUModelGetNumLayers, API.SUModelGetLayers); }
        }

        public ComponentDefinition[] ComponentDefinitions
        {
            get
            {
                var refs = API.GetArray<ComponentDefinitionRef, ModelRef>(model, API.SUModelGetNumComponentDefinitions, API.SUModelGetComponentDefinitions);
                // Each ref is mapped through Of, so a definition reached here and elsewhere yields
                // the same object.
                return Array.ConvertAll(refs, ComponentDefinition.Of);
            }
        }

        public void Dispose()
        {
            // A model that was never loaded has a zero pointer and is not released.
            if (model.IsValid())
            {
                API.AssertOk(API.SUModelRelease(ref model));
            }
        }
    }

    public class Entities
    {
        readonly EntitiesRef entities;

        Entities(EntitiesRef entities)
        {
            this.entities = entities;
        }

        /// <summary>
        /// The constructor is private, so instances come only through this cache.
        /// </summary>
        internal static Entities Of(EntitiesRef entities)
        {
            return SketchupHack.Wrap(entities, e => new Entities(e));
        }

        public FaceRef[] Faces
        {
            // Face and image refs are returned raw, not wrapped.
            get { return entities.GetFaces(); }
        }

        public ImageRef[] Images
        {
            get { return entities.GetImages(); }
        }

        public ComponentInstance[] Instances
        {
            get { return Array.ConvertAll(entities.GetInstances(), ComponentInstance.Of); }
        }

        public Group[] Groups
        {
            get { return Array.ConvertAll(entities.GetGroups(), Group.Of); }
        }
    }

    public class ComponentDefinition
    {
        readonly ComponentDefinitionRef definition;

        ComponentDefinition(ComponentDefinitionRef definition)
        {
            this.definition = definition;
        }

        internal static ComponentDefinition Of(ComponentDefinitionRef definition)
        {
            return SketchupHack.Wrap(definition, d => new ComponentDefinition(d));
        }

        public string Name
        {
            get { return StringRef.Get((ref StringRef s) => API.SUComponentDefinitionGetName(definition, ref s)); }
        }

        public Entities Entities
        {
            get
            {
                EntitiesRef entities = new EntitiesRef();
                API.AssertOk(API.SUComponentDefinitionGetEntities(definition, ref entities));
                return Entities.Of(entities);
            }
        }

        public bool IsInternal
        {
            get { return definition.IsInternal(); }
        }

        // The native pointer: an id only while the model is open
        public UIntPtr TempID()
        {
            return definition.ptr;
        }
    }

    public class ComponentInstance
    {
        readonly ComponentInstanceRef instance;

        /// <summary>
        /// Protected so that Group can pass its own ref up as the base instance.
        /// </summary>
        protected ComponentInstance(ComponentInstanceRef instance)
        {
            this.instance = instance;
        }

        internal static ComponentInstance Of(ComponentInstanceRef instance)
        {
            return SketchupHack.Wrap(instance, i => new ComponentInstance(i));
        }

        public virtual ComponentDefinition Definition
        {
            get { return ComponentDefinition.Of(instance.GetDefinition()); }
        }

        public string Name
        {
            get { return StringRef.Get((ref StringRef s) => API.SUComponentInstanceGetName(instance, ref s)); }
        }

        public SUTransformation Transform
        {
            get { return API.GetMember<ComponentInstanceRef, SUTransformation>(instance, API.SUComponentInstanceGetTransform); }
        }

        public LayerRef Layer
        {
            // Layer, Hidden and Material all read through the instance viewed as a drawing
            // element.
            get { return ((DrawingElementRef)instance).GetLayer(); }
        }

        public bool Hidden
        {
            get { return ((DrawingElementRef)instance).GetHidden(); }
        }

        public MaterialRef Material
        {
            get { return ((DrawingElementRef)instance).GetMaterial(); }
        }
    }

    public class Group : ComponentInstance
    {
        readonly GroupRef group;

        Group(GroupRef group) : base(group)
        {
            // The GroupRef is kept besides the base instance so Definition can use the group's own
            // getter.
            this.group = group;
        }

        internal static Group Of(GroupRef group)
        {
            return SketchupHack.Wrap(group, g => new Group(g));
        }

        public override ComponentDefinition Definition
        {
            get { return ComponentDefinition.Of(group.GetDefinition()); }
        }
    }

    // A face triangulated: vertices with normals and texture coordinates (fetched once), and triangle indices
    public class MeshHelper : IDisposable
    {
        public readonly FaceRef face;
        MeshHelperRef helper;
        SUPoint3D[] vertices, frontSTQ, backSTQ;
        SUVector3D[] normals;
        int[] triangleIndices;

        public MeshHelper(FaceRef face)
        {
            this.face = face;
            // The face is triangulated once here, and Dispose releases the helper.
            API.AssertOk(API.SUMeshHelperCreate(ref helper, face));
        }

        public SUPoint3D[] Vertices
        {
            // Each array is read from the helper on first use and then kept, so repeated reads
            // cost one native call.
            get { return vertices ?? (vertices = helper.GetVertices()); }
        }

        public SUVector3D[] Normals
        {
            get { return normals ?? (normals = helper.GetNormals()); }
        }

        public SUPoint3D[] FrontSTQCoords
        {
            get { return frontSTQ ?? (frontSTQ = helper.GetFrontSTQCoords()); }
        }

        public SUPoint3D[] BackSTQCoords
        {
            get { return backSTQ ?? (backSTQ = helper.GetBackSTQCoords()); }
        }

        public int[] TriangleIndices
        {
            // Indices into Vertices, three per triangle.
            get { return triangleIndices ?? (triangleIndices = helper.GetVertexIndices()); }
        }

        public void Dispose()
        {
            // Arrays already read are managed and stay usable after the helper is released.
            if (helper.IsValid())
            {
                API.AssertOk(API.SUMeshHelperRelease(ref helper));
            }
        }
    }

    // Owns an image rep: releases it when disposed
    public class ImageRep : IDisposable
    {
        ImageRepRef imageRep;

        public ImageRep(ImageRepRef imageRep)
        {
            // Takes ownership: the rep passed in is released by Dispose.
            this.imageRep = imageRep;
        }

        public void Dispose()
        {
            if (imageRep.IsValid())
            {
                API.AssertOk(API.SUImageRepRelease(ref imageRep));
            }
        }
    }

    public class Material
    {
        readonly MaterialRef material;

        public Material(MaterialRef material)
        {
            this.material = material;
        }

        public string Name
        {
            get
            {
                var material = this.material;
                return StringRef.Get((ref StringRef s) => material.GetName(ref s));
            }
        }
    }
}
