// Stand-in host program: `dotnet run --project stubs/Host -- CONFIG`, then one command a line on standard input.
using CarbunclePartner.Host;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Host CONFIG_FOLDER");
    return 2;
}

using var host = new GameHost(args[0], Console.Out);
while (Console.ReadLine() is { } line)
    host.Execute(line);
return 0;
