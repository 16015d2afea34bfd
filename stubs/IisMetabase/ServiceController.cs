// Stand-in for the W3SVC Windows service as System.ServiceProcess.ServiceController controls it,
// with only the members the registration program calls. A service runs until Stop and runs again
// after Start; the state lives in this process.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	public class ServiceController
	{
		private static readonly Dictionary<string, ServiceControllerStatus> Services = new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

		private readonly string _name;

		public ServiceController(string name)
		{
			_name = name;
		}

		private ServiceControllerStatus Status
		{
			get
			{
				lock (Services)
				{
					ServiceControllerStatus status;
					return Services.TryGetValue(_name, out status) ? status : ServiceControllerStatus.Running;
				}
			}
			set
			{
				lock (Services)
					Services[_name] = value;
			}
		}

		public void Stop()
		{
			Status = ServiceControllerStatus.Stopped;
		}

		public void Start()
		{
			Status = ServiceControllerStatus.Running;
		}

		/// <summary>
		/// Returns once the service has the status; throws TimeoutException when it does not have it
		/// within the time given.
		/// </summary>
		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			DateTime end = DateTime.UtcNow + timeout;
			while (Status != desiredStatus)
			{
				if (DateTime.UtcNow >= end)
					throw new TimeoutException("Time out has expired and the operation has not been completed.");
				Thread.Sleep(100);
			}
		}
	}

	public class TimeoutException : SystemException
	{
		public TimeoutException(string message) : base(message)
		{
		}
	}
}
