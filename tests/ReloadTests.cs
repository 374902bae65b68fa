/*
 * Checks that reloading a changed project keeps signed-in sessions. ReloadWith copies the demo
 * project to a temporary file and starts the service afresh over it. It then subscribes variables
 * 5 and 7, rewrites the file, and reloads through the service's pre- and post-reload handlers.
 */
using System.IO;
using System.Linq;
using Everywhere.Service;
using Xunit;
using RuntimeStandIn;

namespace Everywhere.Tests
{
    public class ReloadTests
    {
        /// <summary>
        /// Runs the service over a copy of the demo project, then reloads it with the changes made.
        /// </summary>
        private static void ReloadWith(string device, System.Func<string, string> change)
        {
            // The file name includes the device name, so each test works on its own copy.
            string project = Path.Combine(Path.GetTempPath(), "reload-" + device + ".xml");
            File.Copy(Service.Demo, project, true);
            // fresh forces a restart even when the same project path is already running.
            Service.Start(project: project, fresh: true);
            Service.Call("POST", "OnlineVariables", "operator@" + device, body: "{\"Id\":5}");
            Service.Call("POST", "OnlineVariables", "operator@" + device, body: "{\"Id\":7}");

            File.WriteAllText(project, change(File.ReadAllText(project)));
            HostRuntime.SetMainThread();
            HostRuntime.ReloadAll(ZenonServiceControl.OnPreProjectReload, ZenonServiceControl.OnPostProjectReload);
        }

        [Fact]
        public void ReloadShowsTheNewProjectToASignedInClient()
        {
            ReloadWith("reload", xml => xml.Replace("name=\"Tank1_Level\"", "name=\"Tank1_Volume\""));
            var session = SignInTests.Project.GetSession("operator@reload");

            Assert.Equal("Tank1_Volume", (string)Service.Get("Variables(5)", "operator@reload").D["Name"]);
            // The reload keeps the same session object instead of signing the client in again.
            Assert.Same(session, SignInTests.Project.GetSession("operator@reload"));
            Service.Stop();
        }

        [Fact]
        public void SubscriptionsOfRemainingVariablesSurviveAndOthersDrop()
        {
            // Removing the line that declares variable 7 drops its subscription. Variable 5 keeps
            // its subscription, still receives changes, and leaves one counted connection.
            ReloadWith("survive", xml => string.Join("\n", xml.Split('\n').Where(l => !l.Contains("id=\"7\" name=\"Line2_Counter\""))));

            Assert.Equal(new[] { 5 }, Service.Get("OnlineVariables", "operator@survive").Results.Select(v => (int)v["Id"]));
            int cookie = (int)Service.Get("UpdatedOnlineVariables?cookie=0", "operator@survive").Results[0]["Cookie"];
            HostRuntime.SetValue("Tank1_Level", "66");
            Assert.Equal("66", (string)Service.Get("UpdatedOnlineVariables?cookie=" + cookie, "operator@survive").Results.Single()["Value"]);
            Assert.Equal(1, HostRuntime.Connections("Demo")["EVERYWHERE_V:operator@survive"]);
            Service.Stop();
        }
    }
}
