/*
 * Uploads the model, video and thumbnail files of an imported object's props and content to Port,
 * then writes the returned file metadata to other contents sharing a file and ends the import. Run
 * queues one upload per distinct path and starts SubmitUploads. Each OnFileUploaded turns the
 * returned refs into set-metadata commands. When no uploads remain, FinalizeUpload adds the last
 * batch and RunCommands sends every batch. Uploads and batches share one in-flight budget, and the
 * first error stored in err stops both loops and finishes the node.
 */
using Jalvofen;
using Newtonsoft.Json;
using Port;
using System;
using System.Collections;
using System.Collections.Generic;
using Wild.Unity;
using Object = UnityEngine.Object;

namespace Wild.Pipeline
{
	public class UploadFilesNode : ImporterPipelineNode
	{
		public override string friendlyName => "Upload Files";

		/// <summary>
		/// Number of commands a builder holds before UpdateUploadEntry queues it as a batch and
		/// starts another.
		/// </summary>
		private int commandBatchLimit = 16;
		/// <summary>
		/// Slots still free for an upload or command batch: each start takes one and each
		/// successful completion returns one, so at most two are in flight.
		/// </summary>
		private int queuedUploadLimit = 2;

		public enum InPins
		{
			IMPORT_OBJECT,
			DUMMY_WAIT,
			END_IMPORT_ID,
			IMPORTTAG_STRING
		}

		public enum OutPins { IMPORT_OBJECT }

		private Error err;
		private List<UploadFileInput> uploadQueue = new List<UploadFileInput>();
		/// <summary>
		/// Maps each file path to the content whose upload carries it; paths are removed as uploads
		/// finish, so an empty map means none remain.
		/// </summary>
		private Dictionary<string, Content> uploadFiles = new Dictionary<string, Content>();
		private Dictionary<Content, UploadEntry> uploadEntries = new Dictionary<Content, UploadEntry>();
		private UnityEngine.GameObject obj;

		/// <summary>
		/// Kept per uploading content: metadataKeys holds upload keys still awaited, and listeners
		/// maps each content reusing the file to extra attributes for its copy.
		/// </summary>
		private class UploadEntry
		{
			public ISet<string> metadataKeys = new HashSet<string>();
			public IDictionary<Content, ICollection<KeyValuePair<string, Attributes>>> listeners = new Dictionary<Content, ICollection<KeyValuePair<string, Attributes>>>();
		}

		private CommandBuilder updateCommands = new CommandBuilder();
		private List<CommandBuilder> commandBatches = new List<CommandBuilder>();
		private int commandBatchesFinished;
		private UnityEngine.Coroutine timeout;

		public UploadFilesNode()
		{
			AddInPin(new GameObjectPin());
			AddInPin(new GameObjectPin()); //dummy wait, not used, just indicating import is done
			AddInPin(new StringPin()); //end import id 
			AddInPin(new StringPin()); //importtag
			AddOutPin(new GameObjectPin());
		}

		private string endImportId;

		/// <summary>
		/// Records the batch's error; only on success it returns a slot and counts the batch as
		/// done, which RunCommands waits for.
		/// </summary>
		private void OnCommandBatchFinished(Error err)
		{
			if(!active)
				return;

			this.err = err;

			if(!err.IsOk)
				return;

			queuedUploadLimit++;
			commandBatchesFinished ++;
		}

		private IEnumerator RunCommands()
		{
			foreach (CommandBuilder batch in commandBatches)
			{
				// Waits for a free slot; deactivation or an error ends the loop and skips the
				// remaining batches.
				while (active && err.IsOk && queuedUploadLimit == 0)
					yield return null;

				if (!active || !err.IsOk)
					break;

				queuedUploadLimit--;

				PortSdk.Instance.port.RunCommands(batch, OnCommandBatchFinished);
			}

			// Waits until every batch has reported; a failed batch leaves err not ok, so the loop
			// exits early and the node finishes with that error.
			while (active && err.IsOk && commandBatchesFinished < commandBatches.Count)
				yield return null;

			try
			{
				if (!err.IsOk)
					throw new PipelineException(err.message);

				FinishUpload(null);
			}
			catch (Exception e)
			{
				FinishUpload(e);
			}
		}

		/// <summary>
		/// Runs once no uploads remain, or on failure; on success the pending builder, plus an
		/// end-import command when an id was given, becomes the last batch.
		/// </summary>
		private void FinalizeUpload(Exception error)
		{
			if (error == null)
			{
				if (!String.IsNullOrEmpty(endImportId))
					updateCommands.AddEndImport(endImportId);

				commandBatches.Add(updateCommands);
				updateCommands = null;
				PortSdk.Instance.StartCoroutine(RunCommands());
			}
			else
			{
				FinishUpload(error);
			}
		}
		
		private void FinishUpload(Exception error)
		{
			// On success to upload, send out upload content
			if (this.active && error == null)
				this.outPins[0].data = obj;

			this.Finish(new NodeResult(error));
		}

		private void OnFileUploaded(UploadFileInput input, UploadFileOutput output, Error error)
		{
			try
			{
				if (!active)
				{
					return;
				}

				if (!error.IsOk)
				{
					this.err = error;
					// Storing the error stops SubmitUploads from starting more uploads; the throw
					// reaches the catch, which finishes the node through FinalizeUpload.
					throw new PipelineException(error.message, "Unable to upload files");
				}

				queuedUploadLimit++;

				if (error.IsOk)
					UpdateUploadEntry(uploadFiles[input.filepath], output.update);
				else
				{
					UnityEngine.Debug.LogError("Upload of " + input.filepath + " failed with error : " + output.error.message);
					CancelUploadEntry(uploadFiles[input.filepath], input.key);
				}
				uploadFiles.Remove(input.filepath);

				// Fraction of distinct files done: with 4 queued and 3 still pending it is (4 - 3)
				// / 4 = 0.25.
				progress.SetSegment(this.progressSegment, (double)(this.uploadQueue.Count - this.uploadFiles.Count) / (double)this.uploadQueue.Count);

				if (uploadFiles.Count == 0)
					FinalizeUpload(null);
			}
			catch (Exception e )
			{
				FinalizeUpload(e);
				return;
			}
		}

		private void CancelUploadEntry(Content content, string key)
		{
			if (uploadEntries.TryGetValue(content, out var entry))
			{
				entry.metadataKeys.Remove(key);
				if (entry.metadataKeys.Count == 0)
					uploadEntries.Remove(content);
			}
		}

		/// <summary>
		/// For each returned ref that reusing contents still wait for, copies its metadata to every
		/// listener under "&lt;content id&gt;_&lt;ref name&gt;", merged with that listener's
		/// attributes.
		/// </summary>
		private void UpdateUploadEntry(Content content, ContentUpdate update)
		{
			if (uploadEntries.TryGetValue(content, out var entry))
			{
				foreach (Ref r in update.refs)
				{
					if (entry.metadataKeys.Contains(r.name))
					{
						foreach (var kvp in entry.listeners)
						{
							var propContent = kvp.Key;
							var attributes = kvp.Value;

							var metadata = new Metadata(r.metadata);

							// transform is removed because glb models already have their own transforms baked in glb metadata

							metadata.Remove("transform");

							if(attributes != null) 
							{
								foreach(var item in attributes)
								{
									metadata.SetAttributes(item.Key, item.Value);
								}
							}

							updateCommands.AddSetMetadata(propContent.id + "_" + r.name, metadata, atomic: true);

							// A full builder is queued as a batch and replaced by a new builder
							// created from it.
							if (updateCommands.count >= commandBatchLimit)
							{
								commandBatches.Add(updateCommands);
								updateCommands = CommandBuilder.CreateFrom(updateCommands);
							}
						}

						entry.metadataKeys.Remove(r.name);
						if (entry.metadataKeys.Count == 0)
							uploadEntries.Remove(content);
					}
				}
			}
		}

		/// <summary>
		/// Only the first content naming a file path uploads it; later ones are recorded on that
		/// content's entry and get its metadata when the upload returns.
		/// </summary>
		private void QueueUploadFile(Content content, string key, string tag, string file, ICollection<KeyValuePair<string, Attributes>> metadataAttributes = null)
		{
			if (!uploadFiles.TryGetValue(file, out var fileContent))
			{
				// Setup the upload file here.

				this.uploadFiles[file] = content;

				var uploadFile = UploadFileInput.NewFile(content.id, key, file, null);

				if (!String.IsNullOrEmpty(tag))
					uploadFile.SetTag(tag);

				if (metadataAttributes != null)
				{
					foreach (var kvp in metadataAttributes)
						uploadFile.metadata.SetAttributes(kvp.Key, kvp.Value);
				}
				
				this.uploadQueue.Add(uploadFile);
				return;
			}
			// else
			if (!uploadEntries.TryGetValue(fileContent, out var entry))
				uploadEntries[fileContent] = entry = new UploadEntry();

			entry.metadataKeys.Add(key);
			entry.listeners[content] = metadataAttributes;
		}

		private IEnumerator SubmitUploads()
		{
			foreach (UploadFileInput fileInput in this.uploadQueue)
			{
				while (active && err.IsOk && queuedUploadLimit == 0)
					yield return null;

				if (!active || !err.IsOk)
					break;
				
				queuedUploadLimit--;
				
				// The lambda captures this iteration's fileInput, so each callback reports its own
				// file.
				var fileUploadedEvent = new FileUploaded((output, error) => OnFileUploaded(fileInput, output, error));

				PortSdk.Instance.port.UploadFile(fileInput, fileUploadedEvent);
			}
		}

		public override void Run(RunArgs args)
		{
			Begin();

			Exception error = null;

			try
			{
				obj = (UnityEngine.GameObject)this.inPins[(int)InPins.IMPORT_OBJECT].data;
				var contentMeta = obj.GetComponent<ContentMetadata>();

				endImportId = (string)inPins[(int)InPins.END_IMPORT_ID].data;
				var importtag = (string)inPins[(int)InPins.IMPORTTAG_STRING].data;

				if (!string.IsNullOrEmpty(importtag))
				{
					updateCommands.importTag = importtag;
				}

				var props = new List<PropMetadata>();
				obj.GetComponentsInChildren(props);

				foreach (PropMetadata propMeta in props)
				{
					// Props without an id, source or model file, or without matching content, are
					// skipped; all but the missing id are logged.
					if (string.IsNullOrEmpty(propMeta.id))
						continue;

					if (!propMeta.source)
						UnityEngine.Debug.LogError("PropMetadata " + propMeta.name + " has no source");
					else if (string.IsNullOrEmpty(propMeta.source.modelFile))
						UnityEngine.Debug.LogError("PropMetadata " + propMeta.name + " has no model file");
					else
					{
						var content = PortSdk.Instance.port.FindContent(propMeta.id);

						if (content == null)
							UnityEngine.Debug.LogError("No content for prop " + propMeta.name + " : " + propMeta.id);
						else
						{
							// Attributes for the model file's metadata: bounds always, transform
							// for shimmed props, layers when any are returned.
							var attributes = new List<KeyValuePair<string, Attributes>>(3);
							attributes.Add(new KeyValuePair<string, Attributes>("bounds", Prop.GetBoundsAttributes(propMeta.gameObject)));

							if (propMeta.hasShim || propMeta.shimT != UnityEngine.Vector3.zero)
								attributes.Add(new KeyValuePair<string, Attributes>("transform", Prop.GetTransformAttributes(propMeta.shimT, propMeta.shimQ, propMeta.shimS, propMeta.shimV)));

							var layerAttrubtes = Prop.GetLayerAttributes(propMeta.defaultLayer, propMeta.inheritedLayers);

							if (layerAttrubtes != null)
								attributes.Add(new KeyValuePair<string, Attributes>("lyrs", layerAttrubtes));

							QueueUploadFile(content, "GLTFX", null, propMeta.source.modelFile, attributes);
							if (!string.IsNullOrEmpty(propMeta.videoFile))
								QueueUploadFile(content, "VIDEO", null, propMeta.source.videoFile, null);
						}						
					}
				}

				if (contentMeta != null)
				{
					// A collection uploads a thumbnail for each library item that has one; other
					// content uploads its own thumbnail if set.
					if (contentMeta.IsCollection)
					{
						var collectionItems = new List<ContentMetadata>();
						contentMeta.GetLibraryItems(collectionItems);

						foreach (ContentMetadata itemMeta in collectionItems)
						{
							if (string.IsNullOrEmpty(itemMeta.thumbFile))
								continue;

							var content = PortSdk.Instance.port.FindContent(itemMeta.id);

							QueueUploadFile(content, "thumbnail", "thumbnail", itemMeta.thumbFile);
						}
					}
					else if (!string.IsNullOrEmpty(contentMeta.thumbFile))
					{
						var content = PortSdk.Instance.port.FindContent(contentMeta.id);

						QueueUploadFile(content, "thumbnail", "thumbnail", contentMeta.thumbFile);
					}
				}

				PortSdk.Instance.StartCoroutine(SubmitUploads());
			}
			catch (Exception e)
			{
				error = e;
			}

			// With nothing queued no upload callback will arrive, so the node finalizes here;
			// otherwise the last OnFileUploaded does it.
			if (error != null || this.uploadFiles.Count == 0)
				FinalizeUpload(error);
		}
	}
}
