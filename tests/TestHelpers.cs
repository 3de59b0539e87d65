using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using Evritra.VantageService.Utilities.Contract;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using ServiceHost;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("Tests.MachineStateFramework", "Tests")]

namespace Tests
{
    /// <summary>Every test's service data lives in one temporary VANTAGE_ROOT.</summary>
    public static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "vantage-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("VANTAGE_ROOT", Root);
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            // the user's local application data (Mono: XDG_DATA_HOME) of this test run alone
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "LocalAppData"));
        }

        /// <summary>
        /// A log's text, read so that the logger can still append: under Mono a reader that shares
        /// only reading makes a concurrent append fail, and the SDK logger drops that line.
        /// </summary>
        public static string ReadLog(string path, long from = 0)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                reader.BaseStream.Seek(from, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Signs the document (enveloped XML signature) with a new self-signed certificate of the
        /// given subject, and answers that certificate. Mono 6.8 has no CertificateRequest: the
        /// certificate comes from BouncyCastle.
        /// </summary>
        public static X509Certificate2 SignWithNewCertificate(XmlDocument doc, string subject)
        {
            var rsa = new RSACryptoServiceProvider(2048);
            var keys = DotNetUtilities.GetRsaKeyPair(rsa);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(new X509Name("CN=" + subject));
            generator.SetSubjectDN(new X509Name("CN=" + subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(keys.Public);
            var certificate = new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private)).GetEncoded());
            var signed = new SignedXml(doc) { SigningKey = rsa };
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(signed.GetXml());
            return certificate;
        }

        /// <summary>A host with the add-in of the given assembly loaded, as the service loads it.</summary>
        public static AddinHost HostOf(Assembly addinAssembly)
        {
            var host = new AddinHost();
            host.Load(addinAssembly.Location);
            return host;
        }

        /// <summary>The last line that the SDK logger wrote.</summary>
        public static string LastLogLine()
        {
            var newest = Directory.GetFiles(Path.Combine(Root, "Logs")).OrderBy(File.GetLastWriteTimeUtc).Last();
            return File.ReadAllLines(newest).Last();
        }

        /// <summary>The plug-in of the given assembly, created as the plug-in host creates it.</summary>
        public static PluginHost PluginOf(Assembly pluginAssembly)
        {
            return PluginHost.Load(pluginAssembly.Location);
        }

        public static Response Send(this AddinHost host, string contract, string command, string payload)
        {
            return host.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload }, null);
        }
    }

    /// <summary>
    /// xunit's own framework, which puts back at the end of a run what the tests changed in machine-wide
    /// places: the Mono registry (machine and user) and the program's common application data folder.
    /// xunit makes more than one framework in a run (discovery, execution, each in an application domain
    /// of its own), so the first one saves the places and the last one to end puts them back; each keeps
    /// a file in the saved folder while it lives.
    /// </summary>
    public sealed class MachineStateFramework : XunitTestFramework, IDisposable
    {
        private static readonly string[] Places =
        {
            "/etc/mono/registry",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra"),
        };
        private static readonly string Saved = Path.Combine(Path.GetTempPath(), "vantage-tests-machine");
        private static readonly string Frameworks = Path.Combine(Saved, "frameworks");
        private readonly string mine = Path.Combine(Frameworks, Guid.NewGuid().ToString("N"));

        public MachineStateFramework(IMessageSink sink) : base(sink)
        {
            lock (typeof(object))
            {
                if (!Directory.Exists(Frameworks))
                {
                    for (var i = 0; i < Places.Length; i++)
                        Copy(Places[i], Path.Combine(Saved, i.ToString()));
                    Directory.CreateDirectory(Frameworks);
                }
                File.WriteAllText(mine, "");
            }
            MessagingPluginManifest.Write();
        }

        void IDisposable.Dispose()
        {
            base.Dispose();
            lock (typeof(object))
            {
                File.Delete(mine);
                if (Directory.GetFiles(Frameworks).Length > 0)
                    return;
                for (var i = 0; i < Places.Length; i++)
                {
                    if (Directory.Exists(Places[i]))
                        Directory.Delete(Places[i], true);
                    Copy(Path.Combine(Saved, i.ToString()), Places[i]);
                }
                Directory.Delete(Saved, true);
            }
        }

        private static void Copy(string from, string to)
        {
            if (!Directory.Exists(from))
                return;
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var folder in Directory.GetDirectories(from))
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }

    /// <summary>A local HTTP service on 127.0.0.1 that answers every request through a handler.</summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public LocalHttpServer(Func<string, string, (int status, string json)> handler)
            : this(context => handler(context.Request.Url.PathAndQuery, new StreamReader(context.Request.InputStream).ReadToEnd()))
        {
        }

        /// <summary>A handler that reads the request's headers or sets the response's.</summary>
        public LocalHttpServer(Func<HttpListenerContext, (int status, string json)> handler)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUri);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var (status, json) = handler(context);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(json ?? "");
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public string BaseUri { get; }

        public void Dispose() => listener.Close();
    }
}
