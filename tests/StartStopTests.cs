/*
 * Exercises starting and stopping the HTTPS service through the shared Service test helper. The
 * tests check the log messages, the return value of ZenonServiceControl.Start, and whether the
 * port answers. The tests share one static log and service, so each test sets that state itself
 * before acting.
 */
using System;
using Everywhere.Service;
using Xunit;

namespace Everywhere.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void StartLogsItsMessageAndAFailedStartLogsWhy()
        {
            // Stopping first ensures the following Start calls run against a stopped service.
            Service.Stop();
            RuntimeStandIn.HostRuntime.Load(Service.Demo);
            // Clearing under the lock leaves only this test's lines for LogLines to match.
            lock (Service.Log) Service.Log.Clear();

            // An unknown certificate name makes Start return false and log the exception naming
            // that certificate.
            Assert.False(ZenonServiceControl.Start(Service.Port, "NoSuchCertificate", true));
            Assert.NotEmpty(Service.LogLines("Starting Everywhere service failed with exception: Certificate 'NoSuchCertificate'"));

            Assert.True(ZenonServiceControl.Start(Service.Port, Service.Certificate, true));
            Assert.NotEmpty(Service.LogLines("Everywhere service started on HTTPS port " + Service.Port + "."));
            Assert.Equal(200, Service.Get("Variables").Status);
            Service.Stop();
        }

        [Fact]
        public void StopLogsItsMessageAndThePortNoLongerAnswers()
        {
            Service.Start(fresh: true);
            Assert.Equal(200, Service.Call("GET", "PublicKey", null, root: Service.Root).Status);
            lock (Service.Log) Service.Log.Clear();

            Service.Stop();

            Assert.NotEmpty(Service.LogLines("Everywhere service has been stopped."));
            // Once stopped, nothing answers the port, so the call throws instead of returning a
            // status.
            Assert.ThrowsAny<Exception>(() => Service.Call("GET", "PublicKey", null, root: Service.Root));
        }

        [Fact]
        public void PublicKeyIsTheCertificatesKeyAndAnUnknownSetIsNotFound()
        {
            Service.Start();

            Response response = Service.Call("GET", "PublicKey", null, root: Service.Root);

            Assert.Equal(200, response.Status);
            Assert.Single(response.Results);
            Assert.Equal(0, (int)response.Results[0]["Id"]);
            // The single result's Data holds the Base64 text of the certificate's public key
            // bytes.
            Assert.Equal(Convert.ToBase64String(Service.FindCertificate().GetPublicKey()), (string)response.Results[0]["Data"]);
            Assert.Equal(404, Service.Call("GET", "NoSuchSet", null, root: Service.Root).Status);
        }
    }
}
