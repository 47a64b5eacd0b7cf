/*
 * Sends a user update to the REST server and queues an output that applies the same update to the
 * Api's current user. PostUserUpdate serializes the update to JSON and POSTs it to the user's
 * path. It then pushes a PostUserUpdateOut with Error.ok, or, if the call throws, one with a null
 * update and an error built from the HTTP status. When that output runs, it changes the local user
 * only if it was not canceled, the error is ok, the user id still matches and a user exists.
 */
using System;
using System.Net;
using Port.Worker;

namespace Port.Rest
{
    class PostUserUpdate : RequestInput
    {
        private readonly UserUpdate update;

        public PostUserUpdate(Api api, ICancelable canceleable, UserUpdate upd) : base(api, new ConstructArgs(canceleable, null), true)
        {
            this.update = upd;
        }

        protected override Running RunRequest(RunArgs args, Request request)
        {
            try
            {
                var json = update.SerializeToJson().ToJSON(0);
                var resp = request.HttpDoAsString("users/" + userid, Method.POST, json);
                args.output.PushSafe(new PostUserUpdateOut(canceleable, userid, update, Error.ok));
            }
            catch (Exception ex)
            {
                Api.Logger.Log("Rest.PostUserUpdate error=" + ex.Message + " " + Request.GetResponseBodyFor(ex));
                HttpStatusCode code = Request.GetStatusCodeFor(ex);
                // The update is passed as null on failure, so PostUserUpdateOut.Run can never
                // apply a change that the server rejected.
                args.output.PushSafe(new PostUserUpdateOut(canceleable, userid, null, new Error(code)));
                // This pushes an extra HttpExceptionOutput only when the status is 401
                // Unauthorized.
                HandleHttpException(args, ex);
            }
            // Headers pushed with SetHeader are cleared here, and the base Run clears them again
            // after the attempt.
            request.RemoveHeaders();
            return Running.Finished;
        }

        /// <summary>
        /// RunRequest catches its own errors, so this is reached from the base Run only on
        /// cancellation or a failed connect, and it ends with no output.
        /// </summary>
        protected override Running HandleException(Exception ex, RunArgs args)
        {
            return Running.Finished;
        }
    }

    class PostUserUpdateOut : Output
    {
        private readonly ICancelable canceleable;
        private readonly string userid;
        private readonly UserUpdate update;
        private readonly Error error;

        public PostUserUpdateOut(ICancelable canceleable, string userid, UserUpdate upd, Error err)
        {
            this.canceleable = canceleable;
            this.userid = userid;
            this.update = upd;
            this.error = err;
        }

        public override void Run(Api api)
        {
            if (canceleable != null && canceleable.IsCanceled()) { return; }
            User user = api.user;
            // Comparing against the userid captured at construction means that if the Api's user
            // changed while the request was in flight, the new user is left untouched.
            if (error.IsOk && api.userid == userid && update != null && user != null)
            {
                update.ApplyTo(user);
            }
        }
    }
}
