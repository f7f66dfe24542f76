/*
 * Keeps one process-wide table that maps service names, ignoring case, to the callback of the
 * workflow serving that name, so requests arriving through an ASP.NET Core host reach the right
 * receiver. HttpReceiverService registers through AddExternalListener in Start, after
 * ContainsAlreadyRunningService confirms the name is free, and unregisters in Cancel and Close.
 * ProvideDataExternally hands a request to the registered Action. The single instance is created
 * lazily with double-checked locking.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Linq;

namespace DravaZo.Functions.Receivers
{
	public class ExternalHttpReceiverService
	{
		private static volatile ExternalHttpReceiverService instance;
		/// <summary>
		/// Keys ignore case, so "Orders" and "orders" name the same service.
		/// </summary>
		private ConcurrentDictionary<string, RunningExtenalHttpReciever> externalListeners = new ConcurrentDictionary<string, RunningExtenalHttpReciever>(StringComparer.InvariantCultureIgnoreCase);

		private static object syncRoot = new object();


		private ExternalHttpReceiverService()
		{
		}

		public static ExternalHttpReceiverService Instance
		{
			get
			{
				if (instance == null)
				{
					lock (syncRoot)
					{
						if (instance == null)
						{
							instance = new ExternalHttpReceiverService();
						}
					}
				}
				return instance;
			}
		}

		public string AdminClientCertificate { get; set; }

		public void AddExternalListener(string serviceName, RunningExtenalHttpReciever runningExtenalHttpReciever)
		{
			// On a duplicate name the stored entry is kept and only its Action is replaced, so its
			// WorkflowId stays that of the first registrant.
			externalListeners.AddOrUpdate(serviceName, runningExtenalHttpReciever, (string name, RunningExtenalHttpReciever existingRunningExtenalHttpReciever) =>
			{
				existingRunningExtenalHttpReciever.Action = runningExtenalHttpReciever.Action;
				return existingRunningExtenalHttpReciever;
			});
		}

		public void RemoveExternalListener(string serviceName, Guid workflowId)
		{
			// Removes only an entry owned by the given workflow, so a workflow cannot unregister a
			// name held by another one.
			if (externalListeners.ContainsKey(serviceName) && externalListeners[serviceName].WorkflowId == workflowId)
			{
				externalListeners.TryRemove(serviceName, out var _);
			}
		}

		public void ProvideDataExternally(string serviceName, HttpContext context, string message)
		{
			// An unregistered name is ignored and nothing is written to the response.
			if (externalListeners.TryGetValue(serviceName, out var listener))
			{
				listener.Action(context, message);
			}
		}

		public List<string> ServiceNames()
		{
			return externalListeners.Keys.ToList();
		}

		public bool ContainsService(string serviceName)
		{
			if (externalListeners.ContainsKey(serviceName))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false for a name held by excludeSettingId itself, so a workflow can start again.
		/// Returns true only when another workflow holds the name, and false for an unknown name.
		/// </summary>
		public bool ContainsAlreadyRunningService(string serviceName, Guid excludeSettingId)
		{
			if (externalListeners.ContainsKey(serviceName) && externalListeners[serviceName].WorkflowId == excludeSettingId)
			{
				return false;
			}
			return ContainsService(serviceName);
		}
	}
}
