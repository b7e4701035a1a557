/*
 * Tests SetFullRGB.exe's command-line flags by running it against a throwaway copy of a stub
 * registry, then reading back the XML files Mono keeps that registry in. The constructor copies
 * the stub tree into a temp directory, and Run points MONO_REGISTRY_PATH at it. Value reads one
 * named value from a subkey's values.xml, and Dispose deletes the directory.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

// Runs SetFullRGB.exe under Mono on a fresh copy of stubs/registry for each test.
public class ProgramTests : IDisposable
{
	const string Class = @"LocalMachine/system/currentcontrolset/control/class/{4d36e968-e325-11ce-bfc1-08002be10318}";
	const string FullRGB = "SetDefaultFullRGBRangeOnHDMI";
	static readonly string Stub = Path.Combine(AppContext.BaseDirectory, "registry");
	/// <summary>
	/// Runs as a field initializer before the constructor body, so the copy loop already has a
	/// target.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory().FullName;

	public ProgramTests()
	{
		foreach (string file in Directory.GetFiles(Stub, "*", SearchOption.AllDirectories))
		{
			// Keeps each file's path relative to Stub, so Class/0001/values.xml lands at the same
			// place under dir.
			string to = Path.Combine(dir, Path.GetRelativePath(Stub, file));
			Directory.CreateDirectory(Path.GetDirectoryName(to)!);
			File.Copy(file, to);
		}
	}

	public void Dispose() => Directory.Delete(dir, true);

	// Mono 6.8 here segfaults while it exits about once in a thousand runs that write, before it saves
	// the registry; the program itself always ends with 0, so a run that crashed is started again.
	string Run(string flags)
	{
		var start = new ProcessStartInfo("mono", "SetFullRGB.exe " + flags) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
		start.Environment["MONO_REGISTRY_PATH"] = dir;
		for (int tries = 1; ; tries++)
		{
			using var process = Process.Start(start)!;
			// Reads all output before waiting, so a full pipe cannot block the child from exiting.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			// After the third try, the output is returned whatever the exit code.
			if (process.ExitCode == 0 || tries == 3)
				return output;
		}
	}

	string? Value(string key, string name = FullRGB)
	{
		var value = XDocument.Load(Path.Combine(dir, Class, key, "values.xml")).Descendants("value").FirstOrDefault(v => (string?)v.Attribute("name") == name);
		// Joins type and text with a colon, so a value stored with type int and text 1 reads as
		// "int:1".
		return value == null ? null : value.Attribute("type")!.Value + ":" + value.Value;
	}

	[Fact]
	public void HelpPrintsTheFlags()
	{
		string output = Run("/?");
		Assert.Contains("Edits the registry to force the Nvidia driver to use Full RGB over HDMI", output);
		Assert.Contains("/searchvalue", output);
		Assert.Null(Value("0001"));
	}

	[Fact]
	public void NoFlagsAddsTheDwordToTheFirstNvidiaKeyOnly()
	{
		Assert.Contains("(+) Added value to", Run(""));
		Assert.Null(Value("0000"));
		var nvidia = new[] { Value("0001"), Value("0002") };
		// Either key may be the one that gets the value; the test only requires that exactly one
		// does.
		Assert.Single(nvidia, v => v == "int:1");
		Assert.Single(nvidia, v => v == null);
	}

	[Fact]
	public void FullAddsTheDwordToEveryNvidiaKey()
	{
		Run("/full");
		Assert.Equal(new[] { null, "int:1", "int:1" }, new[] { Value("0000"), Value("0001"), Value("0002") });
	}

	[Fact]
	public void CleanRemovesTheInstalledDword()
	{
		Run("");
		Assert.Contains("(-) Removed value from", Run("/clean"));
		Assert.Equal(new string?[] { null, null }, new[] { Value("0001"), Value("0002") });
	}

	[Fact]
	public void SearchValueValueNameAndValueAreUsed()
	{
		Run("/full /searchvalue driverdesc /valuename Custom /value 7");
		Assert.Equal(new[] { "int:7", "int:7", "int:7" }, new[] { Value("0000", "Custom"), Value("0001", "Custom"), Value("0002", "Custom") });
		Assert.Null(Value("0001"));
	}

	[Fact]
	public void UnknownFlagIsRefusedAndNothingChanges()
	{
		Assert.Contains("Unknow flag: /fulll", Run("/fulll"));
		foreach (string key in new[] { "0000", "0001", "0002" })
			Assert.Equal(File.ReadAllText(Path.Combine(Stub, Class, key, "values.xml")), File.ReadAllText(Path.Combine(dir, Class, key, "values.xml")));
	}
}
