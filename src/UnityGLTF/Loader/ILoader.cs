/*
 * Contract for loading a stream by relative path through an IEnumerator, with the result exposed
 * as LoadedStream.
 */
using System.Collections;
using System.IO;

namespace UnityGLTF.Loader
{
    public interface ILoader
    {
		IEnumerator LoadStream(string relativeFilePath);
        Stream LoadedStream { get; }
    }
}
