/*
 * Checks online-variable subscriptions per session: subscribing, change feeds by cookie, writes
 * that reach the runtime and other sessions, refusals for values the type cannot take or without
 * write access, and unsubscribing. The last two tests work on the session's data model directly.
 * They set its private updateCookie by reflection to move the counter across its quarter points
 * and across the wrap from int.MaxValue to int.MinValue.
 */
using System.Linq;
using System.Reflection;
using Everywhere.Service.Data;
using Newtonsoft.Json.Linq;
using Xunit;
using RuntimeStandIn;

namespace Everywhere.Tests
{
    public class OnlineVariableTests
    {
        [Fact]
        public void SubscribeListsTheCurrentValue()
        {
            Service.Start();

            Response created = Service.Call("POST", "OnlineVariables", "operator@subscribe", body: "{\"Id\":7}");

            Assert.Equal(201, created.Status);
            Assert.Equal(7, (int)created.D["Id"]);
            JToken listed = Service.Get("OnlineVariables", "operator@subscribe").Results.Single();
            // Id 7 is Line2_Counter, so the listed value must match what the runtime holds now.
            Assert.Equal(HostRuntime.GetValue("Line2_Counter"), (string)listed["Value"]);
            Assert.Equal("64", (string)listed["Status"]);
            // An Id the project does not have is refused with 404.
            Assert.Equal(404, Service.Call("POST", "OnlineVariables", "operator@subscribe", body: "{\"Id\":999}").Status);
        }

        [Fact]
        public void ChangesSinceACookie()
        {
            Service.Start();
            Service.Call("POST", "OnlineVariables", "operator@cookie", body: "{\"Id\":2}");
            Service.Call("POST", "OnlineVariables", "operator@cookie", body: "{\"Id\":6}");
            JArray all = Service.Get("UpdatedOnlineVariables?cookie=0", "operator@cookie").Results;
            Assert.Equal(2, all.Count);
            // Both subscriptions come back in the first feed; the first entry's Cookie marks the
            // point after which nothing has changed yet.
            int cookie = (int)all[0]["Cookie"];
            Assert.Empty(Service.Get("UpdatedOnlineVariables?cookie=" + cookie, "operator@cookie").Results);

            HostRuntime.SetValue("Tank1_Temperature", "30.5");

            // Only the Tank1_Temperature subscription, Id 6, changed, and a feed from its new
            // cookie is empty again.
            JToken changed = Service.Get("UpdatedOnlineVariables?cookie=" + cookie, "operator@cookie").Results.Single();
            Assert.Equal(6, (int)changed["Id"]);
            Assert.Equal("30.5", (string)changed["Value"]);
            Assert.Empty(Service.Get("UpdatedOnlineVariables?cookie=" + (int)changed["Cookie"], "operator@cookie").Results);
        }

        [Fact]
        public void WriteAValueReachesEverySubscribedSession()
        {
            Service.Start();
            Service.Call("POST", "OnlineVariables", "operator@writer", body: "{\"Id\":3}");
            // A second user subscribes to the same variable, so one session's write must show up
            // in the other session's read.
            Service.Call("POST", "OnlineVariables", "admin@reader", "admin123", body: "{\"Id\":3}");

            Assert.Equal(204, Service.Call("PUT", "OnlineVariables(3)", "operator@writer", body: "{\"Value\":\"42\"}").Status);

            Assert.Equal("42", HostRuntime.GetValue("Valve1_Position"));
            Assert.Equal("42", (string)Service.Call("GET", "OnlineVariables(3)", "admin@reader", "admin123").D["Value"]);
            Assert.NotEmpty(Service.LogLines("Variable 'Valve1_Position' value '42' written."));
        }

        [Fact]
        public void AValueTheTypeCannotTakeIsRefused()
        {
            Service.Start();
            Service.Call("POST", "OnlineVariables", "operator@badvalue", body: "{\"Id\":3}");

            Response response = Service.Call("PUT", "OnlineVariables(3)", "operator@badvalue", body: "{\"Value\":\"many\"}");

            Assert.Equal(500, response.Status);
            Assert.Contains("Error writing variable.", response.Body);
            Assert.NotEmpty(Service.LogLines("Variable 'Valve1_Position' value 'many 'could not be written."));
        }

        [Fact]
        public void WithoutWriteAccessValueWritesAndAlarmUpdatesAreRefused()
        {
            // Start compares the write access it last used, so asking for none restarts the
            // service.
            Service.Start(writeAccess: false);
            Service.Call("POST", "OnlineVariables", "operator@readonly", body: "{\"Id\":3}");
            string before = HostRuntime.GetValue("Valve1_Position");
            JToken alarm = Service.Get("Alarms", "operator@readonly").Results.Single(a => (int)a["Id"] == 2);

            Assert.Equal(403, Service.Call("PUT", "OnlineVariables(3)", "operator@readonly", body: "{\"Value\":\"7\"}").Status);
            Assert.Equal(403, Service.Call("PUT", AlarmTests.Key(alarm), "operator@readonly", body: "{\"Acknowledged\":true}").Status);

            // The refused requests leave both the runtime value and the alarm's Acknowledged flag
            // unchanged.
            Assert.Equal(before, HostRuntime.GetValue("Valve1_Position"));
            Assert.False((bool)Service.Get(AlarmTests.Key(alarm), "operator@readonly").D["Acknowledged"]);
            // Stopping resets the running state, so the next Start loads the service afresh.
            Service.Stop();
        }

        [Fact]
        public void UnsubscribeStopsTheChanges()
        {
            Service.Start();
            Service.Call("POST", "OnlineVariables", "operator@unsubscribe", body: "{\"Id\":1}");

            Assert.Equal(204, Service.Call("DELETE", "OnlineVariables(1)", "operator@unsubscribe").Status);

            // Once the only subscription is gone, the test expects this user's connection entry to
            // remain with a count of 0.
            Assert.Equal(0, HostRuntime.Connections("Demo")["EVERYWHERE_V:operator@unsubscribe"]);
            Assert.Empty(Service.Get("OnlineVariables", "operator@unsubscribe").Results);
            Assert.NotEmpty(Service.LogLines("Online variable '1' removed. Project='Demo', User='operator', DeviceId='unsubscribe'"));
        }

        /// <summary>
        /// Signs in as operator@device and subscribes each Id, then returns that session's model.
        /// The session exists only after the first request.
        /// </summary>
        private static ZenonDataModelSessionSpecific Subscribed(string device, params int[] ids)
        {
            Service.Start();
            foreach (int id in ids)
            {
                Service.Call("POST", "OnlineVariables", "operator@" + device, body: "{\"Id\":" + id + "}");
            }
            return SignInTests.Project.GetSession("operator@" + device).model;
        }

        private static void SetCookie(ZenonDataModelSessionSpecific model, int cookie)
        {
            // Setting the private counter directly lets a test start next to a boundary without
            // making billions of changes.
            typeof(ZenonDataModelSessionSpecific).GetField("updateCookie", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, cookie);
        }

        [Fact]
        public void CookieSkipsZeroAndPullsStoredCookiesForwardAtItsQuarterPoints()
        {
            ZenonDataModelSessionSpecific model = Subscribed("quarter", 2, 6);
            ZenonOnlineVariable stored = model.OnlineVariableMap[6];

            // From -1 the next change would give 0, which is skipped, so the cookie becomes 1;
            // reaching that quarter point raises a stored cookie below int.MinValue / 2 up to
            // int.MinValue / 2.
            SetCookie(model, -1);
            stored.cookie = int.MinValue / 2 - 5;
            HostRuntime.SetValue("Pump1_Speed", "1");
            Assert.Equal(1, model.UpdateCookie);
            Assert.Equal(int.MinValue / 2, stored.cookie);

            // At each later quarter point, stored cookies further back than the previous quarter
            // point are raised to it. At int.MaxValue / 2, -3 becomes 1 because 0 is skipped; at
            // int.MaxValue, 1 becomes int.MaxValue / 2; at int.MinValue / 2, 5 becomes
            // int.MaxValue.
            SetCookie(model, int.MaxValue / 2 - 1);
            stored.cookie = -3;
            HostRuntime.SetValue("Pump1_Speed", "2");
            Assert.Equal(1, stored.cookie);

            SetCookie(model, int.MaxValue - 1);
            HostRuntime.SetValue("Pump1_Speed", "3");
            Assert.Equal(int.MaxValue / 2, stored.cookie);

            SetCookie(model, int.MinValue / 2 - 1);
            stored.cookie = 5;
            HostRuntime.SetValue("Pump1_Speed", "4");
            Assert.Equal(int.MaxValue, stored.cookie);
        }

        [Fact]
        public void UpdatedOnlineVariablesAcrossTheWrap()
        {
            ZenonDataModelSessionSpecific model = Subscribed("wrap", 2);
            SetCookie(model, int.MaxValue - 1);
            HostRuntime.SetValue("Pump1_Speed", "100");
            int before = model.UpdateCookie;

            // From int.MaxValue the counter wraps to int.MinValue, yet the change made there still
            // counts as newer than int.MaxValue.
            HostRuntime.SetValue("Pump1_Speed", "200");

            Assert.Equal(int.MinValue, model.UpdateCookie);
            Assert.Single(model.UpdatedOnlineVariables(before));
            Assert.Empty(model.UpdatedOnlineVariables(model.UpdateCookie));
        }
    }
}
