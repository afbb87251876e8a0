/*
 * Stand-in for System.ServiceProcess.ServiceController, whose Status is not implemented off Windows.
 * A service is the key Services/<name> of the IIS stand-in store, its Status property the state;
 * a service the store lacks throws, as a missing Windows service does.
 */
using System;
using IISStandIn;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                MetabaseKey key = MetabaseStore.Open().Find("Services/" + serviceName);
                if (key == null)
                {
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", serviceName));
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)key.GetValue("Status"), true);
            }
        }

        public void Dispose()
        {
        }
    }
}
