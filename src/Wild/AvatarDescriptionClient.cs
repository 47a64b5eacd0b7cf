/*
 * Holds one avatar's appearance as typed fields and converts it to and from a compact key/value
 * code string through one shared static parser. FromCode fills a new instance through the parser's
 * readers, which call the public setters, and then stores the input as the cached code. Every
 * field setter marks the instance dirty. Reading code rebuilds the string through the parser's
 * writer only when dirty, so repeated reads reuse the cached string. Floats are parsed and written
 * with the invariant culture.
 */
using System;
using System.Globalization;
using Port;
using Port.Parse;

namespace Wild
{
    public class AvatarDescription
    {
        /// <summary>
        /// Reading returns the cached string, rebuilt first if a field changed since the last read.
        /// Assigning stores the string without parsing it or clearing the dirty flag, so a pending
        /// field change still overwrites it on the next read.
        /// </summary>
        public string code
        {
            get => CurrentCode();
            set => _code = value;
        }

        /// <summary>
        /// Each field setter below follows the same pattern: store the value and set dirty, so the
        /// next read of code rebuilds the string from the fields.
        /// </summary>
        public string body
        {
            get => _body;
            set { 
                _body = value;
                dirty = true;
            }
        }

        public string clothing
        {
            get => _clothing;
            set { 
                _clothing = value;
                dirty = true;
            }
        }

        public string eyes
        {
            get => _eyes;
            set { 
                _eyes = value;
                dirty = true;
            }
        }

        public string facialHair
        {
            get => _facialHair;
            set { 
                _facialHair = value;
                dirty = true;
            }
        }

        public string glasses
        {
            get => _glasses;
            set { 
                _glasses = value;
                dirty = true;
            }
        }

        public string hair
        {
            get => _hair;
            set { 
                _hair = value;
                dirty = true;
            }
        }

        public string head
        {
            get => _head;
            set { 
                _head = value;
                dirty = true;
            }
        }

        public string brow
        {
            get => _brow;
            set { 
                _brow = value;
                dirty = true;
            }
        }

        public int hairColor
        {
            get => _hairColor;
            set { 
                _hairColor = value;
                dirty = true;
            }
        }

        public int skinColor
        {
            get => _skinColor;
            set { 
                _skinColor = value;
                dirty = true;
            }
        }

        public int clothingColor
        {
            get => _clothingColor;
            set { 
                _clothingColor = value;
                dirty = true;
            }
        }

        public int glassesColor
        {
            get => _glassesColor;
            set { 
                _glassesColor = value;
                dirty = true;
            }
        }
        
        public string clothingTexture
        {
            get => _clothingTexture;
            set { 
                _clothingTexture = value;
                dirty = true;
            }
        }

        public float slenderness
        {
            get => _slenderness;
            set { 
                _slenderness = value;
                dirty = true;
            }
        }

        public float breasts
        {
            get => _breasts;
            set { 
                _breasts = value;
                dirty = true;
            }
        }

        public float muscles
        {
            get => _muscles;
            set { 
                _muscles = value;
                dirty = true;
            }
        }

        public float height
        {
            get => _height;
            set { 
                _height = value;
                dirty = true;
            }
        }

        public float jaw
        {
            get => _jaw;
            set { 
                _jaw = value;
                dirty = true;
            }
        }

        public string mouth
        {
            get => _mouth;
            set { 
                _mouth = value;
                dirty = true;
            }
        }

        public int mouthColor
        {
            get => _mouthColor;
            set { 
                _mouthColor = value;
                dirty = true;
            }
        }

        public float hip
        {
            get => _hip;
            set { 
                _hip = value;
                dirty = true;
            }
        }

        public float shoulder
        {
            get => _shoulder;
            set { 
                _shoulder = value;
                dirty = true;
            }
        }


        /// <summary>
        /// Parsing runs the setters, which set dirty, so dirty is cleared only after _code is
        /// assigned. Reading code then returns the input string exactly as given, not a rewritten
        /// one, until a field changes.
        /// </summary>
        public static AvatarDescription FromCode(string code)
        {
            AvatarDescription desc = new AvatarDescription();
            Parser.Read(code, desc);
            desc._code = code;
            desc.dirty = false;
            return desc;
        }
        
        
        /// <summary>
        /// Each reader maps a short key to a setter, converting numbers with GetInt or GetFloat.
        /// The writer emits the backing fields under the same keys, and a key must stay identical
        /// in both places for a value to survive a write followed by a read.
        /// </summary>
        private static Port.Parse.KeyValueParser<AvatarDescription> NewParser(){
            var parser = new KeyValueParser<AvatarDescription>();
            parser.AddReader("b", (value, desc) => desc.body = value);
            parser.AddReader("c", (value, desc) => desc.clothing = value);
            parser.AddReader("e", (value, desc) => desc.eyes = value);
            parser.AddReader("g", (value, desc) => desc.glasses = value);
            parser.AddReader("sh", (value, desc) => desc.hair = value);
            parser.AddReader("fh", (value, desc) => desc.facialHair = value);
            parser.AddReader("h", (value, desc) => desc.head = value);
            parser.AddReader("r", (value, desc) => desc.brow = value);
            parser.AddReader("ct", (value, desc) => desc.clothingTexture = value);
            parser.AddReader("hc", (value, desc) => desc.hairColor = GetInt(value));
            parser.AddReader("sc", (value, desc) => desc.skinColor = GetInt(value));
            parser.AddReader("cc", (value, desc) => desc.clothingColor = GetInt(value));
            parser.AddReader("gc", (value, desc) => desc.glassesColor = GetInt(value));
            parser.AddReader("s", (value, desc) => desc.slenderness = GetFloat(value));
            parser.AddReader("t", (value, desc) => desc.breasts = GetFloat(value));
            parser.AddReader("m", (value, desc) => desc.muscles = GetFloat(value));
            parser.AddReader("i", (value, desc) => desc.height = GetFloat(value));
            parser.AddReader("j", (value, desc) => desc.jaw = GetFloat(value));
            parser.AddReader("u", (value, desc) => desc.mouth = value);
            parser.AddReader("uc", (value, desc) => desc.mouthColor = GetInt(value));
            parser.AddReader("p", (value, desc) => desc.hip = GetFloat(value));
            parser.AddReader("d", (value, desc) => desc.shoulder = GetFloat(value));
            // The writer emits all 22 keys in this fixed order, whatever the original code
            // contained.
            parser.AddWriter((desc, writer) => {
                writer.WriteString("b", desc._body);
                writer.WriteString("c", desc._clothing);
                writer.WriteString("e", desc._eyes);
                writer.WriteString("fh", desc._facialHair);
                writer.WriteString("g", desc._glasses);
                writer.WriteString("sh", desc._hair);
                writer.WriteString("h", desc._head);
                writer.WriteString("r", desc._brow);
                writer.WriteString("ct", desc._clothingTexture);
                writer.WriteString("hc", desc._hairColor.ToString());
                writer.WriteString("sc", desc._skinColor.ToString());
                writer.WriteString("cc", desc._clothingColor.ToString());
                writer.WriteString("gc", desc._glassesColor.ToString());
                writer.WriteString("s", FloatToString(desc._slenderness));
                writer.WriteString("t", FloatToString(desc._breasts));
                writer.WriteString("m", FloatToString(desc._muscles));
                writer.WriteString("i", FloatToString(desc._height));
                writer.WriteString("j", FloatToString(desc._jaw));
                writer.WriteString("u", desc._mouth);
                writer.WriteString("uc", desc._mouthColor.ToString());
                writer.WriteString("p", FloatToString(desc._hip));
                writer.WriteString("d", FloatToString(desc._shoulder));
            });
            return parser;
        }
        
        /// <summary>
        /// False on a new or freshly parsed instance; set by any field setter and cleared when
        /// CurrentCode rebuilds _code.
        /// </summary>
        private bool dirty = false;
        private string _code;
        private string _body;
        private string _clothing;
        private string _eyes;
        private string _facialHair;
        private string _glasses;
        private string _hair;
        private string _head;
        private string _brow;
        private int _hairColor;
        private int _skinColor;
        private string _clothingTexture;
        private int _clothingColor;
        private int _glassesColor;
        private float _breasts;
        private float _slenderness;
        private float _muscles;
        private float _height;
        private float _jaw;
        private string _mouth;
        private int _mouthColor;
        private float _hip;
        private float _shoulder;

        /// <summary>
        /// The writer runs only when dirty, and the flag is then cleared, so reads with no changes
        /// in between return the same string. On an instance made with new and never changed, dirty
        /// is false and this returns null.
        /// </summary>
        private string CurrentCode() {
            if (dirty) {
                _code = Parser.Write(this);
                dirty = false;
            }
            return _code;
        }

        /// <summary>
        /// Uses int.TryParse with the current culture. Text that is not a whole number, such as
        /// "abc" or "1.5", yields -1 instead of throwing.
        /// </summary>
        private static int GetInt(string value)
        {
            if (int.TryParse(value, out var i)) return i;
            return -1;
        }
        
        /// <summary>
        /// Parses with the invariant culture, so "0.75" reads as 0.75 on every locale. On failure,
        /// including null or "abc", it logs the exception message to the Unity console and returns
        /// 0 rather than throwing out of the reader.
        /// </summary>
        private static float GetFloat(string value)
        {
            try {
                return float.Parse(value, CultureInfo.InvariantCulture);
            } catch (Exception e) {
                UnityEngine.Debug.Log("GetFloat() error: " + e.Message);
            }

            return 0;
        }

        /// <summary>
        /// The invariant culture keeps the decimal separator a period, so 0.5f is written as "0.5"
        /// and GetFloat reads it back on any locale.
        /// </summary>
        private static string FloatToString(float f) => f.ToString(CultureInfo.InvariantCulture);
        
        /// <summary>
        /// Created once for the class and shared by every instance; FromCode and CurrentCode both
        /// go through it.
        /// </summary>
        private static KeyValueParser<AvatarDescription> Parser = NewParser();
    }
}
