/*
 * Stores learned-skill flags per user in PlayerPrefs under keys of the form userId_skill, using
 * the Api's current user id. An empty user id, or "u.-", makes every skill count as learned and
 * turns setting or deleting into a no-op.
 */
using Port;

namespace Wild {
public class SkillRegistry {
  Api api;

  public SkillRegistry(Api api) {
    this.api = api;
  }

  static bool IsLearned(string userId, string skill) {
    if (string.IsNullOrEmpty(userId) || userId == "u.-") return true;
    return UnityEngine.PlayerPrefs.GetInt(userId + "_" + skill, 0) != 0;
  }

  static void SetLearned(string userId, string skill) {
    if (string.IsNullOrEmpty(userId) || userId == "u.-") return;
    UnityEngine.PlayerPrefs.SetInt(userId + "_" + skill, 1);
  }

  static void DeleteKey(string userId, string skill) {
    if (string.IsNullOrEmpty(userId) || userId == "u.-") return;
    UnityEngine.PlayerPrefs.DeleteKey(userId + "_" + skill);
  }

  public bool IsLearned(string skill) => IsLearned(api.userid, skill);
  public void SetLearned(string skill) => SetLearned(api.userid, skill);

  void DeleteKey(string skill) => DeleteKey(api.userid, skill);

  /// <summary>
  /// Clears only the two measure-related flags for the current user.
  /// </summary>
  public void ResetKnownSkills() {
    DeleteKey("measureSettingsLearned");
    DeleteKey("measureTriggerLearned");
  }
}

}
