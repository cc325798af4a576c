// Stand-in for the game, which cannot be had: a plain program that lets Play run. It says what it is,
// the folder it was started in and whether the installed data is there.
Console.WriteLine("Sustituto del juego (stubs/Game): el juego real no forma parte de esta compilación.");
Console.WriteLine("Carpeta: " + Environment.CurrentDirectory);
Console.WriteLine("Data/extract-info.json: " + (File.Exists(Path.Combine("Data", "extract-info.json")) ? "presente" : "no está"));
