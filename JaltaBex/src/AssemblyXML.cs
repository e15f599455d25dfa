/*
 * Reads an XML file once, in the constructor, and copies the text of the Assembly, Module,
 * StrongName, Version, Culture and FilePath elements into the matching fields, which stay empty
 * when absent. Read failures are caught into lastErrorMsg rather than thrown.
 */
using System;
using System.Xml;

namespace JaltaBex {
	public class AssemblyXML {

		public string lastTag = "";
		public string lastErrorMsg = "";
		public string filePath = "";
		public string Assembly = "";
		public string Culture = "";
		public string Module = "";
		public string StrongName = "";
		public string Version = "";
		XmlTextReader rdr;

		public AssemblyXML (string fileXML) {

			rdr = new XmlTextReader (fileXML);
			// With no resolver, external references such as a DTD are not fetched.
			rdr.XmlResolver = null;

			try {
				while (rdr.Read ()) {
					switch (rdr.NodeType) {
						case XmlNodeType.Element:
							// Not cleared at end tags, so in <Version>1</Version>x the text x
							// replaces Version.
							lastTag = rdr.Name;
							break;
						case XmlNodeType.Text:
							// Names match case-sensitively, and a repeated element keeps its last
							// text.
							if (lastTag == "Assembly") {
								Assembly = rdr.Value;
							}
							if (lastTag == "Module") {
								Module = rdr.Value;
							}
							if (lastTag == "StrongName") {
								StrongName = rdr.Value;
							}
							if (lastTag == "Version") {
								Version = rdr.Value;
							}
							if (lastTag == "Culture") {
								Culture = rdr.Value;
							}
							if (lastTag == "FilePath") {
								filePath = rdr.Value;
							}
							break;
						// Text inside CDATA sections is not captured.
						case XmlNodeType.CDATA:
							break;
						case XmlNodeType.EntityReference:
							break;
						case XmlNodeType.Entity:
							break;
						case XmlNodeType.ProcessingInstruction:
							break;
						case XmlNodeType.Comment:
							break;
						case XmlNodeType.Document:
							break;
						case XmlNodeType.DocumentType:
							break;
						case XmlNodeType.DocumentFragment:
							break;
						case XmlNodeType.Notation:
							break;
						case XmlNodeType.Whitespace:
							break;
						case XmlNodeType.SignificantWhitespace:
							break;
						case XmlNodeType.EndElement:
							break;
						case XmlNodeType.EndEntity:
							break;
						case XmlNodeType.XmlDeclaration:
							break;
					}
				}
				if (rdr != null) {
					rdr.Close ();
				}
			}
			catch (Exception Ex) {
				rdr.Close ();
				// The inner message is preferred when non-empty, then the outer one, then one
				// naming the file.
				Exception InEx = Ex.InnerException;
				if (InEx != null && InEx.Message.Length > 0) {
					lastErrorMsg = InEx.Message;
				}
				else {
					if (Ex.Message.Length > 0) {
						lastErrorMsg = Ex.Message;
					}
					else {
						lastErrorMsg = "XmlTextReader Failed " + fileXML;
					}
				}
			}
		}
	}
}
