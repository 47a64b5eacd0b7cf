/*
 * Value-type handles for SketchUp C API objects, each wrapping one native pointer, together with
 * plain geometry structs laid out for interop. There is also a cache that maps each handle to a
 * single wrapper object. StringRef manages the lifetime of a native string and converts it to a
 * managed one; the other refs read their members through API helpers that assert success.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Sketchup.Interop
{
    /// <summary>
    /// Owns a native SketchUp string: Create must run before the string is filled, and Release
    /// frees it.
    /// </summary>
    public struct StringRef : IDisposable
    {
        private UIntPtr ptr;

        internal delegate SUResult Getter(ref StringRef stringRef);

        public SUResult Create()
        {
            return API.SUStringCreate(ref this);
        }

        public SUResult Release()
        {
            return API.SUStringRelease(ref this);
        }

        public void Dispose()
        {
            // A ref that was never created still has a zero pointer and is not released.
            if (ptr != UIntPtr.Zero)
            {
                API.AssertOk(Release());
            }
        }

        // Creates a string, fills it with getter, and releases it again
        internal static string Get(Getter getter)
        {
            StringRef stringRef = new StringRef();
            API.AssertOk(stringRef.Create());
            try
            {
                API.AssertOk(getter(ref stringRef));
                // The implicit conversion copies the text out here, before finally releases the
                // native string.
                return stringRef;
            }
            finally
            {
                API.AssertOk(stringRef.Release());
            }
        }

        public static implicit operator string(StringRef stringRef)
        {
            UIntPtr length;
            // The length is read first so the buffer can be sized, then the array is pinned so
            // native code can write into it without the GC moving it.
            API.AssertOk(API.SUStringGetUTF16Length(stringRef, out length));
            // checked casts throw OverflowException instead of truncating a length too large for
            // an int.
            var chars = new char[checked((int)(uint)length)];
            var handle = GCHandle.Alloc(chars, GCHandleType.Pinned);
            try
            {
                UIntPtr copied;
                API.AssertOk(API.SUStringGetUTF16(stringRef, (UIntPtr)chars.Length, handle.AddrOfPinnedObject(), out copied));
                // Uses the count actually copied, not the reported length.
                return new string(chars, 0, checked((int)(uint)copied));
            }
            finally
            {
                handle.Free();
            }
        }
    }

    public struct ModelRef
    {
        private UIntPtr ptr;

        public bool IsValid()
        {
            return ptr != UIntPtr.Zero;
        }
    }

    /// <summary>
    /// Compared by native pointer, so two refs to the same layer are equal and hash alike, which
    /// lets layers serve as dictionary keys.
    /// </summary>
    public struct LayerRef : IEquatable<LayerRef>
    {
        private UIntPtr ptr;

        /// <summary>
        /// The returned StringRef is created but not released; the caller owns it and must release
        /// it.
        /// </summary>
        public StringRef GetName()
        {
            StringRef name = new StringRef();
            API.AssertOk(name.Create());
            API.AssertOk(API.SULayerGetName(this, ref name));
            return name;
        }

        public bool GetVisibility()
        {
            return API.GetMember<LayerRef, bool>(this, API.SULayerGetVisibility);
        }

        public bool Equals(LayerRef other)
        {
            return ptr == other.ptr;
        }

        public override bool Equals(object obj)
        {
            return obj is LayerRef other && Equals(other);
        }

        public override int GetHashCode()
        {
            return ptr.GetHashCode();
        }

        public static bool operator ==(LayerRef a, LayerRef b)
        {
            return a.ptr == b.ptr;
        }

        public static bool operator !=(LayerRef a, LayerRef b)
        {
            return a.ptr != b.ptr;
        }
    }

    public struct DrawingElementRef
    {
        private UIntPtr ptr;

        public bool GetHidden()
        {
            return API.GetMember<DrawingElementRef, bool>(this, API.SUDrawingElementGetHidden);
        }

        public LayerRef GetLayer()
        {
            return API.GetMember<DrawingElementRef, LayerRef>(this, API.SUDrawingElementGetLayer);
        }

        public MaterialRef GetMaterial()
        {
            MaterialRef material;
            // AssertOkOrNoData also accepts the no-data result, so an element without a material
            // of its own does not throw.
            API.AssertOkOrNoData(API.SUDrawingElementGetMaterial(this, out material));
            return material;
        }
    }

    public struct SUPoint3D
    {
        public double x, y, z;

        public SUPoint3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// A point minus a point is the vector between them; a point plus a vector moves the point.
        /// </summary>
        public static SUVector3D operator -(SUPoint3D a, SUPoint3D b)
        {
            return new SUVector3D(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static SUPoint3D operator +(SUPoint3D p, SUVector3D v)
        {
            return new SUPoint3D(p.x + v.x, p.y + v.y, p.z + v.z);
        }
    }

    public struct SUVector3D
    {
        public double x, y, z;

        public SUVector3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double Length()
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        public SUVector3D Normalized()
        {
            double l = Length();
            // A zero-length vector is returned unchanged instead of being divided by zero.
            return l > 0 ? new SUVector3D(x / l, y / l, z / l) : this;
        }

        public static SUVector3D Cross(SUVector3D a, SUVector3D b)
        {
            // Right-handed cross product: (1,0,0) x (0,1,0) gives (0*0 - 0*1, 0*0 - 1*0, 1*1 -
            // 0*0) = (0,0,1).
            return new SUVector3D(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
    }

    // SketchUp's 4x4 transformation: 16 doubles, column-major (translation in m03, m13, m23)
    public struct SUTransformation
    {
        /// <summary>
        /// Declaration order is memory order, so these 16 fields must stay in this sequence to
        /// match the native layout.
        /// </summary>
        public double m00, m10, m20, m30;
        public double m01, m11, m21, m31;
        public double m02, m12, m22, m32;
        public double m03, m13, m23, m33;
    }

    public struct SUUVQ
    {
        public double u, v, q;

        // Whether a and b are the same texture coordinate (u/q, v/q) to within epsilon
        public static bool Approximately(SUUVQ a, SUUVQ b, double epsilon)
        {
            // Compares after dividing by q: (2,4,2) and (1,2,1) both give (1,2) and match. A q of
            // 0 produces infinity or NaN, and the comparison is then false.
            return Math.Abs(a.u / a.q - b.u / b.q) <= epsilon && Math.Abs(a.v / a.q - b.v / b.q) <= epsilon;
        }
    }

    // The wrappers (Sketchup.Model, Entities, ComponentDefinition, ...) made for refs of the open model, one per
    // ref, so that the same definition or entities is always the same object. Refs are pointers into the native
    // model and die with it: InvalidateRefs forgets them once the model is released.
    public static class SketchupHack
    {
        static readonly Dictionary<object, object> wrappers = new Dictionary<object, object>();

        /// <summary>
        /// The boxed ref is the dictionary key, so lookups use the ref struct's own equality. If
        /// the entry holds a wrapper of another type, create makes a new one that replaces it.
        /// create runs inside the lock.
        /// </summary>
        internal static W Wrap<R, W>(R reference, Func<R, W> create) where R : struct where W : class
        {
            lock (wrappers)
            {
                if (wrappers.TryGetValue(reference, out var found) && found is W w)
                {
                    return w;
                }
                w = create(reference);
                wrappers[reference] = w;
                return w;
            }
        }

        public static void InvalidateRefs()
        {
            // Wrappers made after this are new objects, even for refs seen before.
            lock (wrappers)
            {
                wrappers.Clear();
            }
        }
    }
}
