/*
 * Uploads queued textures a piece at a time, through at most five of them per call. Each is
 * stepped with a shared 8192-element Color32 scratch block until it reports done or
 * Constants.MaxTransferTime is exceeded. A texture that is cut off stays at the front of the queue
 * for the next call.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Port;
using UnityEngine;

namespace Wild.Assets.Throttle
{
	class Textures
	{
		readonly List<ITextureIncremental> textures = new List<ITextureIncremental>();
		readonly Stopwatch stopwatch = new Stopwatch();
		readonly Color32[] block = new Color32[8192];

		public void AddTexture(ITextureIncremental t)
		{
			if (t == null)
			{
				return;
			}
			textures.Add(t);
		}

		public void Increment(Api api)
		{
			if (textures.Count < 1)
			{
				return;
			}
			int i = 0;
			bool end = false;

			stopwatch.Restart();
			while ((i < 5) && (i < textures.Count) && !end)
			{
				while (true)
				{
					// The scratch block is reused across textures and calls, so no per-step buffer
					// is allocated.
					bool again = textures[i].Increment(api, block);
					if (!again)
					{
						break;
					}
					// The clock is only checked after a step that needs more work. A texture that
					// finishes is counted, and the next one starts, even past the limit.
					if (stopwatch.ElapsedMilliseconds > Constants.MaxTransferTime)
					{
						end = true;
						break;
					}
				}
				if (end)
				{
					break;
				}
				i++;
			}

			if (i > 0)
			{
				// Only fully finished textures are dropped from the front.
				textures.RemoveRange(0, i);
			}
		}
	}
}
