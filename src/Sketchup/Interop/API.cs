/*
 * Declares P/Invoke bindings to the native SketchUp C API library, plus helpers that turn its
 * result codes into exceptions and its count-then-fill array calls into managed arrays. Handles
 * such as ModelRef or FaceRef are passed by value to getters, by ref to create and release calls
 * that write into the caller's handle, and by out where the native side hands back a handle or
 * value. The static constructor calls SUInitialize before any member runs, so callers need no
 * setup step. The usual flow is to ask for a count through a GetNumberFunc-shaped import,
 * allocate, then pass the matching GetArrayFunc-shaped import to GetArray, which pins the buffer
 * and rejects short copies.
 */
using System;
using System.Runtime.InteropServices;

namespace Sketchup.Interop
{
	public static class API
	{
		/// <summary>
		/// Every import below names this constant, so the native library name lives in this one
		/// place; the runtime loader resolves it and adds the platform file extension.
		/// </summary>
		private const string dllName = "SketchUpAPI2";
		// https://forums.sketchup.com/t/getting-things-off-the-ground-with-the-c-api-any-pro-developers-would-that-do-me-a-solid-in-telling-me-how-xx-looks/59718/2
		// Apparently SketchUpApi.SUInitialize isn't a thing anymore. Why? You tell me, but meh - here's the equivalent.
		// https://help.sketchup.com/en/sketchup-api/our-goals
		// Moving forward, we ask that all API developers:

		// - Bind to the SDK via the Dynamic-Link Library(DLL) located in the installation directory
		// - Call SUInitialize() after importing functions before calling any other functions

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SUInitialize();


		/// <summary>
		/// The native side writes a new handle into the caller's struct, and that native string
		/// stays alive until SUStringRelease is given the same struct by ref.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUStringCreate(ref StringRef stringRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUStringRelease(ref StringRef stringRef);
		/// <summary>
		/// CharSet.Unicode marshals the .NET string as a pointer to UTF-16 characters, which
		/// matches what this function reads.
		/// </summary>
		[DllImport(dllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUStringCreateFromUTF16(ref StringRef stringRef, String str);
		/// <summary>
		/// The handle goes by value because only the contents of an existing string change, not the
		/// handle itself.
		/// </summary>
		[DllImport(dllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUStringSetFromUTF16(StringRef stringRef, String str);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUStringGetUTF16Length(StringRef stringRef, out UIntPtr length);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUStringGetUTF16(StringRef stringRef, UIntPtr arrayLength, IntPtr arrayPtr, out UIntPtr charsCopied);

		/// <summary>
		/// CharSet.Ansi marshals the path as a single-byte string in the system ANSI code page,
		/// unlike the UTF-16 string imports above.
		/// </summary>
		[DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUModelCreateFromFile(ref ModelRef modelRef, string path);
		/// <summary>
		/// Takes the handle by ref so the native release can write back into the caller's copy.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUModelRelease(ref ModelRef modelRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUModelGetEntities(ModelRef modelRef, ref EntitiesRef entities);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUModelGetName(ModelRef modelRef, ref StringRef nameRef);
		/// <summary>
		/// Each Num/Get pair here has the GetNumberFunc and GetArrayFunc shapes, so both can be
		/// handed as method groups to GetArray&lt;T, R&gt; to get a sized, filled array in one
		/// call.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelGetNumComponentDefinitions(ModelRef modelRef, out UIntPtr num);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelGetComponentDefinitions(ModelRef modelRef, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelGetNumGroupDefinitions(ModelRef modelRef, out UIntPtr num);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelGetGroupDefinitions(ModelRef modelRef, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);
		/// <summary>
		/// recurse is a plain bool marshalled with the default rules.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelOrientFacesConsistently(ModelRef modelRef, bool recurse);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelMergeCoplanarFaces(ModelRef modelRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelGetDefaultLayer(ModelRef modelRef, out LayerRef layer);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelGetNumLayers(ModelRef modelRef, out UIntPtr num);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUModelGetLayers(ModelRef modelRef, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);
		/// <summary>
		/// The visibility flag comes back through out, so AssertOk or GetMember can check the
		/// result code before the value is read.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SULayerGetVisibility(LayerRef layer, out bool visiblity);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SULayerGetName(LayerRef layer, ref StringRef stringRef);

		/// <summary>
		/// These conversion imports return the handle directly instead of an SUResult, so there is
		/// no code for AssertOk to check and the result is only as usable as the handle passed in.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern EntityRef SUDrawingElementToEntity(DrawingElementRef drawingElementRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern DrawingElementRef SUDrawingElementFromEntity(EntityRef entityRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUDrawingElementGetHidden(DrawingElementRef drawingElementRef, out bool hidden);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUDrawingElementGetLayer(DrawingElementRef drawingElementRef, out LayerRef layer);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUDrawingElementGetMaterial(DrawingElementRef drawingElementRef, out MaterialRef material);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern EntityRef SUComponentDefinitionToEntity(ComponentDefinitionRef componentDefinitionRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern DrawingElementRef SUComponentDefinitionToDrawingElement(ComponentDefinitionRef componentDefinitionRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern ComponentDefinitionRef SUComponentDefinitionFromEntity(EntityRef entityRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern ComponentDefinitionRef SUComponentDefinitionFromDrawingElement(DrawingElementRef entityRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUComponentDefinitionGetName(ComponentDefinitionRef componentDefinitionRef, ref StringRef stringRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUComponentDefinitionGetEntities(ComponentDefinitionRef componentDefinitionRef, ref EntitiesRef entitiesRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUComponentDefinitionIsInternal(ComponentDefinitionRef componentDefinitionRef, out bool isInternal);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern EntityRef SUComponentInstanceToEntity(ComponentInstanceRef componentInstanceRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern DrawingElementRef SUComponentInstanceToDrawingElement(ComponentInstanceRef componentInstanceRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern ComponentInstanceRef SUComponentInstanceFromDrawingElement(DrawingElementRef drawingElementRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern ComponentInstanceRef SUComponentInstanceFromEntity(EntityRef entityRef);
		/// <summary>
		/// The ref StringRef matches the GetMemberRefFunc shape, so GetMember can fill a string
		/// handle the caller prepared, for example one made with SUStringCreate.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUComponentInstanceGetName(ComponentInstanceRef componentInstanceRef, ref StringRef stringRef);
		/// <summary>
		/// SUTransformation is returned by out, so its managed layout must match the native struct
		/// byte for byte.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUComponentInstanceGetTransform(ComponentInstanceRef componentInstanceRef, out SUTransformation transform);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUComponentInstanceGetDefinition(ComponentInstanceRef componentInstanceRef, out ComponentDefinitionRef componentDefinitionRef);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern EntityRef SUGroupToEntity(GroupRef groupRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern DrawingElementRef SUGroupToDrawingElement(GroupRef groupRef);
		/// <summary>
		/// Turning a group into a component instance lets group handles reuse the instance
		/// functions such as GetName and GetTransform.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern ComponentInstanceRef SUGroupToComponentInstance(GroupRef groupRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUGroupGetDefinition(GroupRef groupRef, out ComponentDefinitionRef componentDefinitionRef);

		/// <summary>
		/// The four count and fill pairs for faces, instances, groups and images all fit
		/// GetNumberFunc&lt;EntitiesRef&gt; and GetArrayFunc&lt;EntitiesRef&gt;.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUEntitiesGetNumFaces(EntitiesRef entitiesRef, out UIntPtr numFaces);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUEntitiesGetFaces(EntitiesRef entitiesRef, UIntPtr len, IntPtr buffer, out UIntPtr copied);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUEntitiesGetNumInstances(EntitiesRef entitiesRef, out UIntPtr numInstances);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUEntitiesGetInstances(EntitiesRef entitiesRef, UIntPtr len, IntPtr buffer, out UIntPtr copied);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUEntitiesGetNumGroups(EntitiesRef entitiesRef, out UIntPtr numGroups);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUEntitiesGetGroups(EntitiesRef entitiesRef, UIntPtr len, IntPtr buffer, out UIntPtr copied);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUEntitiesGetNumImages(EntitiesRef entitiesRef, out UIntPtr numImages);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUEntitiesGetImages(EntitiesRef entitiesRef, UIntPtr len, IntPtr buffer, out UIntPtr copied);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern EntityRef SUFaceToEntity(FaceRef faceRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern DrawingElementRef SUFaceToDrawingElement(FaceRef faceRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern FaceRef SUFaceFromEntity(EntityRef entityRef);
		/// <summary>
		/// Public unlike the other count imports, but with the same shape, so it can still be
		/// passed to GetArray.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUFaceGetNumVertices(FaceRef faceRef, out UIntPtr numVertices);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUFaceGetVertices(FaceRef faceRef, UIntPtr arrayLen, IntPtr arrayPtr, out UIntPtr copied);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUFaceGetNormal(FaceRef faceRef, out SUVector3D normal);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUFaceGetFrontMaterial(FaceRef faceRef, out MaterialRef materialRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUFaceGetBackMaterial(FaceRef faceRef, out MaterialRef materialRef);
		/// <summary>
		/// The helper comes back through out, and SUUVHelperRelease later takes it by ref to free
		/// it.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUFaceGetUVHelper(FaceRef faceRef, bool front, bool back, TextureWriterRef textureWriter, out UVHelperRef uvHelper);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUVertexGetPosition(VertexRef vertexRef, out SUPoint3D position);

		/// <summary>
		/// Creates a helper bound to one face into the caller's handle; SUMeshHelperRelease on the
		/// same struct frees it.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUMeshHelperCreate(ref MeshHelperRef meshHelperRef, FaceRef faceRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUMeshHelperRelease(ref MeshHelperRef meshHelperRef);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUMeshHelperGetNumTriangles(MeshHelperRef meshHelperRef, out UIntPtr numTriangles);
		/// <summary>
		/// Index arrays have no count call of their own here, so a caller can size them itself and
		/// use the GetArray overload that takes an explicit count.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUMeshHelperGetVertexIndices(MeshHelperRef meshHelperRef, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUMeshHelperGetNumVertices(MeshHelperRef meshHelperRef, out UIntPtr numVertices);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUMeshHelperGetVertices(MeshHelperRef meshHelperRef, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);
		/// <summary>
		/// Front and back texture coordinates use the same fill shape as the vertex and normal
		/// calls around them.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUMeshHelperGetFrontSTQCoords(MeshHelperRef meshHelperRef, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUMeshHelperGetBackSTQCoords(MeshHelperRef meshHelperRef, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUMeshHelperGetNormals(MeshHelperRef meshHelperRef, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUMaterialGetName(MaterialRef materialRef, ref StringRef stringRef);
		/// <summary>
		/// SUMaterialType and SUMaterialColorizeType are enums read through out, so their
		/// underlying size must match the native enum.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUMaterialGetType(MaterialRef materialRef, out SUMaterialType materialType);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUMaterialGetColorizeType(MaterialRef materialRef, out SUMaterialColorizeType colorizeType);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUMaterialGetColor(MaterialRef materialRef, out SUColor color);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUMaterialGetTexture(MaterialRef materialRef, out TextureRef texture);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUMaterialIsDrawnTransparent(MaterialRef materialRef, out bool transparent);

		/// <summary>
		/// ref ImageRepRef fills an image rep the caller supplies, for example one from
		/// SUImageRepCreate, instead of returning a new handle.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUTextureGetImageRep(TextureRef texture, ref ImageRepRef imageRep);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUTextureGetColorizedImageRep(TextureRef texture, ref ImageRepRef imageRep);
		/// <summary>
		/// Width and height come back as UIntPtr and the two scales as doubles, all through out.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUTextureGetDimensions(TextureRef texture, out UIntPtr width, out UIntPtr height, out double s_scale, out double t_scale);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUTextureGetFileName(TextureRef texture, ref StringRef stringRef);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUImageRepCreate(ref ImageRepRef image);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUImageRepRelease(ref ImageRepRef image);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUImageRepGetPixelDimensions(ImageRepRef image, out UIntPtr width, out UIntPtr height);
		/// <summary>
		/// Reports total data size and bits per pixel together; both are size_t values marshalled
		/// as UIntPtr.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUImageRepGetDataSize(ImageRepRef image, out UIntPtr size, out UIntPtr bitsPerPixel);
		/// <summary>
		/// Only a raw pointer crosses here, so the caller must pass a pinned buffer large enough
		/// for the image's colors, for example sized from SUImageRepGetPixelDimensions.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUImageRepGetDataAsColors(ImageRepRef image, IntPtr /*SUColor*/ arrayPtr);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUUVHelperRelease(ref UVHelperRef uvhelper);
		/// <summary>
		/// ref SUPoint3D passes a pointer to the caller's point; the texture coordinates come back
		/// in uvq.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUUVHelperGetFrontUVQ(UVHelperRef uvhelper, ref SUPoint3D point, out SUUVQ uvq);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SUResult SUUVHelperGetBackUVQ(UVHelperRef uvhelper, ref SUPoint3D point, out SUUVQ uvq);

		/// <summary>
		/// The image imports are internal and are meant to be used through the helpers below.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUImageGetTransform(ImageRef image, out SUTransformation transform);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUImageGetDimensions(ImageRef image, out double width, out double height);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUImageGetImageRep(ImageRef image, ref ImageRepRef imageRep);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern SUResult SUImageGetFileName(ImageRef image, ref StringRef name);
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern DrawingElementRef SUImageToDrawingElement(ImageRef image);

		/// <summary>
		/// A static constructor on this class runs before the first use of any of its members,
		/// extern imports included.
		/// </summary>
		static API()
		{
			// This is the SUInitialize call the comments above ask for, made exactly once per
			// application domain.
			SUInitialize();
		}

		/// <summary>
		/// Any code other than SU_ERROR_NONE becomes an SUException whose message carries the enum
		/// name.
		/// </summary>
		public static void AssertOk(SUResult r)
		{
			if (r != SUResult.SU_ERROR_NONE)
			{
				throw new SUException("Unexpected result : " + r.ToString());
			}
		}
		/// <summary>
		/// Also lets SU_ERROR_NO_DATA through without an exception, so the caller must check the
		/// out value itself afterwards.
		/// </summary>
		public static void AssertOkOrNoData(SUResult r)
		{
			if (r != SUResult.SU_ERROR_NONE && r != SUResult.SU_ERROR_NO_DATA)
			{
				throw new SUException("Unexpected result : " + r.ToString());
			}
		}
		/// <summary>
		/// Matches the native fill calls: handle, buffer capacity, buffer address and the number of
		/// elements actually written.
		/// </summary>
		internal delegate SUResult GetArrayFunc<T>(T refVal, UIntPtr len, IntPtr arrayPtr, out UIntPtr copied);
		/// <summary>
		/// Fills a caller-allocated array in place and returns the native result code without
		/// checking it.
		/// </summary>
		internal static SUResult GetArray<R, T>(R refVal, T[] array, GetArrayFunc<R> func)
		{
			// Pinning stops the garbage collector from moving the array while native code writes
			// into it; element types that cannot be pinned make GCHandle.Alloc throw
			// ArgumentException.
			var handle = GCHandle.Alloc(array, GCHandleType.Pinned);
			try
			{
				UIntPtr copied;
				// The array's own length is the capacity given to native code, so the array must
				// already be sized to the expected element count.
				var rslt = func(refVal, (UIntPtr)array.Length, handle.AddrOfPinnedObject(), out copied);
				// This check runs before the result code is returned, so a short copy throws even
				// when rslt is success: with an array of 5 and copied 3 the message reads
				// "Requested 5 elements but only fetched 3".
				if (copied != (UIntPtr)array.Length)
					throw new SUException(String.Format("Requested {0} elements but only fetched {1}", array.Length, copied));
				return rslt;
			}
			finally
			{
				// Freeing in finally releases the pin even when the native call or the copy check
				// throws, so the array can be collected later.
				handle.Free();
			}
		}

		internal delegate SUResult GetNumberFunc<T>(T refVal, out UIntPtr number);
		/// <summary>
		/// Narrows a native size_t count to int for use as an index or length.
		/// </summary>
		internal static SUResult GetInt<T>(T refVal, GetNumberFunc<T> func, out int number)
		{
			UIntPtr len;
			var rslt = func(refVal, out len);
			// The checked cast to int throws OverflowException when the count exceeds
			// int.MaxValue; for example 3000000000 fits in uint but fails here.
			number = checked((int)(uint)len);
			return rslt;
		}
		/// <summary>
		/// Same as GetInt but widens to long, so counts above int.MaxValue still go through.
		/// </summary>
		internal static SUResult GetLong<T>(T refVal, GetNumberFunc<T> func, out long number)
		{
			UIntPtr len;
			var rslt = func(refVal, out len);
			number = checked((long)(ulong)len);
			return rslt;
		}
		internal static T[] GetArray<T, R>(R refVal, GetNumberFunc<R> numberFunc, GetArrayFunc<R> arrayFunc)
		{
			UIntPtr num;
			// The count is asserted before allocation, so a failing count call throws before any
			// array exists; a count of zero yields an empty array and a fill call with length 0.
			AssertOk(numberFunc(refVal, out num));
			// The checked cast to long throws OverflowException if the count does not fit, instead
			// of allocating a wrong size.
			T[] array = new T[checked((long)(ulong)num)];
			AssertOk(GetArray<R, T>(refVal, array, arrayFunc));
			return array;
		}
		/// <summary>
		/// For arrays whose size does not come from a single count call, the caller passes the
		/// count; it must be non-negative or the allocation throws.
		/// </summary>
		internal static T[] GetArray<T, R>(R refVal, long count, GetArrayFunc<R> arrayFunc)
		{
			T[] array = new T[count];
			AssertOk(GetArray<R, T>(refVal, array, arrayFunc));
			return array;
		}

		internal delegate SUResult GetMemberFunc<R, T>(R refVal, out T memberRef);
		/// <summary>
		/// Wraps a getter that returns its value through out and turns any failure into an
		/// SUException.
		/// </summary>
		internal static T GetMember<R, T>(R refVal, GetMemberFunc<R, T> memberFunc)
		{
			T val;
			AssertOk(memberFunc(refVal, out val));
			return val;
		}

		internal delegate SUResult GetMemberRefFunc<R, T>(R refVal, ref T memberRef);
		/// <summary>
		/// The caller's value goes in and the possibly updated one comes back, so a handle the
		/// caller already created can be filled by the native call.
		/// </summary>
		internal static T GetMember<R, T>(R refVal, ref T memberRef, GetMemberRefFunc<R, T> memberFunc)
		{
			AssertOk(memberFunc(refVal, ref memberRef));
			return memberRef;
		}
	}
}
