// Stand-in for Windows' service manager (System.ServiceProcess), compiled in place of Mono's,
// which throws NotImplementedException on Linux. It answers as a machine on which no service is
// installed: Status throws InvalidOperationException as for a missing service, and GetServices
// lists none. Only the members that the client calls are here.
using System;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Running = 4 }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name) { ServiceName = name; }
        public string ServiceName { get; }
        public ServiceControllerStatus Status { get { throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'."); } }
        public static ServiceController[] GetServices() { return new ServiceController[0]; }
        public void Dispose() { }
    }
}
