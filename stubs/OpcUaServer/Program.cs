// Stand-in OPC UA server for trying and testing Bridge. It holds the nodes given on its command
// line and serves the line protocol of the stand-in client library in stubs/Opc.Ua (not OPC UA
// binary): endpoints None and SignAndEncrypt/Basic256Sha256 with a self-signed certificate of its
// own, sessions, data-type reads, writes, monitored items and keep-alives. A line
// "ns=2;s=Name=value" on standard input changes a value; "|uncertain" or "|bad" after it sets the
// value's status too.
//
//   dotnet run --project stubs/OpcUaServer -- --port 4840 --node "ns=2;s=Temperature=Double:21.5" [--user name:password]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Opc.Ua;

// Parses --port, --user and --node pairs, then accepts clients on the loopback address and runs
// ServeAsync for each one. ServeAsync reads one JSON request per line, answers through Handle with
// the request's id copied in, and drops the client when the stream ends or a line is not valid
// JSON. The nodes dictionary and each Client's Monitored set are shared by these loops and the
// console loop. Set updates a node under its lock and pushes a data-change line to every client
// monitoring that node. A client must open a session before close, read, write or monitor;
// endpoints and ping work without one.
const string PolicyNone = "http://opcfoundation.org/UA/SecurityPolicy#None";
const string PolicyBasic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";

var port = 4840;
string? user = null;
var nodes = new Dictionary<string, Node>(StringComparer.Ordinal);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port":
            port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            break;
        case "--user":
            user = args[i + 1];
            break;
        case "--node":
            // ns=2;s=Name=Type:value: the node id ends at the last '=' before the type's ':'.
            var spec = args[i + 1];
            var equals = spec.LastIndexOf('=', spec.IndexOf(':'));
            var (type, value) = (spec[(equals + 1)..].Split(':', 2)[0], spec[(equals + 1)..].Split(':', 2)[1]);
            var builtInType = Enum.Parse<BuiltInType>(type, true);
            TypeInfo.Cast(value, builtInType);
            nodes[NodeId.Parse(spec[..equals]).ToString()] = new Node(builtInType, value);
            break;
        default:
            Console.Error.WriteLine("usage: OpcUaServer --port N --node \"ns=2;s=Name=Type:value\" ... [--user name:password]");
            return 1;
    }
}

var certificate = LoadOrCreateCertificate("OpcUaServer.pfx");
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"OPC UA stand-in server on opc.tcp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port} with {nodes.Count} nodes");
var clients = new List<Client>();
_ = Task.Run(ReadConsoleAsync);
while (true)
{
    var client = new Client(await listener.AcceptTcpClientAsync());
    lock (clients)
        clients.Add(client);
    _ = ServeAsync(client);
}

async Task ReadConsoleAsync()
{
    while (Console.ReadLine() is { } line)
    {
        var node = nodes.Keys.FirstOrDefault(k => line.StartsWith(k + "=", StringComparison.Ordinal));
        var parts = node is null ? [] : line[(node.Length + 1)..].Split('|', 2);
        var status = parts.Length == 2 ? parts[1].Trim().ToLowerInvariant() switch
        {
            "uncertain" => StatusCodes.Uncertain,
            "bad" => StatusCodes.Bad,
            _ => StatusCodes.Good
        } : StatusCodes.Good;
        Console.WriteLine(node is null ? "unknown node: " + line : Set(node, parts[0], status) is var code && StatusCode.IsBad(code)
            ? $"{line}: {StatusCodes.GetName(code)}" : $"{node} = {parts[0]} ({StatusCodes.GetName(status)})");
    }
}

uint Set(string node, string value, uint status)
{
    var target = nodes[node];
    try
    {
        TypeInfo.Cast(value, target.Type);
    }
    catch (Exception)
    {
        return StatusCodes.BadTypeMismatch;
    }
    lock (target)
        (target.Value, target.Status) = (value, status);
    lock (clients)
        foreach (var client in clients.Where(c => c.Monitored.Contains(node)))
            client.Send(DataChange(node, target));
    return StatusCodes.Good;
}

JsonObject DataChange(string node, Node target)
{
    lock (target)
        return new JsonObject { ["node"] = node, ["type"] = (int)target.Type, ["value"] = target.Value, ["status"] = target.Status };
}

async Task ServeAsync(Client client)
{
    try
    {
        using var reader = new StreamReader(client.Tcp.GetStream());
        while (await reader.ReadLineAsync() is { } line)
        {
            var request = JsonNode.Parse(line)!.AsObject();
            var answer = Handle(client, request);
            answer["id"] = (int)request["id"]!;
            client.Send(answer);
            if ((string?)request["op"] == "monitor" && answer["status"] is null)
                client.Send(DataChange(NodeId.Parse((string)request["node"]!).ToString(), nodes[NodeId.Parse((string)request["node"]!).ToString()]));
        }
    }
    catch (Exception ex) when (ex is IOException or ObjectDisposedException or System.Text.Json.JsonException)
    {
        // The client went away or sent something that is not a request line.
    }
    lock (clients)
        clients.Remove(client);
    client.Tcp.Dispose();
}

JsonObject Handle(Client client, JsonObject request)
{
    var op = (string?)request["op"];
    if (op == "endpoints")
        return new JsonObject
        {
            ["endpoints"] = new JsonArray(
                new JsonObject { ["mode"] = "None", ["policy"] = PolicyNone },
                new JsonObject { ["mode"] = "SignAndEncrypt", ["policy"] = PolicyBasic256Sha256, ["certificate"] = Convert.ToBase64String(certificate.RawData) })
        };
    if (op == "open")
    {
        var mode = (string?)request["mode"];
        // Both accepted modes carry the same plain JSON lines. In OPC UA, by contrast,
        // SignAndEncrypt signs and encrypts every message.
        if (!(mode == "None" && (string?)request["policy"] == PolicyNone) && !(mode == "SignAndEncrypt" && (string?)request["policy"] == PolicyBasic256Sha256))
            return Bad(StatusCodes.BadSecurityPolicyRejected, "No such endpoint");
        var identity = request["user"] is null ? null : (string?)request["user"] + ":" + (string?)request["password"];
        if (identity != user)
            return Bad(identity is null ? StatusCodes.BadIdentityTokenRejected : StatusCodes.BadUserAccessDenied, "Identity rejected");
        client.Open = true;
        Console.WriteLine($"session {(string?)request["name"]} opened ({mode}, {(identity is null ? "anonymous" : "user " + request["user"])})");
        using var key = certificate.GetRSAPrivateKey()!;
        return new JsonObject { ["signature"] = Convert.ToBase64String(key.SignData(Convert.FromBase64String((string)request["nonce"]!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
    }
    if (op == "ping")
        return new JsonObject();
    if (!client.Open)
        return Bad(StatusCodes.BadSessionIdInvalid, "No session");
    if (op == "close")
    {
        client.Open = false;
        return new JsonObject();
    }

    string node;
    try
    {
        node = NodeId.Parse((string)request["node"]!).ToString();
    }
    catch (FormatException ex)
    {
        return Bad(StatusCodes.BadNodeIdUnknown, ex.Message);
    }
    if (!nodes.TryGetValue(node, out var target))
        return Bad(StatusCodes.BadNodeIdUnknown, "Unknown node " + node);
    switch (op)
    {
        case "read" when (uint)request["attribute"]! == Attributes.DataType:
            return new JsonObject { ["value"] = "i=" + (int)target.Type };
        case "read" when (uint)request["attribute"]! == Attributes.Value:
            return DataChange(node, target);
        case "read":
            return Bad(StatusCodes.BadAttributeIdInvalid, "Unknown attribute");
        case "write":
            var status = Set(node, (string?)request["value"] ?? string.Empty, StatusCodes.Good);
            Console.WriteLine($"write {node} = {(string?)request["value"]}: {StatusCodes.GetName(status)}");
            return StatusCode.IsBad(status) ? Bad(status, "Cannot write " + node) : new JsonObject();
        case "monitor":
            lock (clients)
                client.Monitored.Add(node);
            return new JsonObject { ["queue"] = Math.Min((uint)request["queue"]!, 100u) };
        default:
            return Bad(StatusCodes.BadSessionIdInvalid, "Unknown request " + op);
    }
}

static JsonObject Bad(uint status, string error) => new() { ["status"] = status, ["error"] = error };

static X509Certificate2 LoadOrCreateCertificate(string file)
{
    if (File.Exists(file))
        return X509CertificateLoader.LoadPkcs12FromFile(file, null);
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=OpcUaServer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    File.WriteAllBytes(file, created.Export(X509ContentType.Pfx));
    return X509CertificateLoader.LoadPkcs12FromFile(file, null);
}

sealed class Node(BuiltInType type, string value)
{
    public BuiltInType Type { get; } = type;

    public string Value { get; set; } = value;

    public uint Status { get; set; } = StatusCodes.Good;
}

sealed class Client(TcpClient tcp)
{
    private readonly StreamWriter _writer = new(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };

    public TcpClient Tcp { get; } = tcp;

    public HashSet<string> Monitored { get; } = new();

    public bool Open { get; set; }

    public void Send(JsonObject message)
    {
        try
        {
            lock (_writer)
                _writer.WriteLine(message.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The client is gone; its read loop cleans up.
        }
    }
}
