/*
 * Routes Unity XR connect and disconnect events to three serialized XRInputDevice components
 * (head, left hand, right hand) and drives their per-frame work. OnEnable subscribes and then
 * hands over devices already present at the head and hand nodes. OnDisable disconnects them before
 * unsubscribing. A head connection also creates a manager prefab chosen by the loaded display
 * name, and currentSDKManager keeps at most one instance. OnBeforeDevicesEvent refreshes tracking
 * on all three devices, while SendInputEvents runs only for the hands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.XR;
using static Wild.VR;
using DeviceType = Wild.VR.DeviceType;


namespace Wild
{

public class XRInputTrackedDevices : MonoBehaviour, ITrackedDeviceManager
{
	[SerializeField]
	private XRInputDevice head;
	[SerializeField]
	private XRInputDevice leftHand;
	[SerializeField]
	private XRInputDevice rightHand;

	/// <summary>
	/// Loaded prefabs are cached here so later loads reuse them. currentSDKManager holds the single
	/// instantiated copy.
	/// </summary>
	GameObject picoSDKManager;
	GameObject oculusSDKManager;
	GameObject currentSDKManager;


	private void OnEnable()
	{
		InputDevices.deviceConnected += OnDeviceConnected;
		InputDevices.deviceDisconnected += OnDeviceDisconnected;

		InitDevices();
	}


	private void OnDisable()
	{
		ShutdownDevices();

		InputDevices.deviceConnected -= OnDeviceConnected;
		InputDevices.deviceDisconnected -= OnDeviceDisconnected;
	}


	private void InitDevices()
	{
		var hmdDevice = InputDevices.GetDeviceAtXRNode(XRNode.Head);
		if (hmdDevice.isValid)
		{
			Debug.Log(DumpDevice(hmdDevice));
			head.DeviceConnected(hmdDevice);

			// Floor tracking origin is requested only for a head found at enable time. A head
			// connected later through OnDeviceConnected doesn't request it.
			if (!hmdDevice.subsystem.TrySetTrackingOriginMode(TrackingOriginModeFlags.Floor))
				Debug.LogWarning("Unable to set tracking origin");

			// LoadSDKManager throws when a manager already exists, so each caller checks
			// currentSDKManager first.
			if (!currentSDKManager)
				LoadSDKManager();
		}

		var leftHandDevice = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
		if (leftHandDevice.isValid)
		{
			Debug.Log(DumpDevice(leftHandDevice));
			leftHand.DeviceConnected(leftHandDevice);
		}

		var rightHandDevice = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
		if (rightHandDevice.isValid)
		{
			Debug.Log(DumpDevice(rightHandDevice));
			rightHand.DeviceConnected(rightHandDevice);
		}
	}


	private void ShutdownDevices()
	{
		var hmdDevice = InputDevices.GetDeviceAtXRNode(XRNode.Head);
		if (hmdDevice.isValid)
			head.DeviceDisconnected(hmdDevice);

		var leftHandDevice = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
		if (leftHandDevice.isValid)
			leftHand.DeviceDisconnected(leftHandDevice);

		var rightHandDevice = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
		if (rightHandDevice.isValid)
			rightHand.DeviceDisconnected(rightHandDevice);
	}


	/// <summary>
	/// Head-mounted is checked before anything else. A controller also needs a Left or Right flag.
	/// Any other device, such as a controller with neither flag, is ignored by both the connect and
	/// disconnect handlers.
	/// </summary>
	private bool TryGetTargetTrackedDevice(InputDevice dev, out XRInputDevice trackedDev)
	{
		var characteristics = dev.characteristics;
		if (characteristics.HasFlag(InputDeviceCharacteristics.HeadMounted))
		{
			trackedDev = head;
			return true;
		}
		if (characteristics.HasFlag(InputDeviceCharacteristics.Controller))
		{
			if (characteristics.HasFlag(InputDeviceCharacteristics.Left))
			{
				trackedDev = leftHand;
				return true;
			}
			if (characteristics.HasFlag(InputDeviceCharacteristics.Right))
			{
				trackedDev = rightHand;
				return true;
			}
		}
		trackedDev = null;
		return false;
	}


	private void OnDeviceConnected(InputDevice dev)
	{
		Debug.Log($"Device Connected:\n{DumpDevice(dev)}");

		if (TryGetTargetTrackedDevice(dev, out var trackedDev))
		{
			if (trackedDev.type == DeviceType.Head)
			{
				if (!currentSDKManager)
					LoadSDKManager();
			}

			trackedDev.DeviceConnected(dev);
		}
	}


	private void OnDeviceDisconnected(InputDevice dev)
	{
		if (TryGetTargetTrackedDevice(dev, out var trackedDev))
			trackedDev.DeviceDisconnected(dev);
	}


	public void OnBeforeDevicesEvent()
	{
		head.QueryTrackingState();
		leftHand.QueryTrackingState();
		rightHand.QueryTrackingState();
	}


	/// <summary>
	/// Only the hands send input events, since the head gets no controller reader.
	/// </summary>
	public void SendInputEvents()
	{
		leftHand.SendInputEvents();
		rightHand.SendInputEvents();
	}


	/// <summary>
	/// Builds a multi-line text for logging with name, manufacturer, characteristics, each feature
	/// usage as type and name, and haptic capabilities when the device reports them. Buffer details
	/// appear only for devices that support buffers.
	/// </summary>
	private static string DumpDevice(InputDevice dev)
	{
		var build = new StringBuilder();
		var usages = new List<InputFeatureUsage>();

		build.AppendFormat("name: {0}\n", dev.name);
		build.AppendFormat("manufacturer: {0}\n", dev.manufacturer);
		build.AppendFormat("characteristics: {0}\n", dev.characteristics);

		build.Append("input feature usages:\n");
		dev.TryGetFeatureUsages(usages);
		for (int i = 0; i < usages.Count; i++)
		{
			var usage = usages[i];
			build.AppendFormat("  {0} {1}\n", usage.type, usage.name);
		}

		if (dev.TryGetHapticCapabilities(out var haptics))
		{
			build.Append("haptic capabilities:\n");
			build.AppendFormat("numChannels: {0}\n", haptics.numChannels);
			build.AppendFormat("supportsBuffer: {0}\n", haptics.supportsBuffer);

			if (haptics.supportsBuffer)
			{
				build.AppendFormat("bufferFrequencyHz: {0}\n", haptics.bufferFrequencyHz);
				build.AppendFormat("bufferMaxSize: {0}\n", haptics.bufferMaxSize);
				build.AppendFormat("bufferOptimalSize: {0}\n", haptics.bufferOptimalSize);
			}

			build.AppendFormat("supportsImpulse: {0}\n", haptics.supportsImpulse);
		}

		return build.ToString();
	}


	private void LoadSDKManager()
	{
		if (currentSDKManager)
			throw new System.NotSupportedException("An XR SDK Manager has already been loaded.");

		var xrDeviceName = XRSettings.loadedDeviceName;

		// If the display name matches no case or the prefab fails to load, currentSDKManager stays
		// empty, so a later head connection calls this again.
		switch (xrDeviceName)
		{
			case "PicoXR Display":
			{
				if (!picoSDKManager)
				{
					picoSDKManager = Resources.Load<GameObject>("PXRManager");
					if (!picoSDKManager)
					{
						Debug.LogError("Unable to load PXRManager");
						return;
					}
				}

				// Instantiated as a child of this object with worldPositionStays false, so it
				// takes local coordinates under this transform.
				currentSDKManager = Instantiate(picoSDKManager, transform, false);
				break;
			}

			case "oculus display":
			{
				if (!oculusSDKManager)
				{
					oculusSDKManager = Resources.Load<GameObject>("OVRManager");
					if (!oculusSDKManager)
					{
						Debug.LogError("Unable to load OVRManager");
						return;
					}
				}

				currentSDKManager = Instantiate(oculusSDKManager, transform, false);
				break;
			}
		}
	}
}

}
