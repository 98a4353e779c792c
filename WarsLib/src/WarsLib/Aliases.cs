/*
 * Maps readable alias names to raw values and back within named domains, so XML files can use
 * words in place of hex codes. Add stores each pair twice, forward in values and reverse in keys,
 * both under a "domain::" prefixed string. GetValue and GetKey look in the given domain, then in
 * the "global" domain, and otherwise return their input unchanged. LoadFromXML validates a file
 * against a schema, then hands each aliases element to LoadFromNode, which calls Add for every
 * alias element inside every domain element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace WarsLib
{
	/// <summary>
	/// Summary description for Aliases.
	/// </summary>
	public class Aliases
	{
		/// <summary>
		/// Forward map from "domain::key" to value; keys holds the reverse map from "domain::value"
		/// to key.
		/// </summary>
		private SortedDictionary<string, string> values;
		private SortedDictionary<string, string> keys;

		public Aliases() {
			values = new SortedDictionary<string, string>();
			keys = new SortedDictionary<string, string>();
		}

		/// <summary>
		/// SortedDictionary.Add throws on an existing entry, so a repeated key or a repeated value
		/// in the same domain stops loading. A pair that throws only at the second Add stays in
		/// values.
		/// </summary>
		public void Add(string domain, string key, string value) {
			values.Add(domain + "::" + key, value);
			keys.Add(domain + "::" + value, key);
		}

		public string GetValue(string domain, string key) {
			if (values.ContainsKey(domain + "::" + key)) {
				return values[domain + "::" + key];
			} else if (values.ContainsKey("global::" + key)) {
				return values["global::" + key];
			} else {
				return key;
			}
		}

		public string GetKey(string domain, string value) {
			if (keys.ContainsKey(domain + "::" + value)) {
				return keys[domain + "::" + value];
			} else if (keys.ContainsKey("global::" + value)) {
				return keys["global::" + value];
			} else {
				return value;
			}
		}

		public void LoadFromNode(XmlNode node) {
			foreach (XmlNode domainNode in node.ChildNodes) {
				if (domainNode.Name == "domain") {
					string domain = domainNode.Attributes["name"].Value;
					foreach (XmlNode target in domainNode.ChildNodes) {
						if (target.Name == "alias") {
							Add(domain,
								target.Attributes["key"].Value,
								target.Attributes["value"].Value);
						}
					}
				}
			}
		}

		/// <summary>
		/// Prints a WARNING or ERROR prefix with line and column, then the message.
		/// </summary>
		private static void ValidationEventHandler(object sender, ValidationEventArgs args) {
			if (args.Severity == XmlSeverityType.Warning)
				Console.Write("\nWARNING at ({0},{1}): ", args.Exception.LineNumber,
					args.Exception.LinePosition);
			else if (args.Severity == XmlSeverityType.Error)
				Console.Write("\nERROR at ({0},{1}): ", args.Exception.LineNumber,
					args.Exception.LinePosition);
			Console.WriteLine(args.Message);
		}

		public void LoadFromXML(string fileName) {
			// store current directory
			string curr = Directory.GetCurrentDirectory();

			// create XML reader/validator
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.Schemas.Add("urn:awmaps-schema", "awmap.xsd");
			settings.ValidationType = ValidationType.Schema;
			settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
			settings.ValidationEventHandler += new ValidationEventHandler(ValidationEventHandler);
			XmlDocument doc = new XmlDocument();
			using (XmlReader r = XmlReader.Create(fileName, settings))
				doc.Load(r);

			// change to the file's directory
			int slashPos = fileName.LastIndexOf('/');
			// Uses whichever separator comes last, so "maps/sub\a.xml" gives "maps/sub". A name
			// with no separator, or with its only one at position 0, leaves the directory alone.
			if (fileName.LastIndexOf("\\") > slashPos) {
				slashPos = fileName.LastIndexOf("\\");
			}
			if (slashPos > 0) {
				string newDir = fileName.Substring(0, slashPos);
				Directory.SetCurrentDirectory(newDir);
			}

			// read in aliases from the XML document
			XmlNodeList targets = doc.GetElementsByTagName("aliases");
			try {
				foreach (XmlNode target in targets) {
					LoadFromNode(target);
				}
			} finally {
				// Restores the caller's working directory, also when an alias is refused.
				Directory.SetCurrentDirectory(curr);
			}
		}
	}
}
