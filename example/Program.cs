// Usage: Example <folder> <script>  — lays out a game folder in <folder> and plays <script> there.
if (args.Length < 2) { Console.Error.WriteLine("usage: Example <folder> <script>"); return 2; }
var script = File.ReadAllLines(args[1]);
Example.Host.Start(args[0]);
Example.Host.Run(script, Console.Out);
return 0;
