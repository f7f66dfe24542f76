/*
 * Carries one HTTP request and its reply through HttpReceiverService's queues. Id pairs an inbound
 * item with its response, and ErrorMessage marks items enqueued after a failure.
 */
using System.Collections.Generic;

namespace DravaZo.Functions.Receivers
{
	public class QueueItem
	{
		public QueueItem(int id)
		{
			Id = id;
		}

		public QueueItem(int id, string message)
		{
			Id = id;
			Message = message;
		}

		public int Id { get; set; }

		public string Message { get; set; }

		public string ResponseMessage { get; set; }

		public Dictionary<string, string> InboundParameters { get; set; }

		public string HttpMethod { get; set; }

		public string ClientIP { get; set; }

		public string[] UrlSections { get; set; }

		public string ErrorMessage { get; set; }
	}
}
