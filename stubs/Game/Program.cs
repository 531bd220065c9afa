// Stand-in for the game, which is not part of this project: logs its start to game.log beside
// itself, stays running longer than the launcher's three-second check, then exits.
File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game.log"), $"{DateTimeOffset.Now:u} started\n");
Thread.Sleep(10000);
