/*
 * Pins carry a single value into or out of a node; each setter casts the incoming object to the
 * pin's type and marks the pin set. TransferDataToNextNode copies an output pin's value into every
 * connected pin. Each pin kind decides which target kinds it accepts, and for any other target it
 * logs an error and skips that pin. Generic pins accept any target and leave type checking to the
 * target setter's cast.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild.Pipeline
{
	public abstract class ImporterPipelinePin
	{
		public enum Type
		{
			GameObject,
			String,
			Boolean,
			ModelViewer,
			Generic
		}

		public ImporterPipelineNode node;

		public List<ImporterPipelinePin> nextPins = new List<ImporterPipelinePin>();
		/// <summary>
		/// Becomes true on any assignment, including null for reference pins, and no shown code
		/// clears it; the node's readyToRun depends on it.
		/// </summary>
		public bool isSet { get; protected set; }

		public void TransferDataToNextNode()
		{
			foreach (ImporterPipelinePin pin in nextPins)
			{
				TransferDataToNextPin(pin);
			}
		}

		public abstract Type type { get; }
		internal abstract System.Type InternalType { get; }
		public abstract object data { get; set; }
		protected abstract void TransferDataToNextPin(ImporterPipelinePin nextPin);
	}

	public class GameObjectPin : ImporterPipelinePin
	{
		GameObject _data;
		public override object data
		{
			get { return _data; }
			set
			{
				_data = (GameObject)value;
				isSet = true;
			}
		}

		public override Type type => Type.GameObject;

		protected override void TransferDataToNextPin(ImporterPipelinePin nextPin)
		{
			switch (nextPin.type)
			{
				case Type.GameObject:
				case Type.Generic:
					nextPin.data = data;
					break;
				default:
					Debug.LogError("Can not transfer from GameObject to: " + nextPin.type);
					break;
			}
		}

		internal override System.Type InternalType => typeof(GameObject);
	}

	public class ModelViewerPin : ImporterPipelinePin
	{
		ModelViewer _data;
		public override object data
		{
			get { return _data; }
			set
			{
				_data = (ModelViewer)value;
				isSet = true;
			}
		}

		public override Type type => Type.ModelViewer;

		protected override void TransferDataToNextPin(ImporterPipelinePin nextPin)
		{
			switch (nextPin.type)
			{
				case Type.GameObject:
					// A ModelViewer feeding a GameObject pin passes the gameObject of its current
					// model; a Generic target is not accepted.
					nextPin.data = _data.currentModel.gameObject;
					break;
				case Type.ModelViewer:
					nextPin.data = _data;
					break;
				default:
					Debug.LogError("Can not transfer from GameObject to: " + nextPin.type);
					break;
			}
		}

		internal override System.Type InternalType => typeof(ModelViewer);
	}

	public class BooleanPin : ImporterPipelinePin
	{
		bool? boolValue;

		public override Type type => Type.Boolean;

		public override object data
		{
			get { return boolValue; }
			set
			{
				// Assigning null throws on the unboxing cast before isSet changes.
				boolValue = (bool)value;
				isSet = true;
			}
		}

		protected override void TransferDataToNextPin(ImporterPipelinePin nextPin)
		{
			switch (nextPin.type)
			{
				case Type.Boolean:
				case Type.Generic:
					nextPin.data = data;
					break;
				default:
					Debug.LogError("Can not transfer from bool to: " + nextPin.type);
					break;
			}
		}

		internal override System.Type InternalType => typeof(bool);
	}

	public class StringPin : ImporterPipelinePin
	{
		string _data;
		public override object data
		{
			get { return _data; }
			set
			{
				_data = (string)value;
				isSet = true;
			}
		}

		public override Type type => Type.String;

		protected override void TransferDataToNextPin(ImporterPipelinePin nextPin)
		{
			switch (nextPin.type)
			{
				case Type.String:
				case Type.Generic:
					nextPin.data = data;
					break;
				default:
					Debug.LogError("Can not transfer from String to: " + nextPin.type);
					break;
			}
		}

		internal override System.Type InternalType => typeof(string);
	}

	public class ImporterPipelineValuePin<T> : ImporterPipelinePin where T : struct
	{
		public override Type type => Type.Generic;

		/// <summary>
		/// Nullable, so the getter can return null until a value has been assigned.
		/// </summary>
		public T? typedData;

		public override object data
		{
			get
			{
				if (typedData == null) return null;
				else return typedData.Value;
			}
			set
			{
				typedData = (T)value;
				isSet = true;
			}
		}

		protected override void TransferDataToNextPin(ImporterPipelinePin nextPin)
		{
			// There is no type check here, so the target setter's cast decides: a ValuePin<int>
			// feeding a StringPin throws InvalidCastException inside the StringPin setter.
			nextPin.data = data;
		}

		internal override System.Type InternalType => typeof(T);
	}

	/**
	 * Pin for generic classes
	 */
	public class ImporterPipelinePin<T> : ImporterPipelinePin where T : class
	{
		public override Type type => Type.Generic;

		public T typedData;

		public override object data
		{
			get { return typedData; }
			set
			{
				typedData = (T)value;
				isSet = true;
			}
		}

		protected override void TransferDataToNextPin(ImporterPipelinePin nextPin)
		{
			// This is also unchecked: an ImporterPipelinePin<string> value fits a StringPin
			// target, while a BooleanPin target throws on its cast.
			nextPin.data = data;
		}

		internal override System.Type InternalType => typeof(T);
	}
}
