using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Wild.Avatars;
using Xunit;

namespace Tests.UIView
{
    // The panels joined to what they show: a setting whose value is a Config entry, and the space's units reaching
    // the measurements shown in the space.
    public class PanelJoinTests : IDisposable
    {
        public PanelJoinTests()
        {
            // The player is reset both here and in Dispose, so every test starts and ends without
            // another test's objects or frames.
            Player.Reset();
            new GameObject("PortSdk").AddComponent<PortSdk>(); // Wildspace.port, whose msg router carries the messages
        }

        public void Dispose() => Player.Reset();


        // A measurement box shows lengths in the space's units; when the space's units switch (Units.UpdateUnits
        // sends "ws_SwitchUnits"), the box's labels follow.
        [Fact]
        public void MeasurementsFollowTheSpaceUnits()
        {
            var distance = new GameObject("distance");
            UIViewTests.Child<TextMeshPro>(distance.transform, "label");
            UIViewTests.Child<Jalvofen.LineObject>(distance.transform, "line");
            var distanceTemplate = distance.AddComponent<DistanceVC>();

            var boxObject = new GameObject("measurement");
            // The box stays inactive while its fields are set, so it wakes with its template and
            // target already in place.
            boxObject.SetActive(false);
            var box = boxObject.AddComponent<MeasurementBoxVC>();
            box.distanceTemplate = distanceTemplate;
            var target = new GameObject("target").transform;
            // The target's scale of 2×1×1 gives the three lengths: 2.00, 1.00 and 1.00 m, or 2 /
            // 0.3048 = 6.56 ft and 3.28 ft.
            target.localScale = new Vector3(2, 1, 1);
            box.autoFollowTarget = target;
            boxObject.SetActive(true);

            var units = new GameObject("units").AddComponent<Units>();
            string[] Labels() => boxObject.GetComponentsInChildren<TextMeshPro>().Select(t => t.text).ToArray();

            units.UpdateUnits(Port.Units.Meters);
            Player.Frame();
            Assert.Equal(new[] { "2.00 m", "1.00 m", "1.00 m" }, Labels());

            units.UpdateUnits(Port.Units.Feet);
            Player.Frame();
            Assert.Equal(new[] { "6.56 ft", "3.28 ft", "3.28 ft" }, Labels());

            // a box taken away hears no more
            boxObject.SetActive(false);
            // This switch is sent while the box is inactive; after reactivating and a frame, the
            // labels still read feet.
            units.UpdateUnits(Port.Units.Meters);
            boxObject.SetActive(true);
            Player.Frame();
            Assert.Equal(new[] { "6.56 ft", "3.28 ft", "3.28 ft" }, Labels());
        }
    }
}
