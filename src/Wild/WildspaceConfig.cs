using System;
using UnityEngine;

namespace Wild
{
  public class WildspaceConfig
  {
#if UNITY_EDITOR || DEVELOPMENT_BUILD
    const string _PORT_SERVER = "PORT_Server";
    const string _PORT_BIM360 = "PORT_Bim360";
    const string _PORT_METRICS = "PORT_Metrics";
    const string _PORT_SENTRY = "PORT_Sentry";
#endif

#if UNITY_EDITOR || DEVELOPMENT_BUILD
    const string _RECORDING_MODE = "WS_Recording";
#endif

#if UNITY_EDITOR || DEVELOPMENT_BUILD
    public static string PORT_ServerAddress_deprecated
    {
      get { return GetVariable(_PORT_SERVER); }
    }

    public static string PORT_Bim360Address
    {
      get { return GetVariable(_PORT_BIM360); }
    }

    public static string PORT_MetricsAddress
    {
      get { return GetVariable(_PORT_METRICS); }
    }

    public static string PORT_SentryDsn
    {
      get { return GetVariable(_PORT_SENTRY); }
    }
#endif

    public static bool RecordingMode
    {
      get
      {
#if UNITY_EDITOR || DEVELOPMENT_BUILD
        var v = GetVariable(_RECORDING_MODE);
        if(v == null) return false;
        v = v.ToLower();
        return v == "true" || v == "t";
#else
        return false;
#endif
      }
    }

    static string GetVariable(string variableName)
    {
      var value = Environment.GetEnvironmentVariable(variableName, EnvironmentVariableTarget.User) ?? Environment.GetEnvironmentVariable(variableName); // User target is Windows-only
      if(String.IsNullOrEmpty(value)) value = null;
      return value;
    }
  }
}
