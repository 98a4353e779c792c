using System.Xml;
using GBA;

namespace WarsLib
{
	/// <summary>
	/// Summary description for WarsMapComponent.
	/// </summary>
	public interface WarsMapComponent
	{
		/// <summary>
		/// Each map part both writes itself to XML and writes back to ROM.
		/// </summary>
		void DumpToXML(XmlTextWriter w, Aliases a);

		void WriteToROM(ROM r, WarsOptions options);
	}
}
