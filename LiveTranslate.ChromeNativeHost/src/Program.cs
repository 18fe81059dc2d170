/*
 * Relays one native-messaging request from stdin to a current-user named pipe and copies the
 * pipe's single reply to stdout, all under one eight-second deadline; listed failures produce an
 * UNAVAILABLE reply.
 */
using LiveTranslate.ChromeBridge;
using System.IO.Pipes;

return await Run(args);

static async Task<int> Run(string[] args)
{
    // Exits with 1 before reading stdin unless the first argument passes IsAllowedCaller.
    if (args.Length == 0 || !ChromeNativeMessaging.IsAllowedCaller(args[0])) return 1;
    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
    var stdin = Console.OpenStandardInput();
    var stdout = Console.OpenStandardOutput();
    try
    {
        var request = await ChromeNativeMessaging.ReadMessageAsync(stdin, deadline.Token);
        if (request is null) return 0;
        ChromeNativeMessaging.ParseRequest(request);
        await using var pipe = new NamedPipeClientStream(".", ChromeNativeMessaging.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // Waits at most 750 ms; a TimeoutException falls through to the UNAVAILABLE reply.
        await pipe.ConnectAsync(750, deadline.Token);
        await ChromeNativeMessaging.WriteMessageAsync(pipe, request, deadline.Token);
        var response = await ChromeNativeMessaging.ReadMessageAsync(pipe, deadline.Token) ?? throw new IOException("App disconnected.");
        await ChromeNativeMessaging.WriteMessageAsync(stdout, response, deadline.Token);
        return 0;
    }
    catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or OperationCanceledException or TimeoutException or InvalidDataException or InvalidOperationException)
    {
        try
        {
            // A fresh one-second token is used because the main deadline may already have expired.
            using var replyDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await ChromeNativeMessaging.WriteMessageAsync(stdout, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { type = "UNAVAILABLE" }), replyDeadline.Token);
        }
        catch (Exception replyEx) when (replyEx is IOException or OperationCanceledException) { }
        return 0;
    }
}
