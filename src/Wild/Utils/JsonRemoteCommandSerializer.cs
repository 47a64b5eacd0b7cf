/*
 * Turns JSON text into calls on registered parameterless void methods, and builds the JSON object
 * that names such a method. Dispatch accepts a single object or an array of them, and the "method"
 * value of each object is looked up in the NamedMethodRegistry and invoked.
 */
using UnityEngine;
using SimpleJSON;
using UnityEngine.EventSystems;

namespace Wild.Utils {
  public class JsonRemoteCommandSerializer : IRemoteCommandSerializer {
    public readonly NamedMethodRegistry methodRegistry;

    public JsonRemoteCommandSerializer(NamedMethodRegistry methodRegistry) {
      this.methodRegistry = methodRegistry;
    }

    /// <summary>
    /// Always returns null. A missing, empty or unregistered method name is silently ignored, while
    /// a present params key or a non-void target throws NotImplementedException.
    /// </summary>
    string DispatchMethod(JSONClass cls) {
      string methodName = cls["method"];
      if (string.IsNullOrEmpty(methodName)) {
        return null;
      }

      NamedMethod method;
      if(!methodRegistry.TryGetValue(methodName, out method)) {
        return null;
      }

      if (cls["params"] != null) {
        throw new System.NotImplementedException("Method parameters not supported yet.");
      }

      var retType = method.action.Method.ReturnType;
      if(retType != typeof(void)) {
        throw new System.NotImplementedException("Method results not supported yet.");
      }
      method.action.DynamicInvoke();
      return null;
    }

    public void Dispatch(string payload) {
      var root = JSON.Parse(payload);
      if(root is JSONArray array) {
        // Array entries that are not objects are skipped, and a root that is neither an array nor
        // an object does nothing.
        foreach(var item in array) {
          if(item is JSONClass itemClass) {
            DispatchMethod(itemClass);
          }
        }
      } else if (root is JSONClass cls) {
        DispatchMethod(cls);
      }
    }
    /// <summary>
    /// Produces an object such as {"method":"Reset"} from the method name alone; args is never
    /// read.
    /// </summary>
    public string Serialize(NamedMethod method, params object[] args) {
      var methodInfo = method.action.Method;
      var parameters = methodInfo.GetParameters();

      if (parameters.Length != 0) {
        throw new System.NotImplementedException("Method parameters not supported yet.");
      }

      var retType = methodInfo.ReturnType;
      if (retType != typeof(void)) {
        throw new System.NotImplementedException("Method results not supported yet.");
      }

      JSONClass res = new JSONClass();
      res["method"] = method.methodName;
      return res.ToString();
    }
  }
}
