/*
 * Sets or removes an entity's sharing role on a piece of content. For SharingRole.None it sends a
 * GET to a delete path. Admin, Edit and View POST their role letter in the query string. Any other
 * role sends nothing. Lost connections are retried by the base class, and other errors end through
 * HandleException with no output.
 */
using System;
using Port.Worker;

namespace Port.Rest
{
    class UpdateSharingIn : RequestInput
    {
        public UpdateSharingIn(Api api, ICancelable canceleable, string entityid, string contentid, SharingRole role) : base(api, new ConstructArgs(canceleable, null), true)
        {
            _entityid = entityid;
            _contentid = contentid;
            _role = role;
        }

        private readonly string _entityid;
        private readonly string _contentid;
        private readonly SharingRole _role;

        protected override Running RunRequest(RunArgs args, Request request)
        {
            if (_role == SharingRole.None)
            {
                // Both ids are escaped with UE before they go into the path.
                request.HttpDo("delete/acl/roles/" + request.UE(_entityid) + "/" + request.UE(_contentid), Method.GET);
            }
            else
            {
                string roles = RolesFrom(_role);
                if (!string.IsNullOrEmpty(roles))
                {
                    // For example, Edit with entity "e1" and content "c1" gives
                    // "acl/roles/e1/c1?roles=e", and the POST body is the one-byte default.
                    string body = "?roles=" + roles;
                    request.HttpDo("acl/roles/" + request.UE(_entityid) + "/" + request.UE(_contentid) + body, Method.POST);
                }
            }
            return Running.Finished;
        }

        protected override Running HandleException(Exception ex, RunArgs args)
        {
            return Running.Finished;
        }

        /// <summary>
        /// Returns null for any role other than Admin, Edit or View, which makes RunRequest skip
        /// the request.
        /// </summary>
        private static string RolesFrom(SharingRole role)
        {
            if (role == SharingRole.Admin)
            {
                return "a";
            }
            if (role == SharingRole.Edit)
            {
                return "e";
            }
            if (role == SharingRole.View)
            {
                return "v";
            }
            return null;
        }
    }
}
