namespace ModifyBuildInformationFile
{
	using System;
	using System.Linq;
	using System.IO;
	using System.Xml;

	class Program
	{
		static void Main(string[] args)
		{
			bool showHelp = false;
			// Seven arguments are required and the first must name an existing folder once leading
			// '/' or '-' are removed; otherwise usage is printed and the exit code is 1.
			if (args.Length != 7 || args[0] == "?" || !Directory.Exists(args[0].TrimStart("/-".ToCharArray())))
			{
				showHelp = true;
			}
			else
			{
				var installationSetPath = args[0].TrimStart("/-".ToCharArray());
				// Lowercasing lets "Install" match the "install" comparison in any letter case and culture.
				var modificationType = args[1].TrimStart("/-".ToCharArray()).ToLowerInvariant();
				var kind = args[2].TrimStart("/-".ToCharArray());
				var versionMajor = args[3].TrimStart("/-".ToCharArray());
				var versionMinor = args[4].TrimStart("/-".ToCharArray());
				var patchNumber = args[5].TrimStart("/-".ToCharArray());
				var productName = args[6].TrimStart("/-".ToCharArray());

				var buildInformationFilePath = Path.Combine(Path.Combine(installationSetPath, "Main", "bin"), "ProductP.bif");

				var identifier = BuildIdentifierFromInstallationSetInstance(installationSetPath, productName, versionMajor, versionMinor, patchNumber);

				UpdateFile(buildInformationFilePath, modificationType, kind, identifier);
			}

			if (showHelp)
			{
				Console.WriteLine("Console Application Tool, with which the Build Information File can be modified." + Environment.NewLine +
					"Usage:" + Environment.NewLine +
					"    ModifyBuildInformationFile.exe InstallationPath ModificationType Kind VersionMajor VersionMinor PatchNumber ProductName" + Environment.NewLine +
					"        InstallationPath: Path to the Installation" + Environment.NewLine +
					"        ModificationType: Specify 'Install' or 'Uninstall'." + Environment.NewLine +
					"        Kind: The kind of the installation: 'Product'; 'Patch'; 'Hotfix'; 'Plugin'" + Environment.NewLine +
					"        Identifier: The identifier of the installation." + Environment.NewLine +
					Environment.NewLine +
					"Exit Codes:" + Environment.NewLine +
					"    1: Wrong parameters" + Environment.NewLine +
					"    2: General error" + Environment.NewLine +
					"    0: Successfully updated XML file.");
				Environment.Exit(1);
			}
		}

		private static string BuildIdentifierFromInstallationSetInstance(string installationPath, string productName, string versionMajor, string versionMinor, string patchNumber)
		{
			var identifier = string.Format("{0}.{1}p{2}", versionMajor, versionMinor, patchNumber);
			var installationSetInstanceFilePath = Path.Combine(installationPath, "InstallationSet", "Info", "InstallationSetInstance.xml");
			var xmlDocument = new XmlDocument();
			// This runs outside the try in UpdateFile, so a missing or malformed file ends the
			// process with an unhandled exception, not exit code 2.
			xmlDocument.Load(installationSetInstanceFilePath);

			// Select the 'Product' node with the wanted UniqueName attribute value.
			var productNodes = xmlDocument.DocumentElement.SelectNodes(string.Format("./Product[@UniqueName='{0}']", productName));
			if (productNodes != null && productNodes.Count > 0)
			{
				// Select the 'ProductExtension' node with the wanted version attribute values.
				var productExtensions = productNodes[0].SelectNodes(string.Format("./ProductExtensions/ProductExtension[@MajorVersion='{0}' and @MinorVersion='{1}' and @PatchLevel='{2}']", versionMajor, versionMinor, patchNumber));
				// Only the first matching extension is used; if there is none, the identifier has
				// no sub-build part.
				if (productExtensions != null && productExtensions.Count > 0)
				{
					// Select the 'SubBuildVersion' attribute value and append it to the identifier.
					var subBuildVersionAttribute = productExtensions[0].Attributes.GetNamedItem("SubBuildVersion");
					if (subBuildVersionAttribute != null && !string.IsNullOrEmpty(subBuildVersionAttribute.Value))
					{
						// The identifier gets a sub-build suffix, e.g. major 5, minor 2, patch 3
						// and SubBuildVersion 17 give "5.2p3b17"; without it the result is
						// "5.2p3".
						identifier = string.Format("{0}.{1}p{2}b{3}", versionMajor, versionMinor, patchNumber, subBuildVersionAttribute.Value);
					}
				}
			}

			return identifier;
		}

		private static void UpdateFile(string buildInformationFilePath, string modificationType, string kind, string identifier)
		{
			try
			{
				var changed = false;
				var xmlDocument = new XmlDocument();
				XmlNode informationsNode = null;
				if (File.Exists(buildInformationFilePath))
				{
					xmlDocument.Load(buildInformationFilePath);
					informationsNode = xmlDocument.SelectSingleNode("./BuildInformations");
				}

				// Test if there is an XML declaration tag
				var xmlDeclaration = xmlDocument.ChildNodes.OfType<XmlDeclaration>().FirstOrDefault();
				if (xmlDeclaration == null)
				{
					xmlDeclaration = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
					// The declaration has to be the first child, so it goes before any existing
					// root element.
					xmlDocument.InsertBefore(xmlDeclaration, xmlDocument.FirstChild);
					changed = true;
				}

				// Test if there is a 'BuildInformations' tag.
				if (informationsNode == null)
				{
					informationsNode = xmlDocument.CreateElement("BuildInformations");
					// An existing file without a BuildInformations root still has a document
					// element, and appending a second root element throws.
					informationsNode = xmlDocument.AppendChild(informationsNode);
					changed = true;
				}

				// Search for an info with the identifier and the kind to the parameters.
				var nodes = informationsNode.SelectNodes(string.Format("./BuildInformation[@Kind='{0}' and @Identifier='{1}']", kind, identifier));
				if (modificationType == "install")
				{
					// If there is no info, create one and add it to the xml document.
					if (nodes.Count == 0)
					{
						var newNode = xmlDocument.CreateElement("BuildInformation");
						var kindAttribute = xmlDocument.CreateAttribute("Kind");
						kindAttribute.Value = kind;
						newNode.Attributes.SetNamedItem(kindAttribute);
						var identifierAttribute = xmlDocument.CreateAttribute("Identifier");
						identifierAttribute.Value = identifier;
						newNode.Attributes.SetNamedItem(identifierAttribute);
						informationsNode.AppendChild(newNode);
						changed = true;
					}
					// If there are multiple infos with the identifier and the kind to the parameters, remove the superfluous ones.
					else if (nodes.Count > 1)
					{
						// Index 0 is the one kept; removing entries at index 1 and above from the
						// document leaves a single matching entry.
						for (var i = 1; i < nodes.Count; i++)
						{
							nodes[i].ParentNode.RemoveChild(nodes[i]);
							changed = true;
						}
					}
				}
				else
				{
					// If there are infos with the identifier and the kind to the parameters, remove them.
					if (nodes.Count > 0)
					{
						// Every entry with this kind and identifier is removed, so duplicates go
						// as well; any value other than "install" takes this branch.
						foreach (XmlNode node in nodes)
						{
							node.ParentNode.RemoveChild(node);
							changed = true;
						}
					}
				}

				// If anyhing has been changed, save the xml document.
				if (changed)
				{
					// If the file is read-only, make it editable.
					if (File.Exists(buildInformationFilePath))
					{
						var attributes = File.GetAttributes(buildInformationFilePath);
						// Only the read-only flag is cleared and the other attributes are kept,
						// because Save would fail on a read-only file.
						File.SetAttributes(buildInformationFilePath, attributes & ~FileAttributes.ReadOnly);
					}

					// The file is only written when something changed, so repeated runs that find
					// nothing to do leave it untouched.
					xmlDocument.Save(buildInformationFilePath);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error updating file. " + ex.Message);
				Environment.Exit(2);
			}
		}
	}
}
