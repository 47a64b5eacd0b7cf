/*
 * Reads one Fragment per entry. Each payload holds a flags byte whose bit 0 is visibility, 7-bit
 * material and geometry ids, a transform whose layout a leading type byte selects, six skipped
 * floats and a 7-bit DbId. Double3 keeps translations in double precision. Transform holds
 * whichever of matrix, quaternion and scale that type byte supplied. The reader is closed after
 * the walk, so ParseFragments works only once per instance.
 */
using System.IO.Compression;
using System.Numerics;
using System.Collections.Generic;

namespace pellalix
{
    public struct Double3
    {
        public Double3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double x;
        public double y;
        public double z;

        public static Double3 Zero = new Double3(0, 0, 0);

        /// <summary>
        /// Narrows each component to float, so large coordinates lose precision.
        /// </summary>
        public static explicit operator Vector3(Double3 v)
        {
            return new Vector3((float)v.x, (float)v.y, (float)v.z);
        }
    }

    public class Transform
    {
        /// <summary>
        /// Set only for transform type 3. When it is non-null, quaternion and scale keep their
        /// defaults (a zero quaternion and zero scale), not the identity.
        /// </summary>
        public float[] matrix;
        public Quaternion quaternion;
        public Double3 translation;
        public Vector3 scale;
    }

    public class Fragment
    {
        public bool visible;
        public int materialId = -1;
        public int geometryId = -1;
        public Transform transform;

        public int DbId = -1;
    }

    public class FragmentReader : BaseReader
    {
        public FragmentReader(string fileName) : base(fileName)
        {
        }

        public List<Fragment> ParseFragments()
        {
            List<Fragment> fragments = new List<Fragment>();

            // The list index matches the entry number.
            for (int i = 0; i < entryCount(); i++)
            {
                // Read the entry
                WType node = seekEntry(i);

                Fragment frag = new Fragment();

                byte visible = reader.ReadByte(); // 1 for visible
                // Only bit 0 is tested, so a byte of 3 still yields visible.
                frag.visible = (visible & 1) != 0;

                frag.materialId = reader.Read7BitEncodedInt();
                frag.geometryId = reader.Read7BitEncodedInt();

                frag.transform = GetTransform();

                // Surface area and bounding box
                for (int j = 0; j < 6; j++)
                    reader.ReadSingle();

                // DbId
                frag.DbId = reader.Read7BitEncodedInt();

                fragments.Add(frag);
            }

            reader.Close();

            return fragments;
        }

        private Transform GetTransform()
        {
            Transform transform = new Transform();

            byte type = reader.ReadByte();
            // Bytes consumed per type: 0 reads 24 (translation only), 1 reads 40 (rotation then
            // translation), and 2 reads 44 (one uniform scale float, rotation, translation). Type
            // 3 reads 60 (nine matrix floats then translation). Type 4 or any other value reads
            // nothing and yields the identity at the origin.
            switch (type)
            {
                case 0:
                    transform.translation = new Double3(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                    transform.scale = Vector3.One;
                    transform.quaternion = Quaternion.Identity;
                    break;
                case 1:
                    transform.quaternion = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    transform.translation = new Double3(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                    transform.scale = Vector3.One;
                    break;
                case 2:
                    float scale = reader.ReadSingle();
                    transform.scale = new Vector3(scale, scale, scale);
                    transform.quaternion = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    transform.translation = new Double3(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                    break;
                case 3:
                    transform.matrix = new float[9];
                    for (int i = 0; i < 9; i++)
                        transform.matrix[i] = reader.ReadSingle();
                    transform.translation = new Double3(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                    break;
                case 4:
                default:
                    transform.translation = Double3.Zero;
                    transform.scale = Vector3.One;
                    transform.quaternion = Quaternion.Identity;
                    break;
            }

            return transform;
        }
    }
}
