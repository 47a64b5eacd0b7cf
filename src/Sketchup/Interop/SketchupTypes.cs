/*
 * Declares plain interop types: a four-byte color, and enums for material colorizing, material
 * kind, model units and result codes. Every enum member sets its integer explicitly, so reordering
 * the lines does not change any value.
 */
namespace Sketchup.Interop
{
  /// <summary>
  /// Each channel is a byte, so values run 0 to 255, and the fields lie in r, g, b, a order.
  /// </summary>
  public struct SUColor
  {
    public byte r;
    public byte g;
    public byte b;
    public byte a;
  }

  public enum SUMaterialColorizeType
  {
    Shift = 0,
    Tint = 1,
  }

  public enum SUMaterialType
  {
    Colored = 0,
    Textured = 1,
    ColorizedTexture = 2,
  }

  public enum SUModelUnits
  {
    Inches = 0,
    Feet = 1,
    Millimeters = 2,
    Centemeters = 3,
    Meters = 4,
  }

  public enum SUResult
  {
    SU_ERROR_NONE = 0,
    SU_ERROR_NULL_POINTER_INPUT = 1,
    SU_ERROR_INVALID_INPUT = 2,
    SU_ERROR_NULL_POINTER_OUTPUT = 3,
    SU_ERROR_INVALID_OUTPUT = 4,
    SU_ERROR_OVERWRITE_VALID = 5,
    SU_ERROR_GENERIC = 6,
    SU_ERROR_SERIALIZATION = 7,
    SU_ERROR_OUT_OF_RANGE = 8,
    SU_ERROR_NO_DATA = 9,
    SU_ERROR_INSUFFICIENT_SIZE = 10,
    SU_ERROR_UNKNOWN_EXCEPTION = 11,
    SU_ERROR_MODEL_INVALID = 12,
    SU_ERROR_MODEL_VERSION = 13,
    SU_ERROR_LAYER_LOCKED = 14,
    SU_ERROR_DUPLICATE = 15,
    SU_ERROR_PARTIAL_SUCCESS = 16,
    SU_ERROR_UNSUPPORTED = 17,
    SU_ERROR_INVALID_ARGUMENT = 18,
    SU_ERROR_ENTITY_LOCKED = 19,
  }
}
