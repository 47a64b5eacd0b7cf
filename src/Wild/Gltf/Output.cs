/*
 * Holds a filename that only code in this assembly can set.
 */
namespace Wild.Gltf {
  public class Output {
    public string filename { get; internal set; }
  }
}
