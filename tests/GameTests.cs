using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class GameTests
{
	// Runs the start with the commands on its standard input; returns what it printed.
	private static string Run(string commands)
	{
		ProcessStartInfo info = new("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
		{ RedirectStandardInput = true, RedirectStandardOutput = true };
		using Process process = Process.Start(info);
		process.StandardInput.Write(commands + "\n");
		process.StandardInput.Close();
		string output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output;
	}

	[Fact]
	public void MainMenu()
	{
		Assert.Equal("", Run("show"));
	}
}
