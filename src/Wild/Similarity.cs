using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Maps p to scale * (rotation * p) + translation, with one uniform scale.
    /// </summary>
    public struct Similarity
    {
        public Vector3 translation;
        public Quaternion rotation;
        public float scale; // uniform scale

        public Similarity(Vector3 translation, Quaternion rotation, float scale)
        {
            this.translation = translation;
            this.rotation = rotation;
            this.scale = scale;
        }

        public Similarity(Transform transform, bool local = true)
        {
            if (local)
            {
                // NOTE: sentinelScale's local scale should all be the same value
                translation = transform.localPosition;
                rotation = transform.localRotation;
                scale = transform.localScale.x;
            }
            else
            {
                translation = transform.position;
                rotation = transform.rotation;
                // The world form also takes only x from lossyScale.
                scale = transform.lossyScale.x;
            }
        }

        public Similarity Inverse
        {
            get
            {
                // could mult ScaleVector, but exact precision is probably nice
                Quaternion iR = Quaternion.Inverse(rotation);
                float iS = 1.0f / scale;
                // Solves p = sRq + t for q. Example: scale 2 and translation (4,0,0) give scale
                // 0.5 and translation (-2,0,0). A scale of 0 gives infinities.
                return new Similarity(-iS * (iR * translation), iR, iS);
            }
        }

        public Vector3 ScaleVector => scale * Vector3.one;

        /// <summary>
        /// Decompose a transform's local scale into a non-uniform residual and a similarity.
        /// The transform scale is then representable as the similarity with the residual applied after.
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="residual">Host object's localScale changed to the mean. Apply after the Similarity (but excluding any children).</param>
        /// <param name="epsilon">Error threshold under which to consider residual scale to be identity.</param>
        /// <returns>Uniform local scale</returns>
        public static Similarity Decompose(Transform transform, out Matrix4x4 residual, float epsilon)
        {
            // decompose localScale matrix into uniform similarity + non-uniform residual.

            Vector3 scale = transform.localScale;
            // mean abs scale
            Vector3 absScale = scale.Abs();
            // Example: a scale of (1,2,3) gives a mean of 2.
            float uniformScale = (absScale.x + absScale.y + absScale.z) / 3.0f;
            
            // residual error from identity
            Vector3 error = (Vector3.one - (scale / uniformScale)).Abs();
            if (error.x > epsilon || error.y > epsilon || error.z > epsilon) 
            {
                // Example: (1,2,3) over 2 leaves a residual of (0.5,1,1.5).
                residual = Matrix4x4.Scale(transform.localScale / uniformScale);
            }
            else // don't store an almost-identity residual
            {
                residual = Matrix4x4.identity;
            }
            
            // Position and rotation pass through unchanged. Only the scale is split.
            return new Similarity(transform.localPosition, transform.localRotation, uniformScale);
        }

        // self then b
        public static Similarity operator*(Similarity a, Similarity b)
        {
            // (a*b).TransformPoint(p) equals a.TransformPoint(b.TransformPoint(p)). This is the
            // same order as the Matrix4x4 product a*b.
            return new Similarity(
                a.scale * (a.rotation * b.translation) + a.translation, 
                a.rotation * b.rotation, 
                a.scale * b.scale);
        }

        public static explicit operator Matrix4x4(Similarity s)
        {
            return Matrix4x4.TRS(s.translation, s.rotation, s.ScaleVector);
        }

        public Vector3 TransformPoint(Vector3 p) => TransformVector(p) + translation;

        public Vector3 TransformVector(Vector3 v) => scale * (rotation * v);

        public static Similarity identity = new Similarity(Vector3.zero, Quaternion.identity, 1.0f);
    }

    /// <summary>
    /// Combats the confusion of what is "local" only by being weird and quirky
    /// </summary>
    public static class SimilarityExtensions
    {
        /// <summary>
        /// Always writes a uniform localScale, so any residual must be applied elsewhere.
        /// </summary>
        public static void SetLocal(this Transform transform, Similarity similarity)
        {
            transform.localPosition = similarity.translation;
            transform.localRotation = similarity.rotation;
            transform.localScale = similarity.ScaleVector;
        }
    }
}
