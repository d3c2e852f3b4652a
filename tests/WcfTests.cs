/*
 * Hosts an echo service over basic HTTP on a free loopback port and calls it through a channel
 * factory carrying PerformanceCounterEndpointBehavior. A recording trace listener then checks that
 * the single call wrote exactly one TimeSpan to Trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using TorviVia.Diagnostics.WCF;
using Xunit;

namespace TorviVia.Tests
{
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);
    }

    public class EchoService : IEchoService
    {
        public string Echo(string text)
        {
            return text;
        }
    }

    public class WcfTests
    {
        private class RecordingListener : TraceListener
        {
            /// <summary>
            /// Keeps the objects passed to WriteLine(object); the string overloads discard their
            /// text, so only objects end up here.
            /// </summary>
            public readonly List<object> Written = new List<object>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }

            public override void WriteLine(object o)
            {
                Written.Add(o);
            }
        }

        [Fact]
        public void EndpointBehaviorTimesEachCall()
        {
            // Binding to port 0 lets the system pick a free port, and the listener is stopped so
            // the service host can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var address = "http://127.0.0.1:" + port + "/echo";

            var host = new ServiceHost(typeof(EchoService));
            host.AddServiceEndpoint(typeof(IEchoService), new BasicHttpBinding(), address);
            host.Open();
            var trace = new RecordingListener();
            // Trace.Listeners is process-wide, so the listener is removed in finally even when an
            // assertion fails.
            Trace.Listeners.Add(trace);
            try
            {
                var factory = new ChannelFactory<IEchoService>(new BasicHttpBinding(), address);
                factory.Endpoint.Behaviors.Add(new PerformanceCounterEndpointBehavior());

                Assert.Equal("hello", factory.CreateChannel().Echo("hello"));

                Assert.IsType<TimeSpan>(Assert.Single(trace.Written));
                factory.Close();
            }
            finally
            {
                Trace.Listeners.Remove(trace);
                host.Close();
            }
        }
    }
}
