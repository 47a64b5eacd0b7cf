/*
 * Picks which children in a children listing should have their own children fetched, and hands
 * each chosen child to a caller-supplied fetch function. Handle skips integration ids after
 * clearing their fault, skips ids that CanBeParent rejects, and skips stored content that already
 * carries a fault. The subclass's NeedsFault decides the rest, and each chosen child is marked
 * Faulting before the fetch starts.
 */
using System;
using Port.IO;
using Port.Exp;
using Port.Parse;

namespace Port.Rest
{
	internal abstract class GetChildrenHandler
	{
		private readonly Api api;

		protected abstract bool NeedsFault (string parentid, ContentUpdate upd);

		public GetChildrenHandler(Api api)
		{
			this.api = api;
		}

		public void Handle(GetContentChildrenOut output, Action<ContentUpdate> getChildrenFn)
		{
			if (output.contents == null)
			{
				return;
			}
			foreach (ContentUpdate child in output.contents)
			{
				if (Id.HasIntegration(child.id))
				{
					child.fault = Fault.None;
					continue;
				}
				if (!CanBeParent(child.id))
				{
					continue;
				}
				Content content = api.FindContent(child.id);
				if (content != null && content.fault != Fault.None)
				{
					continue;
				}
				bool needsFault = NeedsFault(output.parentid, child);
				if (!needsFault)
				{
					continue;
				}
				if (content != null)
				{
					content.SetFault(Fault.Faulting);
				}
				else
				{
					child.fault = Fault.Faulting;
				}
				getChildrenFn(child);
			}
		}

		/// <summary>
		/// A null or empty id cannot be a parent, and neither can an id that begins with any of the
		/// seven listed prefixes. For example, "sm.a" gives false and "x.a" gives true.
		/// </summary>
		internal static bool CanBeParent(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				return false;
			}
			if (id.StartsWithFast("z."))
			{
				return false;
			}
			if (id.StartsWithFast("l."))
			{
				return false;
			}
			if (id.StartsWithFast("b."))
			{
				return false;
			}
			if (id.StartsWithFast("sm."))
			{
				return false;
			}
			if (id.StartsWithFast("c."))
			{
				return false;
			}
			if (id.StartsWithFast("p."))
			{
				return false;
			}
			if (id.StartsWithFast("dm."))
			{
				return false;
			}
			return true;
		}
	}
}
