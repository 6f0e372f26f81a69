// Stand-in for the platform's native input on this machine: lines typed on the console either answer
// a pending picker question or name a button to press.
namespace LorraTix.Host;

internal sealed class ConsoleInput
{
    private TaskCompletionSource<string?>? _answer;
    private bool _closed;

    public event Action<string>? Command;

    public void Start() => new Thread(Read) { IsBackground = true, Name = "Console input" }.Start();

    /// <summary>Shows the question and returns the next line typed (null once the input has ended).</summary>
    public Task<string?> AskAsync(string question)
    {
        if (_closed)
            return Task.FromResult<string?>(null);
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _answer, answer)?.TrySetResult(null);
        Console.WriteLine(question);
        return answer.Task;
    }

    private void Read()
    {
        while (Console.ReadLine() is { } line)
        {
            if (Interlocked.Exchange(ref _answer, null) is { } answer)
                answer.TrySetResult(line);
            else
                Command?.Invoke(line);
        }
        _closed = true;
        Interlocked.Exchange(ref _answer, null)?.TrySetResult(null);
    }
}
