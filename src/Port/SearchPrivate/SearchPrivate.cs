/*
 * Keeps a shared list of back channels. Each SharedBackChannel adds itself on construction and
 * removes itself in Finished, and Shared passes each content addition on to every channel in the
 * list.
 */
using System.Collections.Generic;

namespace Port.SearchPrivate {
  class Shared {
    internal readonly List<IBackChannel> backChannels = new List<IBackChannel>();

    public void Stop() {
      // Iterates over a copy because each Finished call removes that channel from the list.
      foreach (var chan in new List<IBackChannel>(backChannels)) {
        chan.Finished();
      }
    }

    public void ContentAdded(string teamid, Content c)
    {
      foreach (var backChannel in backChannels)
      {
        backChannel.ContentAdded(teamid, c);
      }
    }
  }

  abstract class SharedBackChannel : IBackChannel {
    internal readonly Shared shared;

    public SharedBackChannel(Shared shared) {
      this.shared = shared;
      this.shared.backChannels.Add(this);
    }

    public abstract void ContentAdded(string teamid, Content c);

    public virtual void Finished() {
      shared.backChannels.Remove(this);
    }
  }
}
