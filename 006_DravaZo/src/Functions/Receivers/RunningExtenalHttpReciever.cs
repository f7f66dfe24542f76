/*
 * Holds a registry entry that pairs the owning workflow Id with its request callback. A null
 * callback is rejected when the entry is created.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace DravaZo.Functions.Receivers
{
	public class RunningExtenalHttpReciever
	{
		public RunningExtenalHttpReciever(Guid workflowId, Action<HttpContext, string> action)
		{
			WorkflowId = workflowId;
			Action = action ?? throw new ArgumentNullException("action");
		}

		public Guid WorkflowId { get; set; }

		public Action<HttpContext, string> Action { get; set; }
	}
}
