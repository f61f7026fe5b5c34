namespace GSMMultiTool.Example;

/// <summary>
/// Prints progress as it is reported. Progress&lt;T&gt; would post to the thread pool, and its
/// lines could then come after the result.
/// </summary>
public sealed class ConsoleProgress : IProgress<int>
{
    public void Report(int value) => Console.WriteLine($"[progress] {value}%");
}
