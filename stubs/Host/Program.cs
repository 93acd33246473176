// Stand-in for the phone: runs the app with commands from standard input and the screen on standard output.
new AlsaVik.Host.Phone(args.Length > 0 ? args[0] : "preferences.json", Console.In, Console.Out).Run();
