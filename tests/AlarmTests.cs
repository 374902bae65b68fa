/*
 * Checks alarms and events through the service's OData feeds: the demo project's alarms with their
 * navigation links, change feeds that return only entries newer than a cookie, acknowledging and
 * commenting over PUT, and the failure when the runtime no longer holds an alarm. Each test raises
 * alarms with HostRuntime.RaiseAlarm and then checks what the service answers and what it writes
 * to the shared log.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using RuntimeStandIn;

namespace Everywhere.Tests
{
    public class AlarmTests
    {
        /// <summary>
        /// Builds the two-part key that addresses one alarm, Id plus TimeReceived with the L suffix
        /// of a 64-bit literal; Id 1 with TimeReceived 500 gives Alarms(Id=1,TimeReceived=500L).
        /// Other test classes use it too.
        /// </summary>
        internal static string Key(JToken alarm)
        {
            return "Alarms(Id=" + (int)alarm["Id"] + ",TimeReceived=" + (string)alarm["TimeReceived"] + "L)";
        }

        [Fact]
        public void AlarmsWithTheirFieldsAndChangesSinceACookie()
        {
            Service.Start();
            JArray all = Service.Get("UpdatedAlarms?cookie=0").Results;
            JToken drained = Service.Get("Alarms").Results.Single(a => (int)a["Id"] == 1);
            Assert.Equal("Tank 1 level high", (string)drained["Text"]);
            Assert.Equal("Drained", (string)drained["Comment"]);
            Assert.True((bool)drained["Acknowledged"]);
            Assert.Equal("Tank1_Level", (string)Service.Get(Key(drained) + "/Variable").D["Name"]);
            Assert.Equal("Tanks", (string)Service.Get(Key(drained) + "/AlarmGroup").D["Name"]);
            Assert.Equal("Critical", (string)Service.Get(Key(drained) + "/AlarmClass").D["Name"]);
            // Cookie 0 returns every alarm; the first entry's Cookie serves as the point after
            // which nothing has changed, as the empty feed on the next line confirms.
            int cookie = (int)all[0]["Cookie"];
            Assert.Empty(Service.Get("UpdatedAlarms?cookie=" + cookie).Results);

            int id = HostRuntime.RaiseAlarm("Pump1_Speed", "Pump 1 too fast");

            // Only the newly raised alarm is newer than that cookie, and it carries a cookie other
            // than the old one.
            JArray changed = Service.Get("UpdatedAlarms?cookie=" + cookie).Results;
            Assert.Equal(id, (int)changed.Single()["Id"]);
            Assert.Equal("Pump 1 too fast", (string)changed.Single()["Text"]);
            Assert.True((int)changed.Single()["Cookie"] != cookie);
        }

        [Fact]
        public void EventsAndChangesSinceACookie()
        {
            Service.Start();
            JArray events = Service.Get("Events").Results;
            Assert.Contains(events, e => (string)e["Text"] == "Project started");
            int cookie = (int)Service.Get("UpdatedEvents?cookie=0").Results[0]["Cookie"];

            // Raising an alarm also records an event with the alarm's text, which is then the only
            // event newer than the cookie.
            HostRuntime.RaiseAlarm("Tank1_Temperature", "Tank 1 too warm");

            JArray changed = Service.Get("UpdatedEvents?cookie=" + cookie).Results;
            Assert.Equal("Tank 1 too warm", (string)changed.Single()["Text"]);
        }

        [Fact]
        public void AcknowledgeAndCommentAnAlarm()
        {
            Service.Start();
            int id = HostRuntime.RaiseAlarm("Valve1_Position", "Valve 1 stuck");
            JToken alarm = Service.Get("Alarms").Results.Single(a => (int)a["Id"] == id);
            Assert.False((bool)alarm["Acknowledged"]);
            int cookie = (int)alarm["Cookie"];

            // Acknowledgement and comment go as separate PUTs; the alarm's earlier cookie then
            // finds it once, with both changes applied.
            Assert.Equal(204, Service.Call("PUT", Key(alarm), body: "{\"Acknowledged\":true}").Status);
            Assert.Equal(204, Service.Call("PUT", Key(alarm), body: "{\"Comment\":\"Freed it\"}").Status);

            JToken changed = Service.Get("UpdatedAlarms?cookie=" + cookie).Results.Single(a => (int)a["Id"] == id);
            Assert.True((bool)changed["Acknowledged"]);
            Assert.Equal("Freed it", (string)changed["Comment"]);
            Assert.NotEmpty(Service.LogLines("Valve1_Position, " + id + ", " + (string)alarm["TimeReceived"] + ") acknowledged."));
            Assert.NotEmpty(Service.LogLines("Set comment 'Freed it'for alarm (Valve1_Position"));
        }

        [Fact]
        public unsafe void AcknowledgingAnAlarmTheRuntimeDoesNotHoldFails()
        {
            Service.Start();
            Assert.Equal(200, Service.Get("Alarms", "operator@gone").Status);
            var model = SignInTests.Project.GetSession("operator@gone").model;
            int id = HostRuntime.RaiseAlarm("Batch_Name", "Batch missing");
            var alarm = model.StaticModel.GetAlarms(0).Single(a => a.Id == id);
            // The test relies on the last block of the runtime's alarm list being the alarm just
            // raised; taking it out leaves the service holding an alarm the runtime no longer has.
            var alarms = HostRuntime.Find("Demo").Alarms;
            System.IntPtr block = alarms.Last();
            alarms.Remove(block);
            try
            {
                Assert.Throws<System.Data.Services.DataServiceException>(() => model.AcknowledgeAlarm(alarm, true, "late"));
            }
            finally
            {
                // Putting the block back in finally keeps the list whole for later tests, even
                // when the assertion fails.
                alarms.Add(block);
            }

            // A single AcknowledgeAlarm call with a comment logs a failure for both the
            // acknowledgement and the comment.
            Assert.NotEmpty(Service.LogLines("Acknowledging alarm failed (Batch_Name, " + id));
            Assert.NotEmpty(Service.LogLines("Setting alarm comment failed (Batch_Name, " + id));
        }
    }
}
