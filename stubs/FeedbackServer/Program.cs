// Stand-in for the feedback server: starts FeedbackHttpServer on 127.0.0.1.
// Usage: dotnet run --project stubs/FeedbackServer -- <port> [folder]
// Feedback is stored in feedbacks.json in the folder (default: beside the program).
using FeedbackServer;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.WriteLine("Usage: FeedbackServer <port> [folder]");
    return 1;
}

var folder = args.Length > 1 ? args[1] : AppContext.BaseDirectory;
using var server = FeedbackHttpServer.Start(port, folder);
Console.WriteLine($"Feedback server on http://127.0.0.1:{port}/api/feedback, storing in {Path.Combine(folder, FeedbackHttpServer.FileName)}. Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
