// Stand-in for the Azure Service Bus server (not the real service), written for this project from what the
// Azure.Messaging.ServiceBus client sends: SASL mechanism MSSBCBS, put-token on $cbs (the token's audience authorizes the
// links to that entity on the same connection), send links (single messages and batches of format 0x80013700), receive
// links in PeekLock (lock token = 16 byte delivery tag, settled by the client's accepted / modified / rejected disposition)
// and ReceiveAndDelete (sent settled), and the request/response operations on "<entity>/$management" that this broker
// answers: renew-lock, update-disposition, peek-message and receive-by-sequence-number. Queues, topics (a message sent to
// a topic is copied to each of its subscriptions "<topic>/Subscriptions/<name>") and dead-letter sub-queues
// ("<entity>/$DeadLetterQueue") are held in memory only. Sessions, filters, transactions and scheduling by management
// call are not offered.
using Amqp;
using Amqp.Framing;
using Amqp.Handler;
using Amqp.Listener;
using Amqp.Sasl;
using Amqp.Types;
using System.Collections;
using System.Runtime.CompilerServices;

namespace ServiceBusBroker;

/// <summary>A message held by an entity, kept as the sender encoded it; the broker's own fields are added when it is sent.</summary>
sealed class Stored
{
	public byte[] Raw = [];
	public long Seq;
	public DateTime Enqueued, VisibleAt, ExpiresAt = DateTime.MaxValue;
	public uint DeliveryCount;
	public Guid LockToken;
	public DateTime LockedUntil;
	public bool Deferred;
	public bool Locked => LockToken != Guid.Empty;
}

/// <summary>A queue, topic, subscription or dead-letter sub-queue.</summary>
sealed class Entity(string path)
{
	public readonly string Path = path;
	public bool IsTopic, IsSubscription, IsDeadLetter;
	public readonly List<Entity> Subscriptions = [];
	public readonly SortedDictionary<long, Stored> Messages = [];
	public readonly List<Consumer> Consumers = [];
	public long NextSeq = 1;
}

/// <summary>A client's receive link on an entity and the credit it has given.</summary>
sealed class Consumer(Entity entity, ListenerLink link)
{
	public readonly Entity Entity = entity;
	public readonly ListenerLink Link = link;
	public readonly bool PeekLock = !link.SettleOnSend;
	public int Credit;
}

/// <summary>What one client connection has authorized (put-token audiences) and where its replies go.</summary>
sealed class ConnectionState
{
	public readonly HashSet<string> Authorized = new(StringComparer.OrdinalIgnoreCase);
	public readonly Dictionary<string, ListenerLink> ReplyLinks = [];
}

/// <summary>Passes AMQPNetLite's link events to the broker.</summary>
sealed class Endpoint : LinkEndpoint
{
	public Action<MessageContext>? Message;
	public Action<FlowContext>? Flow;
	public Action<DispositionContext>? Disposition;
	public Action? Closed;

	public override void OnMessage(MessageContext messageContext) => Message?.Invoke(messageContext);
	public override void OnFlow(FlowContext flowContext) => Flow?.Invoke(flowContext);
	public override void OnDisposition(DispositionContext dispositionContext) => Disposition?.Invoke(dispositionContext);
	public override void OnLinkClosed(ListenerLink link, Error error) => Closed?.Invoke();
}

sealed class Broker : ILinkProcessor, IHandler
{
	static readonly TimeSpan LockDuration = TimeSpan.FromSeconds(60);
	const int MaxDeliveryCount = 10;
	const uint BatchFormat = 0x80013700;
	const ulong MaxMessageSize = 100 * 1024 * 1024;
	const string LockLost = "com.microsoft:message-lock-lost";
	const string Management = "/$management";
	const string DeadLetterQueue = "/$DeadLetterQueue";
	const string SubscriptionsPart = "/Subscriptions/";

	readonly object gate = new();
	readonly Dictionary<string, Entity> entities = new(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<Guid, (Entity Entity, Stored Message)> locks = [];
	readonly ConditionalWeakTable<Connection, ConnectionState> connections = [];
	readonly AutoResetEvent wake = new(false);
	[ThreadStatic] static byte[]? nextTag;
	ContainerHost? host;
	Thread? pump;
	volatile bool stopped;

	public void Declare(string path)
	{
		lock (gate)
			Get(path);
	}

	public void Start(int port)
	{
		var addresses = new List<Address> { new("127.0.0.1", port, null, null, "/", "AMQP") };
		if (System.Net.Sockets.Socket.OSSupportsIPv6)
			addresses.Add(new Address("::1", port, null, null, "/", "AMQP"));
		try
		{
			Open(addresses);
		}
		catch (System.Net.Sockets.SocketException) when (addresses.Count > 1)
		{
			Open(addresses.Take(1).ToList());
		}
		pump = new Thread(Pump) { IsBackground = true, Name = "ServiceBusBroker pump" };
		pump.Start();
	}

	void Open(IList<Address> addresses)
	{
		host = new ContainerHost(addresses);
		foreach (ConnectionListener listener in host.Listeners)
		{
			// The client offers SASL with its own mechanism name and proves itself afterwards with put-token on $cbs.
			listener.SASL.EnableMechanism((Symbol)"MSSBCBS", SaslProfile.Anonymous);
			listener.SASL.EnableAnonymousMechanism = true;
			listener.HandlerFactory = _ => this;
		}
		host.RegisterLinkProcessor(this);
		host.Open();
	}

	public void Stop()
	{
		stopped = true;
		wake.Set();
		host?.Close();
		pump?.Join(2000);
	}

	/// <summary>Finds or makes an entity; "t/Subscriptions/s" makes t a topic, "x/$DeadLetterQueue" is x's dead-letter queue.</summary>
	Entity Get(string path)
	{
		path = path.Trim('/');
		if (entities.TryGetValue(path, out Entity? entity))
			return entity;
		entity = new Entity(path);
		int at = path.IndexOf(SubscriptionsPart, StringComparison.OrdinalIgnoreCase);
		if (path.EndsWith(DeadLetterQueue, StringComparison.OrdinalIgnoreCase))
		{
			entity.IsDeadLetter = true;
			Get(path[..^DeadLetterQueue.Length]);
		}
		else if (at > 0)
		{
			Entity topic = Get(path[..at]);
			topic.IsTopic = true;
			topic.Subscriptions.Add(entity);
			entity.IsSubscription = true;
		}
		entities[path] = entity;
		return entity;
	}

	// ---- links ----

	public void Process(AttachContext attachContext)
	{
		ListenerLink link = attachContext.Link;
		Attach attach = attachContext.Attach;
		ConnectionState connection = connections.GetValue(link.Session.Connection, _ => new ConnectionState());
		string address = ((link.Role ? (attach.Target as Target)?.Address : (attach.Source as Source)?.Address) ?? "").Trim('/');
		attach.MaxMessageSize = MaxMessageSize;
		try
		{
			bool management = address.EndsWith(Management, StringComparison.OrdinalIgnoreCase);
			if (address == "$cbs" || management)
			{
				if (management)
					Authorize(connection, address);
				if (link.Role)
				{
					attachContext.Complete(new Endpoint { Message = context => Request(connection, address, context) }, 50);
					return;
				}
				string replyTo = (attach.Target as Target)?.Address ?? "";
				lock (connection)
					connection.ReplyLinks[replyTo] = link;
				attachContext.Complete(new Endpoint { Closed = () => { lock (connection) connection.ReplyLinks.Remove(replyTo); } }, 0);
				return;
			}

			Authorize(connection, address);
			Entity entity;
			lock (gate)
				entity = Get(address);
			if (link.Role)
			{
				if (entity.IsSubscription || entity.IsDeadLetter)
					throw new AmqpException("amqp:not-allowed", $"Messages can't be sent to '{address}'.");
				attachContext.Complete(new Endpoint { Message = context => Receive(entity, context) }, 100);
				return;
			}
			if ((attach.Source as Source)?.FilterSet is { Count: > 0 })
				throw new AmqpException("amqp:not-implemented", "Sessions and filters are not supported by this stand-in broker.");
			var consumer = new Consumer(entity, link);
			lock (gate)
				entity.Consumers.Add(consumer);
			attachContext.Complete(new Endpoint
			{
				Flow = flow => OnFlow(consumer, flow),
				Disposition = disposition => OnDisposition(consumer, disposition),
				Closed = () => { lock (gate) entity.Consumers.Remove(consumer); }
			}, 0);
		}
		catch (AmqpException ex)
		{
			attachContext.Complete(ex.Error);
		}
	}

	static void Authorize(ConnectionState connection, string address)
	{
		lock (connection)
			if (connection.Authorized.Contains(address) || connection.Authorized.Contains(""))
				return;
		throw new AmqpException("amqp:unauthorized-access", $"No put-token on $cbs authorizes '{address}' on this connection.");
	}

	/// <summary>A client sends: one message, or a batch whose data sections each hold an encoded message.</summary>
	void Receive(Entity entity, MessageContext context)
	{
		var messages = new List<Message>();
		if (context.Message.Format == BatchFormat)
		{
			foreach (byte[] data in DataSections(context.Message))
				messages.Add(Decode(data));
		}
		else
			messages.Add(context.Message);
		lock (gate)
		{
			foreach (Message message in messages)
				Enqueue(entity, message);
		}
		context.Complete();
		wake.Set();
	}

	static IEnumerable<byte[]> DataSections(Message message)
	{
		if (message.BodySection is DataList list)
		{
			for (int i = 0; i < list.Count; i++)
				yield return list[i].Binary;
		}
		else if (message.BodySection is Data data)
			yield return data.Binary;
	}

	void Enqueue(Entity entity, Message message)
	{
		DateTime now = DateTime.UtcNow;
		byte[] raw = Encode(message);
		DateTime visible = message.MessageAnnotations?[(Symbol)"x-opt-scheduled-enqueue-time"] is DateTime at && at > now ? at.ToUniversalTime() : now;
		uint ttl = message.Header?.Ttl ?? 0;
		foreach (Entity target in entity.IsTopic ? entity.Subscriptions : [entity])
		{
			var stored = new Stored
			{
				Raw = raw,
				Seq = target.NextSeq++,
				Enqueued = visible,
				VisibleAt = visible,
				ExpiresAt = ttl > 0 ? visible.AddMilliseconds(ttl) : DateTime.MaxValue
			};
			target.Messages.Add(stored.Seq, stored);
		}
	}

	void OnFlow(Consumer consumer, FlowContext flow)
	{
		// Mirrors ListenerLink's own count: a flow that gives no new credit leaves none.
		lock (gate)
			consumer.Credit = flow.Messages <= 0 ? 0 : consumer.Credit + flow.Messages;
		wake.Set();
	}

	/// <summary>The client settles a PeekLock message on its receive link; the broker answers with the final outcome.</summary>
	void OnDisposition(Consumer consumer, DispositionContext context)
	{
		byte[]? tag = context.Message.DeliveryTag;
		Guid token = tag is { Length: 16 } ? new Guid(tag) : Guid.Empty;
		string? error;
		lock (gate)
		{
			error = context.DeliveryState switch
			{
				Accepted => Settle(token, "completed", null, null, null),
				Modified modified => Settle(token, modified.UndeliverableHere ? "defered" : "abandoned", null, null, modified.MessageAnnotations),
				Rejected rejected => Settle(token, "suspended", rejected.Error?.Info?[(Symbol)"DeadLetterReason"] as string,
					rejected.Error?.Info?[(Symbol)"DeadLetterErrorDescription"] as string, rejected.Error?.Info),
				_ => Settle(token, "released", null, null, null)
			};
		}
		if (!context.Settled)
		{
			DeliveryState reply = error != null
				? new Rejected { Error = new Error((Symbol)error) { Description = "The lock supplied is invalid: it expired or the message was already settled." } }
				: context.DeliveryState is Rejected ? new Rejected() : context.DeliveryState;
			consumer.Link.DisposeMessage(context.Message, reply, true);
		}
		wake.Set();
	}

	/// <summary>Applies a settlement to a locked message; returns an error condition when the lock is not held.</summary>
	string? Settle(Guid token, string? status, string? reason, string? description, Map? properties)
	{
		if (!locks.Remove(token, out var held))
			return LockLost;
		(Entity entity, Stored stored) = held;
		stored.LockToken = Guid.Empty;
		switch (status)
		{
			case "completed":
				entity.Messages.Remove(stored.Seq);
				break;
			case "abandoned":
				Modify(stored, properties);
				Failed(entity, stored);
				break;
			case "defered":
				Modify(stored, properties);
				stored.Deferred = true;
				break;
			case "suspended":
				DeadLetter(entity, stored, reason, description, properties);
				break;
		}
		return null;
	}

	void Failed(Entity entity, Stored stored)
	{
		if (++stored.DeliveryCount >= MaxDeliveryCount)
			DeadLetter(entity, stored, "MaxDeliveryCountExceeded", $"Message could not be consumed after {MaxDeliveryCount} delivery attempts.", null);
	}

	void DeadLetter(Entity entity, Stored stored, string? reason, string? description, Map? properties)
	{
		if (entity.IsDeadLetter)
			return;
		entity.Messages.Remove(stored.Seq);
		stored.Deferred = false;
		var changes = new Map();
		if (properties != null)
		{
			foreach (var pair in properties)
				changes[pair.Key] = pair.Value;
		}
		if (reason != null)
			changes["DeadLetterReason"] = reason;
		if (description != null)
			changes["DeadLetterErrorDescription"] = description;
		Modify(stored, changes);
		Get(entity.Path + DeadLetterQueue).Messages[stored.Seq] = stored;
	}

	/// <summary>Sets application properties of a stored message (properties-to-modify, dead-letter reason).</summary>
	static void Modify(Stored stored, Map? properties)
	{
		if (properties == null || properties.Count == 0)
			return;
		Message message = Decode(stored.Raw);
		message.ApplicationProperties ??= new ApplicationProperties();
		foreach (var pair in properties)
			message.ApplicationProperties[pair.Key is Symbol symbol ? (string)symbol : pair.Key.ToString()!] = pair.Value;
		stored.Raw = Encode(message);
	}

	// ---- delivery ----

	/// <summary>Hands available messages to consumers with credit, ends expired locks and messages, answers drains.</summary>
	void Pump()
	{
		while (!stopped)
		{
			wake.WaitOne(500);
			var sends = new List<(Consumer Consumer, Stored Stored, Message Message)>();
			var drains = new List<Consumer>();
			lock (gate)
			{
				DateTime now = DateTime.UtcNow;
				foreach (var pair in locks.Where(pair => pair.Value.Message.LockedUntil <= now).ToList())
				{
					locks.Remove(pair.Key);
					pair.Value.Message.LockToken = Guid.Empty;
					Failed(pair.Value.Entity, pair.Value.Message);
				}
				foreach (Entity entity in entities.Values.ToList())
				{
					foreach (Stored stale in entity.Messages.Values.Where(s => s.ExpiresAt <= now && !s.Locked).ToList())
						entity.Messages.Remove(stale.Seq);
					var ready = new Queue<Stored>(entity.Messages.Values.Where(s => !s.Locked && !s.Deferred && s.VisibleAt <= now));
					for (bool progress = true; progress && ready.Count > 0;)
					{
						progress = false;
						foreach (Consumer consumer in entity.Consumers.Where(c => c.Credit > 0 && ready.Count > 0))
						{
							consumer.Credit--;
							progress = true;
							Stored stored = ready.Dequeue();
							sends.Add((consumer, stored, Take(consumer, stored, now)));
						}
					}
					drains.AddRange(entity.Consumers.Where(c => c.Link.IsDraining));
				}
			}
			foreach (var (consumer, stored, message) in sends)
			{
				try
				{
					nextTag = (consumer.PeekLock ? stored.LockToken : Guid.NewGuid()).ToByteArray();
					consumer.Link.SendMessage(message);
				}
				catch (Exception)
				{
					lock (gate)
						Undo(consumer, stored);
				}
				finally
				{
					nextTag = null;
				}
			}
			foreach (Consumer consumer in drains)
			{
				lock (gate)
					consumer.Credit = 0;
				try { consumer.Link.CompleteDrain(); } catch (Exception) { }
			}
		}
	}

	Message Take(Consumer consumer, Stored stored, DateTime now)
	{
		if (!consumer.PeekLock)
		{
			consumer.Entity.Messages.Remove(stored.Seq);
			return Build(stored);
		}
		stored.LockToken = Guid.NewGuid();
		stored.LockedUntil = now + LockDuration;
		locks[stored.LockToken] = (consumer.Entity, stored);
		return Build(stored);
	}

	void Undo(Consumer consumer, Stored stored)
	{
		if (!consumer.PeekLock)
			consumer.Entity.Messages[stored.Seq] = stored;
		else if (locks.Remove(stored.LockToken))
			stored.LockToken = Guid.Empty;
	}

	/// <summary>The stored message with the broker's header and annotations, as a receiver gets it.</summary>
	static Message Build(Stored stored)
	{
		Message message = Decode(stored.Raw);
		message.Header ??= new Header();
		message.Header.DeliveryCount = stored.DeliveryCount;
		message.MessageAnnotations ??= new MessageAnnotations();
		message.MessageAnnotations[(Symbol)"x-opt-sequence-number"] = stored.Seq;
		message.MessageAnnotations[(Symbol)"x-opt-enqueued-time"] = stored.Enqueued;
		if (stored.Locked)
			message.MessageAnnotations[(Symbol)"x-opt-locked-until"] = stored.LockedUntil;
		return message;
	}

	public bool CanHandle(EventId id) => id == EventId.SendDelivery;

	/// <summary>Gives a delivery the tag the pump chose: the lock token for PeekLock.</summary>
	public void Handle(Event protocolEvent)
	{
		if (protocolEvent.Id == EventId.SendDelivery && protocolEvent.Context is IDelivery delivery && nextTag != null)
		{
			delivery.Tag = nextTag;
			nextTag = null;
		}
	}

	static Message Decode(byte[] raw) => Message.Decode(new ByteBuffer(raw, 0, raw.Length, raw.Length));

	static byte[] Encode(Message message)
	{
		ByteBuffer buffer = message.Encode();
		return buffer.Buffer.AsSpan(buffer.Offset, buffer.Length).ToArray();
	}

	// ---- $cbs and $management ----

	void Request(ConnectionState connection, string address, MessageContext context)
	{
		Message request = context.Message;
		Message response = address == "$cbs" ? PutToken(connection, request) : Manage(address[..^Management.Length], request);
		response.Properties = new Properties();
		response.Properties.SetCorrelationId(request.Properties?.GetMessageId());
		ListenerLink? reply;
		lock (connection)
			connection.ReplyLinks.TryGetValue(request.Properties?.ReplyTo ?? "", out reply);
		context.Complete();
		try { reply?.SendMessage(response); } catch (AmqpException) { }
	}

	static Message Response(Map status, Map? body)
	{
		var message = new Message { ApplicationProperties = new ApplicationProperties() };
		foreach (var pair in status)
			message.ApplicationProperties[(string)pair.Key] = pair.Value;
		if (body != null)
			message.BodySection = new AmqpValue { Value = body };
		return message;
	}

	/// <summary>put-token: a SAS token that is well formed and not expired (or a JWT) authorizes its audience.</summary>
	static Message PutToken(ConnectionState connection, Message request)
	{
		string? type = request.ApplicationProperties?["type"] as string;
		string? name = request.ApplicationProperties?["name"] as string;
		int code = 202;
		string text = "Accepted";
		if (request.ApplicationProperties?["operation"] as string != "put-token" || name == null || request.Body is not string token)
			(code, text) = (400, "put-token with a name, a type and a token body was expected.");
		else if (type == "servicebus.windows.net:sastoken" ? !SasValid(token) : type != "jwt")
			(code, text) = (401, "The token is not a valid, unexpired shared access signature.");
		else
		{
			string audience = Uri.TryCreate(name, UriKind.Absolute, out Uri? uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : name;
			lock (connection)
				connection.Authorized.Add(audience.Trim('/'));
		}
		return Response(new Map { ["status-code"] = code, ["status-description"] = text }, null);
	}

	static bool SasValid(string token)
	{
		if (!token.StartsWith("SharedAccessSignature ", StringComparison.Ordinal))
			return false;
		var fields = token["SharedAccessSignature ".Length..].Split('&').Select(part => part.Split('=', 2))
			.Where(part => part.Length == 2).ToDictionary(part => part[0], part => part[1]);
		return fields.ContainsKey("sr") && fields.ContainsKey("sig") && fields.TryGetValue("se", out string? se)
			&& long.TryParse(se, out long expiry) && DateTimeOffset.FromUnixTimeSeconds(expiry) > DateTimeOffset.UtcNow;
	}

	Message Manage(string path, Message request)
	{
		string operation = request.ApplicationProperties?["operation"] as string ?? "";
		Map body = request.Body as Map ?? new Map();
		var result = new Map();
		int code = 200;
		string? condition = null;
		lock (gate)
		{
			Entity entity = Get(path);
			DateTime now = DateTime.UtcNow;
			switch (operation)
			{
				case "com.microsoft:renew-lock":
					var expirations = new List<DateTime>();
					foreach (Guid token in Items(body["lock-tokens"]))
					{
						if (!locks.TryGetValue(token, out var held))
						{
							condition = LockLost;
							break;
						}
						held.Message.LockedUntil = now + LockDuration;
						expirations.Add(held.Message.LockedUntil);
					}
					result["expirations"] = expirations.ToArray();
					break;
				case "com.microsoft:update-disposition":
					foreach (Guid token in Items(body["lock-tokens"]))
						condition ??= Settle(token, body["disposition-status"] as string, body["deadletter-reason"] as string,
							body["deadletter-description"] as string, body["properties-to-modify"] as Map);
					break;
				case "com.microsoft:peek-message":
					long from = Convert.ToInt64(body["from-sequence-number"] ?? 0L);
					int count = Convert.ToInt32(body["message-count"] ?? 1);
					var peeked = new List();
					foreach (Stored stored in entity.Messages.Values.Where(s => s.Seq >= from).Take(count))
						peeked.Add(new Map { ["message"] = Encode(Build(stored)) });
					if (peeked.Count == 0)
						code = 204;
					result["messages"] = peeked;
					break;
				case "com.microsoft:receive-by-sequence-number":
					bool peekLock = Convert.ToUInt32(body["receiver-settle-mode"] ?? 1u) == 1;
					var received = new List();
					foreach (long number in Items(body["sequence-numbers"]).Select(Convert.ToInt64))
					{
						if (!entity.Messages.TryGetValue(number, out Stored? stored) || !stored.Deferred || stored.Locked)
						{
							(code, condition) = (404, "com.microsoft:message-not-found");
							break;
						}
						var entry = new Map();
						if (peekLock)
						{
							stored.LockToken = Guid.NewGuid();
							stored.LockedUntil = now + LockDuration;
							locks[stored.LockToken] = (entity, stored);
							entry["lock-token"] = stored.LockToken;
						}
						else
							entity.Messages.Remove(number);
						entry["message"] = Encode(Build(stored));
						received.Add(entry);
					}
					result["messages"] = received;
					break;
				default:
					(code, condition) = (501, "amqp:not-implemented");
					break;
			}
		}
		wake.Set();
		if (condition == LockLost)
			code = 410;
		string text = condition == null ? "OK" : condition == LockLost
			? "The lock supplied is invalid: it expired or the message was already settled."
			: $"{operation}: {condition}";
		var status = new Map { ["statusCode"] = code, ["statusDescription"] = text };
		if (condition != null)
			status["errorCondition"] = (Symbol)condition;
		return Response(status, result);
	}

	static IEnumerable<object> Items(object? value) => (value as IEnumerable)?.Cast<object>() ?? [];
}
