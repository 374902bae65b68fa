/*
 * Runs one service instance on a fixed port for all tests and gives them an HTTPS client; parallel
 * test runs are switched off because every test shares that instance, port and log. Start loads
 * the project into HostRuntime and starts the service, reusing a running instance when write
 * access and project match, and Stop undoes both. Call builds a Basic Authorization header from
 * the user and the password encrypted with the certificate's public key. It returns status, body
 * and headers for error answers as well. Every runtime log line is collected in Log, which is
 * never cleared, so tests find their own lines by text unique to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Everywhere.Service;
using Newtonsoft.Json.Linq;
using Xunit;
using RuntimeStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Everywhere.Tests
{
    /// <summary>
    /// Starts the service as the host does, over the runtime stand-in and the demo project, and
    /// calls it over HTTPS as a client does.
    /// </summary>
    public static class Service
    {
        public const ushort Port = 9443;
        public const string Certificate = "EverywhereTest";
        public static readonly string Root = "https://127.0.0.1:" + Port + "/zendata/";
        public static readonly string Demo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo.xml");
        /// <summary>
        /// The log sink fills this list and LogLines reads it, both under a lock on the list
        /// itself.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Null while nothing runs, so the next Start always loads.
        /// </summary>
        private static bool? runningWithWriteAccess;
        private static string runningProject;

        static Service()
        {
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
            HostRuntime.LogSink = line => { lock (Log) Log.Add(line); };
        }

        /// <summary>
        /// Makes sure the service runs with this write access over a fresh load of the project.
        /// </summary>
        public static void Start(bool writeAccess = true, string project = null, bool fresh = false)
        {
            project = project ?? Demo;
            // Skips the restart when the same write access and project are already running, unless
            // fresh is asked for.
            if (!fresh && runningWithWriteAccess == writeAccess && runningProject == project)
            {
                return;
            }
            Stop();
            HostRuntime.Load(project);
            Assert.True(ZenonServiceControl.Start(Port, Certificate, writeAccess));
            runningWithWriteAccess = writeAccess;
            runningProject = project;
        }

        public static void Stop()
        {
            ZenonServiceControl.Stop();
            HostRuntime.Unload();
            runningWithWriteAccess = null;
            runningProject = null;
        }

        public static string[] LogLines(string contains)
        {
            lock (Log) return Log.Where(l => l.Contains(contains)).ToArray();
        }

        public static X509Certificate2 FindCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Takes the first certificate with a matching subject name from the current user's
            // personal store; if none is found, the indexer throws.
            X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindBySubjectName, Certificate, false)[0];
            store.Close();
            return certificate;
        }

        /// <summary>
        /// The client's half of the sign-in: RSA-OAEP with the service's public key, in Base64.
        /// </summary>
        public static string Encrypt(string password)
        {
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)FindCertificate().PublicKey.Key;
            // true selects OAEP padding; the Base64 text is what goes after the colon in the Basic
            // credentials.
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), true));
        }

        public static Response Call(string method, string path, string user = "operator@test", string password = "secret",
            string body = null, string root = null, string encryptedPassword = null)
        {
            // Paths are resolved under the Demo project unless another root is given.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create((root ?? Root + "Demo/") + path);
            request.Method = method;
            request.Timeout = 20000;
            if (user != null)
            {
                // encryptedPassword lets a test send a raw value in place of the encrypted
                // password.
                string credentials = user + ":" + (encryptedPassword ?? Encrypt(password));
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            }
            // Every method other than GET gets a JSON content type and a length, which is 0 with
            // no body. The request stream is opened only when there are bytes to write.
            if (body != null || method != "GET")
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                if (bytes.Length > 0)
                {
                    using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return new Response { Status = (int)response.StatusCode, Body = reader.ReadToEnd(), Headers = response.Headers };
            }
        }

        public static Response Get(string path, string user = "operator@test")
        {
            return Call("GET", path, user);
        }
    }

    public class Response
    {
        public int Status;
        public string Body;
        public WebHeaderCollection Headers;

        /// <summary>
        /// Parsed anew from the d wrapper of the JSON answer on every access.
        /// </summary>
        public JToken D { get { return JObject.Parse(Body)["d"]; } }

        /// <summary>
        /// The entries of a feed.
        /// </summary>
        public JArray Results { get { return (JArray)D["results"]; } }
    }
}
