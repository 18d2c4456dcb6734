// Usage: Example <folder> <script>  — lays out a game folder in <folder> and plays <script> there.
if (args.Length < 2) { Console.Error.WriteLine("usage: Example <folder> <script>"); return 2; }
Example.Host.Start(args[0]);
Example.Host.Run(File.ReadAllLines(args[1]), Console.Out);
return 0;
