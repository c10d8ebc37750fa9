// Stand-in for the program the launcher manages: prints the version it was built with.
System.Console.WriteLine("Fork " + typeof(Program).Assembly.GetName().Version);
