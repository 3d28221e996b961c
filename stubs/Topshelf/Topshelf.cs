// Stand-in for the Topshelf service host, which no package registry here serves. It holds only
// the members that Program and SyncService call and hosts the service in the console: it
// constructs the service, starts it, waits for Control+C or HostControl.Stop, then stops it.
using System;
using System.Threading;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1
    }

    public interface HostControl
    {
        void Stop(TopshelfExitCode exitCode);
    }

    public static class HostFactory
    {
        /// <summary>
        /// Command-line arguments such as install, which Topshelf reads at this point, are not
        /// looked at; every run hosts the service in the console.
        /// </summary>
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            return host.Run();
        }
    }

    public class HostConfigurator : HostControl
    {
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private TopshelfExitCode _exitCode = TopshelfExitCode.Ok;
        private Func<TopshelfExitCode> _run;
        private string _serviceName;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            _run = () => service.Run(_serviceName, this, _stopped, () => _exitCode);
        }

        /// <summary>
        /// These three setters have empty bodies here, while in Topshelf they set the installed
        /// Windows service's account, description and display name.
        /// </summary>
        public void RunAsLocalSystem()
        {
        }

        public void SetDescription(string description)
        {
        }

        public void SetDisplayName(string displayName)
        {
        }

        public void SetServiceName(string serviceName)
        {
            _serviceName = serviceName;
        }

        public void Stop(TopshelfExitCode exitCode)
        {
            _exitCode = exitCode;
            _stopped.Set();
        }

        internal TopshelfExitCode Run()
        {
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                Stop(TopshelfExitCode.Ok);
            };
            return _run();
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        private Func<string, T> _factory;
        private Func<T, HostControl, bool> _start;
        private Action<T> _stop;

        public void ConstructUsing(Func<string, T> factory)
        {
            _factory = factory;
        }

        public void WhenStarted(Func<T, HostControl, bool> start)
        {
            _start = start;
        }

        public void WhenStopped(Action<T> stop)
        {
            _stop = stop;
        }

        internal TopshelfExitCode Run(string serviceName, HostControl host, WaitHandle stopped, Func<TopshelfExitCode> exitCode)
        {
            T service = _factory(serviceName);
            if (!_start(service, host))
            {
                return TopshelfExitCode.AbnormalExit;
            }

            stopped.WaitOne();
            _stop(service);
            return exitCode();
        }
    }
}
