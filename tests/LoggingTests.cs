/*
 * Checks what the service writes to the HostRuntime log at each level of its mask, and that a
 * $callback option wraps the JSON answer in a call to that function.
 */
using Everywhere.Service.Interop;
using Xunit;
using RuntimeStandIn;

namespace Everywhere.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void RequestsAreLoggedOnlyAtTheDebugLevels()
        {
            Service.Start();
            // The mask is global, so it is restored in finally for the tests that follow.
            int mask = HostRuntime.LogMask;
            try
            {
                // At the starting mask no request line names this user; the device name is unique,
                // so lines from other tests cannot match.
                Service.Get("Variables(2)", "operator@quiet");
                Assert.Empty(Service.LogLines("(operator@quiet)"));

                HostRuntime.LogMask = mask | (int)LogLevel.Debug;
                Service.Get("Variables(2)", "operator@debug");
                string[] lines = Service.LogLines("(operator@debug) 'GET: " + Service.Root + "Demo/Variables(2)'");
                // With Debug on, each request logs two lines: the request itself, then its outcome
                // ending in => OK.
                Assert.Equal(2, lines.Length);
                Assert.EndsWith("Variables(2)' => OK", lines[1]);

                HostRuntime.LogMask = mask | (int)(LogLevel.Debug | LogLevel.DeepDebug);
                Service.Call("POST", "OnlineVariables", "operator@deep", body: "{\"Id\":4}");
                Assert.NotEmpty(Service.LogLines("{\"Id\":4}"));
            }
            finally
            {
                HostRuntime.LogMask = mask;
            }
        }

        [Fact]
        public void JsonpWrapsTheAnswerInTheCallback()
        {
            Service.Start();

            // PublicKey is requested at the service root with no credentials at all.
            Response key = Service.Call("GET", "PublicKey?$format=json&$callback=cb", null, root: Service.Root);
            Response variables = Service.Get("Variables(5)?$format=json&$callback=show");

            Assert.StartsWith("cb(", key.Body);
            Assert.EndsWith(")", key.Body.TrimEnd());
            Assert.Contains("javascript", key.Headers["Content-Type"]);
            Assert.StartsWith("show(", variables.Body);
            Assert.Contains("Tank1_Level", variables.Body);
        }
    }
}
