// Stand-in for GarneVel.RpcServer, the server side of the app's RPC endpoint: one server a key on this
// machine, over a named pipe of that name. Start answers false when another process already serves the
// key; each request is one line "<caller pid>\t<request>" answered by the response. RpcClient's request
// without callbacks reaches it (TryRequest) before the add-in host.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace GarneVel
{
    public delegate bool RpcRequestHandler(string request, out string response, uint callerPid);

    public class RpcServer
    {
        private readonly string _key;
        private NamedPipeServerStream _first;
        private volatile bool _stopped;

        public RpcServer(string key)
        {
            _key = key;
        }

        public bool Start(RpcRequestHandler handler)
        {
            try
            {
                _first = new NamedPipeServerStream(_key, PipeDirection.InOut, 1);
            }
            catch (IOException)
            {
                return false;
            }

            new Thread(() => Serve(handler)) { IsBackground = true, Name = "RpcServer " + _key }.Start();
            return true;
        }

        public void Stop()
        {
            _stopped = true;
            try
            {
                // wakes the waiting server
                using (var client = new NamedPipeClientStream(".", _key, PipeDirection.InOut))
                {
                    client.Connect(100);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hands a request to the RpcServer that serves the endpoint on this machine, when one does (the
        /// desktop app's single instance, on Windows); false at once when none does.
        /// </summary>
        public static bool TryRequest(string endpointId, string request, out string response)
        {
            response = null;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || !File.Exists(@"\\.\pipe\" + endpointId))
            {
                return false;
            }

            try
            {
                using (var pipe = new NamedPipeClientStream(".", endpointId, PipeDirection.InOut))
                {
                    pipe.Connect(1000);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    writer.WriteLine(System.Diagnostics.Process.GetCurrentProcess().Id + "\t" + request);
                    response = new StreamReader(pipe).ReadToEnd().TrimEnd('\r', '\n');
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Serve(RpcRequestHandler handler)
        {
            var pipe = _first;
            while (!_stopped)
            {
                try
                {
                    pipe.WaitForConnection();
                    if (!_stopped)
                    {
                        var reader = new StreamReader(pipe);
                        var line = reader.ReadLine() ?? string.Empty;
                        var tab = line.IndexOf('\t');
                        uint.TryParse(tab < 0 ? "0" : line.Substring(0, tab), out var callerPid);
                        handler(line.Substring(tab + 1), out var response, callerPid);
                        var writer = new StreamWriter(pipe) { AutoFlush = true };
                        writer.WriteLine(response ?? string.Empty);
                        pipe.WaitForPipeDrain();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    pipe.Dispose();
                }
                if (!_stopped)
                {
                    pipe = new NamedPipeServerStream(_key, PipeDirection.InOut, 1);
                }
            }
        }
    }
}
