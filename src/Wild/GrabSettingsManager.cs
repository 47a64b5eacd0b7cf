/*
 * Holds grab settings (grid and rotation snapping, surface snap, stay upright, axis align) for the
 * local player and for other players. The controller loads stored values from user settings and
 * writes each later change back. On every change it copies the values into one serializer and
 * sends it to the player output. The view takes such a serializer and copies its fields into its
 * own observable values.
 */
using Port;
using UnityEngine;
using Wild;

namespace Wild {
    // Controller
    
	class GrabSettingsController : IGrabSettingsController {
		/// <summary>
		/// Each setting is exposed twice on the same object: the explicit interface member gives
		/// writable access, and the public member gives read-only access.
		/// </summary>
		IUIntController IGrabSettingsController.gridSnapping { get { return _gridSnapping; } }
		public IUIntView gridSnapping => _gridSnapping;

		IUIntController IGrabSettingsController.rotationSnapping { get { return _rotationSnapping; } }
		public IUIntView rotationSnapping => _rotationSnapping;

		IBoolController IGrabSettingsController.surfaceSnap { get { return _surfaceSnap; } }
		public IBoolView surfaceSnap => _surfaceSnap;

		IBoolController IGrabSettingsController.stayUpRight { get { return _stayUpRight; } }
		public IBoolView stayUpRight => _stayUpRight;

		IBoolController IGrabSettingsController.axisAlign { get { return _axisAlign; } }
		public IBoolView axisAlign => _axisAlign;

		/// <summary>
		/// One serializer is reused for every send. Each handler overwrites only its own field, and
		/// UpdateNetwork sends the whole object.
		/// </summary>
		readonly GrabSettingsSerializer data = new GrabSettingsSerializer();
		UIntVC _gridSnapping = new UIntVC();
		UIntVC _rotationSnapping = new UIntVC();
		BoolVC _surfaceSnap = new BoolVC();
		BoolVC _stayUpRight = new BoolVC();
		BoolVC _axisAlign = new BoolVC();

        IPlayerOutput playerOutput;

        /// <summary>
        /// playerOutput must be set first, because every handler below sends through it. Each
        /// handler is subscribed and then called once, so the current values go out even if nothing
        /// changes. Values loaded by CloudGrabSettings that differ from the current ones then
        /// arrive through OnChanged.
        /// </summary>
        public void Init(PlayerController pc) {
			playerOutput = pc.GetOutput();

			CloudGrabSettings();

			gridSnapping.OnChanged += GridSnappingOnChanged;
			GridSnappingOnChanged(gridSnapping.Value);

			rotationSnapping.OnChanged += RotationSnappingOnChanged;
			RotationSnappingOnChanged(rotationSnapping.Value);

			surfaceSnap.OnChanged += SurfaceSnapOnChanged;
			SurfaceSnapOnChanged(surfaceSnap.Value);

			stayUpRight.OnChanged += StayuprightOnChanged;
			StayuprightOnChanged(stayUpRight.Value);

			axisAlign.OnChanged += AxisalignOnChanged;
			AxisalignOnChanged(axisAlign.Value);
		}

		/// <summary>
		/// These key strings must match the keys passed to each SetupCloudKey call in the callback.
		/// </summary>
		void CloudGrabSettings() {
			string[] keys = { "gts_snapping", "gts_rotationsnapping", "gts_surfacesnap", "gts_stayupright", "gts_axisalign" };

			Wildspace.port.ReadUserSettings(keys, response => {
                CloudKeyManagement.SetupCloudKeyInt(response, _gridSnapping, gridSnapping, "gts_snapping");
                CloudKeyManagement.SetupCloudKeyInt(response, _rotationSnapping, rotationSnapping, "gts_rotationsnapping");
                CloudKeyManagement.SetupCloudKeyBool(response, _surfaceSnap, surfaceSnap, "gts_surfacesnap");
                CloudKeyManagement.SetupCloudKeyBool(response, _stayUpRight, stayUpRight, "gts_stayupright");
                CloudKeyManagement.SetupCloudKeyBool(response, _axisAlign, axisAlign, "gts_axisalign");
            });
		}

		void GridSnappingOnChanged(uint dataValue) {
			// The uint to int cast wraps above int.MaxValue, so 4294967295 is sent as -1.
			data.gridsnapping = (int) dataValue;
			UpdateNetwork();
		}

		void RotationSnappingOnChanged(uint dataValue) {
			data.rotationsnapping = (int) dataValue;
			UpdateNetwork();
		}

		void SurfaceSnapOnChanged(bool dataValue) {
			data.surfacesnap = dataValue;
			UpdateNetwork();
		}

		void StayuprightOnChanged(bool dataValue) {
			data.stayupright = dataValue;
			UpdateNetwork();
		}

		void AxisalignOnChanged(bool dataValue) {
			data.axisalign = dataValue;
			UpdateNetwork();
		}

		/// <summary>
		/// Runs after each single field change, so changing several settings sends several updates.
		/// </summary>
		void UpdateNetwork() {
			playerOutput.UpdateData("GRs", data);
		}
	}

    // View

	class GrabSettingsView : IGrabSettingsView {
		public IUIntView gridSnapping { get { return _gridSnapping; } }
		public IUIntView rotationSnapping { get { return _rotationSnapping; } }
		public IBoolView surfaceSnap { get { return _surfaceSnap; } }
		public IBoolView stayUpRight { get { return _stayUpRight; } }
		public IBoolView axisAlign { get { return _axisAlign; } }

		readonly UIntVC _gridSnapping;
		readonly UIntVC _rotationSnapping;
		readonly BoolVC _surfaceSnap;
		readonly BoolVC _stayUpRight;
		readonly BoolVC _axisAlign;

		public GrabSettingsView () {
			_gridSnapping = new UIntVC();
			_rotationSnapping = new UIntVC();
			_surfaceSnap = new BoolVC();
			_stayUpRight = new BoolVC();
			_axisAlign = new BoolVC();
		}

		/// <summary>
		/// Anything other than a GrabSettingsSerializer, including null, is ignored and leaves the
		/// values as they are. Negative ints wrap when cast to uint, so -1 becomes 4294967295.
		/// </summary>
		public void OnGrabSettingsView (ISerializer data) {
			var grabSettingsSerializer = data as GrabSettingsSerializer;
			if (grabSettingsSerializer != null) {
				_gridSnapping.Value = (uint) grabSettingsSerializer.gridsnapping;
				_rotationSnapping.Value = (uint) grabSettingsSerializer.rotationsnapping;
				_surfaceSnap.Value = grabSettingsSerializer.surfacesnap;
				_stayUpRight.Value = grabSettingsSerializer.stayupright;
				_axisAlign.Value = grabSettingsSerializer.axisalign;
			}
		}
	}
}
