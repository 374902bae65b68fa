/*
 * Checks sign-in and sessions. Valid Basic credentials open one session per user and device, and
 * refused credentials answer 401 without creating one. Invalidated or idle sessions are removed
 * together with their runtime connection, and an invalidated session refuses writes. The Project
 * property reaches the Demo project's sessions by reading the service container's private
 * projectServices dictionary through reflection.
 */
using System;
using System.Threading;
using Everywhere.Service;
using Everywhere.Service.Service;
using Xunit;
using RuntimeStandIn;

namespace Everywhere.Tests
{
    public class SignInTests
    {
        internal static ZenonProjectServiceContainer Project
        {
            get
            {
                // Read on every access, from the container the service currently holds.
                var projectServices = typeof(ZenonServiceContainer).GetField("projectServices", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                return ((System.Collections.Generic.Dictionary<string, ZenonProjectServiceContainer>)projectServices.GetValue(ZenonServiceContainer.GetInstance()))["Demo"];
            }
        }

        [Fact]
        public void SignedInUserReadsData()
        {
            Service.Start();

            Response response = Service.Call("GET", "Variables", "operator@signin");

            Assert.Equal(200, response.Status);
            Assert.NotEmpty(response.Results);
            Assert.NotNull(Project.GetSession("operator@signin"));
        }

        [Fact]
        public void RefusedCredentialsAnswer401AndMakeNoSession()
        {
            Service.Start();

            // A wrong password, an empty user, a password that is not Base64, and no Authorization
            // header at all are each refused.
            Assert.Equal(401, Service.Call("GET", "Variables", "operator@refused", "wrong").Status);
            Assert.Equal(401, Service.Call("GET", "Variables", "", "secret").Status);
            Assert.Equal(401, Service.Call("GET", "Variables", "operator@refused", encryptedPassword: "not base64!").Status);
            Response none = Service.Call("GET", "Variables", null);
            Assert.Equal(401, none.Status);
            // The answer to a request without credentials carries a Basic challenge.
            Assert.StartsWith("Basic", none.Headers["WWW-Authenticate"]);
            Assert.Null(Project.GetSession("operator@refused"));
        }

        [Fact]
        public void WrongPasswordIsRefusedForAnExistingSessionToo()
        {
            Service.Start();
            Assert.Equal(200, Service.Get("Variables", "operator@existing").Status);

            // An existing session does not let a wrong password through.
            Assert.Equal(401, Service.Call("GET", "Variables", "operator@existing", "wrong").Status);
        }

        [Fact]
        public void EachDeviceHasItsOwnSession()
        {
            Service.Start();

            Assert.Equal(201, Service.Call("POST", "OnlineVariables", "operator@tablet1", body: "{\"Id\":3}").Status);

            Assert.Single(Service.Get("OnlineVariables", "operator@tablet1").Results);
            Assert.Empty(Service.Get("OnlineVariables", "operator@tablet2").Results);
            // The part before @ becomes the user id and the part after it the device id; tablet2's
            // session comes from its own read.
            ZenonDataServiceSession session = Project.GetSession("operator@tablet2");
            Assert.Equal("operator", session.userId);
            Assert.Equal("tablet2", session.deviceId);
        }

        [Fact]
        public void InvalidatedSessionIsRemovedWithItsConnection()
        {
            Service.Start();
            HostRuntime.SetMainThread();
            Assert.Equal(201, Service.Call("POST", "OnlineVariables", "operator@invalidate", body: "{\"Id\":5}").Status);
            Assert.True(HostRuntime.Connections("Demo").ContainsKey("EVERYWHERE_V:operator@invalidate"));

            Assert.Equal(204, Service.Call("POST", "Invalidate", "operator@invalidate").Status);
            // Invalidate leaves the session in place; RemoveExpiredSessions then removes it along
            // with its EVERYWHERE_V connection.
            ZenonServiceControl.RemoveExpiredSessions();

            Assert.Null(Project.GetSession("operator@invalidate"));
            Assert.False(HostRuntime.Connections("Demo").ContainsKey("EVERYWHERE_V:operator@invalidate"));
            // This read signs the user in again, which creates a new session with no subscriptions
            // that is not expired.
            Assert.Empty(Service.Get("OnlineVariables", "operator@invalidate").Results);
            Assert.False(Project.GetSession("operator@invalidate").Expired);
        }

        [Fact]
        public void IdleSessionExpiresAndASessionInUseIsKept()
        {
            Service.Start();
            HostRuntime.SetMainThread();
            int timeout = ZenonDataServiceSession.TimeoutSeconds;
            try
            {
                // busy is read four times at 800 ms intervals. That lets 3.2 s pass without
                // touching idle, beyond the 2 s timeout, while busy was last used less than 1 s
                // before the sweep.
                ZenonDataServiceSession.TimeoutSeconds = 2;
                Assert.Equal(200, Service.Get("Variables", "operator@idle").Status);
                Assert.Equal(200, Service.Get("Variables", "operator@busy").Status);
                for (int i = 0; i < 4; i++)
                {
                    Thread.Sleep(800);
                    Assert.Equal(200, Service.Get("Variables", "operator@busy").Status);
                }

                ZenonServiceControl.RemoveExpiredSessions();

                Assert.Null(Project.GetSession("operator@idle"));
                Assert.NotNull(Project.GetSession("operator@busy"));
            }
            finally
            {
                // The timeout is static, so it is restored for the tests that follow.
                ZenonDataServiceSession.TimeoutSeconds = timeout;
            }
        }

        [Fact]
        public void ExpiredSessionRefusesWrites()
        {
            Service.Start();
            Assert.Equal(204, Service.Call("POST", "Invalidate", "operator@expired").Status);

            // After Invalidate the session refuses the subscription with 401 but still answers the
            // read.
            Assert.Equal(401, Service.Call("POST", "OnlineVariables", "operator@expired", body: "{\"Id\":5}").Status);
            Assert.Equal(200, Service.Get("Variables", "operator@expired").Status);
        }
    }
}
