using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Hosting;


namespace OispRest.Controllers;

// Self-contained TCP-to-SSE Relay Service
public static class TcpToSseRelay
{
    /// <summary>
    /// Connection state is static and shared by all callers; ConnectAsync replaces it and
    /// CleanupConnection resets it to null.
    /// </summary>
    private static TcpClient? _tcpClient;
    private static NetworkStream? _stream;
    private static StreamReader? _reader;
    private static bool _isRunning;
    private static Task? _runningTask;

    // Thread-safe collection of subscribers
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Func<string, string, Task>, byte> _subscribers =
        new System.Collections.Concurrent.ConcurrentDictionary<Func<string, string, Task>, byte>();

    private static readonly object _connectionLock = new object();
    private static string _host = "";
    private static int _port = 26002;
    private static CancellationTokenSource _cts = new CancellationTokenSource();
    private static readonly List<TaskCompletionSource<bool>> _clientTasks = new List<TaskCompletionSource<bool>>();
    private static readonly object _clientsLock = new object();

    private static IServiceProvider? _serviceProvider;

    public static void Start(string host, int port, IServiceProvider serviceProvider)
    {
        _host = host;
        _port = port;
        _serviceProvider = serviceProvider;

        // Host, port and provider are overwritten even when already running, but the loop keeps
        // its connection until the next reconnect.
        if (_isRunning)
            return;

        lock (_connectionLock)
        {
            // Second check under the lock so two concurrent Start calls cannot both launch the
            // read loop.
            if (_isRunning)
                return;

            _isRunning = true;
            // A fresh token source is needed because StopAsync cancels and disposes the previous
            // one.
            _cts = new CancellationTokenSource();
            _runningTask = RunTcpClientAsync(_cts.Token);
        }
    }

    // Allows external code to inject events
    public static async Task InjectEventAsync(string eventType, object eventData)
    {
        string jsonData;

        // If eventData is already a string, use it directly
        if (eventData is string stringData)
        {
            jsonData = stringData;
        }
        else
        {
            // Otherwise serialize it to JSON
            jsonData = System.Text.Json.JsonSerializer.Serialize(eventData);
        }

        // Directly forward to all subscribers without storing in database
        await BroadcastToAllClientsAsync(eventType, jsonData);
    }

    private static async Task StoreReportAsync(string jsonData)
    {
        try
        {
            if (_serviceProvider == null)
            {
                Console.WriteLine("Error: Service provider not initialized");
                return;
            }

            // Wrap the JSON data with the expected "report" property
            var wrappedJson = $"{{\"report\":{jsonData}}}";

            // Create a new scope to get a fresh DbContext
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Create and save the report entity
            var reportEntity = Report.FromJson(wrappedJson);
            context.Reports.Add(reportEntity);
            await context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Storage failures are only logged, so one bad report does not stop the read loop.
            Console.WriteLine($"Error storing report: {ex.Message}");
            Console.WriteLine(ex.StackTrace);
        }
    }

    private static async Task RunTcpClientAsync(CancellationToken token)
    {
        // Reconnect loop: any failure except cancellation cleans up and retries after 3 seconds
        // until the token is cancelled.
        while (!token.IsCancellationRequested)
        {
            try
            {
                Console.WriteLine($"Connecting to Report Server at {_host}:{_port}...");
                await ConnectAsync(token);
                Console.WriteLine($"Connected to Report Server at {_host}:{_port}");
                await ProcessMessagesAsync(token);
            }
            catch (OperationCanceledException)
            {
                break; // Normal shutdown, exit
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Report Server connection lost: {ex.Message}");
                CleanupConnection();
            }

            // Only delay and retry if not shutting down
            if (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(3000, token);
                }
                catch (OperationCanceledException)
                {
                    break; // Exit if cancelled during delay
                }
            }
        }
    }

    private static async Task ConnectAsync(CancellationToken token)
    {
        // Disposes any previous connection before opening a new one.
        CleanupConnection();

        _tcpClient = new TcpClient();
        await _tcpClient.ConnectAsync(_host, _port);
        _stream = _tcpClient.GetStream();
        _reader = new StreamReader(_stream, System.Text.Encoding.UTF8);
    }

    private static async Task ProcessMessagesAsync(CancellationToken token)
    {
        if (_reader == null)
            return;

        while (!token.IsCancellationRequested)
        {
            // Use cancellation-aware read
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // ReadLineAsync here takes no token, so a never-completing delay bound to the token is
            // raced against the read to allow shutdown.
            var cancellationTask = Task.Delay(Timeout.Infinite, linkedCts.Token);
            var readLineTask = _reader.ReadLineAsync();

            var completedTask = await Task.WhenAny(readLineTask, cancellationTask);

            if (completedTask == cancellationTask)
            {
                // Cancellation requested
                linkedCts.Cancel();
                break;
            }

            var receivedData = await readLineTask;
            // A null line means the server closed the stream; the exception makes the outer loop
            // reconnect.
            if (receivedData == null)
                throw new IOException("Connection closed by server");

            if (!string.IsNullOrEmpty(receivedData))
            {
                // Parse the JSON to extract the event type and data
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(receivedData);
                    var root = doc.RootElement;

                    // Extract event type and forward to all subscribers
                    string eventType = "";
                    string eventData = "{}";

                    // Only the first property of the message object is used; each branch breaks
                    // after it.
                    foreach (var property in root.EnumerateObject())
                    {
                        eventType = property.Name;
                        eventData = property.Value.GetRawText();

                        if (string.IsNullOrEmpty(eventType))
                            break;

                        if (eventType.Equals("report", StringComparison.OrdinalIgnoreCase))
                        {
                            // A report with a missing, empty or null session_id is streamed to
                            // browsers instead of being stored.
                            if (!property.Value.TryGetProperty("session_id", out var sessionIdProp) ||
                                string.IsNullOrEmpty(sessionIdProp.GetString()))
                            {
                                // Reports without session_id are only broadcast
                                await BroadcastToAllClientsAsync(eventType, eventData);
                                break;
                            }
                            // Reports with a session_id are stored in the database
                            await StoreReportAsync(eventData);
                            break;
                        }

                        await BroadcastToAllClientsAsync(eventType, eventData);
                        break;
                    }
                }
                catch (Exception jsonEx) when (jsonEx is System.Text.Json.JsonException or InvalidOperationException)
                {
                    // A malformed line, one that is not an object or a report whose session_id is
                    // not a string, is logged and skipped; the connection stays open.
                    Console.WriteLine($"JSON parsing error: {jsonEx.Message}");
                }
            }
        }
    }

    private static async Task BroadcastToAllClientsAsync(string eventType, string eventData)
    {
        // Create a list of tasks to process all subscribers in parallel
        var tasks = new List<Task>();

        // Notify all registered subscribers about the new event
        foreach (var subscriber in _subscribers.Keys)
        {
            try
            {
                // The catch only covers exceptions thrown synchronously by a callback; a faulted
                // task still makes WhenAll throw.
                tasks.Add(subscriber(eventType, eventData));
            }
            catch
            {
                // Ignore any errors from individual subscribers
            }
        }

        // Wait for all notifications to complete
        if (tasks.Count > 0)
        {
            await Task.WhenAll(tasks);
        }
    }

    private static void CleanupConnection()
    {
        try
        {
            // Reader, stream and client are each disposed, then always reset to null so a later
            // connect starts clean.
            _reader?.Dispose();
            _stream?.Dispose();
            _tcpClient?.Close();
            _tcpClient?.Dispose();
        }
        catch { }
        finally
        {
            _reader = null;
            _stream = null;
            _tcpClient = null;
        }
    }

    // Method to register SSE client connections
    public static void RegisterSseClient(TaskCompletionSource<bool> tcs)
    {
        lock (_clientsLock)
        {
            _clientTasks.Add(tcs);
        }
    }

    // Method to unregister SSE client connections
    public static void UnregisterSseClient(TaskCompletionSource<bool> tcs)
    {
        lock (_clientsLock)
        {
            _clientTasks.Remove(tcs);
        }
    }

    public static async Task StopAsync()
    {
        if (!_isRunning)
            return;

        Console.WriteLine("Stopping Report Server connection...");

        lock (_connectionLock)
        {
            if (!_isRunning)
                return;

            // The flag is cleared under the same lock Start uses, so a concurrent Start cannot see
            // a half-stopped state.
            _isRunning = false;
            _cts.Cancel(); // Cancel the main loop token
        }

        // Disconnect all SSE clients
        Console.WriteLine("Disconnecting SSE clients...");
        lock (_clientsLock)
        {
            foreach (var tcs in _clientTasks)
            {
                // Completing each connection's task lets its Get handler return and close the
                // stream.
                tcs.TrySetResult(true); // This will cause SSE connections to close
            }
            _clientTasks.Clear();
        }

        // Close the TCP connection
        CleanupConnection();

        // Wait for the tcp client task to complete (with timeout)
        if (_runningTask != null)
        {
            try
            {
                // Waits at most 3 seconds for the read loop to exit; it is not awaited beyond
                // that.
                await Task.WhenAny(_runningTask, Task.Delay(3000));
            }
            catch { }
        }

        _cts.Dispose();
        Console.WriteLine("Report Server connection stopped");
    }

    // Public method to subscribe to messages for possible use in other parts of the app
    public static void Subscribe(Func<string, string, Task> callback)
    {
        _subscribers.TryAdd(callback, 0);
    }

    // Removes a callback given to Subscribe, as when its SSE connection ends
    public static void Unsubscribe(Func<string, string, Task> callback)
    {
        _subscribers.TryRemove(callback, out _);
    }
}

[ApiController]
[Route("api/[controller]")]
[Authorize(Roles = "Admin")]
public class EventsController : ControllerBase
{
    [HttpGet]
    public async Task Get()
    {
        var lifetime = HttpContext.RequestServices.GetService<IHostApplicationLifetime>();

        // Set up SSE headers
        var response = Response;
        response.Headers.Append("Content-Type", "text/event-stream");
        response.Headers.Append("Cache-Control", "no-cache");
        response.Headers.Append("Connection", "keep-alive");

        // Create a task to represent this connection's lifetime
        var tcs = new TaskCompletionSource<bool>();

        // Handle app shutdown - this will complete when app is stopping
        CancellationTokenRegistration stopping = default;
        if (lifetime != null)
        {
            // Completes the connection's task on app shutdown so the response can finish; the
            // registration is released when the connection ends.
            stopping = lifetime.ApplicationStopping.Register(() => tcs.TrySetResult(true));
        }

        TcpToSseRelay.RegisterSseClient(tcs);
        Func<string, string, Task>? subscriber = null;

        try
        {
            // Flush headers immediately
            await response.Body.FlushAsync();

            // Subscribe to events, until the connection ends
            subscriber = async (eventType, eventData) =>
            {
                try
                {
                    // Send event
                    await response.WriteAsync($"event: {eventType}\n");
                    await response.WriteAsync($"data: {eventData}\n\n");
                    await response.Body.FlushAsync();
                }
                catch
                {
                    // If we fail to write, the client probably disconnected
                    tcs.TrySetResult(true);
                }
            };
            TcpToSseRelay.Subscribe(subscriber);

            // Clean up when client disconnects
            HttpContext.RequestAborted.Register(() => tcs.TrySetResult(true));

            // Keep the connection open until the connection is closed
            await tcs.Task;
        }
        finally
        {
            if (subscriber != null)
                TcpToSseRelay.Unsubscribe(subscriber);
            stopping.Dispose();
            TcpToSseRelay.UnregisterSseClient(tcs);
        }
    }
}
