// The start: Unity's player running the main scene. Options: --3110 (the instrument: Application.platform
// Android), --data DIR (Application.persistentDataPath). Builds the scene, starts the UNET host, runs
// about 30 frames a second and reads the typed commands (see Commands) on standard input until quit.
using System;
using System.Collections.Concurrent;
using System.Threading;

public static class Program
{
    public static int Main(string[] args)
    {
        int data = Array.IndexOf(args, "--data");
        Scene.Build(Array.IndexOf(args, "--3110") >= 0, data >= 0 && data + 1 < args.Length ? args[data + 1] : null);

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (true)
        {
            Commands.Frame();
            if (lines.TryTake(out var line, 33))
            {
                if (!Commands.Execute(line)) break;
            }
            else if (lines.IsCompleted) break;
        }
        Console.Out.Flush();
        System.Environment.Exit(0);
        return 0;
    }
}
