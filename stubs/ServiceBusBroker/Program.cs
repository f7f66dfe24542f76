// Stand-in for the Azure Service Bus server (not the real service, nor Microsoft's emulator), written for this project:
// a small local AMQP 1.0 broker on AMQPNetLite that the Azure.Messaging.ServiceBus client reaches through its
// development-emulator connection string (plain AMQP without TLS on the port given in the endpoint).
//   ServiceBusBroker <port> [entity ...]
// listens on the loopback addresses only, prints one ready line and stops on a "stop" line or at the end of standard input.
// Each entity argument declares a queue ("orders") or a topic subscription ("events/Subscriptions/audit"); any other
// entity is made when a client first uses it.
namespace ServiceBusBroker;

public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length < 1 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
		{
			Console.Error.WriteLine("usage: ServiceBusBroker <port> [queue | topic/Subscriptions/subscription ...]");
			return 2;
		}

		var broker = new Broker();
		foreach (string path in args.Skip(1))
			broker.Declare(path);
		try
		{
			broker.Start(port);
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"ServiceBusBroker: cannot listen on port {port}: {ex.Message}");
			return 1;
		}

		Console.WriteLine($"SERVICEBUS_BROKER_READY port={port} connection=Endpoint=sb://localhost:{port};" +
			"SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=SAS_KEY_VALUE;UseDevelopmentEmulator=true");
		string? line;
		while ((line = Console.ReadLine()) != null && !line.Trim().Equals("stop", StringComparison.OrdinalIgnoreCase))
		{
		}
		broker.Stop();
		return 0;
	}
}
