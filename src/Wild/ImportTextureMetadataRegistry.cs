/*
 * Keeps import metadata for textures, found by a string key once allocated and by texture once
 * UpdateTexture has bound a texture to that key. Both maps are created lazily, so lookups made
 * before any allocation or binding simply fail.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
	public class ImportTextureMetadata
	{
		public string source;
		public bool highRes;
	}

	public class ImportTextureMetadataRegistry
	{
		private struct KeyEntry
		{
			public Texture tex;
			public ImportTextureMetadata metadata;
		}

		private Dictionary<string, KeyEntry> keyMap;
		private Dictionary<Texture, ImportTextureMetadata> textureMap;

		public void UpdateTexture(string textureKey, Texture newTex)
		{
			if (keyMap == null)
			{
				return;
			}

			// Keys that were never allocated are ignored, and rebinding a key to the same texture
			// does nothing.
			if (!keyMap.TryGetValue(textureKey, out var entry))
			{
				return;
			}

			var oldTex = entry.tex;
			var metadata = entry.metadata;
			if (oldTex == newTex)
			{
				return;
			}
			if (textureMap == null)
			{
				textureMap = new Dictionary<Texture, ImportTextureMetadata>();
			}

			if (oldTex)
			{
				textureMap.Remove(oldTex);
			}

			if (newTex)
			{
				// A texture may belong to one key only; binding it to a second key throws.
				if (textureMap.ContainsKey(newTex))
				{
					throw new Exception("Texture associated with multiple ImportTextureMetadata entries");
				}

				textureMap[newTex] = metadata;
			}

			entry.tex = newTex;
			keyMap[textureKey] = entry;
		}

		public ImportTextureMetadata AllocTextureMetadata(string textureKey)
		{
			if (keyMap == null)
			{
				keyMap = new Dictionary<string, KeyEntry>();
			}

			// Repeated calls with one key return the same metadata object; a new key starts with
			// no texture.
			if (!keyMap.TryGetValue(textureKey, out var entry))
			{
				entry.metadata = new ImportTextureMetadata();
				keyMap[textureKey] = entry;
			}

			return entry.metadata;
		}

		public bool TryGetTextureMetadata(Texture tex, out ImportTextureMetadata metadata)
		{
			if (textureMap == null)
			{
				metadata = default;
				return false;
			}

			return textureMap.TryGetValue(tex, out metadata);
		}
	}
}
