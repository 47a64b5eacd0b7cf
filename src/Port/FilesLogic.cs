using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Port.FilesPrivate;
using Port.Time;
using Port.Lifecycle;
using Port.Msg;

namespace Port
{
    class FilesLogic : IOpener, ICloser
    {
        readonly Api api;

        /// <summary>
        /// Age passed to Gc for the regular run: 30 days.
        /// </summary>
        static readonly TimeSpan ClearBefore = new TimeSpan(30, 0, 0, 0);

        readonly List<CancellationTokenSource> cancels = new List<CancellationTokenSource>();

        readonly UploadManager uploadManager;
        public UploadManager uploads { get { return uploadManager; } }

        /// <summary>
        /// Updates the access time; any failure is ignored.
        /// </summary>
        internal static void AccessFile(string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    File.SetLastAccessTime(filename, DateTime.Now);
                }
                catch (Exception) { /* presumably because the file can't be found, but not a real error that requires logging */}
            }
        }

        internal FilesLogic(Api api)
        {
            api.lifecycle.AddOpener(this);
            api.lifecycle.AddCloser(this);
            this.api = api;
            this.uploadManager = new UploadManager(api);

            api.msg.Add<Content>("_enterspace", OnEnterSpace);

            api.msg.Add("[logutreqbyclient", this.OnLogoutRequestedByClient);

            api.OnLoginStateChanged += OnLoginState;
        }

        public void Open(Api api)
        {
        }

        public void Close()
        {
            StopGc();
        }

        void OnEnterSpace(Content content)
        {
            StopGc();
        }

        string lastLoginUserid;

        void OnLoginState(LoginState s)
        {
            // cleanup old asset files
            if (s.state == LoginState.State.LoginSuccess && this.cancels.Count < 1)
            {
                // A regular Gc starts only when none is pending. StopGc empties cancels on close
                // or on entering a space.
                var user = s.Connection.user;
                if (user != null && user.username.ToLower().EndsWith("@studio.example"))
                {
                    // Kept so that a client logout only triggers the immediate clear for the same
                    // user who started the regular run.
                    this.lastLoginUserid = user.userId;
                    StartGc(FilesLogic.ClearBefore, RunFrequency);
                }
            }
        }

        void OnLogoutRequestedByClient()
        {
            // if the client has explicitly requested a logout, it means that the client application is closing completely, and we should clear
            // local files immediately instead of waiting for the next run
            if (!string.IsNullOrEmpty(this.lastLoginUserid) && !string.IsNullOrEmpty(api.userid) && this.lastLoginUserid == api.userid)
            {
                // A negative age of 99999 days with no frequency function, used for the immediate
                // clear.
                TimeSpan duration = new TimeSpan(-99999, 0, 0, 0);
                StartGc(duration, null);
            }
        }

        void StartGc(TimeSpan duration, Func<string> runFn)
        {
            var gc = new Gc(api.Cfg.settingsPath, api.Cfg.AssetCachePath, duration, runFn);
            this.cancels.Add(gc.cts);
            api.RunWork(gc);
        }
        
        /// <summary>
        /// Cancels every started Gc, regular or immediate, and forgets their tokens so a later
        /// login can start a new one.
        /// </summary>
        void StopGc()
        {
            foreach (var cts in this.cancels)
            {
                cts.Cancel();
            }
            this.cancels.Clear();
        }

        static string RunFrequency()
        {
            // we only want to run the GC once per month
            var now = DateTime.Now;
            // Gives a year.month key with an unpadded month, so the value changes once per month.
            return (now.Year.ToString() + "." + now.Month.ToString());
        }
    } // FilesLogic
} // Port
