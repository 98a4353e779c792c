/*
 * Moves map unit placements between ROM bytes and XML in both directions. WarsUnit holds one
 * 12-byte record. Its LoadFromROM reads the record byte by byte, and its LoadFromNode reads child
 * elements, parsing decimal fields directly and hex fields after Aliases.GetValue. Its DumpToXML
 * writes them back through Aliases.GetKey. WarsUnitList groups units into WarsUnitTeam entries;
 * its LoadFromROM or LoadFromNode builds the teams and the address, which its DumpToXML and
 * WriteToROM then read.
 */
using System;
using System.Collections;
using System.Xml;
using GBA;

namespace WarsLib
{
	/// <summary>
	/// Summary description for Unit.
	/// </summary>
	public class WarsUnit
	{
		/// <summary>
		/// Declared in ROM record order: each field sits at the byte offset of its position, from X
		/// at 0 through Unk5 at 11.
		/// </summary>
		public byte X;
		public byte Y;
		public byte Type;
		public byte Unk1;
		public byte Hp;
		public byte Ammo;
		public byte Fuel;
		public byte Unk2;
		public byte Unk3;
		public byte Ai;
		public byte Unk4;
		public byte Unk5;

		public void LoadFromROM(ROM r, uint idx) {
			X = r.ReadU8(idx    );
			Y = r.ReadU8(idx + 1);
			Type = r.ReadU8(idx + 2);
			Unk1 = r.ReadU8(idx + 3);
			Hp = r.ReadU8(idx + 4);
			Ammo = r.ReadU8(idx + 5);
			Fuel = r.ReadU8(idx + 6);
			Unk2 = r.ReadU8(idx + 7);
			Unk3 = r.ReadU8(idx + 8);
			Ai = r.ReadU8(idx + 9);
			Unk4 = r.ReadU8(idx + 10);
			Unk5 = r.ReadU8(idx + 11);
		}

		/// <summary>
		/// Only elements that are present change a field, so values copied from a template survive.
		/// Hex fields accept either an alias or a hex string; for example, "1F" gives 31. Text over
		/// 255, or text that is not a number, makes Convert.ToByte throw.
		/// </summary>
		public void LoadFromNode(XmlNode unitNode, Aliases a) {
			foreach (XmlNode target in unitNode.ChildNodes) {
				switch (target.Name) {
					case "xpos":
						X = Convert.ToByte(target.InnerText); break;
					case "ypos":
						Y = Convert.ToByte(target.InnerText); break;
					case "type":
						Type = Convert.ToByte(a.GetValue("type", target.InnerText), 16); break;
					case "unk1":
						Unk1 = Convert.ToByte(a.GetValue("unk1", target.InnerText), 16); break;
					case "hp":
						Hp = Convert.ToByte(target.InnerText); break;
					case "ammo":
						Ammo = Convert.ToByte(target.InnerText); break;
					case "fuel":
						Fuel = Convert.ToByte(target.InnerText); break;
					case "unk2":
						Unk2 = Convert.ToByte(a.GetValue("unk2", target.InnerText), 16); break;
					case "unk3":
						Unk3 = Convert.ToByte(a.GetValue("unk3", target.InnerText), 16); break;
					case "ai":
						Ai = Convert.ToByte(a.GetValue("ai", target.InnerText), 16); break;
					case "unk4":
						Unk4 = Convert.ToByte(a.GetValue("unk4", target.InnerText), 16); break;
					case "unk5":
						Unk5 = Convert.ToByte(a.GetValue("unk5", target.InnerText), 16); break;
				}
			}
		}

		public WarsUnit() {
		}

		/// <summary>
		/// Field-by-field copy, used to start a unit from a template before LoadFromNode overrides
		/// parts of it.
		/// </summary>
		public WarsUnit(WarsUnit u) {
			X = u.X;
			Y = u.Y;
			Type = u.Type;
			Unk1 = u.Unk1;
			Hp = u.Hp;
			Ammo = u.Ammo;
			Fuel = u.Fuel;
			Unk2 = u.Unk2;
			Unk3 = u.Unk3;
			Ai = u.Ai;
			Unk4 = u.Unk4;
			Unk5 = u.Unk5;
		}

		/// <summary>
		/// Hex-coded fields are written as two uppercase digits (for example, 10 becomes "0A").
		/// Each is then replaced by its alias key if the field's domain or the global domain has
		/// one, mirroring the parsing in LoadFromNode.
		/// </summary>
		public void DumpToXML(XmlTextWriter w, Aliases a, WarsUnitTemplates templates) {
			string template = "";
			WarsUnit templateUnit = null;
			w.WriteStartElement("unit");
			if (template != "") {
				w.WriteAttributeString("base", template);
			}
			if (templateUnit == null || templateUnit.X != X) {
				w.WriteStartElement("xpos");
				w.WriteString(X.ToString());
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Y != Y) {
				w.WriteStartElement("ypos");
				w.WriteString(Y.ToString());
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Type != Type) {
				w.WriteStartElement("type");
				w.WriteString(a.GetKey("type", String.Format("{0:X2}", Type)));
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Unk1 != Unk1) {
				w.WriteStartElement("unk1");
				w.WriteString(a.GetKey("unk1", String.Format("{0:X2}", Unk1)));
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Hp != Hp) {
				w.WriteStartElement("hp");
				w.WriteString(Hp.ToString());
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Ammo != Ammo) {
				w.WriteStartElement("ammo");
				w.WriteString(Ammo.ToString());
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Fuel != Fuel) {
				w.WriteStartElement("fuel");
				w.WriteString(Fuel.ToString());
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Unk2 != Unk2) {
				w.WriteStartElement("unk2");
				w.WriteString(a.GetKey("unk2", String.Format("{0:X2}", Unk2)));
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Unk3 != Unk3) {
				w.WriteStartElement("unk3");
				w.WriteString(a.GetKey("unk3", String.Format("{0:X2}", Unk3)));
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Ai != Ai) {
				w.WriteStartElement("ai");
				w.WriteString(a.GetKey("ai", String.Format("{0:X2}", Ai)));
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Unk4 != Unk4) {
				w.WriteStartElement("unk4");
				w.WriteString(a.GetKey("unk4", String.Format("{0:X2}", Unk4)));
				w.WriteEndElement();
			}
			if (templateUnit == null || templateUnit.Unk5 != Unk5) {
				w.WriteStartElement("unk5");
				w.WriteString(a.GetKey("unk5", String.Format("{0:X2}", Unk5)));
				w.WriteEndElement();
			}
			w.WriteEndElement();
		}
	}

	public class WarsUnitTeam
	{
		public ArrayList Units;
		public byte Id;

		public WarsUnitTeam(byte id) {
			Units = new ArrayList();
			Id = id;
		}
	}

	/// <summary>
	/// Summary description for UnitList.
	/// </summary>
	public class WarsUnitList
	{
		/// <summary>
		/// Holds WarsUnitTeam items in ROM order; each load replaces the whole list.
		/// </summary>
		ArrayList Teams;                // WarsUnitTeam

		/// <summary>
		/// LoadFromROM stores this masked to a ROM offset, while LoadFromNode stores the XML value
		/// as given. WriteToROM masks it again and DumpToXML sets 0x08000000, so either form
		/// round-trips.
		/// </summary>
		uint address;

		public void LoadFromROM(ROM r, uint ulAddr) {
			byte currTeam = 0;
			WarsUnitTeam team = null;
			Teams = new ArrayList();
			// Masking keeps the low 25 bits, turning a bus address such as 0x0801A2B0 into ROM
			// offset 0x1A2B0.
			address = ulAddr & 0x1ffffff;
			WarsUnit unit;
			uint i = address;

			// Records are 12 bytes. A first byte of 255 ends the list, and 254 starts a team whose
			// id is the next byte. Every other record is a unit of the current team.
			while (r.ReadU8(i) != 255) {
				if (r.ReadU8(i) == 254) {
					// start of a team
					currTeam = r.ReadU8(i + 1);
					team = new WarsUnitTeam(currTeam);
					Teams.Add(team);
					i += 12;
				} else {
					unit = new WarsUnit();
					unit.LoadFromROM(r, i);
					team.Units.Add(unit);
					i += 12;
				}
			}
		}

		public void LoadFromNode(XmlNode node, Aliases a, WarsUnitTemplates templates) {
			// init teams
			Teams = new ArrayList();

			address = Convert.ToUInt32(a.GetValue("address", node.Attributes["address"].Value), 16);

			// go through the team elements
			WarsUnit u;
			WarsUnitTeam team;
			foreach (XmlNode t in node.ChildNodes) {
				if (t.Name == "team") {
					// Team ids go through the "team" alias domain and are then read as decimal,
					// matching the decimal id that DumpToXML writes.
					team = new WarsUnitTeam(Convert.ToByte(a.GetValue("team", t.Attributes["id"].Value)));
					Teams.Add(team);
					foreach (XmlNode unitNode in t.ChildNodes) {
						XmlElement unitElem = unitNode as XmlElement;
						// Skips text, whitespace and comment nodes, so only elements become units.
						if (unitElem == null)
							continue;
						if (unitElem.HasAttribute("base")) {
							u = new WarsUnit(templates.GetTemplate(unitNode.Attributes["base"].Value));
						} else {
							u = new WarsUnit();
						}
						team.Units.Add(u);
						u.LoadFromNode(unitNode, a);
					}
				}
			}
		}

		public void DumpToXML(XmlTextWriter w, Aliases a, WarsUnitTemplates templates) {
			// A list with no address writes nothing at all.
			if (address == 0) {
				return;
			}
			w.WriteStartElement("unitList");
			w.WriteAttributeString("address", a.GetKey("address", String.Format("{0:X8}", (address | 0x08000000))));
			foreach (WarsUnitTeam team in Teams) {
				// Teams without units are left out of the XML, though WriteToROM still writes
				// their headers.
				if (team.Units.Count > 0) {
					w.WriteStartElement("team");
					w.WriteAttributeString("id", a.GetKey("team", team.Id.ToString()));
					foreach (WarsUnit u in team.Units) {
						templates.DumpUnitToXML(w, u, a);
					}
					w.WriteEndElement();
				}
			}
			w.WriteEndElement();
		}

		public void WriteToROM(ROM r) {
			uint i = address & 0x1ffffff;
			foreach (WarsUnitTeam team in Teams) {
				// The team header takes 12 bytes, like a unit record: marker 254, the id, then ten
				// zero bytes.
				r.WriteU8(i++, 254);
				r.WriteU8(i++, team.Id);
				r.WriteU16(i, 0); i += 2;
				r.WriteU32(i, 0); i += 4;
				r.WriteU32(i, 0); i += 4;

				foreach (WarsUnit u in team.Units) {
					r.WriteU8(i++, u.X);
					r.WriteU8(i++, u.Y);
					r.WriteU8(i++, u.Type);
					r.WriteU8(i++, u.Unk1);
					r.WriteU8(i++, u.Hp);
					r.WriteU8(i++, u.Ammo);
					r.WriteU8(i++, u.Fuel);
					r.WriteU8(i++, u.Unk2);
					r.WriteU8(i++, u.Unk3);
					r.WriteU8(i++, u.Ai);
					r.WriteU8(i++, u.Unk4);
					r.WriteU8(i++, u.Unk5);
				}
			}
			// Closes the list with a 12-byte record holding 255, the end marker that LoadFromROM
			// stops on when WriteU32 stores the low byte first. The record is padded with zeros to
			// 12 bytes.
			r.WriteU32(i, 255); i += 4;
			r.WriteU32(i, 0); i += 4;
			r.WriteU32(i, 0); i += 4;
		}

	}
}
