using DragUI.Host;

// dotnet run --project host -- <config folder> --server "<name>" [--character "<name>"] [--session <guid>]
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: <config folder> --server \"<name>\" [--character \"<name>\"] [--session <guid>]");
    return 2;
}
string? Option(string name)
{
    var i = Array.IndexOf(args, name);
    // A flag given as the last argument, with no value after it, counts as absent.
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

var driver = new Driver(args[0], Option("--server") ?? "Local server", Option("--character"), Option("--session"));
driver.Wait(0.1);
string? line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        // quit has already run Quit, so it returns here; only end of input reaches the Quit below.
        if (!driver.Run(line.Trim())) return 0;
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.Message}");
    }
}
driver.Quit();
return 0;
