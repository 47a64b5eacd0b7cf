/*
 * Checks live traffic between two devices in one space through the Port Api: the people list,
 * person data, direct messages, crowd notifications, and connection health across a broker
 * restart. Both pumps two Sdks together, since each side's messages move only while its Api.Update
 * runs. TwoInASpace supplies the pair and the space id, and the same fixture stops and starts the
 * broker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Port;
using Xunit;

namespace Tests.Server
{
    // Presence between devices in a space and the connection's health: run from Port.Api against the stand-in and mosquitto.
    [Collection("StandIn")]
    public class PresenceTests
    {
        readonly StandIn si;
        public PresenceTests(StandIn si) { this.si = si; }


        /// <summary>
        /// Calls Update on both every 10 ms until done returns true (result true) or ms run out
        /// (result false); the default is 15 s.
        /// </summary>
        static bool Both(Sdk a, Sdk b, Func<bool> done, int ms = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until)
            {
                a.api.Update(); b.api.Update();
                if (done()) return true;
                System.Threading.Thread.Sleep(10);
            }
            return false;
        }

        // presence: announce, the people list, person data, a direct message, a crowd notification; empty topics are refused
        [Fact]
        public void PresenceAcrossDevices()
        {
            // Registered before any person data are sent, so b can rebuild CameraSettings values
            // on receipt.
            Api.RegisterSerializer(() => new CameraSettings(), 201, "cr"); // person data travel under their Type()
            var (a, b, _) = si.TwoInASpace();
            using (a) using (b)
            {
                a.api.AnnouncePerson();
                // Each device must list the other's deviceid among its peers.
                Assert.True(Both(a, b, () => a.api.people.GetPeerIds().Contains(b.api.deviceid) && b.api.people.GetPeerIds().Contains(a.api.deviceid)), "people not seen");
                Assert.Equal(b.api.userid, a.api.GetPerson(b.api.deviceid).UserId);

                a.api.UpdatePersonData("cam", new CameraSettings { FOV = 42f });
                // b must find a's "cam" data as a CameraSettings with FOV 42.
                Assert.True(Both(a, b, () => (b.api.GetPerson(a.api.deviceid)?.GetData("cam") as CameraSettings)?.FOV == 42f), "person data not received");

                var direct = new List<string>();
                // Each direct message is recorded as topic:text.
                b.api.msg.Add<DirectMessage>("_dmsg", m => direct.Add(m.topic + ":" + m.text));
                a.api.DirectMessage(b.api.deviceid, "wave", "hello");
                Assert.True(Both(a, b, () => direct.Count > 0), "direct message not received");
                Assert.Equal("wave:hello", direct[0]);

                var crowd = new List<CrowdNotified>();
                b.api.msg.Add<CrowdNotified>("_crowdnotified", n => crowd.Add(n));
                a.api.NotifyCrowd("cheer", "yay");
                // b may hear other modes too; only the Peer copy is checked.
                Assert.True(Both(a, b, () => crowd.Any(n => n.Mode == CrowdNotified.Modes.Peer)), "crowd notification not received");
                Assert.Equal("yay", crowd.First(n => n.Mode == CrowdNotified.Modes.Peer).Message);

                // An empty topic makes both NotifyCrowd and DirectMessage throw at the call.
                Assert.ThrowsAny<Exception>(() => a.api.NotifyCrowd("", "x"));
                Assert.ThrowsAny<Exception>(() => a.api.DirectMessage(b.api.deviceid, "", "x"));
            }
        }

        // connection quality: REST (ping) and MQTT healthy; the broker drops and comes back, the SDK reconnects and
        //     live changes flow again; a server that does not answer shows as an error
        [Fact]
        public void ConnectionQualityAndReconnect()
        {
            var (a, b, space) = si.TwoInASpace();
            using (a) using (b)
            {
                Assert.True(a.Until(() => a.api.connectionQuality.restHealth == ConnectionQuality.Health.Ok && a.api.connectionQuality.mqttHealth == ConnectionQuality.Health.Ok));

                si.StopBroker();
                // Health leaves Ok once the broker is gone.
                Assert.True(a.Until(() => a.api.connectionQuality.mqttHealth != ConnectionQuality.Health.Ok), "broker drop not noticed");
                si.StartBroker();
                // Reconnecting is given 30 s on each device.
                Assert.True(a.Until(() => a.api.connectionQuality.mqttHealth == ConnectionQuality.Health.Ok, 30000), "no reconnect");
                Assert.True(b.Until(() => b.api.connectionQuality.mqttHealth == ConnectionQuality.Health.Ok, 30000), "no reconnect");
                // The fixture's own health report must show MQTT up again.
                Assert.True(a.Until(() => (bool)si.Get("standin/health")["mqtt"], 10000));
                // done is always false, so this just pumps both devices for one second.
                Both(a, b, () => false, 1000); // subscriptions renewed

                var u = new PropUpdate(); u.name.Set("After"); u.parentid.Set(space);
                var prop = a.api.CreateContent(u);
                Assert.True(Both(a, b, () => b.api.FindContent(prop.id) != null), "no live change after reconnect");
            }
            // A third Sdk whose server is overridden to an address where nothing answers.
            using var c = new Sdk(si, more: x => x.SetServer("http://127.0.0.1:9/"));
            Assert.True(c.Until(() => c.api.connectionQuality.restHealth == ConnectionQuality.Health.Error), "unreachable server not reported");
        }
    }
}
