// Stand-in for Unity modules whose namespaces the program imports (using directives) without calling anything in
// them: UnityEngine.Assertions, UnityEngine.Networking (UnityWebRequest), UnityEngine.Playables. Only the
// namespaces are given.
namespace UnityEngine.Assertions { static class NamespaceInUse { } }
namespace UnityEngine.Networking { static class NamespaceInUse { } }
namespace UnityEngine.Playables { static class NamespaceInUse { } }
