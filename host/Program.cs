using Nagrodomad;
// Starts the mod as BepInEx and the game would, runs a few seconds at the company building and
// prints the log (BepInEx's log source writes to the console).
HostWorld.Start();
HostWorld.Run(2);
System.Console.WriteLine("Prize-O-Matic machine built: " + (NagroPlugin.Instance && NagroPlugin.Instance.world != null));
