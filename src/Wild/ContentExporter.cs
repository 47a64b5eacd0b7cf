/*
 * Exports a space's geometry to a file whose format follows the chosen extension.
 * CloneExportedHierarchy walks the space, keeps only the objects that CanExport allows, and builds
 * a new hierarchy. That hierarchy holds copies of just their MeshFilter and MeshRenderer data,
 * plus any paint color in an ExportInfo component. DoExport builds the copy on the main Unity
 * thread, hands it to AssimpExporter with the format id for the extension, destroys it, and
 * reports the outcome on a WildTask. CreateExportSpaceTask decides whether DoExport runs on a
 * thread-pool thread or inline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Wild
{
	public static class ContentExporter
	{
		public enum ExportFormat
		{
			Generic,
			FBX,
			OBJ,
			Collada
		};

		public enum ExportTarget
		{
			Generic,
			_3DSMax
		};

		// Mapping of "dialog_format.option" to export parameters
		private static readonly Dictionary<string, FormatInfo> formatInfo =
			new Dictionary<string, FormatInfo>()
			{
				{ "fbx", new FormatInfo() { format = ExportFormat.FBX,  assimpFormatId = "fbx" } },
				{ "obj", new FormatInfo() { format = ExportFormat.OBJ, assimpFormatId = "obj" } },
				{ "dae", new FormatInfo() { format = ExportFormat.Collada, assimpFormatId = "collada" } }
			};


		/// <summary>
		/// The keys of formatInfo are both the extensions offered by the space save dialog and the
		/// lookup used in DoExport. The lookup is case-sensitive, so a file named model.FBX is
		/// rejected as an unknown extension.
		/// </summary>
		private class FormatInfo
		{
			public ExportFormat format;
			public string assimpFormatId;
		};

		/// <summary>
		/// Matched against the exact runtime type, so a subclass of one of these types is not
		/// exported.
		/// </summary>
		private static readonly Type[] exportedSpaceObjectVCTypes = new Type[]
		{
			typeof(PropVC),
			typeof(CubitVC),
			typeof(GroupVC),
		};

		private static readonly Prop.PropType[] exportedPropTypes = new Prop.PropType[]
		{
			Prop.PropType.MODEL,
			Prop.PropType.IMAGE,
		};
		private static readonly string[] meshFilterProperties = new string[]
		{
			"sharedMesh"
		};

		private static readonly string[] meshRendererProperties = new string[]
		{
			"sharedMaterials"
		};

		/// <summary>
		/// Only these two component types are copied. Every other component on a source object is
		/// left out of the export.
		/// </summary>
		private static readonly Dictionary<Type, ObjectCloneInfo> componentCloneInfo = new Dictionary<Type, ObjectCloneInfo>()
		{
			{
				typeof(MeshFilter),
				new ObjectCloneInfo(typeof(MeshFilter), null, ContentExporter.meshFilterProperties, null)
			},
			{
				typeof(MeshRenderer),
				new ObjectCloneInfo(typeof(MeshRenderer), null, ContentExporter.meshRendererProperties, null)
			},
		};

		private struct ObjectCloneInfo
		{
			public delegate void CustomCloneAction(object src, object dst);

			public FieldInfo[] fields;

			public PropertyInfo[] properties;

			public CustomCloneAction customCloneAction;

			public ObjectCloneInfo(Type type, string[] fieldNames, string[] propertyNames, CustomCloneAction customCloneAction)
			{
				this.fields = ((fieldNames == null)
					? null
					: fieldNames.Select(new Func<string, FieldInfo>(type.GetField)).ToArray<FieldInfo>());
				this.properties = ((propertyNames == null)
					? null
					: propertyNames.Select(new Func<string, PropertyInfo>(type.GetProperty)).ToArray<PropertyInfo>());
				this.customCloneAction = customCloneAction;
			}

			/// <summary>
			/// Values are assigned as they are read, so the clone's sharedMesh and sharedMaterials
			/// refer to the same mesh and material objects as the source.
			/// </summary>
			public void Clone(object src, object dst)
			{
				if (this.fields != null)
				{
					foreach (FieldInfo fieldInfo in this.fields)
					{
						fieldInfo.SetValue(dst, fieldInfo.GetValue(src));
					}
				}
				if (this.properties != null)
				{
					foreach (PropertyInfo propertyInfo in this.properties)
					{
						propertyInfo.SetValue(dst, propertyInfo.GetValue(src));
					}
				}
				ObjectCloneInfo.CustomCloneAction customCloneAction = this.customCloneAction;
				if (customCloneAction == null)
				{
					return;
				}
				customCloneAction(src, dst);
			}
		}

		static GameObject CreateCloneDst(GameObject src, bool topLevel)
		{
			// The new object starts with no parent and the caller reparents it. The local position
			// and rotation copied here then apply relative to that new parent.
			GameObject dst = new GameObject(src.name);

			Transform srcTransform = src.transform;
			Transform dstTransform = dst.transform;

			// Always preserve transform relative to srcTransform's parent.
			dstTransform.localPosition = srcTransform.localPosition;
			dstTransform.localRotation = srcTransform.localRotation;
			// Normalize local scale for the top level object only.
			dstTransform.localScale = topLevel ? Vector3.one : srcTransform.localScale;

			return dst;
		}

		static Transform CloneExportedHierarchy(Transform root, bool topLevel)
		{
			GameObject src = root.gameObject;

			// Clone destination object
			GameObject dst = null;

			// Clone components of interest
			foreach (KeyValuePair<Type, ObjectCloneInfo> item in ContentExporter.componentCloneInfo)
			{
				Type componentType = item.Key;
				Component srcComponent = src.GetComponent(componentType);
				if (!srcComponent)
				{
					continue;
				}
				// The destination is created lazily. An object with neither copied components nor
				// exportable descendants yields null and is pruned from its parent's clone.
				if (!dst)
				{
					dst = CreateCloneDst(src, topLevel);
				}
				Component dstComponent = dst.AddComponent(componentType);
				item.Value.Clone(srcComponent, dstComponent);
			}

			// Clone child objects
			foreach (Transform child in root)
			{
				// CanExport receives this call's topLevel value. Direct children of the top-level
				// root therefore need a whitelisted SpaceObjectVC, while deeper objects without
				// one are allowed through.
				if (!CanExport(child, topLevel))
				{
					continue;
				}
				Transform cloneChild = CloneExportedHierarchy(child, false);
				if (!cloneChild)
				{
					continue;
				}
				if (!dst)
				{
					dst = CreateCloneDst(src, topLevel);
				}
				cloneChild.SetParent(dst.transform, false);
			}

			if (!dst)
			{
				return null;
			}

			PaintableVC paintable = src.GetComponent<PaintableVC>();
			if (paintable && paintable.color.a >= 0)
			{
				var exp = dst.AddComponent<ExportInfo>();
				exp.paintColor = paintable.color;
			}

			// Return the clone/clones of this object
			return dst.transform;
		}
		/// <summary>
		/// An object with a SpaceObjectVC must pass both the type whitelist and the prop-type
		/// whitelist. An object without one is refused only at the top level. An object whose
		/// ExportSettings component is disabled is always refused.
		/// </summary>
		static bool CanExport(Transform transform, bool topLevel)
		{
			// Ignore objects whose VC types we're not interested
			SpaceObjectVC vc = transform.GetComponent<SpaceObjectVC>();
			if (vc)
			{
				// Ensure the VC type is in the whitelist
				if (!exportedSpaceObjectVCTypes.Contains(vc.GetType()))
				{
					return false;
				}
				// Ensure prop type is in the whitelist, if known
				if (vc is PropVC propVC && !exportedPropTypes.Contains(propVC.propType))
				{
					return false;
				}
			}
			else
			{
				if (topLevel)
				{
					// If we're being asked to export the top-level object, it must not be unknown
					return false;
				}
			}

			// Ignore objects that are disabled
			var exportSettings = transform.gameObject.GetComponent<ExportSettings>();
			if (exportSettings != null && exportSettings.enabled == false)
				return false;

			return true;
		}

		public static WildTask CreateExportSpaceTask(string filename, Transform spaceRoot, ExportRequestParams erp)
		{
			// Space export queues DoExport on the thread pool, so the task's delegate returns at
			// once. Comment export runs inline on whichever thread invokes the delegate.
			if (erp.mode == ExportRequestMode.Space)
			{
				// For space export, we do the export on a background thread
				return new WildTask(
					delegate (WildTask task)
					{
						ThreadPool.QueueUserWorkItem(
							delegate (System.Object param)
							{
								DoExport(task, filename, spaceRoot, erp);
							}
						);
					}
				);
			}
			else
			{
				// For comments, the export must run on the main thread
				return new WildTask(
					delegate (WildTask task)
					{
						DoExport(task, filename, spaceRoot, erp);
					}
				);
			}
		}

		public static void DoExport(WildTask task, string filename, Transform spaceRoot, ExportRequestParams erp)
		{
			try
			{
				if (!String.IsNullOrEmpty(filename))
				{
					if (erp.mode == ExportRequestMode.Space)
					{
						// The extension is taken without its dot. A name with no extension makes
						// Substring throw, which ends in the generic error message below.
						string extension = Path.GetExtension(filename).Substring(1);

						// Retrieve the format info
						FormatInfo formatInfo;
						if (!ContentExporter.formatInfo.TryGetValue(extension, out formatInfo))
						{
							throw new Exception("Unknown extension : " + extension);
						}

						// Create an exportable hierarchy on the main unity thread.
						AutoResetEvent wait = new AutoResetEvent(false);
						Transform exportRoot = null;
						// Unity objects are created and destroyed on the main thread, so this
						// worker blocks on the shared event until the clone exists.
						UnityThread.ExecuteOnMainThreadAndWait(wait, delegate ()
						{
							exportRoot = ContentExporter.CloneExportedHierarchy(spaceRoot, true);
						});

						// A null clone means nothing passed the filters, and this is reported as
						// an error that names the request.
						if (exportRoot != null)
						{
							// Assimp Export into user directory
							AssimpExporter exporter = new AssimpExporter();
							exporter.Export(exportRoot, formatInfo.assimpFormatId, filename);

							// Destroy exportRoot on main thread
							UnityThread.ExecuteOnMainThreadAndWait(wait, delegate ()
							{
								UnityEngine.Object.Destroy(exportRoot.gameObject);
							});
						}
						else
						{
							// Ensure failure if there's nothing to export
							throw new WildException(erp.name + " contains no exportable geometry");
						}
					}
				}
				else
				{
					// If we got no filename back, treat this as a cancellation
					task.Cancel();
					// An empty filename means the dialog was dismissed. The task is cancelled and
					// finished as an error without touching the space.
					task.Finish(WildTask.Status.Error, "Export cancelled");
					return;
				}

				// Mark task as successful
				if (erp.mode == ExportRequestMode.Space)
				{
					task.Finish(WildTask.Status.Success, "Exported " + Path.GetFileName(filename), null);
				}
			}
			catch (Exception e)
			{
				// A WildException with a non-empty message supplies the task's message; any other
				// exception gets this generic text. In both cases the exception itself is passed
				// along.
				string message = "An unexpected error occured while exporting " + erp.name;
				if (e is WildException we)
				{
					if (!string.IsNullOrEmpty(we.Message))
						message = we.Message;
				}
				task.Finish(WildTask.Status.Error, message, e);
			}
		}

		public static void PromptForFilename(string defaultName, ExportRequestMode mode, Action<bool, string> callback)
		{
			// Invalid characters are stripped first, and a name left blank after that falls back
			// to "untitled".
			if (!string.IsNullOrWhiteSpace(defaultName))
				defaultName = PathUtils.ReplaceInvalidAndUnwantedChars(defaultName, "");

			if (string.IsNullOrWhiteSpace(defaultName))
				defaultName = "untitled";

			if (mode == ExportRequestMode.Space)
			{
				var writePanel = FileBrowserExtensions.SaveFilePanel(
					"Export to",
					"Export space",
					null, defaultName, formatInfo.Keys.ToArray(), null,
					callback);

				writePanel.Modal();
			}
			else if (mode == ExportRequestMode.Comments)
			{
				string[] extentions = { "pdf" };
				var writePanel = FileBrowserExtensions.SaveFilePanel("Export to",
					"Export Comments",
					null, defaultName + "_Comments", extentions, null,
					callback);

				writePanel.Modal();
			}
		}

	}
}
