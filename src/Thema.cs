/*
 * Describes one subfolder topic: its folder, suggestion, file list, active flag and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelneTro
{
	#region Themen (Modell für Unterordner-Themen)

	public class Thema
	{
		public string Ordner;
		public string Vorschlag;
		public List<string> Dateien = new List<string>();
		public bool Aktiv = true;

		public string Name;

		/// <summary>
		/// Recounted with ThemenSammler.IstWord on each read, so it follows later changes to
		/// Dateien.
		/// </summary>
		public int WordAnzahl { get { return Dateien.Count(ThemenSammler.IstWord); } }
	}

	#endregion

}
