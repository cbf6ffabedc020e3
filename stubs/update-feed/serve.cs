#!/usr/bin/env dotnet
#:include FeedServer.cs
// Stand-in for the maker's update server: serves feed/ (or the folder given) on 127.0.0.1 until
// Enter is pressed. Run: dotnet run stubs/update-feed/serve.cs [folder] [port], then start the
// program with MELSARA_UPDATE_FEED set to the address it prints.
var folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.GetData("EntryPointFileDirectoryPath") as string ?? ".", "feed");
using var server = new UpdateFeedStandIn.FeedServer(folder, args.Length > 1 ? int.Parse(args[1]) : 8765);
Console.WriteLine($"Serving {folder} at {server.BaseUri}");
Console.ReadLine();
