/*
 * Holds an input glTF path, which only FromGltf sets, and a publicly settable output file name.
 */
namespace Wild.Gltf {
  public class Input {
    public string outputFile { get; set; }

    internal string gltf_file { get; private set; }

    public static Input FromGltf(string path) {
      return new Input() {
        gltf_file = path
      };
    }

    internal Input() {
    }
  }
}
