// Writes a tiny model of the layout the AI chat loads into USER_DIR/models/NAME (USER_DIR is the
// folder user:// names). Usage: dotnet run --project examples/TinyChatModel -- USER_DIR [NAME] [SEED] [F32|F16|BF16]
if (args.Length < 1) { Console.Error.WriteLine("usage: TinyChatModel USER_DIR [NAME] [SEED] [F32|F16|BF16]"); return 1; }
string dir = TinyModel.Write(args[0], args.Length > 1 ? args[1] : "tiny-llama", args.Length > 2 ? int.Parse(args[2]) : 1, args.Length > 3 ? args[3] : "F32");
Console.WriteLine($"Tiny model written to {dir}");
return 0;
