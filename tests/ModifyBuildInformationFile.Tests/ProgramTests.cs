/*
 * Tests drive the built ModifyBuildInformationFile program end to end as a child process. xUnit
 * creates a new instance for each test, so the constructor lays out a fresh temporary installation
 * tree holding InstallationSetInstance.xml, and Dispose deletes the whole tree. Run starts the
 * program in that tree under a Turkish culture. Each test then reads the .bif file back through
 * Entries, seeding it first with WriteEntries where needed. The cases cover adding each entry
 * once, collapsing duplicates, removing every match, and exit codes 1 and 2.
 */
namespace ModifyBuildInformationFile.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Xml;
	using Xunit;

	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// ProductP has two extensions, and only the 5.2.3 one has a SubBuildVersion, so the tests
		/// expect the identifiers 5.2p3b17 and 5.2p4.
		/// </summary>
		private const string InstallationSetInstance =
			"<InstallationSetInstance><Product UniqueName=\"ProductP\"><ProductExtensions>" +
			"<ProductExtension MajorVersion=\"5\" MinorVersion=\"2\" PatchLevel=\"3\" SubBuildVersion=\"17\" />" +
			"<ProductExtension MajorVersion=\"5\" MinorVersion=\"2\" PatchLevel=\"4\" />" +
			"</ProductExtensions></Product></InstallationSetInstance>";

		private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string buildInformationFilePath;

		public ProgramTests()
		{
			var info = Directory.CreateDirectory(Path.Combine(this.root, "Installation", "InstallationSet", "Info"));
			File.WriteAllText(Path.Combine(info.FullName, "InstallationSetInstance.xml"), InstallationSetInstance);
			var bin = Directory.CreateDirectory(Path.Combine(this.root, "Installation", "Main", "bin"));
			// The .bif file is only a path here and doesn't exist until a test or the program
			// writes it.
			this.buildInformationFilePath = Path.Combine(bin.FullName, "ProductP.bif");
		}

		public void Dispose()
		{
			Directory.Delete(this.root, true);
		}

		// Runs the built program as the installer does, with the installation path relative to the working directory.
		private (int ExitCode, string Output) Run(params string[] args)
		{
			var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = this.root, RedirectStandardOutput = true };
			// An installer may run under any culture; a Turkish one lowercases "I" to a dotless "ı".
			startInfo.Environment["LC_ALL"] = "tr_TR.UTF-8";
			startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ModifyBuildInformationFile.dll"));
			foreach (var arg in args)
			{
				startInfo.ArgumentList.Add(arg);
			}

			using (var process = Process.Start(startInfo))
			{
				// Reading all output before WaitForExit keeps the child from blocking on a full
				// output pipe.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		private string[] Entries()
		{
			var xmlDocument = new XmlDocument();
			xmlDocument.Load(this.buildInformationFilePath);
			// The program must write an XML declaration and a BuildInformations root, and each
			// child maps to "Kind Identifier", for example "Product 5.2p3b17".
			Assert.IsType<XmlDeclaration>(xmlDocument.FirstChild);
			Assert.Equal("BuildInformations", xmlDocument.DocumentElement.Name);
			return xmlDocument.DocumentElement.ChildNodes.Cast<XmlElement>()
				.Select(e => e.GetAttribute("Kind") + " " + e.GetAttribute("Identifier")).ToArray();
		}

		private void WriteEntries(params string[] entries)
		{
			// Each entry is split at its space into Kind and Identifier, so "Patch 5.2p4" becomes
			// Kind="Patch" Identifier="5.2p4".
			File.WriteAllText(this.buildInformationFilePath, "<BuildInformations>" +
				string.Concat(entries.Select(e => e.Split(' ')).Select(e => $"<BuildInformation Kind=\"{e[0]}\" Identifier=\"{e[1]}\" />")) +
				"</BuildInformations>");
		}

		[Fact]
		public void InstallCreatesTheFileAndAddsEachEntryOnce()
		{
			Assert.Equal(0, this.Run("Installation", "Install", "Product", "5", "2", "3", "ProductP").ExitCode);
			Assert.Equal(new[] { "Product 5.2p3b17" }, this.Entries());

			// "/install" is accepted as well as "Install", and rerunning the product install keeps
			// its existing entry first and only once.
			Assert.Equal(0, this.Run("Installation", "/install", "Patch", "5", "2", "4", "ProductP").ExitCode);
			Assert.Equal(0, this.Run("Installation", "Install", "Product", "5", "2", "3", "ProductP").ExitCode);
			Assert.Equal(new[] { "Product 5.2p3b17", "Patch 5.2p4" }, this.Entries());
		}

		[Fact]
		public void InstallLeavesOneOfDuplicatedEntries()
		{
			this.WriteEntries("Product 5.2p3b17", "Product 5.2p3b17", "Product 5.2p3b17");

			Assert.Equal(0, this.Run("Installation", "Install", "Product", "5", "2", "3", "ProductP").ExitCode);
			Assert.Equal(new[] { "Product 5.2p3b17" }, this.Entries());
		}

		[Fact]
		public void UninstallRemovesEveryMatchingEntryAndKeepsTheOthers()
		{
			this.WriteEntries("Patch 5.2p4", "Product 5.2p3b17", "Patch 5.2p4");

			Assert.Equal(0, this.Run("Installation", "Uninstall", "Patch", "5", "2", "4", "ProductP").ExitCode);
			Assert.Equal(new[] { "Product 5.2p3b17" }, this.Entries());
		}

		[Fact]
		public void MissingInstallationFolderPrintsUsageAndExitsOne()
		{
			// "Missing" names no folder under the working directory.
			var result = this.Run("Missing", "Install", "Product", "5", "2", "3", "ProductP");

			Assert.Equal(1, result.ExitCode);
			Assert.Contains("Usage:", result.Output);
		}

		[Fact]
		public void BuildInformationFileThatIsNotXmlExitsTwo()
		{
			// A .bif file that isn't XML must make the program exit with 2 and report the failure
			// on standard output.
			File.WriteAllText(this.buildInformationFilePath, "not xml");

			var result = this.Run("Installation", "Install", "Product", "5", "2", "3", "ProductP");

			Assert.Equal(2, result.ExitCode);
			Assert.Contains("Error updating file.", result.Output);
		}
	}
}
