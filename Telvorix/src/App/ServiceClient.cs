/*
 * Sends one request to the local service over a named pipe and returns its reply, one camelCase
 * JSON line each way per connection. A connect timeout, an empty reply or a reply that
 * deserializes to null comes back as a failed IpcResponse carrying the request's Id instead of an
 * exception.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Telvorix.Core;

namespace Telvorix.App;

/// <summary>Spricht über eine Named Pipe mit dem Dienst.</summary>
public static class ServiceClient
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static async Task<IpcResponse> SendAsync(IpcRequest request, int timeoutMs = 20000)
    {
        using var client = new NamedPipeClientStream(".", "telvorix.svc", PipeDirection.InOut,
            PipeOptions.Asynchronous);
        try
        {
            // Waits at most 2 seconds for the service end of the pipe to accept.
            await client.ConnectAsync(2000);
        }
        catch (TimeoutException)
        {
            return new IpcResponse { Id = request.Id, Ok = false, Error = "Dienst nicht erreichbar. Läuft TelvorixSvc?" };
        }

        // leaveOpen stops the writer and reader from closing the pipe when disposed, and AutoFlush
        // sends the request line at once.
        using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, leaveOpen: true);

        await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOpts));

        using var cts = new CancellationTokenSource(timeoutMs);
        // timeoutMs only limits the wait for the reply; when it runs out the read throws
        // OperationCanceledException to the caller.
        var line = await reader.ReadLineAsync(cts.Token);
        if (string.IsNullOrWhiteSpace(line))
            return new IpcResponse { Id = request.Id, Ok = false, Error = "Keine Antwort vom Dienst" };

        var response = JsonSerializer.Deserialize<IpcResponse>(line, JsonOpts);
        return response ?? new IpcResponse { Id = request.Id, Ok = false, Error = "Antwort unlesbar" };
    }
}
