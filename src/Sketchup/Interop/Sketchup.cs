/*
 * Wraps native SketchUp C API handles in value-type structs, each holding one pointer-sized
 * handle, and forwards every query to the static API class. Single-value getters go through
 * API.GetMember, and list getters go through API.GetArray, which pairs a count function with a
 * fill function. Status codes are checked with API.AssertOk, or with AssertOkOrNoData where an
 * empty result is allowed. Casts between handle kinds (face to entity or drawing element, group to
 * component instance) are operators that call the native conversion functions. Image reps, string
 * refs and UV helpers are native objects created or returned here that must later be released.
 */
using System;
using System.Runtime.InteropServices;

namespace Sketchup.Interop
{
    public struct FaceRef
    {
        /// <summary>
        /// The handle is the struct's only field, so a FaceRef is passed to the native functions as
        /// the handle itself, and a default instance holds zero.
        /// </summary>
        private UIntPtr ptr;

        public static implicit operator EntityRef (FaceRef faceRef)
        {
            return API.SUFaceToEntity(faceRef);
        }

        /// <summary>
        /// This cast is explicit because not every entity is a face; the native call performs the
        /// check.
        /// </summary>
        public static explicit operator FaceRef (EntityRef entityRef)
        {
            return API.SUFaceFromEntity(entityRef);
        }

        public static implicit operator DrawingElementRef (FaceRef faceRef)
        {
            return API.SUFaceToDrawingElement(faceRef);
        }

        public SUResult GetFrontMaterial(out MaterialRef materialRef)
        {
            return API.SUFaceGetFrontMaterial(this, out materialRef);
        }

        public SUResult GetBackMaterial(out MaterialRef materialRef)
        {
            return API.SUFaceGetBackMaterial(this, out materialRef);
        }

        public int GetNumVertices()
        {
            int vertexCount;
            // GetInt calls the native count function with an out int, and AssertOk checks its
            // status before the count is returned.
            API.AssertOk(API.GetInt(this, API.SUFaceGetNumVertices, out vertexCount));
            return vertexCount;
        }

        public VertexRef[] GetVertices()
        {
            // Queries the vertex count first and then fills an array of that length.
            return API.GetArray<VertexRef, FaceRef>(this, API.SUFaceGetNumVertices, API.SUFaceGetVertices);
        }

        public VertexRef[] GetVertices(int count)
        {
            // Skips the count query and uses a count the caller already has, such as one from
            // GetNumVertices.
            return API.GetArray<VertexRef, FaceRef>(this, (long)count, API.SUFaceGetVertices);
        }

        public SUVector3D GetNormal()
        {
            return API.GetMember<FaceRef, SUVector3D>(this, API.SUFaceGetNormal);
        }

        public MaterialRef FrontMaterial
        {
            get
            {
                MaterialRef material;
                // A no-data result is accepted as well as success, so a face without a front
                // material does not fail; the returned ref is whatever the native call wrote to
                // the out parameter.
                API.AssertOkOrNoData(GetFrontMaterial(out material));
                return material;
            }
        }

        public MaterialRef BackMaterial
        {
            get
            {
                MaterialRef material;
                API.AssertOkOrNoData(GetBackMaterial(out material));
                return material;
            }
        }

        /// <summary>
        /// The returned helper is a native object; release it with UVHelperRef.Release or Dispose.
        /// </summary>
        public UVHelperRef GetUVHelper(bool front, bool back, TextureWriterRef textureWriter)
        {
            UVHelperRef uvHelper;
            API.AssertOk(API.SUFaceGetUVHelper(this, front, back, textureWriter, out uvHelper));
            return uvHelper;
        }
    }

    public struct VertexRef
    {
        private UIntPtr ptr;

        public SUPoint3D GetPosition()
        {
             return API.GetMember<VertexRef, SUPoint3D>(this, API.SUVertexGetPosition);
        }
    }

    public struct EntitiesRef
    {
       private UIntPtr ptr;
        public ComponentInstanceRef[] GetInstances()
        {
            return API.GetArray<ComponentInstanceRef, EntitiesRef>(this, API.SUEntitiesGetNumInstances, API.SUEntitiesGetInstances);
        }

        public GroupRef[] GetGroups()
        {
            return API.GetArray<GroupRef, EntitiesRef>(this, API.SUEntitiesGetNumGroups, API.SUEntitiesGetGroups);
        }

        public FaceRef[] GetFaces()
        {
            return API.GetArray<FaceRef, EntitiesRef>(this, API.SUEntitiesGetNumFaces, API.SUEntitiesGetFaces);
        }

        public ImageRef[] GetImages()
        {
            return API.GetArray<ImageRef, EntitiesRef>(this, API.SUEntitiesGetNumImages, API.SUEntitiesGetImages);
        }
    }

    public struct MeshHelperRef
    {
        private UIntPtr ptr;

        public bool IsValid()
        {
            // A zero handle means the ref was never set, as with a default instance.
            return ptr != UIntPtr.Zero;
        }

        public SUPoint3D[] GetFrontSTQCoords()
        {
            // Sized by the mesh vertex count, the same count used by GetNormals and GetVertices.
            return API.GetArray<SUPoint3D, MeshHelperRef>(this, API.SUMeshHelperGetNumVertices, API.SUMeshHelperGetFrontSTQCoords);
        }

        public SUPoint3D[] GetBackSTQCoords()
        {
            return API.GetArray<SUPoint3D, MeshHelperRef>(this, API.SUMeshHelperGetNumVertices, API.SUMeshHelperGetBackSTQCoords);
        }

        public SUVector3D[] GetNormals()
        {
            return API.GetArray<SUVector3D, MeshHelperRef>(this, API.SUMeshHelperGetNumVertices, API.SUMeshHelperGetNormals);
        }

        public SUPoint3D[] GetVertices()
        {
            return API.GetArray<SUPoint3D, MeshHelperRef>(this, API.SUMeshHelperGetNumVertices, API.SUMeshHelperGetVertices);
        }

        public int [] GetVertexIndices()
        {
            // The native call reports triangles, but the index list holds three vertex indices for
            // each triangle.
            UIntPtr size;
            API.AssertOk(API.SUMeshHelperGetNumTriangles(this, out size));
            // The checked widening keeps an oversized count from wrapping; for example, 4
            // triangles give a 12-entry buffer.
            UIntPtr [] indices = new UIntPtr[checked((long)(ulong)size * 3L)];
            // This GetArray overload fills a caller-sized buffer and returns the status, which
            // AssertOk then checks.
            API.AssertOk(API.GetArray<MeshHelperRef, UIntPtr>(this, indices, API.SUMeshHelperGetVertexIndices));
            // Each UIntPtr index is narrowed to int with checked casts, so an index above
            // int.MaxValue raises OverflowException instead of wrapping.
            return Array.ConvertAll(indices, i => checked((int)(uint)i));
        }
    }

    public struct ComponentDefinitionRef
    {
       public UIntPtr ptr;

        /// <summary>
        /// A default instance with a zero handle, so IsValid returns false for it.
        /// </summary>
        public readonly static ComponentDefinitionRef invalid = new ComponentDefinitionRef();

        public bool IsValid()
        {
            return ptr != UIntPtr.Zero;
        }

        public bool IsInternal()
        {
            return API.GetMember<ComponentDefinitionRef, bool>(this, API.SUComponentDefinitionIsInternal);
        }
    }

    public struct ComponentInstanceRef 
    {
       private UIntPtr ptr;

        public readonly static ComponentInstanceRef invalid = new ComponentInstanceRef ();

        public bool IsValid()
        {
            return ptr != UIntPtr.Zero;
        }

        public ComponentDefinitionRef GetDefinition()
        {
            return API.GetMember<ComponentInstanceRef, ComponentDefinitionRef>(this, API.SUComponentInstanceGetDefinition);
        }

        public static implicit operator DrawingElementRef(ComponentInstanceRef componentInstance)
        {
            return API.SUComponentInstanceToDrawingElement(componentInstance);
        }
    }

    public struct GroupRef
    {
       private UIntPtr ptr;

        public readonly static GroupRef invalid = new GroupRef();

        public bool IsValid()
        {
            return ptr != UIntPtr.Zero;
        }

        public ComponentDefinitionRef GetDefinition()
        {
            return API.GetMember<GroupRef, ComponentDefinitionRef>(this, API.SUGroupGetDefinition);
        }

        /// <summary>
        /// Converts a group to its component instance form through the native cast.
        /// </summary>
        public static implicit operator ComponentInstanceRef (GroupRef groupRef)
        {
            return API.SUGroupToComponentInstance(groupRef);
        }
    }

    public struct TextureRef
    {
       private UIntPtr ptr;

        public ImageRepRef GetImageRep()
        {
            // The rep has to be created before the texture can fill it, and it is returned here
            // without being released.
            ImageRepRef imageRep = new ImageRepRef();
            API.AssertOk(API.SUImageRepCreate (ref imageRep));
            API.AssertOk(API.SUTextureGetImageRep(this, ref imageRep));
            return imageRep;
        }

        public ImageRepRef GetColorizedImageRep()
        {
            ImageRepRef imageRep = new ImageRepRef();
            API.AssertOk(API.SUImageRepCreate(ref imageRep));
            API.AssertOk(API.SUTextureGetColorizedImageRep(this, ref imageRep));
            return imageRep;
        }

        public Tuple<int, int, double, double> GetDimensions()
        {
            UIntPtr width;
            UIntPtr height;
            double s;
            double t;
            API.AssertOk(API.SUTextureGetDimensions(this, out width, out height, out s, out t));
            // Width and height pass through checked casts, so values beyond int range throw
            // OverflowException; s and t are returned unchanged.
            return Tuple.Create(checked((int)(uint) width), checked((int)(uint) height), s, t);
        }

        public SUResult GetFileName(ref StringRef stringRef)
        {
            return API.SUTextureGetFileName(this, ref stringRef);
        }

        public string GetFileName()
        {
            // Creates a native string, has the texture fill it, copies it into a .NET string with
            // the implicit conversion, and then releases the native string.
            StringRef stringRef = new StringRef();
            API.AssertOk(stringRef.Create());
            API.AssertOk(GetFileName(ref stringRef));
            string fileName = stringRef;
            API.AssertOk(stringRef.Release());
            return fileName;
        }
    }

    public struct ImageRepRef 
    {
       private UIntPtr ptr;

        public bool IsValid()
        {
            return ptr != UIntPtr.Zero;
        }

        public SUResult GetImageDimensions(out int width, out int height)
        {
            UIntPtr w;
            UIntPtr h;
            // The out values are converted even when the call fails, and the status is returned
            // for the caller to check.
            SUResult rslt = API.SUImageRepGetPixelDimensions(this, out w, out h);
            width = checked((int)(uint)w);
            height = checked((int)(uint)h);
            return rslt;
        }

        public SUResult GetDataSize(out long size, out int bitsPerPixel)
        {
            UIntPtr s;
            UIntPtr pp;
            // Size and bits per pixel come back as UIntPtr and are widened with checked casts.
            SUResult rslt = API.SUImageRepGetDataSize(this, out s, out pp);
            size = checked((long)(ulong)s);
            bitsPerPixel = checked((int)(uint)pp);
            return rslt;
        }

        public (int width, int height) GetImageDimensions()
        {
            int width;
            int height;
            API.AssertOk(GetImageDimensions(out width, out height));
            return (width, height);
        }
        
        public SUColor[] GetDataAsColors()
        {
            int width;
            int height;
            // One SUColor for each pixel: a 64 by 32 image gives a 2048-element array.
            API.AssertOk(GetImageDimensions(out width, out height));
            SUColor[] data = new SUColor[width * height];
            // Pinning keeps the garbage collector from moving the array while the native call
            // writes through its raw address; the handle is freed once the copy is done.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            API.AssertOk(API.SUImageRepGetDataAsColors(this, handle.AddrOfPinnedObject()));
            handle.Free();
            return data;
        }

        public T[] GetDataAsColors<T>()
        where T : struct
        {
            // Each pixel is written as four bytes, so T must be exactly that size, for example
            // uint or another four-byte struct, or the buffer layout would not match.
            if (Marshal.SizeOf<T>() != 4)
                throw new SUException("Color type should be 4 bytes");
            int width;
            int height;
            API.AssertOk(GetImageDimensions(out width, out height));
            T[] data = new T[width * height];
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            API.AssertOk(API.SUImageRepGetDataAsColors(this, handle.AddrOfPinnedObject()));
            handle.Free();
            return data;
        }
    }

    public struct MaterialRef
    {
       private UIntPtr ptr;

        /// <summary>
        /// A default instance with a zero handle; IsValid returns false for it.
        /// </summary>
        public readonly static MaterialRef invalid = new MaterialRef ();

        public bool IsValid()
        {
            return ptr != UIntPtr.Zero;
        }

        public SUResult GetName(ref StringRef nameRef)
        {
            return API.SUMaterialGetName(this, ref nameRef);
        }

        public SUMaterialType GetType()
        {
            return API.GetMember<MaterialRef, SUMaterialType>(this, API.SUMaterialGetType);
        }

        public SUMaterialColorizeType GetColorizeType()
        {
            return API.GetMember<MaterialRef, SUMaterialColorizeType>(this, API.SUMaterialGetColorizeType);
        }

        public SUColor GetColor()
        {
            return API.GetMember<MaterialRef, SUColor>(this, API.SUMaterialGetColor);
        }

        public TextureRef GetTexture()
        {
            return API.GetMember<MaterialRef, TextureRef>(this, API.SUMaterialGetTexture);
        }

        public bool IsDrawnTransparent()
        {
            return API.GetMember<MaterialRef, bool>(this, API.SUMaterialIsDrawnTransparent);
        }

        /// <summary>
        /// Equals and GetHashCode keep the default value-type behaviour over the single ptr field,
        /// which agrees with the handle comparison in == and !=.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        /// <summary>
        /// Two refs are equal when they hold the same native handle, so separately obtained refs to
        /// one material compare equal.
        /// </summary>
        public static bool operator == (MaterialRef a, MaterialRef b)
        {
            return a.ptr == b.ptr;
        }

        public static bool operator != (MaterialRef a, MaterialRef b)
        {
            return a.ptr != b.ptr;
        }
    }

    /// <summary>
    /// Implements IDisposable so a helper from FaceRef.GetUVHelper can be released by a using
    /// block.
    /// </summary>
    public struct UVHelperRef : IDisposable
    {
        public readonly static UVHelperRef invalid = new UVHelperRef();
        private UIntPtr ptr;
        public SUUVQ GetFrontUVQ(SUPoint3D point)
        {
            SUUVQ uvq;
            API.AssertOk(API.SUUVHelperGetFrontUVQ(this, ref point, out uvq));
            return uvq;
        }

        public SUUVQ GetBackUVQ(SUPoint3D point)
        {
            SUUVQ uvq;
            API.AssertOk(API.SUUVHelperGetBackUVQ(this, ref point, out uvq));
            return uvq;
        }

        public void Release()
        {
            // this is passed by reference so the native release can write back to the handle.
            API.AssertOk(API.SUUVHelperRelease(ref this));
        }

        public void Dispose()
        {
            Release();
        }
    }

    public struct TextureWriterRef
    {
       /// <summary>
       /// Has no members besides this default instance; it only serves as the texture writer
       /// argument to FaceRef.GetUVHelper.
       /// </summary>
       public readonly static TextureWriterRef invalid = new TextureWriterRef();
       private UIntPtr ptr;
    }

    public struct ImageRef 
    {
       private UIntPtr ptr;

        public static implicit operator DrawingElementRef (ImageRef image)
        {
            return API.SUImageToDrawingElement(image);
        }

        public ImageRepRef GetImageRep()
        {
            // As with TextureRef.GetImageRep, the rep is created first, filled by the image, and
            // returned unreleased.
            ImageRepRef imageRep = new ImageRepRef();
            API.AssertOk(API.SUImageRepCreate (ref imageRep));
            API.AssertOk(API.SUImageGetImageRep(this, ref imageRep));
            return imageRep;
        }

        public SUTransformation GetTransformation()
        {
            SUTransformation transformation;
            API.AssertOk(API.SUImageGetTransform(this, out transformation));
            return transformation;
        }

        /// <summary>
        /// The dimensions are doubles straight from the native call, unlike the pixel sizes on
        /// ImageRepRef.
        /// </summary>
        public (double width, double height) GetDimensions()
        {
            double width;
            double height;
            API.AssertOk(API.SUImageGetDimensions(this, out width, out height));
            return (width, height);
        }

        public string GetFileName()
        {
            // Same create, fill, copy and release sequence as TextureRef.GetFileName.
            StringRef stringRef = new StringRef();
            API.AssertOk(stringRef.Create());
            API.AssertOk(API.SUImageGetFileName(this, ref stringRef));
            string fileName = stringRef;
            API.AssertOk(stringRef.Release());
            return fileName;
        }
    }

    /// <summary>
    /// Used for errors raised in the wrapper itself, such as a wrong color element size in
    /// GetDataAsColors.
    /// </summary>
    public class SUException : Exception
    {
        public SUException(string msg) : base (msg)
        {
        }
    }

    /// <summary>
    /// Carries the failing SUResult in a public field, so a handler can inspect the native status;
    /// the message defaults to empty.
    /// </summary>
    public class SUResultException : SUException
    {
        public SUResult result;

        public SUResultException(SUResult rslt, string msg = "") : base(msg)
        {
            result = rslt;
        }
    }
}
